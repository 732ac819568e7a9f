/* Stand-in for user32.dll (Windows): SetForegroundWindow, for Mono on Linux/X11.
 * Mono's Control.Handle on X11 is the X window of the form's client area; its top-level (the
 * child of the root: the form's own window, or the window manager's frame) is raised and the
 * client window gets the keyboard focus. Nonzero when the X server took both, as on Windows. */
#include <X11/Xlib.h>
#include <stdint.h>

static int refused;

static int note_error(Display *display, XErrorEvent *error)
{
    refused = 1;
    return 0;
}

int SetForegroundWindow(intptr_t window)
{
    Display *display = XOpenDisplay(NULL);
    if (!display) return 0;
    int (*before)(Display *, XErrorEvent *) = XSetErrorHandler(note_error);
    refused = 0;

    Window top = (Window)window, root, parent, *children;
    unsigned int count;
    while (XQueryTree(display, top, &root, &parent, &children, &count)) {
        if (children) XFree(children);
        if (parent == root || parent == None) break;
        top = parent;
    }
    XRaiseWindow(display, top);
    XSetInputFocus(display, (Window)window, RevertToParent, CurrentTime);
    XSync(display, False);

    XSetErrorHandler(before);
    XCloseDisplay(display);
    return !refused;
}
