/*
 * Stand-in for the user32.dll monitor calls (EnumDisplayMonitors, GetMonitorInfo,
 * MonitorFromPoint). Each screen of the X server in DISPLAY is one monitor; its handle is the
 * screen number plus one and screen 0 is the primary. Built as user32.dll.so next to the app.
 */
#include <X11/Xlib.h>
#include <string.h>
#include <stdio.h>
#include <stdint.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef struct { int cbSize; RECT rcMonitor; RECT rcWork; unsigned dwFlags; char szDevice[32]; } MONITORINFOEX;
typedef int (*MonitorEnumProc)(intptr_t monitor, intptr_t hdc, RECT *rect, intptr_t data);

static int screen_rect(intptr_t monitor, RECT *rect)
{
    Display *d = XOpenDisplay(NULL);
    if (!d) return 0;
    int screen = (int)monitor - 1, ok = screen >= 0 && screen < ScreenCount(d);
    if (ok) { rect->left = 0; rect->top = 0; rect->right = DisplayWidth(d, screen); rect->bottom = DisplayHeight(d, screen); }
    XCloseDisplay(d);
    return ok;
}

int EnumDisplayMonitors(intptr_t hdc, intptr_t clip, MonitorEnumProc proc, intptr_t data)
{
    Display *d = XOpenDisplay(NULL);
    if (!d) return 0;
    int count = ScreenCount(d);
    XCloseDisplay(d);
    for (int i = 1; i <= count; i++)
    {
        RECT r;
        if (screen_rect(i, &r) && !proc(i, hdc, &r, data)) break;
    }
    return 1;
}

int GetMonitorInfo(intptr_t monitor, MONITORINFOEX *info)
{
    RECT r;
    if (!screen_rect(monitor, &r)) return 0;
    info->rcMonitor = r;
    info->rcWork = r;
    info->dwFlags = monitor == 1 ? 1 : 0;
    snprintf(info->szDevice, sizeof info->szDevice, "\\\\.\\DISPLAY%d", (int)monitor);
    return 1;
}

intptr_t MonitorFromPoint(POINT pt, unsigned flags)
{
    RECT r;
    for (int i = 1; screen_rect(i, &r); i++)
        if (pt.x >= r.left && pt.x < r.right && pt.y >= r.top && pt.y < r.bottom) return i;
    return flags == 0 ? 0 : 1;
}
