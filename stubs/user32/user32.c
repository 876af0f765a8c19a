/* Stand-in for the Windows desktop's user32.dll calls that ProfileManager makes when a profile closes
   other applications: EnumWindows, IsWindowVisible, GetWindowThreadProcessId, GetForegroundWindow and
   PostMessage with WM_CLOSE. It answers them on the X server that $DISPLAY names: windows are the
   top-level windows (children of the root), their process is _NET_WM_PID, and WM_CLOSE becomes the
   WM_DELETE_WINDOW message that a window manager's close button sends. */
#include <stdint.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>

#define WM_CLOSE 16

typedef int (*EnumWindowsProc)(void *window, void *lParam);

static int ignore_error(Display *display, XErrorEvent *error)
{
    return 0;
}

static Display *open_display(void)
{
    XSetErrorHandler(ignore_error);
    return XOpenDisplay(NULL);
}

int EnumWindows(EnumWindowsProc callback, int lParam)
{
    Display *display = open_display();
    Window root, parent, *children = NULL;
    unsigned int count = 0, i;

    if (display == NULL)
        return 1;

    XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count);
    for (i = 0; (i < count) && callback((void *)(uintptr_t)children[i], (void *)(intptr_t)lParam); i++)
        ;

    if (children != NULL)
        XFree(children);
    XCloseDisplay(display);
    return 1;
}

int IsWindowVisible(void *window)
{
    Display *display = open_display();
    XWindowAttributes attributes;
    int visible;

    if (display == NULL)
        return 0;

    visible = XGetWindowAttributes(display, (Window)(uintptr_t)window, &attributes) && (attributes.map_state == IsViewable);
    XCloseDisplay(display);
    return visible;
}

int GetWindowThreadProcessId(void *window, int *processId)
{
    Display *display = open_display();
    Atom type;
    int format, found = 0;
    unsigned long count, after;
    unsigned char *data = NULL;

    if (display == NULL)
        return 0;

    if ((XGetWindowProperty(display, (Window)(uintptr_t)window, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False,
                            XA_CARDINAL, &type, &format, &count, &after, &data) == Success) && (data != NULL) && (count == 1))
    {
        *processId = (int)*(unsigned long *)data;
        found = 1;
    }

    if (data != NULL)
        XFree(data);
    XCloseDisplay(display);
    return found;
}

/* The top-level window that holds the input focus; with the focus following the pointer (PointerRoot), the
   one under the pointer. */
void *GetForegroundWindow(void)
{
    Display *display = open_display();
    Window focus, root, parent, *children;
    int revert, x, y;
    unsigned int mask, count;

    if (display == NULL)
        return NULL;

    XGetInputFocus(display, &focus, &revert);
    if (focus == PointerRoot)
        XQueryPointer(display, DefaultRootWindow(display), &root, &focus, &x, &y, &x, &y, &mask);

    while ((focus != None) && XQueryTree(display, focus, &root, &parent, &children, &count))
    {
        if (children != NULL)
            XFree(children);
        if (parent == root)
            break;
        focus = parent;
    }

    XCloseDisplay(display);
    return (void *)(uintptr_t)focus;
}

int PostMessage(void *window, int msg, void *wparam, void *lparam)
{
    Display *display;
    XEvent event = { 0 };
    Status sent;

    if ((msg != WM_CLOSE) || ((display = open_display()) == NULL))
        return 0;

    event.xclient.type = ClientMessage;
    event.xclient.window = (Window)(uintptr_t)window;
    event.xclient.message_type = XInternAtom(display, "WM_PROTOCOLS", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = XInternAtom(display, "WM_DELETE_WINDOW", False);
    event.xclient.data.l[1] = CurrentTime;
    sent = XSendEvent(display, (Window)(uintptr_t)window, False, NoEventMask, &event);
    XSync(display, False);
    XCloseDisplay(display);
    return sent != 0;
}
