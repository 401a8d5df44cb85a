/*
 * Stand-in for the iris camera's native driver libMobileEyesAutoCapture.dll (no camera and no
 * driver here). Built as libMobileEyesAutoCapture.so; its decorated C++ entry points are mapped
 * to these plain C names by libMobileEyes.Net.dll.config. A capture sends a few live BMP frames
 * to the video callback, then writes generated 8-bit BMP eye images and overlays, with quality
 * values measured on them, into the caller's buffers.
 */
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

enum { RC_SUCCESS = 0, RC_INVALID_ARGUMENT = 1, RC_TIMEOUT = 4, RC_OPERATION_CANCELED = 8,
       RC_NOT_INITIALIZED = 9, RC_FOUNDATION_CONFIG_ERROR = 21 };
enum { QUAL_IRIS_OK = 0, QUAL_NO_IRIS = 1 };
enum { RIGHT_EYE = 0, LEFT_EYE = 1, BOTH_EYES = 2 };
enum { DEVICE_INSERTED = 1 };

#define IMAGE_W 640
#define IMAGE_H 480
#define FRAME_W 160
#define FRAME_H 120
#define LIVE_FRAMES 5
#define FRAME_MS 40
#define IRIS_RADIUS 110
#define PUPIL_RADIUS 40

#pragma pack(push, 4)
typedef struct
{
    int32_t ErrorCode;
    uint8_t *Image;
    int32_t ImageBufferSize;
    int32_t ReturnedImageSize;
    uint8_t *Overlay;
    int32_t OverlayBufferSize;
    int32_t ReturnedOverlaySize;
} IrisImageFromCamera;

typedef struct
{
    uint32_t IrisRadius, IrisCenterX, IrisCenterY, IrisPercentVisible, IrisAverageIntensity;
    uint32_t PupilRadius, PupilCenterX, PupilCenterY, FocusValue, ExpectedIrisDiameter;
    float IrisScleraContrast, IrisPupilContrast, IrisTextureEnergy, IrisQualityScore;
} IrisImageQualityInfo;

typedef struct { int32_t Make; int32_t Model; uint32_t SerialNumber; } MobileEyesDevInfo;
typedef struct { int32_t Make; int32_t Model; uint32_t SerialNumberMe; uint8_t SerialNumberMex[16]; } MobileEyesDeviceInfo;

typedef struct
{
    int32_t WhichEye;
    uint32_t Focus, QueuedImages, ProcessedImages, ImagesToCapture;
    int32_t LastError;
} IrisCaptureState;
#pragma pack(pop)

typedef void (*VideoCallback)(const uint8_t *buffer, uint32_t size, const IrisCaptureState *state);
typedef void (*DeviceChangedHandler)(int32_t devChange);

static int Initialized, InsertPending;
static volatile int Canceled;
static VideoCallback Video;
static DeviceChangedHandler DeviceChanged;

uint32_t me_get_bmp_size(uint32_t width, uint32_t height)
{
    return 14 + 40 + 256 * 4 + ((width + 3) & ~3u) * height;
}

static void Put32(uint8_t *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

/* Writes an 8-bit grey BMP whose pixels come from pixel(x, y); top row first in the caller's terms. */
static uint32_t WriteBmp(uint8_t *out, uint32_t w, uint32_t h, uint8_t (*pixel)(uint32_t, uint32_t, int, int), int eye, int step)
{
    uint32_t size = me_get_bmp_size(w, h), stride = (w + 3) & ~3u, x, y, i;
    uint8_t *p = out;
    memset(out, 0, 54);
    out[0] = 'B'; out[1] = 'M';
    Put32(out + 2, size);
    Put32(out + 10, 54 + 1024);
    Put32(out + 14, 40);
    Put32(out + 18, w);
    Put32(out + 22, h);
    out[26] = 1; out[28] = 8;
    Put32(out + 34, stride * h);
    Put32(out + 46, 256);
    for (i = 0, p = out + 54; i < 256; i++, p += 4) { p[0] = p[1] = p[2] = (uint8_t)i; p[3] = 0; }
    for (y = 0; y < h; y++)
    {
        uint8_t *row = out + 54 + 1024 + (h - 1 - y) * stride;
        for (x = 0; x < w; x++) row[x] = pixel(x, y, eye, step);
        for (; x < stride; x++) row[x] = 0;
    }
    return size;
}

static uint32_t CenterX(int eye) { return eye == RIGHT_EYE ? 330 : 310; }

static uint32_t Distance2(uint32_t x, uint32_t y, int eye)
{
    int dx = (int)x - (int)CenterX(eye), dy = (int)y - IMAGE_H / 2;
    return (uint32_t)(dx * dx + dy * dy);
}

/* The eye: dark pupil, textured iris, bright sclera */
static uint8_t EyePixel(uint32_t x, uint32_t y, int eye, int step)
{
    uint32_t d = Distance2(x, y, eye);
    (void)step;
    if (d < PUPIL_RADIUS * PUPIL_RADIUS) return 20;
    if (d < IRIS_RADIUS * IRIS_RADIUS) return (uint8_t)(80 + (x * 7 + y * 3) % 40);
    return 180;
}

/* The overlay: the found iris and pupil boundaries on black */
static uint8_t OverlayPixel(uint32_t x, uint32_t y, int eye, int step)
{
    uint32_t d = Distance2(x, y, eye);
    (void)step;
    if ((d >= (IRIS_RADIUS - 2) * (IRIS_RADIUS - 2) && d <= IRIS_RADIUS * IRIS_RADIUS) ||
        (d >= (PUPIL_RADIUS - 2) * (PUPIL_RADIUS - 2) && d <= PUPIL_RADIUS * PUPIL_RADIUS))
        return 255;
    return 0;
}

/* A live frame: the eye at a quarter size, sharper with each step */
static uint8_t FramePixel(uint32_t x, uint32_t y, int eye, int step)
{
    uint8_t v = EyePixel(x * 4, y * 4, eye, step);
    return (uint8_t)(128 + (v - 128) * (step + 1) / LIVE_FRAMES);
}

static void Measure(int eye, IrisImageQualityInfo *q)
{
    uint32_t x, y, n = 0, d;
    uint64_t sum = 0, sum2 = 0;
    double mean;
    for (y = 0; y < IMAGE_H; y++)
        for (x = 0; x < IMAGE_W; x++)
        {
            d = Distance2(x, y, eye);
            if (d >= PUPIL_RADIUS * PUPIL_RADIUS && d < IRIS_RADIUS * IRIS_RADIUS)
            {
                uint8_t v = EyePixel(x, y, eye, 0);
                sum += v; sum2 += (uint64_t)v * v; n++;
            }
        }
    mean = (double)sum / n;
    memset(q, 0, sizeof(*q));
    q->IrisRadius = IRIS_RADIUS;
    q->IrisCenterX = q->PupilCenterX = CenterX(eye);
    q->IrisCenterY = q->PupilCenterY = IMAGE_H / 2;
    q->IrisPercentVisible = 100;
    q->IrisAverageIntensity = (uint32_t)mean;
    q->PupilRadius = PUPIL_RADIUS;
    q->FocusValue = LIVE_FRAMES * 20;
    q->ExpectedIrisDiameter = 2 * IRIS_RADIUS;
    q->IrisScleraContrast = (float)((180 - mean) / 180);
    q->IrisPupilContrast = (float)((mean - 20) / mean);
    q->IrisTextureEnergy = (float)((double)sum2 / n - mean * mean);
    q->IrisQualityScore = 100 * q->IrisScleraContrast;
}

static int Fill(int eye, IrisImageFromCamera *ret, IrisImageQualityInfo *quality)
{
    uint32_t size = me_get_bmp_size(IMAGE_W, IMAGE_H);
    if (ret == NULL || ret->Image == NULL || ret->Overlay == NULL ||
        ret->ImageBufferSize < (int32_t)size || ret->OverlayBufferSize < (int32_t)size)
        return RC_INVALID_ARGUMENT;
    ret->ReturnedImageSize = (int32_t)WriteBmp(ret->Image, IMAGE_W, IMAGE_H, EyePixel, eye, 0);
    ret->ReturnedOverlaySize = (int32_t)WriteBmp(ret->Overlay, IMAGE_W, IMAGE_H, OverlayPixel, eye, 0);
    ret->ErrorCode = QUAL_IRIS_OK;
    if (quality != NULL) Measure(eye, quality);
    return RC_SUCCESS;
}

static void Skip(IrisImageFromCamera *ret)
{
    if (ret == NULL) return;
    ret->ErrorCode = QUAL_NO_IRIS;
    ret->ReturnedImageSize = ret->ReturnedOverlaySize = 0;
}

static long NowMs(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000L;
}

static void AnnounceInsert(void)
{
    if (InsertPending && DeviceChanged != NULL)
    {
        InsertPending = 0;
        DeviceChanged(DEVICE_INSERTED);
    }
}

int me_initialize(void)
{
    Initialized = 1;
    InsertPending = 1;
    AnnounceInsert();
    return RC_SUCCESS;
}

int me_initialize_path(const uint8_t *path, uint32_t length)
{
    char name[4096];
    if (path == NULL || length == 0 || length >= sizeof(name)) return RC_INVALID_ARGUMENT;
    memcpy(name, path, length);
    name[length] = 0;
    if (access(name, R_OK) != 0) return RC_FOUNDATION_CONFIG_ERROR;
    return me_initialize();
}

int me_get_device_info(MobileEyesDevInfo *info)
{
    if (!Initialized) return RC_NOT_INITIALIZED;
    if (info == NULL) return RC_INVALID_ARGUMENT;
    info->Make = 1;
    info->Model = 2;
    info->SerialNumber = 1001;
    return RC_SUCCESS;
}

int me_get_device_info2(MobileEyesDeviceInfo *info)
{
    if (!Initialized) return RC_NOT_INITIALIZED;
    if (info == NULL) return RC_INVALID_ARGUMENT;
    info->Make = 1;
    info->Model = 2;
    info->SerialNumberMe = 1001;
    memset(info->SerialNumberMex, 0, sizeof(info->SerialNumberMex));
    memcpy(info->SerialNumberMex, "MEX-000123", 10);
    return RC_SUCCESS;
}

int me_dual_iris_image_capture_quality(uint32_t timeoutMs, int32_t purpose, int32_t whichEye,
                                       IrisImageFromCamera *left, IrisImageQualityInfo *leftQuality,
                                       IrisImageFromCamera *right, IrisImageQualityInfo *rightQuality)
{
    static uint8_t frame[14 + 40 + 1024 + FRAME_W * FRAME_H];
    IrisCaptureState state;
    long start = NowMs();
    int i, r = RC_SUCCESS;
    (void)purpose;
    if (!Initialized) return RC_NOT_INITIALIZED;
    if (whichEye < RIGHT_EYE || whichEye > BOTH_EYES) return RC_INVALID_ARGUMENT;
    Canceled = 0;
    for (i = 0; i < LIVE_FRAMES; i++)
    {
        if (Canceled) return RC_OPERATION_CANCELED;
        if (NowMs() - start > (long)timeoutMs) return RC_TIMEOUT;
        memset(&state, 0, sizeof(state));
        state.WhichEye = whichEye == LEFT_EYE ? LEFT_EYE : RIGHT_EYE;
        state.Focus = (uint32_t)(i + 1) * 20;
        state.QueuedImages = (uint32_t)i + 1;
        state.ProcessedImages = (uint32_t)i;
        state.ImagesToCapture = (uint32_t)(LIVE_FRAMES - 1 - i);
        state.LastError = QUAL_IRIS_OK;
        if (Video != NULL)
            Video(frame, WriteBmp(frame, FRAME_W, FRAME_H, FramePixel, state.WhichEye, i), &state);
        usleep(FRAME_MS * 1000);
    }
    if (Canceled) return RC_OPERATION_CANCELED;
    if (NowMs() - start > (long)timeoutMs) return RC_TIMEOUT;
    if (whichEye == RIGHT_EYE || whichEye == BOTH_EYES) r = Fill(RIGHT_EYE, right, rightQuality); else Skip(right);
    if (r == RC_SUCCESS && (whichEye == LEFT_EYE || whichEye == BOTH_EYES)) r = Fill(LEFT_EYE, left, leftQuality); else Skip(left);
    return r;
}

int me_cancel(void)
{
    if (!Initialized) return RC_NOT_INITIALIZED;
    Canceled = 1;
    return RC_SUCCESS;
}

int me_close(void)
{
    if (!Initialized) return RC_NOT_INITIALIZED;
    Canceled = 1;
    Initialized = 0;
    InsertPending = 0;
    Video = NULL;
    DeviceChanged = NULL;
    return RC_SUCCESS;
}

bool me_is_camera_connected(void) { return Initialized != 0; }

int me_set_live_video_callback(VideoCallback callBack)
{
    if (!Initialized) return RC_NOT_INITIALIZED;
    Video = callBack;
    return RC_SUCCESS;
}

int me_set_device_changed_handler(DeviceChangedHandler handler)
{
    DeviceChanged = handler;
    AnnounceInsert();
    return RC_SUCCESS;
}
