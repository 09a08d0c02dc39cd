/* Stand-in for the Windows desktop's user32.dll under Mono on Linux (built as libuser32.so).
 * Only the functions that the project calls. Input injection is not rebuilt: each call writes one
 * line to standard error, so a run shows what the client was asked to inject. */
#include <stdint.h>
#include <stdio.h>
#include <X11/Xlib.h>

/* The form that holds X input focus: under openbox the focus sits on the form's outer window,
 * and Form.Handle is its child. */
void *GetForegroundWindow(void)
{
    static Display *display;
    Window focus, root, parent, *children = NULL, result;
    unsigned int count = 0;
    int revert;
    if (!display && !(display = XOpenDisplay(NULL))) return 0;
    XGetInputFocus(display, &focus, &revert);
    if (focus == None || focus == PointerRoot) return 0;
    result = focus;
    if (XQueryTree(display, focus, &root, &parent, &children, &count) && count > 0) result = children[0];
    if (children) XFree(children);
    return (void *)(uintptr_t)result;
}

/* No global keyboard hook on this desktop: the viewer then forwards keys from its own events. */
void *SetWindowsHookEx(int type, void *callback, void *module, uint32_t thread) { return 0; }
int UnhookWindowsHookEx(void *hook) { return 1; }
intptr_t CallNextHookEx(void *hook, int code, intptr_t message, intptr_t data) { return 0; }

void keybd_event(uint8_t key, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    fprintf(stderr, "user32: keybd_event key=0x%02X %s\n", key, (flags & 2) ? "up" : "down");
}

void mouse_event(uint32_t flags, int32_t dx, int32_t dy, int32_t data, uintptr_t extra)
{
    fprintf(stderr, "user32: mouse_event flags=0x%04X data=%d\n", flags, data);
}
