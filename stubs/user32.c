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

static int screen_rect(Display *d, intptr_t monitor, RECT *rect)
{
    int screen = (int)monitor - 1;
    if (screen < 0 || screen >= ScreenCount(d)) return 0;
    rect->left = 0; rect->top = 0; rect->right = DisplayWidth(d, screen); rect->bottom = DisplayHeight(d, screen);
    return 1;
}

int EnumDisplayMonitors(intptr_t hdc, intptr_t clip, MonitorEnumProc proc, intptr_t data)
{
    Display *d = XOpenDisplay(NULL);
    if (!d) return 0;
    RECT r;
    for (int i = 1; screen_rect(d, i, &r) && proc(i, hdc, &r, data); i++) {}
    XCloseDisplay(d);
    return 1;
}

int GetMonitorInfo(intptr_t monitor, MONITORINFOEX *info)
{
    Display *d = XOpenDisplay(NULL);
    if (!d) return 0;
    RECT r;
    int ok = screen_rect(d, monitor, &r);
    XCloseDisplay(d);
    if (!ok) return 0;
    info->rcMonitor = r;
    info->rcWork = r;
    info->dwFlags = monitor == 1 ? 1 : 0;
    snprintf(info->szDevice, sizeof info->szDevice, "\\\\.\\DISPLAY%d", (int)monitor);
    return 1;
}

intptr_t MonitorFromPoint(POINT pt, unsigned flags)
{
    Display *d = XOpenDisplay(NULL);
    intptr_t found = 0;
    RECT r;
    for (int i = 1; d && !found && screen_rect(d, i, &r); i++)
        if (pt.x >= r.left && pt.x < r.right && pt.y >= r.top && pt.y < r.bottom) found = i;
    if (d) XCloseDisplay(d);
    return found ? found : flags == 0 ? 0 : 1;
}
