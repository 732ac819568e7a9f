using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

/// 업데이트, 드라이버와 방화벽, 화면 전환. 윈도우 도구(pnputil, netsh)는 stubs/tools 의 대역이 PATH 에서 받고,
/// 그 상태는 시험마다 새 폴더(ZENMEBEX_STANDIN_STATE)에 있다. 업데이트 서버는 stubs/update-server 의 대역.
public class SetupTests : IDisposable
{
    static readonly string Stubs = Agent.Stubs;
    readonly string _state = Path.Combine(Path.GetTempPath(), "zenmebex-standin-" + Guid.NewGuid().ToString("N").Substring(0, 8));

    public void Dispose()
    {
        try { Directory.Delete(_state, true); } catch (DirectoryNotFoundException) { }
    }

    Agent Prepared(string? feed = null)
    {
        var agent = new Agent();
        agent.Env["ZENMEBEX_STANDIN_STATE"] = _state;
        if (feed != null) agent.Env["ZENMEBEX_UPDATE_FEED"] = feed;
        return agent;
    }

    (int Code, string Output) Run(params string[] args)
    {
        using var agent = Prepared().Start(args);
        var code = agent.Wait(60);
        return (code, agent.Output);
    }

    /// 대역 도구를 사람이 부르듯 부른다.
    string Tool(string name, string args)
    {
        var info = new ProcessStartInfo(Path.Combine(Stubs, "tools", name), args) { UseShellExecute = false, RedirectStandardOutput = true };
        info.EnvironmentVariables["ZENMEBEX_STANDIN_STATE"] = _state;
        using var run = Process.Start(info)!;
        var output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        return output;
    }

    static void Until(Agent agent, string text)
    {
        for (var until = DateTime.UtcNow.AddSeconds(60); !agent.Output.Contains(text); Thread.Sleep(100))
            if (DateTime.UtcNow > until) throw new TimeoutException($"'{text}' 가 나오지 않았다:\n{agent.Output}");
    }

    static void KillRelaunched(string output)
    {
        foreach (Match m in Regex.Matches(output, @"다시 켰다 \(pid (\d+)"))
            try { Process.GetProcessById(int.Parse(m.Groups[1].Value)).Kill(); } catch (ArgumentException) { }
    }

    [Fact]
    public void UpdateTest_KeepsItsRules()
    {
        var (code, output) = Run("--update-test");
        Assert.True(code == 0, output);
        Assert.Contains("update: ok", output);
    }

    [Fact]
    public void PlainStart_TakesTheNewerBuildFromTheFeed_AndRelaunchesIntoIt()
    {
        var folder = Path.Combine(_state, "served");
        Directory.CreateDirectory(folder);
        File.Copy(Agent.Exe, Path.Combine(folder, "Zenmebex-1.99.0.exe"));
        using var server = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Stubs, "update-server", "update_server.py")}\" \"{folder}\" 0")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var feed = Regex.Match(server.StandardOutput.ReadLine()!, @"http://\S+").Value;
        using var agent = Prepared(feed).Start();
        try
        {
            // 처음 켠 것은 설치 자리로 옮겨 켜고 바로 끝난다: 그 뒤는 옮겨 간 것과 새 판의 출력이다.
            Until(agent, "[update] 1.99.0 을 받아 두었다");
            Until(agent, "[update] 1.99.0 으로 다시 켰다");
            Until(agent, "옛 판을 치웠다");   // 새로 켜진 쪽이 비킨 옛 판을 지운다
        }
        finally
        {
            KillRelaunched(agent.Output);
            server.Kill();
        }
    }

    [Fact]
    public void Install_PutsTheDriverAndRule_UninstallSystemTakesThemAway()
    {
        var (code, output) = Run("--install");
        Assert.True(code == 0, output);
        Assert.Contains("zenmebexdisplay.inf", Tool("pnputil", "/enum-drivers"));
        Assert.Contains("47823,47824", Tool("netsh", "advfirewall firewall show rule name=Zenmebex"));

        (code, output) = Run("--uninstall-system");
        Assert.True(code == 0, output);
        Assert.DoesNotContain("zenmebexdisplay.inf", Tool("pnputil", "/enum-drivers"));
        Assert.Contains("No rules match", Tool("netsh", "advfirewall firewall show rule name=all"));
    }

    [Fact]
    public void FirewallTest_FailsWithoutTheRule_AndPassesOnceInstalled()
    {
        Assert.NotEqual(0, Run("--firewall-test").Code);
        Assert.Equal(0, Run("--install").Code);
        var (code, output) = Run("--firewall-test");
        Assert.True(code == 0, output);
        Assert.Contains("firewall: ok", output);
    }

    [Fact]
    public void VideoAddress_IsRefusedWithoutTheDriver_ThenThroughTheFirewall_AndThePadsAddressIsLetIn()
    {
        using var agent = Prepared().Start("/autostart");   // /autostart 는 드라이버를 깔지 않고 켠다
        agent.WaitFor("[BLE] advertising service", 60);
        using var pad = new Tablet(agent, bonded: true);
        Assert.Equal("ok", pad.SayHello("iPad", ip: "10.9.8.7"));
        Assert.Equal("error 132", pad.Read(Tablet.Video));

        Assert.Equal(0, Run("--install").Code);
        Assert.StartsWith("ok ", pad.Read(Tablet.Video));

        Tool("netsh", "advfirewall firewall add rule name=Blocked dir=in action=block protocol=TCP localport=47823");
        Assert.Equal("error 133", pad.Read(Tablet.Video));
        agent.WaitFor("[ble] 영상 주소 요청을 거절했다: 방화벽이 막음", 10);

        agent.WaitFor("[firewall] 기기 주소 10.9.8.7", 10);
        Assert.Matches(@"RemoteIP:\s+10\.9\.8\.7", Tool("netsh", "advfirewall firewall show rule \"name=Zenmebex peers\""));
    }

    [Fact]
    public void Window_ShowsTheTroubleLine_UntilTheDriverIsThere()
    {
        static int Height(string output) => int.Parse(Regex.Match(output, @"window: \d+x(\d+)").Groups[1].Value);
        var (code, troubled) = Run("--window-shot");
        Assert.True(code == 0, troubled);
        Assert.Equal(0, Run("--install").Code);
        var (_, fine) = Run("--window-shot");
        Assert.True(Height(troubled) > Height(fine), troubled + fine);
    }

    [Fact]
    public void DisplaySwitchInstall_LeavesWindowsExtending()
    {
        var (code, output) = Run("--display-switch-install");
        Assert.True(code == 0, output);
        Assert.Contains("지금 4", output);
    }
}
