using System.Runtime.InteropServices;

/// <summary>
/// 가상 디스플레이 드라이버의 모니터를 데스크톱에 붙이고 뗀다. 크기는 짝 기기가 알려 준 화면(PairedDevice.Points),
/// 자리는 주 모니터의 오른쪽. 드라이버의 어댑터는 EnumDisplayDevices 로 찾고 ChangeDisplaySettingsEx 로 모드를 건다
/// (크기 0 이 떼기).
/// </summary>
static class DisplayResolution
{
    const string DriverName = "Zenmebex Virtual Display";
    const int AttachedToDesktop = 0x1;
    const int DM_POSITION = 0x20, DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000;
    const int CDS_UPDATEREGISTRY = 0x1, CDS_NORESET = 0x10000000;
    static readonly object Gate = new();

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplayDevicesW")]
    static extern bool EnumDisplayDevices(string? device, int index, ref DISPLAY_DEVICE info, int flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeDisplaySettingsExW")]
    static extern int ChangeDisplaySettingsEx(string device, ref DEVMODE mode, IntPtr hwnd, int flags, IntPtr param);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeDisplaySettingsExW")]
    static extern int ChangeDisplaySettingsEx(string? device, IntPtr mode, IntPtr hwnd, int flags, IntPtr param);

    /// <summary>가상 디스플레이 드라이버의 어댑터. 드라이버가 없으면 null.</summary>
    static DISPLAY_DEVICE? Adapter()
    {
        for (int i = 0; ; i++)
        {
            var device = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
            if (!EnumDisplayDevices(null, i, ref device, 0)) return null;
            if (device.DeviceString == DriverName) return device;
        }
    }

    /// <summary>가상 모니터가 데스크톱에 붙어 있나.</summary>
    public static bool Attached => Adapter() is { } adapter && (adapter.StateFlags & AttachedToDesktop) != 0;

    public static void SetAttached(bool attached)
    {
        lock (Gate)
        {
            if (Adapter() is not { } adapter)
            {
                Console.WriteLine("[display] 가상 디스플레이 드라이버가 없다 — 확장 화면을 " + (attached ? "붙이지" : "떼지") + " 못함");
                return;
            }
            var mode = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>(), dmFields = DM_POSITION | DM_PELSWIDTH | DM_PELSHEIGHT };
            if (attached)
            {
                var (width, height) = PairedDevice.Points ?? (1180, 820);
                var primary = ScreenCaptureTest.Monitors().FirstOrDefault(m => m.Primary).Area;
                (mode.dmPositionX, mode.dmPositionY) = (primary.Right, primary.Top);   // 주 모니터 오른쪽
                (mode.dmPelsWidth, mode.dmPelsHeight) = (width, height);
            }
            var result = ChangeDisplaySettingsEx(adapter.DeviceName, ref mode, IntPtr.Zero, CDS_UPDATEREGISTRY | CDS_NORESET, IntPtr.Zero);
            if (result == 0) result = ChangeDisplaySettingsEx(null, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero);
            Console.WriteLine(result != 0
                ? $"[display] 확장 화면을 {(attached ? "붙이지" : "떼지")} 못함: DISP_CHANGE {result}"
                : attached ? $"[display] 확장 화면 붙임: {adapter.DeviceName} {mode.dmPelsWidth}x{mode.dmPelsHeight} ({mode.dmPositionX},{mode.dmPositionY})"
                : $"[display] 확장 화면 뗌: {adapter.DeviceName}");
        }
    }
}
