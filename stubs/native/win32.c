/*
 * Stand-in for the user32, gdi32, dwmapi and shcore calls BlueBat makes (Windows supplies them).
 * Window calls are answered by the stand-in desktop (stubs/Desktop), which hands over its window
 * calls with DesktopAttach; without it no windows exist, so lookups find nothing and window calls
 * fail as they would for a missing window. Message registration, DPI, memory DCs and DIB sections
 * and WinEvent hooks work here for real.
 */
#include <stdlib.h>
#include <string.h>
#include <stdint.h>
#include <time.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef uint16_t wchar16;
typedef int BOOL;
typedef struct { int left, top, right, bottom; } RECT;

static wchar16 *names[256];
static int name_count;

static int wlen(const wchar16 *s) { int n = 0; while (s[n]) n++; return n; }
static BOOL wsame(const wchar16 *a, const wchar16 *b) { return wlen(a) == wlen(b) && !memcmp(a, b, wlen(a) * 2); }

/* Each distinct name gets its own id from 0xC000 up, as Windows numbers registered messages. */
unsigned RegisterWindowMessageW(const wchar16 *name)
{
    for (int i = 0; i < name_count; i++)
        if (wsame(names[i], name)) return 0xC000 + i;
    if (name_count == 256) return 0;
    names[name_count] = malloc((wlen(name) + 1) * 2);
    memcpy(names[name_count], name, (wlen(name) + 1) * 2);
    return 0xC000 + name_count++;
}

/* The window calls the stand-in desktop answers; rect is in screen coordinates, the client area
   when client is set, and fails for a window that does not exist. */
typedef struct {
    intptr_t (*next)(intptr_t parent, intptr_t after);  /* child after `after` (0: first); parent 0: top level */
    int (*class_name)(intptr_t hwnd, wchar16 *name, int max);
    intptr_t (*parent)(intptr_t hwnd);
    BOOL (*rect)(intptr_t hwnd, BOOL client, RECT *rect);
    BOOL (*visible)(intptr_t hwnd);
    BOOL (*set_pos)(intptr_t hwnd, int x, int y, int cx, int cy, unsigned flags);
    BOOL (*layered)(intptr_t hwnd, int cx, int cy, const uint32_t *bits, int stride);
    BOOL (*destroy)(intptr_t hwnd);
} desktop_t;
static desktop_t desk;
static unsigned desk_thread;

/* The desktop's windows belong to the thread that attaches it. */
void DesktopAttach(const desktop_t *calls) { desk = *calls; desk_thread = (unsigned)syscall(SYS_gettid); }

BOOL IsWindow(intptr_t hwnd) { RECT r; return desk.rect && hwnd && desk.rect(hwnd, 0, &r); }
BOOL IsWindowVisible(intptr_t hwnd) { return IsWindow(hwnd) && desk.visible(hwnd); }
intptr_t GetParent(intptr_t hwnd) { return IsWindow(hwnd) ? desk.parent(hwnd) : 0; }
BOOL DestroyWindow(intptr_t hwnd) { return IsWindow(hwnd) && desk.destroy(hwnd); }
BOOL GetWindowRect(intptr_t hwnd, RECT *rect) { memset(rect, 0, 16); return IsWindow(hwnd) && desk.rect(hwnd, 0, rect); }

int GetClassNameW(intptr_t hwnd, wchar16 *name, int max)
{
    if (max > 0) name[0] = 0;
    return IsWindow(hwnd) ? desk.class_name(hwnd, name, max) : 0;
}

BOOL GetClientRect(intptr_t hwnd, RECT *rect)
{
    memset(rect, 0, 16);
    if (!IsWindow(hwnd) || !desk.rect(hwnd, 1, rect)) return 0;
    *rect = (RECT){ 0, 0, rect->right - rect->left, rect->bottom - rect->top };
    return 1;
}

/* Shifts the points from one window's client coordinates to another's; 0 stands for the screen. */
int MapWindowPoints(intptr_t from, intptr_t to, int *points, int count)
{
    RECT a = { 0 }, b = { 0 };
    if ((from && !(IsWindow(from) && desk.rect(from, 1, &a))) || (to && !(IsWindow(to) && desk.rect(to, 1, &b)))) return 0;
    int dx = a.left - b.left, dy = a.top - b.top;
    for (int i = 0; i < count; i++) { points[2 * i] += dx; points[2 * i + 1] += dy; }
    return (dy << 16) | (dx & 0xFFFF);
}

/* Title matching is left out: every caller passes no title. */
intptr_t FindWindowExW(intptr_t parent, intptr_t after, const wchar16 *cls, const wchar16 *title)
{
    (void)title;
    if (!desk.next || (parent && !IsWindow(parent))) return 0;
    for (intptr_t h = desk.next(parent, after); h; h = desk.next(parent, h))
    {
        wchar16 name[256];
        if (!cls || (GetClassNameW(h, name, 256) && wsame(name, cls))) return h;
    }
    return 0;
}
intptr_t FindWindowW(const wchar16 *cls, const wchar16 *title) { return FindWindowExW(0, 0, cls, title); }

BOOL EnumWindows(BOOL (*callback)(intptr_t, intptr_t), intptr_t param)
{
    for (intptr_t h = desk.next ? desk.next(0, 0) : 0; h; h = desk.next(0, h))
        if (!callback(h, param)) break;
    return 1;
}

/* SWP_NOSIZE, SWP_NOMOVE, SWP_NOZORDER, SWP_SHOWWINDOW and SWP_HIDEWINDOW are honoured;
   any change of order brings the window to the top. */
BOOL SetWindowPos(intptr_t hwnd, intptr_t after, int x, int y, int cx, int cy, unsigned flags)
{
    (void)after;
    return IsWindow(hwnd) && desk.set_pos(hwnd, x, y, cx, cy, flags);
}
BOOL MoveWindow(intptr_t hwnd, int x, int y, int width, int height, BOOL repaint)
{
    (void)repaint;
    return SetWindowPos(hwnd, 0, x, y, width, height, 0x4 /* SWP_NOZORDER */ | 0x10 /* SWP_NOACTIVATE */);
}

unsigned GetWindowThreadProcessId(intptr_t hwnd, unsigned *pid)
{
    if (pid) *pid = IsWindow(hwnd) ? (unsigned)getpid() : 0;
    return IsWindow(hwnd) ? desk_thread : 0;
}

/* Mono's X driver already posts WM_MOUSELEAVE when the pointer leaves a window. */
typedef struct { unsigned size, flags; intptr_t hwnd; unsigned hover_time; } TRACKMOUSEEVENT;
BOOL TrackMouseEvent(const TRACKMOUSEEVENT *tme) { return IsWindow(tme->hwnd); }

/* WinEvent hooks are called at once by NotifyWinEvent, on the thread that raises the event. The
   stand-in shell lives in BlueBat's own process, so the skip-own-process flag is not applied. */
typedef void (*winevent_t)(intptr_t hook, unsigned event, intptr_t hwnd, int object, int child, unsigned thread, unsigned time);
static struct { unsigned min, max, pid, tid; winevent_t proc; } hooks[16];

intptr_t SetWinEventHook(unsigned min, unsigned max, intptr_t mod, winevent_t proc, unsigned pid, unsigned tid, unsigned flags)
{
    (void)mod; (void)flags;
    for (int i = 0; i < 16; i++)
        if (!hooks[i].proc)
        {
            hooks[i].min = min; hooks[i].max = max; hooks[i].pid = pid; hooks[i].tid = tid; hooks[i].proc = proc;
            return i + 1;
        }
    return 0;
}
BOOL UnhookWinEvent(intptr_t hook)
{
    if (hook < 1 || hook > 16 || !hooks[hook - 1].proc) return 0;
    hooks[hook - 1].proc = 0;
    return 1;
}
void NotifyWinEvent(unsigned event, intptr_t hwnd, int object, int child)
{
    unsigned tid = (unsigned)syscall(SYS_gettid);
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    for (int i = 0; i < 16; i++)
        if (hooks[i].proc && event >= hooks[i].min && event <= hooks[i].max &&
            (!hooks[i].pid || hooks[i].pid == (unsigned)getpid()) && (!hooks[i].tid || hooks[i].tid == tid))
            hooks[i].proc(i + 1, event, hwnd, object, child, tid, (unsigned)(now.tv_sec * 1000 + now.tv_nsec / 1000000));
}

BOOL RegisterShellHookWindow(intptr_t hwnd) { (void)hwnd; return 1; }
BOOL DeregisterShellHookWindow(intptr_t hwnd) { (void)hwnd; return 1; }

/* One screen at 96 DPI. */
unsigned GetDpiForWindow(intptr_t hwnd) { (void)hwnd; return 96; }
intptr_t MonitorFromPoint(int64_t pt, unsigned flags) { (void)pt; (void)flags; return 1; }
int GetDpiForMonitor(intptr_t mon, int type, unsigned *x, unsigned *y) { (void)mon; (void)type; *x = *y = 96; return 0; }
int DwmSetWindowAttribute(intptr_t h, int attr, void *value, int size) { (void)h; (void)attr; (void)value; (void)size; return 0; }

/* Memory DCs hold the one object selected into them; a DIB section is a block of 32-bit pixels
   behind its width and height. */
typedef struct { intptr_t selected; } dc_t;
typedef struct { int32_t width, height; uint32_t bits[]; } dib_t;
intptr_t CreateCompatibleDC(intptr_t dc) { (void)dc; return (intptr_t)calloc(1, sizeof(dc_t)); }
intptr_t SelectObject(intptr_t dc, intptr_t obj) { dc_t *d = (dc_t *)dc; intptr_t old = d->selected; d->selected = obj; return old; }
BOOL DeleteDC(intptr_t dc) { free((void *)dc); return 1; }
intptr_t CreateDIBSection(intptr_t dc, const int32_t *info, unsigned usage, void **bits, intptr_t section, unsigned offset)
{
    (void)dc; (void)usage; (void)section; (void)offset;
    int32_t w = info[1], h = info[2] < 0 ? -info[2] : info[2];
    dib_t *dib = calloc(1, sizeof(dib_t) + (size_t)w * h * 4);
    dib->width = w;
    dib->height = h;
    *bits = dib->bits;
    return (intptr_t)dib;
}
BOOL DeleteObject(intptr_t obj) { free((void *)obj); return 1; }

/* Sizes the window to the bitmap selected into the source DC (top-down, premultiplied alpha) and
   shows it there; a destination point moves it too. The blend and colour key are taken as
   ULW_ALPHA with full constant alpha, the only use BlueBat makes. */
BOOL UpdateLayeredWindow(intptr_t hwnd, intptr_t dst, const int *point, const int *size, intptr_t src,
                         const int *src_point, unsigned key, void *blend, unsigned flags)
{
    (void)dst; (void)key; (void)blend; (void)flags;
    dib_t *dib = src ? (dib_t *)((dc_t *)src)->selected : 0;
    if (!IsWindow(hwnd) || !dib) return 0;
    if (point && !SetWindowPos(hwnd, 0, point[0], point[1], 0, 0, 0x1 | 0x4 | 0x10 /* NOSIZE | NOZORDER | NOACTIVATE */)) return 0;
    return desk.layered(hwnd, size[0], size[1], dib->bits + src_point[1] * dib->width + src_point[0], dib->width);
}
