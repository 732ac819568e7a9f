/// <summary>
/// 유령 키: 한쪽에서 눌린 키·단추가 다른 쪽에서 떼이면, 누른 쪽은 뗌을 영영 못 받아 눌린 채로 남는다.
/// 그래서 뗌(과 누른 채 되풀이되는 누름)은 누름이 간 쪽으로 보낸다. 키는 가상 키 코드, 단추는 VK_LBUTTON 들이다.
/// </summary>
static class Ghost
{
    // 눌린 것마다 그 누름이 간 쪽: true = 아이패드
    static readonly Dictionary<int, bool> Down = new();

    /// <summary>이 누름/뗌이 아이패드로 가야 하는가.</summary>
    internal static bool ToTablet(int key, bool down, bool onTablet)
    {
        lock (Down)
        {
            if (down)
            {
                if (!Down.TryGetValue(key, out var side)) Down[key] = side = onTablet;
                return side;
            }
            if (!Down.TryGetValue(key, out var went)) return onTablet;
            Down.Remove(key);
            return went;
        }
    }

    /// <summary>노트북에서 마우스 단추를 누른 채다(끌기) — 이때 가장자리에 닿아도 넘어가지 않는다.</summary>
    internal static bool ButtonHeldAtHome
    {
        get { lock (Down) return Down.Any(d => d.Key is 0x01 or 0x02 or 0x04 && !d.Value); }
    }

    /// <summary>포인터가 돌아온다: 아이패드에는 모두 뗀 보고가 가므로 그쪽 누름은 잊는다. 잊은 것이 있었는가.</summary>
    internal static bool Home()
    {
        lock (Down)
        {
            var tablet = Down.Where(d => d.Value).Select(d => d.Key).ToList();
            foreach (var key in tablet) Down.Remove(key);
            return tablet.Count > 0;
        }
    }

    public static void SelfTest()
    {
        lock (Down) Down.Clear();
        const int Ctrl = 0xA2, A = 0x41, Left = 0x01;

        // 노트북에서 Ctrl 을 누른 채 넘어가 아이패드에서 뗀다: 뗌은 노트북으로
        if (ToTablet(Ctrl, true, false)) throw new Exception("노트북에서 누른 Ctrl 이 아이패드로 간다");
        if (ToTablet(Ctrl, true, true)) throw new Exception("누른 채 되풀이되는 Ctrl 이 넘어간 뒤 아이패드로 간다");
        if (ToTablet(Ctrl, false, true)) throw new Exception("노트북에서 누른 Ctrl 의 뗌이 아이패드로 간다 — 노트북 Ctrl 이 눌린 채 남는다");

        // 아이패드에서 A 를 누른 채 돌아온다: 모두 뗀 보고로 끝나고, 뒤의 뗌은 노트북 몫
        if (!ToTablet(A, true, true)) throw new Exception("아이패드에 있을 때 누른 A 가 노트북으로 간다");
        if (!ToTablet(A, true, false)) throw new Exception("돌아오기 전 되풀이되는 A 가 노트북으로 샌다");
        if (!Home()) throw new Exception("아이패드에 눌린 A 를 돌아올 때 모른다");
        if (Home()) throw new Exception("이미 뗀 것을 또 떼라 한다");
        if (ToTablet(A, false, false)) throw new Exception("돌아온 뒤의 A 뗌이 아이패드로 간다");

        // 노트북에서 끌던 단추는 넘어가기를 막고, 뗀 뒤에는 막지 않는다
        ToTablet(Left, true, false);
        if (!ButtonHeldAtHome) throw new Exception("노트북에서 끄는 중인데 넘어간다 — 창을 화면 끝에 붙이려다 아이패드로 간다");
        ToTablet(Left, false, false);
        if (ButtonHeldAtHome) throw new Exception("단추를 뗐는데 넘어가지 못한다");

        Console.WriteLine("ghost: ok, 뗌은 누름이 간 쪽으로");
    }
}
