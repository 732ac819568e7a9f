/*
 * Publishes the PC as a Bluetooth LE HID peripheral through WinRT GATT service providers. The
 * mouse service carries report 2 and a boot mouse report and is kept up while wanted. A separate
 * keyboard-and-consumer service carries reports 1 and 3 and is raised and dropped on demand.
 * Start, rebuild, take-down and keyboard attach or detach run one at a time under the _starting
 * semaphore, and the keyboard service is raised only after the mouse service is up. Reports go out
 * as notifications only to the subscribed client whose device id matches Owner, except in demo
 * mode, which broadcasts; subscription and owner changes re-run Repick so the chosen clients stay
 * current.
 */
using System.Diagnostics;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using System.Windows.Forms;
using System.Text;

/// <summary>
/// Presents this Windows PC as a BLE HID device to the tablet.
/// We supply the report map ourselves.
/// </summary>
static class HidPeripheral
{
    /// <summary>
    /// Provider of the mouse service; null means the mouse service is down, which TakeDown,
    /// RebuildOnceAsync and Readvertise test before acting.
    /// </summary>
    static GattServiceProvider _provider;
    /// <summary>
    /// Keyboard (report 1) and consumer (report 3) belong to the keyboard service and are nulled by
    /// KeyboardDown; the mouse pair belongs to the mouse service and is nulled by TakeDown.
    /// </summary>
    static GattLocalCharacteristic _keyboardReport;
    static GattLocalCharacteristic _mouseReport;
    static GattLocalCharacteristic _bootMouseReport;
    static GattLocalCharacteristic _consumerReport;

    /// <summary>
    /// Written while _starting is held, but read without it by Published and the keep-alive loop,
    /// hence volatile.
    /// </summary>
    static volatile bool _started;

    /// <summary>아이패드 앱이 이만큼 쉬어야 서비스를 내린다.</summary>
    public const long IdleMs = 5_000;

    /// <summary>못 세운 자리에서 기계를 생각 없이 흔들지 않는다.</summary>
    public const long RetryMs = 30_000;

    /// <summary>
    /// Separate provider for the keyboard service, so attaching or detaching the keyboard leaves
    /// the mouse service advertising.
    /// </summary>
    static GattServiceProvider _keyboardProvider;
    /// <summary>
    /// Tick count at which the keyboard service was last raised, accessed through Interlocked;
    /// KeyboardComing measures its 4000 ms window from it.
    /// </summary>
    static long _keyboardRaisedAt;
    /// <summary>
    /// Generation counter: each KeyboardWanted call takes the next number, and only the task
    /// holding the latest number acts.
    /// </summary>
    static int _keyboardWish;

    // Debounce rapid toggles: attaching goes ahead at once, a detach waits this long.
    public const int KeyboardLingerMs = 1500;

    /// <summary>
    /// True while the mouse report has at least one subscriber; MoveAsync sends nothing when false,
    /// and a throwing notification clears it.
    /// </summary>
    public static volatile bool HasSubscriber;
    /// <summary>
    /// Device id of the tablet allowed to receive reports; null makes Pick choose nobody.
    /// </summary>
    static volatile string _owner;
    /// <summary>
    /// The subscribed client matching _owner on each report, recomputed by Repick; null when the
    /// owner has not subscribed or the report is down.
    /// </summary>
    static GattSubscribedClient _chosenMouse;
    static GattSubscribedClient _chosenKeyboard;
    static GattSubscribedClient _chosenConsumer;
    public static volatile int Subscribers;
    /// <summary>
    /// Message of the last re-advertise failure, so repeated identical failures are logged once.
    /// </summary>
    static string _lastFailure;
    /// <summary>
    /// Set by DemoAsync; lets MoveAsync and KeysAsync broadcast to every subscriber when no owner
    /// client is chosen.
    /// </summary>
    static volatile bool _demo;

    /// <summary>
    /// The semaphore makes concurrent callers wait; after one success later calls return true
    /// without building a second provider, and a failed start leaves _started false so the next
    /// call tries again.
    /// </summary>
    public static async Task<bool> EnsureStartedAsync()
    {
        await _starting.WaitAsync();
        try
        {
            if (_started) return true;
            _started = await StartAsync();
            return _started;
        }
        finally
        {
            _starting.Release();
        }
    }

    public static Task AfterPairedAsync(string deviceId) => RebuildOnceAsync(deviceId);

    /// <summary>Stop advertising and publish a fresh service so a re-add is not served from cache.</summary>
    public static async Task RebuildOnceAsync(string deviceId)
    {
        await Task.Delay(300);   // let the link settle before touching the service
        // Taken after the delay so the 300 ms wait does not hold up other starts or keyboard
        // changes.
        await _starting.WaitAsync();
        try
        {
            // Nothing to rebuild when the mouse service never came up.
            if (!_started || _provider == null) return;
            lock (_rebuiltFor)
            {
                if (!_rebuiltFor.Add(deviceId)) return;   // each chosen device rebuilds once
            }

            TakeDown("아이패드가 옛 지도를 봤다 — 다시 세운다");
            // The gap between stopping and republishing is the same 1500 ms used for a keyboard
            // detach.
            await Task.Delay(KeyboardLingerMs);
            // A failed rebuild leaves _started false, while the device id stays in _rebuiltFor, so
            // that device does not trigger a second rebuild.
            _started = await StartAsync();
            Console.WriteLine(_started ? "[hid] 다시 세웠다" : "[hid] 다시 세우지 못했다 — 키보드·마우스가 없다");
        }
        finally
        {
            _starting.Release();
        }
    }

    /// <summary>Stop advertising and drop the keyboard and mouse services.</summary>
    static void TakeDown(string why)
    {
        // The keyboard service goes first, so no keyboard service is left advertising after the
        // mouse service is gone.
        KeyboardDown(why);
        if (_provider == null) return;

        // Times the stop for the log line.
        var watch = Stopwatch.StartNew();
        try
        {
            _provider.StopAdvertising();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[hid] 내리지 못했다: " + ex.Message);
        }
        // State is cleared even when StopAdvertising threw, so the service counts as down and a
        // later start builds a new provider.
        _provider = null;
        _bootMouseReport = null;
        _mouseReport = null;
        _started = false;
        HasSubscriber = false;
        Subscribers = 0;
        // All three report fields are now null, so Repick leaves no chosen client and nothing is
        // sent until a new start.
        Repick();
        Console.WriteLine($"[hid] 키보드·마우스 서비스를 내렸다 — {why} ({watch.ElapsedMilliseconds}ms)");
    }

    /// <summary>1 = raise the services, -1 = take them down, 0 = leave them as they are.</summary>
    internal static int Decide(bool wanted, bool up, long idleMs, long sinceFailMs)
    {
        // Raise only when wanted, down, and at least RetryMs since the last failed start:
        // sinceFailMs 1000 gives 0, 30000 gives 1.
        if (wanted && !up && sinceFailMs >= RetryMs) return 1;
        // Lower only after IdleMs of not being wanted: idleMs 4999 gives 0, 5000 gives -1.
        if (!wanted && up && idleMs >= IdleMs) return -1;
        // Already in the wanted state, or still inside a wait: no change.
        return 0;
    }

    public static async Task KeepOnlyWhileOpenAsync()
    {
        // Idle time passed to Decide is measured from the last tick the services were wanted.
        long lastWanted = Environment.TickCount64;
        // Starting at long.MinValue / 2 makes now - lastFail far above RetryMs on the first tick
        // without overflowing a long, so the first start goes ahead at once.
        long lastFail = long.MinValue / 2;
        while (true)
        {
            // Polls once a second; all timing is in Environment.TickCount64 milliseconds.
            await Task.Delay(1000);
            long now = Environment.TickCount64;
            bool wanted = true;
            if (wanted) lastWanted = now;

            int decision = Decide(wanted, _started, now - lastWanted, now - lastFail);
            if (decision == 1)
            {
                Console.WriteLine("[hid] 아이패드 앱이 열렸다 — 키보드·마우스 서비스를 세운다");
                // A failed start records the tick, so Decide holds off retrying for RetryMs.
                if (!await EnsureStartedAsync())
                    lastFail = now;
            }
            else if (decision == -1)
            {
                // Takes the semaphore here because TakeDown does not, keeping it from overlapping
                // a start, rebuild or keyboard change.
                await _starting.WaitAsync();
                try
                {
                    TakeDown("아이패드 앱이 닫혀 있다, 화면 키보드를 돌려준다");
                    lock (_rebuiltFor)
                    {
                        // Clearing the set lets every device trigger one rebuild again after the
                        // next start.
                        _rebuiltFor.Clear();
                    }
                }
                finally
                {
                    _starting.Release();
                }
            }
        }
    }

    /// <summary>
    /// Throws on the first failed expectation, so a full run prints both ok lines.
    /// </summary>
    public static void GateSelfTest()
    {
        // Each check pins Decide at a boundary: RetryMs or IdleMs exactly reached counts as
        // elapsed, while 1000 ms since failure or 4999 ms idle does not.
        if (Decide(true, false, 0, RetryMs) != 1)
            throw new Exception("아이패드 앱이 열렸는데 안 세운다");
        if (Decide(true, false, 0, 1000) != 0)
            throw new Exception("방금 못 세웠는데 매초 다시 해 본다");
        if (Decide(false, true, 4999, RetryMs) != 0)
            throw new Exception("앱이 잠깐 쉬는 사이에 내린다");
        if (Decide(false, true, IdleMs, RetryMs) != -1)
            throw new Exception("앱이 닫혔는데 안 내린다");
        if (Decide(true, true, 0, RetryMs) != 0 || Decide(false, false, IdleMs, RetryMs) != 0)
            throw new Exception("이미 그 상태인데 또 건드린다");
        Console.WriteLine("hid gate: ok");

        // 4 = Usage Page, 8 = Usage: the keyboard and consumer pages, or the keyboard usage.
        var mouse = Items(MouseDescriptor).ToList();
        // Items yields tag-with-type and value pairs, so (4, 7) is Usage Page 7 and (8, 6) is
        // Usage 6, as in the descriptor bytes 0x05 0x07 and 0x09 0x06.
        if (mouse.Any(it => it is (4, 7) or (4, 12) or (8, 6)))
            throw new Exception("마우스 서비스 지도에 키보드가 들어 있다 — 마우스만 붙어도 화면 키보드가 숨는다");
        // The mouse map must carry usage 2 and the keyboard map usage 6, the Mouse and Keyboard
        // usages written in the two descriptors.
        if (!mouse.Contains((8, 2)) || !Items(KeyboardDescriptor).Contains((8, 6)))
            throw new Exception("마우스·키보드 지도가 뒤바뀌었거나 비었다");
        Console.WriteLine("hid maps: ok, 마우스 지도에 키보드 없음");
    }

    public static bool Published => _started;

    public static async Task<bool> StartAsync()
    {
        // The peripheral role result is only logged; the start proceeds either way.
        var adapter = await BluetoothAdapter.GetDefaultAsync();
        Console.WriteLine("[hid] radio: peripheral role " + (adapter?.IsPeripheralRoleSupported == true ? "supported" : "NOT supported"));

        // Published with the mouse-only map; the keyboard map lives on a separate service raised
        // later by KeyboardUpAsync.
        var created = await CreateHidServiceAsync(MouseDescriptor, "mouse on report 2");
        if (created == null) return false;
        var (provider, service) = created.Value;

        // Report 2 matches the Report ID in MouseDescriptor.
        _mouseReport = await AddInputReportAsync(service, 2, "mouse");
        if (_mouseReport == null) return false;

        // Read and notify, like the report characteristics; its subscribers are only logged.
        var boot = await service.CreateCharacteristicAsync(BootMouseInputReport, new()
        {
            CharacteristicProperties = GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify
        });
        if (boot.Error != BluetoothError.Success)
        {
            Console.WriteLine($"[hid] FAILED on the boot mouse report: {boot.Error}");
            return false;
        }
        boot.Characteristic.SubscribedClientsChanged += (sender, args) =>
            Console.WriteLine($"[hid] boot mouse subscribers: {sender.SubscribedClients.Count}");
        _bootMouseReport = boot.Characteristic;

        // Stored only once every characteristic exists, so a partly built service never counts as
        // the running one.
        _provider = provider;
        provider.AdvertisementStatusChanged += (sender, args) =>
            Console.WriteLine($"[hid] advertisement: {args.Status}, error {args.Error}");
        provider.StartAdvertising(new GattServiceProviderAdvertisingParameters
        {
            IsDiscoverable = false, IsConnectable = false
        });
        Console.WriteLine("[hid] advertising as a mouse — the keyboard comes when the pointer crosses.");
        return true;
    }

    /// <summary>
    /// Builds the parts both HID services share, report map, HID information, protocol mode and
    /// control point, and returns without advertising so the caller can add its report
    /// characteristics first.
    /// </summary>
    static async Task<(GattServiceProvider Provider, GattLocalService Service)?> CreateHidServiceAsync(byte[] map, string what)
    {
        var create = await GattServiceProvider.CreateAsync(HidService);
        if (create.Error != BluetoothError.Success)
        {
            Console.WriteLine($"[hid] FAILED to create the HID service ({what}): {create.Error}");
            return null;
        }
        var service = create.ServiceProvider.Service;

        Console.WriteLine($"[hid] report map is {map.Length} bytes ({what})");
        var mapping = await service.CreateCharacteristicAsync(ReportMap, new()
        {
            CharacteristicProperties = GattCharacteristicProperties.Read,
            ReadProtectionLevel = GattProtectionLevel.Plain,
        });
        if (mapping.Error != BluetoothError.Success)
        {
            Console.WriteLine($"[hid] FAILED on report map ({what}): {mapping.Error}");
            return null;
        }
        // The deferral keeps the request open across the await; with the 54-byte mouse map, a read
        // at offset 22 returns bytes 22 to 53.
        mapping.Characteristic.ReadRequested += async (sender, args) =>
        {
            var deferral = args.GetDeferral();
            var request = await args.GetRequestAsync();
            Console.WriteLine($"[hid] tablet is reading the report map ({what}, offset {request.Offset})");
            request.RespondWithValue(Buffer(map[(int)request.Offset..]));   // a long map is read in pieces from the offset
            deferral.Complete();
        };

        // HID Information: version 1.11 as little-endian 0x11 0x01, then the country code, then a
        // flags byte.
        if (!await AddReadOnlyAsync(service, HidInformation, new byte[] { 0x11, 0x01, CountryCode, 0x02 }, "hid information"))
            return null;

        // Starts at 1, report protocol; tablet writes are logged but do not change how reports are
        // sent.
        var mode = await service.CreateCharacteristicAsync(ProtocolMode, new()
        {
            CharacteristicProperties = GattCharacteristicProperties.Read
                                     | GattCharacteristicProperties.WriteWithoutResponse,
            StaticValue = Buffer([1])
        });
        if (mode.Error != BluetoothError.Success)
        {
            Console.WriteLine($"[hid] FAILED on protocol mode ({what}): {mode.Error}");
            return null;
        }
        mode.Characteristic.WriteRequested += async (sender, args) =>
        {
            var deferral = args.GetDeferral();
            var write = await args.GetRequestAsync();
            var reader = DataReader.FromBuffer(write.Value);
            Console.WriteLine($"[hid] tablet set protocol mode to {reader.ReadByte()} ({what})");
            deferral.Complete();
        };

        // Created with write-without-response only; no write handler is attached.
        var control = await service.CreateCharacteristicAsync(HidControlPoint, new()
        {
            CharacteristicProperties = GattCharacteristicProperties.WriteWithoutResponse,
        });
        if (control.Error != BluetoothError.Success)
        {
            Console.WriteLine($"[hid] FAILED on the control point ({what}): {control.Error}");
            return null;
        }

        return (create.ServiceProvider, service);
    }

    // ---- reports -------------------------------------------------------------

    public static bool KeyboardReady => _chosenKeyboard != null;

    /// <summary>
    /// True for up to 4000 ms after the keyboard service was raised while the owner has not yet
    /// subscribed to the keyboard report.
    /// </summary>
    public static bool KeyboardComing =>
        _keyboardProvider != null && _chosenKeyboard == null
        && Environment.TickCount64 - Interlocked.Read(ref _keyboardRaisedAt) < 4000;

    /// <summary>
    /// Runs in the background; a call that is no longer the latest returns. Example: detach then
    /// attach within 1500 ms: the attach runs, the detach wakes, sees a newer number and does
    /// nothing.
    /// </summary>
    public static void KeyboardWanted(bool wanted)
    {
        int mine = Interlocked.Increment(ref _keyboardWish);
        _ = Task.Run(async () =>
        {
            if (!wanted)
                await Task.Delay(KeyboardLingerMs);
            // Skips waiting on the semaphore when a newer wish already exists.
            if (mine != Volatile.Read(ref _keyboardWish)) return;

            await _starting.WaitAsync();
            try
            {
                // Checked again because another wish may have arrived while this task waited for
                // the semaphore.
                if (mine != Volatile.Read(ref _keyboardWish)) return;
                if (wanted)
                    await KeyboardUpAsync();
                else
                    KeyboardDown("포인터가 노트북으로 돌아왔다 — 아이패드는 화면 키보드를 쓴다");
            }
            catch (Exception e)
            {
                // Errors are logged, not rethrown, since nothing awaits this task.
                Console.WriteLine($"[hid] 키보드를 {(wanted ? "붙이지" : "떼지")} 못했다: {e.GetType().Name} {e.Message}");
            }
            finally
            {
                _starting.Release();
            }
        });
    }

    static async Task KeyboardUpAsync()
    {
        // Returns if the keyboard is already up or the mouse service is not, so repeated attach
        // requests leave one keyboard service.
        if (_keyboardProvider != null || !_started) return;

        var created = await CreateHidServiceAsync(KeyboardDescriptor, "keyboard on report 1, 화면 키보드 키 on report 3");
        if (created == null) return;
        var (provider, service) = created.Value;

        var keyboard = await AddInputReportAsync(service, 1, "keyboard");
        var consumer = await AddInputReportAsync(service, 3, "consumer");
        // Fields are assigned only when both reports exist, so a partial keyboard service is not
        // published.
        if (keyboard == null || consumer == null) return;

        _keyboardReport = keyboard;
        _consumerReport = consumer;
        _keyboardProvider = provider;
        // Starts the KeyboardComing window.
        Interlocked.Exchange(ref _keyboardRaisedAt, Environment.TickCount64);

        provider.AdvertisementStatusChanged += (sender, args) =>
            Console.WriteLine($"[hid] keyboard service: {args.Status}, error {args.Error}");
        provider.StartAdvertising(new GattServiceProviderAdvertisingParameters
        {
            IsDiscoverable = false, IsConnectable = false
        });
        Console.WriteLine("[hid] 키보드를 붙인다 — 포인터가 아이패드로 넘어갔다");
    }

    static void KeyboardDown(string why)
    {
        // Already down: nothing to stop, and Repick is not run.
        if (_keyboardProvider == null) return;

        try
        {
            _keyboardProvider.StopAdvertising();
        }
        catch (Exception e)
        {
            Console.WriteLine("[hid] 키보드를 떼지 못했다: " + e.Message);
        }
        // Cleared even when StopAdvertising threw; Repick then drops the chosen keyboard and
        // consumer clients.
        _keyboardProvider = null;
        _consumerReport = null;
        _keyboardReport = null;
        Repick();
        Console.WriteLine("[hid] 키보드를 뗐다 — " + why);
    }

    /// <summary>Device information: the manufacturer name and a pnp id.</summary>
    static async Task<bool> PublishDeviceInformationAsync()
    {
        // Unlike the HID services, this one is advertised as connectable.
        var create = await GattServiceProvider.CreateAsync(DeviceInformation);
        if (create.Error != BluetoothError.Success)
        {
            Console.WriteLine($"[hid] device information service refused: {create.Error}");
            return false;
        }
        var service = create.ServiceProvider.Service;
        var manufacturer = await service.CreateCharacteristicAsync(ManufacturerName, new()
        {
            CharacteristicProperties = GattCharacteristicProperties.Read,
            StaticValue = Buffer(Encoding.UTF8.GetBytes("Zenmebex"))
        });
        if (manufacturer.Error != BluetoothError.Success)
        {
            Console.WriteLine($"[hid] manufacturer name refused: {manufacturer.Error}");
            return false;
        }
        // Vendor source 2 (USB), vendor 0x1209, product 0x0001, version 0x0100.
        var pnp = await service.CreateCharacteristicAsync(PnpId, new()
        {
            CharacteristicProperties = GattCharacteristicProperties.Read,
            StaticValue = Buffer([0x02, 0x09, 0x12, 0x01, 0x00, 0x00, 0x01])
        });
        if (pnp.Error != BluetoothError.Success)
        {
            Console.WriteLine($"[hid] pnp id refused: {pnp.Error}");
            return false;
        }
        create.ServiceProvider.StartAdvertising(new GattServiceProviderAdvertisingParameters
        {
            IsDiscoverable = false, IsConnectable = true
        });
        return true;
    }

    /// <summary>
    /// Battery level is a fixed 100; failures return false without logging.
    /// </summary>
    static async Task<bool> PublishBatteryAsync()
    {
        var create = await GattServiceProvider.CreateAsync(BatteryService);
        if (create.Error != BluetoothError.Success) return false;
        var service = create.ServiceProvider.Service;
        var level = await service.CreateCharacteristicAsync(BatteryLevel, new()
        {
            CharacteristicProperties = GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify,
            StaticValue = Buffer([100])
        });
        if (level.Error != BluetoothError.Success) return false;
        create.ServiceProvider.StartAdvertising(new GattServiceProviderAdvertisingParameters
        {
            IsDiscoverable = false, IsConnectable = true
        });
        return true;
    }

    /// <summary>
    /// Adds a read-only characteristic with a fixed value and logs which one failed.
    /// </summary>
    static async Task<bool> AddReadOnlyAsync(GattLocalService service, Guid uuid, byte[] value, string what)
    {
        var created = await service.CreateCharacteristicAsync(uuid, new()
        {
            CharacteristicProperties = GattCharacteristicProperties.Read,
            ReadProtectionLevel = GattProtectionLevel.Plain,
            StaticValue = Buffer(value)
        });
        if (created.Error != BluetoothError.Success)
        {
            Console.WriteLine($"[hid] FAILED on {what}: {created.Error}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Creates a Report characteristic plus its Report Reference descriptor, whose two bytes are
    /// the report ID and type 1 for an input report, tying it to the matching Report ID in the map.
    /// </summary>
    static async Task<GattLocalCharacteristic> AddInputReportAsync(GattLocalService service, byte reportId, string what)
    {
        var created = await service.CreateCharacteristicAsync(Report, new()
        {
            CharacteristicProperties = GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify,
            ReadProtectionLevel = GattProtectionLevel.Plain,
            WriteProtectionLevel = GattProtectionLevel.Plain,
        });
        if (created.Error != BluetoothError.Success)
        {
            Console.WriteLine($"[hid] FAILED on the {what} report: {created.Error}");
            return null;
        }

        var reference = await created.Characteristic.CreateDescriptorAsync(ReportReference, new GattLocalDescriptorParameters
        {
            StaticValue = Buffer([reportId, 1])
        });
        if (reference.Error != BluetoothError.Success)
        {
            Console.WriteLine($"[hid] FAILED on the {what} report reference: {reference.Error}");
            return null;
        }

        // Every report's subscription change re-runs Repick; only the mouse report updates the
        // counts, and its dropping to zero re-advertises.
        created.Characteristic.SubscribedClientsChanged += (sender, args) =>
        {
            int count = sender.SubscribedClients.Count;
            if (what == "mouse")
            {
                HasSubscriber = count > 0;
                Subscribers = count;
            }
            Repick();
            if (what == "mouse" && count == 0)
                Readvertise();
            string ids = string.Join(", ", sender.SubscribedClients.Select(c => c.Session.DeviceId.Id));
            Console.WriteLine($"[hid] {what} subscribers: {count} {ids}");
        };
        return created.Characteristic;
    }

    /// <summary>
    /// True once the owner has subscribed to the mouse report.
    /// </summary>
    public static bool OwnerListening => _chosenMouse != null;

    public static string Owner
    {
        get => _owner;
        set
        {
            // Setting the owner re-picks at once, so reports switch to the new owner's client or
            // stop if it has not subscribed.
            _owner = value;
            Repick();
        }
    }

    /// <summary>
    /// Must run whenever a report field, a subscriber list or _owner changes; senders use the
    /// chosen clients without re-checking subscriptions.
    /// </summary>
    static void Repick()
    {
        _chosenMouse = Pick(_mouseReport, "mouse");
        _chosenKeyboard = Pick(_keyboardReport, "keyboard");
        _chosenConsumer = Pick(_consumerReport, "consumer");
    }

    static GattSubscribedClient Pick(GattLocalCharacteristic report, string what)
    {
        // Read once so the null check and the loop see the same value.
        string owner = _owner;
        if (report == null || owner == null) return null;

        // Matches the device id string exactly; only the first match is returned.
        foreach (var client in report.SubscribedClients)
        {
            if (client.Session.DeviceId.Id == owner)
            {
                Console.WriteLine($"[hid] {what}: 주인에게만 보낸다 ({owner})");
                return client;
            }
        }
        Console.WriteLine("[hid] " + what + ": 주인이 아직 구독하지 않았다 — 아무에게도 안 보낸다");
        return null;
    }

    public static void KeepAdvertising() => Readvertise();

    /// <summary>
    /// Does nothing while the mouse service is down or the owner is subscribed to the mouse report.
    /// </summary>
    static void Readvertise()
    {
        if (_provider == null) return;
        if (_chosenMouse != null) return;

        try
        {
            // Already advertising counts as success and clears the last failure.
            if (_provider.AdvertisementStatus == GattServiceProviderAdvertisementStatus.Started)
            {
                _lastFailure = null;
                return;
            }
            _provider.StartAdvertising(new GattServiceProviderAdvertisingParameters
            {
                IsDiscoverable = false, IsConnectable = false
            });
            Console.WriteLine("[hid] advertising again so the tablet can come back");
            _lastFailure = null;
        }
        catch (Exception e)
        {
            // Logs a failure only when its message differs from the previous one.
            if (e.Message != _lastFailure)
                Console.WriteLine("[hid] could not re-advertise: " + e.Message);
            _lastFailure = e.Message;
        }
    }

    public static async Task MoveAsync(sbyte dx, sbyte dy, byte buttons = 0, sbyte wheel = 0)
    {
        // Nothing is sent before the mouse service is up and someone has subscribed.
        if (_mouseReport == null || !HasSubscriber) return;

        // Four bytes in MouseDescriptor order; the signed deltas are cast, so dx -6 goes out as
        // 0xFA.
        var report = Buffer([buttons, (byte)dx, (byte)dy, (byte)wheel]);
        IReadOnlyList<GattClientNotificationResult> results;
        try
        {
            // Read once so the null test and the send use the same client.
            var owner = _chosenMouse;
            if (owner == null && !_demo) return;
            // Demo mode with no owner: notify every subscriber and collect one result per client.
            if (owner == null)
                results = await _mouseReport.NotifyValueAsync(report);
            else
                results = new[] { await _mouseReport.NotifyValueAsync(report, owner) };
        }
        catch (Exception ex)
        {
            // A throwing send is taken as the tablet leaving; later moves return at once until a
            // subscription change sets HasSubscriber again.
            HasSubscriber = false;
            Console.WriteLine("[hid] the tablet stopped listening (" + ex.GetType().Name + ")");
            Readvertise();
            return;
        }

        foreach (var result in results)
        {
            if (result.Status == GattCommunicationStatus.Success) continue;
            var now = DateTime.UtcNow;
            // Failed deliveries are logged at most once every 2 seconds; others inside the window
            // are skipped.
            if (now - _lastNotifyComplaint < TimeSpan.FromSeconds(2)) continue;
            _lastNotifyComplaint = now;
            Console.WriteLine($"[hid] mouse report not delivered: {result.Status}, protocol error {result.ProtocolError}");
        }
    }

    public static async Task KeysAsync(byte modifiers, IReadOnlyList<byte> keys)
    {
        // Copied once so a KeyboardDown clearing the field mid-call does not affect this send.
        var keyboard = _keyboardReport;
        if (keyboard == null) return;

        var slot = new byte[8];
        slot[0] = modifiers;
        // Modifiers, one reserved zero byte, then up to six key codes; extra keys are dropped and
        // unused slots stay 0. Example: modifiers 0x02 and keys [4] give 02 00 04 00 00 00 00 00.
        for (int i = 0; i < keys.Count && i < 6; i++) slot[i + 2] = keys[i];
        try
        {
            var owner = _chosenKeyboard;
            // Without a chosen owner, sends only in demo mode, and then to every subscriber.
            if (owner == null && !_demo) return;
            if (owner != null)
                await keyboard.NotifyValueAsync(Buffer(slot), owner);
            else
                await keyboard.NotifyValueAsync(Buffer(slot));
        }
        catch (Exception ex)
        {
            // Logged only; unlike MoveAsync, the subscriber state is left as is.
            Console.WriteLine("[hid] the tablet stopped listening to the keyboard (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Presses and releases the consumer-page key that shows or hides the tablet's on-screen keyboard.
    /// </summary>
    public static async Task ToggleSoftKeyboardAsync()
    {
        var owner = _chosenConsumer;
        // Needs both the consumer report and a subscribed owner; there is no broadcast fallback
        // here.
        if (_consumerReport == null || owner == null)
        {
            Console.WriteLine("[hid] 화면 키보드 키: 받을 주인이 없다(아이패드에서 듀모니를 켜야 한다)");
            return;
        }
        try
        {
            // Bit 0 of the one-byte report 3 is the layout select usage; 1 then 0 after 40 ms
            // makes one press and release.
            await _consumerReport.NotifyValueAsync(Buffer([1]), owner);
            await Task.Delay(40);
            await _consumerReport.NotifyValueAsync(Buffer([0]), owner);
            Console.WriteLine("[hid] 화면 키보드 키를 눌렀다 뗐다");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[hid] 화면 키보드 키를 못 보냈다: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    /// <summary>Walks the pointer in a square on the tablet, for testing.</summary>
    public static async Task DemoAsync()
    {
        // Turns on broadcast for MoveAsync and KeysAsync; nothing here sets it back.
        _demo = true;
        var steps = new (sbyte dx, sbyte dy)[]
        {
            (6, 0), (0, 6), (-6, 0), (0, -6)
        };
        bool announced = false;
        while (true)
        {
            // Polls every 500 ms until the mouse report has a subscriber, and announces again
            // after each loss.
            if (_mouseReport == null || _mouseReport.SubscribedClients.Count == 0)
            {
                announced = false;
                await Task.Delay(500);
                continue;
            }
            if (!announced)
            {
                Console.WriteLine("[hid] subscribed — walking the pointer in a square. Watch the iPad.");
                announced = true;
            }
            foreach (var (dx, dy) in steps)
            {
                // 25 steps of 6 counts make 150 counts per side, one step about every 16 ms, so
                // the four sides close the square.
                for (int i = 0; i < 25; i++)
                {
                    await MoveAsync(dx, dy);
                    await Task.Delay(16);
                }
            }
        }
    }

    /// <summary>
    /// Copies the bytes into a WinRT IBuffer for GATT values and notifications.
    /// </summary>
    static IBuffer Buffer(byte[] bytes)
    {
        var writer = new DataWriter();
        writer.WriteBytes(bytes);
        return writer.DetachBuffer();
    }

    /// <summary>
    /// Example: 0x1812 becomes 00001812-0000-1000-8000-00805f9b34fb.
    /// </summary>
    static Guid Uuid(ushort assigned) =>
        new($"0000{assigned:x4}-0000-1000-8000-00805f9b34fb");

    // Standard 16-bit UUIDs carried on the Bluetooth base UUID.
    static readonly Guid HidService = Uuid(0x1812);
    static readonly Guid ReportMap = Uuid(0x2A4B);
    static readonly Guid HidInformation = Uuid(0x2A4A);
    static readonly Guid HidControlPoint = Uuid(0x2A4C);
    static readonly Guid ProtocolMode = Uuid(0x2A4E);
    static readonly Guid Report = Uuid(0x2A4D);
    static readonly Guid ReportReference = Uuid(0x2908);
    static readonly Guid BootMouseInputReport = Uuid(0x2A33);
    static readonly Guid BatteryService = Uuid(0x180F);
    static readonly Guid BatteryLevel = Uuid(0x2A19);
    static readonly Guid DeviceInformation = Uuid(0x180A);
    static readonly Guid ManufacturerName = Uuid(0x2A29);
    static readonly Guid PnpId = Uuid(0x2A50);

    /// <summary>
    /// Describes report 2 as one byte of three button bits plus five padding bits, then X, Y and
    /// wheel as signed bytes from -127 to 127; MoveAsync builds exactly these four bytes.
    /// </summary>
    static readonly byte[] MouseDescriptor =
    [
        0x05, 0x01, //  Usage Page (Generic Desktop)
        0x09, 0x02, //  Usage (Mouse)
        0xA1, 0x01, //  Collection (Application)
        0x85, 0x02, //    Report ID (2)
        0x09, 0x01, //    Usage (Pointer)
        0xA1, 0x00, //    Collection (Physical)
        0x05, 0x09, //  Usage Page (Buttons)
        0x19, 0x01, //    Usage Minimum (Button 1)
        0x29, 0x03, //    Usage Maximum (Button 3)
        0x15, 0x00, //    Logical Minimum (0)
        0x25, 0x01, //    Logical Maximum (1)
        0x95, 0x03, //    Report Count (3)
        0x75, 0x01, //    Report Size (1)
        0x81, 0x02, //    Input (Data, Variable, Absolute)
        0x95, 0x01, //    Report Count (1)
        0x75, 0x05, //    Report Size (5)
        0x81, 0x03, //    Input (Constant) — button padding
        0x05, 0x01, //    Usage Page (Generic Desktop)
        0x09, 0x30, //    Usage (X)
        0x09, 0x31, //    Usage (Y)
        0x09, 0x38, //    Usage (Wheel)
        0x15, 0x81, //    Logical Minimum (-127)
        0x25, 0x7F, //    Logical Maximum (127)
        0x75, 0x08, //    Report Size (8)
        0x95, 0x03, //    Report Count (3)
        0x81, 0x06, //    Input (Data, Variable, Relative)
        0xC0,       //  End Collection
        0xC0        // End Collection
    ];

    /// <summary>
    /// Two application collections: report 1, a keyboard with an 8-byte report matching KeysAsync,
    /// and report 3, consumer control with one byte whose bit 0 is the layout select usage.
    /// </summary>
    static readonly byte[] KeyboardDescriptor =
    [
        0x05, 0x01, // Usage Page (Generic Desktop)
        0x09, 0x06, // Usage (Keyboard)
        0xA1, 0x01, // Collection (Application)
        0x85, 0x01, // Report ID (1)
        0x05, 0x07, // Usage Page (Key Codes)
        0x19, 0xE0, // Usage Minimum (224)
        0x29, 0xE7, // Usage Maximum (231)
        0x15, 0x00, // Logical Minimum (0)
        0x25, 0x01, // Logical Maximum (1)
        0x75, 0x01, // Report Size (1)
        0x95, 0x08, // Report Count (8)
        0x81, 0x02, // Input (Data, Variable, Absolute) — modifier keys
        0x95, 0x01, // Report Count (1)
        0x75, 0x08, // Report Size (8)
        0x81, 0x03, // Input (Constant) — reserved byte
        0x95, 0x06, // Report Count (6)
        0x75, 0x08, // Report Size (8)
        0x15, 0x00, // Logical Minimum (0)
        0x25, 0x65, // Logical Maximum (101)
        0x05, 0x07, // Usage Page (Key Codes)
        0x19, 0x00, // Usage Minimum (0)
        0x29, 0x65, // Usage Maximum (101)
        0x81, 0x00, // Input (Data, Array) — up to six simultaneous keys
        0xC0,       // End Collection
        0x05, 0x0C, // Usage Page (Consumer)
        0x09, 0x01, // Usage (Consumer Control)
        0xA1, 0x01, // Collection (Application)
        0x85, 0x03, // Report ID (3)
        0x15, 0x00, // Logical Minimum (0)
        0x25, 0x01, // Logical Maximum (1)
        0x75, 0x01, // Report Size (1)
        0x95, 0x01, // Report Count (1)
        0x0A, 0xAE, 0x01, // Usage (AC Keyboard Layout Select)
        0x81, 0x06, // Input (Data, Variable, Relative)
        0x75, 0x07, // Report Size (7)
        0x95, 0x01, // Report Count (1)
        0x81, 0x03, // Input (Constant) — padding to one byte
        0xC0         // End Collection
    ];

    /// <summary>
    /// Shared by all MoveAsync calls for the 2-second log throttle.
    /// </summary>
    static DateTime _lastNotifyComplaint = DateTime.MinValue;
    /// <summary>
    /// One slot: start, rebuild, take-down and keyboard attach or detach run one at a time.
    /// </summary>
    static readonly SemaphoreSlim _starting = new(1, 1);
    /// <summary>
    /// Device ids that already triggered a rebuild; accessed under lock.
    /// </summary>
    static readonly HashSet<string> _rebuiltFor = new();

    /// <summary>
    /// Third byte of HID Information: one value when the default input language is Japanese,
    /// another otherwise.
    /// </summary>
    static readonly byte CountryCode = InputLanguage.DefaultInputLanguage.Culture.TwoLetterISOLanguageName == "ja" ? (byte)0x0f : (byte)0x10;

    /// <summary>The short items of a report descriptor: (tag with type, data).</summary>
    internal static IEnumerable<(int Tag, int Value)> Items(byte[] map)
    {
        // The low two bits of each prefix give the data size, with 3 meaning 4 bytes; data is
        // little-endian and the upper six bits are the tag. Example: 0x0A 0xAE 0x01 has size 2,
        // yields (8, 0x01AE) and advances 3 bytes.
        int i = 0;
        while (i < map.Length)
        {
            int size = (map[i] & 3) == 3 ? 4 : map[i] & 3;
            int value = 0;
            for (int b = 0; b < size; b++)
                value |= map[i + 1 + b] << 8 * b;
            yield return (map[i] & 0xFC, value);
            i += 1 + size;
        }
    }
}
