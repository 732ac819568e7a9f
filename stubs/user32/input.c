/* Stand-in for user32.dll (Windows): low-level mouse and keyboard hooks, the thread's message loop and the cursor,
 * for Mono on Linux/X11. Functions: SetWindowsHookExW, CallNextHookEx, UnhookWindowsHookEx, GetMessageW,
 * PostMessageW, DispatchMessageW, CreateWindowExW, DestroyWindow, SetCursorPos, ShowCursor.
 * Windows calls a WH_MOUSE_LL / WH_KEYBOARD_LL hook on the thread that installed it, inside that thread's GetMessage,
 * and a nonzero answer swallows the input. Here a watcher thread reads the X pointer (XQueryPointer) and hands each
 * change to GetMessageW on the installing thread, waiting for the answer as Windows does (at most a second).
 * A swallowed move is undone by warping the pointer back; while moves are swallowed the pointer and keyboard are
 * grabbed, so the desktop's programs get neither, and the grab's button, wheel and key events go to the hooks.
 * X gives no key stream without a grab: keys reach the hooks only while moves are swallowed.
 * ShowCursor hides the cursor with XFixes. SetCursorPos is not seen by the hooks (as on Windows).
 * The touchpad's raw input (WM_INPUT, posted here) is touchpad.c. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/Xfixes.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { POINT pt; uint32_t mouseData, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;
typedef struct { void *hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; uint32_t time; POINT pt; } MSG;
typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);

enum { WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, WM_QUIT = 0x12, WM_KEYDOWN = 0x100, WM_KEYUP = 0x101,
       WM_MOUSEMOVE = 0x200, WM_MOUSEWHEEL = 0x20A, WM_MOUSEHWHEEL = 0x20E, LLKHF_UP = 0x80 };

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;

static struct { int id; HOOKPROC proc; pthread_t thread; int live; } hooks[16];
static int hook_count;

/* 훅을 기다리는 입력 하나: asked 번째를 내놓고, taken 번째를 부르는 중이고, answered 번째의 답이 answer. */
static unsigned asked, taken, answered;
static int ask_id;
static uintptr_t ask_w;
typedef union { MSLLHOOKSTRUCT mouse; KBDLLHOOKSTRUCT key; } HOOKDATA;
static HOOKDATA ask_data;
static intptr_t answer;

static MSG posted[32];
static int posted_count;

static Display *watcher, *caller; /* watcher: 지켜보는 스레드만, caller: gate 를 쥐고 */
static POINT last;                 /* 훅이 본 마지막 자리 */
static int placed;                 /* 훅 안에서 SetCursorPos 를 불렀다 */
static int grabbed, shown;
static uintptr_t windows;

static uint32_t now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint32_t)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

static int newest(int id, int below)
{
    for (int i = below - 1; i >= 0; i--)
        if (hooks[i].live && hooks[i].id == id) return i;
    return -1;
}

/* 입력 하나를 설치한 스레드의 훅에 넘기고 답을 기다린다. 0 = 흘려보낸다. */
static intptr_t deliver(int id, uintptr_t w, const void *data, size_t size)
{
    pthread_mutex_lock(&gate);
    if (newest(id, hook_count) < 0) { pthread_mutex_unlock(&gate); return 0; }
    unsigned mine = ++asked;
    ask_id = id;
    ask_w = w;
    memcpy(&ask_data, data, size);
    pthread_cond_broadcast(&changed);
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += 1; /* LowLevelHooksTimeout */
    while (answered != mine && pthread_cond_timedwait(&changed, &gate, &until) != ETIMEDOUT) {}
    intptr_t result = answered == mine ? answer : 0;
    pthread_mutex_unlock(&gate);
    return result;
}

static void warp(Display *display, POINT to)
{
    XWarpPointer(display, None, DefaultRootWindow(display), 0, 0, 0, 0, to.x, to.y);
    XFlush(display);
}

/* 움직임을 삼키면(포인터가 아이패드에) 포인터·키보드를 잡아 데스크톱 프로그램이 못 받게 하고, 흘려보내면 놓는다. */
static void hold(int swallow)
{
    Window root = DefaultRootWindow(watcher);
    if (swallow && !grabbed)
        grabbed = XGrabPointer(watcher, root, False, ButtonPressMask | ButtonReleaseMask, GrabModeAsync,
                               GrabModeAsync, None, None, CurrentTime) == GrabSuccess
                  && XGrabKeyboard(watcher, root, False, GrabModeAsync, GrabModeAsync, CurrentTime) == GrabSuccess;
    else if (!swallow && grabbed)
    {
        XUngrabPointer(watcher, CurrentTime);
        XUngrabKeyboard(watcher, CurrentTime);
        grabbed = 0;
    }
    XFlush(watcher);
}

static void mouse(uint32_t message, POINT at, uint32_t data)
{
    MSLLHOOKSTRUCT m = { at, data, 0, now_ms(), 0 };
    pthread_mutex_lock(&gate);
    placed = 0;
    pthread_mutex_unlock(&gate);
    intptr_t swallow = deliver(WH_MOUSE_LL, message, &m, sizeof m);
    pthread_mutex_lock(&gate);
    if (message == WM_MOUSEMOVE)
    {
        if (swallow) warp(watcher, last);
        else if (!placed) last = at;
    }
    pthread_mutex_unlock(&gate);
    if (message == WM_MOUSEMOVE) hold(swallow != 0);
}

static uint32_t vk_of(KeySym s)
{
    static const struct { KeySym sym; uint32_t vk; } table[] = {
        { XK_BackSpace, 0x08 }, { XK_Tab, 0x09 }, { XK_ISO_Left_Tab, 0x09 }, { XK_Return, 0x0D }, { XK_KP_Enter, 0x0D },
        { XK_Pause, 0x13 }, { XK_Caps_Lock, 0x14 }, { XK_Hangul, 0x15 }, { XK_Hangul_Hanja, 0x19 }, { XK_Escape, 0x1B },
        { XK_space, 0x20 }, { XK_Prior, 0x21 }, { XK_Next, 0x22 }, { XK_End, 0x23 }, { XK_Home, 0x24 },
        { XK_Left, 0x25 }, { XK_Up, 0x26 }, { XK_Right, 0x27 }, { XK_Down, 0x28 }, { XK_Print, 0x2C },
        { XK_Insert, 0x2D }, { XK_Delete, 0x2E }, { XK_Super_L, 0x5B }, { XK_Super_R, 0x5C }, { XK_Menu, 0x5D },
        { XK_KP_Multiply, 0x6A }, { XK_KP_Add, 0x6B }, { XK_KP_Subtract, 0x6D }, { XK_KP_Decimal, 0x6E },
        { XK_KP_Divide, 0x6F }, { XK_Num_Lock, 0x90 }, { XK_Scroll_Lock, 0x91 }, { XK_Shift_L, 0xA0 },
        { XK_Shift_R, 0xA1 }, { XK_Control_L, 0xA2 }, { XK_Control_R, 0xA3 }, { XK_Alt_L, 0xA4 }, { XK_Alt_R, 0xA5 },
        { XK_ISO_Level3_Shift, 0xA5 }, { XK_semicolon, 0xBA }, { XK_equal, 0xBB }, { XK_comma, 0xBC },
        { XK_minus, 0xBD }, { XK_period, 0xBE }, { XK_slash, 0xBF }, { XK_grave, 0xC0 }, { XK_bracketleft, 0xDB },
        { XK_backslash, 0xDC }, { XK_bracketright, 0xDD }, { XK_apostrophe, 0xDE }, { XK_less, 0xE2 },
    };
    if (s >= XK_a && s <= XK_z) return 'A' + (uint32_t)(s - XK_a);
    if (s >= XK_0 && s <= XK_9) return (uint32_t)s;
    if (s >= XK_F1 && s <= XK_F24) return 0x70 + (uint32_t)(s - XK_F1);
    if (s >= XK_KP_0 && s <= XK_KP_9) return 0x60 + (uint32_t)(s - XK_KP_0);
    for (size_t i = 0; i < sizeof table / sizeof table[0]; i++)
        if (table[i].sym == s) return table[i].vk;
    return 0;
}

/* 잡혀 있는 동안 오는 단추·휠·키. */
static void grabbed_event(XEvent *e)
{
    static const uint32_t down[] = { 0, 0x201, 0x207, 0x204 }, up[] = { 0, 0x202, 0x208, 0x205 };
    if (e->type == ButtonPress || e->type == ButtonRelease)
    {
        unsigned b = e->xbutton.button;
        POINT at = { e->xbutton.x_root, e->xbutton.y_root };
        if (b <= 3) mouse(e->type == ButtonPress ? down[b] : up[b], at, 0);
        else if (b <= 7 && e->type == ButtonPress) /* 4 위, 5 아래, 6 왼쪽, 7 오른쪽: 한 칸 = 120 */
            mouse(b <= 5 ? WM_MOUSEWHEEL : WM_MOUSEHWHEEL, at, (uint32_t)((b == 4 || b == 7) ? 120 : -120) << 16);
    }
    else if (e->type == KeyPress || e->type == KeyRelease)
    {
        KBDLLHOOKSTRUCT k = { vk_of(XLookupKeysym(&e->xkey, 0)), e->xkey.keycode - 8,
                              e->type == KeyRelease ? LLKHF_UP : 0, (uint32_t)e->xkey.time, 0 };
        if (k.vkCode) deliver(WH_KEYBOARD_LL, e->type == KeyRelease ? WM_KEYUP : WM_KEYDOWN, &k, sizeof k);
    }
}

static void *watch(void *unused)
{
    static const uint32_t down[] = { 0x201, 0x207, 0x204 }, up[] = { 0x202, 0x208, 0x205 };
    Window root = DefaultRootWindow(watcher), r, c;
    int x, y, wx, wy;
    unsigned mask, buttons = 0;
    struct pollfd fd = { ConnectionNumber(watcher), POLLIN, 0 };
    for (;;)
    {
        while (XPending(watcher))
        {
            XEvent e;
            XNextEvent(watcher, &e);
            if (grabbed) grabbed_event(&e);
        }
        pthread_mutex_lock(&gate);
        XQueryPointer(watcher, root, &r, &c, &x, &y, &wx, &wy, &mask);
        POINT at = { x, y }, was = last;
        pthread_mutex_unlock(&gate);
        if (at.x != was.x || at.y != was.y) mouse(WM_MOUSEMOVE, at, 0);
        /* 잡혀 있지 않을 때의 단추는 눌린 상태를 읽어 바뀐 것만 넘긴다 */
        for (int b = 0; b < 3; b++)
        {
            unsigned bit = Button1Mask << b;
            if (!grabbed && (mask & bit) != (buttons & bit)) mouse(mask & bit ? down[b] : up[b], at, 0);
        }
        buttons = mask;
        poll(&fd, 1, 5);
    }
    return unused;
}

/* Mono 는 끝날 때 P/Invoke 라이브러리를 dlclose 한다. 이 .so 는 내려가지 않게 붙든다(RTLD_NODELETE): 여기와
 * clipboard.c 의 지켜보는 스레드는 떼어 둔 채 끝까지 돌아서, 코드가 내려가면 SIGSEGV 로 죽는다. Windows 의 user32 도 안 내려간다. */
__attribute__((constructor)) static void pin(void)
{
    Dl_info self;
    if (dladdr((void *)pin, &self) && self.dli_fname) dlopen(self.dli_fname, RTLD_NOW | RTLD_NOLOAD | RTLD_NODELETE);
}

static void start(void)
{
    watcher = XOpenDisplay(NULL);
    caller = XOpenDisplay(NULL);
    if (!watcher || !caller) return;
    Window r, c;
    int wx, wy;
    unsigned mask;
    XQueryPointer(watcher, DefaultRootWindow(watcher), &r, &c, &last.x, &last.y, &wx, &wy, &mask);
    pthread_t thread;
    pthread_create(&thread, NULL, watch, NULL);
    pthread_detach(thread);
}

void *SetWindowsHookExW(int id, HOOKPROC proc, void *module, uint32_t thread)
{
    if ((id != WH_MOUSE_LL && id != WH_KEYBOARD_LL) || thread != 0) return NULL;
    pthread_once(&once, start);
    if (!watcher || !caller) return NULL;
    pthread_mutex_lock(&gate);
    int slot = hook_count < 16 ? hook_count++ : -1;
    if (slot >= 0)
    {
        hooks[slot].id = id;
        hooks[slot].proc = proc;
        hooks[slot].thread = pthread_self();
        hooks[slot].live = 1;
    }
    pthread_mutex_unlock(&gate);
    return slot < 0 ? NULL : (void *)(intptr_t)(slot + 1);
}

int UnhookWindowsHookEx(void *hook)
{
    intptr_t slot = (intptr_t)hook - 1;
    if (slot < 0 || slot >= hook_count || !hooks[slot].live) return 0;
    hooks[slot].live = 0;
    return 1;
}

intptr_t CallNextHookEx(void *hook, int code, uintptr_t w, intptr_t l)
{
    intptr_t slot = (intptr_t)hook - 1;
    if (slot < 0 || slot >= hook_count) return 0;
    int next = newest(hooks[slot].id, (int)slot);
    return next < 0 ? 0 : hooks[next].proc(code, w, l);
}

int GetMessageW(MSG *msg, void *window, uint32_t first, uint32_t final)
{
    pthread_mutex_lock(&gate);
    for (;;)
    {
        if (posted_count > 0)
        {
            *msg = posted[0];
            memmove(posted, posted + 1, --posted_count * sizeof(MSG));
            pthread_mutex_unlock(&gate);
            return msg->message != WM_QUIT;
        }
        int hook = newest(ask_id, hook_count);
        if (asked != taken && hook >= 0 && pthread_equal(hooks[hook].thread, pthread_self()))
        {
            unsigned mine = taken = asked;
            uintptr_t w = ask_w;
            HOOKDATA data = ask_data;
            pthread_mutex_unlock(&gate);
            intptr_t result = hooks[hook].proc(0 /* HC_ACTION */, w, (intptr_t)&data);
            pthread_mutex_lock(&gate);
            answer = result;
            answered = mine;
            pthread_cond_broadcast(&changed);
            continue;
        }
        pthread_cond_wait(&changed, &gate);
    }
}

int PostMessageW(void *window, uint32_t message, uintptr_t w, intptr_t l)
{
    pthread_mutex_lock(&gate);
    int ok = posted_count < 32;
    if (ok) posted[posted_count++] = (MSG){ window, message, w, l, now_ms(), last };
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&gate);
    return ok;
}

/* 메시지 전용 창(HWND_MESSAGE)의 기본 창 프로시저는 할 일이 없다. */
intptr_t DispatchMessageW(const MSG *msg) { return 0; }

void *CreateWindowExW(uint32_t exStyle, const void *className, const void *name, uint32_t style, int x, int y,
                      int width, int height, void *parent, void *menu, void *instance, void *param)
{
    pthread_mutex_lock(&gate);
    uintptr_t window = ++windows;
    pthread_mutex_unlock(&gate);
    return (void *)(window << 4);
}

int DestroyWindow(void *window) { return window != NULL; }

int SetCursorPos(int x, int y)
{
    pthread_once(&once, start);
    if (!caller) return 0;
    pthread_mutex_lock(&gate);
    last = (POINT){ x, y };
    placed = 1;
    warp(caller, last);
    XSync(caller, False);
    pthread_mutex_unlock(&gate);
    return 1;
}

/* Windows 의 표시 카운터: 0 이상이면 보인다. */
int ShowCursor(int show)
{
    pthread_once(&once, start);
    if (!caller) return -1;
    pthread_mutex_lock(&gate);
    int was = shown;
    shown += show ? 1 : -1;
    if (was >= 0 && shown < 0) XFixesHideCursor(caller, DefaultRootWindow(caller));
    if (was < 0 && shown >= 0) XFixesShowCursor(caller, DefaultRootWindow(caller));
    XFlush(caller);
    int count = shown;
    pthread_mutex_unlock(&gate);
    return count;
}
