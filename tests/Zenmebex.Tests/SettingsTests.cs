using System.Diagnostics;
using Xunit;

/// 설정·기록·공유 스위치·--reset, 그리고 설치 자리(Setup).
public class SettingsTests
{
    static string Settings(Agent agent) => Path.Combine(agent.DataDir, "settings.json");

    static void Until(Func<bool> done, Agent agent, int seconds = 20)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(100))
            if (DateTime.UtcNow > until) throw new TimeoutException(agent.Output);
    }

    [Fact]
    public void WhatTheTabletSwitchesIsKeptAcrossARestart()
    {
        // /restart: 설치 자리로 옮기지 않고 그 자리에서 켠다.
        string saved;
        using (var first = new Agent().Start("/restart"))
        {
            first.WaitFor("[BLE] advertising");
            using var pad = new Tablet(first, bonded: true);
            Assert.Equal("ok", pad.SayHello("iPad"));
            // 스위치 1111, 감도 17(170%), 단축키 맥식
            Assert.Equal("ok", pad.Send($"write {Tablet.Sharing} 0f1100"));
            Until(() => File.Exists(Settings(first)) && File.ReadAllText(Settings(first)).Contains("\"SensitivityPercent\": 170"), first);
            saved = File.ReadAllText(Settings(first));
            Assert.Contains("\"WindowsKeys\": false", saved);
        }
        using var again = new Agent();
        Directory.CreateDirectory(again.DataDir);
        File.WriteAllText(Settings(again), saved);
        again.Start("/autostart").WaitFor("[BLE] advertising");
        using var tablet = new Tablet(again);
        Assert.Equal("ok", tablet.Send("subscribe " + Tablet.Sharing));
        Assert.NotNull(tablet.WaitNotify(line => line.EndsWith(" 0f11")));
    }

    [Fact]
    public void AgentLogKeepsWhatTheConsolePrints()
    {
        using var agent = new Agent().Start("/autostart");
        agent.WaitFor("[BLE] advertising");
        var log = Path.Combine(agent.DataDir, "agent.log");
        Until(() => File.Exists(log) && File.ReadAllText(log).Contains("[BLE] advertising"), agent);
        Assert.Contains("[log] ---- ", File.ReadAllText(log));
    }

    [Fact]
    public void PhoneCannotSwitchTheTabletsMouseAndKeyboard()
    {
        using var agent = new Agent().Start("/autostart");
        agent.WaitFor("[BLE] advertising");
        using var pad = new Tablet(agent, bonded: true);
        using var phone = new Tablet(agent, "phone", "iPhone", bonded: true);
        Assert.Equal("ok", pad.SayHello("iPad"));
        Assert.Equal("ok", phone.SayHello("iPhone", "phone"));
        Assert.Equal("ok", pad.Send("subscribe " + Tablet.Sharing));
        Assert.Equal("ok", phone.Send($"write {Tablet.Sharing} 00"));
        agent.WaitFor("[sharing] tablet asked for 1100");
        Assert.NotNull(pad.WaitNotify(line => line.EndsWith(" 0c0a")));
        Assert.Equal("ok", pad.Send($"write {Tablet.Sharing} 01"));
        agent.WaitFor("[sharing] tablet asked for 0001");
        Assert.NotNull(pad.WaitNotify(line => line.EndsWith(" 010a")));
    }

    [Fact]
    public void InputTestLeavesTheUsersSettingsAlone()
    {
        using var agent = new Agent();
        Directory.CreateDirectory(agent.DataDir);
        File.WriteAllText(Settings(agent), "{\"Language\":3}");
        agent.Start("--input-test").Wait();
        Assert.Contains("settings: ok", agent.Output);
        Assert.Contains("sharing: ok", agent.Output);
        Assert.Equal("{\"Language\":3}", File.ReadAllText(Settings(agent)));
    }

    [Fact]
    public void ResetUndoesThePairingsAndSettings()
    {
        // 라디오로 짝을 맺고, 같은 자료 폴더에서 --reset 을 돌린다(떠 있어도 돈다).
        using var agent = new Agent().Start("/autostart");
        agent.WaitFor("[BLE] advertising");
        using (var pad = new Tablet(agent)) Assert.Equal("ok", pad.PairAndHello());
        // 떠 있는 것이 광고 뒤에 정한 비콘 번호를 저장하기까지 기다린다 — 그 뒤로는 --reset 이 지운 설정을 다시 쓰지 않는다.
        Until(() => File.Exists(Settings(agent)) && !File.ReadAllText(Settings(agent)).Contains("\"BeaconId\": 0,"), agent);
        var token = Path.Combine(agent.DataDir, "shortcut-token.txt");
        Assert.True(File.Exists(token));

        using var reset = new Agent();
        reset.Env["HOME"] = reset.Env["XDG_DATA_HOME"] = agent.Home;
        Assert.Equal(0, reset.Start("--reset").Wait());
        Assert.Contains("블루투스 페어링 지움: iPad", reset.Output);
        Assert.Contains("가상 모니터 분리함", reset.Output);
        Assert.Contains("이 기기 잊기", reset.Output);
        Assert.False(File.Exists(Settings(agent)));
        Assert.False(File.Exists(token));
        Assert.DoesNotContain("iPad", File.ReadAllText(Path.Combine(agent.Home, "zenmebex-radio", "bonds.txt")));
    }

    [Fact]
    public void PlainStartMovesIntoPlaceAndStartsThere()
    {
        // 처음 것은 옮기고 바로 끝나고, 옮겨 간 것이 출력 파이프를 이어 쥔다: Wait 하지 않고 그 줄을 기다린 뒤 끈다.
        using var agent = new Agent();
        try
        {
            agent.Start();
            Until(() => agent.Output.Contains("에서 설치 자리로 옮겨 와 켜졌다"), agent, 60);
            Assert.True(File.Exists(Path.Combine(agent.Home, "Programs", "Zenmebex", "Zenmebex.exe")));
        }
        finally { KillStartedFrom(agent.Home); }
    }

    [Fact]
    public void PlainStartThatCannotMoveSaysWhyAndRunsHere()
    {
        using var agent = new Agent();
        File.WriteAllText(Path.Combine(agent.Home, "Programs"), "");   // 설치 자리를 만들 수 없다
        agent.Start().WaitFor("[setup] 설치 자리로 못 옮겨서 여기서 그대로 돈다: ");
        agent.WaitFor("[BLE] advertising");
    }

    [Fact]
    public void SecondStartShowsTheRunningCopyAndEnds()
    {
        using var agent = new Agent().Start("/autostart");   // 트레이에 숨어 돈다
        agent.WaitFor("[cross] 포인터를 지켜본다", 60);
        Assert.Empty(MainWindows());
        Assert.Equal(0, agent.Start().Wait());   // 같은 세션의 보통 시작
        Assert.Contains("[startup] Zenmebex is already running — asking it to show its window.", agent.Output);
        Assert.False(Directory.Exists(Path.Combine(agent.Home, "Programs")), "떠 있는데 설치 자리로 옮겼다");
        Until(() => MainWindows().Length > 0, agent);
        using var pad = new Tablet(agent);   // 떠 있던 것이 그대로 라디오를 맡는다
        Assert.Equal("ok " + Tablet.Hex("zenmebex"), pad.Read(Tablet.NameTag));
    }

    /// 보이는 주 창("Zenmebex — 상태"). xdotool 의 정규식은 — 를 못 맞춰서 빈칸 없는 낱말로 본다.
    static string MainWindows()
    {
        using var search = Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name \"^Zenmebex [^ ]+ \"") { UseShellExecute = false, RedirectStandardOutput = true })!;
        return search.StandardOutput.ReadToEnd().Trim();
    }

    [Fact]
    public void SetupInstallsAndUninstallKeepsSettings()
    {
        using var agent = new Agent();
        var place = Path.Combine(agent.Home, "Programs", "Zenmebex");
        var run = Path.Combine(agent.Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");
        Assert.Equal(0, agent.Start("--setup").Wait());
        Assert.True(File.Exists(Path.Combine(place, "Zenmebex.exe")));
        Assert.Contains(Path.Combine(place, "Zenmebex.exe") + "&quot; /autostart", File.ReadAllText(run));
        Directory.CreateDirectory(agent.DataDir);
        File.WriteAllText(Settings(agent), "{\"Language\":2}");

        Assert.Equal(0, agent.Start("--uninstall").Wait());
        Assert.False(Directory.Exists(place));
        Assert.DoesNotContain("/autostart", File.ReadAllText(run));
        Assert.Equal("{\"Language\":2}", File.ReadAllText(Settings(agent)));
    }

    [Fact]
    public void SetupTestPasses()
    {
        using var agent = new Agent();
        Assert.Equal(0, agent.Start("--setup-test").Wait());
        Assert.Contains("setup: ok", agent.Output);
    }

    [Fact]
    public void RelocateTestArrivesInThePlace()
    {
        using var agent = new Agent();
        Assert.Equal(0, agent.Start("--relocate-test").Wait());
        Assert.Contains("[relocate test] ok", agent.Output);
    }

    /// 옮겨 가 켜진 것은 시험이 켠 프로세스가 아니라서 따로 끈다.
    static void KillStartedFrom(string home)
    {
        foreach (var process in Process.GetProcesses())
            try
            {
                if (File.ReadAllText($"/proc/{process.Id}/cmdline").Contains(home)) process.Kill();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
    }
}
