using System.Runtime.InteropServices;

/// 윈도우의 화면 전환(Win+P)을 '확장'으로 맞춰 둔다. 가상 모니터가 붙을 때 윈도우가 화면을 복제하지 않고
/// 넓히도록 — 윈도우는 고른 것을 화면 데이터베이스에 두고 다음에도 따른다. `--display-switch-install` 이 건다.
internal static class DisplaySwitch
{
    private const uint SDC_TOPOLOGY_CLONE = 0x2, SDC_TOPOLOGY_EXTEND = 0x4, SDC_APPLY = 0x80, QDC_DATABASE_CURRENT = 0x4;
    private const uint DISPLAYCONFIG_TOPOLOGY_CLONE = 0x2, DISPLAYCONFIG_TOPOLOGY_EXTEND = 0x4;

    [DllImport("user32.dll")]
    private static extern int SetDisplayConfig(uint numPathArrayElements, IntPtr pathArray, uint numModeInfoArrayElements, IntPtr modeInfoArray, uint flags);

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint numPathArrayElements, IntPtr pathArray, ref uint numModeInfoArrayElements, IntPtr modeInfoArray, out uint currentTopologyId);

    /// 화면 전환을 확장으로 걸고, 윈도우가 그렇게 들고 있는지 읽어 본다.
    public static bool Register()
    {
        int error = SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero, SDC_APPLY | SDC_TOPOLOGY_EXTEND);
        var now = Topology();
        Console.WriteLine($"[display switch] 화면 전환을 확장으로: {(error == 0 ? "됨" : "오류 " + error)}, 지금 {now?.ToString() ?? "못 읽음"}");
        return error == 0 && now == DISPLAYCONFIG_TOPOLOGY_EXTEND;
    }

    /// 윈도우가 지금 쓰는 화면 전환: 1 PC 화면만, 2 복제, 4 확장, 8 두 번째 화면만. 못 읽으면 null.
    private static uint? Topology()
    {
        if (GetDisplayConfigBufferSizes(QDC_DATABASE_CURRENT, out var paths, out var modes) != 0) return null;
        var pathArray = Marshal.AllocHGlobal((int)paths * 72);   // DISPLAYCONFIG_PATH_INFO
        var modeArray = Marshal.AllocHGlobal((int)modes * 64);   // DISPLAYCONFIG_MODE_INFO
        try
        {
            return QueryDisplayConfig(QDC_DATABASE_CURRENT, ref paths, pathArray, ref modes, modeArray, out var topology) == 0 ? topology : null;
        }
        finally
        {
            Marshal.FreeHGlobal(pathArray);
            Marshal.FreeHGlobal(modeArray);
        }
    }

    /// 복제로 바꿔 둔 뒤 Register() 가 확장으로 되돌려 놓는지 본다. 끝나면 처음 것으로 돌린다.
    public static void SelfTest()
    {
        var before = Topology() ?? throw new Exception("화면 전환을 못 읽는다");
        try
        {
            if (SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero, SDC_APPLY | SDC_TOPOLOGY_CLONE) != 0 || Topology() != DISPLAYCONFIG_TOPOLOGY_CLONE)
                throw new Exception("화면 전환을 복제로 못 바꾼다");
            if (!Register()) throw new Exception("화면 전환을 확장으로 못 맞춘다");
        }
        finally
        {
            SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero, SDC_APPLY | before);
        }
        Console.WriteLine("display switch: ok");
    }
}
