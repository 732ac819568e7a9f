/* Stand-in for user32.dll (Windows): the display functions, and the Zenmebex virtual display driver's adapter.
 * EnumDisplayMonitors / GetMonitorInfoW report the X server's RandR monitors (HMONITOR = the monitor's name atom;
 * primary = RandR's primary, else the one at 0,0). EnumDisplayDevicesW lists one adapter per RandR output
 * (\\.\DISPLAY1…) and after them the virtual display driver's adapter "Zenmebex Virtual Display", while the driver is
 * installed: its package (zenmebexdisplay.inf) is in the pnputil stand-in's driver store (stubs/tools/pnputil:
 * $ZENMEBEX_STANDIN_STATE, else $XDG_DATA_HOME/windows-standin, else ~/.local/share/windows-standin; file driver-store).
 * ChangeDisplaySettingsExW on that adapter is what the driver does on Windows: a mode with a size makes its monitor
 * exist (a RandR monitor without outputs, at dmPosition, of dmPelsWidth x dmPelsHeight), a zero size removes it.
 * CDS_NORESET keeps the change until ChangeDisplaySettingsExW(NULL, NULL, …) applies it, as on Windows.
 * The X server must have room for it: start Xvfb with a screen wider than the primary monitor (and -noreset to keep
 * the monitor between runs). */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/extensions/Xrandr.h>

typedef uint16_t WCHAR;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; WCHAR szDevice[32]; } MONITORINFOEXW;
typedef struct { uint32_t cb; WCHAR DeviceName[32]; WCHAR DeviceString[128]; uint32_t StateFlags; WCHAR DeviceID[128]; WCHAR DeviceKey[128]; } DISPLAY_DEVICEW;
typedef struct {
    WCHAR dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    uint32_t dmFields;
    int32_t x, y;                      /* dmPosition */
    uint32_t dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    WCHAR dmFormName[32];
    uint16_t dmLogPixels;
    uint32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
} DEVMODEW;
typedef int (*MONITORENUMPROC)(intptr_t, intptr_t, RECT *, intptr_t);

#define MONITORINFOF_PRIMARY 1
#define DISPLAY_DEVICE_ATTACHED_TO_DESKTOP 1
#define DISPLAY_DEVICE_PRIMARY_DEVICE 4
#define DM_POSITION 0x20
#define DM_PELSWIDTH 0x80000
#define DM_PELSHEIGHT 0x100000
#define CDS_NORESET 0x10000000
#define DISP_CHANGE_SUCCESSFUL 0
#define DISP_CHANGE_FAILED (-1)
#define DISP_CHANGE_BADMODE (-2)
#define DISP_CHANGE_BADPARAM (-5)

static const char VirtualName[] = "ZenmebexDisplay";        /* 가상 모니터의 RandR 이름 */
static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static Display *display;                                     /* 프로세스가 끝날 때까지 연다: 서버가 모니터를 안 잊게 */
static struct { int pending, x, y, width, height; } change;  /* CDS_NORESET 으로 미뤄 둔 가상 어댑터 모드 */

static int opened(void)
{
    if (!display) display = XOpenDisplay(NULL);
    return display != NULL;
}

static void put(WCHAR *to, int size, const char *from)
{
    int i = 0;
    for (; from[i] && i < size - 1; i++) to[i] = (unsigned char)from[i];
    to[i] = 0;
}

static int same(const WCHAR *a, const char *b)
{
    while (*b && *a == (unsigned char)*b) a++, b++;
    return *a == 0 && *b == 0;
}

static int output_count(void)
{
    XRRScreenResources *res = XRRGetScreenResourcesCurrent(display, DefaultRootWindow(display));
    int n = res ? res->noutput : 0;
    if (res) XRRFreeScreenResources(res);
    return n;
}

/* 모니터 목록. 부른 쪽이 XRRFreeMonitors 로 놓는다. primary 는 주 모니터의 번호. */
static XRRMonitorInfo *monitors(int *count, int *primary)
{
    XRRMonitorInfo *list = XRRGetMonitors(display, DefaultRootWindow(display), True, count);
    *primary = -1;
    for (int i = 0; list && i < *count; i++) if (list[i].primary) *primary = i;
    for (int i = 0; list && *primary < 0 && i < *count; i++) if (list[i].x == 0 && list[i].y == 0) *primary = i;
    return list;
}

static int is_virtual(XRRMonitorInfo *m)
{
    char *name = XGetAtomName(display, m->name);
    int yes = name && strcmp(name, VirtualName) == 0;
    if (name) XFree(name);
    return yes;
}

/* 모니터가 선 어댑터 이름: 가상 모니터는 출력 수 + 1 번, 아니면 그 출력의 번호(없으면 목록의 순서). */
static void device_of(XRRMonitorInfo *m, int index, WCHAR *to)
{
    char name[32];
    int number = index + 1;
    if (is_virtual(m)) number = output_count() + 1;
    else if (m->noutput > 0)
    {
        XRRScreenResources *res = XRRGetScreenResourcesCurrent(display, DefaultRootWindow(display));
        for (int o = 0; res && o < res->noutput; o++) if (res->outputs[o] == m->outputs[0]) number = o + 1;
        if (res) XRRFreeScreenResources(res);
    }
    snprintf(name, sizeof name, "\\\\.\\DISPLAY%d", number);
    put(to, 32, name);
}

int EnumDisplayMonitors(intptr_t hdc, const RECT *clip, MONITORENUMPROC proc, intptr_t data)
{
    pthread_mutex_lock(&gate);
    if (!opened()) { pthread_mutex_unlock(&gate); return 0; }
    int count, primary;
    XRRMonitorInfo *list = monitors(&count, &primary);
    pthread_mutex_unlock(&gate);
    int ok = 1;
    for (int i = 0; ok && i < count; i++)
    {
        RECT r = { list[i].x, list[i].y, list[i].x + list[i].width, list[i].y + list[i].height };
        if (clip)
        {
            if (clip->left > r.left) r.left = clip->left;
            if (clip->top > r.top) r.top = clip->top;
            if (clip->right < r.right) r.right = clip->right;
            if (clip->bottom < r.bottom) r.bottom = clip->bottom;
            if (r.left >= r.right || r.top >= r.bottom) continue;
        }
        ok = proc((intptr_t)list[i].name, hdc, &r, data);  /* 콜백이 0 을 주면 멈춘다 */
    }
    if (list) XRRFreeMonitors(list);
    return 1;
}

int GetMonitorInfoW(intptr_t monitor, MONITORINFOEXW *info)
{
    pthread_mutex_lock(&gate);
    int found = 0, count, primary;
    XRRMonitorInfo *list = opened() ? monitors(&count, &primary) : NULL;
    for (int i = 0; list && i < count && !found; i++)
    {
        if ((intptr_t)list[i].name != monitor) continue;
        found = 1;
        RECT r = { list[i].x, list[i].y, list[i].x + list[i].width, list[i].y + list[i].height };
        info->rcMonitor = info->rcWork = r;   /* 작업 표시줄이 없어 작업 영역이 모니터 전체다 */
        info->dwFlags = i == primary ? MONITORINFOF_PRIMARY : 0;
        if (info->cbSize >= sizeof(MONITORINFOEXW)) device_of(&list[i], i, info->szDevice);
    }
    if (list) XRRFreeMonitors(list);
    pthread_mutex_unlock(&gate);
    return found;
}

/* 드라이버 저장소(pnputil 대역의 상태)에 가상 디스플레이 드라이버가 들어 있나 */
static int driver_installed(void)
{
    char path[4096], line[512];
    const char *state = getenv("ZENMEBEX_STANDIN_STATE"), *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (state && *state) snprintf(path, sizeof path, "%s/driver-store", state);
    else if (data && *data) snprintf(path, sizeof path, "%s/windows-standin/driver-store", data);
    else snprintf(path, sizeof path, "%s/.local/share/windows-standin/driver-store", home ? home : "");
    FILE *store = fopen(path, "r");
    int found = 0;
    while (store && !found && fgets(line, sizeof line, store)) found = strstr(line, "\tzenmebexdisplay.inf") != NULL;
    if (store) fclose(store);
    return found;
}

/* 가상 모니터가 지금 있나 */
static int virtual_attached(void)
{
    int count, primary, yes = 0;
    XRRMonitorInfo *list = monitors(&count, &primary);
    for (int i = 0; list && i < count; i++) if (is_virtual(&list[i])) yes = 1;
    if (list) XRRFreeMonitors(list);
    return yes;
}

int EnumDisplayDevicesW(const WCHAR *device, uint32_t index, DISPLAY_DEVICEW *out, uint32_t flags)
{
    if (device) return 0;   /* 어댑터 밑의 모니터 목록은 부르는 곳이 없다 */
    pthread_mutex_lock(&gate);
    int ok = 0;
    if (opened())
    {
        XRRScreenResources *res = XRRGetScreenResourcesCurrent(display, DefaultRootWindow(display));
        int outputs = res ? res->noutput : 0;
        char name[32];
        snprintf(name, sizeof name, "\\\\.\\DISPLAY%u", index + 1);
        memset((char *)out + 4, 0, sizeof *out - 4);
        if ((int)index < outputs)
        {
            XRROutputInfo *o = XRRGetOutputInfo(display, res, res->outputs[index]);
            put(out->DeviceName, 32, name);
            put(out->DeviceString, 128, o ? o->name : "X11 output");
            put(out->DeviceID, 128, "X11\\RANDR_OUTPUT");
            out->StateFlags = (o && o->crtc ? DISPLAY_DEVICE_ATTACHED_TO_DESKTOP : 0) | (index == 0 ? DISPLAY_DEVICE_PRIMARY_DEVICE : 0);
            if (o) XRRFreeOutputInfo(o);
            ok = 1;
        }
        else if ((int)index == outputs && driver_installed())
        {
            put(out->DeviceName, 32, name);
            put(out->DeviceString, 128, "Zenmebex Virtual Display");
            put(out->DeviceID, 128, "ROOT\\ZenmebexDisplay");
            out->StateFlags = virtual_attached() ? DISPLAY_DEVICE_ATTACHED_TO_DESKTOP : 0;
            ok = 1;
        }
        if (res) XRRFreeScreenResources(res);
    }
    pthread_mutex_unlock(&gate);
    return ok;
}

/* 미뤄 둔 모드를 서버에 건다 */
static int apply(void)
{
    Window root = DefaultRootWindow(display);
    int result = DISP_CHANGE_SUCCESSFUL;
    if (change.width > 0)
    {
        if (change.x < 0 || change.y < 0 || change.x + change.width > DisplayWidth(display, DefaultScreen(display))
            || change.y + change.height > DisplayHeight(display, DefaultScreen(display)))
            result = DISP_CHANGE_BADMODE;   /* X 화면에 들어갈 자리가 없다 */
        else
        {
            if (virtual_attached()) XRRDeleteMonitor(display, root, XInternAtom(display, VirtualName, False));   /* 이름이 같은 모니터는 못 덮어쓴다: 바꾸려면 지우고 다시 */
            XRRMonitorInfo *m = XRRAllocateMonitor(display, 0);
            m->name = XInternAtom(display, VirtualName, False);
            m->x = change.x; m->y = change.y; m->width = change.width; m->height = change.height;
            m->mwidth = change.width * 254 / 960;   /* 96 DPI */
            m->mheight = change.height * 254 / 960;
            XRRSetMonitor(display, root, m);
            XRRFreeMonitors(m);
        }
    }
    else if (virtual_attached()) XRRDeleteMonitor(display, root, XInternAtom(display, VirtualName, False));   /* 없는 것을 지우면 BadValue */
    XSync(display, False);
    change.pending = 0;
    return result;
}

int ChangeDisplaySettingsExW(const WCHAR *device, DEVMODEW *mode, intptr_t hwnd, uint32_t flags, void *param)
{
    pthread_mutex_lock(&gate);
    int result = DISP_CHANGE_FAILED;
    if (opened())
    {
        if (!device && !mode) result = change.pending ? apply() : DISP_CHANGE_SUCCESSFUL;
        else
        {
            char virtual_device[32];
            snprintf(virtual_device, sizeof virtual_device, "\\\\.\\DISPLAY%d", output_count() + 1);
            if (!device || !mode || !same(device, virtual_device) || !driver_installed()) result = DISP_CHANGE_BADPARAM;   /* 다른 어댑터의 모드는 여기서 못 바꾼다 */
            else
            {
                if (mode->dmFields & DM_POSITION) change.x = mode->x, change.y = mode->y;
                if (mode->dmFields & DM_PELSWIDTH) change.width = mode->dmPelsWidth;
                if (mode->dmFields & DM_PELSHEIGHT) change.height = mode->dmPelsHeight;
                if (change.height == 0) change.width = 0;
                change.pending = 1;
                result = flags & CDS_NORESET ? DISP_CHANGE_SUCCESSFUL : apply();
            }
        }
    }
    pthread_mutex_unlock(&gate);
    return result;
}
