using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

/// 설치 자리: 사용자 폴더 LocalApplicationData/Programs/Zenmebex (관리자 권한 없이).
/// 다른 곳(내려받은 폴더 등)에서 그냥 켜면 그 자리로 옮겨 가 거기서 켜진다.
/// 윈도우와 함께 켜기는 HKCU Run, 앱 목록의 삭제 항목은 HKCU Uninstall 에 둔다. 삭제해도 설정은 남는다.
internal static class Setup
{
    const string Name = "Zenmebex";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Zenmebex";
    const string MovedFrom = "ZENMEBEX_MOVED_FROM";

    public static readonly string Place = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Zenmebex");

    /// 켜진 실행 파일. .NET 의 앱 호스트로 켜지면 어셈블리는 옆의 .dll 이고, 한 파일로 묶어 내면 자리가 비어 있다:
    /// 그때는 이 프로세스의 실행 파일이다. Mono 에서는 프로세스가 mono 라 어셈블리의 .exe 를 쓴다.
    internal static string Exe => Assembly.GetEntryAssembly()!.Location is { } location
        && location.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? location : Environment.ProcessPath!;
    static string Here => Path.GetDirectoryName(Exe)!;

    /// 설치 자리로 옮기지 못한 까닭. 옮길 일이 없었으면 null.
    public static string? MoveProblem { get; private set; }

    /// 설치 자리 밖에서 켜졌으면 그리로 옮겨 거기서 켜고 true. 아니면 false(못 옮겼으면 MoveProblem).
    public static bool MoveIntoPlace()
    {
        if (Same(Here, Place)) return false;
        if (Environment.GetEnvironmentVariable(MovedFrom) is { Length: > 0 })
        {
            MoveProblem = "옮겨 와 켜졌는데도 설치 자리가 아니다: " + Here;
            return false;
        }
        return MoveTo(Place);
    }

    /// 이 프로그램을 place 에 복사하고 그 복사본을 ZENMEBEX_MOVED_FROM 을 달아 켠다.
    static bool MoveTo(string place, params string[] args)
    {
        try
        {
            Copy(Here, place);
            var start = new ProcessStartInfo(Path.Combine(place, Path.GetFileName(Exe)), string.Join(" ", args.Select(a => $"\"{a}\"")))
                { UseShellExecute = false, WorkingDirectory = place };
            start.EnvironmentVariables[MovedFrom] = Here;
            Process.Start(start)!.Dispose();
            Console.WriteLine($"[setup] {Here} → {place} 로 옮겨 거기서 켰다");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            MoveProblem = $"{place}: {ex.Message}";
            return false;
        }
    }

    /// 실행 파일과 그 옆의 라이브러리만 옮긴다 — 내려받은 폴더의 다른 파일은 두고 간다.
    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var pattern in new[] { Path.GetFileNameWithoutExtension(Exe) + ".*", "*.dll", "*.so" })
            foreach (var file in Directory.GetFiles(from, pattern))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
    }

    static bool Same(string a, string b) => string.Equals(
        Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
        StringComparison.OrdinalIgnoreCase);

    /// --setup: 설치 자리에 넣고, 앱 목록에 삭제 항목을 올리고, 설정대로 윈도우와 함께 켜기를 맞춘다.
    public static int Install() => Install(Place);

    static int Install(string place)
    {
        var exe = Path.Combine(place, Path.GetFileName(Exe));
        try
        {
            if (!Same(Here, place)) Copy(Here, place);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"[setup] 설치하지 못했다 {place}: {ex.Message}");
            return 1;
        }
        using (var entry = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            entry.SetValue("DisplayName", Name);
            entry.SetValue("DisplayVersion", SelfUpdate.Version);
            entry.SetValue("DisplayIcon", exe);
            entry.SetValue("InstallLocation", place);
            entry.SetValue("UninstallString", $"\"{exe}\" --uninstall");
        }
        Settings.Load();
        AutoStart(Settings.AutoStart, exe);
        Console.WriteLine($"[setup] 설치함: {exe}");
        return 0;
    }

    /// --uninstall, 설정 창의 삭제: 윈도우와 함께 켜기·삭제 항목·프로그램 파일을 지운다. 설정(settings.json)은 남긴다.
    /// 드라이버·방화벽 규칙은 관리자 권한으로 --uninstall-system 을 따로 돌려 지운다.
    public static int Uninstall() => Uninstall(Place, true);

    static int Uninstall(string place, bool system)
    {
        AutoStart(false, null);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        int code = 0;
        if (system)
        {
            try
            {
                using var elevated = Process.Start(new ProcessStartInfo(Exe, "--uninstall-system") { UseShellExecute = true, Verb = "runas" })!;
                elevated.WaitForExit();
                code = elevated.ExitCode;
                if (code != 0) Console.WriteLine($"[setup] 드라이버·방화벽 규칙을 지우지 못했다 (종료 코드 {code})");
            }
            catch (Win32Exception ex)
            {
                Console.WriteLine("[setup] 관리자 권한을 받지 못해 드라이버·방화벽 규칙은 남는다: " + ex.Message);
                code = 1;
            }
        }
        try
        {
            if (Directory.Exists(place)) Directory.Delete(place, true);
        }
        catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && Same(Here, place))
        {
            // 윈도우는 켜져 있는 이 실행 파일을 못 지운다: 이 프로세스가 끝나면 지우도록 PowerShell 에 맡긴다.
            var script = $"Wait-Process -Id {Process.GetCurrentProcess().Id} -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '{place.Replace("'", "''")}' -Recurse -Force";
            Process.Start(new ProcessStartInfo("powershell.exe", $"-NoProfile -NonInteractive -Command \"{script}\"") { UseShellExecute = false, CreateNoWindow = true })!.Dispose();
            Console.WriteLine($"[setup] 켜져 있는 프로그램 파일은 끝난 뒤 지운다 {place}: {ex.Message}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"[setup] 프로그램 파일을 지우지 못했다 {place}: {ex.Message}");
            return 1;
        }
        Console.WriteLine($"[setup] 삭제함: {place} (설정은 남김: {Settings.FilePath})");
        return code;
    }

    /// 윈도우를 켤 때 함께 켜기(HKCU Run, /autostart 로 조용히).
    public static void SyncAutoStart(bool on) => AutoStart(on, Exe);

    static void AutoStart(bool on, string? exe)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        var want = $"\"{exe}\" /autostart";
        var now = run.GetValue(Name) as string;
        if (on && now != want)
        {
            run.SetValue(Name, want);
            Console.WriteLine("[setup] 윈도우와 함께 켠다: " + want);
        }
        else if (!on && now != null)
        {
            run.DeleteValue(Name);
            Console.WriteLine("[setup] 윈도우와 함께 켜지 않는다");
        }
    }

    /// --setup-test: 임시 자리에 설치하고 지워 보며, 레지스트리와 파일이 맞게 바뀌는지 본다. 레지스트리는 되돌린다.
    public static void SelfTest()
    {
        var root = Path.Combine(Path.GetTempPath(), "zenmebex-setup-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        var place = Path.Combine(root, "Programs", "Zenmebex");
        var exe = Path.Combine(place, Path.GetFileName(Exe));
        var runWas = Registry.CurrentUser.OpenSubKey(RunKey)?.GetValue(Name);
        var entryWas = new Dictionary<string, object>();
        using (var entry = Registry.CurrentUser.OpenSubKey(UninstallKey))
            foreach (var n in entry?.GetValueNames() ?? []) entryWas[n] = entry!.GetValue(n)!;
        var autoStartWas = Settings.AutoStart;
        try
        {
            if (Install(place) != 0) throw new Exception("setup: 설치가 실패했다");
            if (!File.Exists(exe)) throw new Exception("setup: 설치 자리에 프로그램이 없다");
            var uninstall = Registry.CurrentUser.OpenSubKey(UninstallKey)?.GetValue("UninstallString") as string;
            if (uninstall != $"\"{exe}\" --uninstall") throw new Exception("setup: 삭제 항목이 틀렸다: " + uninstall);
            var run = Registry.CurrentUser.OpenSubKey(RunKey)?.GetValue(Name) as string;
            if (Settings.AutoStart != (run == $"\"{exe}\" /autostart")) throw new Exception("setup: 윈도우와 함께 켜기가 설정과 다르다: " + run);
            AutoStart(!Settings.AutoStart, exe);
            if ((Registry.CurrentUser.OpenSubKey(RunKey)?.GetValue(Name) != null) == Settings.AutoStart)
                throw new Exception("setup: 윈도우와 함께 켜기를 바꾸지 못했다");

            if (Uninstall(place, false) != 0) throw new Exception("setup: 삭제가 실패했다");
            if (Directory.Exists(place)) throw new Exception("setup: 삭제했는데 프로그램이 남았다");
            if (Registry.CurrentUser.OpenSubKey(RunKey)?.GetValue(Name) != null || Registry.CurrentUser.OpenSubKey(UninstallKey) != null)
                throw new Exception("setup: 삭제했는데 레지스트리 항목이 남았다");
            Console.WriteLine("setup: ok");
        }
        finally
        {
            Settings.AutoStart = autoStartWas;
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
                if (runWas != null) run.SetValue(Name, runWas); else run.DeleteValue(Name, false);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            if (entryWas.Count > 0)
                using (var entry = Registry.CurrentUser.CreateSubKey(UninstallKey))
                    foreach (var pair in entryWas) entry.SetValue(pair.Key, pair.Value);
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }

    /// --relocate-test: 임시 "다른 곳"에 복사한 이 프로그램을 켜서, 임시 설치 자리로 옮겨 가 켜지는지 본다.
    public static int RelocateSelfTest()
    {
        var root = Path.Combine(Path.GetTempPath(), "zenmebex-relocate-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        var from = Path.Combine(root, "Downloads");
        var place = Path.Combine(root, "Programs", "Zenmebex");
        var report = Path.Combine(place, "arrived.txt");
        try
        {
            Copy(Here, from);
            using var run = Process.Start(new ProcessStartInfo(Path.Combine(from, Path.GetFileName(Exe)), $"--relocate-test-run \"{place}\"") { UseShellExecute = false })!;
            if (!run.WaitForExit(60_000) || run.ExitCode != 0)
            {
                Console.WriteLine("[relocate test] 옮기지 못했다");
                return 1;
            }
            for (int i = 0; i < 600 && !File.Exists(report); i++) Thread.Sleep(100);
            var arrived = File.Exists(report) ? File.ReadAllLines(report) : [];
            bool ok = arrived.Length == 2 && Same(arrived[0], place) && Same(arrived[1], from);
            Console.WriteLine(ok ? $"[relocate test] ok: {from} → {place}" : "[relocate test] 옮겨 간 것이 켜지지 않았거나 다른 곳에서 켜졌다: " + string.Join(" | ", arrived));
            return ok ? 0 : 1;
        }
        finally
        {
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }

    /// --relocate-test-run place: 설치 자리 대신 place 로 옮겨 가 --arrived-test 로 켠다.
    public static int RelocateTestRun(string place)
    {
        if (MoveTo(place, "--arrived-test", Path.Combine(place, "arrived.txt"))) return 0;
        Console.WriteLine("[relocate test] " + MoveProblem);
        return 1;
    }

    /// --arrived-test report: 옮겨 와 켜진 쪽. 어디서 켜졌는지와 어디서 왔는지를 report 에 적는다.
    public static void Arrived(string report)
    {
        var from = Environment.GetEnvironmentVariable(MovedFrom) ?? "";
        Console.WriteLine($"[setup] {from} 에서 옮겨 와 {Here} 에서 켜졌다");
        File.WriteAllLines(report, [Here, from]);
    }
}
