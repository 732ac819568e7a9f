// Windows.Devices.Bluetooth.Advertisement 자리에 선다: 광고(제조사 데이터)를 내는 BluetoothLEAdvertisementPublisher.
// 낸 광고는 라디오의 `list` 에 `beacon <상태> <회사 번호> <hex>` 로 보인다.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEAdvertisementPublisherStatus { Created = 0, Waiting = 1, Started = 2, Stopping = 3, Stopped = 4, Aborted = 5 }

    public sealed class BluetoothLEManufacturerData
    {
        public BluetoothLEManufacturerData(ushort companyId, IBuffer data) { CompanyId = companyId; Data = data; }
        public ushort CompanyId { get; }
        public IBuffer Data { get; }
    }

    public sealed class BluetoothLEAdvertisement
    {
        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
    }

    public sealed class BluetoothLEAdvertisementPublisherStatusChangedEventArgs
    {
        internal BluetoothLEAdvertisementPublisherStatusChangedEventArgs(BluetoothLEAdvertisementPublisherStatus status, BluetoothError error) { Status = status; Error = error; }
        public BluetoothLEAdvertisementPublisherStatus Status { get; }
        public BluetoothError Error { get; }
    }

    public sealed class BluetoothLEAdvertisementPublisher
    {
        public BluetoothLEAdvertisementPublisher(BluetoothLEAdvertisement advertisement)
        {
            Advertisement = advertisement;
            lock (LoopbackRadio.Gate) LoopbackRadio.Publishers.Add(this);
        }

        public BluetoothLEAdvertisement Advertisement { get; }
        public BluetoothLEAdvertisementPublisherStatus Status { get; private set; } = BluetoothLEAdvertisementPublisherStatus.Created;
        public event TypedEventHandler<BluetoothLEAdvertisementPublisher, BluetoothLEAdvertisementPublisherStatusChangedEventArgs>? StatusChanged;

        /// <summary>라디오가 서 있지 않으면 Aborted(RadioNotAvailable).</summary>
        public void Start()
        {
            if (LoopbackRadio.On) Become(BluetoothLEAdvertisementPublisherStatus.Started, BluetoothError.Success);
            else Become(BluetoothLEAdvertisementPublisherStatus.Aborted, BluetoothError.RadioNotAvailable);
        }

        public void Stop() => Become(BluetoothLEAdvertisementPublisherStatus.Stopped, BluetoothError.Success);

        void Become(BluetoothLEAdvertisementPublisherStatus status, BluetoothError error)
        {
            Status = status;
            StatusChanged?.Invoke(this, new(status, error));
        }
    }
}
