/*
 * Stand-in for Windows winmm.dll waveIn* (the microphone) on Linux.
 *
 * While a device is started, a worker thread fills the queued WAVEHDR
 * buffers in real time (one buffer per buffer-duration) with 16-bit PCM read
 * from the WAV file named by $AIDISPATCH_MIC_WAV (re-read at each
 * waveInStart, played from its start; silence after its end or if unset),
 * then calls the WIM_DATA callback, without any lock held. As on Windows, no
 * wave function may be called from inside the callback: waveInAddBuffer says
 * so and refuses. waveInStop/waveInReset/waveInClose join the worker, so
 * headers are never touched afterwards.
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o libwinmm.so winmm.c -lpthread
 */
#define _POSIX_C_SOURCE 200809L
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MMSYSERR_NOERROR     0
#define MMSYSERR_ERROR       1
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM       7
#define MMSYSERR_INVALPARAM  11
#define WAVERR_BADFORMAT     32
#define WAVERR_STILLPLAYING  33
#define WIM_DATA             0x3C0
#define WHDR_DONE            0x01
#define WHDR_PREPARED        0x02
#define WHDR_INQUEUE         0x10
#define MAX_QUEUE            64
#define MAX_HANDLES          32

typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct {                 /* 48 bytes on x64, natural alignment */
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    void *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef void (*WaveInProc)(void *hwi, int uMsg, void *inst, void *p1, void *p2);

typedef struct {
    pthread_mutex_t mu;
    pthread_cond_t cv;
    WaveInProc cb;
    void *inst;
    unsigned rate, ch, bits, avg;
    WAVEHDR *q[MAX_QUEUE];
    int nq, started, stop, have_thread;
    pthread_t thread;
    int16_t *wav;                /* source samples, interleaved */
    unsigned wrate, wch;
    size_t wframes;
    uint64_t outframe;           /* output frames produced since start */
    uint64_t delivered;          /* bytes delivered since start */
    struct timespec t0;
} Dev;

static pthread_mutex_t g_mu = PTHREAD_MUTEX_INITIALIZER;
static Dev *g_handles[MAX_HANDLES];
static __thread int in_callback;     /* set while this thread runs the WIM_DATA callback */

static void say(const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    fputs("[Mic] ", stdout);
    vfprintf(stdout, fmt, ap);
    fputc('\n', stdout);
    fflush(stdout);
    va_end(ap);
}

static Dev *lookup(void *h)
{
    Dev *d = NULL;
    pthread_mutex_lock(&g_mu);
    for (int i = 0; h && i < MAX_HANDLES; i++)
        if (g_handles[i] == h) d = h;
    pthread_mutex_unlock(&g_mu);
    return d;
}

static int64_t now_ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000000000LL + ts.tv_nsec;
}

static uint32_t rd32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t rd16(const unsigned char *p) { return (uint16_t)(p[0] | p[1] << 8); }

/* Load a 16-bit PCM WAV; returns NULL and sets *why on failure. */
static int16_t *load_wav(const char *path, unsigned *rate, unsigned *ch, size_t *frames, const char **why)
{
    FILE *f = fopen(path, "rb");
    unsigned char *buf = NULL, *fmt = NULL, *data = NULL;
    size_t len = 0, dlen = 0;
    int16_t *out = NULL;
    long sz;
    *why = "cannot open";
    if (!f) return NULL;
    if (fseek(f, 0, SEEK_END) == 0 && (sz = ftell(f)) > 12 && fseek(f, 0, SEEK_SET) == 0
        && (buf = malloc((size_t)sz)) && fread(buf, 1, (size_t)sz, f) == (size_t)sz)
        len = (size_t)sz;
    fclose(f);
    *why = "not a RIFF/WAVE file";
    if (len < 12 || memcmp(buf, "RIFF", 4) || memcmp(buf + 8, "WAVE", 4)) goto done;
    for (size_t off = 12; off + 8 <= len;) {
        size_t csz = rd32(buf + off + 4), body = off + 8;
        if (csz > len - body) csz = len - body;          /* truncated/streamed */
        if (!memcmp(buf + off, "fmt ", 4) && csz >= 16) fmt = buf + body;
        else if (!memcmp(buf + off, "data", 4)) { data = buf + body; dlen = csz; }
        off = body + csz + (csz & 1);
    }
    *why = "no 'fmt ' or 'data' chunk";
    if (!fmt || !data) goto done;
    *why = "not 16-bit PCM";
    if ((rd16(fmt) != 1 && rd16(fmt) != 0xFFFE) || rd16(fmt + 14) != 16 || !rd16(fmt + 2) || !rd32(fmt + 4))
        goto done;
    *ch = rd16(fmt + 2);
    *rate = rd32(fmt + 4);
    *frames = dlen / (2u * *ch);
    *why = "out of memory";
    if (!(out = malloc(*frames * *ch * 2 + 2))) goto done;
    for (size_t i = 0; i < *frames * *ch; i++) out[i] = (int16_t)rd16(data + 2 * i);
done:
    free(buf);
    return out;
}

/* Next source sample for output channel c of output frame n (nearest sample). */
static int sample_at(Dev *d, uint64_t n, unsigned c)
{
    uint64_t sf = (n * d->wrate + d->rate / 2) / d->rate;
    if (!d->wav || sf >= d->wframes) return 0;
    const int16_t *fr = d->wav + sf * d->wch;
    if (d->ch == 1 && d->wch > 1) {                       /* average */
        long s = 0;
        for (unsigned i = 0; i < d->wch; i++) s += fr[i];
        return (int)(s / (long)d->wch);
    }
    return fr[d->wch == 1 ? 0 : c % d->wch];              /* duplicate/map */
}

static void fill(Dev *d, WAVEHDR *h)
{
    unsigned bps = d->bits / 8 ? d->bits / 8 : 1, fb = bps * d->ch;
    uint32_t nfr = h->dwBufferLength / fb;
    memset(h->lpData, d->bits == 8 ? 0x80 : 0, h->dwBufferLength);
    for (uint32_t i = 0; i < nfr; i++, d->outframe++)
        for (unsigned c = 0; c < d->ch; c++) {
            int s = sample_at(d, d->outframe, c);
            unsigned char *p = (unsigned char *)h->lpData + i * fb + c * bps;
            if (bps == 1) p[0] = (unsigned char)((s >> 8) + 128);
            else if (bps == 2) { p[0] = (unsigned char)s; p[1] = (unsigned char)(s >> 8); }
        }
    h->dwBytesRecorded = h->dwBufferLength;
    h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
}

static void *worker(void *arg)
{
    Dev *d = arg;
    int64_t deadline = now_ns();
    pthread_mutex_lock(&d->mu);
    while (!d->stop) {
        if (d->nq == 0) { pthread_cond_wait(&d->cv, &d->mu); continue; }
        WAVEHDR *h = d->q[0];
        int64_t t = now_ns();
        if (deadline < t - 50000000LL) deadline = t;      /* we were starved: resync */
        int64_t target = deadline + (int64_t)h->dwBufferLength * 1000000000LL / d->avg;
        while (!d->stop && (t = now_ns()) < target) {
            struct timespec ts = { target / 1000000000LL, target % 1000000000LL };
            pthread_cond_timedwait(&d->cv, &d->mu, &ts);
        }
        if (d->stop) break;
        if (d->nq == 0 || d->q[0] != h) continue;
        deadline = target;
        fill(d, h);
        d->delivered += h->dwBytesRecorded;
        memmove(d->q, d->q + 1, (size_t)--d->nq * sizeof d->q[0]);
        pthread_mutex_unlock(&d->mu);
        in_callback = 1;
        if (d->cb) d->cb(d, WIM_DATA, d->inst, h, NULL);  /* no lock held */
        in_callback = 0;
        pthread_mutex_lock(&d->mu);
    }
    pthread_mutex_unlock(&d->mu);
    return NULL;
}

/* Stop and join the worker. Returns 1 if it was running. */
static int halt(Dev *d)
{
    pthread_mutex_lock(&d->mu);
    int was = d->started, join = d->have_thread && !pthread_equal(d->thread, pthread_self());
    d->stop = 1;
    d->started = 0;
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
    if (join) { pthread_join(d->thread, NULL); d->have_thread = 0; }
    return was;
}

int waveInOpen(void **phwi, unsigned dev, const WAVEFORMATEX *fmt, WaveInProc cb, void *inst, int flags)
{
    (void)dev; (void)flags;
    if (!phwi || !fmt) return MMSYSERR_INVALPARAM;
    if ((fmt->wBitsPerSample != 16 && fmt->wBitsPerSample != 8) || !fmt->nChannels || !fmt->nSamplesPerSec)
        return WAVERR_BADFORMAT;
    Dev *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_NOMEM;
    pthread_mutex_init(&d->mu, NULL);
    pthread_condattr_t ca;
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&d->cv, &ca);
    pthread_condattr_destroy(&ca);
    d->cb = cb; d->inst = inst;
    d->rate = fmt->nSamplesPerSec; d->ch = fmt->nChannels; d->bits = fmt->wBitsPerSample;
    d->avg = d->rate * d->ch * (d->bits / 8);
    int slot = -1;
    pthread_mutex_lock(&g_mu);
    for (int i = 0; i < MAX_HANDLES && slot < 0; i++)
        if (!g_handles[i]) g_handles[slot = i] = d;
    pthread_mutex_unlock(&g_mu);
    if (slot < 0) { free(d); return MMSYSERR_NOMEM; }
    *phwi = d;
    say("waveInOpen %u Hz, %u ch, %u bit", d->rate, d->ch, d->bits);
    return MMSYSERR_NOERROR;
}

int waveInPrepareHeader(void *hwi, WAVEHDR *h, unsigned size)
{
    (void)size;
    if (!lookup(hwi)) return MMSYSERR_INVALHANDLE;
    if (!h || !h->lpData) return MMSYSERR_INVALPARAM;
    h->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveInUnprepareHeader(void *hwi, WAVEHDR *h, unsigned size)
{
    Dev *d = lookup(hwi);
    (void)size;
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h) return MMSYSERR_INVALPARAM;
    int busy = 0;
    pthread_mutex_lock(&d->mu);
    for (int i = 0; i < d->nq; i++) busy |= d->q[i] == h;
    if (!busy) h->dwFlags &= ~WHDR_PREPARED;
    pthread_mutex_unlock(&d->mu);
    return busy ? WAVERR_STILLPLAYING : MMSYSERR_NOERROR;
}

int waveInAddBuffer(void *hwi, WAVEHDR *h, unsigned size)
{
    Dev *d = lookup(hwi);
    (void)size;
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || !h->lpData || !h->dwBufferLength) return MMSYSERR_INVALPARAM;
    if (in_callback) {
        say("waveInAddBuffer called from inside the WIM_DATA callback: refused");
        return MMSYSERR_ERROR;
    }
    int rc = MMSYSERR_NOERROR, dup = 0;
    pthread_mutex_lock(&d->mu);
    for (int i = 0; i < d->nq; i++) dup |= d->q[i] == h;
    if (!dup) {
        if (d->nq >= MAX_QUEUE) rc = MMSYSERR_NOMEM;
        else {
            h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE | WHDR_PREPARED;
            h->dwBytesRecorded = 0;
            d->q[d->nq++] = h;
            pthread_cond_broadcast(&d->cv);
        }
    }
    pthread_mutex_unlock(&d->mu);
    return rc;
}

int waveInStart(void *hwi)
{
    Dev *d = lookup(hwi);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (d->started) return MMSYSERR_NOERROR;
    halt(d);                                   /* reap a thread left by a stop from inside the callback */
    free(d->wav);
    d->wav = NULL;
    const char *path = getenv("AIDISPATCH_MIC_WAV"), *why = NULL;
    if (path && *path) {
        d->wav = load_wav(path, &d->wrate, &d->wch, &d->wframes, &why);
        if (d->wav) say("waveInStart: playing %s (%.2f s)", path, (double)d->wframes / d->wrate);
        else say("waveInStart: cannot use WAV %s (%s), recording silence", path, why);
    } else say("waveInStart: no WAV set, recording silence");
    pthread_mutex_lock(&d->mu);
    d->outframe = d->delivered = 0;
    d->stop = 0;
    clock_gettime(CLOCK_MONOTONIC, &d->t0);
    int rc = pthread_create(&d->thread, NULL, worker, d);
    d->have_thread = d->started = rc == 0;
    pthread_mutex_unlock(&d->mu);
    return rc ? MMSYSERR_ERROR : MMSYSERR_NOERROR;
}

int waveInStop(void *hwi)
{
    Dev *d = lookup(hwi);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (halt(d)) {
        struct timespec t;
        clock_gettime(CLOCK_MONOTONIC, &t);
        say("waveInStop after %.2f s (%llu bytes delivered)",
            (t.tv_sec - d->t0.tv_sec) + (t.tv_nsec - d->t0.tv_nsec) / 1e9, (unsigned long long)d->delivered);
    } else say("waveInStop (not recording)");
    return MMSYSERR_NOERROR;
}

int waveInReset(void *hwi)
{
    Dev *d = lookup(hwi);
    if (!d) return MMSYSERR_INVALHANDLE;
    halt(d);
    pthread_mutex_lock(&d->mu);                /* return queued buffers: empty, done */
    int n = d->nq;
    for (int i = 0; i < n; i++) {
        d->q[i]->dwBytesRecorded = 0;
        d->q[i]->dwFlags = (d->q[i]->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    }
    d->nq = 0;
    pthread_mutex_unlock(&d->mu);
    say("waveInReset (%d queued buffer%s released)", n, n == 1 ? "" : "s");
    return MMSYSERR_NOERROR;
}

int waveInClose(void *hwi)
{
    Dev *d = lookup(hwi);
    if (!d) return MMSYSERR_INVALHANDLE;
    halt(d);
    pthread_mutex_lock(&g_mu);
    for (int i = 0; i < MAX_HANDLES; i++)
        if (g_handles[i] == d) g_handles[i] = NULL;
    pthread_mutex_unlock(&g_mu);
    pthread_cond_destroy(&d->cv);
    pthread_mutex_destroy(&d->mu);
    free(d->wav);
    free(d);
    say("waveInClose");
    return MMSYSERR_NOERROR;
}
