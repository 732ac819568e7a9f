using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// 시험 쪽 아이패드(아이폰·마우스): 라디오 자리(127.0.0.1:ZENMEBEX_RADIO_PORT)에 기기 하나로 붙는다.
/// 명령 한 줄에 답 한 줄, `notify` 줄은 따로 모으고, `pairing` 이 오면 에이전트 출력의 번호로 답할 수 있다.
/// </summary>
sealed class Tablet : IDisposable
{
    // 앱이 쓰는 칸들.
    public const string NameTag = "67537cd7-bfd2-4852-a081-8b55190e6ca1", Hello = "437289fd-37f2-496f-a6d9-0ce56918215a",
        Video = "a3c1e9d2-6b4f-4e8a-9c7d-2f1b8e5a4d6c", Clipboard = "c8f4a1b6-7e29-4d05-9a3f-6b1d2e8c4079",
        ClipboardChannel = "d1a5c3e7-8b46-4f92-b0c7-5e2a9d3f6b81", Nudge = "e6b2f094-3c7d-4a18-95e3-7d4c1a8b2f60",
        PointerSide = "9d4e2f71-5a83-4c6b-b1e0-3f7a6d2c980b", Sharing = "2c9a7e15-6f38-4b20-9d54-8ae1c30b7f62",
        Awake = "5e8b1d46-27fa-4c93-8b07-1f6d54a9e2c8", BeaconNumber = "7b3e0c52-94d1-4a6f-8e2b-c51f0d7a3e94";

    static int s_next;
    public readonly string Id;
    readonly Agent _agent;
    readonly TcpClient _tcp = new();
    readonly StreamWriter _out;
    readonly BlockingCollection<string> _answers = new();
    public readonly BlockingCollection<string> Notifications = new();
    readonly SemaphoreSlim _pairing = new(0);

    /// <summary>라디오가 설 때까지(최대 seconds 초) 다시 붙어 본다. id 는 기기의 블루투스 주소.
    /// bonded 면 지난 실행에서 맺은 짝처럼 라디오의 본딩 파일에 먼저 적어 둔다.</summary>
    public Tablet(Agent agent, string kind = "pad", string name = "iPad", bool bonded = false, string? id = null, int seconds = 60)
    {
        _agent = agent;
        Id = id ?? $"a4:83:e7:00:{agent.RadioPort % 256:x2}:{Interlocked.Increment(ref s_next) % 256:x2}";
        if (bonded) Bond(agent, Id, kind, name);
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            try { _tcp.Connect("127.0.0.1", agent.RadioPort); break; }
            catch (SocketException) when (DateTime.UtcNow < until) { Thread.Sleep(200); }
        }
        var stream = _tcp.GetStream();
        _out = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        var input = new StreamReader(stream, Encoding.UTF8);
        new Thread(() =>
        {
            try
            {
                for (string? line; (line = input.ReadLine()) != null;)
                    if (line.StartsWith("notify ")) Notifications.Add(line);
                    else if (line == "pairing") _pairing.Release();
                    else _answers.Add(line);
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            _answers.Add("closed");
        }) { IsBackground = true }.Start();
        _out.WriteLine($"device {Id} {kind} {name}");
    }

    /// <summary>노트북이 보는 이 기기의 id(GattSession.DeviceId.Id).</summary>
    public string DeviceId => IdOf(Id);
    static string IdOf(string address) => "BluetoothLE#BluetoothLE00:1a:7d:da:71:13-" + address;

    /// <summary>지난 실행에서 맺은 짝처럼 라디오의 본딩 파일(LocalApplicationData/zenmebex-radio/bonds.txt)에 적는다.</summary>
    public static void Bond(Agent agent, string address, string kind, string name)
    {
        var file = Path.Combine(agent.Home, "zenmebex-radio", "bonds.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.AppendAllText(file, $"{IdOf(address)}\t{kind}\tEncryptionAndAuthentication\t{name}\n");
    }

    /// <summary>명령 한 줄을 보내고 답 한 줄을 받는다.</summary>
    public string Send(string command, int seconds = 20)
    {
        _out.WriteLine(command);
        if (!_answers.TryTake(out var answer, seconds * 1000))
            throw new TimeoutException($"'{command}' 에 답이 없다:\n{_agent.Output}");
        return answer;
    }

    /// <summary>`list` 의 줄들(end 앞까지).</summary>
    public List<string> List()
    {
        var lines = new List<string>();
        for (var line = Send("list"); line != "end"; line = _answers.TryTake(out var next, 5000) ? next : throw new TimeoutException("list 가 end 로 끝나지 않았다"))
            lines.Add(line);
        return lines;
    }

    public string Read(string what) => Send("read " + what);
    public string Write(string what, string text) => Send($"write {what} {Hex(text)}");

    /// <summary>hello 를 쓴다(앱이 보내는 JSON).</summary>
    public string SayHello(string name, string kind = "pad", bool pair = false, string ip = "127.0.0.1", int beacons = 1)
        => Write(Hello, $"{{\"device\":\"{name}\",\"kind\":\"{kind}\",\"width\":1180,\"height\":820,\"ip\":\"{ip}\",\"pair\":{(pair ? "true" : "false")},\"beacons\":{beacons}}}");

    /// <summary>노트북이 페어링을 걸어 오기를 기다린다.</summary>
    public bool PairingAsked(int seconds = 20) => _pairing.Wait(seconds * 1000);

    /// <summary>노트북 창에 뜬 번호(에이전트 출력의 ceremony 줄)를 읽어 passkey 로 보낸다.</summary>
    public string AnswerPin(string? pin = null, int from = 0)
    {
        if (!PairingAsked()) throw new TimeoutException("pairing 이 오지 않았다:\n" + _agent.Output);
        pin ??= ShownPin(from);
        return Send("passkey " + pin);
    }

    /// <summary>출력의 from 번째 글자 뒤에 뜬 번호(앞 기기의 번호를 집지 않게).</summary>
    public string ShownPin(int from = 0)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        Match m;
        while (!(m = Regex.Match(_agent.Output.Substring(from), @"ceremony: DisplayPin, 번호 (\d{6})", RegexOptions.RightToLeft)).Success)
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("번호가 나오지 않았다:\n" + _agent.Output);
            Thread.Sleep(100);
        }
        return m.Groups[1].Value;
    }

    /// <summary>앱처럼 페어링을 청하고 번호로 답한 뒤 hello 로 들어간다. 마지막 hello 의 답을 돌려준다.</summary>
    public string PairAndHello(string name = "iPad", string kind = "pad")
    {
        var from = _agent.Output.Length;
        var asked = SayHello(name, kind, pair: true);
        if (asked != "error 128") throw new Exception($"페어링 청에 {asked}:\n{_agent.Output}");
        var answer = AnswerPin(from: from);
        if (answer != "ok") throw new Exception($"번호에 {answer}:\n{_agent.Output}");
        return SayHello(name, kind);
    }

    /// <summary>조건에 맞는 알림 줄을 기다린다(없으면 null).</summary>
    public string? WaitNotify(Func<string, bool> match, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (Notifications.TryTake(out var line, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            if (match(line)) return line;
        return null;
    }

    public static string Hex(string text) => Hex(Encoding.UTF8.GetBytes(text));
    public static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));
    public static byte[] Bytes(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
    /// <summary>`ok <hex>` 답의 글자.</summary>
    public static string Text(string answer) => Encoding.UTF8.GetString(Bytes(answer.Substring(3)));

    public void Dispose() => _tcp.Close();
}
