/*
 * Stand-in for the CSD X display bridge CsdWideBridge.dll, which cannot be had here. It exports
 * every CsdWide_* function that src/CsdWideNative.cs declares (cdecl, API version 0x00010001).
 *
 * A device is present only while the environment variable CSDWIDE_BRIDGE_DIR names a folder.
 * Opening and closing report the connection through the registered callback. Each JPEG sent is
 * written into that folder as frame-000001.jpg, frame-000002.jpg, ...; the LED colours, the LED
 * brightness and the screen brightness received are written, as text, into leds.txt there.
 * Nothing is rendered and no frame is made up.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define API_VERSION 0x00010001u
#define ERROR_CAPACITY 256
#define MAX_LEDS 1024

enum { Ok = 0, NotInitialized = -1, InvalidArgument = -2, NotConnected = -3, DeviceNotFound = -5, SdkError = -6 };
enum { Disconnected = 0, Connected = 2 };

typedef struct { int32_t id, status, x, y; } TouchPoint;
typedef void (*TouchCallback)(void *userData, const TouchPoint *points, int32_t count);
typedef void (*ConnectionCallback)(void *userData, int32_t state, int32_t result, const uint16_t *message);

typedef struct {
    int open;
    int frameCount;
    TouchCallback touch;
    ConnectionCallback connection;
    void *userData;
    uint16_t lastError[ERROR_CAPACITY];
    int ledBrightness;
    int screenBrightness;
    int ledCount;
    uint8_t leds[MAX_LEDS * 3];
} Device;

static int initializeCount;

static const char *Folder(void)
{
    const char *folder = getenv("CSDWIDE_BRIDGE_DIR");
    return folder != NULL && folder[0] != '\0' ? folder : NULL;
}

/* ASCII text to the UTF-16 the managed side reads. */
static void ToUtf16(const char *text, uint16_t *target, int capacity)
{
    int i = 0;
    for (; text[i] != '\0' && i < capacity - 1; i++) target[i] = (uint16_t)(unsigned char)text[i];
    target[i] = 0;
}

static int32_t Fail(Device *device, int32_t result, const char *message)
{
    ToUtf16(message, device->lastError, ERROR_CAPACITY);
    return result;
}

static void Notify(Device *device, int32_t state, const char *message)
{
    uint16_t text[ERROR_CAPACITY];
    if (device->connection == NULL) return;
    ToUtf16(message, text, ERROR_CAPACITY);
    device->connection(device->userData, state, Ok, text);
}

static int32_t WriteLedState(Device *device)
{
    char path[4096];
    FILE *file;
    snprintf(path, sizeof path, "%s/leds.txt", Folder());
    file = fopen(path, "w");
    if (file == NULL) return Fail(device, SdkError, "cannot write leds.txt");
    fprintf(file, "led_brightness=%d\nscreen_brightness=%d\ncolors=", device->ledBrightness, device->screenBrightness);
    for (int i = 0; i < device->ledCount; i++) {
        fprintf(file, "%s%02X%02X%02X", i > 0 ? "," : "", device->leds[i * 3], device->leds[i * 3 + 1], device->leds[i * 3 + 2]);
    }
    fprintf(file, "\n");
    fclose(file);
    return Ok;
}

static int32_t CheckOpen(Device *device)
{
    if (device == NULL) return InvalidArgument;
    if (!device->open || Folder() == NULL) return Fail(device, NotConnected, "CSD X device is not open");
    return Ok;
}

uint32_t CsdWide_GetApiVersion(void) { return API_VERSION; }

int32_t CsdWide_Initialize(void)
{
    initializeCount++;
    return Ok;
}

int32_t CsdWide_Shutdown(void)
{
    if (initializeCount == 0) return NotInitialized;
    initializeCount--;
    return Ok;
}

/* Only counts: no entry layout is known, so devices is never written. */
int32_t CsdWide_EnumerateDevices(void *devices, int32_t capacity, int32_t *count)
{
    (void)devices;
    (void)capacity;
    if (count == NULL) return InvalidArgument;
    if (initializeCount == 0) return NotInitialized;
    *count = Folder() != NULL ? 1 : 0;
    return Ok;
}

int32_t CsdWide_CreateDevice(Device **device)
{
    if (device == NULL) return InvalidArgument;
    if (initializeCount == 0) return NotInitialized;
    *device = calloc(1, sizeof(Device));
    return *device != NULL ? Ok : SdkError;
}

int32_t CsdWide_DestroyDevice(Device *device)
{
    if (device == NULL) return InvalidArgument;
    free(device);
    return Ok;
}

int32_t CsdWide_OpenDevice(Device *device, const uint16_t *serialNumber)
{
    (void)serialNumber;
    if (device == NULL) return InvalidArgument;
    if (Folder() == NULL) return Fail(device, DeviceNotFound, "no CSD X device: CSDWIDE_BRIDGE_DIR is not set");
    device->open = 1;
    device->lastError[0] = 0;
    Notify(device, Connected, "CSD X connected");
    return Ok;
}

int32_t CsdWide_CloseDevice(Device *device)
{
    if (device == NULL) return InvalidArgument;
    if (device->open) {
        device->open = 0;
        Notify(device, Disconnected, "CSD X closed");
    }
    return Ok;
}

int32_t CsdWide_SendJpeg(Device *device, const uint8_t *jpegData, int32_t jpegSize, int32_t width, int32_t height)
{
    char path[4096];
    FILE *file;
    int32_t result = CheckOpen(device);
    (void)width;
    (void)height;
    if (result != Ok) return result;
    if (jpegData == NULL || jpegSize <= 0) return Fail(device, InvalidArgument, "empty JPEG");
    snprintf(path, sizeof path, "%s/frame-%06d.jpg", Folder(), device->frameCount + 1);
    file = fopen(path, "wb");
    if (file == NULL) return Fail(device, SdkError, "cannot write JPEG file");
    result = fwrite(jpegData, 1, (size_t)jpegSize, file) == (size_t)jpegSize ? Ok : Fail(device, SdkError, "short JPEG write");
    fclose(file);
    if (result == Ok) device->frameCount++;
    return result;
}

int32_t CsdWide_SetLedBrightness(Device *device, uint8_t brightness)
{
    int32_t result = CheckOpen(device);
    if (result != Ok) return result;
    device->ledBrightness = brightness;
    return WriteLedState(device);
}

int32_t CsdWide_SetScreenBrightness(Device *device, int32_t brightness)
{
    int32_t result = CheckOpen(device);
    if (result != Ok) return result;
    device->screenBrightness = brightness;
    return WriteLedState(device);
}

int32_t CsdWide_SetLedColors(Device *device, const uint8_t *colors, int32_t colorCount)
{
    int32_t result = CheckOpen(device);
    if (result != Ok) return result;
    if (colors == NULL || colorCount < 0 || colorCount > MAX_LEDS) return Fail(device, InvalidArgument, "bad LED colours");
    memcpy(device->leds, colors, (size_t)colorCount * 3);
    device->ledCount = colorCount;
    return WriteLedState(device);
}

int32_t CsdWide_RegisterCallbacks(Device *device, TouchCallback touchCallback, ConnectionCallback connectionCallback, void *userData)
{
    if (device == NULL) return InvalidArgument;
    device->touch = touchCallback;
    device->connection = connectionCallback;
    device->userData = userData;
    return Ok;
}

/* capacity counts UTF-16 characters, the terminating zero included. */
int32_t CsdWide_GetLastError(Device *device, uint16_t *buffer, int32_t capacity)
{
    int i = 0;
    if (device == NULL || buffer == NULL || capacity <= 0) return InvalidArgument;
    for (; device->lastError[i] != 0 && i < capacity - 1; i++) buffer[i] = device->lastError[i];
    buffer[i] = 0;
    return Ok;
}
