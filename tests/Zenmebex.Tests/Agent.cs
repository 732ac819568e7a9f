using System.Diagnostics;
using System.Text;

/// <summary>
/// 시험에서 Zenmebex.exe 를 사용자가 켜듯 mono 로 켠다. 설정·로그·본딩 파일은 시험마다 새 폴더(XDG_DATA_HOME)에,
/// 라디오는 시험마다 다른 포트에 둔다.
/// </summary>
sealed class Agent : IDisposable
{
    static int s_port = 48100 + Process.GetCurrentProcess().Id % 500 * 2;

    public static string Exe => Path.Combine(AppContext.BaseDirectory, "Zenmebex.exe");

    public readonly string Home = Path.Combine(Path.GetTempPath(), "zenmebex-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    public readonly int RadioPort = Interlocked.Add(ref s_port, 2);
    public int TouchpadPort => RadioPort + 1;
    public readonly Dictionary<string, string> Env = new();
    readonly StringBuilder _output = new();
    Process? _process;

    /// <summary>저장소의 stubs 폴더(윈도우 도구의 대역은 stubs/tools).</summary>
    public static string Stubs
    {
        get
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "tools"))) return Path.Combine(dir.FullName, "stubs");
            throw new DirectoryNotFoundException("stubs/tools");
        }
    }

    public Agent()
    {
        Directory.CreateDirectory(Home);
        // 윈도우라면 늘 있는 도구(pnputil, netsh)는 대역이 받고, 업데이트 피드와 경로를 고를 주소는 루프백이다: 바깥 주소는 부르지 않는다.
        Env["PATH"] = Path.Combine(Stubs, "tools") + ":" + Environment.GetEnvironmentVariable("PATH");
        Env["ZENMEBEX_UPDATE_FEED"] = "http://127.0.0.1:9/feed.json";
        Env["ZENMEBEX_ROUTE_PROBE"] = "127.0.0.1";
        Env["HOME"] = Home;
        Env["XDG_RUNTIME_DIR"] = Home;   // 세션(이름 붙은 Mutex·이벤트)도 시험마다 따로
    }

    /// <summary>LocalApplicationData/Zenmebex (Mono 에서는 XDG_DATA_HOME/Zenmebex).</summary>
    public string DataDir => Path.Combine(Home, "Zenmebex");

    public string Output { get { lock (_output) return _output.ToString(); } }

    public Agent Start(params string[] args)
    {
        var info = new ProcessStartInfo("mono", "--debug \"" + Exe + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        info.EnvironmentVariables["XDG_DATA_HOME"] = Home;
        info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, "config");
        info.EnvironmentVariables["ZENMEBEX_RADIO_PORT"] = RadioPort.ToString();
        info.EnvironmentVariables["ZENMEBEX_TOUCHPAD_PORT"] = TouchpadPort.ToString();
        foreach (var pair in Env) info.EnvironmentVariables[pair.Key] = pair.Value;
        _process = new Process { StartInfo = info };
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        return this;
    }

    /// <summary>끝날 때까지 기다려 종료 코드를 준다. 시간 안에 안 끝나면 죽이고 실패한다.</summary>
    public int Wait(int seconds = 60)
    {
        if (!_process!.WaitForExit(seconds * 1000))
        {
            _process.Kill();
            throw new TimeoutException($"{seconds}초 안에 끝나지 않았다:\n{Output}");
        }
        _process.WaitForExit();
        return _process.ExitCode;
    }

    /// <summary>출력에 text 가 나올 때까지 기다린다.</summary>
    public void WaitFor(string text, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!Output.Contains(text))
        {
            if (DateTime.UtcNow > until || _process!.HasExited && !Output.Contains(text))
            {
                // 시험이 아직 using 에 넣지 못한 에이전트도 남지 않게 끝낸다: 남으면 다음 시험의 포트를 막는다.
                var output = Output;
                Dispose();
                throw new TimeoutException($"'{text}' 가 나오지 않았다:\n{output}");
            }
            Thread.Sleep(100);
        }
    }

    /// <summary>한 번 켜서 끝날 때까지 돌린다.</summary>
    public static (int Code, string Output) Run(params string[] args)
    {
        using var agent = new Agent().Start(args);
        var code = agent.Wait(120);
        return (code, agent.Output);
    }

    [System.Runtime.InteropServices.DllImport("libc")] static extern int kill(int pid, int signal);

    /// <summary>이 에이전트가 켠 프로세스들: 에이전트가 스스로 켠 것(설치 자리의 복사본, 새 판, 언어를 바꿔 다시 켠 것,
    /// ffmpeg)도 이 XDG_DATA_HOME 을 물려받는다. 끝난 것(좀비)은 environ 이 비어 빠진다.</summary>
    List<int> Started()
    {
        var found = new List<int>();
        foreach (var dir in Directory.GetDirectories("/proc"))
            try
            {
                if (int.TryParse(Path.GetFileName(dir), out var pid) && File.ReadAllText(Path.Combine(dir, "environ")).Contains("XDG_DATA_HOME=" + Home + "\0"))
                    found.Add(pid);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return found;
    }

    public void Dispose()
    {
        // 모두 끝날 때까지 기다려야 다음 시험이 같은 포트(47823/47824)를 잡는다. Mono 의 Process.Kill 은 제 자식이 아니면 못 죽인다.
        // 죽이는 사이에 막 갈라져 나온 자식(exec 전이라 포트를 쥔다)도 있으니, 훑을 때마다 보이는 것을 모두 죽인다.
        for (List<int> left; (left = Started()).Count > 0; Thread.Sleep(50))
            foreach (var pid in left) kill(pid, 9);
        _process?.Dispose();
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }
}
