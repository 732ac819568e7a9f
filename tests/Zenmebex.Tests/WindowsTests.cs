using Xunit;

/// 듀모니(바탕화면 마스코트), 처음 켤 때의 안내 창, 창 그림(--window-shot).
public class WindowsTests
{
    static Agent Make()
    {
        var agent = new Agent();
        agent.Env["TMPDIR"] = agent.Home;   // 창 그림은 임시 폴더에 떨어진다
        return agent;
    }

    [Fact]
    public void MascotTestPasses()
    {
        var (code, output) = Agent.Run("--mascot-test");
        Assert.True(code == 0, output);
        Assert.Contains("mascot: ok", output);
        Assert.Contains("hologram: ok", output);
    }

    // 창 그림은 안의 글과 단추까지 담는다 — 빈 바탕 한 장이 아니다.
    [Fact]
    public void WindowShotHoldsTheWindowsContents()
    {
        using var agent = Make().Start("--window-shot", "firstrun", "ja");
        Assert.True(agent.Wait(60) == 0, agent.Output);
        string png = Path.Combine(agent.Home, "zenmebex-firstrun-ja.png");
        Assert.Contains($"({png})", agent.Output);
        using var picture = new System.Drawing.Bitmap(png);
        var colors = new HashSet<int>();
        for (int y = 0; y < picture.Height; y += 2)
            for (int x = 0; x < picture.Width; x += 2)
                colors.Add(picture.GetPixel(x, y).ToArgb());
        Assert.True(colors.Count > 30, $"{colors.Count}색뿐인 그림:\n{agent.Output}");
    }

    // 안내 창은 설정 파일이 없던 첫 실행에만 뜬다. 그다음부터는 창만.
    [Fact]
    public void FirstRunWindowOpensOnlyOnTheFirstStart()
    {
        string settings;
        using (var first = Make())
        {
            first.Env["ZENMEBEX_MOVED_FROM"] = first.Home; // 설치 자리로 옮긴 뒤처럼 — 여기서 그대로 돈다
            first.Start();
            first.WaitFor("[firstrun]");
            settings = Path.Combine(first.DataDir, "settings.json");
            for (var until = DateTime.UtcNow.AddSeconds(10); !File.Exists(settings); Thread.Sleep(100))
                if (DateTime.UtcNow > until) throw new TimeoutException(first.Output);
            settings = File.ReadAllText(settings).Replace("\"EverConnected\": false", "\"EverConnected\": true");
        }
        using var again = Make();
        again.Env["ZENMEBEX_MOVED_FROM"] = again.Home;
        Directory.CreateDirectory(again.DataDir);
        File.WriteAllText(Path.Combine(again.DataDir, "settings.json"), settings);
        again.Start();
        again.WaitFor("[mascot] 나타남"); // 창이 뜬 뒤 첫 Tick
        Assert.DoesNotContain("[firstrun]", again.Output);
    }
}
