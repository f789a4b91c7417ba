/* Stand-in for the native capture library libCapture.dll, which fronts a camera and a
   background-replacing renderer. Built as libCapture.so beside the exe, where Mono finds
   "libCapture.dll". It keeps the options that PickPicture sets and hands out a made-up camera
   picture, 25 frames a second, in the format set (YUY2 unless NV12 is set); it keeps the
   background image and the replace flag but draws no background. SwsScaleYUY2toRGBA converts
   for real through libswscale. */
#include <pthread.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <libswscale/swscale.h>

#define CAPTURE_SET_MGSEG_THREAD 285410241
#define CAPTURE_SET_URL 285410114
#define CAPTURE_SET_BACKGROUND_PATH 285410225
#define CAPTURE_SET_REPLACE_BG 285410226
#define CAPTURE_SET_WIDTH 285410129
#define CAPTURE_SET_HEIGHT 285410130
#define CAPTURE_SET_FMT_NV12 285410165
#define CAPTURE_SET_FMT_YUY2 285410166
#define FRAME_INTERVAL_NS 40000000LL

typedef struct Capture {
    struct Capture *next;
    unsigned char *frame;
    int capacity, destroyed;
    /* from here on cleared when a destroyed instance is taken again */
    int started, threads, width, height, nv12, replaceBg, frameNo;
    char *url, *bgPath;
    long long due;
} Capture;

/* instances are kept after CaptureDestroyInstance, so a late call with an old handle stays safe;
   a later CaptureCreateInstance takes a destroyed one again */
static Capture *instances;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static long long now_ns(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000000000LL + t.tv_nsec;
}

static int frame_size(Capture *c)
{
    return c->nv12 ? c->width * c->height * 3 / 2 : c->width * c->height * 2;
}

long long CaptureCreateInstance(int type)
{
    Capture *c;
    pthread_mutex_lock(&lock);
    for (c = instances; c && !c->destroyed; c = c->next)
        ;
    if (!c) {
        c = calloc(1, sizeof *c);
        c->next = instances;
        instances = c;
    }
    free(c->url);
    free(c->bgPath);
    memset(&c->started, 0, sizeof *c - offsetof(Capture, started));
    c->destroyed = 0;
    pthread_mutex_unlock(&lock);
    return (long long)c;
}

int CaptureSetOpt(long long handle, int opt, void *value, int size)
{
    Capture *c = (Capture *)handle;
    FILE *f;
    switch (opt) {
    case CAPTURE_SET_MGSEG_THREAD:
        return (c->threads = *(int *)value) > 0;
    case CAPTURE_SET_WIDTH:
        return (c->width = *(int *)value) > 0;
    case CAPTURE_SET_HEIGHT:
        return (c->height = *(int *)value) > 0;
    case CAPTURE_SET_FMT_NV12:
    case CAPTURE_SET_FMT_YUY2:
        c->nv12 = opt == CAPTURE_SET_FMT_NV12;
        return 1;
    case CAPTURE_SET_REPLACE_BG:
        c->replaceBg = *(unsigned char *)value != 0;
        return 1;
    case CAPTURE_SET_URL:
        if (!value || size <= 0)
            return 0;
        free(c->url);
        c->url = strdup(value);
        return 1;
    case CAPTURE_SET_BACKGROUND_PATH:
        if (!value || size <= 0 || !(f = fopen(value, "rb")))
            return 0;
        fclose(f);
        free(c->bgPath);
        c->bgPath = strdup(value);
        return 1;
    }
    return 0;
}

int CaptureOpen(long long handle)
{
    Capture *c = (Capture *)handle;
    int size = frame_size(c);
    if (c->width <= 0 || c->height <= 0 || !c->url)
        return 0;
    if (c->capacity < size) {
        c->frame = realloc(c->frame, size);
        c->capacity = size;
    }
    return 1;
}

int CaptureStart(long long handle)
{
    Capture *c = (Capture *)handle;
    if (!c->frame)
        return 0;
    c->due = now_ns();
    c->started = 1;
    return 1;
}

/* the caller's bclMediaData, whose address follows these two, is left unused */
unsigned char *CaptureGetData(long long handle, int *size)
{
    Capture *c = (Capture *)handle;
    int x, y, w = c->width, h = c->height, n = c->frameNo;
    *size = 0;
    if (!c->started || now_ns() < c->due)
        return NULL;
    c->due += FRAME_INTERVAL_NS;
    c->frameNo++;
    /* the picture: luma ramps that move each frame, chroma that changes row by row */
    for (y = 0; y < h; y++)
        for (x = 0; x < w; x++) {
            unsigned char luma = 16 + (x + y + 3 * n) % 220, chroma = x % 2 ? 96 + (y + n) % 64 : 160 - (y + 2 * n) % 64;
            if (c->nv12) {
                c->frame[y * w + x] = luma;
                if (y % 2 == 0)
                    c->frame[w * h + y / 2 * w + x] = chroma;
            } else {
                c->frame[(y * w + x) * 2] = luma;
                c->frame[(y * w + x) * 2 + 1] = chroma;
            }
        }
    *size = frame_size(c);
    return c->frame;
}

int CaptureStop(long long handle)
{
    ((Capture *)handle)->started = 0;
    return 1;
}

int CaptureClose(long long handle)
{
    return 1;
}

int CaptureDestroyInstance(long long handle)
{
    Capture *c = (Capture *)handle;
    pthread_mutex_lock(&lock);
    c->started = 0;
    c->destroyed = 1;
    pthread_mutex_unlock(&lock);
    return 1;
}

int SwsScaleYUY2toRGBA(int srcW, int srcH, const unsigned char *src, int dstW, int dstH, unsigned char *dst)
{
    struct SwsContext *sws = sws_getContext(srcW, srcH, AV_PIX_FMT_YUYV422, dstW, dstH, AV_PIX_FMT_RGBA,
                                            SWS_BILINEAR, NULL, NULL, NULL);
    const unsigned char *srcPlanes[4] = { src };
    unsigned char *dstPlanes[4] = { dst };
    int srcStride[4] = { srcW * 2 }, dstStride[4] = { dstW * 4 }, rows;
    if (!sws)
        return 0;
    rows = sws_scale(sws, srcPlanes, srcStride, 0, srcH, dstPlanes, dstStride);
    sws_freeContext(sws);
    return rows;
}
