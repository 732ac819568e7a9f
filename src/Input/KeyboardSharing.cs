using System.Runtime.InteropServices;

/// <summary>
/// 포인터가 아이패드에 있는 동안 노트북 키보드를 아이패드로 보낸다(HID 키보드 보고). 노트북 프로그램은 그 키를 못 받는다.
/// 메뉴 키는 아이패드에 없는 키라 아이패드 화면 키보드를 켜고 끄는 데 쓴다.
/// </summary>
static class KeyboardSharing
{
    /// <summary>윈도우식 단축키: Ctrl 이 아이패드의 ⌘ 가 되고 윈도우 키가 control 이 된다. 아니면(맥식) 그대로 보낸다.</summary>
    public static volatile bool WindowsKeys = true;

    [StructLayout(LayoutKind.Sequential)]
    struct KBDLLHOOKSTRUCT
    {
        public int vkCode, scanCode, flags, time;
        public IntPtr dwExtraInfo;
    }

    internal delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

    const int WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104, VK_APPS = 0x5D;

    /// <summary>PointerCrossing 이 WH_KEYBOARD_LL 로 건다. 건 뒤의 훅 손잡이.</summary>
    internal static readonly HookProc Proc = Hook;
    internal static IntPtr Handle;

    static byte _modifiers;
    static readonly List<byte> Pressed = new();
    static Task _sending = Task.CompletedTask;
    static bool _toldNotReady, _appsDown;

    // 가상 키 → HID 키 코드(Keyboard/Keypad 페이지). 보고 지도가 0x65 까지만 받는다.
    static readonly Dictionary<int, byte> Usages = BuildUsages();

    static Dictionary<int, byte> BuildUsages()
    {
        var map = new Dictionary<int, byte>();
        for (int i = 0; i < 26; i++) map['A' + i] = (byte)(0x04 + i);
        for (int i = 1; i <= 9; i++) map['0' + i] = (byte)(0x1D + i);
        map['0'] = 0x27;
        for (int i = 0; i < 12; i++) map[0x70 + i] = (byte)(0x3A + i);   // F1–F12
        for (int i = 1; i <= 9; i++) map[0x60 + i] = (byte)(0x58 + i);   // 숫자판 1–9
        int[] pairs =
        [
            0x0D, 0x28, 0x1B, 0x29, 0x08, 0x2A, 0x09, 0x2B, 0x20, 0x2C, 0xBD, 0x2D, 0xBB, 0x2E, 0xDB, 0x2F,
            0xDD, 0x30, 0xDC, 0x31, 0xBA, 0x33, 0xDE, 0x34, 0xC0, 0x35, 0xBC, 0x36, 0xBE, 0x37, 0xBF, 0x38,
            0x14, 0x39, 0x2C, 0x46, 0x91, 0x47, 0x13, 0x48, 0x2D, 0x49, 0x24, 0x4A, 0x21, 0x4B, 0x2E, 0x4C,
            0x23, 0x4D, 0x22, 0x4E, 0x27, 0x4F, 0x25, 0x50, 0x28, 0x51, 0x26, 0x52, 0x90, 0x53, 0x6F, 0x54,
            0x6A, 0x55, 0x6D, 0x56, 0x6B, 0x57, 0x60, 0x62, 0x6E, 0x63, 0xE2, 0x64,
        ];
        for (int i = 0; i < pairs.Length; i += 2) map[pairs[i]] = (byte)pairs[i + 1];
        return map;
    }

    /// <summary>수식 키의 보고 비트: 왼 Ctrl·Shift·Alt·GUI, 오른 Ctrl·Shift·Alt·GUI 순.</summary>
    static int ModifierBit(int vk) => vk switch
    {
        0xA2 => 0, 0xA0 => 1, 0xA4 => 2, 0x5B => 3, 0xA3 => 4, 0xA1 => 5, 0xA5 => 6, 0x5C => 7, _ => -1
    };

    /// <summary>윈도우식이면 Ctrl 과 GUI(⌘) 를 맞바꾼다.</summary>
    internal static byte Modifiers(byte held, bool windowsKeys) => !windowsKeys ? held
        : (byte)(held & 0x66 | (held & 0x11) << 3 | (held & 0x88) >> 3);

    /// <summary>키 하나가 눌리거나 떼였다. 보고가 바뀌었으면 true(누른 채 되풀이는 바뀌지 않는다).</summary>
    internal static bool Press(int vk, bool down)
    {
        int bit = ModifierBit(vk);
        if (bit >= 0)
        {
            var was = _modifiers;
            _modifiers = down ? (byte)(_modifiers | 1 << bit) : (byte)(_modifiers & ~(1 << bit));
            return was != _modifiers;
        }
        if (!Usages.TryGetValue(vk, out var usage)) return false;
        if (down == Pressed.Contains(usage)) return false;
        if (down) Pressed.Add(usage); else Pressed.Remove(usage);
        return true;
    }

    static void Send() => Send(Modifiers(_modifiers, WindowsKeys), Pressed.Take(6).ToArray());

    // 보고의 차례를 지키려고 앞의 보고가 나간 뒤에 보낸다.
    static void Send(byte modifiers, byte[] keys) =>
        _sending = _sending.ContinueWith(_ => HidPeripheral.KeysAsync(modifiers, keys)).Unwrap();

    static IntPtr Hook(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            var key = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            bool down = (int)wParam is WM_KEYDOWN or WM_SYSKEYDOWN;
            if (Ghost.ToTablet(key.vkCode, down, PointerCrossing.OnTablet))
            {
                Take(key.vkCode, down);
                return (IntPtr)1;
            }
        }
        return CallNextHookEx(Handle, code, wParam, lParam);
    }

    // 아이패드로 가는 키: 노트북에는 안 준다. 키보드가 아직 안 붙었으면 버린다(아이패드를 보며 친 키다).
    static void Take(int vk, bool down)
    {
        if (vk == VK_APPS)
        {
            if (down && !_appsDown) _sending = _sending.ContinueWith(_ => HidPeripheral.ToggleSoftKeyboardAsync()).Unwrap();
            _appsDown = down;   // 누른 채 되풀이는 한 번으로
            return;
        }
        if (!Press(vk, down)) return;
        if (HidPeripheral.KeyboardReady)
        {
            _toldNotReady = false;
            Send();
        }
        else if (!_toldNotReady)
        {
            _toldNotReady = true;
            Console.WriteLine(HidPeripheral.KeyboardComing
                ? "[keys] 키보드가 붙는 중이다 — 아이패드가 구독하기 전의 키는 버린다"
                : "[keys] 아이패드가 키보드를 구독하지 않았다 — 키를 버린다");
        }
    }

    /// <summary>포인터가 돌아온다: 아이패드에 눌린 채 남은 키를 모두 뗀다.</summary>
    internal static void Release()
    {
        bool held = _modifiers != 0 || Pressed.Count > 0;
        _modifiers = 0;
        Pressed.Clear();
        if (held && HidPeripheral.KeyboardReady) Send(0, []);
    }

    public static void SelfTest()
    {
        _modifiers = 0;
        Pressed.Clear();

        if (!Press(0xA2, true) || !Press(0x43, true) || Press(0x43, true))
            throw new Exception("Ctrl+C 가 보고를 바꾸지 않거나, 누른 채 되풀이가 보고를 또 바꾼다");
        if (Modifiers(_modifiers, true) != 0x08 || !Pressed.SequenceEqual(new byte[] { 0x06 }))
            throw new Exception($"윈도우식 Ctrl+C 가 ⌘C 가 아니다(수식 {Modifiers(_modifiers, true):x2}, 키 {string.Join(",", Pressed)})");
        if (Modifiers(_modifiers, false) != 0x01)
            throw new Exception("맥식인데 Ctrl 을 바꿔 보낸다");
        if (Modifiers(0x80, true) != 0x10 || Modifiers(0x44, true) != 0x44)
            throw new Exception("오른쪽 윈도우 키나 Alt 를 잘못 바꾼다");

        Press(0x43, false);
        Press(0xA2, false);
        if (_modifiers != 0 || Pressed.Count != 0) throw new Exception("뗀 키가 보고에 남는다");

        foreach (var (vk, usage) in new[] { (0x0D, 0x28), (0x31, 0x1E), (0x30, 0x27), (0x7B, 0x45), (0x25, 0x50), (0xBF, 0x38) })
            if (!Usages.TryGetValue(vk, out var got) || got != usage)
                throw new Exception($"가상 키 {vk:x2} 가 HID {usage:x2} 가 아니다");
        if (Press(0xFF, true)) throw new Exception("모르는 키가 보고를 바꾼다");

        Console.WriteLine("keys: ok, 윈도우식 Ctrl+C → ⌘C");
    }
}
