/*
 * STAND-IN, not the product: the Core Audio (WASAPI) side of ole32 / MMDevAPI that ScreenRec's
 * AudioDevices and AudioCapturer use, written for Linux so sound can be recorded under Mono:
 * CoCreateInstance of the MMDeviceEnumerator, PropVariantClear, and the enumerator, endpoint
 * collection, endpoint, property store (friendly name), audio client and capture client objects.
 * There is one render endpoint (what loopback capture records as system sound) and one capture
 * endpoint (the microphone). Each plays the WAV file named by STUB_LOOPBACK_WAV / STUB_MIC_WAV in
 * real time, in 10 ms packets, in that file's own format, which is also the endpoint's mix format
 * (16-bit PCM or 32-bit float, any rate and channel count). Packets carry the silent flag when no
 * file is set or past its end; a file that is set but cannot be read makes Initialize fail.
 * Built by stubs/build.sh.
 */
#include <stdio.h>
#include <time.h>
#include "com.h"

#define AUDCLNT_E_DEVICE_INVALIDATED ((HRESULT)0x88890004)
#define AUDCLNT_E_NOT_INITIALIZED ((HRESULT)0x88890001)
#define E_NOTFOUND ((HRESULT)0x80070490)
#define FLAG_SILENT 2

static const GUID CLSID_MMDeviceEnumerator = G(0xbcde0395, 0xe52f, 0x467c, 0x8e, 0x3d, 0xc4, 0x57, 0x92, 0x91, 0x69, 0x2e);
static const GUID IID_IMMDeviceEnumerator = G(0xa95664d2, 0x9614, 0x4f35, 0xa7, 0x46, 0xde, 0x8d, 0xb6, 0x36, 0x17, 0xe6);
static const GUID IID_IMMDeviceCollection = G(0x0bd7a1be, 0x7a1a, 0x44db, 0x83, 0x97, 0xcc, 0x53, 0x92, 0x38, 0x7b, 0x5e);
static const GUID IID_IMMDevice = G(0xd666063f, 0x1587, 0x4e43, 0x81, 0xf1, 0xb9, 0x48, 0xe8, 0x07, 0x36, 0x3f);
static const GUID IID_IPropertyStore = G(0x886d8eeb, 0x8cf2, 0x4446, 0x8d, 0x02, 0xcd, 0xba, 0x1d, 0xbd, 0xcf, 0x99);
static const GUID IID_IAudioClient = G(0x1cb9ad4c, 0xdbfa, 0x4c32, 0xb1, 0x78, 0xc2, 0xf5, 0x68, 0xa7, 0x03, 0xb2);
static const GUID IID_IAudioCaptureClient = G(0xc8adbd64, 0xe71e, 0x48a0, 0xa4, 0xde, 0x18, 0x5c, 0x39, 0x5c, 0xd3, 0x17);
static const GUID PKEY_Device_FriendlyName = G(0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0);

/* The two endpoints: index 0 = render (eRender), 1 = capture (eCapture). */
static const uint16_t *endpoint_id(int e)
{
    static const uint16_t render[] = u"{0.0.0.00000000}.{stub-render}", capture[] = u"{0.0.1.00000000}.{stub-capture}";
    return e ? capture : render;
}
static const uint16_t *endpoint_name(int e)
{
    static const uint16_t render[] = u"模拟扬声器 (Stub Speakers)", capture[] = u"模拟麦克风 (Stub Microphone)";
    return e ? capture : render;
}

/* ---------------- property store: the friendly name ---------------- */

typedef struct { uint16_t vt, r1, r2, r3; void *p, *p2; } PROPVARIANT;
typedef struct { GUID fmtid; uint32_t pid; } PROPERTYKEY;
typedef struct { Obj base; int e; } Store;

static HRESULT store_GetCount(Store *s, uint32_t *n) { (void)s; *n = 1; return S_OK; }
static HRESULT store_GetValue(Store *s, const PROPERTYKEY *k, PROPVARIANT *v)
{
    memset(v, 0, sizeof *v);
    if (!same(&k->fmtid, &PKEY_Device_FriendlyName) || k->pid != 14) return S_OK;   /* VT_EMPTY */
    v->vt = 31;                                                                      /* VT_LPWSTR */
    v->p = wdup(endpoint_name(s->e));
    return S_OK;
}
static void *store_vtbl[] = { UNKNOWN, (void *)store_GetCount, (void *)notimpl, (void *)store_GetValue, (void *)notimpl, (void *)notimpl };

HRESULT PropVariantClear(PROPVARIANT *v)
{
    if (v && v->vt == 31) free(v->p);
    if (v) memset(v, 0, sizeof *v);
    return S_OK;
}

/* ---------------- audio client and capture client ---------------- */

typedef struct {
    Obj base;
    int e, initialized, running, has_file;
    uint8_t fmt[40];            /* the mix format: WAVEFORMATEX or WAVEFORMATEXTENSIBLE */
    size_t fmt_len;
    uint32_t rate, block;
    uint8_t *data;              /* the WAV's samples */
    size_t frames;
    double started;             /* seconds on the monotonic clock, while running */
    int64_t played, delivered;  /* frames played before the last Stop, frames handed out */
    uint8_t *packet;
    uint32_t packet_frames;
} Client;

typedef struct { Obj base; Client *client; } Capture;

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static void client_destroy(Obj *o) { Client *c = (Client *)o; free(c->data); free(c->packet); }

/* Reads the WAV named by the endpoint's variable; returns 0 when it is set and cannot be read. */
static int load(Client *c)
{
    /* Without a file: 48 kHz stereo float, WAVE_FORMAT_EXTENSIBLE, as Windows usually mixes. */
    static const uint8_t dflt[40] = { 0xfe, 0xff, 2, 0, 0x80, 0xbb, 0, 0, 0, 0xdc, 5, 0, 8, 0, 32, 0, 22, 0, 32, 0, 3, 0, 0, 0,
                                      3, 0, 0, 0, 0, 0, 0x10, 0, 0x80, 0, 0, 0xaa, 0, 0x38, 0x9b, 0x71 };
    memcpy(c->fmt, dflt, 40); c->fmt_len = 40;
    const char *path = getenv(c->e ? "STUB_MIC_WAV" : "STUB_LOOPBACK_WAV");
    if (path && *path) {
        FILE *f = fopen(path, "rb");
        if (!f) return 0;
        uint8_t head[12], ck[8];
        int have_fmt = 0;
        if (fread(head, 1, 12, f) != 12 || memcmp(head, "RIFF", 4) || memcmp(head + 8, "WAVE", 4)) { fclose(f); return 0; }
        while (fread(ck, 1, 8, f) == 8) {
            uint32_t len = ck[4] | ck[5] << 8 | ck[6] << 16 | (uint32_t)ck[7] << 24;
            if (!memcmp(ck, "fmt ", 4) && len >= 16 && len <= 40) {
                c->fmt_len = len < 18 ? 18 : len;
                memset(c->fmt, 0, 40);
                if (fread(c->fmt, 1, len, f) != len) break;
                have_fmt = 1;
            } else if (!memcmp(ck, "data", 4) && have_fmt) {
                c->data = malloc(len ? len : 1);
                c->frames = fread(c->data, 1, len, f);
                c->has_file = 1;
                break;
            } else fseek(f, len + (len & 1), SEEK_CUR);
        }
        fclose(f);
        if (!c->has_file) return 0;
    }
    c->rate = c->fmt[4] | c->fmt[5] << 8 | c->fmt[6] << 16 | (uint32_t)c->fmt[7] << 24;
    c->block = c->fmt[12] | c->fmt[13] << 8;
    if (!c->rate || !c->block) return 0;
    c->frames /= c->block;
    return 1;
}

static HRESULT Initialize(Client *c, int mode, int flags, int64_t duration, int64_t period, const void *format, const GUID *session)
{
    (void)mode; (void)flags; (void)duration; (void)period; (void)format; (void)session;
    if (!c->rate) return AUDCLNT_E_DEVICE_INVALIDATED;
    c->packet_frames = c->rate / 100;                          /* 10 ms packets */
    c->packet = calloc(c->packet_frames, c->block);
    c->initialized = 1;
    return S_OK;
}
static HRESULT GetBufferSize(Client *c, uint32_t *n) { *n = c->rate / 10; return S_OK; }
static HRESULT GetMixFormat(Client *c, void **fmt)
{
    if (!c->rate) return AUDCLNT_E_DEVICE_INVALIDATED;
    *fmt = malloc(c->fmt_len);                                /* freed with CoTaskMemFree */
    memcpy(*fmt, c->fmt, c->fmt_len);
    return S_OK;
}
static int64_t played(Client *c) { return c->played + (c->running ? (int64_t)((now() - c->started) * c->rate) : 0); }
static HRESULT Start(Client *c)
{
    if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    if (!c->running) { c->started = now(); c->running = 1; }
    return S_OK;
}
static HRESULT Stop(Client *c)
{
    if (c->running) { c->played = played(c); c->running = 0; }
    return S_OK;
}
static HRESULT GetService(Client *c, const GUID *iid, void **out);
static void *client_vtbl[] = {
    UNKNOWN, (void *)Initialize, (void *)GetBufferSize, (void *)notimpl, (void *)notimpl, (void *)notimpl,
    (void *)GetMixFormat, (void *)notimpl, (void *)Start, (void *)Stop, (void *)ok, (void *)notimpl, (void *)GetService
};

static HRESULT GetNextPacketSize(Capture *cap, uint32_t *n)
{
    Client *c = cap->client;
    *n = played(c) - c->delivered >= c->packet_frames ? c->packet_frames : 0;
    return S_OK;
}
static HRESULT GetBuffer(Capture *cap, uint8_t **data, uint32_t *frames, uint32_t *flags, uint64_t *devpos, uint64_t *qpc)
{
    Client *c = cap->client;
    uint32_t n;
    GetNextPacketSize(cap, &n);
    *frames = n;
    *flags = 0;
    if (devpos) *devpos = (uint64_t)c->delivered;
    if (qpc) *qpc = (uint64_t)(now() * 1e7);
    memset(c->packet, 0, (size_t)c->packet_frames * c->block);
    int64_t from = c->delivered, left = (int64_t)c->frames - from;
    if (n && left > 0) memcpy(c->packet, c->data + (size_t)from * c->block, (size_t)(left < n ? left : n) * c->block);
    else *flags = FLAG_SILENT;
    *data = c->packet;
    return S_OK;
}
static HRESULT ReleaseBuffer(Capture *cap, uint32_t frames) { cap->client->delivered += frames; return S_OK; }
static void capture_destroy(Obj *o) { Release(&((Capture *)o)->client->base); }
static void *capture_vtbl[] = { UNKNOWN, (void *)GetBuffer, (void *)ReleaseBuffer, (void *)GetNextPacketSize };

static HRESULT GetService(Client *c, const GUID *iid, void **out)
{
    if (!same(iid, &IID_IAudioCaptureClient)) return E_NOINTERFACE;
    if (!c->initialized) return AUDCLNT_E_NOT_INITIALIZED;
    Capture *cap = (Capture *)new_obj(sizeof(Capture), capture_vtbl, &IID_IAudioCaptureClient, NULL, NULL);
    cap->base.destroy = capture_destroy;
    AddRef(&c->base);
    cap->client = c;
    *out = cap;
    return S_OK;
}

/* ---------------- endpoint, collection, enumerator ---------------- */

typedef struct { Obj base; int e; } Device;

static HRESULT Activate(Device *d, const GUID *iid, int ctx, void *params, void **out)
{
    (void)ctx; (void)params;
    if (!same(iid, &IID_IAudioClient)) return E_NOINTERFACE;
    Client *c = (Client *)new_obj(sizeof(Client), client_vtbl, &IID_IAudioClient, NULL, NULL);
    c->base.destroy = client_destroy;
    c->e = d->e;
    if (!load(c)) c->rate = 0;        /* Initialize and GetMixFormat will fail */
    *out = c;
    return S_OK;
}
static HRESULT OpenPropertyStore(Device *d, int access, Store **out)
{
    (void)access;
    Store *s = (Store *)new_obj(sizeof(Store), store_vtbl, &IID_IPropertyStore, NULL, NULL);
    s->e = d->e;
    *out = s;
    return S_OK;
}
static HRESULT GetId(Device *d, uint16_t **id) { *id = wdup(endpoint_id(d->e)); return S_OK; }
static HRESULT GetState(Device *d, uint32_t *state) { (void)d; *state = 1; return S_OK; }
static void *device_vtbl[] = { UNKNOWN, (void *)Activate, (void *)OpenPropertyStore, (void *)GetId, (void *)GetState };

static Device *new_device(int e)
{
    Device *d = (Device *)new_obj(sizeof(Device), device_vtbl, &IID_IMMDevice, NULL, NULL);
    d->e = e;
    return d;
}

typedef struct { Obj base; int first, count; } Collection;
static HRESULT coll_GetCount(Collection *c, uint32_t *n) { *n = (uint32_t)c->count; return S_OK; }
static HRESULT coll_Item(Collection *c, uint32_t i, Device **out)
{
    if ((int)i >= c->count) return E_INVALIDARG;
    *out = new_device(c->first + (int)i);
    return S_OK;
}
static void *collection_vtbl[] = { UNKNOWN, (void *)coll_GetCount, (void *)coll_Item };

/* dataFlow: 0 = eRender, 1 = eCapture, 2 = eAll; both endpoints are always active. */
static HRESULT EnumAudioEndpoints(Obj *en, int flow, uint32_t mask, Collection **out)
{
    (void)en;
    Collection *c = (Collection *)new_obj(sizeof(Collection), collection_vtbl, &IID_IMMDeviceCollection, NULL, NULL);
    c->first = flow == 1 ? 1 : 0;
    c->count = (mask & 1) ? (flow == 2 ? 2 : 1) : 0;
    *out = c;
    return S_OK;
}
static HRESULT GetDefaultAudioEndpoint(Obj *en, int flow, int role, Device **out)
{
    (void)en; (void)role;
    if (flow != 0 && flow != 1) return E_INVALIDARG;
    *out = new_device(flow);
    return S_OK;
}
static HRESULT GetDevice(Obj *en, const uint16_t *id, Device **out)
{
    (void)en;
    *out = NULL;
    for (int e = 0; e < 2; e++) {
        const uint16_t *known = endpoint_id(e);
        size_t i = 0;
        while (id && known[i] && id[i] == known[i]) i++;
        if (id && !known[i] && !id[i]) { *out = new_device(e); return S_OK; }
    }
    return E_NOTFOUND;
}
static void *enumerator_vtbl[] = { UNKNOWN, (void *)EnumAudioEndpoints, (void *)GetDefaultAudioEndpoint, (void *)GetDevice, (void *)notimpl, (void *)notimpl };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t ctx, const GUID *iid, void **out)
{
    (void)outer; (void)ctx;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!same(clsid, &CLSID_MMDeviceEnumerator)) return (HRESULT)0x80040154;   /* REGDB_E_CLASSNOTREG */
    Obj *en = new_obj(sizeof(Obj), enumerator_vtbl, &IID_IMMDeviceEnumerator, NULL, NULL);
    HRESULT hr = QueryInterface(en, iid, out);
    Release(en);
    return hr;
}
