/* Stand-in for Outlook: an X window of class rctrl_renwnd32 titled "Inbox - Outlook", or the first argument, that
   exits when the window gets WM_DELETE_WINDOW. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>

int main(int argc, char **argv)
{
    Display *display = XOpenDisplay(NULL);
    if (!display)
        return 1;
    Window window = XCreateSimpleWindow(display, DefaultRootWindow(display), 0, 0, 640, 480, 0, 0, 0xffffff);
    XClassHint hint = { "outlook", "rctrl_renwnd32" };
    Atom delete_window = XInternAtom(display, "WM_DELETE_WINDOW", False);
    XSetClassHint(display, window, &hint);
    XStoreName(display, window, argc > 1 ? argv[1] : "Inbox - Outlook");
    XSetWMProtocols(display, window, &delete_window, 1);
    XMapWindow(display, window);
    XSync(display, False);
    for (XEvent event;;) {
        XNextEvent(display, &event);
        if (event.type == ClientMessage && (Atom)event.xclient.data.l[0] == delete_window)
            return 0;
    }
}
