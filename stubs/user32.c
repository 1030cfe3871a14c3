/* Stand-in for user32.dll (libuser32.so, which Mono loads for DllImport("user32.dll")): the four calls
   OutlookHelper makes, handed to the X server named by DISPLAY. A window handle is an X window id. */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

static int ignore_error(Display *display, XErrorEvent *error) { return 0; }

static Display *display(void)
{
    static Display *opened;
    if (!opened && (opened = XOpenDisplay(NULL)))
        XSetErrorHandler(ignore_error);
    return opened;
}

int GetWindowText(intptr_t window, char *text, int size)
{
    char *name = NULL;
    int length = 0;
    text[0] = '\0';
    if (window && display() && XFetchName(display(), window, &name) && name) {
        strncat(text, name, size - 1);
        length = strlen(text);
    }
    XFree(name);
    return length;
}

/* The children of parent, or of the root window for a zero parent, that come after the child `after`, whose
   WM_CLASS is class and, when one is given, whose WM_NAME is title. */
intptr_t FindWindowEx(intptr_t parent, intptr_t after, const char *class, const char *title)
{
    Window root, up, *children = NULL, found = 0;
    unsigned int count, i = 0;
    if (!display() || !XQueryTree(display(), parent ? parent : DefaultRootWindow(display()), &root, &up, &children, &count))
        return 0;
    if (after)
        while (i < count && children[i++] != after) {}
    for (; i < count && !found; i++) {
        XClassHint hint = { NULL, NULL };
        char name[1024];
        if (XGetClassHint(display(), children[i], &hint) && (!class || strcmp(hint.res_class, class) == 0)
            && (!title || (GetWindowText(children[i], name, sizeof name) && strcmp(name, title) == 0)))
            found = children[i];
        XFree(hint.res_name);
        XFree(hint.res_class);
    }
    XFree(children);
    return found;
}

intptr_t FindWindow(const char *class, const char *title) { return FindWindowEx(0, 0, class, title); }

/* WM_CLOSE (0x10) becomes WM_DELETE_WINDOW, as a window manager's close button sends it. */
int SendMessage(intptr_t window, unsigned int message, intptr_t wparam, intptr_t lparam)
{
    XEvent event = { .xclient = { .type = ClientMessage, .window = window, .format = 32 } };
    if (message != 0x10 || !display())
        return 0;
    event.xclient.message_type = XInternAtom(display(), "WM_PROTOCOLS", False);
    event.xclient.data.l[0] = XInternAtom(display(), "WM_DELETE_WINDOW", False);
    XSendEvent(display(), window, False, NoEventMask, &event);
    XSync(display(), False);
    return 0;
}
