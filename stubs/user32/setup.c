/* Stand-in for user32.dll (Windows): the display configuration's topology (Win+P: PC screen only, duplicate,
 * extend, second screen only) — SetDisplayConfig, GetDisplayConfigBufferSizes, QueryDisplayConfig — for Mono on X11.
 * Windows keeps the chosen topology in its display database; here it is kept on the X display itself, as the root
 * window's property ZENMEBEX_DISPLAYCONFIG_TOPOLOGY, so every process on that display sees what another one set.
 * Until something is set, the topology is what the X monitors show: one monitor is "PC screen only", more are extend.
 * Only topology changes are taken (SDC_TOPOLOGY_* with SDC_APPLY or SDC_VALIDATE); the path and mode arrays that
 * QueryDisplayConfig hands back are sized like Windows' (one path per monitor, two modes each) but left zeroed. */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/extensions/Xrandr.h>

#define ERROR_SUCCESS 0
#define ERROR_GEN_FAILURE 31
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define SDC_TOPOLOGY_MASK 0xF
#define SDC_VALIDATE 0x40
#define SDC_APPLY 0x80
#define QDC_DATABASE_CURRENT 0x4
#define PATH_INFO_SIZE 72   /* sizeof(DISPLAYCONFIG_PATH_INFO) */
#define MODE_INFO_SIZE 64   /* sizeof(DISPLAYCONFIG_MODE_INFO) */

static Atom topology_atom(Display *d) { return XInternAtom(d, "ZENMEBEX_DISPLAYCONFIG_TOPOLOGY", False); }

static uint32_t monitor_count(Display *d)
{
    int n = 0;
    XRRMonitorInfo *list = XRRGetMonitors(d, DefaultRootWindow(d), True, &n);
    if (list) XRRFreeMonitors(list);
    return n > 0 ? (uint32_t)n : 1;
}

static uint32_t topology(Display *d)
{
    Atom type; int format; unsigned long items, after; unsigned char *data = NULL;
    uint32_t id = monitor_count(d) > 1 ? 4 : 1;   /* DISPLAYCONFIG_TOPOLOGY_EXTEND : _INTERNAL */
    if (XGetWindowProperty(d, DefaultRootWindow(d), topology_atom(d), 0, 1, False, XA_CARDINAL,
                           &type, &format, &items, &after, &data) == Success && data && items == 1)
        id = (uint32_t)*(unsigned long *)data;
    if (data) XFree(data);
    return id;
}

int SetDisplayConfig(uint32_t numPaths, void *paths, uint32_t numModes, void *modes, uint32_t flags)
{
    uint32_t id = flags & SDC_TOPOLOGY_MASK;
    if (paths || modes || numPaths || numModes || !(flags & (SDC_APPLY | SDC_VALIDATE))) return ERROR_NOT_SUPPORTED;
    if (id != 1 && id != 2 && id != 4 && id != 8) return ERROR_INVALID_PARAMETER;
    if (!(flags & SDC_APPLY)) return ERROR_SUCCESS;
    Display *d = XOpenDisplay(NULL);
    if (!d) return ERROR_GEN_FAILURE;
    unsigned long value = id;
    XChangeProperty(d, DefaultRootWindow(d), topology_atom(d), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&value, 1);
    XCloseDisplay(d);   /* 닫으면서 서버에 보낸다 */
    return ERROR_SUCCESS;
}

int GetDisplayConfigBufferSizes(uint32_t flags, uint32_t *numPaths, uint32_t *numModes)
{
    if (!numPaths || !numModes) return ERROR_INVALID_PARAMETER;
    Display *d = XOpenDisplay(NULL);
    if (!d) return ERROR_GEN_FAILURE;
    *numPaths = monitor_count(d);
    *numModes = *numPaths * 2;
    XCloseDisplay(d);
    return ERROR_SUCCESS;
}

int QueryDisplayConfig(uint32_t flags, uint32_t *numPaths, void *paths, uint32_t *numModes, void *modes, uint32_t *topologyId)
{
    if (!numPaths || !numModes || !paths || !modes || ((flags & QDC_DATABASE_CURRENT) != 0) != (topologyId != NULL))
        return ERROR_INVALID_PARAMETER;
    Display *d = XOpenDisplay(NULL);
    if (!d) return ERROR_GEN_FAILURE;
    uint32_t count = monitor_count(d);
    int result = ERROR_INSUFFICIENT_BUFFER;
    if (*numPaths >= count && *numModes >= count * 2)
    {
        memset(paths, 0, (size_t)count * PATH_INFO_SIZE);
        memset(modes, 0, (size_t)count * 2 * MODE_INFO_SIZE);
        *numPaths = count;
        *numModes = count * 2;
        if (topologyId) *topologyId = topology(d);
        result = ERROR_SUCCESS;
    }
    XCloseDisplay(d);
    return result;
}
