/* Stand-in for user32.dll (Windows): the clipboard, for Mono on Linux/X11. The Windows clipboard is the X CLIPBOARD
 * selection here, held on one connection of our own:
 *  - GetClipboardSequenceNumber counts its owner changes (XFixes SelectSelectionInput, a watcher thread); a call
 *    first syncs with the X server, so a copy that reached the server before the call is counted.
 *  - ClipboardPut/ClipboardHas/ClipboardTake/ClipboardFree are what stubs/clipboard/Clipboard.cs (the stand-in for
 *    System.Windows.Forms.Clipboard) calls: Put takes the selection with text (UTF8_STRING) or a picture (image/png)
 *    and serves it to other X clients (TARGETS too); Take and Has ask whoever owns it. No INCR transfers. */
#include <errno.h>
#include <limits.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/extensions/Xfixes.h>

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER, asking = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static Display *display;
static Window window;
static int fixes_event;
static uint32_t sequence = 1; /* 0 는 Windows 에서 "클립보드에 접근 못 함" */
static Atom clipboard, targets, kinds[2], incoming;
static unsigned char *held; /* 우리가 가진 내용(0 글 / 1 그림) */
static int held_length, held_kind = -1;
static int answered;
static Atom answer;

/* 다른 X 앱이 우리 것을 달라고 했다 */
static void serve(XSelectionRequestEvent *request)
{
    XSelectionEvent reply = { SelectionNotify, 0, True, display, request->requestor, request->selection,
                              request->target, None, request->time };
    Atom property = request->property ? request->property : request->target;
    if (held_kind >= 0 && request->target == targets)
    {
        Atom list[] = { targets, kinds[held_kind] };
        XChangeProperty(display, request->requestor, property, XA_ATOM, 32, PropModeReplace, (unsigned char *)list, 2);
        reply.property = property;
    }
    else if (held_kind >= 0 && request->target == kinds[held_kind])
    {
        XChangeProperty(display, request->requestor, property, request->target, 8, PropModeReplace, held, held_length);
        reply.property = property;
    }
    XSendEvent(display, request->requestor, False, 0, (XEvent *)&reply);
}

/* 큐에 쌓인 이벤트를 처리한다. gate 를 쥐고 부른다. */
static void drain(void)
{
    while (XPending(display))
    {
        XEvent event;
        XNextEvent(display, &event);
        if (event.type == fixes_event + XFixesSelectionNotify
            && ((XFixesSelectionNotifyEvent *)&event)->subtype == XFixesSetSelectionOwnerNotify)
            sequence++;
        else if (event.type == SelectionRequest)
            serve(&event.xselectionrequest);
        else if (event.type == SelectionClear)
        {
            free(held);
            held = NULL;
            held_kind = -1;
        }
        else if (event.type == SelectionNotify)
        {
            answered = 1;
            answer = event.xselection.property;
            pthread_cond_broadcast(&arrived);
        }
    }
}

static void *watch(void *unused)
{
    struct pollfd fd = { ConnectionNumber(display), POLLIN, 0 };
    for (;;)
    {
        if (poll(&fd, 1, -1) < 0) continue;
        pthread_mutex_lock(&gate);
        drain();
        pthread_mutex_unlock(&gate);
    }
    return unused;
}

static void start(void)
{
    int error;
    Display *opened = XOpenDisplay(NULL);
    if (!opened) return;
    if (!XFixesQueryExtension(opened, &fixes_event, &error)) { XCloseDisplay(opened); return; }
    clipboard = XInternAtom(opened, "CLIPBOARD", False);
    targets = XInternAtom(opened, "TARGETS", False);
    kinds[0] = XInternAtom(opened, "UTF8_STRING", False);
    kinds[1] = XInternAtom(opened, "image/png", False);
    incoming = XInternAtom(opened, "ZENMEBEX_CLIPBOARD", False);
    window = XCreateSimpleWindow(opened, DefaultRootWindow(opened), 0, 0, 1, 1, 0, 0, 0);
    XFixesSelectSelectionInput(opened, DefaultRootWindow(opened), clipboard, XFixesSetSelectionOwnerNotifyMask);
    XSync(opened, False);
    display = opened;
    pthread_t thread;
    pthread_create(&thread, NULL, watch, NULL);
    pthread_detach(thread);
}

uint32_t GetClipboardSequenceNumber(void)
{
    pthread_once(&once, start);
    if (!display) return 0;
    pthread_mutex_lock(&gate);
    XSync(display, False);
    drain();
    uint32_t now = sequence;
    pthread_mutex_unlock(&gate);
    return now;
}

/* 주인에게 target 으로 바꿔 달라고 하고 2초까지 기다린다. gate 를 쥐고 부른다. 받은 것은 XFree 로 놓는다. */
static unsigned char *convert(Atom target, unsigned long *count, int *format)
{
    answered = 0;
    XConvertSelection(display, clipboard, target, incoming, window, CurrentTime);
    XSync(display, False);
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += 2;
    for (drain(); !answered; drain())
        if (pthread_cond_timedwait(&arrived, &gate, &until) == ETIMEDOUT) break;
    if (!answered || answer == None) return NULL;
    Atom type;
    unsigned long after;
    unsigned char *value = NULL;
    XGetWindowProperty(display, window, incoming, 0, LONG_MAX / 4, True, AnyPropertyType, &type, format, count, &after, &value);
    drain();
    return value;
}

int ClipboardPut(int kind, const unsigned char *data, int length)
{
    pthread_once(&once, start);
    if (!display) return 0;
    pthread_mutex_lock(&asking);
    pthread_mutex_lock(&gate);
    XSetSelectionOwner(display, clipboard, window, CurrentTime);
    XSync(display, False);
    drain(); /* 앞서 빼앗겼다는 알림을 새 내용보다 먼저 치운다 */
    int owned = XGetSelectionOwner(display, clipboard) == window;
    if (owned)
    {
        free(held);
        held = malloc(length ? length : 1);
        memcpy(held, data, length);
        held_length = length;
        held_kind = kind;
    }
    pthread_mutex_unlock(&gate);
    pthread_mutex_unlock(&asking);
    return owned;
}

int ClipboardHas(int kind)
{
    pthread_once(&once, start);
    if (!display) return 0;
    int has = 0;
    pthread_mutex_lock(&asking);
    pthread_mutex_lock(&gate);
    if (XGetSelectionOwner(display, clipboard) == window) has = held_kind == kind;
    else
    {
        unsigned long count = 0;
        int format = 0;
        Atom *list = (Atom *)convert(targets, &count, &format);
        for (unsigned long i = 0; list && format == 32 && i < count; i++) has |= list[i] == kinds[kind];
        if (list) XFree(list);
    }
    pthread_mutex_unlock(&gate);
    pthread_mutex_unlock(&asking);
    return has;
}

/* kind 의 내용을 malloc 한 곳에 담아 준다(ClipboardFree 로 놓는다). 없으면 NULL. */
unsigned char *ClipboardTake(int kind, int *length)
{
    pthread_once(&once, start);
    if (!display) return NULL;
    unsigned char *data = NULL;
    pthread_mutex_lock(&asking);
    pthread_mutex_lock(&gate);
    if (XGetSelectionOwner(display, clipboard) == window)
    {
        if (held_kind == kind && (data = malloc(held_length ? held_length : 1))) memcpy(data, held, *length = held_length);
    }
    else
    {
        unsigned long count = 0;
        int format = 0;
        unsigned char *value = convert(kinds[kind], &count, &format);
        if (value && format == 8 && (data = malloc(count ? count : 1))) memcpy(data, value, *length = (int)count);
        if (value) XFree(value);
    }
    pthread_mutex_unlock(&gate);
    pthread_mutex_unlock(&asking);
    return data;
}

void ClipboardFree(void *data) { free(data); }
