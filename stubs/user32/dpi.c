/* Stand-in for user32.dll (Windows): the functions the agent calls, for Mono on Linux/X11.
 * Built by Zenmebex.csproj with gcc into libzenmebex-user32.so; Zenmebex.exe.config maps user32.dll to it.
 * This file: DPI awareness. X11 has no per-monitor DPI switch; the call is taken and answered like Windows. */
#include <stdint.h>

static intptr_t awareness;

int SetProcessDpiAwarenessContext(intptr_t value)
{
    if (awareness == value) return 0; /* Windows: ERROR_ACCESS_DENIED when already set */
    awareness = value;
    return 1;
}
