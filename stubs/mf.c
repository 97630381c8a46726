/*
 * STAND-IN, not the product: the Media Foundation entry points and objects that ScreenRec's MfApi
 * declares (mfplat, mfreadwrite, mf), written for Linux so recording runs under Mono. Attribute
 * stores, media types, samples and memory buffers are plain COM objects in C with the Windows SDK
 * vtable layouts. The sink writer hands its samples to the ffmpeg program (libx264 for H.264 from
 * NV12 at a constant bitrate, aac from 16-bit PCM) through pipes, honouring the sample times: a gap in the video times
 * repeats the last frame, and audio is placed by its time (silence fills a gap, an overlap is
 * cut). The MP4 appears at the path given to MFCreateSinkWriterFromURL. Video capture devices: when
 * STUB_CAMERA_FILE names a media file, MFEnumDeviceSources lists one device, and its source reader
 * delivers that file decoded by ffmpeg to RGB32, in real time, looped. Built by stubs/build.sh.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

#include "com.h"

#define MF_E_ATTRIBUTENOTFOUND ((HRESULT)0xC00D36E6)
#define MF_E_INVALIDREQUEST ((HRESULT)0xC00D36B2)
#define MF_E_INVALIDTYPE ((HRESULT)0xC00D36B4)
#define MF_E_NOT_FOUND ((HRESULT)0xC00D36D5)
#define MF_E_SHUTDOWN ((HRESULT)0xC00D3E85)

static const GUID IID_IMFAttributes = G(0x2cd2d921, 0xc447, 0x44a7, 0xa1, 0x3c, 0x4a, 0xda, 0xbf, 0xc2, 0x47, 0xe3);
static const GUID IID_IMFMediaType = G(0x44ae0fa8, 0xea31, 0x4109, 0x8d, 0x2e, 0x4c, 0xae, 0x49, 0x97, 0xc5, 0x55);
static const GUID IID_IMFSample = G(0xc40a00f2, 0xb93a, 0x4d80, 0xae, 0x8c, 0x5a, 0x1c, 0x63, 0x4f, 0x58, 0xe4);
static const GUID IID_IMFMediaBuffer = G(0x045fa593, 0x8799, 0x42b8, 0xbc, 0x8d, 0x89, 0x68, 0xc6, 0x45, 0x35, 0x07);
static const GUID IID_IMFSinkWriter = G(0x3137f1cd, 0xfe5e, 0x4805, 0xa5, 0xd8, 0xfb, 0x47, 0x74, 0x48, 0xcb, 0x3d);
static const GUID IID_IMFActivate = G(0x7fee9e9a, 0x4a89, 0x47a6, 0x89, 0x9c, 0xb6, 0xa5, 0x3a, 0x70, 0xfb, 0x67);
static const GUID IID_IMFMediaSource = G(0x279a808d, 0xaec7, 0x40c8, 0x9c, 0x6b, 0xa6, 0xb4, 0x92, 0xc7, 0x8a, 0x66);
static const GUID IID_IMFMediaEventGenerator = G(0x2cd0bd52, 0xbcd5, 0x4b89, 0xb6, 0x2c, 0xea, 0xdc, 0x0c, 0x03, 0x1e, 0x7d);
static const GUID IID_IMFSourceReader = G(0x70ae66f2, 0xc809, 0x4e4f, 0x89, 0x15, 0xbd, 0xcb, 0x40, 0x6b, 0x79, 0x93);
static const GUID MF_MT_MAJOR_TYPE = G(0x48eba18e, 0xf8c9, 0x4687, 0xbf, 0x11, 0x0a, 0x74, 0xc9, 0xf9, 0x6a, 0x8f);
static const GUID MF_MT_SUBTYPE = G(0xf7e34c9a, 0x42e8, 0x4714, 0xb7, 0x4b, 0xcb, 0x29, 0xd7, 0x2c, 0x35, 0xe5);
static const GUID MF_MT_AVG_BITRATE = G(0x20332624, 0xfb0d, 0x4d9e, 0xbd, 0x0d, 0xcb, 0xf6, 0x78, 0x6c, 0x10, 0x2e);
static const GUID MF_MT_FRAME_SIZE = G(0x1652c33d, 0xd6b2, 0x4012, 0xb8, 0x34, 0x72, 0x03, 0x08, 0x49, 0xa3, 0x7d);
static const GUID MF_MT_FRAME_RATE = G(0xc459a2e8, 0x3d2c, 0x4e44, 0xb1, 0x32, 0xfe, 0xe5, 0x15, 0x6c, 0x7b, 0xb0);
static const GUID MF_MT_DEFAULT_STRIDE = G(0x644b4e48, 0x1e02, 0x4516, 0xb0, 0xeb, 0xc0, 0x1c, 0xa9, 0xd4, 0x9a, 0xc6);
static const GUID MF_MT_AUDIO_SAMPLES_PER_SECOND = G(0x5faeeae7, 0x0290, 0x4c31, 0x9e, 0x8a, 0xc5, 0x34, 0xf6, 0x8d, 0x9d, 0xba);
static const GUID MF_MT_AUDIO_NUM_CHANNELS = G(0x37e48bf5, 0x645e, 0x4c5b, 0x89, 0xde, 0xad, 0xa9, 0xe2, 0x9b, 0x69, 0x6a);
static const GUID MFMediaType_Audio = G(0x73647561, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);
static const GUID MFMediaType_Video = G(0x73646976, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);
static const GUID MFVideoFormat_RGB32 = G(0x00000016, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);
static const GUID MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME = G(0x60d0e559, 0x52f8, 0x4fa2, 0xbb, 0xce, 0xac, 0xdb, 0x34, 0xa8, 0xec, 0x01);
static const GUID MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK = G(0x58f0aad8, 0x22bf, 0x4f8a, 0xbb, 0x3d, 0xd2, 0xc4, 0x97, 0x8c, 0x6e, 0x2f);

/* ---------------- attribute store ---------------- */

enum { T_UINT32 = 19, T_UINT64 = 21, T_DOUBLE = 5, T_GUID = 72, T_STRING = 31, T_BLOB = 4113 };
typedef struct { GUID key; int type; uint64_t u; double d; GUID g; void *p; uint32_t len; } Attr;

/* Attributes, media types, samples and activation objects start with this. */
typedef struct { Obj base; Attr *attrs; int nattrs; } AttrObj;

static void clear_attrs(Obj *o)
{
    AttrObj *a = (AttrObj *)o;
    for (int i = 0; i < a->nattrs; i++) free(a->attrs[i].p);
    free(a->attrs); a->attrs = NULL; a->nattrs = 0;
}

static Obj *new_attr_obj(size_t size, void **vtbl, const GUID *a, const GUID *b)
{
    Obj *o = new_obj(size, vtbl, a, b, NULL);
    o->destroy = clear_attrs;
    return o;
}

static Attr *find(Obj *obj, const GUID *k)
{
    AttrObj *o = (AttrObj *)obj;
    for (int i = 0; i < o->nattrs; i++) if (same(&o->attrs[i].key, k)) return &o->attrs[i];
    return NULL;
}
static Attr *put(Obj *obj, const GUID *k, int type)
{
    AttrObj *o = (AttrObj *)obj;
    Attr *a = find(obj, k);
    if (!a) {
        o->attrs = realloc(o->attrs, sizeof(Attr) * (o->nattrs + 1));
        a = &o->attrs[o->nattrs++];
        memset(a, 0, sizeof *a);
        a->key = *k;
    }
    free(a->p); a->p = NULL;
    a->type = type;
    return a;
}
static size_t wlen(const uint16_t *s) { size_t n = 0; while (s[n]) n++; return n; }

static HRESULT GetItemType(Obj *o, const GUID *k, int *t) { Attr *a = find(o, k); if (!a) return MF_E_ATTRIBUTENOTFOUND; *t = a->type; return S_OK; }
static HRESULT GetUINT32(Obj *o, const GUID *k, uint32_t *v) { Attr *a = find(o, k); if (!a) return MF_E_ATTRIBUTENOTFOUND; if (a->type != T_UINT32) return MF_E_INVALIDTYPE; *v = (uint32_t)a->u; return S_OK; }
static HRESULT GetUINT64(Obj *o, const GUID *k, uint64_t *v) { Attr *a = find(o, k); if (!a) return MF_E_ATTRIBUTENOTFOUND; if (a->type != T_UINT64) return MF_E_INVALIDTYPE; *v = a->u; return S_OK; }
static HRESULT GetDouble(Obj *o, const GUID *k, double *v) { Attr *a = find(o, k); if (!a) return MF_E_ATTRIBUTENOTFOUND; if (a->type != T_DOUBLE) return MF_E_INVALIDTYPE; *v = a->d; return S_OK; }
static HRESULT GetGUID(Obj *o, const GUID *k, GUID *v) { Attr *a = find(o, k); if (!a) return MF_E_ATTRIBUTENOTFOUND; if (a->type != T_GUID) return MF_E_INVALIDTYPE; *v = a->g; return S_OK; }
static HRESULT GetStringLength(Obj *o, const GUID *k, uint32_t *n) { Attr *a = find(o, k); if (!a) return MF_E_ATTRIBUTENOTFOUND; if (a->type != T_STRING) return MF_E_INVALIDTYPE; *n = a->len; return S_OK; }
static HRESULT GetAllocatedString(Obj *o, const GUID *k, uint16_t **s, uint32_t *n)
{
    Attr *a = find(o, k);
    if (!a) return MF_E_ATTRIBUTENOTFOUND;
    if (a->type != T_STRING) return MF_E_INVALIDTYPE;
    *s = malloc((a->len + 1) * 2);           /* freed with CoTaskMemFree */
    memcpy(*s, a->p, (a->len + 1) * 2);
    if (n) *n = a->len;
    return S_OK;
}
static HRESULT DeleteItem(Obj *o, const GUID *k)
{
    Attr *a = find(o, k);
    if (a) { free(a->p); *a = ((AttrObj *)o)->attrs[--((AttrObj *)o)->nattrs]; }
    return S_OK;
}
static HRESULT DeleteAllItems(Obj *o) { clear_attrs(o); return S_OK; }
static HRESULT SetUINT32(Obj *o, const GUID *k, uint32_t v) { put(o, k, T_UINT32)->u = v; return S_OK; }
static HRESULT SetUINT64(Obj *o, const GUID *k, uint64_t v) { put(o, k, T_UINT64)->u = v; return S_OK; }
static HRESULT SetDouble(Obj *o, const GUID *k, double v) { put(o, k, T_DOUBLE)->d = v; return S_OK; }
static HRESULT SetGUID(Obj *o, const GUID *k, const GUID *v) { put(o, k, T_GUID)->g = *v; return S_OK; }
static HRESULT SetString(Obj *o, const GUID *k, const uint16_t *s)
{
    if (!s) return E_POINTER;
    Attr *a = put(o, k, T_STRING);
    a->len = (uint32_t)wlen(s);
    a->p = malloc((a->len + 1) * 2);
    memcpy(a->p, s, (a->len + 1) * 2);
    return S_OK;
}
static HRESULT GetCount(Obj *o, uint32_t *n) { *n = (uint32_t)((AttrObj *)o)->nattrs; return S_OK; }

/* IMFAttributes (30 methods after IUnknown), in the SDK's order. */
#define ATTRIBUTES \
    (void *)notimpl, (void *)GetItemType, (void *)notimpl, (void *)notimpl, (void *)GetUINT32, (void *)GetUINT64, \
    (void *)GetDouble, (void *)GetGUID, (void *)GetStringLength, (void *)notimpl, (void *)GetAllocatedString, \
    (void *)notimpl, (void *)notimpl, (void *)notimpl, (void *)notimpl, (void *)notimpl, (void *)DeleteItem, \
    (void *)DeleteAllItems, (void *)SetUINT32, (void *)SetUINT64, (void *)SetDouble, (void *)SetGUID, \
    (void *)SetString, (void *)notimpl, (void *)notimpl, (void *)ok, (void *)ok, (void *)GetCount, \
    (void *)notimpl, (void *)notimpl

static void *attributes_vtbl[] = { UNKNOWN, ATTRIBUTES };

HRESULT MFStartup(uint32_t version, uint32_t flags) { (void)version; (void)flags; return S_OK; }
HRESULT MFShutdown(void) { return S_OK; }

HRESULT MFCreateAttributes(Obj **out, uint32_t size)
{
    (void)size;
    if (!out) return E_POINTER;
    *out = new_attr_obj(sizeof(AttrObj), attributes_vtbl, &IID_IMFAttributes, NULL);
    return S_OK;
}

/* ---------------- media type ---------------- */

static HRESULT GetMajorType(Obj *o, GUID *g) { return GetGUID(o, &MF_MT_MAJOR_TYPE, g); }
static void *mediatype_vtbl[] = { UNKNOWN, ATTRIBUTES, (void *)GetMajorType, (void *)notimpl, (void *)notimpl, (void *)notimpl, (void *)notimpl };

HRESULT MFCreateMediaType(Obj **out)
{
    if (!out) return E_POINTER;
    *out = new_attr_obj(sizeof(AttrObj), mediatype_vtbl, &IID_IMFMediaType, &IID_IMFAttributes);
    return S_OK;
}

static uint64_t attr64(Obj *o, const GUID *k, uint64_t dflt) { uint64_t v; return GetUINT64(o, k, &v) < 0 ? dflt : v; }
static uint32_t attr32(Obj *o, const GUID *k, uint32_t dflt) { uint32_t v; return GetUINT32(o, k, &v) < 0 ? dflt : v; }

/* ---------------- memory buffer ---------------- */

typedef struct { Obj base; uint8_t *data; uint32_t max, cur; } Buffer;

static void buffer_destroy(Obj *o) { free(((Buffer *)o)->data); }
static HRESULT Lock(Buffer *b, uint8_t **p, uint32_t *max, uint32_t *cur)
{
    if (!p) return E_POINTER;
    *p = b->data;
    if (max) *max = b->max;
    if (cur) *cur = b->cur;
    return S_OK;
}
static HRESULT GetCurrentLength(Buffer *b, uint32_t *n) { *n = b->cur; return S_OK; }
static HRESULT SetCurrentLength(Buffer *b, uint32_t n) { if (n > b->max) return E_INVALIDARG; b->cur = n; return S_OK; }
static HRESULT GetMaxLength(Buffer *b, uint32_t *n) { *n = b->max; return S_OK; }
static void *buffer_vtbl[] = { UNKNOWN, (void *)Lock, (void *)ok, (void *)GetCurrentLength, (void *)SetCurrentLength, (void *)GetMaxLength };

static Buffer *new_buffer(uint32_t max)
{
    Buffer *b = (Buffer *)new_obj(sizeof(Buffer), buffer_vtbl, &IID_IMFMediaBuffer, NULL, NULL);
    b->base.destroy = buffer_destroy;
    b->data = calloc(1, max ? max : 1);
    b->max = max;
    return b;
}

HRESULT MFCreateMemoryBuffer(uint32_t max, Buffer **out)
{
    if (!out) return E_POINTER;
    *out = new_buffer(max);
    return S_OK;
}

/* ---------------- sample ---------------- */

typedef struct { AttrObj a; int64_t time, duration; uint32_t flags; Buffer *bufs[8]; int nbufs; } Sample;

static void release_buffers(Sample *s)
{
    for (int i = 0; i < s->nbufs; i++) Release(&s->bufs[i]->base);
    s->nbufs = 0;
}
static void sample_destroy(Obj *o) { release_buffers((Sample *)o); clear_attrs(o); }
static HRESULT GetSampleFlags(Sample *s, uint32_t *f) { *f = s->flags; return S_OK; }
static HRESULT SetSampleFlags(Sample *s, uint32_t f) { s->flags = f; return S_OK; }
static HRESULT GetSampleTime(Sample *s, int64_t *t) { *t = s->time; return S_OK; }
static HRESULT SetSampleTime(Sample *s, int64_t t) { s->time = t; return S_OK; }
static HRESULT GetSampleDuration(Sample *s, int64_t *t) { *t = s->duration; return S_OK; }
static HRESULT SetSampleDuration(Sample *s, int64_t t) { s->duration = t; return S_OK; }
static HRESULT GetBufferCount(Sample *s, uint32_t *n) { *n = (uint32_t)s->nbufs; return S_OK; }
static HRESULT GetBufferByIndex(Sample *s, uint32_t i, Buffer **b)
{
    if ((int)i >= s->nbufs) return E_INVALIDARG;
    AddRef(&s->bufs[i]->base);
    *b = s->bufs[i];
    return S_OK;
}
static HRESULT ConvertToContiguousBuffer(Sample *s, Buffer **out)
{
    if (s->nbufs == 1) return GetBufferByIndex(s, 0, out);
    uint32_t total = 0;
    for (int i = 0; i < s->nbufs; i++) total += s->bufs[i]->cur;
    Buffer *b = new_buffer(total);
    for (int i = 0; i < s->nbufs; i++) { memcpy(b->data + b->cur, s->bufs[i]->data, s->bufs[i]->cur); b->cur += s->bufs[i]->cur; }
    *out = b;
    return S_OK;
}
static HRESULT AddBuffer(Sample *s, Buffer *b)
{
    if (!b || s->nbufs == 8) return E_INVALIDARG;
    AddRef(&b->base);
    s->bufs[s->nbufs++] = b;
    return S_OK;
}
static HRESULT RemoveAllBuffers(Sample *s) { release_buffers(s); return S_OK; }
static HRESULT GetTotalLength(Sample *s, uint32_t *n)
{
    *n = 0;
    for (int i = 0; i < s->nbufs; i++) *n += s->bufs[i]->cur;
    return S_OK;
}
static void *sample_vtbl[] = {
    UNKNOWN, ATTRIBUTES, (void *)GetSampleFlags, (void *)SetSampleFlags, (void *)GetSampleTime, (void *)SetSampleTime,
    (void *)GetSampleDuration, (void *)SetSampleDuration, (void *)GetBufferCount, (void *)GetBufferByIndex,
    (void *)ConvertToContiguousBuffer, (void *)AddBuffer, (void *)notimpl, (void *)RemoveAllBuffers,
    (void *)GetTotalLength, (void *)notimpl
};

static Sample *new_sample(void)
{
    Sample *s = (Sample *)new_attr_obj(sizeof(Sample), sample_vtbl, &IID_IMFSample, &IID_IMFAttributes);
    s->a.base.destroy = sample_destroy;
    return s;
}

HRESULT MFCreateSample(Sample **out)
{
    if (!out) return E_POINTER;
    *out = new_sample();
    return S_OK;
}

/* ---------------- pipes to ffmpeg, each drained by its own thread ---------------- */

typedef struct Chunk { struct Chunk *next; size_t len; uint8_t data[]; } Chunk;
typedef struct { pthread_mutex_t m; pthread_cond_t c; Chunk *head, *tail; int fd, closed, started; pthread_t th; } Pipe;

static void *pipe_thread(void *arg)
{
    Pipe *p = arg;
    sigset_t set;
    sigemptyset(&set); sigaddset(&set, SIGPIPE);
    pthread_sigmask(SIG_BLOCK, &set, NULL);     /* a dead reader gives EPIPE, not a signal */
    int broken = 0;
    for (;;) {
        pthread_mutex_lock(&p->m);
        while (!p->head && !p->closed) pthread_cond_wait(&p->c, &p->m);
        Chunk *c = p->head;
        if (c) { p->head = c->next; if (!p->head) p->tail = NULL; }
        pthread_mutex_unlock(&p->m);
        if (!c) break;
        for (size_t off = 0; !broken && off < c->len;) {
            ssize_t n = write(p->fd, c->data + off, c->len - off);
            if (n < 0 && errno == EINTR) continue;
            if (n <= 0) broken = 1; else off += (size_t)n;
        }
        free(c);
    }
    close(p->fd);
    return NULL;
}

static void pipe_push(Pipe *p, const uint8_t *data, size_t len)
{
    Chunk *c = malloc(sizeof(Chunk) + len);
    c->next = NULL; c->len = len;
    if (data) memcpy(c->data, data, len); else memset(c->data, 0, len);
    pthread_mutex_lock(&p->m);
    if (p->tail) p->tail->next = c; else p->head = c;
    p->tail = c;
    pthread_cond_signal(&p->c);
    pthread_mutex_unlock(&p->m);
}

static void pipe_close(Pipe *p)
{
    if (!p->started) return;
    pthread_mutex_lock(&p->m);
    p->closed = 1;
    pthread_cond_signal(&p->c);
    pthread_mutex_unlock(&p->m);
    pthread_join(p->th, NULL);
    p->started = 0;
}

/* ffmpeg and ffprobe as found on PATH when the library is loaded. */
static char ffmpeg_exe[4096] = "ffmpeg", ffprobe_exe[4096] = "ffprobe";

static void locate(const char *name, char *out)
{
    const char *path = getenv("PATH");
    while (path && *path) {
        const char *end = strchr(path, ':');
        size_t n = end ? (size_t)(end - path) : strlen(path);
        if (n && n + strlen(name) + 2 < 4096) {
            char cand[4096];
            snprintf(cand, sizeof cand, "%.*s/%s", (int)n, path, name);
            if (access(cand, X_OK) == 0) { strcpy(out, cand); return; }
        }
        path = end ? end + 1 : NULL;
    }
}

__attribute__((constructor)) static void find_tools(void)
{
    locate("ffmpeg", ffmpeg_exe);
    locate("ffprobe", ffprobe_exe);
}

/* Starts a program with the given pipes' read ends as its fds 0 and 3 (and the write end of
   `out`, when given, as its stdout). Returns the pid, or -1. */
extern char **environ;
static pid_t spawn(char **argv, Pipe *in0, Pipe *in3, int *out)
{
    int fds[2][2] = { { -1, -1 }, { -1, -1 } }, ofd[2] = { -1, -1 };
    posix_spawn_file_actions_t fa;
    posix_spawn_file_actions_init(&fa);
    Pipe *ins[2] = { in0, in3 };
    for (int i = 0; i < 2; i++) {
        if (!ins[i]) continue;
        if (pipe2(fds[i], O_CLOEXEC) < 0) return -1;
        posix_spawn_file_actions_adddup2(&fa, fds[i][0], i == 0 ? 0 : 3);
    }
    if (out) {
        if (pipe2(ofd, O_CLOEXEC) < 0) return -1;
        posix_spawn_file_actions_adddup2(&fa, ofd[1], 1);
    }
    if (!in0) posix_spawn_file_actions_addopen(&fa, 0, "/dev/null", O_RDONLY, 0);
    pid_t pid;
    int rc = posix_spawnp(&pid, argv[0], &fa, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&fa);
    for (int i = 0; i < 2; i++) {
        if (!ins[i]) continue;
        close(fds[i][0]);
        if (rc != 0) { close(fds[i][1]); continue; }
        Pipe *p = ins[i];
        pthread_mutex_init(&p->m, NULL); pthread_cond_init(&p->c, NULL);
        p->fd = fds[i][1]; p->started = 1;
        pthread_create(&p->th, NULL, pipe_thread, p);
    }
    if (out) { close(ofd[1]); if (rc != 0) close(ofd[0]); else *out = ofd[0]; }
    return rc == 0 ? pid : -1;
}

/* ---------------- sink writer ---------------- */

typedef struct {
    int audio, has_input;
    uint32_t width, height, fps_num, fps_den, bitrate, rate, channels;
    int64_t next;            /* video: next frame index; audio: frames written */
    uint8_t *last;           /* video: the last frame, repeated over gaps */
    size_t frame_bytes;
    Pipe pipe;
} Stream;

typedef struct { Obj base; char *path; Stream streams[2]; int nstreams, writing, finalized; pid_t pid; pthread_mutex_t m; } SinkWriter;

static HRESULT finish(SinkWriter *w)
{
    if (w->finalized || !w->writing) return MF_E_INVALIDREQUEST;
    w->finalized = 1;
    for (int i = 0; i < w->nstreams; i++) pipe_close(&w->streams[i].pipe);
    int status = 0;
    if (waitpid(w->pid, &status, 0) < 0 || !WIFEXITED(status) || WEXITSTATUS(status) != 0) return E_FAIL;
    return S_OK;
}

static void writer_destroy(Obj *o)
{
    SinkWriter *w = (SinkWriter *)o;
    if (w->writing && !w->finalized) finish(w);
    for (int i = 0; i < w->nstreams; i++) free(w->streams[i].last);
    free(w->path);
}

static HRESULT AddStream(SinkWriter *w, Obj *type, uint32_t *index)
{
    if (!type || !index) return E_POINTER;
    if (w->writing || w->nstreams == 2) return MF_E_INVALIDREQUEST;
    GUID major;
    if (GetGUID(type, &MF_MT_MAJOR_TYPE, &major) < 0) return MF_E_INVALIDTYPE;
    Stream *s = &w->streams[w->nstreams];
    memset(s, 0, sizeof *s);
    s->audio = same(&major, &MFMediaType_Audio);
    s->bitrate = attr32(type, &MF_MT_AVG_BITRATE, 4000000);
    *index = (uint32_t)w->nstreams++;
    return S_OK;
}

static HRESULT SetInputMediaType(SinkWriter *w, uint32_t index, Obj *type, Obj *params)
{
    (void)params;
    if ((int)index >= w->nstreams || !type) return E_INVALIDARG;
    Stream *s = &w->streams[index];
    if (s->audio) {
        s->rate = attr32(type, &MF_MT_AUDIO_SAMPLES_PER_SECOND, 48000);
        s->channels = attr32(type, &MF_MT_AUDIO_NUM_CHANNELS, 2);
        s->frame_bytes = s->channels * 2;
    } else {
        uint64_t size = attr64(type, &MF_MT_FRAME_SIZE, 0), rate = attr64(type, &MF_MT_FRAME_RATE, (30ull << 32) | 1);
        s->width = (uint32_t)(size >> 32); s->height = (uint32_t)size;
        s->fps_num = (uint32_t)(rate >> 32); s->fps_den = (uint32_t)rate ? (uint32_t)rate : 1;
        if (!s->width || !s->height || !s->fps_num) return MF_E_INVALIDTYPE;
        s->frame_bytes = (size_t)s->width * s->height * 3 / 2;
    }
    s->has_input = 1;
    return S_OK;
}

static HRESULT BeginWriting(SinkWriter *w)
{
    if (w->writing || !w->nstreams) return MF_E_INVALIDREQUEST;
    char *argv[64], buf[16][64];
    int n = 0, b = 0;
    argv[n++] = ffmpeg_exe; argv[n++] = "-hide_banner"; argv[n++] = "-loglevel"; argv[n++] = "error"; argv[n++] = "-y";
    Stream *v = NULL, *a = NULL;
    for (int i = 0; i < w->nstreams; i++) {
        if (!w->streams[i].has_input) return MF_E_INVALIDREQUEST;
        if (w->streams[i].audio) a = &w->streams[i]; else v = &w->streams[i];
    }
    if (v) {
        argv[n++] = "-f"; argv[n++] = "rawvideo"; argv[n++] = "-pix_fmt"; argv[n++] = "nv12";
        snprintf(buf[b], 64, "%ux%u", v->width, v->height); argv[n++] = "-s"; argv[n++] = buf[b++];
        snprintf(buf[b], 64, "%u/%u", v->fps_num, v->fps_den); argv[n++] = "-r"; argv[n++] = buf[b++];
        argv[n++] = "-thread_queue_size"; argv[n++] = "1024"; argv[n++] = "-i"; argv[n++] = "pipe:0";
    }
    if (a) {
        argv[n++] = "-f"; argv[n++] = "s16le";
        snprintf(buf[b], 64, "%u", a->rate); argv[n++] = "-ar"; argv[n++] = buf[b++];
        snprintf(buf[b], 64, "%u", a->channels); argv[n++] = "-ac"; argv[n++] = buf[b++];
        argv[n++] = "-thread_queue_size"; argv[n++] = "1024"; argv[n++] = "-i"; argv[n++] = v ? "pipe:3" : "pipe:0";
    }
    if (v) {
        argv[n++] = "-c:v"; argv[n++] = "libx264"; argv[n++] = "-preset"; argv[n++] = "ultrafast";
        argv[n++] = "-pix_fmt"; argv[n++] = "yuv420p";
        /* MF's H.264 encoder runs at a constant bitrate by default; so does this one. */
        snprintf(buf[b], 64, "%u", v->bitrate);
        argv[n++] = "-b:v"; argv[n++] = buf[b]; argv[n++] = "-minrate"; argv[n++] = buf[b];
        argv[n++] = "-maxrate"; argv[n++] = buf[b]; argv[n++] = "-bufsize"; argv[n++] = buf[b++];
        argv[n++] = "-x264-params"; argv[n++] = "nal-hrd=cbr";
    }
    if (a) { argv[n++] = "-c:a"; argv[n++] = "aac"; argv[n++] = "-b:a"; argv[n++] = "192k"; }
    argv[n++] = "-f"; argv[n++] = "mp4"; argv[n++] = w->path; argv[n] = NULL;
    w->pid = spawn(argv, v ? &v->pipe : &a->pipe, v && a ? &a->pipe : NULL, NULL);
    if (w->pid < 0) return E_FAIL;
    w->writing = 1;
    return S_OK;
}

static HRESULT WriteSample(SinkWriter *w, uint32_t index, Sample *smp)
{
    if (!w->writing || w->finalized) return MF_E_INVALIDREQUEST;
    if ((int)index >= w->nstreams || !smp) return E_INVALIDARG;
    Stream *s = &w->streams[index];
    Buffer *buf;
    if (ConvertToContiguousBuffer(smp, &buf) < 0) return E_FAIL;
    pthread_mutex_lock(&w->m);
    if (!s->audio) {
        /* Frame index by time; a gap repeats the last frame (the first frame fills from zero). */
        int64_t idx = (smp->time * s->fps_num + 5000000LL * s->fps_den) / (10000000LL * s->fps_den);
        if (buf->cur >= s->frame_bytes && idx >= s->next) {
            for (; s->next < idx; s->next++) pipe_push(&s->pipe, s->last ? s->last : buf->data, s->frame_bytes);
            pipe_push(&s->pipe, buf->data, s->frame_bytes);
            s->next++;
            if (!s->last) s->last = malloc(s->frame_bytes);
            memcpy(s->last, buf->data, s->frame_bytes);
        }
    } else {
        /* Audio by time: silence fills a gap of over 50 ms, an overlap of over 50 ms is cut. */
        int64_t at = smp->time * s->rate / 10000000LL, frames = buf->cur / s->frame_bytes, skip = 0, tol = s->rate / 20;
        if (at > s->next + tol) { pipe_push(&s->pipe, NULL, (size_t)(at - s->next) * s->frame_bytes); s->next = at; }
        else if (at < s->next - tol) skip = s->next - at < frames ? s->next - at : frames;
        if (frames > skip) pipe_push(&s->pipe, buf->data + skip * s->frame_bytes, (size_t)(frames - skip) * s->frame_bytes);
        s->next += frames - skip;
    }
    pthread_mutex_unlock(&w->m);
    Release(&buf->base);
    return S_OK;
}

static HRESULT Finalize(SinkWriter *w) { return finish(w); }

static void *sinkwriter_vtbl[] = {
    UNKNOWN, (void *)AddStream, (void *)SetInputMediaType, (void *)BeginWriting, (void *)WriteSample,
    (void *)ok, (void *)notimpl, (void *)ok, (void *)ok, (void *)Finalize, (void *)notimpl, (void *)notimpl
};

static char *utf8(const uint16_t *s)
{
    size_t n = wlen(s), o = 0;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xd800 && c < 0xdc00 && i + 1 < n) c = 0x10000 + ((c - 0xd800) << 10) + (s[++i] - 0xdc00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xc0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3f)); }
        else if (c < 0x10000) { out[o++] = (char)(0xe0 | c >> 12); out[o++] = (char)(0x80 | ((c >> 6) & 0x3f)); out[o++] = (char)(0x80 | (c & 0x3f)); }
        else { out[o++] = (char)(0xf0 | c >> 18); out[o++] = (char)(0x80 | ((c >> 12) & 0x3f)); out[o++] = (char)(0x80 | ((c >> 6) & 0x3f)); out[o++] = (char)(0x80 | (c & 0x3f)); }
    }
    out[o] = 0;
    return out;
}

HRESULT MFCreateSinkWriterFromURL(const uint16_t *url, void *stream, Obj *attrs, SinkWriter **out)
{
    (void)stream; (void)attrs;
    if (!url || !out) return E_POINTER;
    char *path = utf8(url);
    /* Like MF, the file is created here, so a path that cannot be written fails at once. */
    int fd = open(path, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC, 0644);
    if (fd < 0) {
        HRESULT hr = errno == ENOENT || errno == ENOTDIR ? (HRESULT)0x80070003 : E_ACCESSDENIED;
        free(path);
        return hr;
    }
    close(fd);
    SinkWriter *w = (SinkWriter *)new_obj(sizeof(SinkWriter), sinkwriter_vtbl, &IID_IMFSinkWriter, NULL, NULL);
    w->base.destroy = writer_destroy;
    w->path = path;
    pthread_mutex_init(&w->m, NULL);
    *out = w;
    return S_OK;
}

/* ---------------- video capture device: a media file played by ffmpeg ---------------- */

static const uint16_t camera_link[] = u"\\\\?\\usb#vid_0000&pid_0000&mi_00#stub#{e5323777-f976-4f5b-9b55-b94699c46e44}\\global";
static const uint16_t camera_name[] = u"模拟采集卡 (Stub Camera)";

typedef struct { Obj base; char *file; uint32_t width, height, fps_num, fps_den; pid_t pid; int out, shutdown; int64_t frames; } Source;
typedef struct { Obj base; Source *source; } Reader;

static void source_destroy(Obj *o)
{
    Source *s = (Source *)o;
    if (s->pid > 0) { kill(s->pid, SIGTERM); close(s->out); waitpid(s->pid, NULL, 0); }
    free(s->file);
}
/* Ends the player; a ReadSample blocked on it returns at once. */
static HRESULT source_Shutdown(Source *s) { s->shutdown = 1; if (s->pid > 0) kill(s->pid, SIGTERM); return S_OK; }
static void *source_vtbl[] = {
    UNKNOWN, (void *)notimpl, (void *)notimpl, (void *)notimpl, (void *)notimpl, (void *)notimpl, (void *)notimpl,
    (void *)ok, (void *)ok, (void *)ok, (void *)source_Shutdown
};

/* Size and rate of the file's first video stream, from ffprobe. */
static int probe(Source *s)
{
    char *argv[] = { ffprobe_exe, "-v", "error", "-select_streams", "v:0", "-show_entries", "stream=width,height,r_frame_rate",
                     "-of", "csv=p=0", s->file, NULL };
    int out = -1;
    pid_t pid = spawn(argv, NULL, NULL, &out);
    if (pid < 0) return 0;
    char line[128] = { 0 };
    size_t n = 0;
    ssize_t r;
    while (n < sizeof line - 1 && (r = read(out, line + n, sizeof line - 1 - n)) > 0) n += (size_t)r;
    close(out);
    waitpid(pid, NULL, 0);
    return sscanf(line, "%u,%u,%u/%u", &s->width, &s->height, &s->fps_num, &s->fps_den) == 4 && s->width && s->height && s->fps_num && s->fps_den;
}

static const char *camera_file(void)
{
    const char *f = getenv("STUB_CAMERA_FILE");
    return f && *f && access(f, R_OK) == 0 ? f : NULL;
}

static HRESULT create_source(Source **out)
{
    const char *file = camera_file();
    if (!file) return (HRESULT)0x80070002;               /* the device is gone */
    Source *s = (Source *)new_obj(sizeof(Source), source_vtbl, &IID_IMFMediaSource, &IID_IMFMediaEventGenerator, NULL);
    s->base.destroy = source_destroy;
    s->file = strdup(file);
    if (!probe(s)) { Release(&s->base); return E_FAIL; }
    *out = s;
    return S_OK;
}

static HRESULT ActivateObject(Obj *a, const GUID *iid, void **out)
{
    (void)a;
    Source *s;
    HRESULT hr = create_source(&s);
    if (hr < 0) return hr;
    hr = QueryInterface(&s->base, iid, out);
    Release(&s->base);
    return hr;
}
static void *activate_vtbl[] = { UNKNOWN, ATTRIBUTES, (void *)ActivateObject, (void *)ok, (void *)ok };

HRESULT MFEnumDeviceSources(Obj *attrs, Obj ***out, uint32_t *count)
{
    (void)attrs;
    if (!out || !count) return E_POINTER;
    *out = NULL; *count = 0;
    if (!camera_file()) return S_OK;
    Obj *a = new_attr_obj(sizeof(AttrObj), activate_vtbl, &IID_IMFActivate, &IID_IMFAttributes);
    SetString(a, &MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME, camera_name);
    SetString(a, &MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK, camera_link);
    *out = malloc(sizeof(Obj *));                        /* freed with CoTaskMemFree */
    (*out)[0] = a;
    *count = 1;
    return S_OK;
}

HRESULT MFCreateDeviceSource(Obj *attrs, Source **out)
{
    if (!attrs || !out) return E_POINTER;
    Attr *link = find(attrs, &MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK);
    if (!link || link->type != T_STRING || link->len != wlen(camera_link) || memcmp(link->p, camera_link, link->len * 2))
        return (HRESULT)0x80070002;                      /* no device with that link */
    return create_source(out);
}

static HRESULT reader_CurrentType(Reader *r, uint32_t stream, Obj **out)
{
    (void)stream;
    Source *s = r->source;
    MFCreateMediaType(out);
    SetGUID(*out, &MF_MT_MAJOR_TYPE, &MFMediaType_Video);
    SetGUID(*out, &MF_MT_SUBTYPE, &MFVideoFormat_RGB32);
    SetUINT64(*out, &MF_MT_FRAME_SIZE, (uint64_t)s->width << 32 | s->height);
    SetUINT64(*out, &MF_MT_FRAME_RATE, (uint64_t)s->fps_num << 32 | s->fps_den);
    SetUINT32(*out, &MF_MT_DEFAULT_STRIDE, s->width * 4);
    return S_OK;
}
static HRESULT reader_NativeType(Reader *r, uint32_t stream, uint32_t index, Obj **out)
{
    return index ? MF_E_NOT_FOUND : reader_CurrentType(r, stream, out);
}
/* The video processor converts to RGB32, the one output type offered. */
static HRESULT reader_SetType(Reader *r, uint32_t stream, void *reserved, Obj *type)
{
    (void)r; (void)stream; (void)reserved;
    GUID sub;
    return GetGUID(type, &MF_MT_SUBTYPE, &sub) >= 0 && same(&sub, &MFVideoFormat_RGB32) ? S_OK : MF_E_INVALIDTYPE;
}

/* Blocks until the next frame of the file, decoded in real time and looped. */
static HRESULT ReadSample(Reader *r, uint32_t stream, uint32_t control, uint32_t *actual, uint32_t *flags, int64_t *ts, Sample **out)
{
    (void)stream; (void)control;
    Source *s = r->source;
    if (actual) *actual = 0;
    if (flags) *flags = 0;
    if (out) *out = NULL;
    if (s->shutdown) return MF_E_SHUTDOWN;
    if (!s->pid) {
        char *argv[] = { ffmpeg_exe, "-v", "error", "-re", "-stream_loop", "-1", "-i", s->file, "-an", "-f", "rawvideo",
                         "-pix_fmt", "bgra", "-", NULL };
        s->pid = spawn(argv, NULL, NULL, &s->out);
        if (s->pid < 0) { s->pid = 0; return E_FAIL; }
    }
    size_t size = (size_t)s->width * s->height * 4, got = 0;
    Buffer *b = new_buffer((uint32_t)size);
    while (got < size) {
        ssize_t n = read(s->out, b->data + got, size - got);
        if (n < 0 && errno == EINTR) continue;
        if (n <= 0) break;
        got += (size_t)n;
    }
    if (got < size) {                                     /* ffmpeg ended: the device is gone */
        Release(&b->base);
        if (flags) *flags = 2;                            /* MF_SOURCE_READERF_ENDOFSTREAM */
        return s->shutdown ? MF_E_SHUTDOWN : S_OK;
    }
    b->cur = (uint32_t)size;
    Sample *smp = new_sample();
    AddBuffer(smp, b);
    Release(&b->base);
    smp->time = s->frames++ * 10000000LL * s->fps_den / s->fps_num;
    smp->duration = 10000000LL * s->fps_den / s->fps_num;
    if (ts) *ts = smp->time;
    if (out) *out = smp; else Release(&smp->a.base);
    return S_OK;
}
static void reader_destroy(Obj *o) { Release(&((Reader *)o)->source->base); }
static void *reader_vtbl[] = {
    UNKNOWN, (void *)ok, (void *)ok, (void *)reader_NativeType, (void *)reader_CurrentType, (void *)reader_SetType,
    (void *)notimpl, (void *)ReadSample, (void *)ok, (void *)notimpl, (void *)notimpl
};

HRESULT MFCreateSourceReaderFromMediaSource(Source *source, Obj *attrs, Reader **out)
{
    (void)attrs;
    if (!source || !out) return E_POINTER;
    if (source->base.vtbl != source_vtbl) return E_INVALIDARG;
    Reader *r = (Reader *)new_obj(sizeof(Reader), reader_vtbl, &IID_IMFSourceReader, NULL, NULL);
    r->base.destroy = reader_destroy;
    AddRef(&source->base);
    r->source = source;
    *out = r;
    return S_OK;
}
