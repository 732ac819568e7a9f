using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// 노트북과 아이패드 사이의 클립보드. 노트북 쪽 앱은 xclip, 아이패드는 라디오와 47824 채널.
/// </summary>
public class ClipboardTests
{
    [Fact]
    public void ClipboardTestPassesWhole()
    {
        var (code, output) = Agent.Run("--clipboard-test");
        Assert.True(code == 0, output);
        Assert.Contains("[clipboard] image channel: bad token, refused", output);
        Assert.Contains("[clipboard] image channel: refused a 33554433 byte image", output);
        Assert.Contains("[tablet] crash report line", output);
        Assert.Matches(@"self-test: \d{5,} byte photo round trip", output);
        Assert.Contains("[clipboard] shortcut: refused GET /copy/", output);
        Assert.Contains("[clipboard] self-test passed", output);
    }

    [Fact]
    public void ChannelTakesTheTokenTheCharacteristicGives()
    {
        using var run = new Run();
        var text = "아이패드에서 " + Guid.NewGuid();
        Assert.Equal(0, Channel(run.Token, 'T', Encoding.UTF8.GetBytes(text)).Status);
        Assert.Equal(text, Paste());
        Copy("노트북의 글");
        var pulled = Channel(run.Token, 'X');
        Assert.Equal("노트북의 글", Encoding.UTF8.GetString(pulled.Body));
        // 다른 토큰(바로 가기의 것)으로는 들이지 않는다
        var shortcut = File.ReadAllText(Path.Combine(run.Agent.DataDir, "shortcut-token.txt")).Trim();
        Assert.Equal(2, Channel(shortcut, 'X').Status);
    }

    [Fact]
    public void LaptopCopyNudgesTheSubscribedTablet()
    {
        using var run = new Run().Subscribe();
        Copy("짧은 글");
        Assert.NotNull(run.Tablet.WaitNotify(n => n.EndsWith(" 74")));        // t
        Copy(new string('가', 200));                                          // 600 바이트 > 512
        Assert.NotNull(run.Tablet.WaitNotify(n => n.EndsWith(" 4c")));        // L
        var png = Path.Combine(run.Agent.Home, "copy.png");
        using (var bitmap = new System.Drawing.Bitmap(16, 16)) bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        Xclip("-selection clipboard -t image/png -i " + png, "");
        Assert.NotNull(run.Tablet.WaitNotify(n => n.EndsWith(" 69")));        // i
        // 마스코트는 혼자 쓰는 노트북이면 잡아 들고, 아니면 아이패드로 던진다
        WaitMatch(run.Agent, @"\[mascot\] 사진을 (아이패드로 던짐|받음 \(photo-\w+, 들고 있음\))");
    }

    [Fact]
    public void TabletCopyIsNotSentBack()
    {
        using var run = new Run().Subscribe();
        Assert.Equal(0, Channel(run.Token, 'T', Encoding.UTF8.GetBytes("아이패드가 복사함")).Status);
        run.Agent.WaitFor("[mascot] 글을 받음 (text-");
        Assert.Null(run.Tablet.WaitNotify(_ => true, 2));
        // 노트북에서 복사한 것은 그 뒤에도 간다
        Copy("노트북이 복사함");
        Assert.NotNull(run.Tablet.WaitNotify(n => n.EndsWith(" 74")));
    }

    [Fact]
    public void RepeatWithinThreeMinutesIsNotWrittenAgain()
    {
        using var run = new Run();
        // 채널로
        var again = Encoding.UTF8.GetBytes("한 번 더");
        Assert.Equal(0, Channel(run.Token, 'T', again).Status);
        Copy("그 사이 노트북에서");
        Assert.Equal(0, Channel(run.Token, 'T', again).Status);
        run.Agent.WaitFor($"3분 안에 받은 것과 같다 — 다시 넣지 않는다({again.Length} bytes of text)");
        Assert.Equal("그 사이 노트북에서", Paste());
        // 라디오의 클립보드 칸으로
        Assert.Equal("ok", run.Tablet.Write(Tablet.Clipboard, "칸으로 두 번"));
        Assert.Equal("칸으로 두 번", Paste());
        Copy("또 노트북에서");
        Assert.Equal("ok", run.Tablet.Write(Tablet.Clipboard, "칸으로 두 번"));
        run.Agent.WaitFor($"3분 안에 받은 것과 같다 — 다시 넣지 않는다({Encoding.UTF8.GetByteCount("칸으로 두 번")} bytes)");
        Assert.Equal("또 노트북에서", Paste());
    }

    /// <summary>에이전트를 켜고 아이패드를 짝지어 들인 뒤 클립보드 채널 칸이 주는 토큰을 읽는다.</summary>
    sealed class Run : IDisposable
    {
        public readonly Agent Agent = new();
        public readonly Tablet Tablet;
        public readonly string Token;

        public Run()
        {
            Agent.Start("/autostart").WaitFor("[BLE] advertising service", 60);
            Tablet = new Tablet(Agent);
            Tablet.PairAndHello();
            Agent.WaitFor("[clipboard] image channel on TCP 47824");
            var answer = Tablet.Read(Tablet.ClipboardChannel);
            Assert.StartsWith("ok ", answer);
            Token = Regex.Match(Tablet.Text(answer), "\"token\":\"([0-9a-f]{32})\"").Groups[1].Value;
            Assert.Equal(32, Token.Length);
        }

        public Run Subscribe()
        {
            Assert.Equal("ok", Tablet.Send("subscribe " + Tablet.Nudge));
            Agent.WaitFor("[clipboard] nudge subscribers: 1");
            return this;
        }

        public void Dispose() { Tablet.Dispose(); Agent.Dispose(); }
    }


    static void WaitMatch(Agent agent, string pattern)
    {
        for (var until = DateTime.UtcNow.AddSeconds(10); !Regex.IsMatch(agent.Output, pattern); Thread.Sleep(100))
            if (DateTime.UtcNow > until) Assert.Matches(pattern, agent.Output);
    }

    static (byte Status, byte[] Body) Channel(string token, char op, byte[]? payload = null)
    {
        using var tcp = new TcpClient("127.0.0.1", 47824);
        var stream = tcp.GetStream();
        int length = payload?.Length ?? 0;
        var request = Encoding.ASCII.GetBytes(token)
            .Concat(new[] { (byte)op, (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length })
            .Concat(payload ?? []).ToArray();
        stream.Write(request, 0, request.Length);
        var head = ReadExactly(stream, 5);
        return (head[0], ReadExactly(stream, head[1] << 24 | head[2] << 16 | head[3] << 8 | head[4]));
    }

    static byte[] ReadExactly(NetworkStream stream, int count)
    {
        var bytes = new byte[count];
        for (int read = 0, got; read < count; read += got)
            if ((got = stream.Read(bytes, read, count - read)) == 0) throw new IOException("채널이 중간에 끊겼다");
        return bytes;
    }

    /// <summary>노트북의 앱이 복사하듯 xclip 이 CLIPBOARD 를 갖는다. xclip 은 갈라져 나간 쪽이 잡으니 잡을 때까지 본다.</summary>
    static void Copy(string text)
    {
        Xclip("-selection clipboard", text);
        for (var until = DateTime.UtcNow.AddSeconds(5); Paste() != text; Thread.Sleep(50))
            Assert.True(DateTime.UtcNow < until, "xclip 이 클립보드를 잡지 못했다");
    }

    static string Paste() => Xclip("-o -selection clipboard");

    static string Xclip(string args, string? input = null)
    {
        var info = new ProcessStartInfo("xclip", args) { UseShellExecute = false, RedirectStandardInput = input != null };
        if (input == null) { info.RedirectStandardOutput = true; info.StandardOutputEncoding = Encoding.UTF8; }
        using var xclip = Process.Start(info)!;
        if (input != null)
        {
            var utf8 = Encoding.UTF8.GetBytes(input);
            xclip.StandardInput.BaseStream.Write(utf8, 0, utf8.Length);
            xclip.StandardInput.Close();
        }
        var output = input == null ? xclip.StandardOutput.ReadToEnd() : "";
        Assert.True(xclip.WaitForExit(10_000));
        return output;
    }
}
