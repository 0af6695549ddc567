/*
 * Stand-in for the LPI camera driver cmosImagerMFC.dll, not the real driver: a small native
 * library exporting the calls Valvinex's CMos imager makes. It keeps gain, offset and exposure
 * controls with their ranges, treats the settings dialog as a no-op, and makes a new 640x480
 * colour frame (0x00RRGGBB pixels) every exposure time, computed from the controls.
 */
#include <math.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

enum { OFFSET, GAIN, BINNING, ROI, EXPOSURE, CONTROL_DIALOG, RESOLUTION_DIALOG, CONTROLS };
enum { WIDTH = 640, HEIGHT = 480 };

static const int lowest[CONTROLS] = { 0, 0, 1, 0, 1, 0, 0 };
static const int highest[CONTROLS] = { 255, 400, 1, 0, 60000, 1, 1 };
static int value[CONTROLS] = { 16, 100, 1, 0, 100, 0, 0 };
static signed char automatic[CONTROLS];
static int opened;
static uint32_t frame[WIDTH * HEIGHT];
static long madeFrame = -1;
static struct timespec started;

static int copyText(const char *text, signed char *buffer, unsigned bufLeng, unsigned *copied)
{
    unsigned n = (unsigned)strlen(text);
    if (n > bufLeng)
        n = bufLeng;
    memcpy(buffer, text, n);
    *copied = n;
    return 1;
}

unsigned GetApiVersion(void) { return 1; }
unsigned GetApiRevision(void) { return 0; }

int GetApiDate(signed char *buffer, unsigned bufLeng, unsigned *copied)
{
    return copyText("2026-12-14", buffer, bufLeng, copied);
}

int GetApiDescription(signed char *buffer, unsigned bufLeng, unsigned *copied)
{
    return copyText("LPI camera stand-in", buffer, bufLeng, copied);
}

unsigned InitImagerDirect(void)
{
    opened = 1;
    clock_gettime(CLOCK_MONOTONIC, &started);
    return 1;
}

void ShutdownImager(void) { opened = 0; }

int GetImagerControl(unsigned control, int *val, signed char *autoSet)
{
    if (!opened || control >= CONTROLS)
        return 0;
    *val = value[control];
    *autoSet = automatic[control];
    return 1;
}

int SetImagerControl(unsigned control, int val, signed char autoSet)
{
    if (!opened || control >= CONTROLS || val < lowest[control] || val > highest[control])
        return 0;
    value[control] = val;
    automatic[control] = autoSet;
    return 1;
}

int GetImagerControlRange(unsigned control, int *min, int *max)
{
    if (control >= CONTROLS)
        return 0;
    *min = lowest[control];
    *max = highest[control];
    return 1;
}

/* A star drifting across a dim sky: level = offset + light * exposure(ms)/100 * gain/100. */
static void makeFrame(long number)
{
    double exposure = value[EXPOSURE] / 100.0, gain = value[GAIN] / 100.0;
    double starX = 100 + (number * 3) % 440, starY = 240;
    unsigned seed = (unsigned)number * 2654435761u;
    for (int y = 0; y < HEIGHT; y++)
        for (int x = 0; x < WIDTH; x++) {
            double d2 = (x - starX) * (x - starX) + (y - starY) * (y - starY);
            double light = 4 + 200 * exp(-d2 / 18.0);
            seed = seed * 1103515245u + 12345u;
            double level = value[OFFSET] + light * exposure * gain + (seed >> 16) % 5;
            uint32_t c[3];
            double tint[3] = { 1.0, 0.9, 0.7 };
            for (int i = 0; i < 3; i++) {
                double v = level * tint[i];
                c[i] = v > 255 ? 255 : (uint32_t)v;
            }
            frame[x + y * WIDTH] = (c[0] << 16) | (c[1] << 8) | c[2];
        }
}

/* Returns the latest frame; a new one is ready every exposure time (at least every 10 ms). */
unsigned GetImage(uint64_t *buffer, unsigned *width, unsigned *height, unsigned *bpp)
{
    struct timespec now;
    if (!opened)
        return 0;
    clock_gettime(CLOCK_MONOTONIC, &now);
    double ms = (now.tv_sec - started.tv_sec) * 1000.0 + (now.tv_nsec - started.tv_nsec) / 1e6;
    long number = (long)(ms / (value[EXPOSURE] > 10 ? value[EXPOSURE] : 10));
    if (number != madeFrame) {
        makeFrame(number);
        madeFrame = number;
    }
    *buffer = (uint64_t)(uintptr_t)frame;
    *width = WIDTH;
    *height = HEIGHT;
    *bpp = 32;
    return 1;
}
