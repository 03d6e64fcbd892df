/*
 * Stand-in for winmm's waveIn* functions (the microphone device), for the tray app's WaveIn on Linux.
 * It "records" in real time: a thread fills the queued buffers at the pace of the requested format and
 * hands each one to the callback (WIM_DATA). The sound comes from the 16-bit mono WAV file named by the
 * environment variable WAVEIN_FILE, then silence; without it, silence. A WAV device only opens at the
 * file's own sample rate, as a real device refuses rates it can't record.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define WIM_DATA 0x3C0
#define MMSYSERR_NOERROR 0
#define MMSYSERR_ERROR 1
#define WAVERR_BADFORMAT 32
#define MAX_BUFFERS 16

typedef struct { uint16_t tag, channels; uint32_t rate, avg_bytes; uint16_t align, bits, extra; } wave_format_t;
typedef struct { char *data; uint32_t length, recorded; void *user; uint32_t flags, loops; void *next, *reserved; } wave_header_t;
typedef void (*wave_callback_t)(void *handle, uint32_t msg, void *instance, void *p1, void *p2);

typedef struct {
    wave_callback_t callback; void *instance;
    uint32_t rate;
    unsigned char *pcm; size_t pcm_len, pos;   /* the source WAV's samples */
    wave_header_t *queue[MAX_BUFFERS]; int count;
    int running, closing;
    pthread_t thread; int has_thread;
    pthread_mutex_t lock; pthread_cond_t wake;
} device_t;

/* Reads a 16-bit mono PCM WAV; returns 0 on success. */
static int read_wav(const char *path, unsigned char **pcm, size_t *len, uint32_t *rate)
{
    FILE *f = fopen(path, "rb");
    if (!f) return -1;
    unsigned char hdr[12], ch[8];
    int ok = -1; uint16_t channels = 0, bits = 0;
    if (fread(hdr, 1, 12, f) != 12 || memcmp(hdr, "RIFF", 4) || memcmp(hdr + 8, "WAVE", 4)) goto done;
    while (fread(ch, 1, 8, f) == 8) {
        uint32_t size = ch[4] | ch[5] << 8 | ch[6] << 16 | (uint32_t)ch[7] << 24;
        if (!memcmp(ch, "fmt ", 4) && size >= 16) {
            unsigned char fmt[16];
            if (fread(fmt, 1, 16, f) != 16) goto done;
            channels = fmt[2] | fmt[3] << 8;
            *rate = fmt[4] | fmt[5] << 8 | fmt[6] << 16 | (uint32_t)fmt[7] << 24;
            bits = fmt[14] | fmt[15] << 8;
            fseek(f, size - 16 + (size & 1), SEEK_CUR);
        } else if (!memcmp(ch, "data", 4)) {
            if (channels != 1 || bits != 16) goto done;
            *pcm = malloc(size ? size : 1);
            *len = fread(*pcm, 1, size, f);
            ok = 0;
            goto done;
        } else {
            fseek(f, size + (size & 1), SEEK_CUR);
        }
    }
done:
    fclose(f);
    return ok;
}

static void *record(void *arg)
{
    device_t *d = arg;
    pthread_mutex_lock(&d->lock);
    while (!d->closing) {
        if (!d->running || d->count == 0) { pthread_cond_wait(&d->wake, &d->lock); continue; }
        wave_header_t *h = d->queue[0];
        /* Real time: wait for as long as the buffer lasts at the device's rate. */
        long us = (long)((double)h->length / 2 / d->rate * 1e6);
        struct timespec until; clock_gettime(CLOCK_REALTIME, &until);
        until.tv_sec += us / 1000000; until.tv_nsec += (us % 1000000) * 1000;
        if (until.tv_nsec >= 1000000000) { until.tv_sec++; until.tv_nsec -= 1000000000; }
        while (d->running && !d->closing && pthread_cond_timedwait(&d->wake, &d->lock, &until) == 0) {}
        if (!d->running || d->closing || d->count == 0 || d->queue[0] != h) continue;
        memmove(d->queue, d->queue + 1, --d->count * sizeof *d->queue);
        size_t n = h->length;
        size_t from_file = d->pos < d->pcm_len ? (d->pcm_len - d->pos < n ? d->pcm_len - d->pos : n) : 0;
        if (from_file) memcpy(h->data, d->pcm + d->pos, from_file);
        memset(h->data + from_file, 0, n - from_file);
        d->pos += from_file;
        h->recorded = (uint32_t)n;
        pthread_mutex_unlock(&d->lock);
        d->callback(d, WIM_DATA, d->instance, h, NULL);
        pthread_mutex_lock(&d->lock);
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

int waveInOpen(void **handle, uint32_t device, const wave_format_t *fmt, void *callback, void *instance, uint32_t flags)
{
    (void)device; (void)flags;
    if (!handle || !fmt || fmt->tag != 1 || fmt->channels != 1 || fmt->bits != 16 || fmt->rate == 0) return WAVERR_BADFORMAT;
    device_t *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_ERROR;
    const char *path = getenv("WAVEIN_FILE");
    if (path && *path) {
        uint32_t rate = 0;
        if (read_wav(path, &d->pcm, &d->pcm_len, &rate) != 0 || rate != fmt->rate) { free(d->pcm); free(d); return WAVERR_BADFORMAT; }
    }
    d->callback = (wave_callback_t)callback; d->instance = instance; d->rate = fmt->rate;
    pthread_mutex_init(&d->lock, NULL); pthread_cond_init(&d->wake, NULL);
    d->has_thread = pthread_create(&d->thread, NULL, record, d) == 0;
    if (!d->has_thread) { free(d->pcm); free(d); return MMSYSERR_ERROR; }
    *handle = d;
    return MMSYSERR_NOERROR;
}

int waveInPrepareHeader(void *handle, wave_header_t *h, int size) { (void)size; if (!handle || !h) return MMSYSERR_ERROR; h->recorded = 0; return MMSYSERR_NOERROR; }
int waveInUnprepareHeader(void *handle, wave_header_t *h, int size) { (void)size; return handle && h ? MMSYSERR_NOERROR : MMSYSERR_ERROR; }

int waveInAddBuffer(void *handle, wave_header_t *h, int size)
{
    (void)size;
    device_t *d = handle;
    if (!d || !h) return MMSYSERR_ERROR;
    pthread_mutex_lock(&d->lock);
    int ok = d->count < MAX_BUFFERS;
    if (ok) { h->recorded = 0; d->queue[d->count++] = h; pthread_cond_broadcast(&d->wake); }
    pthread_mutex_unlock(&d->lock);
    return ok ? MMSYSERR_NOERROR : MMSYSERR_ERROR;
}

static int set_running(void *handle, int running)
{
    device_t *d = handle;
    if (!d) return MMSYSERR_ERROR;
    pthread_mutex_lock(&d->lock);
    d->running = running;
    pthread_cond_broadcast(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveInStart(void *handle) { return set_running(handle, 1); }
int waveInStop(void *handle) { return set_running(handle, 0); }

/* Stops and returns every queued buffer to the callback, empty. */
int waveInReset(void *handle)
{
    device_t *d = handle;
    if (set_running(handle, 0)) return MMSYSERR_ERROR;
    for (;;) {
        pthread_mutex_lock(&d->lock);
        wave_header_t *h = d->count ? d->queue[0] : NULL;
        if (h) memmove(d->queue, d->queue + 1, --d->count * sizeof *d->queue);
        pthread_mutex_unlock(&d->lock);
        if (!h) return MMSYSERR_NOERROR;
        h->recorded = 0;
        d->callback(d, WIM_DATA, d->instance, h, NULL);
    }
}

int waveInClose(void *handle)
{
    device_t *d = handle;
    if (!d) return MMSYSERR_ERROR;
    pthread_mutex_lock(&d->lock);
    d->closing = 1;
    pthread_cond_broadcast(&d->wake);
    pthread_mutex_unlock(&d->lock);
    if (d->has_thread) pthread_join(d->thread, NULL);
    free(d->pcm);
    free(d);
    return MMSYSERR_NOERROR;
}
