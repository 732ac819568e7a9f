// Windows.Devices.Enumeration 자리에 선다: 기기 찾기(DeviceInformation·DeviceWatcher·AQS 고르개)와
// 페어링(DeviceInformationCustomPairing 의 DisplayPin 의식, 짝 지우기). 짝은 LoopbackRadio 의 본딩 파일에 남는다.
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind { Unknown = 0, DeviceInterface = 1, DeviceContainer = 2, Device = 3, DeviceInterfaceClass = 4, AssociationEndpoint = 5, AssociationEndpointContainer = 6, AssociationEndpointService = 7, DevicePanel = 8 }

    public enum DeviceWatcherStatus { Created = 0, Started = 1, EnumerationCompleted = 2, Stopping = 3, Stopped = 4, Aborted = 5 }

    [Flags]
    public enum DevicePairingKinds : uint { None = 0, ConfirmOnly = 1, DisplayPin = 2, ProvidePin = 4, ConfirmPinMatch = 8, ProvidePasswordCredential = 16, ProvideAddress = 32 }

    public enum DevicePairingProtectionLevel { Default = 0, None = 1, Encryption = 2, EncryptionAndAuthentication = 3 }

    public enum DevicePairingResultStatus
    {
        Paired = 0, NotReadyToPair = 1, NotPaired = 2, AlreadyPaired = 3, ConnectionRejected = 4, TooManyConnections = 5, HardwareFailure = 6,
        AuthenticationTimeout = 7, AuthenticationNotAllowed = 8, AuthenticationFailure = 9, NoSupportedProfiles = 10, ProtectionLevelCouldNotBeMet = 11,
        AccessDenied = 12, InvalidCeremonyData = 13, PairingCanceled = 14, OperationAlreadyInProgress = 15, RequiredHandlerNotRegistered = 16,
        RejectedByHandler = 17, RemoteDeviceHasAssociation = 18, Failed = 19,
    }

    public enum DeviceUnpairingResultStatus { Unpaired = 0, AlreadyUnpaired = 1, OperationAlreadyInProgress = 2, AccessDenied = 3, Failed = 4 }

    public sealed class DeviceInformation
    {
        internal DeviceInformation(string id, string name) { Id = id; Name = name; Pairing = new DeviceInformationPairing(this); }

        public string Id { get; }
        public string Name { get; }
        public DeviceInformationPairing Pairing { get; }

        /// <summary>고르개(AQS)에 맞는 기기들: 연결된 기기와 본딩된 기기 가운데서.</summary>
        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter) =>
            Task.FromResult<IReadOnlyList<DeviceInformation>>(LoopbackRadio.Devices().Where(d => LoopbackRadio.Matches(aqsFilter, d.Id)).ToList());

        /// <summary>모르는 기기면 WinRT 처럼 "요소를 찾을 수 없습니다"(0x80070490)를 던진다.</summary>
        public static Task<DeviceInformation> CreateFromIdAsync(string deviceId) =>
            Task.FromResult(LoopbackRadio.Find(deviceId) ?? throw new COMException("Element not found.", unchecked((int)0x80070490)));

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) => new(aqsFilter);
    }

    public sealed class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id) => Id = id;
        public string Id { get; }
    }

    /// <summary>고르개에 맞는 기기가 나타나면 Added, 사라지면(끊기거나 더는 안 맞으면) Removed.</summary>
    public sealed class DeviceWatcher
    {
        readonly string _filter;
        readonly HashSet<string> _seen = new();

        internal DeviceWatcher(string filter) => _filter = filter;

        public DeviceWatcherStatus Status { get; private set; } = DeviceWatcherStatus.Created;
        public event TypedEventHandler<DeviceWatcher, DeviceInformation>? Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Removed;

        public void Start()
        {
            Status = DeviceWatcherStatus.Started;
            lock (LoopbackRadio.Watchers) LoopbackRadio.Watchers.Add(this);
            Refresh();
            Status = DeviceWatcherStatus.EnumerationCompleted;
        }

        public void Stop()
        {
            lock (LoopbackRadio.Watchers) LoopbackRadio.Watchers.Remove(this);
            Status = DeviceWatcherStatus.Stopped;
        }

        internal void Refresh()
        {
            var now = LoopbackRadio.Devices().Where(d => LoopbackRadio.Matches(_filter, d.Id)).ToList();
            List<DeviceInformation> added;
            List<string> gone;
            lock (_seen)
            {
                added = now.Where(d => _seen.Add(d.Id)).ToList();
                gone = _seen.Where(id => now.All(d => d.Id != id)).ToList();
                _seen.ExceptWith(gone);
            }
            foreach (var d in added) Added?.Invoke(this, d);
            foreach (var id in gone) Removed?.Invoke(this, new DeviceInformationUpdate(id));
        }
    }

    public sealed class DeviceInformationPairing
    {
        readonly DeviceInformation _device;

        internal DeviceInformationPairing(DeviceInformation device) { _device = device; Custom = new DeviceInformationCustomPairing(device); }

        public bool IsPaired => LoopbackRadio.BondOf(_device.Id) != null;
        public DevicePairingProtectionLevel ProtectionLevel => LoopbackRadio.BondOf(_device.Id)?.Level ?? DevicePairingProtectionLevel.None;
        public DeviceInformationCustomPairing Custom { get; }

        public Task<DeviceUnpairingResult> UnpairAsync() =>
            Task.FromResult(new DeviceUnpairingResult(LoopbackRadio.Unbond(_device.Id) ? DeviceUnpairingResultStatus.Unpaired : DeviceUnpairingResultStatus.AlreadyUnpaired));
    }

    public sealed class DeviceUnpairingResult
    {
        internal DeviceUnpairingResult(DeviceUnpairingResultStatus status) => Status = status;
        public DeviceUnpairingResultStatus Status { get; }
    }

    public sealed class DevicePairingResult
    {
        internal DevicePairingResult(DevicePairingResultStatus status, DevicePairingProtectionLevel used) { Status = status; ProtectionLevelUsed = used; }
        public DevicePairingResultStatus Status { get; }
        public DevicePairingProtectionLevel ProtectionLevelUsed { get; }
    }

    public sealed class DevicePairingRequestedEventArgs
    {
        internal DevicePairingRequestedEventArgs(DevicePairingKinds kind, string pin) { PairingKind = kind; Pin = pin; }
        public DevicePairingKinds PairingKind { get; }
        public string Pin { get; }
        internal bool Accepted;
        public void Accept() => Accepted = true;
    }

    /// <summary>
    /// 노트북이 거는 페어링: 라디오가 새 여섯 자리 번호로 DisplayPin 을 올리고 기기에 `pairing` 을 보낸다.
    /// 기기가 30초 안에 맞는 `passkey` 를 보내면 EncryptionAndAuthentication 으로 본딩된다.
    /// </summary>
    public sealed class DeviceInformationCustomPairing
    {
        readonly DeviceInformation _device;
        internal DeviceInformationCustomPairing(DeviceInformation device) => _device = device;

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs>? PairingRequested;

        public async Task<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported, DevicePairingProtectionLevel minProtectionLevel)
        {
            if (LoopbackRadio.BondOf(_device.Id) is { } bond) return new(DevicePairingResultStatus.AlreadyPaired, bond.Level);
            var peer = LoopbackRadio.PeerOf(_device.Id);
            if (peer == null) return new(DevicePairingResultStatus.ConnectionRejected, DevicePairingProtectionLevel.None);

            var pin = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            var args = new DevicePairingRequestedEventArgs(DevicePairingKinds.DisplayPin, pin);
            PairingRequested?.Invoke(this, args);
            if (!args.Accepted) return new(DevicePairingResultStatus.RejectedByHandler, DevicePairingProtectionLevel.None);

            var answer = peer.AwaitPasskey(pin);
            peer.Send("pairing");
            var done = await Task.WhenAny(answer, Task.Delay(30_000));
            peer.AwaitPasskey(null);
            if (done != answer || answer.Result == null) return new(DevicePairingResultStatus.AuthenticationTimeout, DevicePairingProtectionLevel.None);
            return answer.Result == true
                ? new(DevicePairingResultStatus.Paired, DevicePairingProtectionLevel.EncryptionAndAuthentication)
                : new(DevicePairingResultStatus.AuthenticationFailure, DevicePairingProtectionLevel.None);
        }
    }
}
