/* Stand-in for ole32.dll and the one COM class the scripts create, the Voice Capture DMO: its IMediaObject and
   IPropertyStore as vtables, in source mode (the DMO opens the devices itself). The capture device is the microphone
   stand-in's file, STANDIN_MIC_WAV (16-bit PCM WAV, mixed to mono and resampled to the output type's rate), delivered
   at real pace from AllocateStreamingResources on, then silence; nothing is played here, so there is no echo to take
   out. Without the file there is no capture device, and AllocateStreamingResources fails. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "standin.h"

typedef int HRESULT;
typedef struct { unsigned int a; unsigned short b, c; unsigned char d[8]; } GUID;

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_NOTFOUND ((HRESULT)0x80070490)            /* no such device */
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110)
#define CO_E_NOTINITIALIZED ((HRESULT)0x800401F0)
#define DMO_E_INVALIDSTREAMINDEX ((HRESULT)0x80040201)
#define DMO_E_TYPE_NOT_SET ((HRESULT)0x80040205)
#define DMO_E_TYPE_NOT_ACCEPTED ((HRESULT)0x80040206)
#define INCOMPLETE 0x01000000u

static const GUID ClsidAec = { 0x745057C7, 0xF353, 0x4F2D, { 0xA7, 0xEE, 0x58, 0x43, 0x44, 0x77, 0x73, 0x0E } };
static const GUID IidUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IidMediaObject = { 0xd8ad0f58, 0x5494, 0x4102, { 0x97, 0xc5, 0xec, 0x79, 0x8e, 0x59, 0xbc, 0xf4 } };
static const GUID IidPropertyStore = { 0x886d8eeb, 0x8cf2, 0x4446, { 0x8d, 0x02, 0xcd, 0xba, 0x1d, 0xbd, 0xcf, 0x99 } };
static const GUID AecProps = { 0x6f52c567, 0x0360, 0x4bd2, { 0x96, 0x17, 0xcc, 0xbf, 0x14, 0x21, 0xc9, 0x39 } };
static const GUID MediaAudio = { 0x73647561, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71 } };
static const GUID SubPcm = { 0x00000001, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71 } };
static const GUID FormatWave = { 0x05589f81, 0xc356, 0x11ce, { 0xbf, 0x01, 0x00, 0xaa, 0x00, 0x55, 0x59, 0x5a } };

#define SAME(x, y) (!memcmp((x), (y), sizeof(GUID)))

typedef struct { GUID major, sub; int fixed, temporal; unsigned sampleSize; GUID formatType; void *unk; unsigned cbFormat; unsigned char *format; } MediaType;
typedef struct { void **vt; } Unknown;               /* a caller's object: the IMediaBuffer */
typedef struct { Unknown *buffer; unsigned status; long long time, length; } OutputBuffer;
typedef struct { GUID fmtid; unsigned pid; } PropertyKey;

typedef struct Dmo
{
    void **vt;                                      /* IMediaObject */
    struct { void **vt; struct Dmo *dmo; } store;   /* IPropertyStore, part of the same object */
    int refs, source, rate;
    short *mic;                                     /* the capture, mono at rate, while streaming */
    long long count, sent;
    struct timespec start;
} Dmo;

static __thread int t_inits;

HRESULT CoInitializeEx(void *reserved, unsigned mode) { (void)reserved; (void)mode; return t_inits++ ? S_FALSE : S_OK; }
void CoUninitialize(void) { if (t_inits > 0) t_inits--; }

/* ---------------------------------------------------------------- capture file */

static unsigned U32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (unsigned)p[3] << 24; }

/* The file as mono 16-bit samples at rate; NULL when it is no 16-bit PCM WAV. */
static short *Load(const char *path, int rate, long long *count)
{
    size_t got;
    unsigned char *b = ReadAll(path, &got);
    long n = (long)got;
    if (!b || n <= 12 || memcmp(b, "RIFF", 4) || memcmp(b + 8, "WAVE", 4)) { free(b); return NULL; }
    int channels = 0, from = 0, bits = 0;
    const unsigned char *data = NULL;
    unsigned size = 0;
    for (long at = 12; at + 8 <= n;)
    {
        unsigned len = U32(b + at + 4);
        if (len > n - at - 8) len = n - at - 8;
        const unsigned char *body = b + at + 8;
        if (!memcmp(b + at, "fmt ", 4) && len >= 16 && (body[0] | body[1] << 8) == 1)
        { channels = body[2] | body[3] << 8; from = U32(body + 4); bits = body[14] | body[15] << 8; }
        if (!memcmp(b + at, "data", 4)) { data = body; size = len; }
        at += 8 + len + (len & 1);
    }
    short *out = NULL;
    if (data && channels > 0 && from > 0 && bits == 16)
    {
        long long frames = size / (2 * channels);
        *count = frames * rate / from;
        out = malloc((*count + 1) * sizeof(short));
        for (long long i = 0; i < *count; i++)
        {
            double at = (double)i * from / rate, mix[2] = { 0, 0 };
            long long a = (long long)at, k[2] = { a, a + 1 < frames ? a + 1 : a };
            for (int s = 0; s < 2; s++)
                for (int c = 0; c < channels; c++)
                    mix[s] += (short)(data[(k[s] * channels + c) * 2] | data[(k[s] * channels + c) * 2 + 1] << 8);
            out[i] = (short)((mix[0] + (mix[1] - mix[0]) * (at - a)) / channels);
        }
    }
    free(b);
    return out;
}

/* ---------------------------------------------------------------- IMediaObject */

static HRESULT NotImpl(void *self) { (void)self; return E_NOTIMPL; }

static HRESULT AddRef(Dmo *d) { return ++d->refs; }

static HRESULT Release(Dmo *d)
{
    int left = --d->refs;
    if (left == 0) { free(d->mic); free(d); }
    return left;
}

static HRESULT Query(Dmo *d, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = SAME(iid, &IidUnknown) || SAME(iid, &IidMediaObject) ? (void *)d : SAME(iid, &IidPropertyStore) ? (void *)&d->store : NULL;
    if (!*out) return E_NOINTERFACE;
    AddRef(d);
    return S_OK;
}

/* Mono 16-bit PCM at any rate; flag 1 only tests, flag 2 clears. */
static HRESULT SetOutputType(Dmo *d, unsigned stream, const MediaType *t, unsigned flags)
{
    if (stream != 0) return DMO_E_INVALIDSTREAMINDEX;
    if (flags & 2) { d->rate = 0; return S_OK; }
    if (!t) return E_POINTER;
    const unsigned char *w = t->format;
    if (!SAME(&t->major, &MediaAudio) || !SAME(&t->sub, &SubPcm) || !SAME(&t->formatType, &FormatWave)
        || t->cbFormat < 16 || !w || (w[0] | w[1] << 8) != 1 || (w[2] | w[3] << 8) != 1 || (w[14] | w[15] << 8) != 16
        || U32(w + 4) == 0)
        return DMO_E_TYPE_NOT_ACCEPTED;
    if (!(flags & 1)) d->rate = (int)U32(w + 4);
    return S_OK;
}

static HRESULT Allocate(Dmo *d)
{
    if (!d->rate) return DMO_E_TYPE_NOT_SET;
    if (!d->source) return E_NOTIMPL;             /* only source mode is stood in for */
    const char *path = getenv("STANDIN_MIC_WAV");
    if (!path || !*path) return E_NOTFOUND;
    free(d->mic);
    d->mic = Load(path, d->rate, &d->count);
    if (!d->mic) return E_FAIL;
    d->sent = 0;
    clock_gettime(CLOCK_MONOTONIC, &d->start);
    return S_OK;
}

static HRESULT Free(Dmo *d) { free(d->mic); d->mic = NULL; return S_OK; }

typedef HRESULT (*SetLengthFn)(void *, unsigned);
typedef HRESULT (*GetMaxFn)(void *, unsigned *);
typedef HRESULT (*GetBufferFn)(void *, unsigned char **, unsigned *);

/* Writes the samples due by now into the caller's buffer; S_FALSE when none are due. */
static HRESULT ProcessOutput(Dmo *d, unsigned flags, unsigned n, OutputBuffer *out, unsigned *status)
{
    (void)flags;
    if (status) *status = 0;
    if (!d->mic) return E_FAIL;
    if (n != 1 || !out || !out->buffer) return E_POINTER;
    out->status = 0;
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    double secs = (now.tv_sec - d->start.tv_sec) + (now.tv_nsec - d->start.tv_nsec) / 1e9;
    long long due = (long long)(secs * d->rate) - d->sent;
    if (due <= 0) return S_FALSE;
    void **vt = out->buffer->vt;
    unsigned max = 0, len = 0;
    unsigned char *data = NULL;
    ((GetMaxFn)vt[4])(out->buffer, &max);
    ((GetBufferFn)vt[5])(out->buffer, &data, &len);
    long long room = len < max ? (max - len) / 2 : 0, k = due < room ? due : room;
    if (!data || k <= 0) return E_INVALIDARG;
    for (long long i = 0; i < k; i++)
    {
        short s = d->sent + i < d->count ? d->mic[d->sent + i] : 0;
        data[len + i * 2] = (unsigned char)s;
        data[len + i * 2 + 1] = (unsigned char)(s >> 8);
    }
    ((SetLengthFn)vt[3])(out->buffer, len + (unsigned)k * 2);
    out->time = d->sent * 10000000LL / d->rate;
    out->length = k * 10000000LL / d->rate;
    out->status = 1 | 2 | 4 | (due > k ? INCOMPLETE : 0);  /* sync point, time, length valid */
    d->sent += k;
    return S_OK;
}

/* ---------------------------------------------------------------- IPropertyStore */

static Dmo *Owner(void *store) { return ((struct { void **vt; Dmo *dmo; } *)store)->dmo; }
static HRESULT StoreQuery(void *s, const GUID *iid, void **out) { return Query(Owner(s), iid, out); }
static HRESULT StoreAddRef(void *s) { return AddRef(Owner(s)); }
static HRESULT StoreRelease(void *s) { return Release(Owner(s)); }

/* Keeps the source mode (VT_BOOL); the system mode and device indexes (VT_I4) are checked for their type only, as
   there is one device of each kind and one way of taking out echo here. */
static HRESULT SetValue(void *s, const PropertyKey *key, const unsigned char *pv)
{
    if (!key || !pv) return E_POINTER;
    if (!SAME(&key->fmtid, &AecProps)) return S_OK;
    unsigned short vt = pv[0] | pv[1] << 8;
    if (key->pid == 3) { if (vt != 11) return E_INVALIDARG; Owner(s)->source = (pv[8] | pv[9]) != 0; }
    else if ((key->pid == 2 || key->pid == 4) && vt != 3) return E_INVALIDARG;
    return S_OK;
}

static void *MediaObjectTable[24] = {
    [0 ... 23] = (void *)NotImpl, [0] = (void *)Query, [1] = (void *)AddRef, [2] = (void *)Release,
    [9] = (void *)SetOutputType, [18] = (void *)Allocate, [19] = (void *)Free, [22] = (void *)ProcessOutput };
static void *StoreTable[8] = {
    [0 ... 7] = (void *)NotImpl, [0] = (void *)StoreQuery, [1] = (void *)StoreAddRef, [2] = (void *)StoreRelease,
    [6] = (void *)SetValue };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, unsigned ctx, const GUID *iid, void **out)
{
    (void)ctx;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!t_inits) return CO_E_NOTINITIALIZED;
    if (!clsid || !SAME(clsid, &ClsidAec)) return REGDB_E_CLASSNOTREG;
    if (outer) return CLASS_E_NOAGGREGATION;
    Dmo *d = calloc(1, sizeof(Dmo));
    d->vt = MediaObjectTable;
    d->store.vt = StoreTable;
    d->store.dmo = d;
    HRESULT hr = Query(d, iid, out);
    if (hr < 0) free(d);
    return hr;
}
