/*
 * Stand-in for the slap scanner's native driver TPAPI.dll (no scanner and no driver here).
 * Built as libTPAPI.so, where Mono looks for DllImport("TPAPI.dll"). One scanner is listed;
 * its settings are kept in memory, and a capture runs on a thread of its own that calls the
 * image callback with generated frames (one byte a pixel), then the finished image.
 */
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <stdlib.h>
#include <unistd.h>

enum
{
    NOERROR = 0, UNINITIALIZED = 8001, DEVICEUNAVAILABLE = 8003, PARAMETEROUTOFRANGE = 8006,
    INVALIDSTATE = 8007, ACCESSVIOLATION = 8008, DFC_TOOMANYFINGERS = 8011,
    DFC_NONPERMISSABLE_FINGER_COMBINATION = 8012
};
enum { CSTATE_PREVIEW = 1, CSTATE_FINISHED = 5, CSTATE_CANCELED = 7 };
enum { CC_CANCEL_CAPTURE = 0, CC_CAPTURE_IMAGE = 1, CC_FINISH_IMAGE = 2 };
enum { CTYPE_SLAP_FOUR = 2, CTYPE_SLAP_LFOUR = 4, CTYPE_SLAP_RFOUR = 5, CTYPE_SLAP_THUMBS = 6,
       CTYPE_ROLL_RLITTLE = 18, CT_DIRECT = 21 };
#define CMODE_AUTO_CAP 0x00800000u
#define UI_4_4_2_TRI_LED 2
#define HANDLE 1u
#define MAX_VIDEO_W 800
#define MAX_VIDEO_H 750
#define PREVIEW_FRAMES 25
#define FRAME_MS 40

typedef struct { char device_name[255]; char assy_model[16]; char assy_sn[16]; uint32_t libType; } s_regDevInfo;
typedef struct { char assy_make[8]; char assy_model[16]; char assy_sn[16]; char sw_version[12]; } s_devInfo;
typedef struct { uint32_t x, y; } s_imgSize;
typedef struct { uint16_t cover_factor, roll_time, contact_area, good_area, dark_area, light_area, smear_area; } s_imgQA;
typedef struct { uint32_t minimum, okay, good; } s_fngrThlds;
typedef struct { int32_t led[13]; } s_442TriLED;
typedef int (*ImgCallBk)(uint32_t hDev, int32_t capState, uint8_t *buf, uint16_t x, uint16_t y, int32_t capType);

static const char *DeviceName = "LScan Stand-in";
static const uint32_t LibType = 1;

static pthread_mutex_t Lock = PTHREAD_MUTEX_INITIALIZER;
static int Initialized, Open, Calibrated;
static uint32_t Dpi, MaxHand, CapDelay, CapTimeout, AltCapTimeout, PrimaryFingers, Rtqa[4];
static s_fngrThlds Thresholds[4];
static s_442TriLED Leds;

/* The capture under way */
static pthread_t CaptureThread;
static int Capturing, Joinable, Control = -1, HaveImage;
static int32_t CapType;
static uint32_t CapMode, FingerMap;
static uint16_t VideoW, VideoH;
static ImgCallBk CallBack;
static void *Context;
static uint8_t *Finished;
static uint32_t FinishedW, FinishedH;

static void Defaults(void)
{
    int i;
    Dpi = 500; MaxHand = 800; CapDelay = 200; CapTimeout = 10000; AltCapTimeout = 5000; PrimaryFingers = 4;
    for (i = 0; i < 4; i++)
    {
        Thresholds[i].minimum = 20; Thresholds[i].okay = 40; Thresholds[i].good = 60;
        Rtqa[i] = 30;
    }
    memset(&Leds, 0, sizeof(Leds));
}

static int CheckHandle(uint32_t hDev)
{
    if (!Initialized) return UNINITIALIZED;
    return (Open && hDev == HANDLE) ? NOERROR : DEVICEUNAVAILABLE;
}

static int TypeSupported(int32_t capType) { return capType >= 0 && capType <= CTYPE_ROLL_RLITTLE; }

static void FinishedSize(uint32_t dpi, uint32_t *x, uint32_t *y)
{
    /* The slap platen: 3.2 by 3 inches */
    *x = dpi * 16 / 5;
    *y = dpi * 3;
}

static uint32_t AllowedFingers(int32_t capType)
{
    switch (capType)
    {
    case CTYPE_SLAP_LFOUR: return 0x3C0;
    case CTYPE_SLAP_RFOUR: return 0x01E;
    case CTYPE_SLAP_THUMBS: return 0x021;
    case CTYPE_SLAP_FOUR: return 0x3DE;
    default: return 0x3FF;
    }
}

/* The platen is split into one column a finger that the capture type takes: ridges where a
   finger of the map lies, blank (white) platen where it is left out. */
static void Pattern(uint8_t *buf, uint32_t w, uint32_t h, uint32_t phase)
{
    uint32_t allowed = AllowedFingers(CapType), fingers[10], n = 0, b, x, y;
    for (b = 0; b < 10; b++)
        if (allowed & (1u << b)) fingers[n++] = 1u << b;
    for (y = 0; y < h; y++)
        for (x = 0; x < w; x++)
            buf[y * w + x] = !(FingerMap & fingers[x * n / w]) ? 255 :
                (uint8_t)(((x / 8 + y / 8 + phase) & 1) ? 40 + (x + y) % 64 : 200 - (x * y) % 32);
}

static void *CaptureMain(void *arg)
{
    uint8_t *frame = malloc((size_t)VideoW * VideoH);
    int n = 0, control, state;
    (void)arg;
    for (;;)
    {
        pthread_mutex_lock(&Lock);
        control = Control;
        pthread_mutex_unlock(&Lock);
        if (control == CC_CANCEL_CAPTURE) { state = CSTATE_CANCELED; break; }
        if (control >= CC_CAPTURE_IMAGE || ((CapMode & CMODE_AUTO_CAP) && n >= PREVIEW_FRAMES)) { state = CSTATE_FINISHED; break; }
        Pattern(frame, VideoW, VideoH, n++);
        CallBack(HANDLE, CSTATE_PREVIEW, frame, VideoW, VideoH, (int32_t)(intptr_t)Context);
        usleep(FRAME_MS * 1000);
    }
    free(frame);
    if (state == CSTATE_FINISHED)
    {
        uint32_t w, h;
        FinishedSize(Dpi, &w, &h);
        pthread_mutex_lock(&Lock);
        free(Finished);
        Finished = malloc((size_t)w * h);
        FinishedW = w; FinishedH = h;
        Pattern(Finished, w, h, 0);
        HaveImage = 1;
        pthread_mutex_unlock(&Lock);
        CallBack(HANDLE, CSTATE_FINISHED, Finished, (uint16_t)w, (uint16_t)h, (int32_t)(intptr_t)Context);
    }
    else
        CallBack(HANDLE, CSTATE_CANCELED, NULL, 0, 0, (int32_t)(intptr_t)Context);
    pthread_mutex_lock(&Lock);
    Capturing = 0;
    pthread_mutex_unlock(&Lock);
    return NULL;
}

/* Ends the capture under way and waits for its last callback, unless called from that callback. */
static void EndCapture(int control)
{
    int join;
    pthread_mutex_lock(&Lock);
    if (Capturing && Control < 0) Control = control;
    join = Joinable && !pthread_equal(pthread_self(), CaptureThread);
    if (join) Joinable = 0;
    pthread_mutex_unlock(&Lock);
    if (join) pthread_join(CaptureThread, NULL);
}

int TP_InitializeAPI(void)
{
    pthread_mutex_lock(&Lock);
    if (!Initialized) { Initialized = 1; Defaults(); }
    pthread_mutex_unlock(&Lock);
    return NOERROR;
}

int TP_TerminateAPI(void)
{
    if (!Initialized) return UNINITIALIZED;
    EndCapture(CC_CANCEL_CAPTURE);
    Open = 0;
    Initialized = 0;
    return NOERROR;
}

int TP_GetDeviceList(uint32_t *pNumDev, s_regDevInfo *pList)
{
    if (!Initialized) return UNINITIALIZED;
    if (pNumDev == NULL) return ACCESSVIOLATION;
    if (*pNumDev >= 1 && pList != NULL)
    {
        memset(pList, 0, sizeof(*pList));
        strcpy(pList->device_name, DeviceName);
        strcpy(pList->assy_model, "STANDIN-SLAP");
        strcpy(pList->assy_sn, "SS-0001234");
        pList->libType = LibType;
    }
    *pNumDev = 1;
    return NOERROR;
}

int TP_OpenDevice(const uint8_t *pDevName, uint32_t libType, uint32_t *hDev)
{
    if (!Initialized) return UNINITIALIZED;
    if (pDevName == NULL || hDev == NULL) return ACCESSVIOLATION;
    if (strncmp((const char *)pDevName, DeviceName, 255) != 0 || libType != LibType) return DEVICEUNAVAILABLE;
    if (Open) return INVALIDSTATE;
    Open = 1;
    HaveImage = 0;
    *hDev = HANDLE;
    return NOERROR;
}

int TP_CloseDevice(uint32_t hDev)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    EndCapture(CC_CANCEL_CAPTURE);
    Open = 0;
    return NOERROR;
}

int TP_DeviceConnected(uint32_t hDev) { return CheckHandle(hDev) == NOERROR; }

int TP_GetDeviceInfo(uint32_t hDev, s_devInfo *info)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    memset(info, 0, sizeof(*info));
    strcpy(info->assy_make, "ALTELIO");
    strcpy(info->assy_model, "STANDIN-SLAP");
    strcpy(info->assy_sn, "SS-0001234");
    strcpy(info->sw_version, "1.0.0");
    return NOERROR;
}

int TP_IsCaptureTypeSupported(uint32_t hDev, int32_t capType, int32_t *yes)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    *yes = TypeSupported(capType);
    return NOERROR;
}

int TP_IsAutoCaptureSupported(uint32_t hDev, int32_t capType, int32_t *yes)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    /* Flat captures only: the slaps, not the rolls */
    *yes = capType >= 1 && capType <= 8;
    return NOERROR;
}

int TP_GetMaxVideoSize(uint32_t hDev, int32_t capType, uint16_t *videoW, uint16_t *videoH)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    if (!TypeSupported(capType)) return PARAMETEROUTOFRANGE;
    *videoW = MAX_VIDEO_W;
    *videoH = MAX_VIDEO_H;
    return NOERROR;
}

int TP_GetFinishedImageSize(uint32_t hDev, int32_t capType, uint32_t dpi, s_imgSize *imgSize)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    if (!TypeSupported(capType) || (dpi != 500 && dpi != 1000)) return PARAMETEROUTOFRANGE;
    FinishedSize(dpi, &imgSize->x, &imgSize->y);
    return NOERROR;
}

int TP_IsDeviceUISupported(uint32_t hDev, int32_t uiType, int32_t *yes)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    *yes = uiType == UI_4_4_2_TRI_LED;
    return NOERROR;
}

int TP_SetDeviceUI(uint32_t hDev, int32_t uiType, const s_442TriLED *ui)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    if (uiType != UI_4_4_2_TRI_LED) return PARAMETEROUTOFRANGE;
    Leds = *ui;
    return NOERROR;
}

int TP_GetDeviceUI(uint32_t hDev, int32_t uiType, s_442TriLED *ui)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    if (uiType != UI_4_4_2_TRI_LED) return PARAMETEROUTOFRANGE;
    *ui = Leds;
    return NOERROR;
}

static int StartCapture(uint32_t hDev, int32_t capType, uint32_t capMode, uint32_t dfcMap, int dfc,
                        uint32_t w, uint32_t h, ImgCallBk callBack, void *context)
{
    int r = CheckHandle(hDev), bits = 0;
    uint32_t m;
    if (r != NOERROR) return r;
    if (!TypeSupported(capType) || callBack == NULL || w == 0 || h == 0 || w > MAX_VIDEO_W || h > MAX_VIDEO_H)
        return PARAMETEROUTOFRANGE;
    if (dfc && (dfcMap == 0 || (dfcMap & ~AllowedFingers(capType)) != 0)) return DFC_NONPERMISSABLE_FINGER_COMBINATION;
    for (m = dfcMap; m != 0; m &= m - 1) bits++;
    if (dfc && bits > 4) return DFC_TOOMANYFINGERS;
    EndCapture(CC_CANCEL_CAPTURE); /* reaps a capture that has ended by itself */
    pthread_mutex_lock(&Lock);
    if (Capturing) { pthread_mutex_unlock(&Lock); return INVALIDSTATE; }
    Capturing = 1;
    Control = -1;
    CapType = capType; CapMode = capMode; FingerMap = dfcMap;
    VideoW = (uint16_t)w; VideoH = (uint16_t)h;
    CallBack = callBack; Context = context;
    pthread_mutex_unlock(&Lock);
    if (pthread_create(&CaptureThread, NULL, CaptureMain, NULL) != 0) { Capturing = 0; return INVALIDSTATE; }
    Joinable = 1;
    return NOERROR;
}

int TP_StartPreview(uint32_t hDev, int32_t capType, uint32_t capMode, uint16_t videoW, uint16_t videoH,
                    ImgCallBk callBack, void *context)
{
    return StartCapture(hDev, capType, capMode, AllowedFingers(capType), 0, videoW, videoH, callBack, context);
}

int TP_StartPreviewDFC(uint32_t hDev, int32_t capType, uint32_t capMode, uint32_t dfcMap, s_imgSize *videoSz,
                       ImgCallBk callBack, void *context)
{
    if (videoSz == NULL) return ACCESSVIOLATION;
    return StartCapture(hDev, capType, capMode, dfcMap, 1, videoSz->x, videoSz->y, callBack, context);
}

int TP_CaptureControl(uint32_t hDev, int32_t capControl)
{
    int r = CheckHandle(hDev), capturing;
    if (r != NOERROR) return r;
    if (capControl < CC_CANCEL_CAPTURE || capControl > CC_FINISH_IMAGE) return PARAMETEROUTOFRANGE;
    pthread_mutex_lock(&Lock);
    capturing = Capturing && Control < 0;
    pthread_mutex_unlock(&Lock);
    if (!capturing) return INVALIDSTATE;
    EndCapture(capControl);
    return NOERROR;
}

int TP_GetImageQA(uint32_t hDev, s_imgQA *qa)
{
    int r = CheckHandle(hDev);
    uint64_t i, n, dark = 0, light = 0;
    if (r != NOERROR) return r;
    if (!HaveImage) return INVALIDSTATE;
    n = (uint64_t)FinishedW * FinishedH;
    for (i = 0; i < n; i++)
    {
        if (Finished[i] < 85) dark++;
        else if (Finished[i] > 170) light++;
    }
    memset(qa, 0, sizeof(*qa));
    qa->dark_area = (uint16_t)(dark * 100 / n);
    qa->light_area = (uint16_t)(light * 100 / n);
    qa->good_area = (uint16_t)(100 - qa->dark_area - qa->light_area);
    qa->contact_area = (uint16_t)(100 - qa->light_area);
    qa->cover_factor = qa->good_area;
    return NOERROR;
}

int TP_QuerySwitches(uint32_t hDev, int32_t mode, uint32_t waitMsec, uint32_t prompt, uint32_t *freq,
                     uint32_t *time, uint16_t *switchState)
{
    int r = CheckHandle(hDev);
    (void)prompt; (void)freq; (void)time;
    if (r != NOERROR) return r;
    if (mode == -1) return NOERROR;
    /* No switch is pressed: after the wait every switch reads open, nothing latched */
    if (mode != 2 && waitMsec > 0) usleep(waitMsec * 1000);
    *switchState = 0x00F0;
    return NOERROR;
}

int TP_ResetDevice(uint32_t hDev)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    EndCapture(CC_CANCEL_CAPTURE);
    Defaults();
    return NOERROR;
}

int TP_IsCalibrationSupported(uint32_t hDev, int32_t capType, int32_t *yes)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    *yes = TypeSupported(capType) || capType == CT_DIRECT;
    return NOERROR;
}

int TP_IsCalibrated(uint32_t hDev, int32_t capType, int32_t *yes)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    *yes = Calibrated && (TypeSupported(capType) || capType == CT_DIRECT);
    return NOERROR;
}

int TP_CalibrateScanner(uint32_t hDev, int32_t capType)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    if (!TypeSupported(capType) && capType != CT_DIRECT) return PARAMETEROUTOFRANGE;
    if (Capturing) return INVALIDSTATE;
    Calibrated = 1;
    return NOERROR;
}

int TP_GetResolution(uint32_t hDev, int32_t capType, uint32_t *dpi)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    if (!TypeSupported(capType)) return PARAMETEROUTOFRANGE;
    *dpi = Dpi;
    return NOERROR;
}

int TP_SetResolution(uint32_t hDev, int32_t capType, uint32_t dpi)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    if (!TypeSupported(capType) || (dpi != 500 && dpi != 1000)) return PARAMETEROUTOFRANGE;
    Dpi = dpi;
    return NOERROR;
}

int TP_SetMaxHandSize(uint32_t hDev, int32_t maxHandSize)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    if (maxHandSize != 800 && maxHandSize != 1000) return PARAMETEROUTOFRANGE;
    MaxHand = (uint32_t)maxHandSize;
    return NOERROR;
}

int TP_GetMaxHandSize(uint32_t hDev, int32_t *maxHandSize)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    *maxHandSize = (int32_t)MaxHand;
    return NOERROR;
}

int TP_SendBulkData(uint32_t hDev, int32_t dataType, const uint8_t *buffer, uint32_t length)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    if (dataType != 20 && dataType != 90) return PARAMETEROUTOFRANGE;
    if (buffer == NULL && length > 0) return ACCESSVIOLATION;
    return NOERROR;
}

int TP_GetSlapFngrThresholds(uint32_t hDev, s_fngrThlds *thresholds)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    memcpy(thresholds, Thresholds, sizeof(Thresholds));
    return NOERROR;
}

int TP_SetSlapFngrThresholds(uint32_t hDev, const s_fngrThlds *thresholds)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    memcpy(Thresholds, thresholds, sizeof(Thresholds));
    return NOERROR;
}

int TP_GetSlapFngrRTQA(uint32_t hDev, uint32_t *rtqa)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    memcpy(rtqa, Rtqa, sizeof(Rtqa));
    return NOERROR;
}

int TP_SetSlapFngrRTQA(uint32_t hDev, const uint32_t *rtqa)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    memcpy(Rtqa, rtqa, sizeof(Rtqa));
    return NOERROR;
}

int TP_GetSlapAutoCapTimeouts(uint32_t hDev, uint32_t *capDelay, uint32_t *capTmOut, uint32_t *altCapTmOut)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    *capDelay = CapDelay; *capTmOut = CapTimeout; *altCapTmOut = AltCapTimeout;
    return NOERROR;
}

int TP_SetSlapAutoCapTimeouts(uint32_t hDev, uint32_t capDelay, uint32_t capTmOut, uint32_t altCapTmOut)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    CapDelay = capDelay; CapTimeout = capTmOut; AltCapTimeout = altCapTmOut;
    return NOERROR;
}

int TP_GetSlapAutoCapPrimaryFngrs(uint32_t hDev, uint32_t *numFngrs)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    *numFngrs = PrimaryFingers;
    return NOERROR;
}

int TP_SetSlapAutoCapPrimaryFngrs(uint32_t hDev, uint32_t numFngrs)
{
    int r = CheckHandle(hDev);
    if (r != NOERROR) return r;
    if (numFngrs < 1 || numFngrs > 4) return PARAMETEROUTOFRANGE;
    PrimaryFingers = numFngrs;
    return NOERROR;
}
