/*
 * Stand-in for the Windows sound output (winmm.dll) that NAudio's WaveOutEvent calls, built as
 * winmm.dll.so so that DllImport("winmm.dll") finds it on Linux. Each buffer written is marked
 * done at once; when WINMM_STUB_OUT names a file, its PCM bytes are appended there.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct {
    char *data;
    uint32_t length, recorded;
    uintptr_t user;
    uint32_t flags, loops;
    void *next;
    uintptr_t reserved;
} wavehdr;

#define WHDR_DONE 1
#define WHDR_PREPARED 2

static int handle = 1;

int waveOutOpen(void **h, uintptr_t dev, void *format, uintptr_t callback, uintptr_t inst, int flags)
{ (void)dev; (void)format; (void)callback; (void)inst; (void)flags; *h = &handle; return 0; }
int waveOutPrepareHeader(void *h, wavehdr *hdr, int size) { (void)h; (void)size; hdr->flags |= WHDR_PREPARED; return 0; }
int waveOutUnprepareHeader(void *h, wavehdr *hdr, int size) { (void)h; (void)size; hdr->flags &= ~WHDR_PREPARED; return 0; }
int waveOutReset(void *h) { (void)h; return 0; }
int waveOutClose(void *h) { (void)h; return 0; }
int waveOutPause(void *h) { (void)h; return 0; }
int waveOutRestart(void *h) { (void)h; return 0; }

int waveOutWrite(void *h, wavehdr *hdr, int size)
{
    const char *path = getenv("WINMM_STUB_OUT");
    (void)h; (void)size;
    if (path && *path) {
        FILE *f = fopen(path, "ab");
        if (f) { fwrite(hdr->data, 1, hdr->length, f); fclose(f); }
    }
    hdr->flags |= WHDR_DONE;
    return 0;
}
