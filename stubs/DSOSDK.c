/*
 * Stand-in for the vendor's DSOSDK.dll and the two USB oscilloscopes it presents (two channels
 * each), so that DSOSDK_Class runs without them. Built by src/DSO_CSharp.csproj as DSOSDK.dll.so.
 *
 * Error codes (uDsoSDKGetErrorCode): 0 none, 1 no scope open, 2 bad parameter,
 *   3 file or folder not found (uDsoSDKGetErrorCodeEx gives its errno), 4 no data ready, 5 no measurement.
 * Setting items: 0 volt/div of iCh (10..5000 mV), 1 record length (1..100000 samples per channel),
 *   2 sample rate (1..100000000 S/s), 3 trigger level (-25000..25000 mV, iCh becomes the source).
 *   Defaults at init: 1000 mV/div, 1000 samples, 100000 S/s, trigger on CH1 at 0 mV.
 * Status: -1 scope not open, 0 idle, 1 waiting for trigger, 2 data ready.
 * Codes: 8 bit, 128 at 0 V, 25 codes a division; mV = (code - YOfsA) * YMul - YOfsB.
 * Calibration data: zero (mV) and gain of CH1, then CH2.
 * Measurement types: 0 max, 1 min, 2 peak to peak, 3 mean, 4 rms (mV), 5 frequency (Hz), 6 period (s).
 * Inputs, from the ini's [CH1] and [CH2]: Signal=<sine|square> <frequency Hz> <amplitude mV> <offset mV>.
 */
#include <errno.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define MAX_LEN 100000
#define TYPES 7

typedef struct
{
    int iType; /* 0 none, 1 sine, 2 square */
    double dbFreq, dbAmp, dbOffset;
} SIGNAL;

static const char *g_aszSerial[2] = { "DSO2C-0001", "DSO2C-0002" };
static char g_szWorkDir[4096] = ".";
static SIGNAL g_aSignal[2];
static int g_aiOpen[2], g_iOpenCount, g_iErrorCode, g_iErrorCodeEx;
static int g_aiVoltDiv[2], g_iRecLen, g_iSampleRate, g_iTrigLevel, g_iTrigCh;
static int g_iStatus, g_iDataLen, g_iTrigOfs, g_iFlag;
static short g_asData[2][2][MAX_LEN];
static double *g_pdbWave;
static int g_iWaveLen;
static long long g_iWaveRate;
static int g_abQueued[TYPES], g_abResult[TYPES];
static double g_adbValue[TYPES];

static int Fail(int iCode)
{
    g_iErrorCode = iCode;
    return 0;
}

/* The physical scope behind an open device index, or -1. */
static int Scope(int iDevice)
{
    return iDevice >= 0 && iDevice < g_iOpenCount ? g_aiOpen[iDevice] : -1;
}

static double Zero(int iScope, int iCh) { return 1.0 + iCh + 2 * iScope; }
static double Gain(int iScope, int iCh) { return 1.0 + 0.005 * (1 + iCh + 2 * iScope); }

static double SignalAt(int iCh, double dbT)
{
    const SIGNAL *p = &g_aSignal[iCh];
    double dbPhase = fmod(dbT * p->dbFreq, 1.0);
    if (p->iType == 1)
        return p->dbOffset + p->dbAmp * sin(2 * M_PI * dbPhase);
    if (p->iType == 2)
        return p->dbOffset + (dbPhase < 0.5 ? p->dbAmp : -p->dbAmp);
    return 0;
}

static int OpenScopes(const char *szSNString)
{
    char szList[256], *szTok;
    g_iOpenCount = 0;
    g_iErrorCode = 0;
    g_aiVoltDiv[0] = g_aiVoltDiv[1] = 1000;
    g_iRecLen = 1000;
    g_iSampleRate = 100000;
    g_iTrigLevel = g_iTrigCh = g_iStatus = 0;
    if (!szSNString)
    {
        g_aiOpen[g_iOpenCount++] = 0;
        g_aiOpen[g_iOpenCount++] = 1;
        return g_iOpenCount;
    }
    snprintf(szList, sizeof szList, "%s", szSNString);
    for (szTok = strtok(szList, ", "); szTok; szTok = strtok(NULL, ", "))
        for (int s = 0; s < 2; s++)
            if (!strcmp(szTok, g_aszSerial[s]) && g_iOpenCount < 2 && (g_iOpenCount == 0 || g_aiOpen[0] != s))
                g_aiOpen[g_iOpenCount++] = s;
    if (g_iOpenCount == 0)
        Fail(1);
    return g_iOpenCount;
}

int uDsoSDKInit(void) { return OpenScopes(NULL); }
int uDsoSDKInitStack(const char *szSNString) { return OpenScopes(szSNString ? szSNString : ""); }
int uDsoSDKGetDeviceCount(void) { return g_iOpenCount; }
int uDsoSDKGetErrorCode(void) { return g_iErrorCode; }
int uDsoSDKGetErrorCodeEx(void) { return g_iErrorCodeEx; }

int uDsoSDKSelectGroup(int iGroup)
{
    if (g_iOpenCount == 0)
        return Fail(1);
    return iGroup == 0 ? 1 : Fail(2);
}

int uDsoSDKMeasExFreeResource(void)
{
    if (!g_pdbWave)
        return Fail(5);
    free(g_pdbWave);
    g_pdbWave = NULL;
    memset(g_abQueued, 0, sizeof g_abQueued);
    memset(g_abResult, 0, sizeof g_abResult);
    return 1;
}

int uDsoSDKShutdown(void)
{
    if (g_iOpenCount == 0)
        return Fail(1);
    g_iOpenCount = g_iStatus = 0;
    if (g_pdbWave)
        uDsoSDKMeasExFreeResource();
    return 1;
}

int uDsoSDKSetWorkDir(const char *lpsDirectory)
{
    struct stat st;
    int iFound = stat(lpsDirectory, &st) == 0;
    if (!iFound || !S_ISDIR(st.st_mode))
    {
        g_iErrorCodeEx = iFound ? ENOTDIR : errno;
        return Fail(3);
    }
    snprintf(g_szWorkDir, sizeof g_szWorkDir, "%s", lpsDirectory);
    return 1;
}

int uDsoSDKReadIniFile(const char *strFileName)
{
    char szPath[8192], szLine[256], szType[16];
    int iSection = -1;
    SIGNAL sig;
    FILE *f;
    memset(g_aSignal, 0, sizeof g_aSignal);
    if (strFileName[0] == '/')
        snprintf(szPath, sizeof szPath, "%s", strFileName);
    else
        snprintf(szPath, sizeof szPath, "%s/%s", g_szWorkDir, strFileName);
    if (!(f = fopen(szPath, "r")))
    {
        g_iErrorCodeEx = errno;
        return Fail(3);
    }
    while (fgets(szLine, sizeof szLine, f))
    {
        if (szLine[0] == '[')
            iSection = !strncmp(szLine, "[CH1]", 5) ? 0 : !strncmp(szLine, "[CH2]", 5) ? 1 : -1;
        else if (iSection >= 0
                 && sscanf(szLine, " Signal = %15s %lf %lf %lf", szType, &sig.dbFreq, &sig.dbAmp, &sig.dbOffset) == 4)
        {
            sig.iType = !strcmp(szType, "sine") ? 1 : !strcmp(szType, "square") ? 2 : 0;
            g_aSignal[iSection] = sig;
        }
    }
    fclose(f);
    return 1;
}

static int WriteText(int iDevice, char *szText, const char *szValue)
{
    if (Scope(iDevice) < 0)
        return Fail(1);
    strcpy(szText, szValue);
    return 1;
}

int uDsoSDKGetVendorName(int iDevice, char *szVendorName)
{
    return WriteText(iDevice, szVendorName, "DSO Stand-in");
}

int uDsoSDKGetProductName(int iDevice, char *szProductName)
{
    return WriteText(iDevice, szProductName, "Two-channel USB DSO");
}

int uDsoSDKGetSerialNum(int iDevice, char *szSerialNum)
{
    return WriteText(iDevice, szSerialNum, g_aszSerial[Scope(iDevice) < 0 ? 0 : Scope(iDevice)]);
}

int uDsoSDKGetCalibrationData(int iDevice, double *pdbValue)
{
    int iScope = Scope(iDevice);
    if (iScope < 0)
        return Fail(1);
    for (int c = 0; c < 2; c++)
    {
        pdbValue[2 * c] = Zero(iScope, c);
        pdbValue[2 * c + 1] = Gain(iScope, c);
    }
    return 1;
}

int uDsoSDKSetting(int iCh, int iItem, int iValue)
{
    if (g_iOpenCount == 0)
        return Fail(1);
    if (iCh < 0 || iCh > 1)
        return Fail(2);
    if (iItem == 0 && iValue >= 10 && iValue <= 5000)
        g_aiVoltDiv[iCh] = iValue;
    else if (iItem == 1 && iValue >= 1 && iValue <= MAX_LEN)
        g_iRecLen = iValue;
    else if (iItem == 2 && iValue >= 1 && iValue <= 100000000)
        g_iSampleRate = iValue;
    else if (iItem == 3 && abs(iValue) <= 25000)
    {
        g_iTrigLevel = iValue;
        g_iTrigCh = iCh;
    }
    else
        return Fail(2);
    return 1;
}

int uDsoSDKAutoset(void)
{
    static const int aiSeries[] = { 10, 20, 50, 100, 200, 500, 1000, 2000, 5000 };
    if (g_iOpenCount == 0)
        return Fail(1);
    for (int c = 0; c < 2; c++)
    {
        double dbPeak = g_aSignal[c].iType ? fabs(g_aSignal[c].dbOffset) + g_aSignal[c].dbAmp : 0;
        int i = 0;
        while (i < 8 && dbPeak > 4 * aiSeries[i])
            i++;
        g_aiVoltDiv[c] = aiSeries[i];
    }
    g_iTrigLevel = (int)lround(g_aSignal[g_iTrigCh].iType ? g_aSignal[g_iTrigCh].dbOffset : 0);
    return 1;
}

int uDsoSDKCaptureEx(void)
{
    if (g_iOpenCount == 0)
        return Fail(1);
    g_iDataLen = g_iRecLen;
    g_iStatus = 1;
    for (int i = 0; i < g_iDataLen; i++)
    {
        for (int c = 0; c < 2; c++)
            for (int s = 0; s < 2; s++)
            {
                long lCode = lround(128 + (SignalAt(c, (double)i / g_iSampleRate) * Gain(s, c) + Zero(s, c))
                                    * 25 / g_aiVoltDiv[c]);
                g_asData[s][c][i] = (short)(lCode < 0 ? 0 : lCode > 255 ? 255 : lCode);
            }
        if (g_iStatus == 1 && i > 0 && SignalAt(g_iTrigCh, (double)(i - 1) / g_iSampleRate) < g_iTrigLevel
            && SignalAt(g_iTrigCh, (double)i / g_iSampleRate) >= g_iTrigLevel)
        {
            g_iStatus = 2;
            g_iTrigOfs = i;
            g_iFlag = 1;
        }
    }
    return 1;
}

int uDsoSDKDataReady(void)
{
    if (g_iOpenCount == 0)
        return Fail(1);
    return g_iStatus == 2 ? 1 : Fail(4);
}

int uDsoSDKGetStatus(int iDevice)
{
    return Scope(iDevice) < 0 ? -1 : g_iStatus;
}

int uDsoSDKForceTrig(void)
{
    if (g_iOpenCount == 0)
        return Fail(1);
    if (g_iStatus != 1)
        return Fail(4);
    g_iStatus = 2;
    g_iTrigOfs = g_iFlag = 0;
    return 1;
}

int uDsoSDKStop(void)
{
    if (g_iOpenCount == 0)
        return Fail(1);
    g_iStatus = 0;
    return 1;
}

/* Fills the per-channel scaling of the scope's last record; 0 with the error set when none is ready. */
static int Scaling(int iDev, int *piFlag, double *pdbYofsA, double *pdbYofsB, double *pdbYMul)
{
    int iScope = Scope(iDev);
    if (iScope < 0)
        return Fail(1);
    if (g_iStatus != 2)
        return Fail(4);
    for (int c = 0; c < 2; c++)
    {
        pdbYofsA[c] = 128;
        pdbYMul[c] = g_aiVoltDiv[c] / (25 * Gain(iScope, c));
        pdbYofsB[c] = Zero(iScope, c) / Gain(iScope, c);
    }
    *piFlag = g_iFlag;
    return 1;
}

int uDsoSDKReadExRaw(int iDev, int *piFlag, short *lpsData, double *pdbYofsA, double *pdbYofsB, double *pdbYMul,
                     int *piTrigOfs)
{
    if (!Scaling(iDev, piFlag, pdbYofsA, pdbYofsB, pdbYMul))
        return 0;
    for (int c = 0; c < 2; c++)
        memcpy(lpsData + c * g_iDataLen, g_asData[Scope(iDev)][c], g_iDataLen * sizeof(short));
    *piTrigOfs = g_iTrigOfs;
    return 1;
}

static double CodeToMv(short sCode, double dbYOfsA, double dbYOfsB, double dbYMul)
{
    return (sCode - dbYOfsA) * dbYMul - dbYOfsB;
}

static int ReadDbl(int iDev, int *piFlag, double *lpsData, const int *piProbe, double dbUnit)
{
    double adbA[2], adbB[2], adbMul[2];
    if (!Scaling(iDev, piFlag, adbA, adbB, adbMul))
        return 0;
    for (int c = 0; c < 2; c++)
        for (int i = 0; i < g_iDataLen; i++)
            lpsData[c * g_iDataLen + i] = CodeToMv(g_asData[Scope(iDev)][c][i], adbA[c], adbB[c], adbMul[c])
                                          * piProbe[c] * dbUnit;
    return 1;
}

int uDsoSDKReadDbl_mv(int iDev, int *piFlag, double *lpsData, int *piProbe)
{
    return ReadDbl(iDev, piFlag, lpsData, piProbe, 1);
}

int uDsoSDKReadDbl_uv(int iDev, int *piFlag, double *lpsData, int *piProbe)
{
    return ReadDbl(iDev, piFlag, lpsData, piProbe, 1000);
}

int uDsoSDKMeasExInit(int iCh, int iVoltDiv, double dbVOfs, double dbYOfsA, double dbYOfsB, double dbYMul,
                      int iProbe, int64_t iScData, int iBufLen, const short *lpwWaveform)
{
    if (g_iOpenCount == 0)
        return Fail(1);
    if (iCh < 0 || iCh > 1 || iBufLen < 2 || iScData <= 0 || iVoltDiv <= 0)
        return Fail(2);
    if (g_pdbWave)
        uDsoSDKMeasExFreeResource();
    g_iWaveLen = iBufLen / 2;
    g_iWaveRate = iScData;
    g_pdbWave = malloc(g_iWaveLen * sizeof(double));
    for (int i = 0; i < g_iWaveLen; i++)
        g_pdbWave[i] = CodeToMv(lpwWaveform[iCh * g_iWaveLen + i], dbYOfsA, dbYOfsB, dbYMul) * iProbe - dbVOfs;
    return 1;
}

int uDsoSDKMeasExAddType(int iType)
{
    if (!g_pdbWave)
        return Fail(5);
    if (iType < 0 || iType >= TYPES)
        return Fail(2);
    g_abQueued[iType] = 1;
    return 1;
}

int uDsoSDKMeasExStart(int iStart, int iEnd, int *pbForceStop)
{
    double dbMax, dbMin, dbSum = 0, dbSquares = 0, dbMid;
    int iFirst = -1, iLast = -1, iCrossings = 0;
    memset(g_abResult, 0, sizeof g_abResult);
    if (!g_pdbWave || *pbForceStop)
        return Fail(5);
    if (iStart < 0 || iEnd > g_iWaveLen || iStart >= iEnd)
        return Fail(2);
    dbMax = dbMin = g_pdbWave[iStart];
    for (int i = iStart; i < iEnd; i++)
    {
        dbMax = fmax(dbMax, g_pdbWave[i]);
        dbMin = fmin(dbMin, g_pdbWave[i]);
        dbSum += g_pdbWave[i];
        dbSquares += g_pdbWave[i] * g_pdbWave[i];
    }
    dbMid = (dbMax + dbMin) / 2;
    for (int i = iStart + 1; i < iEnd; i++)
        if (g_pdbWave[i - 1] < dbMid && g_pdbWave[i] >= dbMid)
        {
            iFirst = iFirst < 0 ? i : iFirst;
            iLast = i;
            iCrossings++;
        }
    g_adbValue[0] = dbMax;
    g_adbValue[1] = dbMin;
    g_adbValue[2] = dbMax - dbMin;
    g_adbValue[3] = dbSum / (iEnd - iStart);
    g_adbValue[4] = sqrt(dbSquares / (iEnd - iStart));
    g_adbValue[6] = iCrossings < 2 ? 0 : (double)(iLast - iFirst) / (iCrossings - 1) / g_iWaveRate;
    g_adbValue[5] = iCrossings < 2 ? 0 : 1 / g_adbValue[6];
    for (int t = 0; t < TYPES; t++)
        g_abResult[t] = g_abQueued[t] && (t < 5 || iCrossings >= 2);
    return 1;
}

int uDsoSDKMeasExGetResult(int iType)
{
    return iType >= 0 && iType < TYPES && g_abResult[iType] ? 1 : Fail(5);
}

double uDsoSDKMeasExGetValue(int iType)
{
    return uDsoSDKMeasExGetResult(iType) ? g_adbValue[iType] : 0;
}
