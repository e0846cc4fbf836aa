/*
 * Stand-in for the Windows gdiplus.dll (ImageTextEmbeddings Imaging/NativeImageLoader). Built on
 * Linux by stubs/native/Native.targets as libgdiplus.dll.so, the name the .NET runtime probes for
 * DllImport("gdiplus.dll"). It needs Debian's libgdiplus, so every GDI+ function is found through it
 * there, except the two below: libgdiplus's BitmapData is longer than Windows' (fields follow
 * Reserved, and LockBits writes them), so the lock goes through a full-size block of its own, kept
 * in Reserved until the unlock, and only the Windows fields are copied to the caller.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { uint32_t width, height; int32_t stride, pixel_format; void *scan0; uintptr_t reserved; } BitmapData;

/* libgdiplus's ActiveBitmapData (88 bytes on x64) fits in this. */
typedef struct { BitmapData data; unsigned char rest[128]; } LibgdiplusBitmapData;

static void *libgdiplus(const char *name)
{
    void *handle = dlopen("libgdiplus.so.0", RTLD_LAZY);
    return handle ? dlsym(handle, name) : NULL;
}

EXPORT int GdipBitmapLockBits(void *bitmap, const void *rect, unsigned int flags, int format, BitmapData *data)
{
    int (*lock_bits)(void *, const void *, unsigned int, int, LibgdiplusBitmapData *) = libgdiplus("GdipBitmapLockBits");
    if (!lock_bits || !data) return 2; /* InvalidParameter */
    LibgdiplusBitmapData *locked = calloc(1, sizeof *locked);
    if (!locked) return 3; /* OutOfMemory */
    locked->data = *data; /* scan0 and stride are inputs with ImageLockModeUserInputBuf */
    int status = lock_bits(bitmap, rect, flags, format, locked);
    if (status) {
        free(locked);
        return status;
    }
    *data = locked->data;
    data->reserved = (uintptr_t)locked;
    return 0;
}

EXPORT int GdipBitmapUnlockBits(void *bitmap, BitmapData *data)
{
    int (*unlock_bits)(void *, LibgdiplusBitmapData *) = libgdiplus("GdipBitmapUnlockBits");
    LibgdiplusBitmapData *locked = data ? (LibgdiplusBitmapData *)data->reserved : NULL;
    if (!unlock_bits || !locked) return 2; /* InvalidParameter */
    uintptr_t lock_flags = locked->data.reserved;
    locked->data = *data;
    locked->data.reserved = lock_flags;
    int status = unlock_bits(bitmap, locked);
    if (!status) {
        free(locked);
        data->reserved = 0;
    }
    return status;
}
