using System.Diagnostics;
using System.Drawing;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

/// 확장 화면: 가상 모니터, 캡처, H.264, 영상 서버. 시험마다 제 Xvfb(3840x1080, 주 모니터 "laptop" 1920x1080)를
/// 띄우고 그 위에서 에이전트를 켠다. 가상 디스플레이 드라이버는 pnputil 대역으로 넣는다.
public class DisplayTests : IDisposable
{
    static readonly Color Blue = Color.FromArgb(40, 90, 200);
    static readonly string Bin = Path.GetDirectoryName(Agent.Exe)!;   // 에이전트가 capture-test.png 따위를 쓰는 곳
    readonly string _state = Path.Combine(Path.GetTempPath(), "zenmebex-display-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    readonly string _display;
    readonly Process _x;
    readonly List<Process> _shown = new();

    public DisplayTests()
    {
        int n = 300 + Process.GetCurrentProcess().Id % 300;
        while (File.Exists($"/tmp/.X{n}-lock")) n++;
        _display = ":" + n;
        _x = Process.Start(new ProcessStartInfo("Xvfb", $"{_display} -screen 0 3840x1080x24 -noreset -nolisten tcp") { UseShellExecute = false })!;
        for (int i = 0; i < 100 && !File.Exists($"/tmp/.X11-unix/X{n}"); i++) Thread.Sleep(50);
        Tool("xrandr", "--setmonitor laptop 1920/508x1080/286+0+0 screen");
    }

    public void Dispose()
    {
        foreach (var p in _shown) try { p.Kill(); } catch (InvalidOperationException) { }
        using (var stop = Process.Start("kill", _x.Id.ToString())!) stop.WaitForExit();   // SIGTERM: Xvfb 가 제 소켓과 잠금 파일을 치운다
        _x.WaitForExit();
        try { Directory.Delete(_state, true); } catch (IOException) { }
    }

    string Tool(string name, string args)
    {
        var info = new ProcessStartInfo(name, args) { UseShellExecute = false, RedirectStandardOutput = true };
        info.EnvironmentVariables["DISPLAY"] = _display;
        info.EnvironmentVariables["ZENMEBEX_STANDIN_STATE"] = _state;
        using var run = Process.Start(info)!;
        var output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        return output;
    }

    void InstallDriver() => Tool(Path.Combine(Agent.Stubs, "tools", "pnputil"), "/add-driver zenmebexdisplay.inf /install");

    Agent Prepared()
    {
        var agent = new Agent();
        agent.Env["DISPLAY"] = _display;
        agent.Env["ZENMEBEX_STANDIN_STATE"] = _state;
        return agent;
    }

    (int Code, string Output) Run(params string[] args)
    {
        using var agent = Prepared().Start(args);
        var code = agent.Wait(60);
        return (code, agent.Output);
    }

    /// 드라이버를 넣고 모니터를 붙인 뒤, 그 위(X 2100,200 — 모니터 안의 180,200)에 파란 그림을 띄운다.
    void AttachAndShowPicture()
    {
        InstallDriver();
        Assert.Equal(0, Run("--display-test").Code);
        var file = Path.Combine(_state, "blue.png");
        using (var picture = new Bitmap(400, 300))
        {
            using (var g = Graphics.FromImage(picture)) g.Clear(Blue);
            picture.Save(file);
        }
        var info = new ProcessStartInfo("display", $"-geometry +2100+200 \"{file}\"") { UseShellExecute = false };
        info.EnvironmentVariables["DISPLAY"] = _display;
        _shown.Add(Process.Start(info)!);
        Thread.Sleep(1500);
    }

    static void AssertNear(Color expected, Color got)
        => Assert.True(Math.Abs(expected.R - got.R) < 24 && Math.Abs(expected.G - got.G) < 24 && Math.Abs(expected.B - got.B) < 24, $"{expected} 이 아니라 {got}");

    /// 받은 H.264 의 마지막 화면에 띄운 그림이 있고 그 밖은 검다.
    static void AssertShowsPicture(string h264)
    {
        var png = h264 + ".png";
        using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-v quiet -y -i \"{h264}\" -update 1 \"{png}\"") { UseShellExecute = false })!)
            ffmpeg.WaitForExit();
        using var frame = new Bitmap(png);
        Assert.Equal(new Size(1180, 820), frame.Size);
        AssertNear(Blue, frame.GetPixel(380, 350));
        AssertNear(Color.Black, frame.GetPixel(60, 700));
    }

    static bool HasDelimiter(byte[] data)
        => Enumerable.Range(0, data.Length - 5).Any(i => data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 0 && data[i + 3] == 1 && data[i + 4] == 9 && data[i + 5] == 0xF0);

    /// 열쇠를 보내고 seconds 초 동안(또는 끊길 때까지) 받은 것.
    static byte[] Watch(string token, double seconds)
    {
        using var client = new TcpClient();
        client.Connect("127.0.0.1", 47823);
        var stream = client.GetStream();
        stream.Write(System.Text.Encoding.ASCII.GetBytes(token), 0, token.Length);
        stream.ReadTimeout = 500;
        var got = new MemoryStream();
        var buffer = new byte[65536];
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until;)
        {
            try { int n = stream.Read(buffer, 0, buffer.Length); if (n == 0) break; got.Write(buffer, 0, n); }
            catch (IOException) { }
        }
        return got.ToArray();
    }

    [Fact]
    public void DisplayCycleTestAttachesThenDetachesTheSecondMonitor()
    {
        InstallDriver();
        var (code, output) = Run("--display-cycle-test");
        Assert.Equal(0, code);
        Assert.Contains(@"두 번째 모니터 \\.\DISPLAY2", output);
        Assert.DoesNotContain("ZenmebexDisplay", Tool("xrandr", "--listmonitors"));
    }

    [Fact]
    public void DisplayTestLeavesAMonitorOfTheTabletsSizeRightOfThePrimary()
    {
        InstallDriver();
        Assert.Equal(0, Run("--display-test").Code);
        Assert.Equal(0, Run("--display-test").Code);   // 붙어 있을 때 다시 걸어도 된다
        Assert.Matches(@"ZenmebexDisplay 1180/\d+x820/\d+\+1920\+0", Tool("xrandr", "--listmonitors"));
    }

    [Fact]
    public void WithoutTheDriverNoMonitorComesAndTheCycleTestFails()
    {
        var (code, output) = Run("--display-cycle-test");
        Assert.Equal(1, code);
        Assert.Contains("가상 디스플레이 드라이버가 없다", output);
        Assert.Contains("두 번째 모니터 없음", output);
    }

    [Fact]
    public void CaptureTestSavesWhatIsOnTheSecondMonitor()
    {
        AttachAndShowPicture();
        using var agent = Prepared().Start("--capture-test");
        Assert.Equal(0, agent.Wait());
        using var shot = new Bitmap(Path.Combine(Bin, "capture-test.png"));
        Assert.Equal(new Size(1180, 820), shot.Size);
        AssertNear(Blue, shot.GetPixel(380, 350));
        AssertNear(Color.Black, shot.GetPixel(60, 700));
    }

    [Fact]
    public void CaptureTestWithoutASecondMonitorFails()
    {
        var (code, output) = Run("--capture-test");
        Assert.Equal(1, code);
        Assert.Contains("두 번째 모니터가 없다", output);
    }

    [Fact]
    public void EncodeTestOnlyCountsEncodedBytes()
    {
        var (code, output) = Run("--encode-test", "only");
        Assert.Equal(0, code);
        Assert.True(int.Parse(Regex.Match(output, @"\(CPU 인코더\): (\d+) bytes").Groups[1].Value) > 0, output);
    }

    [Fact]
    public void EncodeTestWritesH264OfTheSecondMonitor()
    {
        AttachAndShowPicture();
        var (code, output) = Run("--encode-test");
        Assert.Equal(0, code);
        Assert.Matches(@"stopped after [1-9]\d* frames", output);
        AssertShowsPicture(Path.Combine(Bin, "encode-test.h264"));
    }

    [Fact]
    public void StreamAuthTestPasses()
    {
        var (code, output) = Run("--stream-auth-test");
        Assert.Equal(0, code);
        Assert.Contains("[stream auth] self-test passed", output);
    }

    [Fact]
    public void StreamTestRefusesAWrongTokenAndStreamsTheMonitorToTheRightOne()
    {
        AttachAndShowPicture();
        using var agent = Prepared().Start("--stream-test");
        agent.WaitFor("waiting for a client");
        var token = Regex.Match(agent.Output, @"token ([0-9a-f]{32})").Groups[1].Value;
        Assert.Empty(Watch(new string('0', 32), 2));
        agent.WaitFor("열쇠가 틀림");
        var stream = Watch(token, 12);
        Assert.Equal(0, agent.Wait());
        Assert.True(HasDelimiter(stream));
        var file = Path.Combine(_state, "stream.h264");
        File.WriteAllBytes(file, stream);
        AssertShowsPicture(file);
    }

    [Fact]
    public void MainStartStreamsTheAttachedMonitorToThePairedTabletAndDetachesWhenItLeaves()
    {
        AttachAndShowPicture();
        Assert.Equal(0, Run("--install").Code);
        using var agent = Prepared().Start("/autostart");
        agent.WaitFor("[stream server] listening on port 47823", 60);
        agent.WaitFor("확장 화면 뗌");   // 켤 때 남은 가상 모니터를 뗀다
        agent.WaitFor("[BLE] advertising service", 60);
        using var tablet = new Tablet(agent, bonded: true);
        Assert.Equal("ok", tablet.SayHello("iPad"));
        var address = Tablet.Text(tablet.Read(Tablet.Video)).Split(':');
        Assert.Equal("47823", address[1]);
        Assert.Empty(Watch(address[2].Substring(0, 16) + new string('0', 16), 2));
        Assert.DoesNotContain("ZenmebexDisplay", Tool("xrandr", "--listmonitors"));

        var stream = Watch(address[2], 8);
        Assert.True(HasDelimiter(stream));
        var file = Path.Combine(_state, "main.h264");
        File.WriteAllBytes(file, stream);
        AssertShowsPicture(file);
        Assert.True(SpinWait.SpinUntil(() => Regex.IsMatch(agent.Output, @"stopped after \d+ frames[\s\S]*확장 화면 뗌"), 20000), agent.Output);
        Assert.DoesNotContain("ZenmebexDisplay", Tool("xrandr", "--listmonitors"));
    }

    [Fact]
    public void VideoAddressOnlyWithDriverAndFirewallAndNobodyElseStreaming()
    {
        using var agent = Prepared().Start("--ble");
        agent.WaitFor("[BLE] advertising service", 60);
        using var pad = new Tablet(agent, bonded: true);
        Assert.Equal("ok", pad.SayHello("iPad", ip: "10.0.0.9"));
        Assert.Equal("error 132", pad.Read(Tablet.Video));
        Assert.Equal(0, Run("--install").Code);
        var address = Tablet.Text(pad.Read(Tablet.Video)).Split(':');
        Assert.Equal("47823", address[1]);
        using var stream = new TcpClient("127.0.0.1", 47823);
        stream.GetStream().Write(System.Text.Encoding.ASCII.GetBytes(address[2]), 0, 32);
        agent.WaitFor("[capture+encode] 캡처 시작");   // 붙인 모니터를 보는 동안(모니터가 없으면 보기가 곧 끝난다)
        Assert.Equal("error 131", pad.Read(Tablet.Video));
    }

    [Fact]
    public void EncoderHandsBackEachFrameAsOneAccessUnitWithoutDelimiter()
    {
        var units = new List<(byte[] Unit, long At)>();
        var freed = 0;
        using var encoder = new H264Encoder(64, 48, 30, 1_000_000)
        {
            OnEncoded = (unit, at) => { lock (units) units.Add((unit, at)); },
            OnBufferFree = _ => Interlocked.Increment(ref freed),
        };
        for (int i = 0; i < 5; i++)
        {
            var frame = Enumerable.Repeat((byte)(40 * i), 64 * 48 * 3 / 2).ToArray();
            Assert.Null(encoder.Enqueue(frame, 100 + i));
            SpinWait.SpinUntil(() => Volatile.Read(ref freed) == i + 1, 5000);
        }
        encoder.Complete();
        Assert.Equal(new long[] { 100, 101, 102, 103, 104 }, units.Select(u => u.At));
        Assert.All(units, u => Assert.True(u.Unit.Take(4).SequenceEqual(new byte[] { 0, 0, 0, 1 }) || u.Unit.Take(3).SequenceEqual(new byte[] { 0, 0, 1 })));
        Assert.All(units, u => Assert.DoesNotContain(Enumerable.Range(0, u.Unit.Length - 4), i => u.Unit[i] == 0 && u.Unit[i + 1] == 0 && u.Unit[i + 2] == 1 && u.Unit[i + 3] == 9));
        Assert.Equal(7, units[0].Unit[4] & 0x1F);   // 첫 AU 는 SPS 로 시작한다
    }
}
