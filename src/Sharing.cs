/// 아이패드가 켜고 끄는 공유 스위치 네 개. 공유 칸에 쓰고, 알림으로 다시 읽어 간다.
///   1 클립보드 노트북 → 아이패드   2 클립보드 아이패드 → 노트북
///   4 마우스·키보드 나눠 쓰기(PointerCrossing.Enabled)   8 넷째 — 노트북은 쓰지 않고 앱이 쓴 대로 들고 있다 돌려준다
/// 폰은 키보드·마우스를 받지 않으니 클립보드 두 개만 바꿀 수 있다.
internal static class Sharing
{
    const byte ToTablet = 1, ToLaptop = 2, Input = 4, All = 15;
    const byte PhoneMay = ToTablet | ToLaptop;

    static volatile byte _mask = All;

    public static byte Mask => _mask;

    public static bool ClipboardToTablet => (_mask & ToTablet) != 0;
    public static bool ClipboardToLaptop => (_mask & ToLaptop) != 0;

    public static void Apply(byte want)
    {
        var now = (byte)(want & All);
        if (now == _mask) return;
        _mask = now;
        PointerCrossing.Enabled = (now & Input) != 0;
        Console.WriteLine($"[sharing] 스위치 {Bits(now)} — 클립보드→아이패드 {On(ToTablet)}, 클립보드→노트북 {On(ToLaptop)}, 마우스·키보드 {On(Input)}");

        string On(byte bit) => (now & bit) != 0 ? "켬" : "끔";
    }

    /// 폰이 보낸 바람에서 폰이 바꿀 수 있는 것만 받고, 나머지는 지금 그대로 둔다.
    public static byte FromPhone(byte want) => (byte)((want & PhoneMay) | (_mask & ~PhoneMay & All));

    static string Bits(byte mask) => Convert.ToString(mask, 2).PadLeft(4, '0');

    public static void SelfTest()
    {
        var was = _mask;
        try
        {
            Apply(0b0101);
            if (!ClipboardToTablet || ClipboardToLaptop || !PointerCrossing.Enabled) throw new Exception("sharing: 스위치가 비트와 어긋난다 " + Bits(Mask));
            Apply(0xF2);
            if (PointerCrossing.Enabled) throw new Exception("sharing: 마우스·키보드를 껐는데 넘어간다");
            if (Mask != 0b0010) throw new Exception("sharing: 스위치 네 개 밖의 비트를 받았다 " + Convert.ToString(Mask, 2));
            Apply(All);
            if (FromPhone(0) != 0b1100) throw new Exception("sharing: 폰이 키보드·마우스를 껐다 " + Bits(FromPhone(0)));
            Apply(0b0001);
            if (FromPhone(All) != 0b0011) throw new Exception("sharing: 폰이 키보드·마우스를 켰다 " + Bits(FromPhone(All)));
            Console.WriteLine("sharing: ok");
        }
        finally { _mask = was; PointerCrossing.Enabled = (was & Input) != 0; }
    }
}
