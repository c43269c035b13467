/*
 * Exposes the exported functions of the native DSOSDK.dll library to managed code through platform
 * invoke. Each export is declared once as a private static extern method with the stdcall
 * convention. A public instance method of the same name, minus the leading underscore, forwards
 * its arguments unchanged and returns the native result as is. The class holds no fields, so any
 * state carried between calls, such as a measurement set up and later read, lives inside the
 * native library. Arrays, StringBuilders and ref ints are handed over as pointers to memory the
 * caller owns.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace DSO_CSharp
{
    /// <summary>
    /// An instance is needed to reach the wrappers, yet none of them touches instance data. All
    /// instances therefore reach the same native library and share whatever state it keeps.
    /// </summary>
    class DSOSDK_Class
    {
        /// <summary>
        /// Native bool results are marshaled as 4-byte Win32 BOOL values by default, so any nonzero
        /// return reads as true. The same holds for every bool-returning import in this class.
        /// iScData is a C# long and goes over as a 64-bit value.
        /// </summary>
        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKMeasExInit", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKMeasExInit(int iCh, int iVoltDiv, double dbVOfs, double dbYOfsA, double dbYOfsB, double dbYMul,
                                                        int iProbe, long iScData, int iBufLen, [Out] short[] lpwWaveform);

        /// <summary>
        /// No range check is made on iType here; whatever int the caller passes reaches the native
        /// code as is.
        /// </summary>
        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKMeasExAddType", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKMeasExAddType(int iType);

        /// <summary>
        /// The ref int goes to native code as a pointer to the caller's own variable rather than as
        /// a copied value.
        /// </summary>
        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKMeasExStart", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKMeasExStart(int iStart, int iEnd, ref int pbForceStop);

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKMeasExGetResult", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKMeasExGetResult(int iType);

        /// <summary>
        /// Returns a raw double with no separate success flag from this call.
        /// </summary>
        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKMeasExGetValue", CallingConvention = CallingConvention.StdCall)]
        private static extern double _uDsoSDKMeasExGetValue(int iType);

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKMeasExFreeResource", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKMeasExFreeResource();

        /// <summary>
        /// Strings marked LPStr are converted to a null-terminated ANSI copy for the call.
        /// Characters outside the current ANSI code page may not survive that conversion.
        /// </summary>
        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKSetWorkDir", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKSetWorkDir([MarshalAs(UnmanagedType.LPStr)]string lpsDirectory);

        /// <summary>
        /// Unlike most imports here this returns an int, which the wrapper passes back untouched
        /// with no mapping to bool or exception.
        /// </summary>
        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKInit", CallingConvention = CallingConvention.StdCall)]
        private static extern int _uDsoSDKInit();

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKInitStack", CallingConvention = CallingConvention.StdCall)]
        private static extern int _uDsoSDKInitStack([MarshalAs(UnmanagedType.LPStr)]string szSNString);

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKSelectGroup", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKSelectGroup(int iGroup);

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKGetVendorName", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKGetVendorName(int iDevice, [MarshalAs(UnmanagedType.LPStr)]StringBuilder szVendorName);

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKGetProductName", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKGetProductName(int iDevice, [MarshalAs(UnmanagedType.LPStr)]StringBuilder szProductName);

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKGetSerialNum", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKGetSerialNum(int iDevice, [MarshalAs(UnmanagedType.LPStr)]StringBuilder szSerialNum);

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKGetCalibrationData", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKGetCalibrationData(int iDevice, [MarshalAs(UnmanagedType.LPArray)]double[] pdbValue);

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKAutoset", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKAutoset();

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKReadIniFile", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKReadIniFile([MarshalAs(UnmanagedType.LPStr)]string strFileName);

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKSetting", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKSetting(int iCh, int iItem, int iValue);

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKCaptureEx", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKCaptureEx();

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKReadExRaw", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKReadExRaw(int iDev, ref int piFlag, [In, Out]short[] lpsData, [In, Out]double[] pdbYofsA,
                                                            [In, Out]double[] pdbYofsB, [In, Out]double[] pdbYMul, ref int piTrigOfs);

        /// <summary>
        /// Same shape as the _uv import below: a device index, a ref flag, a double buffer and an
        /// int array, none with a length argument.
        /// </summary>
        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKReadDbl_mv", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKReadDbl_mv(int iDev, ref int piFlag, [In, Out]double[] lpsData, [In, Out]int[] piProbe);

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKReadDbl_uv", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKReadDbl_uv(int iDev, ref int piFlag, [In, Out]double[] lpsData, [In, Out]int[] piProbe);

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKStop", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKStop();

        /// <summary>
        /// Takes a device index and returns an int status code with no translation.
        /// </summary>
        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKGetStatus", CallingConvention = CallingConvention.StdCall)]
        private static extern int _uDsoSDKGetStatus(int iDevice);

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKDataReady", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKDataReady();

        /// <summary>
        /// Error codes from this and the Ex variant come back as raw ints; nothing in this class
        /// interprets them.
        /// </summary>
        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKGetErrorCode", CallingConvention = CallingConvention.StdCall)]
        private static extern int _uDsoSDKGetErrorCode();

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKGetErrorCodeEx", CallingConvention = CallingConvention.StdCall)]
        private static extern int _uDsoSDKGetErrorCodeEx();

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKForceTrig", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKForceTrig();

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKShutdown", CallingConvention = CallingConvention.StdCall)]
        private static extern bool _uDsoSDKShutdown();

        [DllImport("DSOSDK.dll", EntryPoint = "uDsoSDKGetDeviceCount", CallingConvention = CallingConvention.StdCall)]
        private static extern int _uDsoSDKGetDeviceCount();

        /// <summary>
        /// The [Out] and MarshalAs attributes on the public wrappers' parameters have no effect,
        /// because these are ordinary managed methods; only the attributes on the extern
        /// declarations steer marshaling. iBufLen is the only length argument passed with an array
        /// in this class. Nothing here checks it against lpwWaveform.Length.
        /// </summary>
        public bool uDsoSDKMeasExInit(int iCh, int iVoltDiv, double dbVOfs, double dbYOfsA, double dbYOfsB, double dbYMul,
                                                            int iProbe, long iScData, int iBufLen, [Out] short[] lpwWaveform)
        {
            // Every wrapper returns exactly what the native call returned. A false result or error
            // code is never turned into an exception, so callers must check it themselves.
            return _uDsoSDKMeasExInit(iCh, iVoltDiv, dbVOfs, dbYOfsA, dbYOfsB, dbYMul, iProbe, iScData, iBufLen, lpwWaveform);
        }

        public bool uDsoSDKMeasExAddType(int iType)
        {
            return _uDsoSDKMeasExAddType(iType);
        }

        /// <summary>
        /// pbForceStop is an int (nonzero stops) passed by ref, so it is pinned and the native side
        /// sees the caller's variable, as any thread sets it, for the length of this call.
        /// </summary>
        public bool uDsoSDKMeasExStart(int iStart, int iEnd, ref int pbForceStop)
        {
            return _uDsoSDKMeasExStart(iStart, iEnd, ref pbForceStop);
        }

        public bool uDsoSDKMeasExGetResult(int iType)
        {
            return _uDsoSDKMeasExGetResult(iType);
        }

        public double uDsoSDKMeasExGetValue(int iType)
        {
            // A failed lookup cannot be told apart here from a real value, so callers have no
            // error signal from this call alone.
            return _uDsoSDKMeasExGetValue(iType);
        }

        public bool uDsoSDKMeasExFreeResource()
        {
            return _uDsoSDKMeasExFreeResource();
        }

        public bool uDsoSDKSetWorkDir([MarshalAs(UnmanagedType.LPStr)]string lpsDirectory)
        {
            return _uDsoSDKSetWorkDir(lpsDirectory);
        }

        public int uDsoSDKInit()
        {
            return _uDsoSDKInit();
        }

        public int uDsoSDKInitStack([MarshalAs(UnmanagedType.LPStr)]string szSNString)
        {
            // szSNString is marshaled as ANSI text like the other LPStr parameters. The int result
            // is returned without interpretation.
            return _uDsoSDKInitStack(szSNString);
        }

        public bool uDsoSDKSelectGroup(int iGroup)
        {
            return _uDsoSDKSelectGroup(iGroup);
        }

        /// <summary>
        /// The native side writes the text into the caller's StringBuilder, which must have room
        /// for it; the same holds for the product name and serial number.
        /// </summary>
        public bool uDsoSDKGetVendorName(int iDevice, [MarshalAs(UnmanagedType.LPStr)]StringBuilder szVendorName)
        {
            return _uDsoSDKGetVendorName(iDevice, szVendorName);
        }

        public bool uDsoSDKGetProductName(int iDevice, [MarshalAs(UnmanagedType.LPStr)]StringBuilder szProductName)
        {
            return _uDsoSDKGetProductName(iDevice, szProductName);
        }

        public bool uDsoSDKGetSerialNum(int iDevice, [MarshalAs(UnmanagedType.LPStr)]StringBuilder szSerialNum)
        {
            return _uDsoSDKGetSerialNum(iDevice, szSerialNum);
        }

        public bool uDsoSDKGetCalibrationData(int iDevice, [MarshalAs(UnmanagedType.LPArray)]double[] pdbValue)
        {
            // pdbValue is filled in place by the native side. After the call the caller's array
            // holds whatever values were written.
            return _uDsoSDKGetCalibrationData(iDevice, pdbValue);
        }

        public bool uDsoSDKAutoset()
        {
            return _uDsoSDKAutoset();
        }

        public bool uDsoSDKReadIniFile([MarshalAs(UnmanagedType.LPStr)]string strFileName)
        {
            return _uDsoSDKReadIniFile(strFileName);
        }

        public bool uDsoSDKSetting(int iCh, int iItem, int iValue)
        {
            // iCh, iItem and iValue are plain ints passed straight through. Any meaning or
            // validation of the item codes lies in the native library.
            return _uDsoSDKSetting(iCh, iItem, iValue);
        }

        public bool uDsoSDKCaptureEx()
        {
            return _uDsoSDKCaptureEx();
        }

        public bool uDsoSDKReadExRaw(int iDev, ref int piFlag, [In, Out]short[] lpsData, [In, Out]double[] pdbYofsA, [In, Out] double[] pdbYofsB, [In, Out] double[] pdbYMul, ref int piTrigOfs)
        {
            // Because piFlag and piTrigOfs are passed by ref, values the native side writes appear
            // in the caller's variables after return. The array arguments are filled in place in
            // the same way.
            return _uDsoSDKReadExRaw(iDev, ref piFlag, lpsData, pdbYofsA, pdbYofsB, pdbYMul, ref piTrigOfs);
        }

        public bool uDsoSDKReadDbl_mv(int iDev, ref int piFlag, [In, Out]double[] lpsData, [In, Out]int[] piProbe)
        {
            return _uDsoSDKReadDbl_mv(iDev, ref piFlag, lpsData, piProbe);
        }

        public bool uDsoSDKReadDbl_uv(int iDev, ref int piFlag, [In, Out]double[] lpsData, [In, Out]int[] piProbe)
        {
            // Identical to the mv wrapper apart from the export it calls; both leave length
            // checking to the caller.
            return _uDsoSDKReadDbl_uv(iDev, ref piFlag, lpsData, piProbe);
        }

        public bool uDsoSDKStop()
        {
            return _uDsoSDKStop();
        }

        public int uDsoSDKGetStatus(int iDevice)
        {
            // iDevice is forwarded unchecked, so an index out of the native range is handled only
            // by the native side.
            return _uDsoSDKGetStatus(iDevice);
        }

        public bool uDsoSDKDataReady()
        {
            return _uDsoSDKDataReady();
        }

        public int uDsoSDKGetErrorCode()
        {
            return _uDsoSDKGetErrorCode();
        }

        public int uDsoSDKGetErrorCodeEx()
        {
            return _uDsoSDKGetErrorCodeEx();
        }

        public bool uDsoSDKForceTrig()
        {
            return _uDsoSDKForceTrig();
        }

        public bool uDsoSDKShutdown()
        {
            // Like every wrapper, this returns the native result as is.
            return _uDsoSDKShutdown();
        }

        public int uDsoSDKGetDeviceCount()
        {
            // The device count comes back as a raw int. Device-index arguments elsewhere in this
            // class are not checked against it.
            return _uDsoSDKGetDeviceCount();
        }
    }
}
