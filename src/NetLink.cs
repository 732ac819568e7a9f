using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;

/// <summary>
/// What the air and the cable tell us, which the bytes alone don't: how long the back-and-forth is and
/// how much has been sent but not acknowledged, which is where a freeze comes from.
/// One socket call at a time. No state of its own.
/// </summary>
internal static class NetLink
{
    private const int SIO_TCP_INFO = unchecked((int)0xD8000027);

    public readonly record struct TcpInfo(
        uint RttUs, uint MinRttUs, uint BytesInFlight, ulong BytesOut, uint BytesRetrans, uint TimeoutEpisodes);

    public static TcpInfo? Query(Socket socket)
    {
        try
        {
            var buf = new byte[88];
            if (socket.IOControl(SIO_TCP_INFO, BitConverter.GetBytes(0), buf) < 88) return null;
            return new TcpInfo(
                RttUs: BitConverter.ToUInt32(buf, 20),
                MinRttUs: BitConverter.ToUInt32(buf, 24),
                BytesInFlight: BitConverter.ToUInt32(buf, 28),
                BytesOut: BitConverter.ToUInt64(buf, 48),
                BytesRetrans: BitConverter.ToUInt32(buf, 68),
                TimeoutEpisodes: BitConverter.ToUInt32(buf, 80));
        }
        catch (Exception) { return null; }
    }

    [DllImport("wlanapi.dll")] static extern int WlanOpenHandle(uint version, nint reserved, out uint negotiated, out nint client);
    [DllImport("wlanapi.dll")] static extern int WlanCloseHandle(nint client, nint reserved);
    [DllImport("wlanapi.dll")] static extern int WlanEnumInterfaces(nint client, nint reserved, out nint list);
    [DllImport("wlanapi.dll")] static extern int WlanQueryInterface(nint client, ref Guid iface, int opcode, nint reserved, out uint size, out nint data, nint valueType);
    [DllImport("wlanapi.dll")] static extern int WlanSetInterface(nint client, ref Guid iface, int opcode, int size, ref int data, nint reserved);
    [DllImport("wlanapi.dll")] static extern void WlanFreeMemory(nint memory);

    /// <summary>The channel we're transmitting on, or null if we're not on wifi.</summary>
    public static uint? WifiChannel()
    {
        nint client = IntPtr.Zero;
        try
        {
            if (WlanOpenHandle(2, IntPtr.Zero, out _, out client) != 0) return null;
            if (Connected(client) is not { } wifi) return null;
            if (WlanQueryInterface(client, ref wifi, opcode: 8, IntPtr.Zero, out _, out var data, IntPtr.Zero) != 0) return null;
            try { return (uint)Marshal.ReadInt32(data); }
            finally { WlanFreeMemory(data); }
        }
        catch (Exception) { return null; }
        finally { if (client != IntPtr.Zero) WlanCloseHandle(client, IntPtr.Zero); }
    }

    /// <summary>
    /// 2.4 GHz: 1–14, crowded with the neighbours' devices. 5 GHz lands at 36 and up; 6 GHz numbers its
    /// channels from 1 as well (center frequency 5950 + 5×ch), so a low number is not always 2.4 GHz.
    /// </summary>
    public static bool Is24GHz(uint? channel) => channel is > 0 and <= 14;

    /// <summary>
    /// Look at the socket now and then, and quietly note a new stretch where what we sent has stopped
    /// being answered. The log tells us, later, whether stoppages line up with anything.
    /// </summary>
    public static async Task WatchStallsAsync(Socket socket, CancellationToken stop)
    {
        long lastAcked = -1;
        long since = Stopwatch.GetTimestamp();
        bool stalled = false;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                if (Query(socket) is { } stat)
                {
                    long acked = (long)stat.BytesOut - stat.BytesInFlight;
                    long now = Stopwatch.GetTimestamp();
                    double idle = (now - since) * 1000.0 / Stopwatch.Frequency;
                    if (acked != lastAcked || stat.BytesInFlight == 0)
                    {
                        if (stalled) Console.WriteLine($"[net] 멈춤 {idle:F0}ms — 답을 못 받은 것 {stat.BytesInFlight / 1024}KB, 왕복 {stat.RttUs / 1000}ms");
                        stalled = false;
                        lastAcked = acked;
                        since = now;
                    }
                    else if (idle > 60) stalled = true;   // still stuck. Reported once, when it moves again.
                }
                await Task.Delay(5, stop);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Tell the wifi card what it's for.
    ///   streaming = 1: drivers that understand it give this stream priority.
    ///   background scan off: stop going to listen on other channels — that is what leaves us idle.
    ///
    /// Null when there is no connected wifi interface. Closing the handle is what hands all of this back.
    /// </summary>
    public static IDisposable? HoldForStreaming()
    {
        nint client = IntPtr.Zero;
        try
        {
            if (WlanOpenHandle(2, IntPtr.Zero, out _, out client) != 0 || Connected(client) is not { } wifi)
                throw new IOException();
            bool streaming      = Set(client, wifi, opcode: 3, value: 1);
            bool noBackgroundScan = Set(client, wifi, opcode: 2, value: 0);
            Console.WriteLine("[wifi] 영상용: 스트리밍 모드 " + (streaming ? "켬" : "못 켬") + ", 주변 찾기 " + (noBackgroundScan ? "멈춤" : "못 멈춤"));
            return new Closer(client);
        }
        catch (Exception) { if (client != IntPtr.Zero) WlanCloseHandle(client, IntPtr.Zero); return null; }
    }

    private static bool Set(nint client, Guid wifi, int opcode, int value)
        => WlanSetInterface(client, ref wifi, opcode, 4, ref value, IntPtr.Zero) == 0;

    private static Guid? Connected(nint client)
    {
        if (WlanEnumInterfaces(client, IntPtr.Zero, out var list) != 0) return null;
        try
        {
            int count = Marshal.ReadInt32(list);
            for (int i = 0; i < count; i++)
            {
                var item = list + 8 + i * 532;
                if (Marshal.ReadInt32(item + 16 + 512) == 1) return Marshal.PtrToStructure<Guid>(item);
            }
            return null;
        }
        finally { WlanFreeMemory(list); }
    }

    private sealed class Closer(nint client) : IDisposable
    {
        public void Dispose() => WlanCloseHandle(client, IntPtr.Zero);
    }
}
