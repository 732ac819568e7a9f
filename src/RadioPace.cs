/*
 * Runs a background loop on Windows 11 (build 22000 or later) that adjusts the Bluetooth LE
 * connection parameters of connected devices every 500 ms. Every fourth pass it asks connected LE
 * devices whose appearance is phone for power-optimized parameters, and asks again if the interval
 * is still under 100 ms three seconds later. On each pass, while PairedDevice.AppConnected and
 * BluetoothMouseMoved are both true, it asks connected human interface devices for
 * throughput-optimized parameters. When either flag is false it releases those requests. Each open
 * request and device is kept in a static dictionary until it is disposed.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using System.Runtime.Versioning;

/// <summary>
/// 아이패드가 블루투스 마우스로 쓰일 때, PC 블루투스 라디오의 박자를 아이패드와 맞춘다.
/// </summary>
static class RadioPace
{
    /// <summary>
    /// Volatile, so writes made on another thread reach the loop task; TickAsync holds its requests
    /// only while this is true.
    /// </summary>
    public static volatile bool BluetoothMouseMoved;

    /// <summary>
    /// Keyed by BluetoothAddress; each entry keeps the device open together with its request until
    /// both are disposed.
    /// </summary>
    static readonly Dictionary<ulong, (BluetoothLEDevice Device, IDisposable Req)> _held = new();

    /// <summary>
    /// Keyed by DeviceInformation.Id, unlike _held, and holds every connected LE device seen, not
    /// only phones.
    /// </summary>
    static readonly Dictionary<string, Link> _links = new();

    sealed class Link
    {
        public required BluetoothLEDevice Device;
        public bool Phone;
        /// <summary>
        /// The open power-optimized request, or null when none is pending.
        /// </summary>
        public IDisposable? Slow;
        /// <summary>
        /// Environment.TickCount64 at the time of the request, used for the three-second check.
        /// </summary>
        public long SlowAt;
        /// <summary>
        /// Counts re-requests so that only the first attempt and the first retry are logged.
        /// </summary>
        public int Retries;
    }

    public static void Start() => Task.Run(async () =>
    {
        // 박자는 Windows 11이 아니면 만지지 않는다.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return;

        string? lastError = null;
        int tick = 0;
        while (true)
        {
            try
            {
                // Ticks 0, 4, 8… with a 500 ms delay, so phones are checked about every 2 seconds.
                if (tick % 4 == 0) await PacePhonesAsync(); // 폰은 다른 장치보다 천천히 본다
                await TickAsync();
                // Cleared on success so that a later failure with the same message is logged
                // again.
                lastError = null;
            }
            catch (Exception ex)
            {
                // 예외 메시지가 매번 같으면 줄을 한 번만 남긴다.
                if (ex.Message != lastError) Console.WriteLine("[pace] 박자를 못 맞췄다: " + ex.Message);
                lastError = ex.Message;
            }
            // Also runs after an exception, so a repeated failure cannot spin the loop.
            await Task.Delay(500);
            tick++;
        }
    });

    [SupportedOSPlatform("windows10.0.22000.0")]
    static async Task PacePhonesAsync()
    {
        var infos = await DeviceInformation.FindAllAsync(
            BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Connected));
        var live = infos.Select(i => i.Id).ToHashSet();
        // ToList copies the keys because entries are removed while iterating.
        foreach (var id in _links.Keys.Where(id => !live.Contains(id)).ToList())
        {
            // 끊긴 링크는 부탁과 함께 버린다.
            _links[id].Slow?.Dispose();
            _links[id].Device.Dispose();
            _links.Remove(id);
        }

        foreach (var info in infos)
        {
            if (!_links.TryGetValue(info.Id, out var link))
            {
                var d = await BluetoothLEDevice.FromIdAsync(info.Id);
                if (d == null) continue;
                _links[info.Id] = link = new Link
                {
                    Device = d,
                    Phone = d.Appearance.Category == BluetoothLEAppearanceCategories.Phone,
                };
            }
            // Non-phone links stay in _links so their appearance is not looked up again on every
            // pass.
            if (!link.Phone) continue;

            // 부탁한 지 3초가 지났는데 간격이 늘지 않았으면 다시 부탁한다.
            if (link.Slow != null && Environment.TickCount64 - link.SlowAt > 3000
                && link.Device.GetConnectionParameters().ConnectionInterval * 1.25 < 100)
            {
                link.Slow.Dispose();
                link.Slow = null;
                if (link.Retries++ == 0)
                    Console.WriteLine("[pace] " + link.Device.Name + ": 부탁이 안 먹었다 — 다시 건다");
                // The next phone pass sees Slow as null and sends a fresh request.
                continue;
            }
            if (link.Slow == null)
            {
                link.Slow = link.Device.RequestPreferredConnectionParameters(
                    BluetoothLEPreferredConnectionParameters.PowerOptimized);
                link.SlowAt = Environment.TickCount64;
                if (link.Retries == 0)
                    Console.WriteLine($"[pace] {link.Device.Name}: 폰 — 천천히 돌아 달라고 부탁했다({((BluetoothLEPreferredConnectionParametersRequest)link.Slow).Status})");
            }
        }
    }

    [SupportedOSPlatform("windows10.0.22000.0")]
    static async Task TickAsync()
    {
        // 내 블루투스 마우스를 쓰지 않는데 박자를 잡고 있을 이유가 없다.
        if (!PairedDevice.AppConnected || !BluetoothMouseMoved)
        {
            Release(PairedDevice.AppConnected ? "블루투스 마우스로 아이패드를 쓰지 않는다" : "아이패드 앱이 떨어졌다");
            return;
        }
        // The guard is needed because All returns true on an empty set, which would skip the first
        // search.
        if (_held.Count > 0)
        {
            // 붙든 장치가 모두 연결돼 있으면 할 일이 없다.
            if (_held.Values.All(h => h.Device.ConnectionStatus == BluetoothConnectionStatus.Connected)) return;
        }
        // 연결이 끊긴 장치의 부탁은 놓는다.
        foreach (var (id, (dev, req)) in _held
            .Where(h => h.Value.Device.ConnectionStatus != BluetoothConnectionStatus.Connected)
            .ToList())
        {
            req.Dispose();
            dev.Dispose();
            _held.Remove(id);
        }
        var infos = await DeviceInformation.FindAllAsync(
            BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Connected));
        foreach (var info in infos)
        {
            var dev = await BluetoothLEDevice.FromIdAsync(info.Id);
            if (dev == null) continue;
            // An address that is already held is skipped, and the new handle is disposed.
            if (_held.ContainsKey(dev.BluetoothAddress))
            { dev.Dispose(); continue; }                                          // 이미 잡고 있다
            if (dev.Appearance.Category != BluetoothLEAppearanceCategories.HumanInterfaceDevice)
            { dev.Dispose(); continue; }                                          // 입력 장치가 아니다

            // Used only for the log line.
            double ms = dev.GetConnectionParameters().ConnectionInterval * 1.25;
            var req = dev.RequestPreferredConnectionParameters(
                BluetoothLEPreferredConnectionParameters.ThroughputOptimized);
            Console.WriteLine($"[pace] {dev.Name}: 박자 {ms:F2}ms — 아이패드와 맞춰 달라고 부탁했다({req.Status})");
            // _held now owns both the device and the request; Release or the disconnect sweep
            // disposes them.
            _held[dev.BluetoothAddress] = (dev, req);
        }
    }

    static void Release(string why)
    {
        // Returns early when nothing is held, so the message is not printed on every idle tick.
        if (_held.Count == 0) return;
        foreach (var h in _held.Values)
        { h.Req.Dispose(); h.Device.Dispose(); }
        _held.Clear();
        Console.WriteLine("[pace] 박자 부탁을 놓는다 — " + why);
    }
}
