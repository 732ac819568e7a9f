/*
 * Turns raw touchpad input into a two-finger vertical glide and reports, once per lift, how fast
 * and how far the fingers were moving when one of them left the pad. Register subscribes a window
 * to touchpad raw input; TryHandle unpacks each WM_INPUT buffer, finds the device's finger slots
 * through PadFor, and passes each report to Feed. Feed gathers contacts that may be split across
 * several reports into one frame, then calls OnFrame. OnFrame tracks Y travel and keeps a short
 * timed history, and when the finger count drops from two or more to fewer it publishes the lift
 * under Gate for TakeLift to collect.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

// 터치패드 원시 입력으로 손가락 수와 좌표를 받아 두 손가락이 떨어진 순간의 빠르기와 이동을 넘긴다
internal static class TouchpadFingers
{
    /// <summary>
    /// Matches the Win32 RAWINPUTDEVICE layout that RegisterRawInputDevices expects, so field order
    /// and types must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICE
    {
        public ushort usUsagePage;
        public ushort usUsage;
        public uint dwFlags;
        public IntPtr hwndTarget;
    }

    // 장치마다 한 번만 묻는다 손가락을 못 읽는 장치는 null로 남긴다
    private static readonly Dictionary<IntPtr, Pad?> Pads = new();

    // 같은 프레임이 여러 버퍼에 흩어져 와도 모이도록 남은 손가락 수를 센다
    private static int _remaining;

    /// <summary>
    /// The lift velocity is measured over roughly the last 50 ms of history, so an early burst of
    /// motion followed by a pause yields zero.
    /// </summary>
    private const double VelocityWindowMs = 50;

    private static bool _registered;
    /// <summary>
    /// A native buffer that is reused across messages and only ever grows; TryHandle frees and
    /// reallocates it when a message needs more bytes.
    /// </summary>
    private static IntPtr _buffer;
    private static int _bufferSize;
    /// <summary>
    /// Receives the button usages that are on for one finger slot; 16 entries is the most
    /// HidP_GetUsages may write.
    /// </summary>
    private static readonly ushort[] Usages = new ushort[16];
    private static byte[] _report = Array.Empty<byte>();
    /// <summary>
    /// Maps each contact id that was down in the previous frame to its Y, and OnFrame compares the
    /// next frame against it.
    /// </summary>
    private static Dictionary<uint, double> _down = new();

    // 최근 표본만 남긴다
    private static readonly Queue<(double Ms, double Travel)> _history = new();

    /// <summary>
    /// Collects the contacts of the frame being assembled, keyed by contact id, until Feed has seen
    /// every finger that the count announced.
    /// </summary>
    private static readonly Dictionary<uint, (double Y, bool Down)> _frame = new();
    /// <summary>
    /// Guards the lift fields, because TakeLift may run on a different thread from the input
    /// handling that writes them.
    /// </summary>
    private static readonly object Gate = new();

    private static bool _liftPending;
    private static double _liftVelocity;
    private static double _liftNet;

    private static double _liftAbs;
    /// <summary>
    /// Signed running total of the per-frame mean Y movement since two or more fingers came down;
    /// _abs sums the absolute value of the same deltas.
    /// </summary>
    private static double _travel;
    private static double _abs;
    /// <summary>
    /// Changed only through Interlocked so the Touches property can read it safely from any thread.
    /// </summary>
    private static long _touches;

    /// <summary>터치패드 손가락 칸을 읽었는가</summary>
    public static volatile bool Available;

    /// <summary>새 손가락이 닿은 횟수</summary>
    public static long Touches => Interlocked.Read(ref _touches);

    /// <summary>손가락 떼기가 말해지면 가져간다</summary>
    public static bool TakeLift(
        out double velocity,
        out double net,
        out double abs)
    {
        // Each lift is returned true only once, because the flag is cleared under the same lock
        // that OnFrame uses to set it; the out values still hold the last lift when the result is
        // false.
        lock (Gate)
        {
            velocity = _liftVelocity;
            net = _liftNet;
            abs = _liftAbs;

            var pending = _liftPending;
            _liftPending = false;

            return pending;
        }
    }

    /// <summary>
    /// Works through three cases in order: continued contact with two or more fingers adds to
    /// travel, a fresh two-finger touch resets it, and a drop from two or more fingers to fewer
    /// publishes the lift.
    /// </summary>
    internal static void OnFrame(
        double nowMs,
        IReadOnlyDictionary<uint, (double Y, bool Down)> contacts)
    {
        // Only contacts whose tip is down count as fingers, so a contact reported as up disappears
        // here just as a missing contact does.
        var next = new Dictionary<uint, double>();

        foreach (var (id, contact) in contacts)
        {
            if (contact.Down)
            {
                next[id] = contact.Y;
            }
        }

        // Counts one touch for each frame in which any id appears that was not down before,
        // however many new ids there are.
        if (next.Keys.Any(id => !_down.ContainsKey(id)))
        {
            Interlocked.Increment(ref _touches);
        }

        if (_down.Count >= 2 && next.Count >= 2)
        {
            // 이동 길이가 한쪽으로 쏠리지 않도록 양쪽에 다 있던 손가락만 평균한다
            double sum = 0;
            var kept = 0;

            foreach (var (id, y) in next)
            {
                if (_down.TryGetValue(id, out var earlier))
                {
                    sum += y - earlier;
                    kept++;
                }
            }

            if (kept > 0)
            {
                var delta = sum / kept;
                _travel += delta;
                _abs += Math.Abs(delta);

                _history.Enqueue((nowMs, _travel));

                // Keeps at least two samples and drops those older than 150 ms, which leaves
                // enough for the 50 ms velocity window.
                while (_history.Count > 2 && nowMs - _history.Peek().Ms > 150)
                {
                    _history.Dequeue();
                }
            }
        }
        else if (next.Count >= 2)
        {
            // Reached when two or more fingers are down now but fewer were down before; the travel
            // starts from zero at this moment.
            _travel = 0;
            _abs = 0;

            _history.Clear();
            _history.Enqueue((nowMs, 0));
        }

        if (_down.Count >= 2 && next.Count < 2)
        {
            var last = _history.Last();
            // Picks the oldest sample no more than 50 ms before the last. In SelfTest, frames
            // every 8 ms add 10 each, and at lift the last sample is (80, 100); the oldest within
            // 50 ms is (32, 40), giving (100 − 40) × 1000 / 48 = 1250 per second.
            var first = _history.FirstOrDefault(h => last.Ms - h.Ms <= VelocityWindowMs, last);
            // With a single sample, or every sample at the same time, the velocity is zero instead
            // of a division by zero.
            var velocity = last.Ms > first.Ms
                ? (last.Travel - first.Travel) * 1000 / (last.Ms - first.Ms)
                : 0;

            lock (Gate)
            {
                _liftVelocity = velocity;
                _liftNet = _travel;
                _liftAbs = _abs;
                _liftPending = true;
            }

            // The glide state is reset after publishing, so lifting the remaining finger later
            // cannot produce a second lift.
            _history.Clear();
            _travel = 0;
            _abs = 0;
        }

        _down = next;
    }

    /// <summary>
    /// Drops all in-progress contact, frame and travel state, and any unclaimed lift, so stale
    /// fingers cannot combine with later input.
    /// </summary>
    private static void Forget()
    {
        _down = new Dictionary<uint, double>();
        _frame.Clear();
        _history.Clear();

        _travel = 0;
        _abs = 0;

        _remaining = 0;
        lock (Gate) { _liftPending = false; }
    }

    public static void Register(IntPtr sink)
    {
        // Subscribes to the digitizer touchpad usage with RIDEV_INPUTSINK, so messages reach sink
        // even when that window is not in the foreground.
        var device = new RAWINPUTDEVICE
        {
            usUsagePage = 0x0D, // Digitizer
            usUsage = 0x05, // 터치패드
            dwFlags = 0x100, // RIDEV_INPUTSINK
            hwndTarget = sink,
        };

        _registered = RegisterRawInputDevices(
            [device],
            1,
            (uint)Marshal.SizeOf<RAWINPUTDEVICE>());

        Console.WriteLine(_registered
            ? "[touchpad] 터치패드 손가락을 받는다(아이패드에 있을 때만 읽는다)"
            : $"[touchpad] 터치패드 손가락을 못 받는다({Marshal.GetLastWin32Error()}) — 미끄러짐 없이 스크롤만");
    }

    /// <summary>이 WM_INPUT이 터치패드 손가락이면 소비했다</summary>
    public static bool TryHandle(IntPtr handle)
    {
        if (!_registered)
        {
            return false;
        }

        // The size of RAWINPUTHEADER: two 32-bit fields followed by two pointer-sized fields. Both
        // the header query and the data layout below depend on it.
        var size = (uint)(8 + 2 * IntPtr.Size);
        var header = new byte[size];
        var got = size;

        if (GetRawInputData(handle, RID_HEADER, header, ref got, size) == uint.MaxValue)
        {
            return false;
        }

        // Any raw input that is not HID, such as mouse or keyboard, is left for other handlers.
        if (BitConverter.ToUInt32(header, 0) != 2) // RIM_TYPEHID
        {
            return false;
        }

        // While PointerCrossing.OnTablet is false, touchpad messages are still claimed but
        // discarded, and leftover state is cleared once so a finger count from earlier cannot
        // carry over.
        if (!PointerCrossing.OnTablet)
        {
            if (_down.Count > 0 || _remaining > 0)
            {
                Forget();
            }

            return true;
        }

        var needed = 0u;
        // The first call passes no buffer and only fills needed with the byte count of the
        // message.
        GetRawInputData(handle, RID_INPUT, IntPtr.Zero, ref needed, size);

        if (needed > _bufferSize)
        {
            if (_buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_buffer);
            }

            _buffer = Marshal.AllocHGlobal((int)needed);
            _bufferSize = (int)needed;
        }

        if (GetRawInputData(handle, RID_INPUT, _buffer, ref needed, size) == uint.MaxValue)
        {
            return true;
        }

        // Offset 8 in the header is the device handle; PadFor caches its layout, and devices
        // without finger slots are claimed and ignored.
        var pad = PadFor(Marshal.ReadIntPtr(_buffer, 8));
        if (pad is null)
        {
            return true;
        }

        // Right after the header come the size of each HID report and the report count, and the
        // reports start 8 bytes further in; each one is copied into _report in turn.
        var reportAt = IntPtr.Add(_buffer, (int)size);
        var reportLength = Marshal.ReadInt32(_buffer, (int)size);
        var count = Marshal.ReadInt32(_buffer, (int)size + 4);

        if (_report.Length != reportLength)
        {
            _report = new byte[reportLength];
        }

        // Each report in one message receives the same millisecond timestamp.
        var now = Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

        for (var index = 0; index < count; index++)
        {
            Marshal.Copy(IntPtr.Add(reportAt, 8 + index * reportLength), _report, 0, reportLength);
            Feed(pad, _report, now);
        }

        return true;
    }

    /// <summary>
    /// One frame may arrive as several reports when the pad has fewer finger slots than fingers.
    /// With 5 fingers and 2 slots, the first report announces a count of 5; after three reports
    /// that read 2, 2 and 1 slots, _remaining reaches 0 and the frame goes to OnFrame.
    /// </summary>
    private static void Feed(Pad pad, byte[] report, double now)
    {
        var length = (uint)report.Length;

        if (pad.HasCount
            && HidP_GetUsageValue(
                0, // HidP_Input
                0x0D, // Digitizer
                pad.CountLink,
                0x54, // Contact Count
                out var count,
                pad.Preparsed,
                report,
                length) == Ok
            && count > 0)
        {
            // A zero or unreadable count leaves _remaining as it was, so the report continues the
            // frame that the earlier count announced.
            _remaining = (int)count;
        }
        // 손가락 수 칸이 없는 기기는 받은 손가락 자리 수까지를 센다
        else if (!pad.HasCount)
        {
            _remaining = pad.Fingers.Length;
        }

        var inReport = Math.Min(_remaining, pad.Fingers.Length);

        for (var index = 0; index < inReport; index++)
        {
            var link = pad.Fingers[index];

            if (HidP_GetUsageValue(
                0, // HidP_Input
                0x01, // Generic Desktop
                link,
                0x31, // Y
                out var y,
                pad.Preparsed,
                report,
                length) != Ok)
            {
                // A slot without a readable Y is left out of the frame entirely, so OnFrame treats
                // that finger as not down.
                continue;
            }

            // 식별자가 없는 기기는 칸 번호로 짝짓는다
            if (HidP_GetUsageValue(
                0, // HidP_Input
                0x0D, // Digitizer
                link,
                0x51, // Contact Identifier
                out var contactId,
                pad.Preparsed,
                report,
                length) != Ok)
            {
                contactId = (uint)index;
            }

            var usages = (uint)Usages.Length;
            // A finger counts as down only when the Tip Switch usage appears among the active
            // usages; if the call fails, the finger counts as up.
            var down = HidP_GetUsages(0, 0x0D, link,
                Usages, ref usages, pad.Preparsed, report, length) == Ok
                && Array.IndexOf(Usages, (ushort)0x42, 0, (int)usages) >= 0; // Tip Switch
            _frame[contactId] = (y, down);
        }

        _remaining -= inReport;
        if (_remaining > 0)
        {
            return;
        }

        OnFrame(now, _frame);

        _frame.Clear();
    }

    /// <summary>
    /// Looks up a device once and caches the result, null included, so a device whose reports
    /// cannot be read is not queried on every message.
    /// </summary>
    private static Pad? PadFor(IntPtr device)
    {
        if (Pads.TryGetValue(device, out var known))
        {
            return known;
        }

        Pad? pad = null;
        var buffer = IntPtr.Zero;

        try
        {
            uint size = 0;
            // The first call only returns the size of the preparsed data; the second fills the
            // buffer, which the returned Pad then keeps as its Preparsed pointer.
            GetRawInputDeviceInfo(device, RIDI_PREPARSEDDATA, IntPtr.Zero, ref size);

            buffer = Marshal.AllocHGlobal((int)size);
            GetRawInputDeviceInfo(device, RIDI_PREPARSEDDATA, buffer, ref size);

            var caps = new byte[64];
            if (HidP_GetCaps(buffer, caps) != Ok)
            {
                throw new InvalidOperationException("HidP_GetCaps");
            }

            // Takes the count of input value capabilities from offset 48 of the caps block and
            // reads that many 72-byte records.
            var valueCount = BitConverter.ToUInt16(caps, 48);
            var valueCaps = new byte[72 * valueCount];
            if (HidP_GetValueCaps(0, valueCaps, ref valueCount, buffer) != Ok)
            {
                throw new InvalidOperationException("HidP_GetValueCaps");
            }

            var links = new SortedSet<ushort>();
            ushort countLink = 0;
            var hasCount = false;

            for (var index = 0; index < valueCount; index++)
            {
                var at = 72 * index;
                var page = BitConverter.ToUInt16(valueCaps, at);
                var link = BitConverter.ToUInt16(valueCaps, at + 6);
                var first = BitConverter.ToUInt16(valueCaps, at + 56);
                // When byte 12 is nonzero the record covers a range of usages ending at the value
                // at offset 58; otherwise it covers the single usage at offset 56.
                var last = valueCaps[at + 12] != 0
                    ? BitConverter.ToUInt16(valueCaps, at + 58)
                    : first;

                // Every link collection that carries Generic Desktop Y is taken as a finger slot,
                // and the sorted set keeps the slots in a stable order by link number.
                if (page == 0x01 && first <= 0x31 && 0x31 <= last)
                {
                    links.Add(link);
                }

                // If several records carry Contact Count, the last one found sets the link that
                // Feed reads.
                if (page == 0x0D && first <= 0x54 && 0x54 <= last)
                {
                    countLink = link;
                    hasCount = true;
                }
            }

            if (links.Count > 0)
            {
                pad = new Pad(buffer, links.ToArray(), countLink, hasCount);
                Available = true;

                Console.WriteLine(
                    $"[touchpad] 손가락 칸 {links.Count}개{(hasCount ? "" : ", 손가락 수 칸 없음")}");
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[touchpad] 터치패드 보고를 못 읽는다: {exception.Message}");
        }

        // 패드가 맡지 않은 해석 자료는 여기서 돌려준다
        if (pad is null) Marshal.FreeHGlobal(buffer);

        // A device that failed or has no finger slots is stored as null, so it is never queried
        // again.
        Pads[device] = pad;
        return pad;
    }

    /// <summary>원시 입력 없이 만든 프레임으로 떼기 판정을 확인한다</summary>
    public static void SelfTest()
    {
        Forget();
        var touches = Touches;

        // 두 손가락이 같이 움직인다
        for (var index = 0; index <= 10; index++)
        {
            OnFrame(index * 8, new Dictionary<uint, (double, bool)>
            {
                [1] = (100 + index * 10, true),
                [2] = (120 + index * 10, true),
            });
        }

        if (Touches - touches != 1)
        {
            throw new InvalidOperationException($"두 손가락이 닿은 것을 {Touches - touches}번으로 셌다");
        }

        // 움직이는 중에 한 손가락을 뗀다
        OnFrame(88, new Dictionary<uint, (double, bool)>
        {
            [1] = (200, false),
            [2] = (220, true),
        });

        if (!TakeLift(out var velocity, out var net, out var abs)
            || Math.Abs(velocity - 1250) > 1 || Math.Abs(net - 100) > 1)
        {
            throw new InvalidOperationException($"움직이며 뗀 것: 빠르기 {velocity:F0}(1250 이어야), 이동 {net:F0}(100 이어야)");
        }

        if (TakeLift(out _, out _, out _))
        {
            throw new InvalidOperationException("떨어짐을 두 번 내줬다");
        }

        // 손가락을 모두 뗀다
        OnFrame(96, new Dictionary<uint, (double, bool)>());

        // 두 손가락이 움직이다 멈춘 뒤 뗀다
        for (var index = 0; index <= 10; index++)
        {
            OnFrame(200 + index * 8, new Dictionary<uint, (double, bool)>
            {
                // Both fingers move 20 per frame until 224 ms and then hold still; the last sample
                // is (280, 60) and the oldest within 50 ms is (232, 60), so the lift velocity must
                // be zero.
                [3] = (index < 4 ? 100 + index * 20 : 160, true),
                [4] = (index < 4 ? 120 + index * 20 : 180, true),
            });
        }

        OnFrame(288, new Dictionary<uint, (double, bool)>());

        if (!TakeLift(out velocity, out _, out _) || Math.Abs(velocity) > 1)
        {
            throw new InvalidOperationException($"멈췄다 뗐는데 빠르기 {velocity:F0}");
        }

        Forget();
        Console.WriteLine("touchpad lift: ok");
    }

    private sealed record Pad(IntPtr Preparsed, ushort[] Fingers, ushort CountLink, bool HasCount);

    /// <summary>
    /// The status that the HidP functions return on success.
    /// </summary>
    private const int Ok = 0x00110000;
    private const uint RID_INPUT = 0x10000003;
    private const uint RID_HEADER = 0x10000005;
    private const uint RIDI_PREPARSEDDATA = 0x20000005;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);

    [DllImport("user32.dll")]
    private static extern uint GetRawInputData(IntPtr rawInput, uint command, byte[] data, ref uint size, uint headerSize);

    [DllImport("user32.dll")]
    private static extern uint GetRawInputData(IntPtr rawInput, uint command, IntPtr data, ref uint size, uint headerSize);

    [DllImport("user32.dll")]
    private static extern uint GetRawInputDeviceInfo(IntPtr device, uint command, IntPtr data, ref uint size);

    [DllImport("hid.dll")]
    private static extern int HidP_GetCaps(IntPtr preparsed, byte[] caps);

    [DllImport("hid.dll")]
    private static extern int HidP_GetValueCaps(int reportType, byte[] caps, ref ushort length, IntPtr preparsed);

    [DllImport("hid.dll")]
    private static extern int HidP_GetUsageValue(int reportType, ushort usagePage, ushort linkCollection, ushort usage, out uint value, IntPtr preparsed, byte[] report, uint reportLength);

    [DllImport("hid.dll")]
    private static extern int HidP_GetUsages(int reportType, ushort usagePage, ushort linkCollection, ushort[] usageList, ref uint usageLength, IntPtr preparsed, byte[] report, uint reportLength);
}
