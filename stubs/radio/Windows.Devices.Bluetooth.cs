// Windows.Devices.Bluetooth 자리에 선다: 이 노트북의 블루투스 어댑터와 근처의 LE 기기들.
// 기기는 LoopbackRadio 에 TCP 로 붙은 것(연결됨)과 본딩 파일에 남은 것(페어링됨)이다.
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError { Success = 0, RadioNotAvailable = 1, ResourceInUse = 2, DeviceNotConnected = 3, OtherError = 4, DisabledByPolicy = 5, NotSupported = 6, DisabledByUser = 7, ConsentRequired = 8, TransportNotSupported = 9 }

    public enum BluetoothConnectionStatus { Disconnected = 0, Connected = 1 }

    public sealed class BluetoothDeviceId
    {
        internal BluetoothDeviceId(string id) => Id = id;
        public string Id { get; }
    }

    public sealed class BluetoothAdapter
    {
        BluetoothAdapter() { }

        /// <summary>라디오가 섰으면(루프백 포트를 열었으면) 어댑터, 아니면 null.</summary>
        public static Task<BluetoothAdapter?> GetDefaultAsync() => Task.FromResult(LoopbackRadio.On ? new BluetoothAdapter() : null);

        /// <summary>이 라디오는 GATT 서버(주변기기 역할)를 낸다.</summary>
        public bool IsPeripheralRoleSupported => true;
    }

    public static class BluetoothLEAppearanceCategories
    {
        public static ushort Phone => 1;
        public static ushort HumanInterfaceDevice => 15;
    }

    /// <summary>외형 값: 위 10비트가 갈래, 아래 6비트가 세부.</summary>
    public sealed class BluetoothLEAppearance
    {
        readonly ushort _raw;
        internal BluetoothLEAppearance(ushort raw) => _raw = raw;
        public ushort Category => (ushort)(_raw >> 6);
    }

    public sealed class BluetoothLEConnectionParameters
    {
        internal BluetoothLEConnectionParameters(ushort interval) => ConnectionInterval = interval;
        /// <summary>1.25ms 단위.</summary>
        public ushort ConnectionInterval { get; }
    }

    public sealed class BluetoothLEPreferredConnectionParameters
    {
        BluetoothLEPreferredConnectionParameters(ushort min) => MinConnectionInterval = min;
        public ushort MinConnectionInterval { get; }
        public static BluetoothLEPreferredConnectionParameters ThroughputOptimized { get; } = new(6);
        public static BluetoothLEPreferredConnectionParameters PowerOptimized { get; } = new(96);   // 120ms: 폰이 천천히 돈다
    }

    public enum BluetoothLEPreferredConnectionParametersRequestStatus { Unspecified = 0, Success = 1, DeviceNotAvailable = 2, AccessDenied = 3 }

    /// <summary>잡고 있는 동안 링크가 그 간격으로 돈다. Dispose 하면 기기의 기본 간격으로 돌아간다.</summary>
    public sealed class BluetoothLEPreferredConnectionParametersRequest : IDisposable
    {
        readonly LoopbackRadio.Peer? _peer;
        internal BluetoothLEPreferredConnectionParametersRequest(LoopbackRadio.Peer? peer) { _peer = peer; }
        public BluetoothLEPreferredConnectionParametersRequestStatus Status => _peer != null ? BluetoothLEPreferredConnectionParametersRequestStatus.Success : BluetoothLEPreferredConnectionParametersRequestStatus.DeviceNotAvailable;
        public void Dispose() { if (_peer != null) _peer.Interval = LoopbackRadio.DefaultInterval; }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        static readonly List<BluetoothLEDevice> s_open = new();

        BluetoothLEDevice(DeviceInformation info, string kind)
        {
            DeviceInformation = info;
            Appearance = new BluetoothLEAppearance(LoopbackRadio.AppearanceOf(kind));
            lock (s_open) s_open.Add(this);
        }

        public DeviceInformation DeviceInformation { get; }
        public string DeviceId => DeviceInformation.Id;
        public string Name => DeviceInformation.Name;
        public ulong BluetoothAddress => LoopbackRadio.AddressOf(DeviceInformation.Id);
        public BluetoothLEAppearance Appearance { get; }
        public BluetoothConnectionStatus ConnectionStatus => LoopbackRadio.PeerOf(DeviceId) != null ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;
        public event TypedEventHandler<BluetoothLEDevice, object?>? ConnectionStatusChanged;

        /// <summary>연결돼 있거나 본딩된 기기만 나온다. 모르는 기기는 null.</summary>
        public static Task<BluetoothLEDevice?> FromIdAsync(string deviceId)
        {
            var info = LoopbackRadio.Find(deviceId);
            return Task.FromResult(info == null ? null : new BluetoothLEDevice(info, LoopbackRadio.KindOf(deviceId)!));
        }

        public static string GetDeviceSelectorFromPairingState(bool pairingState) => LoopbackRadio.Selector(LoopbackRadio.LowEnergy, "IsPaired", pairingState);

        public static string GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus connectionStatus) =>
            LoopbackRadio.Selector(LoopbackRadio.LowEnergy, "IsConnected", connectionStatus == BluetoothConnectionStatus.Connected);

        public BluetoothLEConnectionParameters GetConnectionParameters() =>
            new(LoopbackRadio.PeerOf(DeviceId)?.Interval ?? 0);

        public BluetoothLEPreferredConnectionParametersRequest RequestPreferredConnectionParameters(BluetoothLEPreferredConnectionParameters preferredConnectionParameters)
        {
            var peer = LoopbackRadio.PeerOf(DeviceId);
            if (peer != null) peer.Interval = preferredConnectionParameters.MinConnectionInterval;
            return new BluetoothLEPreferredConnectionParametersRequest(peer);
        }

        /// <summary>라디오가 이 기기의 링크가 서거나 끊겼다고 알린다.</summary>
        internal static void LinkChanged(string id)
        {
            List<BluetoothLEDevice> open;
            lock (s_open) open = s_open.Where(d => d.DeviceId == id).ToList();
            foreach (var d in open) d.ConnectionStatusChanged?.Invoke(d, null);
        }

        public void Dispose() { lock (s_open) s_open.Remove(this); }
    }

    /// <summary>클래식(BR/EDR) 기기. 이 라디오의 기기들은 모두 LE 라 고르개에 걸리는 것이 없다.</summary>
    public static class BluetoothDevice
    {
        public static string GetDeviceSelectorFromPairingState(bool pairingState) => LoopbackRadio.Selector(LoopbackRadio.Classic, "IsPaired", pairingState);
    }
}
