using System.ComponentModel;
using System.Diagnostics;

/// 확장 화면 드라이버(가상 모니터)와 방화벽 규칙을 깔고 지운다. 윈도우 도구를 이름으로 부른다:
/// 드라이버는 pnputil, 방화벽은 netsh advfirewall. 둘 다 관리자 권한이 있어야 해서, 떠 있는 듀모니는
/// 자신을 관리자 권한으로 `--install` 로 켜서 맡긴다.
internal static class DriverInstall
{
    /// 드라이버 패키지. 실행 파일 옆 driver 폴더에 함께 나간다.
    private const string Inf = "zenmebexdisplay.inf";
    private static string InfPath => Path.Combine(AppContext.BaseDirectory, "driver", Inf);

    /// 같은 망의 아이패드가 확장 화면(47823)과 사진·단축어(47824)에 닿게 하는 규칙.
    public const string Rule = "Zenmebex";
    public const string Ports = "47823,47824";

    private static readonly string Exe = Setup.Exe;

    /// 창 사진을 찍을 때 보일 문제 글. 있으면 Trouble() 이 실제 상태 대신 이것을 준다.
    public static string? Pretend;

    /// `--install`(관리자 권한): 드라이버를 깔고, 이 프로그램의 받는 규칙을 새로 건다.
    /// 사용자가 방화벽 창에서 [취소]를 눌러 윈도우가 만든 막는 규칙도 이때 걷힌다.
    public static bool Install()
    {
        bool driver = IsInstalled() || Tool("pnputil", $"/add-driver \"{InfPath}\" /install").Code == 0;
        Console.WriteLine("[driver] 확장 화면 드라이버: " + (driver ? "있음" : "설치 실패"));
        Tool("netsh", $"advfirewall firewall delete rule name=all dir=in program=\"{Exe}\"");
        Tool("netsh", $"advfirewall firewall delete rule name=\"{Rule}\"");
        bool rule = Tool("netsh", $"advfirewall firewall add rule name=\"{Rule}\" dir=in action=allow protocol=TCP localport={Ports} remoteip=localsubnet profile=any program=\"{Exe}\"").Code == 0;
        bool open = rule && !FirewallBlocks();
        Console.WriteLine("[firewall] 받는 규칙: " + (open ? "걸었다" : rule ? "걸었지만 다른 규칙이 막는다" : "걸지 못했다"));
        return driver && open;
    }

    /// `--uninstall-system`(관리자 권한): 드라이버와 듀모니가 건 방화벽 규칙을 지운다.
    public static bool Uninstall()
    {
        foreach (var driver in Drivers())
            Console.WriteLine($"[driver] {driver} 지움: " + (Tool("pnputil", $"/delete-driver {driver} /uninstall /force").Code == 0 ? "됨" : "실패"));
        foreach (var name in new[] { Rule, FirewallPeers.Rule })
            Tool("netsh", $"advfirewall firewall delete rule name=\"{name}\"");
        var left = Rules().Where(rule => rule["Rule Name"] is Rule or FirewallPeers.Rule).ToList();
        Console.WriteLine($"[firewall] 규칙 지움: {(left.Count == 0 ? "됨" : "남음 " + left.Count)}");
        return !IsInstalled() && left.Count == 0;
    }

    public static bool IsInstalled() => Drivers().Any();

    /// 드라이버 저장소에 든 듀모니 드라이버의 이름들(oemNN.inf).
    private static IEnumerable<string> Drivers()
        => Records(Tool("pnputil", "/enum-drivers").Output)
            .Where(driver => driver.TryGetValue("Original Name", out var name) && name.Equals(Inf, StringComparison.OrdinalIgnoreCase))
            .Select(driver => driver["Published Name"]);

    /// 윈도우 방화벽이 47823 이나 47824 를 막는가: 이 프로그램이나 그 포트를 막는 규칙이 켜져 있거나,
    /// 받아들이는 규칙이 하나도 없으면 막힌다. 막는 규칙이 받는 규칙보다 앞선다.
    public static bool FirewallBlocks()
    {
        var rules = Rules().Where(rule => rule.TryGetValue("Enabled", out var on) && on == "Yes").ToList();
        return Ports.Split(',').Any(port =>
            rules.Any(rule => rule["Action"] == "Block" && Covers(rule, port))
            || !rules.Any(rule => rule["Action"] == "Allow" && Covers(rule, port)));
    }

    private static List<Dictionary<string, string>> Rules()
        => Records(Tool("netsh", "advfirewall firewall show rule name=all dir=in verbose").Output)
            .Where(rule => rule.ContainsKey("Rule Name") && rule.ContainsKey("Action")).ToList();

    private static bool Covers(Dictionary<string, string> rule, string port)
    {
        bool Matches(string field, Func<string, bool> match) => !rule.TryGetValue(field, out var value) || value == "Any" || match(value);
        return Matches("Protocol", protocol => protocol == "TCP")
            && Matches("LocalPort", ports => ports.Split(',').Contains(port))
            && Matches("Program", program => program.Equals(Exe, StringComparison.OrdinalIgnoreCase));
    }

    /// 사람이 켤 때: 드라이버나 방화벽 규칙이 모자라면 관리자 권한으로 설치한다.
    public static void EnsureInstalled()
    {
        if (IsInstalled() && !FirewallBlocks()) return;
        Console.WriteLine("[driver] 드라이버나 방화벽 규칙이 모자란다 — 관리자 권한으로 설치한다");
        var done = Elevated();
        Console.WriteLine("[driver] 설치: " + (done switch { true => "됨", false => "실패", null => "사용자가 권한을 주지 않았다" }));
    }

    /// 창에 띄울 문제 한 줄. 없으면 null.
    public static string? Trouble()
    {
        if (Pretend != null) return Pretend;
        if (!IsInstalled())
            return L.T("확장 화면 드라이버가 설치되지 않았어요", "The extended display driver isn't installed", "拡張ディスプレイのドライバーがインストールされていません");
        if (FirewallBlocks())
            return L.T("윈도우 방화벽이 듀모니를 막고 있어요 — 확장 화면과 사진을 보낼 수 없어요", "Windows Firewall is blocking Zenmebex — the extended display and photos won't work", "WindowsファイアウォールがDumoniをブロックしています — 拡張ディスプレイと写真が使えません");
        return null;
    }

    /// 창의 [고치기]. 고쳤으면 true, 못 고쳤으면 false, 사용자가 관리자 권한을 주지 않았으면 null.
    public static bool? Repair()
    {
        Console.WriteLine("[driver] 고친다: " + (Trouble() ?? "문제 없음"));
        var done = Elevated();
        Console.WriteLine("[driver] 고치기: " + (done switch { true => "됨", false => "못 고쳤다", null => "사용자가 권한을 주지 않았다" }));
        return done;
    }

    /// 자신을 관리자 권한으로 `--install` 로 켜고 끝나기를 기다린다. UAC 에서 거절하면 null.
    private static bool? Elevated()
    {
        try
        {
            using var install = Process.Start(new ProcessStartInfo(Exe, "--install") { UseShellExecute = true, Verb = "runas" })!;
            install.WaitForExit();
            return install.ExitCode == 0;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)   // ERROR_CANCELLED
        {
            return null;
        }
    }

    /// `--firewall-test`: 방화벽 판단을 실제 규칙으로 본다. 지금 막히지 않아야 하고, 47824 를 막는 규칙이 생기면
    /// 막힌다고 봐야 하며, 그 규칙을 지우면 다시 풀려야 한다. 시험 규칙은 지우고 끝난다.
    public static void FirewallSelfTest()
    {
        const string test = "Zenmebex firewall test";
        if (FirewallBlocks()) throw new Exception("방화벽이 막고 있다 — 받는 규칙이 없거나 막는 규칙이 있다(--install 로 고친다)");
        Tool("netsh", $"advfirewall firewall add rule name=\"{test}\" dir=in action=block protocol=TCP localport=47824 program=\"{Exe}\"");
        try
        {
            if (!FirewallBlocks()) throw new Exception("47824 를 막는 규칙을 못 본다");
        }
        finally
        {
            Tool("netsh", $"advfirewall firewall delete rule name=\"{test}\"");
        }
        if (FirewallBlocks()) throw new Exception("막는 규칙을 지웠는데도 막힌다고 본다");
        Console.WriteLine("firewall: ok");
    }

    /// 윈도우 도구를 이름으로 부른다. (종료 코드, 표준 출력).
    internal static (int Code, string Output) Tool(string name, string arguments)
    {
        using var run = Process.Start(new ProcessStartInfo(name, arguments) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true })!;
        var output = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        return (run.ExitCode, output);
    }

    /// 도구가 "이름: 값" 줄을 빈 줄로 나눠 내놓은 묶음들(pnputil /enum-drivers, netsh show rule).
    private static List<Dictionary<string, string>> Records(string output)
    {
        var records = new List<Dictionary<string, string>>();
        Dictionary<string, string>? record = null;
        foreach (var line in output.Split('\n'))
        {
            int colon = line.IndexOf(':');
            if (line.Trim().Length == 0) record = null;
            else if (colon > 0)
            {
                if (record == null) records.Add(record = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                record[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }
        return records;
    }
}
