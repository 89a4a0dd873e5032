/* Stands in for the Windows desktop (user32, dwmapi, kernel32, shell32) off Windows: the build
   compiles it into libuser32.so, libdwmapi.so, libkernel32.so and libshell32.so beside the
   assembly, where Mono finds them for "user32.dll" and the rest. It answers the Win32 calls of
   NativeMethods and the app's own DllImports.

   Its windows are read, at each call, from the text file named by LORLALOR_DESKTOP: one window a
   line, pid<TAB>title<TAB>address, the first line in front. pid may be "self" (this process);
   the address is what the browser's address bar shows (empty for other apps). A window's handle
   comes from its pid and title, so a window keeps it while the lines are reordered. Every window
   is visible, not minimized, not cloaked, unowned and 1280x800. Topmost (SetWindowPos) and hotkeys
   (RegisterHotKey) are kept for this process, for any handle. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { intptr_t hwnd; long pid; char title[512]; char address[2048]; } Win;
typedef struct { int left, top, right, bottom; } Rect;
typedef int (*EnumProc)(intptr_t hwnd, intptr_t param);

/* Reads the desktop file into wins (at most max); returns how many. */
static int read_desktop(Win *wins, int max)
{
    const char *path = getenv("LORLALOR_DESKTOP");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[4096];
    int n = 0;
    if (!f) return 0;
    while (n < max && fgets(line, sizeof line, f)) {
        Win *w = &wins[n];
        char *title = strchr(line, '\t'), *address;
        uint32_t h = 2166136261u;   /* FNV-1a of the line up to the address */
        if (!title) continue;
        *title++ = 0;
        address = strchr(title, '\t');
        if (address) *address++ = 0; else address = "";
        address[strcspn(address, "\r\n")] = 0;
        title[strcspn(title, "\r\n")] = 0;
        w->pid = strcmp(line, "self") == 0 ? (long)getpid() : atol(line);
        snprintf(w->title, sizeof w->title, "%s", title);
        snprintf(w->address, sizeof w->address, "%s", address);
        for (const char *c = line; *c; c++) h = (h ^ (unsigned char)*c) * 16777619u;
        for (const char *c = title; *c; c++) h = (h ^ (unsigned char)*c) * 16777619u;
        /* Kept below the X window ids Mono's own windows use. */
        w->hwnd = 0x100000 | (h & 0xFFFFF);
        n++;
    }
    fclose(f);
    return n;
}

static int find(intptr_t hwnd, Win *out)
{
    Win *wins = malloc(64 * sizeof(Win));
    int n = read_desktop(wins, 64), found = 0;
    for (int i = 0; i < n && !found; i++)
        if (wins[i].hwnd == hwnd) { *out = wins[i]; found = 1; }
    free(wins);
    return found;
}

/* UTF-8 title to UTF-16; returns the length in UTF-16 units (all of it when buf is NULL). */
static int utf16(const char *s, uint16_t *buf, int max)
{
    int n = 0;
    while (*s) {
        unsigned c = (unsigned char)*s++, extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        while (extra-- && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (buf && n + 2 < max) { buf[n] = 0xD800 | (c - 0x10000) >> 10; buf[n + 1] = 0xDC00 | (c & 0x3FF); }
            else if (buf) break;
            n += 2;
        } else {
            if (buf && n + 1 < max) buf[n] = c; else if (buf) break;
            n++;
        }
    }
    if (buf && max > 0) buf[n] = 0;
    return n;
}

/* user32: windows */

int EnumWindows(EnumProc proc, intptr_t param)
{
    /* The callback reads windows too, so the handles are taken first. */
    Win *wins = malloc(64 * sizeof(Win));
    intptr_t hwnds[64];
    int n = read_desktop(wins, 64);
    for (int i = 0; i < n; i++) hwnds[i] = wins[i].hwnd;
    free(wins);
    for (int i = 0; i < n; i++)
        if (!proc(hwnds[i], param)) break;
    return 1;
}

intptr_t GetForegroundWindow(void)
{
    Win front;
    return read_desktop(&front, 1) ? front.hwnd : 0;
}

int IsWindow(intptr_t hwnd) { Win w; return find(hwnd, &w); }
int IsWindowVisible(intptr_t hwnd) { return IsWindow(hwnd); }
int IsIconic(intptr_t hwnd) { (void)hwnd; return 0; }
intptr_t GetWindow(intptr_t hwnd, unsigned cmd) { (void)hwnd; (void)cmd; return 0; }

int GetWindowRect(intptr_t hwnd, Rect *r)
{
    if (!IsWindow(hwnd)) return 0;
    r->left = r->top = 0; r->right = 1280; r->bottom = 800;
    return 1;
}

unsigned GetWindowThreadProcessId(intptr_t hwnd, unsigned *pid)
{
    Win w;
    int found = find(hwnd, &w);
    if (pid) *pid = found ? (unsigned)w.pid : 0;
    return found ? (unsigned)w.pid : 0;
}

int GetWindowTextLengthW(intptr_t hwnd) { Win w; return find(hwnd, &w) ? utf16(w.title, NULL, 0) : 0; }

int GetWindowTextW(intptr_t hwnd, uint16_t *buf, int max)
{
    Win w;
    if (max > 0) buf[0] = 0;
    return find(hwnd, &w) && max > 0 ? utf16(w.title, buf, max) : 0;
}

/* Not Win32: the address-bar text of a window, for the UI Automation stand-in; -1 for no window. */
int DesktopAddressW(intptr_t hwnd, uint16_t *buf, int max)
{
    Win w;
    return find(hwnd, &w) ? utf16(w.address, buf, max) : -1;
}

/* user32: topmost and hotkeys, kept for this process */

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static intptr_t topmost[64];
static struct { intptr_t hwnd; int id; unsigned mods, vk; } hotkeys[64];
static int topmost_count, hotkey_count;

int SetWindowPos(intptr_t hwnd, intptr_t after, int x, int y, int cx, int cy, unsigned flags)
{
    int i;
    (void)x; (void)y; (void)cx; (void)cy;
    if (flags & 0x4 || (after != -1 && after != -2)) return 1;   /* SWP_NOZORDER, or no topmost change */
    pthread_mutex_lock(&lock);
    for (i = 0; i < topmost_count && topmost[i] != hwnd; i++) {}
    if (after == -1 && i == topmost_count) {
        if (topmost_count == 64) memmove(topmost, topmost + 1, --topmost_count * sizeof *topmost);   /* forget the oldest */
        topmost[topmost_count++] = hwnd;
    }
    if (after == -2 && i < topmost_count) topmost[i] = topmost[--topmost_count];
    pthread_mutex_unlock(&lock);
    return 1;
}

int GetWindowLongA(intptr_t hwnd, int index)
{
    int style = 0;
    if (index != -20) return 0;   /* GWL_EXSTYLE */
    pthread_mutex_lock(&lock);
    for (int i = 0; i < topmost_count; i++) if (topmost[i] == hwnd) style = 0x8;   /* WS_EX_TOPMOST */
    pthread_mutex_unlock(&lock);
    return style;
}

int RegisterHotKey(intptr_t hwnd, int id, unsigned mods, unsigned vk)
{
    int taken = 0;
    mods &= ~0x4000u;   /* MOD_NOREPEAT is not part of the chord */
    pthread_mutex_lock(&lock);
    for (int i = 0; i < hotkey_count; i++) if (hotkeys[i].mods == mods && hotkeys[i].vk == vk) taken = 1;
    if (!taken && hotkey_count < 64) {
        hotkeys[hotkey_count].hwnd = hwnd; hotkeys[hotkey_count].id = id;
        hotkeys[hotkey_count].mods = mods; hotkeys[hotkey_count++].vk = vk;
    }
    pthread_mutex_unlock(&lock);
    return !taken;
}

int UnregisterHotKey(intptr_t hwnd, int id)
{
    int found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < hotkey_count; i++)
        if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) { hotkeys[i--] = hotkeys[--hotkey_count]; found = 1; }
    pthread_mutex_unlock(&lock);
    return found;
}

/* user32: input and messages. No key is down here, and the messages (cue banner, caption drag)
   have no Win32 window to go to. */

short GetAsyncKeyState(int vk) { (void)vk; return 0; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessageA(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam) { (void)hwnd; (void)msg; (void)wparam; (void)lparam; return 0; }
intptr_t SendMessageW(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam) { return SendMessageA(hwnd, msg, wparam, lparam); }

/* dwmapi: no window is cloaked. */

int DwmGetWindowAttribute(intptr_t hwnd, int attribute, void *value, int size)
{
    if (!IsWindow(hwnd) || attribute != 14 || size < 4) return (int)0x80070057;   /* E_INVALIDARG */
    *(int *)value = 0;
    return 0;
}

/* kernel32: the launching terminal is this process's console already. */

int AttachConsole(int pid) { (void)pid; return isatty(1) || isatty(2); }
int AllocConsole(void) { return 1; }

/* shell32: the process's AppUserModelID only names the taskbar entry and balloons, which the X
   desktop has no use for. */

int SetCurrentProcessExplicitAppUserModelID(const uint16_t *id) { (void)id; return 0; }
