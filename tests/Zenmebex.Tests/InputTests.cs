using System.Diagnostics;
using System.Net.Sockets;
using Xunit;

/// 노트북 마우스·키보드를 아이패드로: 화면 끝을 넘어가고(xdotool), 라디오 쪽 아이패드가 HID 보고를 받고, 되밀면 돌아온다.
public class InputTests
{
    const string HidReport = "00002a4d-0000-1000-8000-00805f9b34fb";

    [Fact]
    public void InputTestRunsTheSelfTests()
    {
        var (code, output) = Agent.Run("--input-test");
        Assert.True(code == 0, output);
        Assert.Contains("cross: ok", output);
        Assert.Contains("touchpad lift: ok", output);
        Assert.Contains("keys: ok", output);
        Assert.Contains("ghost: ok", output);
    }

    [Fact]
    public void PointerCrossesToTheTabletTypesThereAndComesBack()
    {
        using var agent = new Agent();
        agent.Start("/autostart");
        agent.WaitFor("[BLE] advertising service", 60);
        agent.WaitFor("[cross] 포인터를 지켜본다", 60);
        using var tablet = new Tablet(agent);
        Assert.Equal("ok", tablet.PairAndHello());
        agent.WaitFor("[hid] 다시 세웠다");   // 페어링 뒤 HID 서비스를 새로 세운다: 그 칸을 구독한다
        var reports = new HashSet<string>();
        Subscribe(tablet, reports);
        var width = int.Parse(Xdotool("getdisplaygeometry").Split(' ')[0]);

        // 앱이 열려 있다고 말하기 전에는 끝에 닿아도 노트북에 남는다
        Xdotool("mousemove 100 500");
        Xdotool($"mousemove {width - 1} 500");
        agent.WaitFor("[cross] 아이패드로 못 넘어간다 — 아이패드 앱이 열려 있지 않다");
        Assert.False(PointerCrossing());

        Xdotool("mousemove 100 500");
        Assert.Equal("ok", tablet.Write(Tablet.Awake, "\u0001"));
        Xdotool($"mousemove {width - 1} 500");
        agent.WaitFor("[cross] 아이패드로 넘어갔다");
        agent.WaitFor("[hid] 키보드를 붙인다");
        Subscribe(tablet, reports);
        agent.WaitFor("[hid] keyboard subscribers: 1");
        Assert.Equal("ok", tablet.Write(Tablet.Awake, "\u0001"));

        // 움직임은 마우스 보고로 가고 노트북 커서는 붙들린 채다
        var held = Xdotool("getmouselocation");
        Xdotool("mousemove_relative -- 40 0");
        Assert.NotNull(tablet.WaitNotify(line => line.EndsWith(" 00280000")));
        Assert.Equal(held, Xdotool("getmouselocation"));
        Xdotool("click 1");
        Assert.NotNull(tablet.WaitNotify(line => line.EndsWith(" 01000000")));
        Assert.NotNull(tablet.WaitNotify(line => line.EndsWith(" 00000000")));

        // 키는 키보드 보고로: a, 윈도우식 Ctrl+C 는 ⌘C
        Xdotool("type a");
        Assert.NotNull(tablet.WaitNotify(line => line.EndsWith(" 0000040000000000")));
        Assert.NotNull(tablet.WaitNotify(line => line.EndsWith(" 0000000000000000")));
        Xdotool("key ctrl+c");
        Assert.NotNull(tablet.WaitNotify(line => line.EndsWith(" 0800060000000000")));
        Xdotool("key Menu");   // 아이패드에 없는 메뉴 키: 화면 키보드 키를 눌렀다 뗀다
        Assert.NotNull(tablet.WaitNotify(line => line.EndsWith(" 01")));
        Assert.NotNull(tablet.WaitNotify(line => line.EndsWith(" 00")));

        // 간 만큼보다 더 되밀면 노트북으로, 아이패드 쪽 끝 안쪽에
        Xdotool("mousemove_relative -- -100 0");
        agent.WaitFor("[cross] 노트북으로 돌아왔다 — 노트북 쪽 끝 너머로 되밀었다");
        Assert.StartsWith($"x:{width - 9} ", Xdotool("getmouselocation"));

        bool PointerCrossing() => agent.Output.Contains("[cross] 아이패드로 넘어갔다");
    }

    [Fact]
    public void RadioPaceSlowsThePhoneAndHurriesTheMouseWhileThePointerIsOnTheTablet()
    {
        using var agent = new Agent();
        agent.Start("/autostart");
        agent.WaitFor("[cross] 포인터를 지켜본다", 60);
        using var phone = new Tablet(agent, "phone", "iPhone");
        agent.WaitFor("[pace] iPhone: 폰 — 천천히 돌아 달라고 부탁했다(Success)");
        agent.WaitFor("[radio] iPhone: 연결 간격 120.00ms");
        using var mouse = new Tablet(agent, "mouse", "Mouse");
        using var tablet = CrossToTheTablet(agent);
        Assert.Equal("ok", tablet.Send("subscribe " + Tablet.Nudge));   // 앱이 붙어 있다
        Xdotool("mousemove_relative -- 40 0");
        agent.WaitFor("[pace] Mouse: 박자 30.00ms — 아이패드와 맞춰 달라고 부탁했다(Success)");
        agent.WaitFor("[radio] Mouse: 연결 간격 7.50ms");
        Xdotool("mousemove_relative -- -200 0");
        agent.WaitFor("[cross] 노트북으로 돌아왔다");
        agent.WaitFor("[pace] 박자 부탁을 놓는다 — 블루투스 마우스로 아이패드를 쓰지 않는다");
        agent.WaitFor("[radio] Mouse: 연결 간격 30.00ms");
        Assert.DoesNotContain("[radio] iPhone: 연결 간격 30.00ms", agent.Output);   // 폰은 느린 박자 그대로
    }

    // 두 손가락으로 휠을 돌리다 움직이며 떼면 아이패드 휠이 조금 더 돌다 멎는다. 멈췄다 떼면 그대로 멎는다.
    [Fact]
    public void TwoFingerScrollLiftedWhileMovingGlidesOnTheTablet()
    {
        using var agent = new Agent();
        agent.Start("/autostart");
        agent.WaitFor("[touchpad] 터치패드 손가락을 받는다", 60);
        using var tablet = CrossToTheTablet(agent);
        using var pad = new TcpClient("127.0.0.1", agent.TouchpadPort);
        var fingers = new StreamWriter(pad.GetStream()) { AutoFlush = true, NewLine = "\n" };

        var glide = Scroll(tablet, fingers, 1, stopFirst: false);
        Assert.True(glide.Count > 0, "떼고 나서 휠이 돌지 않았다:\n" + agent.Output);
        Assert.All(glide, wheel => Assert.True(wheel < 0, $"휠과 거꾸로 미끄러졌다({wheel})"));
        Assert.Null(tablet.WaitNotify(IsWheel, 1));   // 스스로 멎었다

        Assert.Empty(Scroll(tablet, fingers, 3, stopFirst: true));
    }

    /// 손가락 id, id+1 로 닿아 휠을 아래로 세 칸 돌리고, 아래로 쓸다(stopFirst 면 멈췄다가) 뗀다. 뗀 뒤 아이패드가 받은 휠 값들.
    static List<int> Scroll(Tablet tablet, StreamWriter fingers, int id, bool stopFirst)
    {
        void Frame(int y) { fingers.WriteLine($"frame {id},400,{y},1 {id + 1},600,{y},1"); Thread.Sleep(8); }
        Frame(1000);
        Thread.Sleep(200);
        for (int i = 0; i < 3; i++)
        {
            Xdotool("click 5");
            Assert.NotNull(tablet.WaitNotify(IsWheel));
        }
        for (int y = 1000; y <= 1400; y += 16) Frame(y);
        for (int i = 0; stopFirst && i < 15; i++) Frame(1400);
        fingers.WriteLine("frame");
        var wheels = new List<int>();
        for (string? line; (line = tablet.WaitNotify(IsWheel, 2)) != null;) wheels.Add((sbyte)Convert.ToByte(line.Substring(line.Length - 2), 16));
        return wheels;
    }

    /// 마우스 보고(단추·x·y·휠 4바이트) 가운데 휠이 돈 것.
    static bool IsWheel(string line) => line.Split(' ')[2] is { Length: 8 } report && !report.EndsWith("00");

    /// 아이패드를 짝지어 앱을 열고 마우스를 구독한 뒤, 포인터를 오른쪽 끝 너머로 민다.
    static Tablet CrossToTheTablet(Agent agent)
    {
        var tablet = new Tablet(agent);
        Assert.Equal("ok", tablet.PairAndHello());
        agent.WaitFor("[hid] 다시 세웠다");
        Subscribe(tablet, new HashSet<string>());
        Assert.Equal("ok", tablet.Write(Tablet.Awake, "\u0001"));
        var width = int.Parse(Xdotool("getdisplaygeometry").Split(' ')[0]);
        Xdotool("mousemove 100 500");
        Xdotool($"mousemove {width - 1} 500");
        agent.WaitFor("[cross] 아이패드로 넘어갔다");
        return tablet;
    }

    /// 아이패드처럼 HID 보고 칸을 모두 구독한다(마우스 4바이트, 키보드 8바이트, 화면 키보드 키 1바이트).
    static void Subscribe(Tablet tablet, HashSet<string> done)
    {
        foreach (var line in tablet.List().Where(l => l.StartsWith("char ") && l.Contains(HidReport)))
            if (done.Add(line.Split(' ')[1]))
                Assert.Equal("ok", tablet.Send("subscribe " + line.Split(' ')[1]));
    }

    static string Xdotool(string args)
    {
        using var process = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        Thread.Sleep(100);
        return output;
    }
}
