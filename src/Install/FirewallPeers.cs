using System.Net;

/// 짝지은 기기들이 있는 주소(PairedDevice.Addresses)에서 확장 화면(47823)과 사진(47824)에 닿게 하는 방화벽 규칙.
/// 설치 때 건 규칙은 같은 망(localsubnet)만 받으니, 다른 망에 있는 아이패드는 이 규칙으로 들어온다.
/// hello 와 주소가 바뀔 때 맞춘다. 주소 목록이 그대로면 netsh 를 부르지 않는다.
internal static class FirewallPeers
{
    public const string Rule = "Zenmebex peers";

    private static readonly object Gate = new();
    private static string? _applied;   // 마지막으로 건 주소 목록("" 은 규칙 없음), null 은 아직 모름

    // 시험은 주소와 규칙 걸기를 갈아 끼운다.
    internal static Func<List<(string Name, string Ip)>> Addresses = PairedDevice.Addresses;
    internal static Func<string, bool> Apply = SetRule;

    /// 지금 기기 주소들로 규칙을 맞춘다. 바뀐 것이 없으면 아무것도 안 한다.
    public static void Update()
    {
        lock (Gate)
        {
            var wanted = Wanted();
            if (wanted == _applied) return;
            if (Apply(wanted)) _applied = wanted;
        }
    }

    /// 규칙이 어떻게 되었는지 모른다(고치기가 방화벽을 새로 걸었다): 다시 건다.
    public static void Refresh()
    {
        lock (Gate) _applied = null;
        Update();
    }

    /// 주소로 읽히는 것만, 겹치지 않게, 늘 같은 차례로.
    private static string Wanted()
        => string.Join(",", Addresses()
            .Select(device => IPAddress.TryParse(device.Ip, out var address) ? address.ToString() : null)
            .Where(address => address != null).Distinct().OrderBy(address => address, StringComparer.Ordinal));

    /// 규칙을 지우고, 주소가 있으면 그 주소들만 받는 규칙을 건다(빈 목록으로 걸면 모든 주소가 된다).
    private static bool SetRule(string addresses)
    {
        DriverInstall.Tool("netsh", $"advfirewall firewall delete rule name=\"{Rule}\"");
        if (addresses.Length == 0)
        {
            Console.WriteLine("[firewall] 주소를 아는 기기가 없다 — 기기 규칙을 뺐다");
            return true;
        }
        var (code, output) = DriverInstall.Tool("netsh", $"advfirewall firewall add rule name=\"{Rule}\" dir=in action=allow protocol=TCP localport={DriverInstall.Ports} remoteip={addresses} profile=any");
        Console.WriteLine(code == 0 ? $"[firewall] 기기 주소 {addresses} 에서 {DriverInstall.Ports} 에 닿게 했다" : $"[firewall] 기기 규칙을 걸지 못했다: {output.Trim()}");
        return code == 0;
    }

    /// 규칙을 맞추는 차례를 본다. netsh 는 부르지 않는다.
    public static void SelfTest()
    {
        var (addresses, apply, applied) = (Addresses, Apply, _applied);
        var devices = new List<(string Name, string Ip)>();
        var calls = new List<string>();
        bool works = true;
        Addresses = () => devices;
        Apply = wanted => { calls.Add(wanted); return works; };
        try
        {
            _applied = null;
            devices.Add(("iPad", "10.0.0.7"));
            devices.Add(("iPhone", "10.0.0.3"));
            devices.Add(("옛 앱", "10.0.0.7"));
            devices.Add(("이상한 앱", "any"));
            Update();
            if (calls.LastOrDefault() != "10.0.0.3,10.0.0.7") throw new Exception($"주소 목록이 틀렸다: {calls.LastOrDefault()}");

            devices.Reverse();
            Update();
            if (calls.Count != 1) throw new Exception("같은 주소들인데 규칙을 다시 건다");

            devices.Add(("iPad", "fe80::1"));
            works = false;
            Update();
            works = true;
            Update();
            if (calls.Count != 3) throw new Exception("걸지 못한 규칙을 다음에 다시 걸지 않는다");

            Refresh();
            if (calls.Count != 4) throw new Exception("고친 뒤에 규칙을 다시 걸지 않는다");

            devices.Clear();
            Update();
            if (calls.LastOrDefault() != "") throw new Exception("주소가 없는데 규칙을 안 뺀다");
        }
        finally
        {
            (Addresses, Apply, _applied) = (addresses, apply, applied);
        }
        Console.WriteLine("firewall peers: ok");
    }
}
