/*
 * Stand-in for transcribe.dll, the native speech recogniser engine (its model can't be had here).
 * It exports every function that TranscribeNative declares. transcribe_open accepts any existing
 * file as "model"; transcribe_run measures the PCM window it is given (duration, level, voiced
 * share) and returns that description as the recognised text. No real recognition happens.
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

enum { ST_OK = 0, ST_OK_TRUNCATED = 1, ST_OK_SANITIZED = 2, ST_ERR_ARG = -1, ST_ERR_IO = -2 };
#define MAX_AUDIO_MS 30000

typedef struct { uint64_t struct_size; float load_ms, mel_ms, encode_ms, decode_ms; } timings_t;
typedef struct { uint64_t struct_size; int32_t effective_n_ctx; int64_t effective_max_audio_ms; int64_t max_kv_bytes; } limits_t;
typedef struct { char text[256]; uint8_t truncated; timings_t t; } session_t;

static double now_ms(void) { struct timespec ts; clock_gettime(CLOCK_MONOTONIC, &ts); return ts.tv_sec * 1e3 + ts.tv_nsec / 1e6; }

int transcribe_init_backends_default(void) { return ST_OK; }
const char *transcribe_version(void) { return "0.0.0-stub"; }
const char *transcribe_version_commit(void) { return "stub"; }

const char *transcribe_status_string(int status)
{
    switch (status) {
    case ST_OK: return "ok";
    case ST_OK_TRUNCATED: return "ok_truncated";
    case ST_OK_SANITIZED: return "ok_sanitized";
    case ST_ERR_ARG: return "invalid_argument";
    case ST_ERR_IO: return "io_error";
    default: return "unknown";
    }
}

int transcribe_open(const char *path, int n_threads, int flags, void **out)
{
    (void)n_threads; (void)flags;
    if (!path || !out) return ST_ERR_ARG;
    *out = NULL;
    FILE *f = fopen(path, "rb");
    if (!f) return ST_ERR_IO;
    fclose(f);
    session_t *s = calloc(1, sizeof *s);
    if (!s) return ST_ERR_IO;
    *out = s;
    return ST_OK;
}

int transcribe_run(void *session, const float *pcm, int n, void *params)
{
    (void)params;
    session_t *s = session;
    if (!s || (!pcm && n > 0) || n < 0) return ST_ERR_ARG;
    double t0 = now_ms();
    int max = MAX_AUDIO_MS * 16;                 /* 16 kHz */
    s->truncated = n > max;
    if (s->truncated) n = max;
    double sum = 0; int voiced = 0;
    for (int i = 0; i < n; i++) { sum += (double)pcm[i] * pcm[i]; if (fabsf(pcm[i]) > 0.02f) voiced++; }
    double rms = n ? sqrt(sum / n) : 0;
    snprintf(s->text, sizeof s->text, "речь %.2f с уровень %.3f голос %d%%",
             n / 16000.0, rms, n ? voiced * 100 / n : 0);
    s->t.decode_ms = (float)(now_ms() - t0);
    return s->truncated ? ST_OK_TRUNCATED : ST_OK;
}

const char *transcribe_full_text(void *session) { return session ? ((session_t *)session)->text : ""; }
uint8_t transcribe_was_truncated(void *session) { return session ? ((session_t *)session)->truncated : 0; }
void transcribe_session_free(void *session) { free(session); }

void transcribe_timings_init(timings_t *t) { memset(t, 0, sizeof *t); t->struct_size = sizeof *t; }
int transcribe_get_timings(void *session, timings_t *t)
{
    if (!session || !t) return ST_ERR_ARG;
    *t = ((session_t *)session)->t;
    t->struct_size = sizeof *t;
    return ST_OK;
}

void transcribe_session_limits_init(limits_t *l) { memset(l, 0, sizeof *l); l->struct_size = sizeof *l; }
int transcribe_session_get_limits(void *session, limits_t *l)
{
    if (!session || !l) return ST_ERR_ARG;
    l->effective_n_ctx = 0;
    l->effective_max_audio_ms = MAX_AUDIO_MS;
    l->max_kv_bytes = 0;
    return ST_OK;
}
