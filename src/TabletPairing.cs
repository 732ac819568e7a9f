/*
 * Pairs this machine with a nearby tablet or phone over Bluetooth LE and reports progress through
 * the shared Passkey and Status strings, which callers read to show the user. Start runs a
 * one-minute watcher that fills the found list with unpaired named devices, and PairAsync pairs
 * one of them. Ask instead pairs a session device in the background, lets only one attempt run at
 * a time, and blocks retries for 15 seconds after a failure. Both paths go through PairWithAsync,
 * which runs the pin ceremony and rejects a pairing that lands with no protection when
 * authentication is required.
 */
using System.Collections.Concurrent;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Foundation;

internal static class TabletPairing
{
    private static readonly object _gate = new();
    /// <summary>
    /// Watcher results keyed by device id, holding the non-blank name; guarded by _gate because
    /// watcher events fire on other threads.
    /// </summary>
    private static readonly Dictionary<string, string> _found = new();
    private static DeviceWatcher? _watcher;
    /// <summary>
    /// Holds only positive results; UnpairAsync clears every entry, not just the removed one.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> _bonded = new();
    /// <summary>
    /// Time of the last failed Ask attempt per session id, checked against a 15-second window.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> _declined = new();
    public static volatile string? Passkey;
    public static volatile string Status = L.T("아이패드에서 설정 > Bluetooth 화면을 열어 두고 [아이패드 찾기]를 누르세요", "On your iPad, open Settings > Bluetooth, then click [Find iPad]", "iPadで 設定 > Bluetooth を開いたまま、[iPadを探す]をクリックしてください");
    /// <summary>
    /// True while Ask's background pairing runs; read and written only under _gate.
    /// </summary>
    private static bool _pairing;
    private static int _scans;   // one per Start: an earlier scan's minute must not end a later scan

    public static IReadOnlyList<(string Id, string Name)> Found
    {
        // Copied under the lock so callers can enumerate while the watcher keeps adding and
        // removing entries.
        get { lock (_gate) return _found.Select(p => (p.Key, p.Value)).ToList(); }
    }

    /// <summary>
    /// EnumerationCompleted still counts, because the watcher keeps reporting arrivals after its
    /// first pass until it is stopped.
    /// </summary>
    public static bool Scanning =>
        _watcher?.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted;

    public static void Stop()
    {
        // Errors are swallowed so Stop can be called whatever state the watcher is in, including
        // when none was ever created.
        try { _watcher?.Stop(); } catch { }
        lock (_gate) _found.Clear();
        Status = L.T("아이패드에서 설정 > Bluetooth 화면을 열어 두고 [아이패드 찾기]를 누르세요", "On your iPad, open Settings > Bluetooth, then click [Find iPad]", "iPadで 設定 > Bluetooth を開いたまま、[iPadを探す]をクリックしてください");
    }

    public static void Start()
    {
        if (Scanning) return;
        Status = L.T("아이패드를 찾는 중 — 설정 > Bluetooth 화면을 열어 두세요", "Looking for your iPad — keep Settings > Bluetooth open on it", "iPadを探しています — iPadで 設定 > Bluetooth を開いたままにしてください");
        // Example: a scan started at 0 s gets 1; if it is stopped at 30 s and restarted, the new
        // scan gets 2, so at 60 s the first timer sees 1 != 2 and leaves the second scan running.
        int scan = Interlocked.Increment(ref _scans);
        _ = Task.Delay(60_000).ContinueWith(_ =>
        {
            // If pairing already stopped the scan, Scanning is false and the timer leaves the
            // pairing's Status untouched.
            if (scan != _scans || !Scanning) return;
            Stop();
            Status = L.T("찾지 못했어요. 아이패드에서 설정 > Bluetooth 화면을 연 채로 다시 눌러 보세요", "Couldn't find it. Keep Settings > Bluetooth open on your iPad and try again", "見つかりませんでした。iPadで 設定 > Bluetooth を開いたまま、もう一度クリックしてください");
        });
        // Matches only unpaired LE devices, as association endpoints, and also requests the device
        // address property.
        _watcher = DeviceInformation.CreateWatcher(
            BluetoothLEDevice.GetDeviceSelectorFromPairingState(false),
            new[] { "System.Devices.Aep.DeviceAddress" },
            DeviceInformationKind.AssociationEndpoint);
        _watcher.Added += (_, info) =>
        {
            // Unnamed advertisers are skipped, so the list offers only devices the user can
            // recognise.
            if (string.IsNullOrWhiteSpace(info.Name)) return;
            lock (_gate) _found[info.Id] = info.Name;
        };
        // A Removed event for an id that was never added, such as an unnamed one, is a harmless
        // no-op.
        _watcher.Removed += (_, update) => { lock (_gate) _found.Remove(update.Id); };
        _watcher.Start();
        Console.WriteLine("[pair] scanning for tablets");
    }

    /// <summary>
    /// Only a positive answer is cached, so an unpaired device is queried again on every call; any
    /// lookup error counts as not bonded.
    /// </summary>
    public static async Task<bool> IsBondedAsync(string sessionDeviceId)
    {
        if (_bonded.ContainsKey(sessionDeviceId)) return true;
        try
        {
            using var device = await BluetoothLEDevice.FromIdAsync(sessionDeviceId);
            if (device?.DeviceInformation.Pairing.IsPaired != true) return false;
            _bonded[sessionDeviceId] = true;
            return true;
        }
        catch (Exception) { return false; }
    }

    public enum Bond { Bonded, Pairing, Declined }

    /// <summary>
    /// Returns Declined within 15 s of a failed attempt and Pairing if one is already running;
    /// otherwise it starts pairing in the background and returns Pairing at once. With phone set,
    /// authentication is not demanded and the post-pairing call is skipped.
    /// </summary>
    public static Bond Ask(string sessionDeviceId, bool phone)
    {
        lock (_gate)
        {
            if (_declined.TryGetValue(sessionDeviceId, out var since))
            {
                // Example: a failure logged at t, then Ask at t+5 s gets Declined; Ask at t+20 s
                // drops the entry and starts a new attempt.
                if (DateTime.UtcNow - since < TimeSpan.FromSeconds(15)) return Bond.Declined;
                _declined.TryRemove(sessionDeviceId, out _);
            }
            if (_pairing) return Bond.Pairing;
            // Set under the same lock as the check, so two callers cannot both start a pairing.
            _pairing = true;
        }
        _ = Task.Run(async () =>
        {
            bool ok = false;
            try
            {
                using var device = await BluetoothLEDevice.FromIdAsync(sessionDeviceId);
                // A null device leaves ok false, so it is recorded as a decline.
                if (device is not null)
                {
                    Console.WriteLine($"[pair] {device.Name} 와 페어링이 없다 — 노트북에서 건다");
                    ok = await PairWithAsync(device.DeviceInformation, needAuth: !phone);
                }
            }
            catch (Exception x) { Console.WriteLine($"[pair] 페어링을 못 걸었다: {x.Message}"); }
            finally
            {
                if (ok)
                {
                    _bonded[sessionDeviceId] = true;
                    // The returned task is not awaited; the finally block continues at once.
                    if (!phone) HidPeripheral.AfterPairedAsync(sessionDeviceId);
                }
                else
                    _declined[sessionDeviceId] = DateTime.UtcNow;
                // Cleared last, so a new Ask sees the bonded or declined entry just written.
                lock (_gate) _pairing = false;
            }
        });
        return Bond.Pairing;
    }

    /// <summary>
    /// Pairs a device picked from Found and always requires authentication; a lookup failure is
    /// reported in Status.
    /// </summary>
    public static async Task<bool> PairAsync(string id)
    {
        DeviceInformation device;
        try
        {
            device = await DeviceInformation.CreateFromIdAsync(id);
        }
        catch (Exception x)
        {
            Status = L.T($"기기를 찾을 수 없습니다: {x.Message}", $"Can't find the device: {x.Message}", $"デバイスが見つかりません: {x.Message}");
            return false;
        }
        return await PairWithAsync(device, true);
    }

    private static async Task<bool> PairWithAsync(DeviceInformation device, bool needAuth = true)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        BluetoothLEDevice? bleDevice = null;
        try
        {
            // This second device handle is used only to log link state; if it cannot be opened,
            // pairing still goes ahead.
            bleDevice = await BluetoothLEDevice.FromIdAsync(device.Id);
            if (bleDevice is not null)
            {
                Console.WriteLine($"[pair] {clock.ElapsedMilliseconds}ms 시작: 링크 {bleDevice.ConnectionStatus}, 짝 {device.Pairing.IsPaired}, " +
                    $"보호 {device.Pairing.ProtectionLevel}, 주소 {bleDevice.BluetoothAddress:X12}");
                bleDevice.ConnectionStatusChanged += (d, _) =>
                    Console.WriteLine($"[pair] {clock.ElapsedMilliseconds}ms 링크 {d.ConnectionStatus}");
            }
        }
        catch (Exception x) { Console.WriteLine($"[pair] 링크를 못 봤다: {x.Message}"); }
        var custom = device.Pairing.Custom;
        // Pin kinds are accepted after the pin is published for the user; any other kind is left
        // unaccepted with a message in Status.
        TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> onRequested = (_, args) =>
        {
            Console.WriteLine($"[pair] {clock.ElapsedMilliseconds}ms ceremony: {args.PairingKind}, 번호 {args.Pin}");
            switch (args.PairingKind)
            {
                case DevicePairingKinds.DisplayPin:
                case DevicePairingKinds.ProvidePin:
                    Passkey = args.Pin;
                    Status = L.T($"아이패드에 {args.Pin} 을 입력하세요", $"Enter {args.Pin} on your iPad", $"iPadに {args.Pin} を入力してください");
                    args.Accept();
                    break;
                case DevicePairingKinds.ConfirmPinMatch:
                    Passkey = args.Pin;
                    Status = L.T($"아이패드에 뜬 숫자가 {args.Pin} 인지 확인하고 '페어링'을 누르세요", $"Check that your iPad shows {args.Pin}, then tap 'Pair'", $"iPadに {args.Pin} と表示されていることを確認して「ペアリング」をタップしてください");
                    args.Accept();
                    Console.WriteLine($"[pair] {clock.ElapsedMilliseconds}ms 노트북 쪽 수락 — 아이패드의 [페어링]을 기다린다");
                    break;
                default:
                    Status = L.T($"이 페어링 방식({args.PairingKind})은 아직 지원하지 않아요", $"This pairing method ({args.PairingKind}) isn't supported yet", $"この方式({args.PairingKind})にはまだ対応していません");
                    break;
            }
        };
        custom.PairingRequested += onRequested;
        try
        {
            Status = L.T("페어링하는 중...", "Pairing...", "ペアリング中...");
            // Offers all three pin kinds but demands encryption with authentication.
            var result = await custom.PairAsync(
                DevicePairingKinds.DisplayPin | DevicePairingKinds.ProvidePin | DevicePairingKinds.ConfirmPinMatch,
                DevicePairingProtectionLevel.EncryptionAndAuthentication);
            // Cleared as soon as the ceremony returns, whatever the result.
            Passkey = null;
            var landed = result.Status is DevicePairingResultStatus.Paired or
                DevicePairingResultStatus.AlreadyPaired;
            Console.WriteLine($"[pair] {clock.ElapsedMilliseconds}ms {device.Name}: {result.Status}, 쓴 보호 {result.ProtectionLevelUsed}, " +
                $"링크 {bleDevice?.ConnectionStatus.ToString() ?? "?"}");
            // Only a fresh Paired result is checked; AlreadyPaired is taken as it stands, and a
            // call with needAuth false skips the check.
            var unprotected = landed && needAuth &&
                result.Status == DevicePairingResultStatus.Paired &&
                result.ProtectionLevelUsed == DevicePairingProtectionLevel.None;
            if (unprotected)
            {
                // The first reading of None may be early, so after one second the pairing stays
                // rejected only if it is still paired and still None.
                await Task.Delay(1000);
                var info = await DeviceInformation.CreateFromIdAsync(device.Id);
                Console.WriteLine($"[pair] 처음 읽은 보호 None — 1초 뒤 다시 읽으니 {info.Pairing.ProtectionLevel}");
                unprotected = info.Pairing.IsPaired && info.Pairing.ProtectionLevel == DevicePairingProtectionLevel.None;
            }
            if (unprotected)
            {
                Console.WriteLine("[pair] 보호가 None — 키보드·마우스가 안 실린다. 짝을 지우고 실패로 본다");
                // The unprotected pairing is removed; if removal fails it is only logged, and the
                // result is still a failure.
                try { await device.Pairing.UnpairAsync(); }
                catch (Exception x) { Console.WriteLine($"[pair] 짝을 못 지웠다: {x.Message}"); }
                landed = false;
            }
            // Landed while the manual scan is up: remove it now — its one minute
            // expiring here would print the reach hint over a working link.
            // First, as Stop() puts the scan prompt back in Status.
            if (landed) Stop();
            // Three outcomes: success, a failure naming the result status, or, for the unprotected
            // case, advice to restart the iPad.
            Status = landed
                ? L.T("연결됐어요. 마우스를 화면 끝으로 밀어 보세요", "Connected. Push the mouse past the edge of the screen", "接続しました。マウスを画面の端まで動かしてください")
                : !unprotected
                    ? L.T($"페어링 실패: {result.Status}", $"Pairing failed: {result.Status}", $"ペアリングに失敗しました: {result.Status}")
                    : L.T("아이패드와 짝이 제대로 맺어지지 않았어요. 아이패드를 껐다 켠 뒤 다시 연결해 주세요.", "Pairing with your iPad didn't complete properly. Restart your iPad, then connect again.", "iPadとのペアリングが正しく完了しませんでした。iPadを再起動してから、もう一度接続してください。");
            return landed;
        }
        catch (Exception x)
        {
            Passkey = null;
            Status = L.T($"페어링 실패: {x.Message}", $"Pairing failed: {x.Message}", $"ペアリングに失敗しました: {x.Message}");
            Console.WriteLine($"[pair] failed: {x}");
            return false;
        }
        finally
        {
            // Detaches the handler so the pairing object stops calling this closure, and disposes
            // the logging handle.
            custom.PairingRequested -= onRequested;
            bleDevice?.Dispose();
        }
    }

    /// <summary>
    /// Lists paired LE devices whose names contain iPad or iPhone, in English or Korean, ignoring
    /// case; any error gives an empty list.
    /// </summary>
    public static async Task<IReadOnlyList<(string Id, string Name)>> PairedTabletsAsync()
    {
        try
        {
            var all = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromPairingState(true));
            return all.Where(d => d.Name.Contains("iPad", StringComparison.OrdinalIgnoreCase) ||
                                  d.Name.Contains("아이패드", StringComparison.OrdinalIgnoreCase) ||
                                  d.Name.Contains("iPhone", StringComparison.OrdinalIgnoreCase) ||
                                  d.Name.Contains("아이폰", StringComparison.OrdinalIgnoreCase))
                        .Select(d => (Id: d.Id, Name: d.Name)).ToList();
        }
        catch (Exception x)
        {
            Console.WriteLine($"[pair] could not list paired tablets: {x.Message}");
            return Array.Empty<(string, string)>();
        }
    }

    public static async Task<bool> UnpairAsync(string id)
    {
        try
        {
            // Cleared before the lookup, so even on failure the next IsBondedAsync asks the system
            // again.
            _bonded.Clear();
            var device = await DeviceInformation.CreateFromIdAsync(id);
            var result = await device.Pairing.UnpairAsync();
            // AlreadyUnpaired counts as success, so removing a pairing twice still returns true.
            var ok = result.Status is DeviceUnpairingResultStatus.Unpaired or
                DeviceUnpairingResultStatus.AlreadyUnpaired;
            Status = ok
                ? L.T($"{device.Name} 페어링을 지웠어요. 앱에서 다시 연결해 보세요", $"Removed the pairing with {device.Name}. Connect again from the app", $"{device.Name} のペアリングを削除しました。アプリからもう一度接続してください")
                : L.T($"페어링을 지우지 못했습니다: {result.Status}", $"Couldn't remove the pairing: {result.Status}", $"ペアリングを削除できませんでした: {result.Status}");
            Console.WriteLine($"[pair] unpair {device.Name}: {result.Status}");
            return ok;
        }
        catch (Exception x)
        {
            Status = L.T($"페어링을 지우지 못했습니다: {x.Message}", $"Couldn't remove the pairing: {x.Message}", $"ペアリングを削除できませんでした: {x.Message}");
            Console.WriteLine($"[pair] unpair failed: {x.Message}");
            return false;
        }
    }
}
