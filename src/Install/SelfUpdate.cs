using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// 스스로 업데이트한다. 업데이트 서버의 피드({"version","url","sha256"})에 더 새 판이 있으면 실행 파일 옆에
/// Zenmebex.new.exe 로 받아 둔다(Ready). 다시 켤 때 자리를 바꾼다: 지금 것은 Zenmebex.old.exe 로 비키고
/// 새 판이 Zenmebex.exe 가 되어 /restart 로 켜진다. 새 판은 켜지면서 옛것을 치운다(SweepOld).
internal static class SelfUpdate
{
    // 업데이트 서버의 피드. ZENMEBEX_UPDATE_FEED 가 있으면 그 피드를 본다.
    private const string RealFeed = "https://zenmebex.app/update/agent.json";
    private static readonly TimeSpan Every = TimeSpan.FromHours(6);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// 지금 도는 실행 파일. 받아 둔 판과 비킨 옛 판은 그 옆에 둔다.
    internal static string Exe = Setup.Exe;
    private static string Staged => Path.Combine(Path.GetDirectoryName(Exe)!, "Zenmebex.new.exe");
    private static string Old => Path.Combine(Path.GetDirectoryName(Exe)!, "Zenmebex.old.exe");

    public static string Version { get; } = Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);

    /// 이 판과 맞는 아이패드 앱의 가장 낮은 빌드 번호. 앱은 자기가 이보다 낮으면 앱 업데이트를 권한다.
    public const int MinAppBuild = 20;

    /// 받아 두어 다시 켜면 바뀔 판, 없으면 null.
    public static string? Ready { get; set; }

    /// 이번에 켜진 뒤 아이패드가 붙은 적이 있다.
    public static volatile bool Used;

    /// 받아 둔 판으로 조용히 다시 켜기 전에 아무도 안 쓰고 지나야 하는 때. 아무도 안 붙었으면 끊을 것이 없다.
    public static TimeSpan QuietFor => Used ? TimeSpan.FromMinutes(10) : TimeSpan.FromSeconds(5);

    private enum Step { NotYet, Checking, Latest, Downloading, Failed }
    private static volatile Step _step;
    private static string _coming = "";
    private static DateTime _checkedAt = DateTime.MinValue;

    /// 설정 창의 업데이트 줄.
    public static string State => _step switch
    {
        Step.Checking => L.T("확인하는 중…", "Checking…", "確認中…"),
        Step.Latest => L.T("최신 버전이에요", "Up to date", "最新バージョンです"),
        Step.Downloading => L.T($"{_coming} 받는 중…", $"Downloading {_coming}…", $"{_coming} をダウンロード中…"),
        Step.Failed => L.T("확인하지 못했어요", "Couldn't check for updates", "確認できませんでした"),
        _ => L.T("아직 확인하지 않았어요", "Not checked yet", "まだ確認していません"),
    };

    private static string Feed => Environment.GetEnvironmentVariable("ZENMEBEX_UPDATE_FEED") is { Length: > 0 } feed ? feed : RealFeed;

    /// 피드를 보고 더 새 판이면 받아 둔다. feed 가 null 이면 업데이트 서버. 새 판이 받아져 있으면 true.
    public static async Task<bool> CheckAsync(string? feed)
    {
        await Gate.WaitAsync();
        try
        {
            _step = Step.Checking;
            _checkedAt = DateTime.UtcNow;
            var address = new Uri(feed ?? Feed);
            using var document = JsonDocument.Parse(await Http.GetStringAsync(address));
            var offer = document.RootElement;
            var version = offer.GetProperty("version").GetString()!;
            if (!Newer(version, Version))
            {
                _step = Step.Latest;
                Console.WriteLine($"[update] 최신이다 — 이 판 {Version}, 서버 {version}");
                return false;
            }
            if (Ready == version && File.Exists(Staged))
            {
                _step = Step.Latest;
                return true;
            }

            _coming = version;
            _step = Step.Downloading;
            var build = await Http.GetByteArrayAsync(new Uri(address, offer.GetProperty("url").GetString()));
            var sum = Sha256Hex(build);
            if (!string.Equals(sum, offer.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"받은 {version}({build.Length} bytes)의 sha256 {sum} 이 피드와 다르다");
            File.WriteAllBytes(Staged + ".part", build);
            File.Delete(Staged);
            File.Move(Staged + ".part", Staged);
            Ready = version;
            _step = Step.Latest;
            Console.WriteLine($"[update] {version} 을 받아 두었다 — 다시 켜면 바뀐다");
            return true;
        }
        catch (Exception ex)
        {
            _step = Step.Failed;
            Console.WriteLine($"[update] 업데이트를 확인하지 못했다: {ex.GetType().Name} {ex.Message}");
            return false;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// 켜는 동안 내내 여섯 시간마다 본다. 새 판을 받으면 창이 알린다(아무도 안 쓰면 창이 조용히 다시 켠다).
    public static async Task KeepCheckingAsync()
    {
        while (true)
        {
            var wait = _checkedAt + Every - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait);
            if (await CheckAsync(null)) MainWindow.Current?.OfferUpdate();
        }
    }

    /// 켜기 전에: 앞서 받아 둔 새 판이 있으면 그것으로 다시 켠다. check(사람이 켰다)면 피드도 보되,
    /// 5초 안에 끝나지 않으면 기다리지 않고 켠다 — 받기는 뒤에서 마저 하고 창이 알린다.
    public static async Task<bool> UpdateBeforeStartAsync(bool check)
    {
        if (StagedVersion() is { } staged)
        {
            Ready = staged;
            Console.WriteLine($"[update] 앞서 받아 둔 {staged} 으로 켠다");
            return true;
        }
        if (!check) return false;
        var checking = CheckAsync(null);
        return await Task.WhenAny(checking, Task.Delay(5000)) == checking && checking.Result;
    }

    /// 받아 둔 판(없으면 지금 판)을 /restart 로 켠다. quiet 면 /autostart 도 붙여 창 없이 켠다. 켰으면 true.
    public static bool Relaunch(bool quiet)
    {
        bool swapped = false;
        try
        {
            if (Ready != null && File.Exists(Staged))
            {
                File.Delete(Old);
                File.Move(Exe, Old);
                swapped = true;
                File.Move(Staged, Exe);
            }
            var start = new ProcessStartInfo(Exe, quiet ? "/restart /autostart" : "/restart") { UseShellExecute = false };
            start.EnvironmentVariables.Remove("ZENMEBEX_MOVED_FROM");   // 다시 켜는 것이지 옮겨 온 것이 아니다
            var started = Process.Start(start)!;
            Console.WriteLine($"[update] {(swapped ? Ready : Version)} 으로 다시 켰다 (pid {started.Id}{(quiet ? ", 조용히" : "")})");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            Console.WriteLine($"[update] 다시 켜지 못했다: {ex.Message}");
            if (swapped)
            {
                if (File.Exists(Exe)) File.Move(Exe, Staged);
                File.Move(Old, Exe);
            }
            return false;
        }
    }

    /// 자리를 바꾸고 남은 옛 판과, 지금 판보다 새롭지 않은 받아 둔 판을 치운다.
    public static void SweepOld()
    {
        try
        {
            if (File.Exists(Old))
            {
                File.Delete(Old);
                Console.WriteLine($"[update] {Version} 으로 올라왔다 — 옛 판을 치웠다");
            }
            if (File.Exists(Staged) && StagedVersion() == null)
            {
                File.Delete(Staged);
                Console.WriteLine("[update] 이 판보다 새롭지 않은 받아 둔 판을 지웠다");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"[update] 옛 판을 치우지 못했다: {ex.Message}");
        }
    }

    /// 받아 둔 판이 지금 판보다 새로우면 그 판, 아니면 null.
    private static string? StagedVersion()
    {
        if (!File.Exists(Staged)) return null;
        try
        {
            var staged = AssemblyName.GetAssemblyName(Staged).Version!.ToString(3);
            return Newer(staged, Version) ? staged : null;
        }
        catch (BadImageFormatException) { return null; }
    }

    /// 판 번호를 자리마다 숫자로 견준다(1.0.10 은 1.0.9 보다 새롭다).
    private static bool Newer(string candidate, string than)
        => System.Version.TryParse(candidate, out var offered) && offered > System.Version.Parse(than);

    private static string Sha256Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    /// 루프백에 피드를 세워 규칙을 본다: 같은 판은 안 받고, sha256 이 틀리면 버리고, 맞으면 받아 두고(Ready),
    /// 옛 판과 새롭지 않은 받아 둔 판은 치운다. 설치 자리는 건드리지 않는다 — 임시 폴더에 자신을 복사해 쓴다.
    public static bool SelfTest()
    {
        var (exe, ready) = (Exe, Ready);
        var dir = Path.Combine(Path.GetTempPath(), "zenmebex-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var build = File.ReadAllBytes(exe);
        Exe = Path.Combine(dir, "Zenmebex.exe");
        File.WriteAllBytes(Exe, build);
        Ready = null;

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var offer = "";
        _ = Task.Run(() =>
        {
            while (server.IsListening)
            {
                HttpListenerContext call;
                try { call = server.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                var body = call.Request.Url!.AbsolutePath == "/feed.json" ? Encoding.UTF8.GetBytes(offer) : build;
                call.Response.OutputStream.Write(body, 0, body.Length);
                call.Response.Close();
            }
        });

        var feed = $"http://127.0.0.1:{port}/feed.json";
        var next = new System.Version(System.Version.Parse(Version).Major, 99, 0).ToString(3);
        var problems = new List<string>();
        bool Check(string version, string sum)
        {
            offer = JsonSerializer.Serialize(new Dictionary<string, string> { ["version"] = version, ["url"] = "build.exe", ["sha256"] = sum });
            return CheckAsync(feed).GetAwaiter().GetResult();
        }
        try
        {
            if (!Newer("1.0.10", "1.0.9") || Newer("1.0.9", "1.0.10")) problems.Add("판 번호를 글자로 견준다");
            if (Check(Version, Sha256Hex(build)) || File.Exists(Staged)) problems.Add("같은 판을 받아 둔다");
            if (Check(next, new string('0', 64)) || File.Exists(Staged) || Ready != null) problems.Add("sha256 이 틀린 판을 받아 둔다");
            if (!Check(next, Sha256Hex(build)) || Ready != next || !File.ReadAllBytes(Staged).SequenceEqual(build)) problems.Add("맞는 새 판을 받아 두지 않는다");
            // 받아 둔 것은 사실 지금 판이다: 새롭지 않으니 옛 판과 함께 치워야 한다.
            File.WriteAllBytes(Old, build);
            SweepOld();
            if (File.Exists(Old) || File.Exists(Staged)) problems.Add("옛 판이나 새롭지 않은 받아 둔 판이 남는다");
        }
        finally
        {
            server.Close();
            (Exe, Ready) = (exe, ready);
            Directory.Delete(dir, true);
        }
        foreach (var problem in problems) Console.WriteLine("update: 틀림 — " + problem);
        if (problems.Count == 0) Console.WriteLine($"update: ok ({Version}, 앱 빌드 {MinAppBuild} 이상)");
        return problems.Count == 0;
    }
}
