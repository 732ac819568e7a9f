/// <summary>
/// Who the app has been heard from, which is what decides whether anybody is still using it.
///
///   subscribed    — set from outside. Outlives everything below.
///   awake         — anything arrived in the last 9s.
///   app connected — subscribed and awake.
///   input allowed — the owning device said, within the last 9s, that the user wants its cursor.
///
/// A new device is refused while two are seated, unless one of them has gone quiet for nine seconds.
/// </summary>
internal static class PairedDevice
{
    /// <summary>How long upstream has to go quiet before a device is treated as gone.</summary>
    private const long Silence = 9000;

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Device> Known = new();

    // Tests put a counter underneath instead of waiting for the machine to wake up.
    internal static Func<long> Now = () => Environment.TickCount64;

    private static long _lastAwake;
    private static volatile Screen? _screen;

    public static volatile bool Subscribed;

    public static void StayAwake() => _lastAwake = Environment.TickCount64;

    public static bool Awake => Environment.TickCount64 - _lastAwake < Silence;

    /// <summary>The screen frames are shipped for.</summary>
    public static void SetScreen(int width, int height) => _screen = new Screen(width, height);

    public static (int W, int H)? Points
    {
        get { var s = _screen; return s is null ? null : (s.Width, s.Height); }
    }

    public static bool AppConnected => Subscribed && Awake;

    /// <summary>Ask for a seat, and say whether one was given.</summary>
    public static bool Admit(string id)
    {
        lock (Gate)
        {
            var now = Now();
            var mine = Get(id);
            if (!mine.Seated)
            {
                // First word from this one.
                var seats = Known.Values.Where(d => d.Seated).ToList();
                if (seats.Count >= Limit)
                {
                    foreach (var d in seats.Where(d => now - d.HeardAt >= Silence))
                    {
                        d.Seated = false;
                        Console.WriteLine($"[ble] 조용한 {d.Name} 의 자리를 비운다");
                    }

                    if (Known.Values.Count(d => d.Seated) >= Limit) return false;
                }

                mine.Seated = true;
            }

            mine.HeardAt = now;
        }

        StayAwake();
        return true;
    }

    /// <summary>How long since any known device was last heard from.</summary>
    public static long? QuietMs
    {
        get
        {
            lock (Gate)
                return Known.Count == 0 ? null : Now() - Known.Values.Max(d => d.HeardAt);
        }
    }

    /// <summary>
    /// The app introducing itself — what it is, its name, where it is, and what it has on screen.
    /// <para>
    /// A hello withdraws input unless the device was allowed and heard awake within the last nine seconds.
    /// </para>
    /// </summary>
    public static void Hello(string id, bool phone, string name, string? ip, int width, int height)
    {
        lock (Gate)
        {
            var d = Get(id);
            d.Phone = phone;
            d.Name  = name;
            d.Ip    = string.IsNullOrWhiteSpace(ip) ? null : ip;
            if (width > 0 && height > 0) d.Size = new Screen(width, height);

            d.HelloAt = Now();
            var heard = d.Allowed && d.HelloAt - d.AwakeAt < Silence;
            if (!heard) d.Allowed = false;

            // The size of the room on screen follows whichever device is on it.
            if (!phone && d.Size is { } screen) _screen = screen;
        }
    }

    /// <summary>"Heard" — that this one showed itself, and whether the user wants its cursor.</summary>
    /// <returns>Whether that choice changed.</returns>
    public static bool Heard(string id, bool allowed)
    {
        lock (Gate)
        {
            var d = Get(id);
            d.HeardAt = d.AwakeAt = Now();
            var changed = d.Allowed != allowed;
            d.Allowed = allowed;
            return changed;
        }
    }

    public static string? OwnerId { get { lock (Gate) return Owner()?.Id; } }
    public static bool InputAllowed { get { lock (Gate) { var o = Owner(); return o is not null && o.Allowed && Now() - o.AwakeAt < Silence; } } }
    public static bool IsPhone(string id) { lock (Gate) return Known.TryGetValue(id, out var d) && d.Phone is true; }
    /// <summary>The address of whichever device it was last heard at.</summary>
    public static string? IpOf(string id) { lock (Gate) return Known.TryGetValue(id, out var d) ? d.Ip : null; }
    /// <summary>Every device known to be at an address.</summary>
    public static List<(string Name, string Ip)> Addresses()
    {
        lock (Gate)
            return Known.Values.Where(d => d.Ip is not null).Select(d => (d.Name, d.Ip!)).ToList();
    }
    public static string NameOf(string id) { lock (Gate) return Known.TryGetValue(id, out var d) ? d.Name : L.T("기기", "Device", "デバイス"); }

    /// <summary>Size the room on screen to whichever device is currently driving it.</summary>
    public static void UseScreenOf(string id)
    {
        lock (Gate)
            if (Known.TryGetValue(id, out var d) && d.Size is { } screen) _screen = screen;
    }

    public static string Names
    {
        get { lock (Gate) return string.Join(", ", Known.Values.Where(d => d.Seated).Select(d => d.Name)); }
    }

    /// <summary>
    /// The device that may drive the mouse: among the seated devices that are not phones, one that is
    /// awake and allowed first, and then the one that said hello last.
    /// </summary>
    private static Device? Owner()
    {
        var now = Now();
        Device? best = null;
        foreach (var d in Known.Values)
        {
            if (d.Seated && d.Phone is false && (best is null || Rank(d, now).CompareTo(Rank(best, now)) > 0)) best = d;
        }
        return best;
    }

    // Awake first, because a device that has gone quiet has nothing to drive any more; then whoever
    // was shown last. Strictly after, not alongside, so a resume can tell that somebody else took over.
    private static (bool Awake, long HelloAt) Rank(Device d, long now) => (d.Allowed && now - d.AwakeAt < Silence, d.HelloAt);

    private static Device Get(string id) => Known.TryGetValue(id, out var d) ? d : Known[id] = new Device { Id = id };

    /// <summary>
    /// Checks the rules above with its own clock. No sockets, nobody answers.
    /// </summary>
    public static void SelfTest()
    {
        // Put back exactly what it found.
        var subscribed = Subscribed;
        Subscribed = true;
        _lastAwake = 0;

        if (Environment.TickCount64 < Silence) throw new Exception("이 검사는 켠 지 9초가 지나야 뜻이 있다");
        if (AppConnected) throw new Exception("소식이 없으면 연결된 것이 아니다");

        StayAwake();
        if (!AppConnected) throw new Exception("방금 들었는데 안 깨어 있다고 한다");

        Subscribed = false;
        if (AppConnected) throw new Exception("구독이 없으면 연결된 것이 아니다");

        Subscribed = subscribed;

        // The devices, with their own stopwatch.
        var clock = 100_000L;
        var was = Now;
        Now = () => clock;
        lock (Gate) Known.Clear();
        try
        {
            if (!Admit("pad") || !Admit("phone")) throw new Exception("두 대를 못 받는다");

            // Seated, but nothing has introduced itself yet.
            if (OwnerId is not null) throw new Exception("hello 도 안 쓴 기기가 마우스를 받는다");

            Hello("phone", true, "iPhone", null, 778, 402);
            if (OwnerId is not null) throw new Exception("폰이 마우스를 받는다");

            Hello("pad", false, "iPad", "10.0.0.2", 1180, 768);
            if (OwnerId != "pad") throw new Exception("아이패드가 마우스를 못 받는다");
            if (InputAllowed) throw new Exception("안부도 없는 아이패드에게 마우스를 넘긴다 — 구독이 끝나 잠긴 앱도 hello 는 쓴다");

            Heard("pad", true);
            if (!InputAllowed) throw new Exception("열려 있다는 아이패드에게 마우스를 못 넘긴다");

            Hello("pad", false, "iPad", "10.0.0.3", 1180, 768);
            if (!InputAllowed) throw new Exception("쓰는 중에 hello 를 다시 썼다고 마우스를 거둔다");
            if (Admit("third")) throw new Exception("세 번째 기기가 들어왔다");
            Heard("pad", false);
            if (InputAllowed) throw new Exception("쉬는 중이라는데 마우스를 넘긴다");

            // Being admitted again is not the same as being heard: it must not keep input alive.
            Heard("pad", true);
            clock += 10_000; Admit("pad");
            if (InputAllowed) throw new Exception("발자국만 왔는데 열려 있다고 본다 — 키보드·마우스 서비스가 15초마다 섰다 내렸다");

            Heard("pad", true);
            clock += 10_000;
            Heard("phone", true);
            if (InputAllowed) throw new Exception("조용한 아이패드에게 마우스를 넘긴다");
            if (!Admit("third")) throw new Exception("조용한 기기가 자리를 안 비운다");
            if (OwnerId is not null) throw new Exception("자리를 비운 아이패드가 여전히 주인이다");

            lock (Gate) Known.Clear();

            // Two tablets: the one opened last owns the mouse, until it says it is resting.
            Admit("a"); Hello("a", false, "A", null, 1, 1); Heard("a", true);
            clock += 1;
            Admit("b"); Hello("b", false, "B", null, 1, 1); Heard("b", true);
            if (OwnerId != "b") throw new Exception("마지막으로 연 아이패드가 주인이 아니다");
            Heard("b", false);
            if (OwnerId != "a") throw new Exception("쉬는 아이패드가 주인 자리를 안 넘긴다");
        }
        finally
        {
            Now = was;
            lock (Gate) Known.Clear();
        }

        Console.WriteLine("paired: ok");
    }

    /// <summary>How many devices may hold a seat at once.</summary>
    public const int Limit = 2;

    /// <summary>Where one device stands — what it is, and what it said that it has on screen.</summary>
    private sealed class Device
    {
        public string Id = "";
        public bool? Phone;
        public string? Ip;
        public string Name = L.T("기기", "Device", "デバイス");
        public Screen? Size;
        public bool Allowed = true;
        public long HeardAt, AwakeAt, HelloAt;   // any word · the user in front of it · its introduction
        public bool Seated;
    }

    private sealed record Screen(int Width, int Height);
}
