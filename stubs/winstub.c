/*
 * Stand-in for Windows' kernel32.dll and user32.dll under Mono: the calls the launcher imports
 * (LanroLio-Launcher.cs, MainForm.cs), answered as Windows answers when there is nothing to find.
 * No debugger is attached and there are no game windows to enumerate, rename or give an icon.
 * SendMessage(WM_NCLBUTTONDOWN, HTCAPTION) moves the window with the mouse until the button is
 * released, as Windows' caption drag does. start.sh builds this beside the launcher's exe and maps
 * both DLL names to it with a dllmap.
 */
#include <stdint.h>
#include <unistd.h>
#include <X11/Xlib.h>

typedef int (*EnumWindowsProc)(void *hwnd, void *lparam);

int CheckRemoteDebuggerPresent(void *process, int *present) { *present = 0; return 1; }
int EnumWindows(EnumWindowsProc cb, void *lparam) { return 1; }
unsigned GetWindowThreadProcessId(void *hwnd, unsigned *pid) { *pid = 0; return 0; }
int IsWindowVisible(void *hwnd) { return 0; }
int GetWindowText(void *hwnd, uint16_t *text, int max) { if (max > 0) text[0] = 0; return 0; }
int SetWindowText(void *hwnd, const uint16_t *text) { return 0; }
int ReleaseCapture(void) { return 1; }

static int ignore(Display *d, XErrorEvent *e) { return 0; }

/* The caption drag: follows the pointer with the window's top-level X window while button 1 is down. */
static void drag(Window w) {
    Display *d = XOpenDisplay(NULL);
    if (!d) return;
    XSetErrorHandler(ignore);
    Window root = DefaultRootWindow(d), parent, top = w, r, c, *kids;
    unsigned n, mask;
    int x, y, wx, wy, lastx, lasty;
    while (XQueryTree(d, top, &r, &parent, &kids, &n)) {
        if (kids) XFree(kids);
        if (parent == root || parent == 0) break;
        top = parent;
    }
    XWindowAttributes a;
    if (XGetWindowAttributes(d, top, &a) && XQueryPointer(d, root, &r, &c, &lastx, &lasty, &wx, &wy, &mask)) {
        int left = a.x, topy = a.y;
        while (XQueryPointer(d, root, &r, &c, &x, &y, &wx, &wy, &mask) && (mask & Button1Mask)) {
            if (x != lastx || y != lasty) {
                left += x - lastx; topy += y - lasty; lastx = x; lasty = y;
                XMoveWindow(d, top, left, topy);
                XFlush(d);
            }
            usleep(10000);
        }
    }
    XCloseDisplay(d);
}

intptr_t SendMessage(void *hwnd, unsigned msg, intptr_t wparam, intptr_t lparam) {
    if (msg == 0xA1 && wparam == 2) drag((Window)hwnd);   /* WM_NCLBUTTONDOWN, HTCAPTION */
    return 0;
}
