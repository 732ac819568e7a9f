// Windows.Devices.Bluetooth.GenericAttributeProfile 자리에 선다: 이 노트북이 내놓는 GATT 서버
// (GattServiceProvider·GattLocalService·GattLocalCharacteristic·설명자, 읽기/쓰기 요청과 미루기, 구독, 알림).
// 서비스와 칸은 메모리에 있고, 칸마다 만들어지는 차례로 핸들 번호가 붙는다. 기기 쪽은 LoopbackRadio 가 TCP 로 논다.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        None = 0, Broadcast = 1, Read = 2, WriteWithoutResponse = 4, Write = 8, Notify = 16, Indicate = 32,
        AuthenticatedSignedWrites = 64, ExtendedProperties = 128, ReliableWrites = 256, WritableAuxiliaries = 512,
    }

    public enum GattProtectionLevel { Plain = 0, AuthenticationRequired = 1, EncryptionRequired = 2, EncryptionAndAuthenticationRequired = 3 }

    public enum GattServiceProviderAdvertisementStatus { Created = 0, Stopped = 1, Started = 2, Aborted = 3, StartedWithoutAllAdvertisementData = 4 }

    public enum GattWriteOption { WriteWithResponse = 0, WriteWithoutResponse = 1 }

    public enum GattCommunicationStatus { Success = 0, Unreachable = 1, ProtocolError = 2, AccessDenied = 3 }

    public static class GattProtocolError
    {
        public static byte InsufficientResources => 0x11;
    }

    public sealed class GattServiceProviderResult
    {
        internal GattServiceProviderResult(BluetoothError error, GattServiceProvider? provider) { Error = error; ServiceProvider = provider!; }
        public BluetoothError Error { get; }
        public GattServiceProvider ServiceProvider { get; }
    }

    public sealed class GattServiceProviderAdvertisingParameters
    {
        public bool IsDiscoverable { get; set; }
        public bool IsConnectable { get; set; }
    }

    public sealed class GattServiceProviderAdvertisementStatusChangedEventArgs
    {
        internal GattServiceProviderAdvertisementStatusChangedEventArgs(GattServiceProviderAdvertisementStatus status, BluetoothError error) { Status = status; Error = error; }
        public GattServiceProviderAdvertisementStatus Status { get; }
        public BluetoothError Error { get; }
    }

    /// <summary>
    /// 서비스 하나를 내놓는 것. StartAdvertising 으로 GATT 데이터베이스에 올라가 기기가 볼 수 있고,
    /// StopAdvertising 으로 내려간다. 연결할 수 있는 광고는 기기가 붙으면 멎는다(링크 계층이 그렇다).
    /// </summary>
    public sealed class GattServiceProvider
    {
        GattServiceProvider(Guid uuid) => Service = new GattLocalService(uuid);

        public GattLocalService Service { get; }
        public GattServiceProviderAdvertisementStatus AdvertisementStatus { get; private set; } = GattServiceProviderAdvertisementStatus.Created;
        public event TypedEventHandler<GattServiceProvider, GattServiceProviderAdvertisementStatusChangedEventArgs>? AdvertisementStatusChanged;

        internal bool Published, Connectable;

        public static Task<GattServiceProviderResult> CreateAsync(Guid serviceUuid)
        {
            if (!LoopbackRadio.On) return Task.FromResult(new GattServiceProviderResult(BluetoothError.RadioNotAvailable, null));
            var provider = new GattServiceProvider(serviceUuid);
            lock (LoopbackRadio.Gate) LoopbackRadio.Providers.Add(provider);
            return Task.FromResult(new GattServiceProviderResult(BluetoothError.Success, provider));
        }

        public void StartAdvertising(GattServiceProviderAdvertisingParameters parameters)
        {
            lock (LoopbackRadio.Gate) { Published = true; Connectable = parameters.IsConnectable; }
            Become(GattServiceProviderAdvertisementStatus.Started);
        }

        public void StopAdvertising()
        {
            lock (LoopbackRadio.Gate) Published = false;
            Become(GattServiceProviderAdvertisementStatus.Stopped);
        }

        internal void Become(GattServiceProviderAdvertisementStatus status)
        {
            AdvertisementStatus = status;
            AdvertisementStatusChanged?.Invoke(this, new(status, BluetoothError.Success));
        }
    }

    public sealed class GattLocalService
    {
        internal GattLocalService(Guid uuid) => Uuid = uuid;

        public Guid Uuid { get; }
        internal readonly List<GattLocalCharacteristic> Characteristics = new();

        public Task<GattLocalCharacteristicResult> CreateCharacteristicAsync(Guid characteristicUuid, GattLocalCharacteristicParameters parameters)
        {
            var made = new GattLocalCharacteristic(this, characteristicUuid, parameters, LoopbackRadio.NextHandle());
            lock (LoopbackRadio.Gate) Characteristics.Add(made);
            return Task.FromResult(new GattLocalCharacteristicResult(made));
        }
    }

    public sealed class GattLocalCharacteristicParameters
    {
        public GattCharacteristicProperties CharacteristicProperties { get; set; }
        public GattProtectionLevel ReadProtectionLevel { get; set; }
        public GattProtectionLevel WriteProtectionLevel { get; set; }
        public IBuffer? StaticValue { get; set; }
    }

    public sealed class GattLocalCharacteristicResult
    {
        internal GattLocalCharacteristicResult(GattLocalCharacteristic characteristic) => Characteristic = characteristic;
        public BluetoothError Error => BluetoothError.Success;
        public GattLocalCharacteristic Characteristic { get; }
    }

    public sealed class GattLocalDescriptorParameters
    {
        public IBuffer? StaticValue { get; set; }
    }

    public sealed class GattLocalDescriptor
    {
        internal GattLocalDescriptor(Guid uuid, IBuffer? value) { Uuid = uuid; StaticValue = value; }
        public Guid Uuid { get; }
        public IBuffer? StaticValue { get; }
    }

    public sealed class GattLocalDescriptorResult
    {
        internal GattLocalDescriptorResult(GattLocalDescriptor descriptor) => Descriptor = descriptor;
        public BluetoothError Error => BluetoothError.Success;
        public GattLocalDescriptor Descriptor { get; }
    }

    public sealed class GattLocalCharacteristic
    {
        readonly List<GattSubscribedClient> _clients = new();
        internal readonly List<GattLocalDescriptor> Descriptors = new();
        internal readonly GattLocalService Service;
        internal readonly int Handle;

        internal GattLocalCharacteristic(GattLocalService service, Guid uuid, GattLocalCharacteristicParameters parameters, int handle)
        {
            Service = service;
            Uuid = uuid;
            CharacteristicProperties = parameters.CharacteristicProperties;
            StaticValue = parameters.StaticValue;
            Handle = handle;
        }

        public Guid Uuid { get; }
        public GattCharacteristicProperties CharacteristicProperties { get; }
        public IBuffer? StaticValue { get; }

        public event TypedEventHandler<GattLocalCharacteristic, GattReadRequestedEventArgs>? ReadRequested;
        public event TypedEventHandler<GattLocalCharacteristic, GattWriteRequestedEventArgs>? WriteRequested;
        public event TypedEventHandler<GattLocalCharacteristic, object?>? SubscribedClientsChanged;

        public IReadOnlyList<GattSubscribedClient> SubscribedClients { get { lock (_clients) return _clients.ToList(); } }

        public Task<GattLocalDescriptorResult> CreateDescriptorAsync(Guid descriptorUuid, GattLocalDescriptorParameters parameters)
        {
            var made = new GattLocalDescriptor(descriptorUuid, parameters.StaticValue);
            lock (LoopbackRadio.Gate) Descriptors.Add(made);
            return Task.FromResult(new GattLocalDescriptorResult(made));
        }

        /// <summary>구독한 모두에게 보낸다.</summary>
        public async Task<IReadOnlyList<GattClientNotificationResult>> NotifyValueAsync(IBuffer value)
        {
            var results = new List<GattClientNotificationResult>();
            foreach (var client in SubscribedClients) results.Add(await NotifyValueAsync(value, client));
            return results;
        }

        /// <summary>한 구독자에게만 보낸다. 링크가 끊겼으면 Unreachable.</summary>
        public Task<GattClientNotificationResult> NotifyValueAsync(IBuffer value, GattSubscribedClient subscribedClient)
        {
            bool sent = subscribedClient.Session.Peer.Send($"notify {Handle} {LoopbackRadio.Hex(ByteBuffer.Bytes(value))}");
            return Task.FromResult(new GattClientNotificationResult(sent ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable));
        }

        /// <summary>기기가 CCCD 를 쓰거나 떠났다. 바뀌었으면 SubscribedClientsChanged.</summary>
        internal void Subscribe(GattSession session, bool on)
        {
            lock (_clients)
            {
                var had = _clients.FirstOrDefault(c => c.Session == session);
                if (on == (had != null)) return;
                if (on) _clients.Add(new GattSubscribedClient(session)); else _clients.Remove(had!);
            }
            SubscribedClientsChanged?.Invoke(this, null);
        }

        /// <summary>기기의 읽기를 처리기에 넘기고, 미루기가 끝나면 응답을 준다(정적 값은 라디오가 바로 답한다).</summary>
        internal Task<(byte[]? Value, byte? Error)> ReadAsync(GattSession session, uint offset)
        {
            if (StaticValue != null) return Task.FromResult<(byte[]?, byte?)>((ByteBuffer.Bytes(StaticValue), null));
            var request = new GattReadRequest(offset);
            var args = new GattReadRequestedEventArgs(session, request);
            ReadRequested?.Invoke(this, args);
            return args.AnsweredAsync(request);
        }

        internal Task<(byte[]? Value, byte? Error)> WriteAsync(GattSession session, byte[] value, GattWriteOption option)
        {
            var request = new GattWriteRequest(new ByteBuffer(value), option);
            var args = new GattWriteRequestedEventArgs(session, request);
            WriteRequested?.Invoke(this, args);
            return args.AnsweredAsync(request);
        }
    }

    /// <summary>요청 하나: 처리기가 RespondWith… 로 답을 정한다.</summary>
    public abstract class GattRequestBase
    {
        internal (byte[]? Value, byte? Error)? Answer;
    }

    public sealed class GattReadRequest : GattRequestBase
    {
        internal GattReadRequest(uint offset) { Offset = offset; }
        /// <summary>긴 값을 여러 번에 나눠 읽을 때(Read Blob) 이번에 읽기 시작하는 자리.</summary>
        public uint Offset { get; }
        /// <summary>기기가 한 번에 받을 수 있는 최대 길이(속성 값의 최대 512바이트).</summary>
        public uint Length => 512;
        public void RespondWithValue(IBuffer value) => Answer = (ByteBuffer.Bytes(value), null);
        public void RespondWithProtocolError(byte protocolError) => Answer = (null, protocolError);
    }

    public sealed class GattWriteRequest : GattRequestBase
    {
        internal GattWriteRequest(IBuffer value, GattWriteOption option) { Value = value; Option = option; }
        public IBuffer Value { get; }
        public GattWriteOption Option { get; }
        public void Respond() => Answer = (null, null);
        public void RespondWithProtocolError(byte protocolError) => Answer = (null, protocolError);
    }

    /// <summary>읽기/쓰기 요청 인자의 공통: 미루기를 잡지 않았으면 처리기가 돌아온 때, 잡았으면 Complete 때 끝난다.</summary>
    public abstract class GattRequestedEventArgsBase
    {
        readonly TaskCompletionSource<bool> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        readonly GattRequestBase _request;
        bool _deferred;

        internal GattRequestedEventArgsBase(GattSession session, GattRequestBase request) { Session = session; _request = request; }

        public GattSession Session { get; }

        public Deferral GetDeferral()
        {
            _deferred = true;
            return new Deferral(() => _done.TrySetResult(true));
        }

        private protected Task<T> Request<T>() where T : GattRequestBase => Task.FromResult((T)_request);

        /// <summary>응답이 정해지면(30초 ATT 시간 안에) 준다. 답 없이 끝나면 오류 0x0E(Unlikely Error).</summary>
        internal async Task<(byte[]? Value, byte? Error)> AnsweredAsync(GattRequestBase request)
        {
            if (!_deferred) _done.TrySetResult(true);
            await Task.WhenAny(_done.Task, Task.Delay(30_000));
            return request.Answer ?? (null, (byte)0x0E);
        }
    }

    public sealed class GattReadRequestedEventArgs : GattRequestedEventArgsBase
    {
        internal GattReadRequestedEventArgs(GattSession session, GattReadRequest request) : base(session, request) { }
        public Task<GattReadRequest> GetRequestAsync() => Request<GattReadRequest>();
    }

    public sealed class GattWriteRequestedEventArgs : GattRequestedEventArgsBase
    {
        internal GattWriteRequestedEventArgs(GattSession session, GattWriteRequest request) : base(session, request) { }
        public Task<GattWriteRequest> GetRequestAsync() => Request<GattWriteRequest>();
    }

    /// <summary>붙은 기기 하나와의 GATT 세션.</summary>
    public sealed class GattSession
    {
        internal readonly LoopbackRadio.Peer Peer;
        internal GattSession(LoopbackRadio.Peer peer) { Peer = peer; DeviceId = new BluetoothDeviceId(peer.Id); }
        public BluetoothDeviceId DeviceId { get; }
    }

    public sealed class GattSubscribedClient
    {
        internal GattSubscribedClient(GattSession session) => Session = session;
        public GattSession Session { get; }
    }

    public sealed class GattClientNotificationResult
    {
        internal GattClientNotificationResult(GattCommunicationStatus status) => Status = status;
        public GattCommunicationStatus Status { get; }
        public byte? ProtocolError => null;
    }
}
