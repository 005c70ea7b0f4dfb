/*
 * Stand-in for the user32, gdi32, dwmapi and shcore calls BlueBat makes (Windows supplies them).
 * No shell windows exist yet, so window lookups find nothing and window calls fail as they would
 * for a missing window; message registration, DPI and memory DCs/DIB sections work for real.
 */
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

typedef uint16_t wchar16;
typedef int BOOL;

static wchar16 *names[256];
static int name_count;

static int wlen(const wchar16 *s) { int n = 0; while (s[n]) n++; return n; }

/* Each distinct name gets its own id from 0xC000 up, as Windows numbers registered messages. */
unsigned RegisterWindowMessageW(const wchar16 *name)
{
    for (int i = 0; i < name_count; i++)
        if (wlen(names[i]) == wlen(name) && !memcmp(names[i], name, wlen(name) * 2)) return 0xC000 + i;
    if (name_count == 256) return 0;
    names[name_count] = malloc((wlen(name) + 1) * 2);
    memcpy(names[name_count], name, (wlen(name) + 1) * 2);
    return 0xC000 + name_count++;
}

BOOL EnumWindows(void *callback, intptr_t param) { (void)callback; (void)param; return 1; }
int GetClassNameW(intptr_t hwnd, wchar16 *name, int max) { (void)hwnd; if (max > 0) name[0] = 0; return 0; }
intptr_t FindWindowW(const wchar16 *cls, const wchar16 *title) { (void)cls; (void)title; return 0; }
intptr_t FindWindowExW(intptr_t parent, intptr_t after, const wchar16 *cls, const wchar16 *title)
{ (void)parent; (void)after; (void)cls; (void)title; return 0; }
BOOL IsWindow(intptr_t hwnd) { (void)hwnd; return 0; }
BOOL DestroyWindow(intptr_t hwnd) { (void)hwnd; return 0; }
BOOL IsWindowVisible(intptr_t hwnd) { (void)hwnd; return 0; }
intptr_t GetParent(intptr_t hwnd) { (void)hwnd; return 0; }
BOOL GetWindowRect(intptr_t hwnd, int *rect) { (void)hwnd; memset(rect, 0, 16); return 0; }
BOOL GetClientRect(intptr_t hwnd, int *rect) { (void)hwnd; memset(rect, 0, 16); return 0; }
int MapWindowPoints(intptr_t from, intptr_t to, int *points, int count) { (void)from; (void)to; (void)points; (void)count; return 0; }
unsigned GetDpiForWindow(intptr_t hwnd) { (void)hwnd; return 96; }
BOOL SetWindowPos(intptr_t h, intptr_t a, int x, int y, int cx, int cy, unsigned f) { (void)h; (void)a; (void)x; (void)y; (void)cx; (void)cy; (void)f; return 0; }
BOOL MoveWindow(intptr_t h, int x, int y, int w, int ht, BOOL r) { (void)h; (void)x; (void)y; (void)w; (void)ht; (void)r; return 0; }
BOOL UpdateLayeredWindow(intptr_t h, intptr_t dc, void *pt, void *size, intptr_t src, void *spt, unsigned key, void *blend, unsigned flags)
{ (void)h; (void)dc; (void)pt; (void)size; (void)src; (void)spt; (void)key; (void)blend; (void)flags; return 0; }
BOOL TrackMouseEvent(void *tme) { (void)tme; return 0; }
unsigned GetWindowThreadProcessId(intptr_t hwnd, unsigned *pid) { (void)hwnd; if (pid) *pid = 0; return 0; }
intptr_t SetWinEventHook(unsigned min, unsigned max, intptr_t mod, void *proc, unsigned pid, unsigned tid, unsigned flags)
{ (void)min; (void)max; (void)mod; (void)proc; (void)pid; (void)tid; (void)flags; return 0; }
BOOL UnhookWinEvent(intptr_t hook) { (void)hook; return 1; }
BOOL RegisterShellHookWindow(intptr_t hwnd) { (void)hwnd; return 1; }
BOOL DeregisterShellHookWindow(intptr_t hwnd) { (void)hwnd; return 1; }

/* One screen at 96 DPI. */
intptr_t MonitorFromPoint(int64_t pt, unsigned flags) { (void)pt; (void)flags; return 1; }
int GetDpiForMonitor(intptr_t mon, int type, unsigned *x, unsigned *y) { (void)mon; (void)type; *x = *y = 96; return 0; }
int DwmSetWindowAttribute(intptr_t h, int attr, void *value, int size) { (void)h; (void)attr; (void)value; (void)size; return 0; }

/* Memory DCs hold the one object selected into them; a DIB section is a block of 32-bit pixels. */
typedef struct { intptr_t selected; } dc_t;
intptr_t CreateCompatibleDC(intptr_t dc) { (void)dc; return (intptr_t)calloc(1, sizeof(dc_t)); }
intptr_t SelectObject(intptr_t dc, intptr_t obj) { dc_t *d = (dc_t *)dc; intptr_t old = d->selected; d->selected = obj; return old; }
BOOL DeleteDC(intptr_t dc) { free((void *)dc); return 1; }
intptr_t CreateDIBSection(intptr_t dc, const int32_t *info, unsigned usage, void **bits, intptr_t section, unsigned offset)
{
    (void)dc; (void)usage; (void)section; (void)offset;
    int32_t w = info[1], h = info[2] < 0 ? -info[2] : info[2];
    *bits = calloc((size_t)w * h, 4);
    return (intptr_t)*bits;
}
BOOL DeleteObject(intptr_t obj) { free((void *)obj); return 1; }
