/*
 * xUnit tests drive DSOSDK_Class against scopes described by ini text written to a test.ini beside
 * the test binary. The tests cover opening, naming and selecting scopes, calibration, settings and
 * autoset, trigger handling, raw and scaled reads, waveform measurement, error codes and shutdown.
 * They also run Program.Main end to end while capturing the console. Parallel runs are disabled
 * because every test rewrites the same test.ini and one of them swaps Console.Out.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DSO_CSharp.Tests
{
    public class DSOSDKTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own SDK object.
        /// </summary>
        readonly DSOSDK_Class dso = new DSOSDK_Class();

        /// <summary>
        /// Each call overwrites the same file and returns its full path.
        /// </summary>
        static string WriteIni(string szText)
        {
            string szPath = Path.Combine(AppContext.BaseDirectory, "test.ini");
            File.WriteAllText(szPath, szText);
            return szPath;
        }

        /// <summary>
        /// Every test that opens through here expects exactly two scopes to be found.
        /// </summary>
        void Open(string szIni)
        {
            Assert.True(dso.uDsoSDKReadIniFile(WriteIni(szIni)));
            Assert.Equal(2, dso.uDsoSDKInit());
        }

        /// <summary>
        /// The flag and trigger offset are preset to -1 so a caller can tell whether the read wrote
        /// them, and the two offset arrays are discarded.
        /// </summary>
        int ReadRaw(int iDev, short[] lpsData, double[] pdbYMul, out int iFlag)
        {
            int iTrigOfs = -1;
            iFlag = -1;
            Assert.True(dso.uDsoSDKReadExRaw(iDev, ref iFlag, lpsData, new double[2], new double[2], pdbYMul, ref iTrigOfs));
            return iTrigOfs;
        }

        [Fact]
        public void Start_MeasuresTheIniSignalsAndForcesATriggerOnNoSignal()
        {
            TextWriter original = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The ranges allow 40 mV either side, so CH1 must read about 1600 mV and CH2 about
                // 800 mV.
                Assert.Equal(0, Program.Main(new[] { WriteIni("[CH1]\nSignal=square 2000 800 0\n[CH2]\nSignal=sine 500 400 0\n") }));
                Match m = Regex.Match(output.ToString(), @"CH1:  Vpp (\d+) mV .* Freq 2000 Hz\s+CH2:  Vpp (\d+) mV .* Freq 500 Hz");
                Assert.True(m.Success, output.ToString());
                Assert.InRange(int.Parse(m.Groups[1].Value), 1560, 1640);
                Assert.InRange(int.Parse(m.Groups[2].Value), 760, 840);

                // A missing ini still returns 0. Output from both runs builds up in the same
                // writer, so [\s\S]* lets the pattern span lines: error 3 with errno 2, then a
                // forced trigger from status 1, then a frequency that could not be measured.
                Assert.Equal(0, Program.Main(new[] { "no-such.ini" }));
                Assert.Matches(@"Ini file not read: error 3, 2\s[\s\S]*No trigger \(status 1\)[\s\S]*CH1: .* Freq --", output.ToString());
            }
            finally
            {
                Console.SetOut(original);
            }
        }

        [Fact]
        public void Open_InitOpensBothScopesOfGroupZero()
        {
            string szIni = WriteIni("");
            // A directory that does not exist is rejected, and the next call sets a real one.
            Assert.False(dso.uDsoSDKSetWorkDir(Path.Combine(AppContext.BaseDirectory, "no-such-dir")));
            Assert.True(dso.uDsoSDKSetWorkDir(AppContext.BaseDirectory));
            // A bare file name works here because it is resolved against the work directory.
            Assert.True(dso.uDsoSDKReadIniFile(Path.GetFileName(szIni)));
            Assert.Equal(2, dso.uDsoSDKInit());
            Assert.Equal(2, dso.uDsoSDKGetDeviceCount());
            Assert.True(dso.uDsoSDKSelectGroup(0));
            Assert.False(dso.uDsoSDKSelectGroup(1));
            // InitStack replaces the open set: an unknown serial opens no scope and the device
            // count drops to 0.
            Assert.Equal(0, dso.uDsoSDKInitStack("NO-SUCH-SERIAL"));
            Assert.Equal(0, dso.uDsoSDKGetDeviceCount());
        }

        [Fact]
        public void Identify_NamesReachTheCallerAndInitStackOpensTheNamedScope()
        {
            Open("");
            StringBuilder[] aszSerial = { new StringBuilder(32), new StringBuilder(32) };
            StringBuilder szVendorName = new StringBuilder(32), szProductName = new StringBuilder(32);
            Assert.True(dso.uDsoSDKGetVendorName(1, szVendorName));
            Assert.True(dso.uDsoSDKGetProductName(1, szProductName));
            Assert.NotEmpty(szVendorName.ToString() + szProductName);
            Assert.True(dso.uDsoSDKGetSerialNum(0, aszSerial[0]));
            Assert.True(dso.uDsoSDKGetSerialNum(1, aszSerial[1]));
            Assert.NotEqual(aszSerial[0].ToString(), aszSerial[1].ToString());

            // Opening by the second scope's serial gives one scope, which becomes index 0, so
            // index 1 then fails.
            Assert.Equal(1, dso.uDsoSDKInitStack(aszSerial[1].ToString()));
            StringBuilder szSerialNum = new StringBuilder(32);
            Assert.True(dso.uDsoSDKGetSerialNum(0, szSerialNum));
            Assert.Equal(aszSerial[1].ToString(), szSerialNum.ToString());
            Assert.False(dso.uDsoSDKGetSerialNum(1, szSerialNum));
        }

        [Fact]
        public void Calibration_EachOpenScopeReportsItsOwn()
        {
            Open("");
            double[] pdbValue0 = new double[4], pdbValue1 = new double[4];
            Assert.True(dso.uDsoSDKGetCalibrationData(0, pdbValue0));
            Assert.True(dso.uDsoSDKGetCalibrationData(1, pdbValue1));
            // The two scopes return four-entry calibration arrays that differ, and index 2 lies
            // outside the open set.
            Assert.NotEqual(pdbValue0, pdbValue1);
            Assert.InRange(pdbValue1[3], 0.95, 1.05);
            Assert.False(dso.uDsoSDKGetCalibrationData(2, pdbValue1));
        }

        [Fact]
        public void Configure_SettingRejectsOutOfRangeAndAutosetFitsTheSignal()
        {
            Open("[CH1]\nSignal=sine 1000 300 0\n[CH2]\nSignal=square 1000 2500 500\n");
            // Volt/div 5001, channel 2 and setting 4 are each refused, and the last refusal leaves
            // error code 2, while a negative trigger level on CH2 is accepted.
            Assert.False(dso.uDsoSDKSetting(0, 0, 5001));
            Assert.False(dso.uDsoSDKSetting(2, 0, 100));
            Assert.False(dso.uDsoSDKSetting(0, 4, 1));
            Assert.Equal(2, dso.uDsoSDKGetErrorCode());
            Assert.True(dso.uDsoSDKSetting(1, 3, -20000));

            Assert.True(dso.uDsoSDKAutoset());
            Assert.True(dso.uDsoSDKCaptureEx());
            Assert.True(dso.uDsoSDKDataReady());
            double[] pdbValue = new double[4], pdbYMul = new double[2];
            Assert.True(dso.uDsoSDKGetCalibrationData(0, pdbValue));
            ReadRaw(0, new short[2000], pdbYMul, out _);
            // After autoset, each channel's multiplier times 25 times its calibration entry (index
            // 1 for CH1, 3 for CH2) comes to 100 for CH1 and 1000 for CH2.
            Assert.Equal(100, pdbYMul[0] * 25 * pdbValue[1], 6);
            Assert.Equal(1000, pdbYMul[1] * 25 * pdbValue[3], 6);
        }

        [Fact]
        public void Acquire_WaitsForTheTriggerUntilForcedOrStopped()
        {
            Open("[CH1]\nSignal=sine 1000 1000 0\n");
            short[] lpsData = new short[2000];
            // At level 2000 this capture is not triggered: it stays at status 1 until forced, then
            // reads status 2 with trigger offset 0 and flag 0.
            Assert.True(dso.uDsoSDKSetting(0, 3, 2000));
            Assert.True(dso.uDsoSDKCaptureEx());
            Assert.False(dso.uDsoSDKDataReady());
            Assert.Equal(1, dso.uDsoSDKGetStatus(0));
            Assert.True(dso.uDsoSDKForceTrig());
            Assert.True(dso.uDsoSDKDataReady());
            Assert.Equal(2, dso.uDsoSDKGetStatus(1));
            Assert.Equal(0, ReadRaw(0, lpsData, new double[2], out int iFlag));
            Assert.Equal(0, iFlag);

            Assert.True(dso.uDsoSDKCaptureEx());
            // Stopping returns the status to 0, and a read then fails with error code 4.
            Assert.True(dso.uDsoSDKStop());
            Assert.Equal(0, dso.uDsoSDKGetStatus(0));
            int iTrigOfs = 0;
            Assert.False(dso.uDsoSDKReadExRaw(0, ref iFlag, lpsData, new double[2], new double[2], new double[2], ref iTrigOfs));
            Assert.Equal(4, dso.uDsoSDKGetErrorCode());

            // At level 500 the signal triggers by itself, giving trigger offset 9 and flag 1.
            Assert.True(dso.uDsoSDKSetting(0, 3, 500));
            Assert.True(dso.uDsoSDKCaptureEx());
            Assert.True(dso.uDsoSDKDataReady());
            Assert.Equal(9, ReadRaw(0, lpsData, new double[2], out iFlag));
            Assert.Equal(1, iFlag);
        }

        [Fact]
        public void Read_ScaledCodesAgreeWithMillivoltsAndMicrovolts()
        {
            Open("[CH1]\nSignal=sine 1000 1000 0\n[CH2]\nSignal=square 500 700 100\n");
            Assert.True(dso.uDsoSDKCaptureEx());
            short[] lpsData = new short[2000];
            double[] pdbYofsA = new double[2], pdbYofsB = new double[2], pdbYMul = new double[2];
            double[] pdbMv = new double[2000], pdbUv = new double[2000];
            int iFlag = 0, iTrigOfs = 0;
            Assert.True(dso.uDsoSDKReadExRaw(1, ref iFlag, lpsData, pdbYofsA, pdbYofsB, pdbYMul, ref iTrigOfs));
            // CH1 and CH2 both use factor 1 in millivolts, while the microvolt read gives CH2
            // factor 10, so its values come out ten times larger.
            Assert.True(dso.uDsoSDKReadDbl_mv(1, ref iFlag, pdbMv, new[] { 1, 1 }));
            Assert.True(dso.uDsoSDKReadDbl_uv(1, ref iFlag, pdbUv, new[] { 1, 10 }));
            for (int i = 0; i < 2000; i++)
            {
                int iCh = i / 1000;
                // Each millivolt value must be within one multiplier step of (code − YofsA) × YMul
                // − YofsB; for example code 178 with YofsA 128, YMul 10 and YofsB 0 gives 500 mV.
                Assert.InRange(pdbMv[i] - ((lpsData[i] - pdbYofsA[iCh]) * pdbYMul[iCh] - pdbYofsB[iCh]), -pdbYMul[iCh], pdbYMul[iCh]);
                Assert.Equal(pdbMv[i] * 1000 * (iCh == 0 ? 1 : 10), pdbUv[i], 6);
            }
            Assert.InRange(pdbMv[25], 1000 - pdbYMul[0], 1000 + pdbYMul[0]);
        }

        [Fact]
        public void Measure_WaveformValuesAndTheirFailures()
        {
            Open("");
            short[] lpwWaveform = new short[2000];
            for (int i = 0; i < 1000; i++)
            {
                // Only the CH2 half is filled: 50 codes of 178 then 50 of 98, so the period is 100
                // samples.
                lpwWaveform[1000 + i] = (short)(i % 100 < 50 ? 178 : 98);
            }
            // Channel 2 is refused. With offset 128 and multiplier 10 the CH2 codes map to
            // (178−128)×10 = 500 mV and (98−128)×10 = −300 mV.
            Assert.False(dso.uDsoSDKMeasExInit(2, 500, 0, 128, 0, 10, 1, 100000, 2000, lpwWaveform));
            Assert.True(dso.uDsoSDKMeasExInit(1, 500, 0, 128, 0, 10, 1, 100000, 2000, lpwWaveform));
            foreach (int iType in new[] { 2, 3, 4, 5 })
            {
                Assert.True(dso.uDsoSDKMeasExAddType(iType));
            }
            Assert.False(dso.uDsoSDKMeasExAddType(7));
            int iForceStop = 0;
            Assert.True(dso.uDsoSDKMeasExStart(0, 1000, ref iForceStop));
            // Vpp is 500 − (−300) = 800, RMS is the square root of the mean of 500² and 300², and
            // a 100-sample period at 100000 samples/s gives 1000 Hz.
            Assert.Equal(800, dso.uDsoSDKMeasExGetValue(2), 6);
            Assert.Equal(100, dso.uDsoSDKMeasExGetValue(3), 6);
            Assert.Equal(Math.Sqrt((500.0 * 500 + 300 * 300) / 2), dso.uDsoSDKMeasExGetValue(4), 6);
            Assert.Equal(1000, dso.uDsoSDKMeasExGetValue(5), 6);
            // Type 1 was never added, so it has no result.
            Assert.False(dso.uDsoSDKMeasExGetResult(1));

            // A 150-sample window still yields a Vpp result but no frequency.
            Assert.True(dso.uDsoSDKMeasExStart(0, 150, ref iForceStop));
            Assert.True(dso.uDsoSDKMeasExGetResult(2));
            Assert.False(dso.uDsoSDKMeasExGetResult(5));
            // 1001 samples exceeds the 1000 per channel. A nonzero iForceStop makes the start fail
            // and clears the earlier results.
            Assert.False(dso.uDsoSDKMeasExStart(0, 1001, ref iForceStop));
            iForceStop = 1;
            Assert.False(dso.uDsoSDKMeasExStart(0, 1000, ref iForceStop));
            Assert.False(dso.uDsoSDKMeasExGetResult(2));

            Assert.True(dso.uDsoSDKMeasExFreeResource());
            iForceStop = 0;
            // After the resources are freed, a start fails until the next init.
            Assert.False(dso.uDsoSDKMeasExStart(0, 1000, ref iForceStop));
        }

        [Fact]
        public void Errors_AFailedFileCallReportsItsCodeAndErrno()
        {
            Open("");
            // A successful open leaves error code 0.
            Assert.Equal(0, dso.uDsoSDKGetErrorCode());
            Assert.False(dso.uDsoSDKReadIniFile(Path.Combine(AppContext.BaseDirectory, "no-such.ini")));
            Assert.Equal(3, dso.uDsoSDKGetErrorCode());
            Assert.Equal(2, dso.uDsoSDKGetErrorCodeEx());
        }

        [Fact]
        public void Shutdown_EveryScopeCallFailsAfterIt()
        {
            Open("");
            Assert.True(dso.uDsoSDKShutdown());
            int iFlag = 0, iTrigOfs = 0;
            Assert.Equal(0, dso.uDsoSDKGetDeviceCount());
            // After shutdown the status is -1 and counts are 0. A second shutdown fails with error
            // code 1.
            Assert.Equal(-1, dso.uDsoSDKGetStatus(0));
            Assert.False(dso.uDsoSDKSelectGroup(0));
            Assert.False(dso.uDsoSDKCaptureEx());
            Assert.False(dso.uDsoSDKDataReady());
            Assert.False(dso.uDsoSDKReadExRaw(0, ref iFlag, new short[2000], new double[2], new double[2], new double[2], ref iTrigOfs));
            Assert.False(dso.uDsoSDKMeasExInit(0, 500, 0, 128, 0, 10, 1, 100000, 2000, new short[2000]));
            Assert.False(dso.uDsoSDKShutdown());
            Assert.Equal(1, dso.uDsoSDKGetErrorCode());
        }
    }
}
