using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// 포인터를 아이패드 쪽 화면 끝까지 밀면 아이패드로 넘어간다: 노트북 커서는 화면 가운데에 숨겨 붙들고,
/// 움직임(감도만큼)·단추·휠은 HID 마우스 보고로 주인 아이패드에 간다. 아이패드 안에서 노트북 쪽 끝 너머로 되밀면 돌아온다.
/// 저수준 마우스·키보드 훅은 이 STA 스레드의 메시지 루프에서 불린다.
/// </summary>
static class PointerCrossing
{
    public static volatile bool OnTablet;
    public static volatile bool TabletOnLeft;

    /// <summary>마우스·키보드를 아이패드와 나눠 쓴다(꺼지면 끝에 닿아도 넘어가지 않는다).</summary>
    public static volatile bool Enabled = true;

    static volatile int _sensitivity = 100;

    /// <summary>노트북 움직임을 아이패드 보고로 옮길 때의 배율(%), 40–300.</summary>
    public static int SensitivityPercent
    {
        get => _sensitivity;
        set => _sensitivity = Math.Clamp(value, 40, 300);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct MSLLHOOKSTRUCT
    {
        public Point pt;
        public int mouseData, flags, time;
        public IntPtr dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct MSG
    {
        public IntPtr hwnd;
        public int message;
        public IntPtr wParam, lParam;
        public int time;
        public Point pt;
    }

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    static extern IntPtr SetWindowsHookEx(int idHook, KeyboardSharing.HookProc proc, IntPtr module, int threadId);

    [DllImport("user32.dll")]
    static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    static extern int GetMessage(out MSG msg, IntPtr window, int first, int last);

    [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
    static extern IntPtr DispatchMessage(ref MSG msg);

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode)]
    static extern IntPtr CreateWindowEx(int exStyle, string className, string? name, int style, int x, int y,
        int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    static extern bool DestroyWindow(IntPtr window);

    [DllImport("user32.dll")]
    static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    static extern int ShowCursor(bool show);

    const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, WM_QUIT = 0x12, WM_INPUT = 0xFF, WM_MOUSEMOVE = 0x200,
        WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, WM_RBUTTONDOWN = 0x204, WM_RBUTTONUP = 0x205,
        WM_MBUTTONDOWN = 0x207, WM_MBUTTONUP = 0x208, WM_MOUSEWHEEL = 0x20A;
    static readonly IntPtr HWND_MESSAGE = new(-3);

    // 돌아올 때 커서를 끝에서 이만큼 안쪽에 둔다 — 바로 다시 넘어가지 않게
    const int Inset = 8;

    static readonly KeyboardSharing.HookProc MouseProc = Mouse;
    static IntPtr _mouseHook, _sink;
    static Thread? _thread;

    static int _width, _height;          // 아이패드 화면(포인트)
    static Point _held;                  // 아이패드에 있는 동안 노트북 커서를 붙든 자리
    static double _x, _y;                // 아이패드 안의 자리: 넘어간 쪽 끝이 x = 0
    static double _restX, _restY;        // 감도로 옮기고 남은 조각
    static int _wheelRest, _gestureWheel;
    static long _touches;
    static byte _buttons;
    static string? _refused;

    // 보낼 마우스 보고: 단추가 바뀌면 새 보고, 그 사이 움직임·휠은 마지막 보고에 모은다.
    sealed class Report
    {
        public int Dx, Dy, Wheel;
        public byte Buttons;
        public bool Whole;   // 끝으로 미는 보고는 사용자 움직임과 합치지 않는다
    }

    static readonly List<Report> Pending = new();
    static readonly SemaphoreSlim Wake = new(0);

    // 링크가 보고 하나를 받는 데 걸리는 시간(ms): 이보다 자주 보내면 쌓여서 늦는다.
    const double DefaultRateMs = 15, FastestMs = 7.5, SlowestMs = 60;
    static double _rateMs = DefaultRateMs;

    public static void Run(int width, int height)
    {
        (_width, _height) = (width, height);
        _thread = Thread.CurrentThread;
        _sink = CreateWindowEx(0, "Message", null, 0, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        TouchpadFingers.Register(_sink);
        _mouseHook = SetWindowsHookEx(WH_MOUSE_LL, MouseProc, IntPtr.Zero, 0);
        KeyboardSharing.Handle = SetWindowsHookEx(WH_KEYBOARD_LL, KeyboardSharing.Proc, IntPtr.Zero, 0);
        if (_mouseHook == IntPtr.Zero || KeyboardSharing.Handle == IntPtr.Zero)
        {
            Console.WriteLine($"[cross] 마우스·키보드 훅을 못 걸었다({Marshal.GetLastWin32Error()}) — 아이패드로 넘어갈 수 없다");
            return;
        }
        Console.WriteLine($"[cross] 포인터를 지켜본다 — 아이패드는 {(TabletOnLeft ? "왼쪽" : "오른쪽")}, {width}x{height}, 감도 {SensitivityPercent}%");
        Task.Run(SendAsync);

        while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
        {
            if (msg.message == WM_INPUT && TouchpadFingers.TryHandle(msg.lParam)) Glide();
            DispatchMessage(ref msg);
        }

        if (OnTablet) Home("끝낸다");
        UnhookWindowsHookEx(_mouseHook);
        UnhookWindowsHookEx(KeyboardSharing.Handle);
        DestroyWindow(_sink);
        Console.WriteLine("[cross] 포인터를 그만 지켜본다");
    }

    /// <summary>훅 스레드를 끝내고(커서를 돌려놓고) 기다린다.</summary>
    public static void Shutdown()
    {
        var thread = _thread;
        if (thread == null || thread == Thread.CurrentThread) return;
        _thread = null;
        PostMessage(_sink, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        thread.Join(1000);
    }

    /// <summary>새 아이패드가 hello 했다: 링크 박자가 다를 수 있으니 다시 잰다.</summary>
    public static void ForgetRate() => _rateMs = DefaultRateMs;

    internal static double Learn(double rateMs, double tookMs) => Math.Clamp(rateMs * 0.8 + tookMs * 0.2, FastestMs, SlowestMs);

    static IntPtr Mouse(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0 && Take((int)wParam, Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam))) return (IntPtr)1;
        return CallNextHookEx(_mouseHook, code, wParam, lParam);
    }

    /// <summary>아이패드로 가는 입력이면 삼킨다(true).</summary>
    static bool Take(int message, MSLLHOOKSTRUCT m)
    {
        // 가상 키 VK_LBUTTON 1, VK_RBUTTON 2, VK_MBUTTON 4 는 HID 단추 비트와 같다
        int button = message switch
        {
            WM_LBUTTONDOWN or WM_LBUTTONUP => 1, WM_RBUTTONDOWN or WM_RBUTTONUP => 2,
            WM_MBUTTONDOWN or WM_MBUTTONUP => 4, _ => 0
        };
        bool down = message is WM_LBUTTONDOWN or WM_RBUTTONDOWN or WM_MBUTTONDOWN;

        if (OnTablet && Refusal() is { } why)
        {
            Home(why);
            return true;
        }
        if (!OnTablet)
        {
            if (button != 0) Ghost.ToTablet(button, down, false);
            return message == WM_MOUSEMOVE && AtEdge(m.pt, SystemInformation.VirtualScreen, TabletOnLeft) && Enter(m.pt);
        }

        if (message == WM_MOUSEMOVE) Move(m.pt.X - _held.X, m.pt.Y - _held.Y);
        else if (message == WM_MOUSEWHEEL) Wheel(m.mouseData >> 16);
        else if (button != 0)
        {
            if (!Ghost.ToTablet(button, down, true)) return false;   // 노트북에서 누른 단추의 뗌
            _buttons = (byte)(down ? _buttons | button : _buttons & ~button);
            Queue(0, 0, 0);
        }
        return true;
    }

    internal static bool AtEdge(Point at, Rectangle screen, bool tabletOnLeft) =>
        tabletOnLeft ? at.X <= screen.Left : at.X >= screen.Right - 1;

    static string? Refusal() =>
        !Enabled ? "마우스·키보드 나눠 쓰기가 꺼져 있다"
        : !HidPeripheral.HasSubscriber ? "아무 기기도 마우스를 구독하지 않았다"
        : !HidPeripheral.OwnerListening ? "주인 아이패드가 마우스를 구독하지 않았다"
        : !HidPeripheral.Published ? "키보드·마우스 서비스가 서지 않았다"
        : !PairedDevice.InputAllowed ? "아이패드 앱이 열려 있지 않다"
        : null;

    static bool Enter(Point at)
    {
        if (Ghost.ButtonHeldAtHome) return false;
        var why = Refusal();
        if (why != _refused && why != null) Console.WriteLine("[cross] 아이패드로 못 넘어간다 — " + why);
        _refused = why;
        if (why != null) return false;

        if (PairedDevice.Points is { } points) (_width, _height) = points;
        var screen = SystemInformation.VirtualScreen;
        _x = 0;
        _y = (at.Y - screen.Top) * (double)_height / screen.Height;
        _restX = _restY = 0;
        var primary = Screen.PrimaryScreen.Bounds;
        _held = new Point(primary.Left + primary.Width / 2, primary.Top + primary.Height / 2);
        SetCursorPos(_held.X, _held.Y);
        ShowCursor(false);
        OnTablet = true;
        HidPeripheral.KeyboardWanted(true);

        // 아이패드 포인터를 넘어간 쪽 끝으로 밀어 둔다: 자리는 그 끝에서부터 센다
        lock (Pending)
            for (int left = _width + 127; left > 0; left -= 127)
                Pending.Add(new Report { Dx = (TabletOnLeft ? 1 : -1) * Math.Min(127, left), Buttons = _buttons, Whole = true });
        Wake.Release();
        Console.WriteLine($"[cross] 아이패드로 넘어갔다 ({at.X},{at.Y}) — 키보드·마우스가 아이패드로 간다");
        return true;
    }

    static void Move(int dx, int dy)
    {
        int percent = SensitivityPercent;
        int sx = Scaled(ref _restX, dx, percent), sy = Scaled(ref _restY, dy, percent);
        _x = Across(_x, sx, TabletOnLeft, _width);
        if (_x < 0)
        {
            Home("노트북 쪽 끝 너머로 되밀었다");
            return;
        }
        _y = Math.Clamp(_y + sy, 0, _height);
        if (sx != 0 || sy != 0) Queue(sx, sy, 0);
    }

    /// <summary>움직임을 감도만큼 옮긴다. 정수로 못 보낸 조각은 다음 움직임에 보탠다.</summary>
    internal static int Scaled(ref double rest, int delta, int percent)
    {
        rest += delta * percent / 100.0;
        int whole = (int)rest;
        rest -= whole;
        return whole;
    }

    /// <summary>아이패드 안에서 넘어간 쪽 끝으로부터의 거리. 아이패드 너머 끝에서는 멈추고, 0 아래는 노트북 쪽으로 되민 것.</summary>
    internal static double Across(double x, int dx, bool tabletOnLeft, int width) => Math.Min(x + (tabletOnLeft ? -dx : dx), width);

    static void Wheel(int delta)
    {
        // 터치패드 손짓마다 휠을 얼마나 돌렸는지 센다 — 떼고 미끄러질 때의 배율이다
        if (TouchpadFingers.Touches != _touches) (_touches, _gestureWheel) = (TouchpadFingers.Touches, 0);
        _gestureWheel += delta;
        _wheelRest += delta;
        int ticks = _wheelRest / 120;
        _wheelRest -= ticks * 120;
        if (ticks != 0) Queue(0, 0, ticks);
    }

    // 두 손가락으로 쓸고 떼면 아이패드 휠이 조금 더 돌다 멎는다(터치패드를 읽을 때만).
    static void Glide()
    {
        if (!TouchpadFingers.TakeLift(out var velocity, out var net, out var abs) || !OnTablet) return;
        // 오가며 문지른 손짓은 미끄러지지 않는다
        if (Math.Abs(net) < 1 || abs > 1.5 * Math.Abs(net) || _gestureWheel == 0) return;
        double perSecond = velocity * _gestureWheel / 120.0 / net;
        long touches = TouchpadFingers.Touches;
        Task.Run(async () =>
        {
            double rest = 0;
            while (Math.Abs(perSecond) >= 2 && OnTablet && TouchpadFingers.Touches == touches)
            {
                rest += perSecond * 0.016;
                int ticks = (int)rest;
                rest -= ticks;
                if (ticks != 0) Queue(0, 0, ticks);
                perSecond *= 0.94;
                await Task.Delay(16);
            }
        });
    }

    static void Home(string why)
    {
        OnTablet = false;
        lock (Pending) Pending.Clear();
        if (_buttons != 0)
        {
            _buttons = 0;
            Queue(0, 0, 0);
        }
        Ghost.Home();
        KeyboardSharing.Release();
        HidPeripheral.KeyboardWanted(false);
        RadioPace.BluetoothMouseMoved = false;

        var screen = SystemInformation.VirtualScreen;
        SetCursorPos(TabletOnLeft ? screen.Left + Inset : screen.Right - 1 - Inset,
            screen.Top + (int)(_y * screen.Height / Math.Max(1, _height)));
        ShowCursor(true);
        Console.WriteLine("[cross] 노트북으로 돌아왔다 — " + why);
    }

    static void Queue(int dx, int dy, int wheel)
    {
        lock (Pending)
        {
            var last = Pending.LastOrDefault();
            if (last == null || last.Whole || last.Buttons != _buttons) Pending.Add(last = new Report { Buttons = _buttons });
            last.Dx += dx;
            last.Dy += dy;
            last.Wheel += wheel;
        }
        Wake.Release();
    }

    static sbyte Part(ref int value)
    {
        int part = Math.Clamp(value, -127, 127);
        value -= part;
        return (sbyte)part;
    }

    static async Task SendAsync()
    {
        while (true)
        {
            await Wake.WaitAsync();
            while (true)
            {
                sbyte dx, dy, wheel;
                byte buttons;
                lock (Pending)
                {
                    if (Pending.Count == 0) break;
                    var report = Pending[0];
                    (dx, dy, wheel, buttons) = (Part(ref report.Dx), Part(ref report.Dy), Part(ref report.Wheel), report.Buttons);
                    if (report.Dx == 0 && report.Dy == 0 && report.Wheel == 0) Pending.RemoveAt(0);
                }
                var watch = Stopwatch.StartNew();
                await HidPeripheral.MoveAsync(dx, dy, buttons, wheel);
                if (OnTablet && (dx != 0 || dy != 0)) RadioPace.BluetoothMouseMoved = true;
                _rateMs = Learn(_rateMs, watch.Elapsed.TotalMilliseconds);
                var wait = _rateMs - watch.Elapsed.TotalMilliseconds;
                if (wait >= 1) await Task.Delay((int)wait);
            }
        }
    }

    public static void SelfTest()
    {
        var was = SensitivityPercent;
        SensitivityPercent = 20;
        if (SensitivityPercent != 40) throw new Exception($"감도 20% 를 {SensitivityPercent}% 로 둔다(40–300)");
        SensitivityPercent = 500;
        if (SensitivityPercent != 300) throw new Exception($"감도 500% 를 {SensitivityPercent}% 로 둔다(40–300)");
        SensitivityPercent = was;

        // 느린 감도에서 한 픽셀씩 움직여도 버려지지 않는다
        double rest = 0;
        int sum = 0;
        for (int i = 0; i < 10; i++) sum += Scaled(ref rest, -1, 40);
        if (sum != -4) throw new Exception($"감도 40% 로 왼쪽 10픽셀이 {sum} 이 됐다(-4 이어야)");
        rest = sum = 0;
        for (int i = 0; i < 4; i++) sum += Scaled(ref rest, 1, 250);
        if (sum != 10) throw new Exception($"감도 250% 로 4픽셀이 {sum} 이 됐다(10 이어야)");

        var screen = new Rectangle(0, 0, 1920, 1080);
        if (!AtEdge(new Point(1919, 500), screen, false) || AtEdge(new Point(1918, 500), screen, false)
            || !AtEdge(new Point(0, 500), screen, true) || AtEdge(new Point(1919, 500), screen, true))
            throw new Exception("아이패드 쪽이 아닌 끝에서 넘어가거나, 아이패드 쪽 끝에서 안 넘어간다");

        // 오른쪽 아이패드: 들어가며 오른쪽, 너머 끝에서 멈추고, 간 만큼보다 더 되밀어야 돌아온다
        double x = Across(0, 300, false, 1180);
        if (x != 300 || Across(x, 2000, false, 1180) != 1180) throw new Exception("아이패드 너머 끝에서 멈추지 않는다");
        if (Across(x, -300, false, 1180) < 0) throw new Exception("간 만큼만 되밀었는데 돌아온다");
        if (Across(x, -301, false, 1180) >= 0) throw new Exception("노트북 쪽 끝 너머로 되밀었는데 안 돌아온다");
        if (Across(0, -10, true, 1180) != 10 || Across(10, 11, true, 1180) >= 0)
            throw new Exception("왼쪽 아이패드에서 방향을 거꾸로 잰다");

        // 박자: 느린 링크에 맞춰 늦추고, 잊으면 처음 박자로
        double rate = DefaultRateMs;
        for (int i = 0; i < 30; i++) rate = Learn(rate, 40);
        if (rate < 35 || Learn(rate, 1000) > SlowestMs || Learn(FastestMs, 0) < FastestMs)
            throw new Exception($"보고 박자를 못 배운다({rate:F1}ms)");
        _rateMs = rate;
        ForgetRate();
        if (_rateMs != DefaultRateMs) throw new Exception("새 아이패드인데 옛 박자를 쓴다");

        Console.WriteLine("cross: ok, 끝·되밀기·감도·박자");
    }
}
