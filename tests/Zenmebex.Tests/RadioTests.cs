using Xunit;

/// 앱의 블루투스 서비스를 라디오 자리 너머의 아이패드로 논다: 이름표, hello 와 페어링, 자리, 영상 주소, 비콘, 다시 광고, HID.
public class RadioTests
{
    const string Service = "0f045fcd-a930-4ad7-ac75-3ca89326b317", ReportMap = "00002a4b-0000-1000-8000-00805f9b34fb", Report = "00002a4d-0000-1000-8000-00805f9b34fb";

    static Agent Ble(Agent? agent = null, params string[] args)
    {
        agent ??= new Agent();
        agent.Start(args.Length == 0 ? new[] { "--ble" } : args).WaitFor("[BLE] advertising service", 60);
        agent.WaitFor("[beacon] a67f6616");
        return agent;
    }

    [Fact]
    public void NameTagIsReadFirstAndTheBeaconRests()
    {
        using var agent = Ble();
        using var pad = new Tablet(agent);
        Assert.Equal("ok " + Tablet.Hex("zenmebex"), pad.Read(Tablet.NameTag));
        agent.WaitFor("[beacon] 쉰다 — 앱이 붙었다");
        Assert.Contains(pad.List(), l => l.StartsWith("beacon Stopped 76 0215a67f6616"));
    }

    [Fact]
    public void HelloPairsOnlyWhenAskedAndWithTheShownNumber()
    {
        using var agent = Ble();
        using var pad = new Tablet(agent);
        Assert.Equal("error 130", pad.SayHello("iPad"));
        Assert.Equal("error 128", pad.SayHello("iPad", pair: true));
        Assert.True(pad.PairingAsked());
        var wrong = ((int.Parse(pad.ShownPin()) + 1) % 1_000_000).ToString("D6");
        Assert.Equal("error 1", pad.Send("passkey " + wrong));
        agent.WaitFor("AuthenticationFailure");
        // 실패를 적은 뒤에 거절을 남기므로, 그 사이의 hello 는 아직 128(페어링 중)이다.
        string again;
        for (var until = DateTime.UtcNow.AddSeconds(5); (again = pad.SayHello("iPad", pair: true)) == "error 128" && DateTime.UtcNow < until;) Thread.Sleep(100);
        Assert.Equal("error 129", again);

        using var other = new Tablet(agent, name: "iPad Air");
        Assert.Equal("ok", other.PairAndHello("iPad Air"));
        agent.WaitFor("Paired with 'iPad Air' (pad)");
        Assert.Contains(other.DeviceId + "\tpad\tEncryptionAndAuthentication", File.ReadAllText(Path.Combine(agent.Home, "zenmebex-radio", "bonds.txt")));
    }

    [Fact]
    public void TwoSeatsAndThePhoneGetsNoMouse()
    {
        using var agent = Ble();
        using var phone = new Tablet(agent, "phone", "iPhone", bonded: true);
        Assert.Equal("ok", phone.SayHello("iPhone", "phone"));
        agent.WaitFor("[hid] 폰이다");
        Assert.Equal("ok", phone.Send("subscribe " + Report));
        using var pad = new Tablet(agent, bonded: true);
        Assert.Equal("ok", pad.SayHello("iPad"));
        Assert.Equal("ok", pad.Send("subscribe " + Report));
        agent.WaitFor($"주인에게만 보낸다 ({pad.DeviceId})");
        Assert.DoesNotContain($"주인에게만 보낸다 ({phone.DeviceId})", agent.Output);

        using var third = new Tablet(agent, name: "iPad mini", bonded: true);
        Assert.Equal("error 17", third.SayHello("iPad mini"));
        Assert.Equal("error 17", third.Read(Tablet.Video));
        using var stranger = new Tablet(agent, name: "iPad Pro");
        Assert.Equal("error 128", stranger.Read(Tablet.Video));
    }

    [Fact]
    public void BeaconCarriesTheNumberTheAppReadsAndFlipsOnceTheAppWatchesTwo()
    {
        const string iBeacon = "beacon Started 76 0215a67f66169d8147d5bbbf8dd83ae1699b";
        using (var first = Ble())
        {
            using var pad = new Tablet(first, bonded: true);
            var number = pad.Read(Tablet.BeaconNumber).Substring(3);
            Assert.Contains(iBeacon + number + "c5", pad.List());
            Assert.Equal("ok", pad.SayHello("iPad", beacons: 2));
            first.WaitFor("다음에 켤 때부터 번갈아 낸다");
        }
        // 그렇게 남긴 설정(번호 0x307C1234, 짝)으로 켜면 알려 준 번호의 끝 비트를 뒤집어 낸다.
        using var again = new Agent();
        Directory.CreateDirectory(again.DataDir);
        File.WriteAllText(Path.Combine(again.DataDir, "settings.json"), "{\"BeaconId\": 813437492, \"BeaconPairs\": true, \"BeaconFlip\": false}");
        using var tablet = new Tablet(Ble(again, "/autostart"));
        Assert.Equal("ok 307c1234", tablet.Read(Tablet.BeaconNumber));
        Assert.Contains(iBeacon + "307d1234c5", tablet.List());
    }

    [Fact]
    public void AdvertisementEndedByAConnectionIsStartedAgain()
    {
        using var agent = Ble();
        using var pad = new Tablet(agent);
        Assert.Contains($"service {Service} Stopped", pad.List());
        agent.WaitFor("[BLE] advertisement had stopped; started it again", 15);
        Assert.Contains($"service {Service} Started", pad.List());
    }

    [Fact]
    public void PairInfoListsTheBondAndResetRemovesIt()
    {
        using var agent = new Agent();
        Tablet.Bond(agent, "a4:83:e7:00:00:09", "pad", "iPad");
        Assert.Equal(0, agent.Start("--pair-info").Wait());
        Assert.Contains("[LE] iPad: paired=True, protection=EncryptionAndAuthentication", agent.Output);
        Assert.Equal(0, agent.Start("--reset").Wait());
        Assert.Contains("블루투스 페어링 지움: iPad", agent.Output);
        var before = agent.Output.Length;
        Assert.Equal(0, agent.Start("--pair-info").Wait());
        Assert.DoesNotContain("[LE]", agent.Output.Substring(before));
    }

    [Fact]
    public void HidTestDemoWalksThePointerForTheSubscriber()
    {
        using var agent = new Agent().Start("--hid-test", "--demo");
        agent.WaitFor("[hid] holding");
        using var pad = new Tablet(agent);
        var map = pad.Read(ReportMap);
        Assert.StartsWith("ok 05010902a101", map);
        Assert.Equal("ok " + map.Substring(3 + 2 * 22), pad.Read(ReportMap + " 22"));   // 긴 맵은 오프셋부터 나눠 읽는다
        Assert.Equal("ok", pad.Send("subscribe " + Report));
        Assert.NotNull(pad.WaitNotify(n => n.EndsWith(" 00060000")));
        Assert.NotNull(pad.WaitNotify(n => n.EndsWith(" 00000600")));
    }

    [Fact]
    public void SettingsWindowFindsConnectsAndRemovesTheIPad()
    {
        using var agent = new Agent();
        Directory.CreateDirectory(agent.DataDir);
        File.WriteAllText(Path.Combine(agent.DataDir, "settings.json"), "{\"Language\": 2}");
        Ble(agent, "/restart");   // 창이 보이는 시작, 설정이 있어 처음 안내 대신 업데이트 안내가 뜬다
        Click("^OK$");
        using var pad = new Tablet(agent, name: "Kim's iPad");
        Click("^Settings$");
        Click("^Find$");
        var firstScan = DateTime.UtcNow;
        agent.WaitFor("[pair] scanning for tablets");
        for (int i = 0; !pad.PairingAsked(1); i++)   // 찾은 목록이 채워지면 [Connect] 가 건다
            if (i < 10) Click("^Connect$"); else throw new TimeoutException(agent.Output);
        Assert.Equal("ok", pad.Send("passkey " + pad.ShownPin()));
        agent.WaitFor("Kim's iPad: Paired");
        Assert.True(Window("^Connected\\. Push the mouse") != null, "연결됐다는 말이 찾기 안내에 덮였다:\n" + agent.Output);
        Click("^Remove iPad pairing$");
        agent.WaitFor("[pair] unpair Kim's iPad: Unpaired");

        // 1분 안에 다시 찾으면, 앞의 찾기가 건 1분이 다시 찾기를 끄지 않는다.
        Click("^Find$");
        Thread.Sleep(firstScan.AddSeconds(63) - DateTime.UtcNow);
        Assert.True(Window("^Stop$", 1) != null, "다시 찾기가 앞의 찾기의 1분에 꺼졌다:\n" + agent.Output);
    }

    /// <summary>Mono 는 컨트롤마다 글자를 이름으로 단 X 창을 둔다: 보이는 것을 찾는다(seconds 초 안에 없으면 null).</summary>
    static string? Window(string name, int seconds = 15)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); ; Thread.Sleep(200))
        {
            using var search = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdotool", $"search --onlyvisible --name \"{name}\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
            var id = search.StandardOutput.ReadToEnd().Split('\n')[0].Trim();
            search.WaitForExit();
            if (id.Length > 0) return id;
            if (DateTime.UtcNow > until) return null;
        }
    }

    /// <summary>보이는 것을 찾아 누른다.</summary>
    static void Click(string name)
    {
        var id = Window(name) ?? throw new TimeoutException(name + " 이(가) 보이지 않는다");
        System.Diagnostics.Process.Start("xdotool", $"mousemove --window {id} 5 5 click 1")!.WaitForExit();
        Thread.Sleep(500);
    }
}
