/*
 * STAND-IN support, not the product: the bit of COM that the Media Foundation and Core Audio
 * stand-ins share. An object is a vtable pointer followed by a reference count, the interface
 * ids it answers to and an optional destructor; QueryInterface, AddRef and Release work on that
 * header, so any vtable can start with them.
 */
#ifndef STUB_COM_H
#define STUB_COM_H
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_ACCESSDENIED ((HRESULT)0x80070005)

#define G(a, b, c, d0, d1, d2, d3, d4, d5, d6, d7) { a, b, c, { d0, d1, d2, d3, d4, d5, d6, d7 } }
static const GUID IID_IUnknown = G(0x00000000, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46);

static inline int same(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

typedef struct Obj Obj;
struct Obj {
    void **vtbl;
    volatile long refs;
    const GUID *iids[4];
    void (*destroy)(Obj *);
};

static HRESULT QueryInterface(Obj *o, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    int found = same(iid, &IID_IUnknown);
    for (int i = 0; i < 4 && o->iids[i] && !found; i++) found = same(iid, o->iids[i]);
    if (!found) return E_NOINTERFACE;
    __sync_add_and_fetch(&o->refs, 1);
    *out = o;
    return S_OK;
}
static uint32_t AddRef(Obj *o) { return (uint32_t)__sync_add_and_fetch(&o->refs, 1); }
static uint32_t Release(Obj *o)
{
    long n = __sync_sub_and_fetch(&o->refs, 1);
    if (n == 0) { if (o->destroy) o->destroy(o); free(o); }
    return (uint32_t)n;
}
static HRESULT notimpl(void) { return E_NOTIMPL; }
static HRESULT ok(void) { return S_OK; }
#define UNKNOWN (void *)QueryInterface, (void *)AddRef, (void *)Release

static Obj *new_obj(size_t size, void **vtbl, const GUID *a, const GUID *b, const GUID *c)
{
    Obj *o = calloc(1, size);
    o->vtbl = vtbl; o->refs = 1;
    o->iids[0] = a; o->iids[1] = b; o->iids[2] = c;
    return o;
}

/* A new copy of a UTF-16 string, freed by the caller with CoTaskMemFree (free). */
static inline uint16_t *wdup(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    uint16_t *d = malloc((n + 1) * 2);
    memcpy(d, s, (n + 1) * 2);
    return d;
}
#endif
