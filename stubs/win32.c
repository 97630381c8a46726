/*
 * STAND-IN, not the product: the user32 / gdi32 / kernel32 / advapi32 / winmm entry points that
 * ScreenRec's Native, SelfCheck and RecordingEngine declare, written for Linux on top of the X
 * display, so the program runs under Mono and Xvfb. HWND = X window id; GetDC(0) is the root
 * window, GetDC/GetWindowDC(hwnd) a window; their pixels are read with XGetImage. Memory DCs hold
 * one selected 32-bit DIB section; StretchBlt copies and scales into it (nearest pixel),
 * PrintWindow copies the window itself. Window enumeration, titles, rectangles and the pointer
 * come from the X server. Token queries are answered from the process's real user: root is
 * elevated and High, anyone else Medium, never an AppContainer. Built by stubs/build.sh.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef void *HANDLE;

static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int x_error;

static XErrorHandler other;     /* the handler set by someone else (Mono's WinForms) for its own display */

static int on_error(Display *d, XErrorEvent *e)
{
    if (d != dpy && other) return other(d, e);
    x_error = 1;
    return 0;
}

/* Opens the display once and puts our error handler back in front, since the handler is one for the
 * whole process and WinForms sets its own; every X call below runs under the lock. */
static Display *X(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    if (dpy) {
        XErrorHandler h = XSetErrorHandler(on_error);
        if (h != on_error) other = h;
    }
    return dpy;
}

/* ---------------- bitmaps and DCs ---------------- */

#define DC_MAGIC 0x44434443
enum { DC_WINDOW, DC_MEMORY };

typedef struct { int w, h, topdown; uint8_t *bits; } DIB;
typedef struct { int magic, kind; Window win; DIB *sel; } DC;

static DIB stock_bitmap = { 1, 1, 1, NULL };

static DC *new_dc(int kind, Window w)
{
    DC *dc = calloc(1, sizeof(DC));
    dc->magic = DC_MAGIC; dc->kind = kind; dc->win = w; dc->sel = &stock_bitmap;
    return dc;
}

static DC *as_dc(void *h) { DC *dc = h; return dc && dc->magic == DC_MAGIC ? dc : NULL; }

typedef struct {
    int32_t biSize, biWidth, biHeight;
    int16_t biPlanes, biBitCount;
    int32_t biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

void *CreateCompatibleDC(void *hdc) { (void)hdc; return new_dc(DC_MEMORY, 0); }
BOOL DeleteDC(void *hdc) { DC *dc = as_dc(hdc); if (!dc) return 0; dc->magic = 0; free(dc); return 1; }

void *CreateDIBSection(void *hdc, BITMAPINFOHEADER *bmi, unsigned usage, void **bits, void *section, unsigned offset)
{
    (void)hdc; (void)usage; (void)section; (void)offset;
    if (!bmi || bmi->biBitCount != 32 || bmi->biWidth <= 0 || bmi->biHeight == 0) return NULL;
    DIB *b = calloc(1, sizeof(DIB));
    b->w = bmi->biWidth; b->h = abs(bmi->biHeight); b->topdown = bmi->biHeight < 0;
    b->bits = calloc((size_t)b->w * b->h, 4);
    if (bits) *bits = b->bits;
    return b;
}

void *SelectObject(void *hdc, void *obj)
{
    DC *dc = as_dc(hdc);
    if (!dc || !obj) return NULL;
    DIB *old = dc->sel;
    dc->sel = obj;
    return old;
}

BOOL DeleteObject(void *obj)
{
    DIB *b = obj;
    if (!b || b == &stock_bitmap) return 0;
    free(b->bits); free(b);
    return 1;
}

int SetStretchBltMode(void *hdc, int mode) { (void)hdc; (void)mode; return 1; }
BOOL SetBrushOrgEx(void *hdc, int x, int y, void *old) { (void)hdc; (void)x; (void)y; (void)old; return 1; }

/* Row y (top-down) of a DIB. */
static uint8_t *row(DIB *b, int y) { return b->bits + (size_t)(b->topdown ? y : b->h - 1 - y) * b->w * 4; }

/* Reads a w x h area at (x, y) of a window into a top-down BGRA buffer; what lies outside the
   window stays black. Returns 0 when the window cannot be read. */
static int read_window(Window win, int x, int y, int w, int h, uint8_t *out)
{
    XWindowAttributes a;
    memset(out, 0, (size_t)w * h * 4);
    x_error = 0;
    if (!XGetWindowAttributes(X(), win, &a) || x_error) return 0;
    int x0 = x < 0 ? 0 : x, y0 = y < 0 ? 0 : y;
    int x1 = x + w > a.width ? a.width : x + w, y1 = y + h > a.height ? a.height : y + h;
    if (x1 <= x0 || y1 <= y0) return 1;
    XImage *img = XGetImage(dpy, win, x0, y0, x1 - x0, y1 - y0, AllPlanes, ZPixmap);
    XSync(dpy, False);
    if (!img || x_error) { if (img) XDestroyImage(img); return 0; }
    for (int j = 0; j < y1 - y0; j++) {
        uint8_t *d = out + ((size_t)(j + y0 - y) * w + (x0 - x)) * 4;
        for (int i = 0; i < x1 - x0; i++, d += 4) {
            unsigned long p = XGetPixel(img, i, j);
            d[0] = p & 0xff; d[1] = (p >> 8) & 0xff; d[2] = (p >> 16) & 0xff; d[3] = 0xff;
        }
    }
    XDestroyImage(img);
    return 1;
}

BOOL StretchBlt(void *hdst, int xd, int yd, int wd, int hd, void *hsrc, int xs, int ys, int ws, int hs, unsigned rop)
{
    (void)rop;
    DC *dst = as_dc(hdst), *src = as_dc(hsrc);
    if (!dst || !src || dst->kind != DC_MEMORY || !dst->sel->bits || wd <= 0 || hd <= 0 || ws <= 0 || hs <= 0) return 0;
    uint8_t *buf;
    int bw;
    pthread_mutex_lock(&lock);
    if (src->kind == DC_MEMORY) {
        DIB *s = src->sel;
        if (!s->bits) { pthread_mutex_unlock(&lock); return 0; }
        buf = malloc((size_t)ws * hs * 4); bw = ws;
        for (int j = 0; j < hs; j++)
            for (int i = 0; i < ws; i++) {
                int sx = xs + i, sy = ys + j;
                uint8_t *d = buf + ((size_t)j * ws + i) * 4;
                if (sx < 0 || sy < 0 || sx >= s->w || sy >= s->h) memset(d, 0, 4);
                else memcpy(d, row(s, sy) + sx * 4, 4);
            }
    } else {
        buf = malloc((size_t)ws * hs * 4); bw = ws;
        if (!X() || !read_window(src->win, xs, ys, ws, hs, buf)) { free(buf); pthread_mutex_unlock(&lock); return 0; }
    }
    pthread_mutex_unlock(&lock);
    DIB *d = dst->sel;
    for (int j = 0; j < hd; j++) {
        int ty = yd + j;
        if (ty < 0 || ty >= d->h) continue;
        int sy = (int)(((long)j * 2 + 1) * hs / (2L * hd));
        uint8_t *out = row(d, ty);
        for (int i = 0; i < wd; i++) {
            int tx = xd + i;
            if (tx < 0 || tx >= d->w) continue;
            int sx = (int)(((long)i * 2 + 1) * ws / (2L * wd));
            memcpy(out + tx * 4, buf + ((size_t)sy * bw + sx) * 4, 4);
        }
    }
    free(buf);
    return 1;
}

/* Paints the whole window into the memory DC's bitmap at (0, 0). */
BOOL PrintWindow(void *hwnd, void *hdc, unsigned flags)
{
    (void)flags;
    DC *dc = as_dc(hdc);
    XWindowAttributes a;
    if (!dc || dc->kind != DC_MEMORY || !dc->sel->bits) return 0;
    pthread_mutex_lock(&lock);
    int ok = X() && XGetWindowAttributes(dpy, (Window)hwnd, &a);
    uint8_t *buf = NULL;
    if (ok) { buf = malloc((size_t)a.width * a.height * 4); ok = read_window((Window)hwnd, 0, 0, a.width, a.height, buf); }
    pthread_mutex_unlock(&lock);
    if (ok) {
        DIB *d = dc->sel;
        int w = a.width < d->w ? a.width : d->w, h = a.height < d->h ? a.height : d->h;
        for (int j = 0; j < h; j++) memcpy(row(d, j), buf + (size_t)j * a.width * 4, (size_t)w * 4);
    }
    free(buf);
    return ok;
}

/* ---------------- windows ---------------- */

void *GetDC(void *hwnd)
{
    pthread_mutex_lock(&lock);
    Display *d = X();
    void *dc = d ? new_dc(DC_WINDOW, hwnd ? (Window)hwnd : DefaultRootWindow(d)) : NULL;
    pthread_mutex_unlock(&lock);
    return dc;
}
void *GetWindowDC(void *hwnd) { return hwnd ? GetDC(hwnd) : NULL; }
int ReleaseDC(void *hwnd, void *hdc) { (void)hwnd; return DeleteDC(hdc); }

static int attrs(Window w, XWindowAttributes *a)
{
    x_error = 0;
    return X() && w && XGetWindowAttributes(dpy, w, a) && !x_error;
}

BOOL IsWindow(void *hwnd)
{
    XWindowAttributes a;
    pthread_mutex_lock(&lock);
    int ok = attrs((Window)hwnd, &a);
    pthread_mutex_unlock(&lock);
    return ok;
}

BOOL IsWindowVisible(void *hwnd)
{
    XWindowAttributes a;
    pthread_mutex_lock(&lock);
    int ok = attrs((Window)hwnd, &a) && a.map_state == IsViewable;
    pthread_mutex_unlock(&lock);
    return ok;
}

/* Iconic = the window manager's WM_STATE says IconicState (3). */
BOOL IsIconic(void *hwnd)
{
    int iconic = 0;
    pthread_mutex_lock(&lock);
    if (X()) {
        Atom wm_state = XInternAtom(dpy, "WM_STATE", False), type;
        int format; unsigned long n, after; unsigned char *p = NULL;
        x_error = 0;
        if (XGetWindowProperty(dpy, (Window)hwnd, wm_state, 0, 2, False, wm_state, &type, &format, &n, &after, &p) == Success
            && !x_error && p && n > 0)
            iconic = ((long *)p)[0] == 3;
        if (p) XFree(p);
    }
    pthread_mutex_unlock(&lock);
    return iconic;
}

typedef struct { int32_t left, top, right, bottom; } RECT;

BOOL GetWindowRect(void *hwnd, RECT *r)
{
    XWindowAttributes a;
    Window child;
    int x, y, ok;
    pthread_mutex_lock(&lock);
    ok = attrs((Window)hwnd, &a) && XTranslateCoordinates(dpy, (Window)hwnd, a.root, 0, 0, &x, &y, &child) && !x_error;
    if (ok) { r->left = x; r->top = y; r->right = x + a.width; r->bottom = y + a.height; }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* The title in UTF-16: _NET_WM_NAME, else WM_NAME in whatever encoding it has (STRING,
   COMPOUND_TEXT, UTF8_STRING). Returns the number of UTF-16 units. */
static int title(Window w, uint16_t *out, int max)
{
    XTextProperty tp;
    char **list = NULL;
    int count = 0, len = 0;
    x_error = 0;
    if ((!XGetTextProperty(dpy, w, &tp, XInternAtom(dpy, "_NET_WM_NAME", False)) || !tp.nitems) &&
        (!XGetWMName(dpy, w, &tp) || !tp.nitems)) return 0;
    if (!x_error && Xutf8TextPropertyToTextList(dpy, &tp, &list, &count) >= 0 && count > 0) {
        const unsigned char *s = (const unsigned char *)list[0];
        while (*s) {
            unsigned c = *s, extra = c >= 0xf0 ? 3 : c >= 0xe0 ? 2 : c >= 0xc0 ? 1 : 0;
            c &= extra ? (0x3f >> extra) : 0x7f;
            for (s++; extra && *s; extra--, s++) c = (c << 6) | (*s & 0x3f);
            if (c >= 0x10000) {
                if (out && len + 1 < max) { out[len] = 0xd800 + ((c - 0x10000) >> 10); out[len + 1] = 0xdc00 + (c & 0x3ff); }
                len += 2;
            } else {
                if (out && len < max) out[len] = c;
                len++;
            }
        }
    }
    if (list) XFreeStringList(list);
    XFree(tp.value);
    return len;
}

int GetWindowTextLength(void *hwnd)
{
    pthread_mutex_lock(&lock);
    int n = X() ? title((Window)hwnd, NULL, 0) : 0;
    pthread_mutex_unlock(&lock);
    return n;
}

int GetWindowText(void *hwnd, uint16_t *buf, int max)
{
    if (max <= 0) return 0;
    pthread_mutex_lock(&lock);
    int n = X() ? title((Window)hwnd, buf, max - 1) : 0;
    pthread_mutex_unlock(&lock);
    if (n > max - 1) n = max - 1;
    buf[n] = 0;
    return n;
}

/* Top-level windows, topmost first (XQueryTree lists them bottom to top). */
BOOL EnumWindows(BOOL (*proc)(void *, intptr_t), intptr_t lparam)
{
    Window root, parent, *kids = NULL;
    unsigned n = 0;
    pthread_mutex_lock(&lock);
    int ok = X() && XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &kids, &n);
    pthread_mutex_unlock(&lock);
    if (!ok) return 0;
    for (unsigned i = n; i-- > 0;)
        if (!proc((void *)kids[i], lparam)) break;
    if (kids) XFree(kids);
    return 1;
}

/* ---------------- pointer ---------------- */

static int pointer(int *x, int *y, unsigned *mask)
{
    Window root, child;
    int wx, wy;
    pthread_mutex_lock(&lock);
    int ok = X() && XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, x, y, &wx, &wy, mask);
    pthread_mutex_unlock(&lock);
    return ok;
}

typedef struct { int32_t cbSize, flags; void *hCursor; int32_t x, y; } CURSORINFO;

BOOL GetCursorInfo(CURSORINFO *ci)
{
    int x, y; unsigned mask;
    if (!pointer(&x, &y, &mask)) return 0;
    ci->flags = 1;                 /* CURSOR_SHOWING */
    ci->hCursor = (void *)1;       /* the one arrow DrawIconEx draws */
    ci->x = x; ci->y = y;
    return 1;
}

short GetAsyncKeyState(int vk)
{
    int x, y; unsigned mask = 0;
    if (!pointer(&x, &y, &mask)) return 0;
    unsigned bit = vk == 1 ? Button1Mask : vk == 2 ? Button3Mask : vk == 4 ? Button2Mask : 0;
    return (mask & bit) ? (short)0x8000 : 0;
}

typedef struct { BOOL fIcon; uint32_t xHotspot, yHotspot; void *hbmMask, *hbmColor; } ICONINFO;

BOOL GetIconInfo(void *icon, ICONINFO *info)
{
    if (!icon) return 0;
    memset(info, 0, sizeof *info);
    return 1;                      /* hotspot at the arrow's tip, no bitmaps to free */
}

/* A plain 12 x 19 arrow: black outline, white inside, tip at (x, y). */
BOOL DrawIconEx(void *hdc, int x, int y, void *icon, int cx, int cy, unsigned step, void *brush, unsigned flags)
{
    (void)cx; (void)cy; (void)step; (void)brush; (void)flags;
    DC *dc = as_dc(hdc);
    if (!dc || !icon || dc->kind != DC_MEMORY || !dc->sel->bits) return 0;
    DIB *d = dc->sel;
    for (int j = 0; j < 19; j++) {
        int width = j < 12 ? j + 1 : (j < 16 ? 4 : 3);
        for (int i = 0; i < width; i++) {
            int tx = x + i + (j >= 12 ? (j - 12) / 2 + 2 : 0), ty = y + j;
            if (tx < 0 || ty < 0 || tx >= d->w || ty >= d->h) continue;
            int edge = i == 0 || i == width - 1 || j == 11 || j == 18;
            uint8_t v = edge ? 0 : 255, *p = row(d, ty) + tx * 4;
            p[0] = p[1] = p[2] = v; p[3] = 255;
        }
    }
    return 1;
}

/* ---------------- kernel32 / winmm ---------------- */

HANDLE GetCurrentProcess(void) { return (HANDLE)(intptr_t)-1; }
BOOL CloseHandle(HANDLE h) { (void)h; return 1; }
unsigned SetThreadExecutionState(unsigned flags) { static unsigned last = 0x80000000u; unsigned old = last; last = flags; return old; }
unsigned timeBeginPeriod(unsigned p) { (void)p; return 0; }
unsigned timeEndPeriod(unsigned p) { (void)p; return 0; }

/* ---------------- advapi32 ---------------- */

BOOL OpenProcessToken(HANDLE process, unsigned access, HANDLE *token)
{
    (void)process; (void)access;
    *token = (HANDLE)(intptr_t)0x70;
    return 1;
}

/* 25 = TokenIntegrityLevel (TOKEN_MANDATORY_LABEL followed by its label SID), 20 = TokenElevation,
   29 = TokenIsAppContainer. */
BOOL GetTokenInformation(HANDLE token, int cls, void *buf, int len, int *ret)
{
    (void)token;
    int root = geteuid() == 0;
    if (cls == 25) {
        int need = (int)(2 * sizeof(void *)) + 12;
        *ret = need;
        if (len < need) return 0;
        uint8_t *sid = (uint8_t *)buf + 2 * sizeof(void *);
        ((void **)buf)[0] = sid;
        ((uint32_t *)buf)[2] = 0x20;                       /* SE_GROUP_INTEGRITY */
        sid[0] = 1; sid[1] = 1;                            /* revision, one sub-authority */
        memset(sid + 2, 0, 6); sid[7] = 16;                /* SECURITY_MANDATORY_LABEL_AUTHORITY */
        uint32_t rid = root ? 0x3000 : 0x2000;
        memcpy(sid + 8, &rid, 4);
        return 1;
    }
    if (cls == 20 || cls == 29) {
        *ret = 4;
        if (len < 4) return 0;
        *(uint32_t *)buf = cls == 20 ? root : 0;
        return 1;
    }
    return 0;
}
