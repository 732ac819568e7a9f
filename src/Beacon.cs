/*
 * Advertises a Bluetooth LE beacon in the iBeacon layout, with a fixed UUID and a major and minor
 * taken from Settings.BeaconId. Start picks an id on first use and may flip the low bit of the
 * major, then Publish replaces any earlier publisher with a new one. Rest and Wake stop and
 * restart that publisher, and KeepAdvertising restarts it if it has stopped on its own. Publish
 * and KeepAdvertising both check the shared _resting flag, so neither starts advertising during a
 * rest.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;

// 블루투스 비콘을 낸다. 모양은 아이비콘이다.
static class Beacon {
    public static readonly Guid Uuid = Guid.Parse("a67f6616-9d81-47d5-bbbf-8dd83ae1699b");

    /// <summary>
    /// Written as the last payload byte, where -59 becomes 0xC5.
    /// </summary>
    const sbyte MeasuredPower = -59;

    static BluetoothLEAdvertisementPublisher? _publisher;

    // 쉬는 동안에는 광고를 끈다.
    public static bool Resting => _resting;
    /// <summary>
    /// Read without a lock, hence volatile. Rest and Wake return early when the flag already has
    /// the wanted value, so repeated calls neither stop nor start the publisher twice.
    /// </summary>
    static volatile bool _resting;
    public static void Rest(string why)
    {
        if (_resting) return;
        _resting = true;
        try { _publisher?.Stop(); }
        catch (Exception ex) { Console.WriteLine($"[beacon] 멈추지 못했다: {ex.Message}"); }
        Console.WriteLine($"[beacon] 쉰다 — {why}");
    }
    public static void Wake(string why)
    {
        if (!_resting) return;
        _resting = false;
        try { _publisher?.Start(); }
        catch (Exception ex) { Console.WriteLine($"[beacon] 다시 내지 못했다: {ex.Message}"); }
        Console.WriteLine($"[beacon] 다시 낸다 — {why}");
    }

    static Guid Current => Uuid;
    // major·minor 는 BeaconId 의 위·아래 16비트다.
    public static ushort Major => (ushort)(Settings.BeaconId >> 16);
    public static ushort Minor => (ushort)Settings.BeaconId;

    /// <summary>
    /// The major that was actually published, set by Start. Publish uses Major instead while this
    /// is zero.
    /// </summary>
    static ushort _advertised;
    // 실제로 낸 번호.
    internal static ushort Advertised(ushort major, bool pairs, bool flip) =>
        pairs && flip ? (ushort)(major ^ 1) : major;

    // 아이비콘 조각: 02 15 + UUID(16, 큰 끝부터) + major + minor + 세기.
    internal static byte[] Payload(ushort major, ushort minor) => Payload(Uuid, major, minor);
    private static byte[] Payload(Guid uuid, ushort major, ushort minor)
    {
        // 0x15 is 21, the count of bytes after it: 16 for the UUID, 2 for the major, 2 for the
        // minor and 1 for the power.
        var b = new byte[23];
        b[0] = 0x02; b[1] = 0x15;
        uuid.ToByteArray(bigEndian: true).CopyTo(b, 2);
        b[18] = (byte)(major >> 8); b[19] = (byte)major;
        b[20] = (byte)(minor >> 8); b[21] = (byte)minor;
        b[22] = unchecked((byte)MeasuredPower);
        return b;
    }

    public static void Start()
    {
        if (Settings.BeaconId == 0)
        {
            // Zero means no id has been chosen yet. This draws one from 1 to int.MaxValue - 1 and
            // sets Dirty.
            Settings.BeaconId = RandomNumberGenerator.GetInt32(1, int.MaxValue);
            Settings.Dirty = true;
        }
        if (Settings.BeaconPairs)
        {
            // With pairs on, each Start toggles the flag, so successive runs alternate between the
            // major and the major with its low bit flipped, e.g. 0x307C then 0x307D.
            Settings.BeaconFlip = !Settings.BeaconFlip;
            Settings.Dirty = true;
        }
        _advertised = Advertised(Major, Settings.BeaconPairs, Settings.BeaconFlip);
        Publish();
    }

    static void Publish()
    {
        try
        {
            // The old publisher is stopped before it is replaced. The new one starts only when not
            // resting; otherwise a later Wake starts it.
            _publisher?.Stop();
            var ad = new BluetoothLEAdvertisement();
            var major = _advertised == 0 ? Major : _advertised;
            // The payload is sent as manufacturer data with ID 76. ToBuffer turns the byte array
            // into the IBuffer that this API takes.
            ad.ManufacturerData.Add(new BluetoothLEManufacturerData(76, ToBuffer(Payload(Current, major, Minor))));
            _publisher = new BluetoothLEAdvertisementPublisher(ad);
            _publisher.StatusChanged += (_, e) => Console.WriteLine($"[beacon] {e.Status}, error {e.Error}");
            if (!_resting) _publisher.Start();
            Console.WriteLine($"[beacon] {Current} major {major}{(major != Major ? $" (짝, 알려 준 번호 {Major})" : "")} minor {Minor}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[beacon] 내지 못했다: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}".TrimEnd());
        }
    }

    // 멈춘 광고기를 다시 연다.
    public static void KeepAdvertising()
    {
        if (_resting) return;
        try
        {
            // Only Stopped or Aborted publishers are restarted. A null publisher, or one in any
            // other state, is left alone.
            if (_publisher?.Status is BluetoothLEAdvertisementPublisherStatus.Stopped or BluetoothLEAdvertisementPublisherStatus.Aborted)
            {
                _publisher.Start();
                Console.WriteLine("[beacon] 멈춰 있어서 다시 냈다");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[beacon] 다시 내지 못했다: {ex.Message}");
        }
    }

    static IBuffer ToBuffer(byte[] bytes)
    {
        var w = new DataWriter();
        w.WriteBytes(bytes);
        return w.DetachBuffer();
    }

    public static void SelfTest()
    {
        // Checks the layout with major 0x1234 and minor 0xABCD, which must land as 12 34 AB CD at
        // offsets 18 to 21.
        var p = Payload(0x1234, 0xABCD);
        if (p.Length != 23 || p[0] != 0x02 || p[1] != 0x15)
            throw new Exception("beacon: 머리가 02 15 가 아니다");
        // UUID 는 큰 끝부터다: a6 7f 66 16 …
        if (Convert.ToHexString(p, 2, 16) != "A67F66169D8147D5BBBF8DD83AE1699B")
            throw new Exception("beacon: UUID 가 큰 끝부터가 아니다: " + Convert.ToHexString(p, 2, 16));
        if (p[18] != 0x12 || p[19] != 0x34 || p[20] != 0xAB || p[21] != 0xCD)
            throw new Exception("beacon: major·minor 순서가 틀렸다");
        if (p[22] != 0xC5)
            throw new Exception("beacon: 세기가 -59 가 아니다");
        // 짝이 아니면 있는 그대로, 짝이면 끝 비트를 뒤집는다.
        if (Advertised(0x307C, false, true) != 0x307C) throw new Exception("beacon: 옛 앱인데 짝 번호를 낸다");
        if (Advertised(0x307C, true, false) != 0x307C) throw new Exception("beacon: 짝 차례가 아닌데 짝을 낸다");
        if (Advertised(0x307C, true, true) != 0x307D || Advertised(0x307D, true, true) != 0x307C)
            throw new Exception("beacon: 짝이 끝 비트 뒤집기가 아니다");
        Console.WriteLine("beacon: ok");
    }
}
