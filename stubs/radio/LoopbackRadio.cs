// 블루투스 라디오 자리에 선다(Windows 의 블루투스 스택과 근처의 기기들). 위의 Windows.Devices.* 자리들이 이것을 쓴다.
// 127.0.0.1:ZENMEBEX_RADIO_PORT(없으면 47820)에서 처음 라디오를 부른 때부터 기다린다. TCP 연결 하나가 근처 기기 하나다.
//   첫 줄: device <id> <pad|phone|mouse> <이름…>   (id 는 기기의 블루투스 주소)
//   list · read <uuid|핸들> [오프셋] · write <uuid|핸들> <hex> · send <uuid|핸들> <hex> · subscribe/unsubscribe <uuid|핸들> · passkey <숫자>
//   한 줄에 한 답(list 는 end 까지), 알림은 아무 때나 `notify <핸들> <hex>`, 노트북이 페어링을 걸면 `pairing`.
// 본딩은 LocalApplicationData/zenmebex-radio/bonds.txt 에 남아 다음 실행도 본다.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

static class LoopbackRadio
{
    internal static readonly object Gate = new();
    internal static readonly List<GattServiceProvider> Providers = new();
    internal static readonly List<BluetoothLEAdvertisementPublisher> Publishers = new();
    internal static readonly List<DeviceWatcher> Watchers = new();
    static readonly Dictionary<string, Peer> Peers = new();
    static TcpListener? _listener;
    static string? _lastFailure;
    static int _handles;

    /// <summary>이 노트북 어댑터의 주소.</summary>
    const string Local = "00:1a:7d:da:71:13";
    internal const string LowEnergy = "{bb7bb05e-5972-42b5-94fc-76eaa7084d49}", Classic = "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}";
    /// <summary>기기가 처음 잡는 연결 간격(1.25ms 단위, 30ms).</summary>
    internal const ushort DefaultInterval = 24;

    static string BondFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "zenmebex-radio", "bonds.txt");

    /// <summary>라디오가 섰는지. 처음 부를 때(못 섰으면 부를 때마다) 루프백 포트를 연다.</summary>
    internal static bool On
    {
        get
        {
            lock (Gate)
            {
                if (_listener != null) return true;
                var port = int.TryParse(Environment.GetEnvironmentVariable("ZENMEBEX_RADIO_PORT"), out var p) ? p : 47820;
                try
                {
                    var listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    _listener = listener;
                    new Thread(() => Accept(listener)) { IsBackground = true, Name = "radio" }.Start();
                    Console.WriteLine($"[radio] 127.0.0.1:{port} 에서 기기를 기다린다");
                    return true;
                }
                catch (SocketException ex)
                {
                    if (ex.Message != _lastFailure) Console.WriteLine($"[radio] 포트 {port} 를 열지 못해 라디오가 꺼져 있다: {ex.Message}");
                    _lastFailure = ex.Message;
                    return false;
                }
            }
        }
    }

    internal static int NextHandle() => Interlocked.Increment(ref _handles);

    internal static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));

    internal static ushort AppearanceOf(string kind) => kind switch
    {
        "phone" => 0x0040,   // Phone
        "mouse" => 0x03C2,   // Human Interface Device · Mouse
        _ => 0x008F,         // Computer · Tablet
    };

    internal static ulong AddressOf(string id) => Convert.ToUInt64(id.Substring(id.LastIndexOf('-') + 1).Replace(":", ""), 16);

    /// <summary>기기가 댄 id 가 블루투스 주소 꼴이면 그대로, 아니면 그 이름에서 늘 같은 주소를 만든다.</summary>
    static string MacOf(string id)
    {
        var hex = id.Replace(":", "").Replace("-", "").ToLowerInvariant();
        if (!Regex.IsMatch(hex, "^[0-9a-f]{12}$"))
            using (var md5 = MD5.Create()) hex = Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(id))).Substring(0, 12);
        return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
    }

    // ---- 기기 찾기 ----------------------------------------------------------------

    internal static Peer? PeerOf(string id) { lock (Gate) return Peers.TryGetValue(id, out var p) ? p : null; }

    internal static string? KindOf(string id) => PeerOf(id)?.Kind ?? BondOf(id)?.Kind;

    /// <summary>지금 연결된 기기와 본딩된 기기.</summary>
    internal static List<DeviceInformation> Devices()
    {
        lock (Gate)
        {
            var all = Peers.Values.Select(p => new DeviceInformation(p.Id, p.Name)).ToList();
            foreach (var (id, bond) in Bonds())
                if (!Peers.ContainsKey(id)) all.Add(new DeviceInformation(id, bond.Name));
            return all;
        }
    }

    internal static DeviceInformation? Find(string id) => Devices().FirstOrDefault(d => d.Id == id);

    internal static string Selector(string protocol, string property, bool value) =>
        $"System.Devices.Aep.ProtocolId:=\"{protocol}\" AND System.Devices.Aep.{property}:=System.StructuredQueryType.Boolean#{(value ? "True" : "False")}";

    /// <summary>AQS 고르개의 프로토콜과 IsPaired/IsConnected 조건을 본다.</summary>
    internal static bool Matches(string aqs, string id)
    {
        if (!aqs.Contains($"ProtocolId:=\"{LowEnergy}\"")) return false;
        foreach (Match m in Regex.Matches(aqs, @"System\.Devices\.Aep\.(IsPaired|IsConnected):=System\.StructuredQueryType\.Boolean#(True|False)"))
        {
            bool has = m.Groups[1].Value == "IsPaired" ? BondOf(id) != null : PeerOf(id) != null;
            if (has != (m.Groups[2].Value == "True")) return false;
        }
        return true;
    }

    /// <summary>기기가 붙거나 떠나거나(link) 본딩이 바뀌었다: 찾는 이들에게, 링크가 바뀌었으면 링크를 보는 이들에게도 알린다.</summary>
    static void Changed(string id, bool link = false)
    {
        List<DeviceWatcher> watchers;
        lock (Watchers) watchers = Watchers.ToList();
        foreach (var w in watchers) w.Refresh();
        if (link) BluetoothLEDevice.LinkChanged(id);
    }

    // ---- 본딩 -----------------------------------------------------------------------

    internal sealed record Bond(string Kind, DevicePairingProtectionLevel Level, string Name);

    static Dictionary<string, Bond> Bonds()
    {
        var bonds = new Dictionary<string, Bond>();
        if (!File.Exists(BondFile)) return bonds;
        foreach (var line in File.ReadAllLines(BondFile))
        {
            var f = line.Split('\t');
            if (f.Length == 4) bonds[f[0]] = new Bond(f[1], (DevicePairingProtectionLevel)Enum.Parse(typeof(DevicePairingProtectionLevel), f[2]), f[3]);
        }
        return bonds;
    }

    static void Save(Dictionary<string, Bond> bonds)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(BondFile)!);
        File.WriteAllLines(BondFile, bonds.Select(b => $"{b.Key}\t{b.Value.Kind}\t{b.Value.Level}\t{b.Value.Name}"));
    }

    internal static Bond? BondOf(string id) { lock (Gate) return Bonds().TryGetValue(id, out var b) ? b : null; }

    /// <summary>짝을 지운다. 있었으면 true.</summary>
    internal static bool Unbond(string id)
    {
        bool had;
        lock (Gate)
        {
            var bonds = Bonds();
            had = bonds.Remove(id);
            if (had) Save(bonds);
        }
        if (had) { Console.WriteLine($"[radio] 본딩을 지웠다: {id}"); Changed(id); }
        return had;
    }

    static void Bonded(Peer peer)
    {
        lock (Gate)
        {
            var bonds = Bonds();
            bonds[peer.Id] = new Bond(peer.Kind, DevicePairingProtectionLevel.EncryptionAndAuthentication, peer.Name);
            Save(bonds);
        }
        Console.WriteLine($"[radio] {peer.Name} 와 본딩했다(EncryptionAndAuthentication)");
        Changed(peer.Id);
    }

    // ---- 기기 하나 ---------------------------------------------------------------------

    internal sealed class Peer
    {
        public readonly string Id, Kind, Name;
        public readonly GattSession Session;
        volatile ushort _interval = DefaultInterval;
        readonly StreamWriter _out;
        volatile bool _gone;
        string? _pin;
        TaskCompletionSource<bool?>? _passkey;

        public Peer(string address, string kind, string name, StreamWriter output)
        {
            Id = $"BluetoothLE#BluetoothLE{Local}-{MacOf(address)}";
            Kind = kind;
            Name = name;
            _out = output;
            Session = new GattSession(this);
        }

        /// <summary>링크가 도는 간격(1.25ms 단위). 바뀌면 라디오가 알린다.</summary>
        public ushort Interval
        {
            get => _interval;
            set
            {
                if (_interval == value) return;
                _interval = value;
                Console.WriteLine($"[radio] {Name}: 연결 간격 {value * 1.25:F2}ms");
            }
        }

        /// <summary>한 줄 보낸다. 링크가 끊겼으면 false.</summary>
        public bool Send(string line)
        {
            if (_gone) return false;
            lock (_out)
            {
                try { _out.Write(line + "\n"); _out.Flush(); return true; }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException) { return false; }
            }
        }

        /// <summary>이 번호에 대한 기기의 답(맞음 true, 틀림 false, 떠남 null)을 기다린다. null 이면 기다림을 거둔다.</summary>
        public Task<bool?> AwaitPasskey(string? pin)
        {
            lock (this)
            {
                _pin = pin;
                _passkey = pin == null ? null : new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
                return _passkey?.Task ?? Task.FromResult<bool?>(null);
            }
        }

        public string Passkey(string digits)
        {
            TaskCompletionSource<bool?>? waiting;
            bool right;
            lock (this) { waiting = _passkey; right = digits == _pin; _passkey = null; }
            if (waiting == null) return "error 8";   // 걸린 페어링이 없다
            if (right) Bonded(this);
            waiting.TrySetResult(right);
            return right ? "ok" : "error 1";         // SMP: Passkey Entry Failed
        }

        public void Gone()
        {
            _gone = true;
            TaskCompletionSource<bool?>? waiting;
            lock (this) { waiting = _passkey; _passkey = null; }
            waiting?.TrySetResult(null);
        }
    }

    static void Accept(TcpListener listener)
    {
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true, Name = "radio peer" }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var input = new StreamReader(stream, Encoding.UTF8);
        var output = new StreamWriter(stream, new UTF8Encoding(false));
        var first = input.ReadLine()?.Split(new[] { ' ' }, 4);
        if (first is not ["device", _, "pad" or "phone" or "mouse", _])
        {
            output.Write("error device <id> <pad|phone|mouse> <name>\n");
            output.Flush();
            return;
        }
        var peer = new Peer(first[1], first[2], first[3], output);
        lock (Gate) Peers[peer.Id] = peer;
        Console.WriteLine($"[radio] {peer.Name}({peer.Kind}) 가 붙었다: {peer.Id}");
        // 연결할 수 있는 광고는 연결이 맺어지면 멎는다.
        List<GattServiceProvider> advertising;
        lock (Gate) advertising = Providers.Where(p => p.Published && p.Connectable && p.AdvertisementStatus == GattServiceProviderAdvertisementStatus.Started).ToList();
        foreach (var p in advertising) p.Become(GattServiceProviderAdvertisementStatus.Stopped);
        Changed(peer.Id, link: true);
        try
        {
            for (string? line; (line = input.ReadLine()) != null;)
                if (line.Trim().Length > 0)
                {
                    string answer;
                    try { answer = Answer(peer, line.Trim()); }
                    catch (FormatException) { answer = "error 4"; }   // Invalid PDU: hex 가 아니다
                    peer.Send(answer);
                }
        }
        catch (IOException) { }
        finally
        {
            peer.Gone();
            lock (Gate) if (Peers.TryGetValue(peer.Id, out var now) && now == peer) Peers.Remove(peer.Id);
            foreach (var c in Characteristics()) c.Subscribe(peer.Session, false);
            Console.WriteLine($"[radio] {peer.Name} 가 떠났다");
            Changed(peer.Id, link: true);
        }
    }

    /// <summary>GATT 데이터베이스에 올라 있는(광고를 시작한) 서비스들의 칸.</summary>
    static List<GattLocalCharacteristic> Characteristics()
    {
        lock (Gate) return Providers.Where(p => p.Published).SelectMany(p => p.Service.Characteristics).ToList();
    }

    /// <summary>명령 한 줄의 답. 오류 번호는 ATT 의 것이다.</summary>
    static string Answer(Peer peer, string line)
    {
        var words = line.Split(new[] { ' ' }, 3);
        if (words[0] == "list") return List();
        if (words[0] == "passkey") return peer.Passkey(words.Length > 1 ? words[1] : "");
        if (words.Length < 2 || words[0] is not ("read" or "write" or "send" or "subscribe" or "unsubscribe")) return "error 6";   // Request Not Supported

        var target = words[1];
        var c = Characteristics().FirstOrDefault(x => int.TryParse(target, out var h) ? x.Handle == h : Guid.TryParse(target, out var g) && x.Uuid == g);
        if (c == null) return "error 1";   // Invalid Handle
        var props = c.CharacteristicProperties;
        switch (words[0])
        {
            case "read":
                if (!props.HasFlag(GattCharacteristicProperties.Read)) return "error 2";   // Read Not Permitted
                var read = c.ReadAsync(peer.Session, words.Length > 2 ? uint.Parse(words[2]) : 0).Result;
                return read.Error is { } readError ? $"error {readError}" : $"ok {Hex(read.Value!)}";
            case "write" or "send":
                bool withResponse = words[0] == "write";
                if (!props.HasFlag(withResponse ? GattCharacteristicProperties.Write : GattCharacteristicProperties.WriteWithoutResponse)) return "error 3";   // Write Not Permitted
                var hex = words.Length > 2 ? words[2] : "";
                var value = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
                var written = c.WriteAsync(peer.Session, value, withResponse ? GattWriteOption.WriteWithResponse : GattWriteOption.WriteWithoutResponse).Result;
                return withResponse && written.Error is { } writeError ? $"error {writeError}" : "ok";
            default:
                if ((props & (GattCharacteristicProperties.Notify | GattCharacteristicProperties.Indicate)) == 0) return "error 3";
                c.Subscribe(peer.Session, words[0] == "subscribe");
                return "ok";
        }
    }

    static string List()
    {
        var lines = new List<string>();
        lock (Gate)
        {
            foreach (var p in Providers.Where(p => p.Published))
            {
                lines.Add($"service {p.Service.Uuid} {p.AdvertisementStatus}");
                foreach (var c in p.Service.Characteristics)
                    lines.Add($"char {c.Handle} {p.Service.Uuid} {c.Uuid} {c.CharacteristicProperties.ToString().Replace(", ", "|")}");
            }
            foreach (var b in Publishers)
                foreach (var data in b.Advertisement.ManufacturerData)
                    lines.Add($"beacon {b.Status} {data.CompanyId} {Hex(Windows.Storage.Streams.ByteBuffer.Bytes(data.Data))}");
        }
        lines.Add("end");
        return string.Join("\n", lines);
    }
}
