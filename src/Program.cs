/*
 * Opens the scope SDK, prints each scope's identity, sets up one capture on the first scope, waits
 * for a trigger and prints Vpp, Vrms and frequency for both of its channels. Settings go in
 * through uDsoSDKSetting before uDsoSDKCaptureEx. Raw codes and their per-channel scaling come
 * back from uDsoSDKReadExRaw and feed the MeasEx calls, which run init, add types, start, read and
 * free once per channel. A failed ini read is only reported, while finding no scope ends the run
 * with exit code 1.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace DSO_CSharp
{
    /// <summary>
    /// Opens the SDK, lists the scopes, captures once and measures both channels of the first
    /// scope. args[0] names another ini file than DSOSDK.ini beside the program.
    /// </summary>
    class Program
    {
        const int iRecordLength = 1000;
        const int iSampleRate = 100000;
        const int iVoltDivCH1 = 500;
        const int iVoltDivCH2 = 500;
        const int iTriggerLevel = 0;

        /// <summary>
        /// aiMeasType, aszMeasName and aszMeasUnit are parallel arrays, so entry i of each
        /// describes the same measurement and all three must keep the same length and order.
        /// </summary>
        static readonly int[] aiMeasType = { 2, 4, 5 };
        static readonly string[] aszMeasName = { "Vpp", "Vrms", "Freq" };
        static readonly string[] aszMeasUnit = { "mV", "mV", "Hz" };

        public static int Main(string[] args)
        {
            DSOSDK_Class dso = new DSOSDK_Class();
            dso.uDsoSDKSetWorkDir(AppContext.BaseDirectory);
            // A relative name such as the default is resolved against the work directory set just
            // above, as the tests show by reading a bare file name.
            if (!dso.uDsoSDKReadIniFile(args.Length > 0 ? Path.GetFullPath(args[0]) : "DSOSDK.ini"))
            {
                // Reading the ini is not fatal: the run goes on with whatever setup the SDK has
                // without it.
                Console.WriteLine("Ini file not read: error {0}, {1}", dso.uDsoSDKGetErrorCode(), dso.uDsoSDKGetErrorCodeEx());
            }
            // Init returns the number of scopes opened, and zero ends the program here before any
            // other scope call.
            if (dso.uDsoSDKInit() == 0)
            {
                Console.WriteLine("No scope found: error {0}", dso.uDsoSDKGetErrorCode());
                return 1;
            }
            int iCount = dso.uDsoSDKGetDeviceCount();
            Console.WriteLine("Scopes: {0}", iCount);
            for (int iDev = 0; iDev < iCount; iDev++)
            {
                // The SDK writes each name into these caller-owned builders.
                StringBuilder szVendorName = new StringBuilder(64);
                StringBuilder szProductName = new StringBuilder(64);
                StringBuilder szSerialNum = new StringBuilder(64);
                dso.uDsoSDKGetVendorName(iDev, szVendorName);
                dso.uDsoSDKGetProductName(iDev, szProductName);
                dso.uDsoSDKGetSerialNum(iDev, szSerialNum);
                Console.WriteLine("Scope {0}: {1} {2}, serial {3}", iDev, szVendorName, szProductName, szSerialNum);
            }

            int[] aiVoltDiv = { iVoltDivCH1, iVoltDivCH2 };
            // The second argument picks which setting the third value is for, paired here with the
            // record length, sample rate, per-channel volt/div (first argument 0 or 1) and trigger
            // level.
            dso.uDsoSDKSetting(0, 1, iRecordLength);
            dso.uDsoSDKSetting(0, 2, iSampleRate);
            dso.uDsoSDKSetting(0, 0, iVoltDivCH1);
            dso.uDsoSDKSetting(1, 0, iVoltDivCH2);
            dso.uDsoSDKSetting(0, 3, iTriggerLevel);

            dso.uDsoSDKCaptureEx();
            // Polls at most 100 times with 10 ms sleeps, so about one second, and stops as soon as
            // data is ready.
            for (int i = 0; i < 100 && !dso.uDsoSDKDataReady(); i++)
            {
                Thread.Sleep(10);
            }
            if (!dso.uDsoSDKDataReady())
            {
                Console.WriteLine("No trigger (status {0}): forcing one", dso.uDsoSDKGetStatus(0));
                dso.uDsoSDKForceTrig();
            }

            int iFlag = 0, iTrigOfs = 0;
            // Holds both channels back to back, CH1 in the first iRecordLength codes and CH2 in
            // the next.
            short[] lpsData = new short[2 * iRecordLength];
            double[] pdbYofsA = new double[2], pdbYofsB = new double[2], pdbYMul = new double[2];
            dso.uDsoSDKReadExRaw(0, ref iFlag, lpsData, pdbYofsA, pdbYofsB, pdbYMul, ref iTrigOfs);
            for (int iCh = 0; iCh < 2; iCh++)
            {
                // The whole two-channel buffer is passed with the channel index, and that
                // channel's offsets and multiplier from the raw read turn its codes into
                // millivolts.
                dso.uDsoSDKMeasExInit(iCh, aiVoltDiv[iCh], 0, pdbYofsA[iCh], pdbYofsB[iCh], pdbYMul[iCh], 1, iSampleRate, lpsData.Length, lpsData);
                foreach (int iType in aiMeasType)
                {
                    dso.uDsoSDKMeasExAddType(iType);
                }
                int iForceStop = 0;
                // Measures samples 0 to iRecordLength of the chosen channel.
                dso.uDsoSDKMeasExStart(0, iRecordLength, ref iForceStop);
                StringBuilder szLine = new StringBuilder("CH" + (iCh + 1) + ":");
                for (int i = 0; i < aiMeasType.Length; i++)
                {
                    szLine.Append("  " + aszMeasName[i] + " ");
                    // A type whose result is unavailable prints "--" instead of a value.
                    szLine.Append(dso.uDsoSDKMeasExGetResult(aiMeasType[i])
                        ? dso.uDsoSDKMeasExGetValue(aiMeasType[i]).ToString("F0") + " " + aszMeasUnit[i] : "--");
                }
                Console.WriteLine(szLine);
                // Resources are freed after each channel so the next channel's init starts clean.
                dso.uDsoSDKMeasExFreeResource();
            }
            dso.uDsoSDKShutdown();
            return 0;
        }
    }
}
