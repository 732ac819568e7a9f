/*
 * Runs a Windows companion agent that pairs a tablet or phone over Bluetooth LE and serves it
 * video, clipboard, pointer and keyboard state. Main first settles single-instance and relocation
 * questions, then either runs one tool or test mode chosen by a "--" flag and exits, or starts the
 * normal run. In the normal run the tray window gets its own STA thread, while RunAsync builds the
 * GATT service and signals once advertising is up (or after 30 s); only then does the
 * pointer-crossing thread start. Every GATT handler shares the static state in PairedDevice,
 * Sharing and PointerCrossing, and most pass through Admit before acting. The address helpers at
 * the end pick the IPv4 address a given peer should connect back to.
 */
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using Windows.System.Power;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

internal class Program
{
    /// <summary>
    /// Called as the first statement of Main, before any window thread exists, so every window the
    /// process later creates uses this DPI mode.
    /// </summary>
    [DllImport("user32.dll")] internal static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    /// <summary>
    /// Kept in a static field so the mutex created at startup stays owned for the life of the
    /// process; later launches detect it through AlreadyRunning.
    /// </summary>
    static Mutex? singleInstance;

    static async Task Main(string[] args)
    {
        // -4: 모니터별 DPI 인식(v2)
        SetProcessDpiAwarenessContext(new IntPtr(-4));

        // 스스로 다시 켤 때(/restart)는 앞의 것이 내려갈 때까지 기다린다.
        if (args.Contains("/restart"))
            for (int i = 0; i < 60 && AlreadyRunning("Zenmebex.Agent.SingleInstance"); i++)
                Thread.Sleep(500);

        // Only a bare launch with no other copy running may relocate itself; a true result from
        // Setup.MoveIntoPlace ends this process at once. By this point a /restart launch has
        // already waited at most 60 × 500 ms = 30 s for the previous copy to exit.
        if (args.Length == 0
            && !AlreadyRunning("Zenmebex.Agent.SingleInstance")
            && Setup.MoveIntoPlace())
            return;

        // Any "--" argument marks a tool or test mode, which logs to the console with the build
        // stamp. Launches with no arguments or only "/restart" or "/autostart" write to the file
        // log instead.
        if (!args.Any(a => a.StartsWith("--"))) FileLog.Start();
        else Console.WriteLine("[build] " + FileLog.Build);

        // Unhandled exceptions are only written to the log here; the runtime still ends the
        // process after this handler runs.
        AppDomain.CurrentDomain.UnhandledException += (_, e)
            => Console.WriteLine($"[죽음] 받지 못한 예외: {e.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Console.WriteLine("[경고] 아무도 안 본 Task 예외: " + e.Exception.Message);
            // Marking the exception observed keeps the runtime from escalating it, so a
            // fire-and-forget task that faults only leaves a log line.
            e.SetObserved();
        };
        // Registered before any mode branch, so the pointer-crossing shutdown runs on exit in
        // every mode, tests included.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => PointerCrossing.Shutdown();

        // The mutex is requested as initially owned, and createdNew is false when another process
        // already holds the name. The listed flags still run in that case. "--ble",
        // "--capture-test", "--display-test", "--hid-test", "--clipboard-test" and "--stream-test"
        // are not listed, so they exit when a copy is already running.
        singleInstance = new Mutex(true, "Zenmebex.Agent.SingleInstance", out var createdNew);
        // 설치·해제·진단·UI 검증은 이미 떠 있어도 돌아야 한다.
        if (!createdNew
            && !args.Contains("--install") && !args.Contains("--display-switch-install") && !args.Contains("--display-cycle-test") && !args.Contains("--input-test") && !args.Contains("--mascot-test") && !args.Contains("--encode-test")
            && !args.Contains("--window-shot") && !args.Contains("--setup") && !args.Contains("--uninstall") && !args.Contains("--uninstall-system") && !args.Contains("--setup-test")
            && !args.Contains("--firewall-test") && !args.Contains("--pair-info") && !args.Contains("--reset") && !args.Contains("--stream-auth-test")
            && !args.Contains("--update-test")
            && !args.Contains("--relocate-test") && !args.Contains("--relocate-test-run")
            && !args.Contains("--arrived-test"))
        {
            Console.WriteLine("[startup] Zenmebex is already running — asking it to show its window.");
            // Only an argument-less launch signals the running copy's ShowWindow event; flagged
            // launches just exit. If the event can't be opened, nothing is signalled.
            if (args.Length == 0)
                try
                {
                    if (EventWaitHandle.TryOpenExisting("Zenmebex.Agent.ShowWindow", out var wake))
                        using (wake) wake.Set();
                }
                catch (Exception ex) { Console.WriteLine("[startup] could not reach the running copy: " + ex.Message); }
            return;
        }
        // Installer-style flags turn the boolean result into process exit code 0 or 1 for the
        // calling script.
        if (args.Contains("--install"))
            Environment.Exit(DriverInstall.Install() ? 0 : 1);
        if (args.Contains("--display-switch-install"))
            Environment.Exit(DisplaySwitch.Register() ? 0 : 1);
        // Attaches the virtual monitor at 1180×820 and checks that a non-primary monitor appears.
        // It then detaches, waits 4 s and checks that the monitor is gone. Exit code 0 only when
        // both checks hold.
        if (args.Contains("--display-cycle-test"))
        {
            PairedDevice.SetScreen(1180, 820);
            var watch = Stopwatch.StartNew();
            DisplayResolution.SetAttached(true);
            var grabbedFirst = ScreenCaptureTest.FindNonPrimaryMonitorDeviceName();
            Console.WriteLine($"[test] 켜고 확장: {watch.ElapsedMilliseconds}ms, 두 번째 모니터 {grabbedFirst ?? "없음"}");
            Thread.Sleep(2000);
            watch.Restart();
            DisplayResolution.SetAttached(false);
            Thread.Sleep(4000);
            var grabbedAfter = ScreenCaptureTest.FindNonPrimaryMonitorDeviceName();
            Console.WriteLine($"[test] 떼고 끄기 뒤 4초: 두 번째 모니터 {grabbedAfter ?? "없음"}");
            Environment.Exit(grabbedFirst != null && grabbedAfter == null ? 0 : 1);
        }
        // Runs the GATT server without a tray window; RunAsync ends only if the service can't be
        // created or a characteristic fails.
        if (args.Contains("--ble")) await RunAsync(null);
        else if (args.Contains("--capture-test")) await ScreenCaptureTest.RunAsync(Path.Combine(AppContext.BaseDirectory, "capture-test.png"));
        else if (args.Contains("--encode-test"))
        {
            // With "only", the hardware or software encoder is measured alone. An NV12 frame is
            // width × height × 3/2 bytes, here 2420 × 1556 × 3 / 2 = 5,648,280. Filling it with
            // 128 gives a flat mid-grey picture with neutral chroma.
            if (args.Contains("only"))
            {
                int total = 0;
                // Interlocked.Add is used because the OnEncoded callback may run on another thread
                // than this feeding loop.
                using var encoder = new H264Encoder(2420, 1556, 30, 8_000_000)
                    { OnEncoded = (b, _) => Interlocked.Add(ref total, b.Length) };
                var nv12 = new byte[2420 * 1556 * 3 / 2];
                Array.Fill(nv12, (byte)128);
                // Feeds 30 frames about 33 ms apart, which is roughly one second at the configured
                // 30 fps. The 500 ms pause afterwards lets trailing output arrive before total is
                // read.
                for (int i = 0; i < 30; i++) { encoder.Enqueue(nv12, Environment.TickCount64); Thread.Sleep(33); }
                Thread.Sleep(500);
                Console.WriteLine($"[encode test] {encoder.Path}{(encoder.IsSoftware ? " (CPU 인코더)" : "")}: {total} bytes");
                Environment.Exit(total > 0 ? 0 : 1);
            }
            await EncodeTest.RunAsync(Path.Combine(AppContext.BaseDirectory, "encode-test.h264"), 3);
        }
        else if (args.Contains("--display-test"))
        {
            // Attaches the virtual monitor and leaves it attached; nothing in this branch detaches
            // it again.
            PairedDevice.SetScreen(1180, 820);
            DisplayResolution.SetAttached(true);
        }
        else if (args.Contains("--hid-test"))
        {
            // The pointer loop runs on a foreground STA thread that is joined, so the process
            // stays up until PointerCrossing.Run returns. Screen size falls back to 1180×820 when
            // no device size is known.
            if (await HidPeripheral.StartAsync())
            {
                if (args.Contains("--demo")) { Console.WriteLine("[hid] holding. Ctrl+C to stop."); await HidPeripheral.DemoAsync(); }
                else { var (sw, sh) = PairedDevice.Points ?? (1180, 820); var hidThread = new Thread(() => PointerCrossing.Run(sw, sh)) { IsBackground = false }; hidThread.SetApartmentState(ApartmentState.STA); hidThread.Start(); hidThread.Join(); }
            }
        }
        else if (args.Contains("--reset"))
        {
            // Unpairs each paired tablet, deletes the two per-user files under
            // LocalApplicationData and detaches the virtual monitor. Each failure is logged and
            // the remaining steps still run.
            Console.WriteLine("[reset] undoing this laptop's side of Zenmebex");
            foreach (var (id, name) in await TabletPairing.PairedTabletsAsync()) { Console.WriteLine($"  블루투스 페어링 {(await TabletPairing.UnpairAsync(id) ? "지움" : "지우지 못함")}: {name}"); }
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmebex");
            foreach (var f in new[] { "settings.json", "shortcut-token.txt" })
            {
                var p = Path.Combine(dir, f);
                if (File.Exists(p)) { try { File.Delete(p); Console.WriteLine($"  지움: {p}"); } catch (Exception ex) { Console.WriteLine($"  지우지 못함: {p} ({ex.Message})"); } }
            }
            // 설정만 지우고 가상 모니터를 남기면, 다시 설치해도 이어받을 줄을 잃은 옛 모니터가 하나 더 쌓인다.
            DisplayResolution.SetAttached(false);
            Console.WriteLine("  가상 모니터 분리함");
            Console.WriteLine("");
            Console.WriteLine("아이패드에서 해주셔야 하는 것:");
            Console.WriteLine("  1. 설정 > Bluetooth > 노트북 이름 옆 ⓘ > 이 기기 잊기");
            Console.WriteLine("  2. Zenmebex 앱 삭제 후 다시 설치");
            Console.WriteLine("     (번들 ID를 바꿨으므로 다음 빌드는 어차피 새 앱으로 깔립니다.");
            Console.WriteLine("      옛 Dumoni는 지워야 둘이 섞이지 않습니다.)");
        }
        else if (args.Contains("--pair-info"))
        {
            // Lists paired devices from both the LE and the Classic Bluetooth selectors with their
            // protection level, so a device paired both ways appears twice.
            foreach (var (label, selector) in new[]
            {
                ("LE", BluetoothLEDevice.GetDeviceSelectorFromPairingState(true)),
                ("Classic", BluetoothDevice.GetDeviceSelectorFromPairingState(true))
            })
                foreach (var d in await DeviceInformation.FindAllAsync(selector))
                {
                    Console.WriteLine($"[{label}] {d.Name}: paired={d.Pairing.IsPaired}, protection={d.Pairing.ProtectionLevel}");
                }
        }
        else if (args.Contains("--input-test"))
        {
            // Runs each module's self-check in a fixed order; this branch doesn't set an exit
            // code.
            PointerCrossing.SelfTest();
            TouchpadFingers.SelfTest();
            KeyboardSharing.SelfTest();
            Sharing.SelfTest();
            HidPeripheral.GateSelfTest();
            DisplaySwitch.SelfTest();
            Ghost.SelfTest();
            PairedDevice.SelfTest();
            LiveUi.SelfTest();
            Settings.SelfTest();
            Beacon.SelfTest();
            FirewallPeers.SelfTest();
        }
        else if (args.Contains("--mascot-test"))
        {
            MascotWindow.SelfTest();
            Hologram.SelfTest();
        }
        else if (args.Contains("--setup")) Environment.Exit(Setup.Install());
        else if (args.Contains("--uninstall-system")) Environment.Exit(DriverInstall.Uninstall() ? 0 : 1);
        else if (args.Contains("--uninstall")) Environment.Exit(Setup.Uninstall());
        else if (args.Contains("--firewall-test")) DriverInstall.FirewallSelfTest();
        else if (args.Contains("--setup-test")) Setup.SelfTest();
        else if (args.Contains("--relocate-test")) Environment.ExitCode = Setup.RelocateSelfTest();
        else if (args.Contains("--relocate-test-run")) Environment.ExitCode = Setup.RelocateTestRun(args[Array.IndexOf(args, "--relocate-test-run") + 1]);
        else if (args.Contains("--arrived-test")) Setup.Arrived(args[Array.IndexOf(args, "--arrived-test") + 1]);
        else if (args.Contains("--window-shot"))
        {
            // Sets fake states (pending passkey, ready update, driver or firewall warning) so the
            // screenshot shows those screens. When both "driver" and "firewall" are given, the
            // firewall text wins because it is assigned last. The language index is 3 for "ja", 2
            // for "en", otherwise 0.
            if (args.Contains("pin")) TabletPairing.Passkey = "482913";
            if (args.Contains("update")) SelfUpdate.Ready = "1.0.1";
            if (args.Contains("driver")) DriverInstall.Pretend = L.T("확장 화면 드라이버가 설치되지 않았어요", "The extended display driver isn't installed", "拡張ディスプレイのドライバーがインストールされていません");
            if (args.Contains("firewall")) DriverInstall.Pretend = L.T("윈도우 방화벽이 듀모니를 막고 있어요 — 확장 화면과 사진을 보낼 수 없어요", "Windows Firewall is blocking Zenmebex — the extended display and photos won't work", "WindowsファイアウォールがDumoniをブロックしています — 拡張ディスプレイと写真が使えません");
            MainWindow.Shoot(args.Contains("live"), args.Contains("settings"), args.Contains("ja") ? 3 : args.Contains("en") ? 2 : 0, args.Contains("firstrun"));
        }
        else if (args.Contains("--clipboard-test")) await ClipboardImageChannel.SelfTestAsync();
        else if (args.Contains("--update-test")) Environment.ExitCode = SelfUpdate.SelfTest() ? 0 : 1;
        else if (args.Contains("--stream-auth-test")) Environment.ExitCode = await StreamServer.AuthSelfTestAsync() ? 0 : 1;
        else if (args.Contains("--stream-test")) { Console.WriteLine("[stream server] token " + StreamServer.Token); await StreamServer.RunAsync(47823, 8); }
        else
        {
            // Normal run starts here. The variable being present only changes the log;
            // Setup.MoveProblem holds the reason a relocation didn't happen.
            var moved = Environment.GetEnvironmentVariable("ZENMEBEX_MOVED_FROM");
            if (moved is { Length: > 0 }) Console.WriteLine($"[setup] {moved} 에서 설치 자리로 옮겨 와 켜졌다");
            var problem = Setup.MoveProblem;
            if (problem != null) Console.WriteLine("[setup] 설치 자리로 못 옮겨서 여기서 그대로 돈다: " + problem);
            // Old files are swept before the update check so a fresh download doesn't collide with
            // leftovers.
            SelfUpdate.SweepOld();
            // 켜기 전에 새 판을 받았으면 그 판으로 다시 켜고 이건 닫는다.
            if (!args.Contains("/restart")
                && await SelfUpdate.UpdateBeforeStartAsync(!args.Contains("/autostart"))
                && SelfUpdate.Relaunch(args.Contains("/autostart")))
                return;
            // Deliberately not awaited; periodic update checks run alongside the rest of startup.
            SelfUpdate.KeepCheckingAsync();
            // Driver installation is attempted only on manual launches, not on autostart.
            if (!args.Contains("/autostart")) DriverInstall.EnsureInstalled();
            // Settings must be loaded before SyncAutoStart reads Settings.AutoStart and before the
            // window thread reads Settings.Existed.
            Settings.Load();
            Setup.SyncAutoStart(Settings.AutoStart);
            // The virtual monitor starts detached and is detached again on process exit and after
            // the window closes, so each exit path leaves it off.
            DisplayResolution.SetAttached(false);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => DisplayResolution.SetAttached(false);
            MainWindow? window = null;
            // RunAsync below captures `window`. Waiting on this event guarantees the variable is
            // assigned before the background task reads it.
            ManualResetEventSlim windowReady = new();
            var windowThread = new Thread(() =>
            {
                Application.EnableVisualStyles();
                window = new MainWindow(args.Contains("/autostart"), true);
                UpdateNotice.ShowOnce();
                // First run is detected by Settings.Existed being false. The welcome window opens
                // owned by the main window, centred on it, once the main window is first shown.
                if (!Settings.Existed) window.Shown += (_, _) => new FirstRunWindow { StartPosition = FormStartPosition.CenterParent }.Show(window);
                windowReady.Set();
                // 숨겨 켜진 창은 Load 전이라 MainForm 으로 넘기면 Mono 는 Timer 를 안 돌린다 — 창 없는 context 로 돌리고 창이 닫히면 끝낸다.
                var context = new ApplicationContext();
                // Closing the main window ends this thread's message loop, which ends windowThread
                // and releases the Join in Main.
                window.FormClosed += (_, _) => context.ExitThread();
                window.Show();
                Application.Run(context);
            });
            // WinForms windows, clipboard and COM need a single-threaded apartment.
            windowThread.SetApartmentState(ApartmentState.STA);
            windowThread.Start();
            windowReady.Wait();

            // RunAsync gets its own task. The pointer thread starts after whichever comes first:
            // advertising is up (zenmebexUp), RunAsync ended, or 30 s passed. The pointer thread
            // is a background thread, so it never holds the process open after the window closes.
            _ = Task.Run(async () =>
            {
                var zenmebexUp = new TaskCompletionSource();
                var bleTask = Task.Run(() => RunAsync(window, zenmebexUp));
                await Task.WhenAny(zenmebexUp.Task, bleTask, Task.Delay(TimeSpan.FromSeconds(30)));
                var (sw, sh) = PairedDevice.Points ?? (1180, 820);
                var ptrThread = new Thread(() => PointerCrossing.Run(sw, sh)) { IsBackground = true };
                ptrThread.SetApartmentState(ApartmentState.STA);
                ptrThread.Start();
                await HidPeripheral.KeepOnlyWhileOpenAsync();
            });
            // Main blocks here for the whole session. Task.Run work and the pointer thread are
            // background threads and end with the process once Main returns.
            windowThread.Join();
            DisplayResolution.SetAttached(false);   // 트레이에서 끝내는 길도 가상 모니터를 남기지 않는다
            Console.WriteLine("[exit] 창이 끝났다 — 프로세스를 닫는다");
        }
    }

    /// <summary>
    /// Only tests whether the named mutex exists. The opened handle is disposed right away, so this
    /// never acquires the mutex or keeps it alive.
    /// </summary>
    static bool AlreadyRunning(string name)
    {
        if (!Mutex.TryOpenExisting(name, out var mutex)) return false;
        mutex.Dispose();
        return true;
    }

    /// <summary>
    /// Builds and runs the GATT server in a fixed order: stream server, service provider, each
    /// characteristic with its handlers, polling loops, HID start (bounded to 5 s), advertising,
    /// beacons, then system event hooks. `up` is completed only after all of that, and the method
    /// then loops forever as an advertising watchdog. A characteristic that can't be created throws
    /// out of CreateChar and ends RunAsync, which Main's WhenAny treats as finished.
    /// </summary>
    internal static async Task RunAsync(MainWindow? tray, TaskCompletionSource? up = null)
    {
        var serviceUuid = Guid.Parse("0f045fcd-a930-4ad7-ac75-3ca89326b317");
        var nameTagUuid = Guid.Parse("67537cd7-bfd2-4852-a081-8b55190e6ca1");
        var helloUuid = Guid.Parse("437289fd-37f2-496f-a6d9-0ce56918215a");
        var videoUuid = Guid.Parse("a3c1e9d2-6b4f-4e8a-9c7d-2f1b8e5a4d6c");
        var clipboardUuid = Guid.Parse("c8f4a1b6-7e29-4d05-9a3f-6b1d2e8c4079");
        var clipboardImageUuid = Guid.Parse("d1a5c3e7-8b46-4f92-b0c7-5e2a9d3f6b81");
        var clipboardNudgeUuid = Guid.Parse("e6b2f094-3c7d-4a18-95e3-7d4c1a8b2f60");
        var pointerSideUuid = Guid.Parse("9d4e2f71-5a83-4c6b-b1e0-3f7a6d2c980b");
        var sharingUuid = Guid.Parse("2c9a7e15-6f38-4b20-9d54-8ae1c30b7f62");
        var awakeUuid = Guid.Parse("5e8b1d46-27fa-4c93-8b07-1f6d54a9e2c8");
        var beaconUuid = Guid.Parse("7b3e0c52-94d1-4a6f-8e2b-c51f0d7a3e94");

        // Not awaited; the video stream server on port 47823 runs for as long as the process does.
        StreamServer.RunForeverAsync(47823);
        tray?.ShowStatus(L.T("아이패드 연결 대기 중", "Waiting for iPad", "iPadの接続を待っています"));
        var boot = Stopwatch.StartNew();
        // While the radio is unavailable, creation is retried every 3 s with no limit. Any other
        // error ends RunAsync before anything is advertised.
        var made = await GattServiceProvider.CreateAsync(serviceUuid);
        Console.WriteLine($"[BLE] 서비스 만들기 {boot.ElapsedMilliseconds}ms");
        if (made.Error == BluetoothError.RadioNotAvailable)
        {
            Console.WriteLine("[BLE] 블루투스가 아직 안 섰다 — 설 때까지 기다린다");
            tray?.ShowStatus(L.T("블루투스를 기다리는 중", "Waiting for Bluetooth", "Bluetoothを待っています"));
            while (made.Error == BluetoothError.RadioNotAvailable) { await Task.Delay(3000); made = await GattServiceProvider.CreateAsync(serviceUuid); }
            Console.WriteLine($"[BLE] 블루투스가 섰다 — {made.Error}");
            tray?.ShowStatus(L.T("아이패드 연결 대기 중", "Waiting for iPad", "iPadの接続を待っています"));
        }
        if (made.Error != BluetoothError.Success)
        {
            Console.WriteLine($"[BLE] FAILED to create service provider: {made.Error}");
            return;
        }

        var provider = made.ServiceProvider;

        // 이름표: 앱이 붙으면 가장 먼저 읽는다.
        var nameTagChar = await CreateChar(nameTagUuid, GattCharacteristicProperties.Read);
        // Responds with a fixed string. A deferral is taken because the handler awaits before
        // responding; the response must go out before Complete.
        nameTagChar.ReadRequested += async (sender, args) =>
        {
            try
            {
                PairedDevice.StayAwake();
                var deferral = args.GetDeferral();
                var request = await args.GetRequestAsync();
                var writer = new DataWriter();
                writer.WriteString("zenmebex");
                request.RespondWithValue(writer.DetachBuffer());
                deferral.Complete();
                Console.WriteLine($"[BLE] app connected and read the name tag ({request.Length} bytes asked for)");
                Beacon.Rest("앱이 붙었다");
            }
            catch (Exception ex) { Ble("", ex); }
        };

        // Handshake for admission. For an unbonded device: a hello without pair:true gets protocol
        // error 130 and nothing else happens; with pair:true, TabletPairing.Ask runs and the reply
        // is 129 if declined, otherwise 128. A bonded device with no free slot gets
        // InsufficientResources. Only an admitted device is registered. Error replies are sent
        // only for write-with-response; write-without-response just completes.
        var helloChar = await CreateChar(helloUuid, GattCharacteristicProperties.Write);
        // Starts as a no-op because sharingChar doesn't exist yet; it is replaced further down
        // once SharingChangedAsync can run, so a hello arriving before that skips the notify.
        Func<Task> tellSharing = () => Task.CompletedTask;
        // camelCase naming lets JSON keys such as "kind", "device" and "staleMap" bind to the
        // PairingHello properties.
        var jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        helloChar.WriteRequested += async (sender, args) =>
        {
            try
            {
                var deferral = args.GetDeferral();
                var request = await args.GetRequestAsync();
                var reader = DataReader.FromBuffer(request.Value);
                var hello = reader.ReadString(reader.UnconsumedBufferLength);
                var id = args.Session.DeviceId.Id;
                if (!await TabletPairing.IsBondedAsync(id))
                {
                    if (!HelloAsksToPair(hello))
                    {
                        Console.WriteLine("[ble] hello: 페어링 전 — 사람이 [연결]을 누르기를 기다린다");
                        if (request.Option == GattWriteOption.WriteWithResponse) request.RespondWithProtocolError(130);
                        deferral.Complete();
                        return;
                    }
                    var bond = TabletPairing.Ask(id, HelloFromPhone(hello));
                    Console.WriteLine($"[ble] hello: 페어링 전 — {bond}");
                    if (request.Option == GattWriteOption.WriteWithResponse) request.RespondWithProtocolError(bond == TabletPairing.Bond.Declined ? (byte)129 : (byte)128);
                    deferral.Complete();
                    return;
                }
                if (!PairedDevice.Admit(id))
                {
                    Console.WriteLine("[ble] hello 를 거절했다: 자리가 없다(이미 " + PairedDevice.Names + ")");
                    if (request.Option == GattWriteOption.WriteWithResponse) request.RespondWithProtocolError(GattProtocolError.InsufficientResources);
                    deferral.Complete();
                    return;
                }
                try
                {
                    // The kind check is case-insensitive. A phone doesn't reset the pointer rate
                    // or rebuild the HID map, and per the log doesn't get keyboard and mouse.
                    var info = JsonSerializer.Deserialize<PairingHello>(hello, jsonOptions);
                    bool phone = string.Equals(info?.Kind, "phone", StringComparison.OrdinalIgnoreCase);
                    PairedDevice.Hello(id, phone, info?.Device ?? "기기", info?.Ip, info?.Width ?? 0, info?.Height ?? 0);
                    if (!phone) PointerCrossing.ForgetRate();
                    if (!phone && info?.StaleMap == true) HidPeripheral.RebuildOnceAsync(id);
                    Console.WriteLine($"Paired with '{info?.Device}' ({info?.Kind ?? "pad"}), screen {info?.Width}x{info?.Height}, at {info?.Ip ?? "unknown address"}");
                    SelfUpdate.Used = true;
                    // Update check runs off the BLE callback so the hello response isn't delayed
                    // by network work.
                    _ = Task.Run(async () =>
                    {
                        await SelfUpdate.CheckAsync(null);
                        MainWindow.Current?.OfferUpdate();
                    });
                    tellSharing();
                    if (phone) Console.WriteLine("[hid] 폰이다 — 키보드·마우스는 주지 않는다");
                    _ = Task.Run(FirewallPeers.Update);
                    // Two or more beacons turns BeaconPairs on. The setting changes, and is marked
                    // dirty for saving, only when the stored value differs from what this hello
                    // implies.
                    if (info != null && Settings.BeaconPairs != (info.Beacons >= 2))
                    {
                        Settings.BeaconPairs = info.Beacons >= 2;
                        Settings.Dirty = true;
                        Console.WriteLine("[beacon] 앱이 번호 " + (Settings.BeaconPairs ? "둘을" : "하나만") + " 지켜본다 — 다음에 켤 때부터 " + (Settings.BeaconPairs ? "번갈아 낸다" : "하나로 낸다"));
                    }
                }
                catch (JsonException)
                {
                    PairedDevice.Hello(id, false, hello, null, 0, 0);
                    Console.WriteLine("Paired with '" + hello + "' — old client, no resolution sent");
                }
                // Runs after PairedDevice.Hello so the HID owner follows the device set just now.
                WhoWatchesKeyboard();
                tray?.ShowStatus(L.T(PairedDevice.Names + " 연결됨", "Connected to " + PairedDevice.Names, PairedDevice.Names + " と接続中"));
                if (request.Option == GattWriteOption.WriteWithResponse) request.Respond();
                deferral.Complete();
            }
            catch (Exception ex) { Ble("", ex); }
        };

        // 확장 화면 주소: 드라이버·방화벽·배터리 절약·다른 기기 사용 중이면 거절한다.
        var videoChar = await CreateChar(videoUuid, GattCharacteristicProperties.Read);
        videoChar.ReadRequested += async (sender, args) =>
        {
            try
            {
                var deferral = args.GetDeferral();
                var request = await args.GetRequestAsync();
                var refused = await Admit(args.Session);
                if (refused != null)
                {
                    Console.WriteLine("[ble] 영상 주소 요청을 거절했다: " + refused);
                    RefuseAdmit(request, refused);
                    deferral.Complete();
                    return;
                }
                var id = args.Session.DeviceId.Id;
                if (!DriverInstall.IsInstalled() || DriverInstall.FirewallBlocks())
                {
                    byte code = !DriverInstall.IsInstalled() ? (byte)132 : (byte)133;
                    Console.WriteLine("[ble] 영상 주소 요청을 거절했다: " + (code == 132 ? "드라이버 없음" : "방화벽이 막음"));
                    request.RespondWithProtocolError(code);
                    deferral.Complete();
                    return;
                }
                if (PowerManager.EnergySaverStatus == EnergySaverStatus.On)
                {
                    Console.WriteLine("[ble] 영상 주소 요청을 거절했다: 배터리 절약 모드");
                    request.RespondWithProtocolError(134);
                    deferral.Complete();
                    return;
                }
                var streaming = StreamServer.StreamingPeer;
                // The streaming peer is compared by IP string, so the device already streaming may
                // ask again and gets the address.
                if (streaming != null && streaming != PairedDevice.IpOf(id))
                {
                    Console.WriteLine("[ble] 영상 주소 요청을 거절했다: 다른 기기(" + streaming + ")가 확장 화면을 쓰는 중");
                    request.RespondWithProtocolError(131);
                    deferral.Complete();
                    return;
                }
                PairedDevice.UseScreenOf(id);
                var peerIp = PairedDevice.IpOf(id);
                // Uses the address on the route or segment toward this device, so a laptop with
                // several adapters answers with the one the tablet can reach.
                var ip = LocalIp(peerIp);
                Console.WriteLine("[ble] video address for tablet at " + (peerIp ?? "unknown") + ": " + ip);
                var writer = new DataWriter();
                writer.WriteString($"{ip}:47823:{StreamServer.Token}");
                request.RespondWithValue(writer.DetachBuffer());
                deferral.Complete();
            }
            catch (Exception ex) { Ble("", ex); }
        };

        var clipboardChar = await CreateChar(clipboardUuid, GattCharacteristicProperties.Read | GattCharacteristicProperties.Write);
        // Replies with the raw bytes from ClipboardBridge.ReadText, so the logged length is a byte
        // count.
        clipboardChar.ReadRequested += async (sender, args) =>
        {
            try
            {
                var deferral = args.GetDeferral();
                var request = await args.GetRequestAsync();
                var refused = await Admit(args.Session);
                if (refused != null)
                {
                    Console.WriteLine("[ble] 클립보드 요청을 거절했다: " + refused);
                    RefuseAdmit(request, refused);
                    deferral.Complete();
                    return;
                }
                var text = ClipboardBridge.ReadText();
                Console.WriteLine($"[clipboard] tablet pulled {text.Length} bytes");
                var writer = new DataWriter();
                writer.WriteBytes(text);
                request.RespondWithValue(writer.DetachBuffer());
                deferral.Complete();
            }
            catch (Exception ex) { Ble("클립보드 읽기 응답", ex); }
        };
        // Refused writes complete without any response. Text equal to the current clipboard is
        // ignored, and text that Repeat flags as seen recently is not written back. Every admitted
        // write is acknowledged the same way, whether it was applied or skipped.
        clipboardChar.WriteRequested += async (sender, args) =>
        {
            try
            {
                var deferral = args.GetDeferral();
                var request = await args.GetRequestAsync();
                var refused = await Admit(args.Session);
                if (refused != null)
                {
                    Console.WriteLine("[ble] 클립보드 쓰기를 거절했다: " + refused);
                    deferral.Complete();
                    return;
                }
                var reader = DataReader.FromBuffer(request.Value);
                var text = reader.ReadString(reader.UnconsumedBufferLength);
                if (text != ClipboardBridge.ReadTextFull() && ClipboardBridge.Repeat(Encoding.UTF8.GetBytes(text)))
                    Console.WriteLine($"[clipboard] 3분 안에 받은 것과 같다 — 다시 넣지 않는다({request.Value.Length} bytes)");
                else if (text != ClipboardBridge.ReadTextFull())
                {
                    ClipboardBridge.WriteText(text);
                    Console.WriteLine($"[clipboard] tablet pushed {request.Value.Length} bytes");
                }
                if (request.Option == GattWriteOption.WriteWithResponse) request.Respond();
                deferral.Complete();
            }
            catch (Exception ex) { Ble("클립보드 쓰기 응답", ex); }
        };

        // Describes the side channel for larger payloads as camelCase JSON: this machine's address
        // toward the device, the image channel port and token, version data, and the HTTP bridge
        // token, which is null unless LiveUi.Root is set.
        var clipboardImageChar = await CreateChar(clipboardImageUuid, GattCharacteristicProperties.Read);
        clipboardImageChar.ReadRequested += async (sender, args) =>
        {
            try
            {
                var deferral = args.GetDeferral();
                var request = await args.GetRequestAsync();
                var refused = await Admit(args.Session);
                if (refused != null)
                {
                    Console.WriteLine("[ble] 클립보드 그림 요청을 거절했다: " + refused);
                    RefuseAdmit(request, refused);
                    deferral.Complete();
                    return;
                }
                var payload = new ClipboardChannel(LocalIp(PairedDevice.IpOf(args.Session.DeviceId.Id)),
                    ClipboardImageChannel.Port, ClipboardImageChannel.Token,
                    LiveUi.Root == null ? null : ClipboardHttpBridge.Token,
                    SelfUpdate.Version, SelfUpdate.MinAppBuild);
                var writer = new DataWriter();
                writer.WriteString(JsonSerializer.Serialize(payload, jsonOptions));
                request.RespondWithValue(writer.DetachBuffer());
                deferral.Complete();
            }
            catch (Exception ex) { Ble("", ex); }
        };

        var clipboardNudgeChar = await CreateChar(clipboardNudgeUuid, GattCharacteristicProperties.Notify);
        // PairedDevice.Subscribed becomes true while any client subscribes to the nudge and false
        // when the last one leaves.
        clipboardNudgeChar.SubscribedClientsChanged += (sender, _) =>
        {
            var subscribed = sender.SubscribedClients.Count;
            PairedDevice.Subscribed = subscribed > 0;
            if (subscribed > 0) PairedDevice.StayAwake();
            Console.WriteLine($"[clipboard] nudge subscribers: {subscribed}");
        };

        var pointerSideChar = await CreateChar(pointerSideUuid, GattCharacteristicProperties.Notify);
        // Sends the current pointer side as soon as someone subscribes, so a new subscriber
        // doesn't wait for the next crossing.
        pointerSideChar.SubscribedClientsChanged += async (sender, _) =>
        {
            if (sender.SubscribedClients.Count == 0) return;
            try { await PointerSideChangedAsync(PointerCrossing.OnTablet); }
            catch (Exception ex) { Console.WriteLine("[pointer] first notify failed: " + ex.Message); }
        };
        // 포인터가 건너가면 바로 알리고, 멎은 뒤 한 번 더 확인해 알린다.
        _ = Task.Run(async () =>
        {
            // Polls every 80 ms. A change is notified at once and sets a settle time 700 ms later;
            // once the state has stayed the same until then, the same state is sent a second time.
            // Example: a crossing at t=0 is notified by about t=80 ms and confirmed at about
            // t=700–780 ms. Each further change pushes the settle time back.
            bool lastOnTablet = PointerCrossing.OnTablet, lastTabletOnLeft = PointerCrossing.TabletOnLeft;
            DateTime? settle = null;
            while (true)
            {
                await Task.Delay(80);
                var now = PointerCrossing.OnTablet;
                var nowTabletOnLeft = PointerCrossing.TabletOnLeft;
                if (now == lastOnTablet && nowTabletOnLeft == lastTabletOnLeft)
                {
                    if (settle is { } t && DateTime.UtcNow >= t) { settle = null; try { await PointerSideChangedAsync(now); } catch (Exception ex) { Console.WriteLine($"[pointer] confirm notify failed: {ex.Message}"); } }
                    continue;
                }
                lastOnTablet = now; lastTabletOnLeft = nowTabletOnLeft;
                settle = DateTime.UtcNow.AddMilliseconds(700);
                try { await PointerSideChangedAsync(now); } catch (Exception ex) { Console.WriteLine($"[pointer] notify failed: {ex.Message}"); }
            }
        });

        // One characteristic carries both directions: writes bring the mask, sensitivity and
        // shortcut style from the device; notifications send the mask and sensitivity back.
        var sharingChar = await CreateChar(sharingUuid, GattCharacteristicProperties.WriteWithoutResponse | GattCharacteristicProperties.Write | GattCharacteristicProperties.Notify);
        _ = Task.Run(async () =>
        {
            // Notifies subscribers whenever Sharing.Mask changes, checked every 300 ms.
            byte gotSharing = Sharing.Mask;
            while (true)
            {
                await Task.Delay(300);
                var now = Sharing.Mask;
                if (now == gotSharing) continue;
                gotSharing = now;
                try { await SharingChangedAsync(); } catch (Exception ex) { Console.WriteLine($"[sharing] 준비 상태를 못 알렸다: {ex.Message}"); }
            }
        });
        // From here on a hello also pushes the current sharing state to subscribers.
        tellSharing = async () =>
        {
            try { await SharingChangedAsync(); }
            catch (Exception ex) { Console.WriteLine("[sharing] hello 뒤에 못 알렸다: " + ex.Message); }
        };
        // A new subscriber immediately gets the current mask and sensitivity.
        sharingChar.SubscribedClientsChanged += async (sender, _) =>
        {
            if (sender.SubscribedClients.Count == 0) return;
            try { await SharingChangedAsync(); }
            catch (Exception ex) { Console.WriteLine($"[sharing] first notify failed: {ex.Message}"); }
        };
        // The first byte is the sharing mask, translated through Sharing.FromPhone for phones. An
        // empty write changes nothing but is still acknowledged. Refused writes complete with no
        // reply.
        sharingChar.WriteRequested += async (sender, args) =>
        {
            try
            {
                var deferral = args.GetDeferral();
                var request = await args.GetRequestAsync();
                var refused = await Admit(args.Session);
                if (refused != null)
                {
                    Console.WriteLine("[ble] 공유 스위치 쓰기를 거절했다: " + refused);
                    deferral.Complete();
                    return;
                }
                var reader = DataReader.FromBuffer(request.Value);
                if (reader.UnconsumedBufferLength > 0)
                {
                    var want = reader.ReadByte();
                    if (PairedDevice.IsPhone(args.Session.DeviceId.Id)) want = Sharing.FromPhone(want);
                    Sharing.Apply(want);
                    Console.WriteLine("[sharing] tablet asked for " + Convert.ToString(want, 2).PadLeft(4, '0'));
                    // 둘째 바이트는 감도(10% 단위), 셋째 바이트의 첫 비트는 단축키 방식이다 — 옛 앱은 보내지 않는다.
                    if (reader.UnconsumedBufferLength > 0)
                    {
                        var sensitivity = reader.ReadByte();
                        // Values 4 to 30 map to 40%–300%; for example 12 sets 120%. Values outside
                        // that range are ignored, and an unchanged value doesn't mark settings
                        // dirty.
                        if (sensitivity is >= 4 and <= 30 && sensitivity * 10 != PointerCrossing.SensitivityPercent)
                        {
                            PointerCrossing.SensitivityPercent = sensitivity * 10;
                            Settings.Dirty = true;
                            Console.WriteLine($"[cross] 감도: {sensitivity * 10}% (아이패드에서)");
                        }
                    }
                    if (reader.UnconsumedBufferLength > 0)
                    {
                        // Only bit 0 of the third byte is read: set means Windows-style shortcuts,
                        // clear means Mac-style.
                        var keys = (reader.ReadByte() & 1) != 0;
                        if (keys != KeyboardSharing.WindowsKeys)
                        {
                            KeyboardSharing.WindowsKeys = keys;
                            Settings.Dirty = true;
                            Console.WriteLine("[keys] 단축키: " + (keys ? "윈도우식" : "맥식"));
                        }
                    }
                }
                if (request.Option == GattWriteOption.WriteWithResponse) request.Respond();
                deferral.Complete();
            }
            catch (Exception ex) { Ble("환경 손잡이 쓰기 응답", ex); }
        };
        _ = Task.Run(async () =>
        {
            // Polls every 200 ms and notifies when the tuple changes, so sensitivity changes made
            // on the laptop side also reach subscribers.
            var last = (Sharing.Mask, PointerCrossing.SensitivityPercent);
            while (true)
            {
                await Task.Delay(200);
                var now = (Sharing.Mask, PointerCrossing.SensitivityPercent);
                if (now == last) continue;
                last = now;
                try { await SharingChangedAsync(); } catch (Exception ex) { Console.WriteLine("[sharing] notify failed: " + ex.Message); }
            }
        });

        // 앱이 열려 있는지·쉬는지를 알려 온다.
        var awakeChar = await CreateChar(awakeUuid, GattCharacteristicProperties.WriteWithoutResponse | GattCharacteristicProperties.Write);
        awakeChar.WriteRequested += async (sender, args) =>
        {
            try
            {
                var deferral = args.GetDeferral();
                var request = await args.GetRequestAsync();
                var refused = await Admit(args.Session);
                if (refused != null)
                {
                    Console.WriteLine("[ble] 깨우기 쓰기를 거절했다: " + refused);
                    deferral.Complete();
                    return;
                }
                // An empty write counts as open; otherwise the first byte decides, with zero
                // meaning resting.
                bool open = request.Value.Length == 0 || DataReader.FromBuffer(request.Value).ReadByte() != 0;
                var id = args.Session.DeviceId.Id;
                // The log line is written only when PairedDevice.Heard returns true;
                // WhoWatchesKeyboard runs either way.
                if (PairedDevice.Heard(id, open))
                    Console.WriteLine("[tablet] " + PairedDevice.NameOf(id) + ": " + (open ? "열려 있음" : "쉬는 중 — 떠 있는 창이 없다"));
                WhoWatchesKeyboard();
                if (request.Option == GattWriteOption.WriteWithResponse) request.Respond();
                deferral.Complete();
            }
            catch (Exception ex) { Ble("", ex); }
        };

        // Replies with Major then Minor as two UInt16 values, 4 bytes in DataWriter's default
        // big-endian order. Unlike the other handlers past the name tag, this one doesn't go
        // through Admit.
        var beaconChar = await CreateChar(beaconUuid, GattCharacteristicProperties.Read);
        beaconChar.ReadRequested += async (sender, args) =>
        {
            try
            {
                var deferral = args.GetDeferral();
                var request = await args.GetRequestAsync();
                var writer = new DataWriter();
                writer.WriteUInt16(Beacon.Major);
                writer.WriteUInt16(Beacon.Minor);
                request.RespondWithValue(writer.DetachBuffer());
                deferral.Complete();
                Console.WriteLine("[beacon] " + PairedDevice.NameOf(args.Session.DeviceId.Id) + " 이(가) 비콘 번호를 읽어 갔다");
            }
            catch (Exception ex) { Ble("", ex); }
        };

        ClipboardImageChannel.Start();
        // With no peer given, LocalIp picks the address on the route to the outside, which is what
        // these logged shortcut URLs show.
        var ip = LocalIp();
        if (LiveUi.Root != null) Console.WriteLine($"[live ui] 아이패드 설정에 넣을 주소: http://{ip}:47824/ui/{ClipboardHttpBridge.Token}");
        Console.WriteLine($"[clipboard] shortcut send:    POST http://{ip}:47824/paste/{ClipboardHttpBridge.Token}");
        Console.WriteLine($"[clipboard] shortcut receive: GET  http://{ip}:47824/copy/{ClipboardHttpBridge.Token}");
        // Watches the clipboard every 500 ms. A change that Look flags as foreign only updates the
        // tray and is never announced over BLE. Otherwise the kind is "i" for an image, "L" for
        // text too long for one attribute, or "t" for text. When clipboard sharing to the tablet
        // is off, nothing is sent and the repeat tracker isn't updated.
        _ = Task.Run(async () =>
        {
            var seen = ClipboardBridge.Sequence();
            var offered = "";
            var offeredAt = DateTime.MinValue;
            while (true)
            {
                await Task.Delay(500);
                var (now, foreign) = ClipboardBridge.Look();
                if (now == seen) continue;
                seen = now;

                if (foreign) { tray?.ShowClipboard(ClipboardBridge.HasImage(), true); continue; }

                try
                {
                    var kind = ClipboardBridge.HasImage() ? "i" : (ClipboardBridge.TextExceedsAttribute() ? "L" : "t");
                    if (!Sharing.ClipboardToTablet) continue;
                    // 같은 종류의 복사가 1초 안에 또 오면 한 번으로 친다.
                    bool repeat = kind == offered && DateTime.UtcNow - offeredAt < TimeSpan.FromSeconds(1);
                    offered = kind;
                    offeredAt = DateTime.UtcNow;
                    if (repeat) { Console.WriteLine($"[clipboard] laptop copied ({kind}) 또 — 1초 안이라 한 번으로 친다"); continue; }
                    tray?.ShowClipboard(kind == "i", false);
                    // The tray still shows the copy even when nobody is subscribed to the nudge.
                    if (clipboardNudgeChar.SubscribedClients.Count == 0) { Console.WriteLine($"[clipboard] laptop copied ({kind}), nobody subscribed"); continue; }
                    var n = clipboardNudgeChar.SubscribedClients.Count;
                    var writer = new DataWriter();
                    writer.WriteString(kind);
                    await clipboardNudgeChar.NotifyValueAsync(writer.DetachBuffer());
                    Console.WriteLine($"[clipboard] laptop copied ({kind}), notified {n} subscriber(s)");
                }
                catch (Exception ex) { Console.WriteLine($"[clipboard] notify failed: {ex.Message}"); }
            }
        });

        provider.AdvertisementStatusChanged += (sender, args) => Console.WriteLine($"[BLE] advertisement: {args.Status}, error {args.Error}");
        Console.WriteLine($"[BLE] 칸을 다 세움 {boot.ElapsedMilliseconds}ms");
        // Waits up to 5 s for the HID peripheral to start before advertising; advertising begins
        // either way.
        await Task.WhenAny(HidPeripheral.EnsureStartedAsync(), Task.Delay(5000));
        Console.WriteLine($"[BLE] 키보드·마우스까지 {boot.ElapsedMilliseconds}ms");
        // Advertised as discoverable and connectable so unpaired devices can find it and reach the
        // pairing hello.
        provider.StartAdvertising(new GattServiceProviderAdvertisingParameters { IsDiscoverable = true, IsConnectable = true });
        Console.WriteLine($"[BLE] advertising service {serviceUuid}. Ctrl+C to stop.");
        // Polls up to 30 × 100 ms = 3 s for Started, then continues whether or not advertising has
        // started.
        for (int i = 0; i < 30 && provider.AdvertisementStatus != GattServiceProviderAdvertisementStatus.Started; i++)
            await Task.Delay(100);
        Beacon.Start();
        RadioPace.Start();
        // Unlocking the session and resuming from sleep both try to wake the beacon through
        // WakeUnlocked's checks.
        SystemEvents.SessionSwitch += (_, e) => { if (e.Reason == SessionSwitchReason.SessionUnlock) WakeUnlocked("잠금 해제"); };
        // Firewall peer rules are refreshed on a pool thread whenever a local address changes.
        NetworkChange.NetworkAddressChanged += (_, _) => Task.Run(FirewallPeers.Update);
        SystemEvents.PowerModeChanged += (_, e) => { if (e.Mode == PowerModes.Resume) WakeUnlocked("절전에서 깨어남"); };
        // TrySetResult makes this safe when `up` is null and when it has already been completed.
        up?.TrySetResult();

        // 광고가 멎으면 두 번 연달아 확인한 뒤 다시 켠다.
        int fixRetries = 0;
        string? lastFixError = null;
        while (true)
        {
            await Task.Delay(3000);
            HidPeripheral.KeepAdvertising();
            Beacon.KeepAdvertising();
            try
            {
                if (provider.AdvertisementStatus == GattServiceProviderAdvertisementStatus.Started) { fixRetries = 0; lastFixError = null; continue; }
                if (++fixRetries < 2) continue;
                fixRetries = 0;
                provider.StartAdvertising(new GattServiceProviderAdvertisingParameters { IsDiscoverable = true, IsConnectable = true });
                Console.WriteLine("[BLE] advertisement had stopped; started it again");
                lastFixError = null;
            }
            catch (Exception ex)
            {
                // The same failure message is logged only once in a row. StopAdvertising resets
                // the provider before the next attempt, and fixRetries is already 0, so the next
                // restart waits for two more failed checks.
                var msg = $"({provider.AdvertisementStatus}): {ex.Message}";
                if (msg != lastFixError) Console.WriteLine($"[BLE] could not start advertising again {msg}");
                lastFixError = msg;
                try { provider.StopAdvertising(); } catch { }
            }
        }

        // Local function that captures `provider`. Creation taking over 300 ms is logged with the
        // first 8 characters of the UUID. A failure throws, which ends RunAsync.
        async Task<GattLocalCharacteristic> CreateChar(Guid uuid, GattCharacteristicProperties props)
        {
            var watch = Stopwatch.StartNew();
            var result = await provider.Service.CreateCharacteristicAsync(uuid, new GattLocalCharacteristicParameters { CharacteristicProperties = props });
            if (watch.ElapsedMilliseconds > 300) Console.WriteLine($"[BLE] 칸 {uuid.ToString().Substring(0, 8)} 만드는 데 {watch.ElapsedMilliseconds}ms");
            if (result.Error != BluetoothError.Success) throw new InvalidOperationException($"BLE 특성 {uuid} 를 만들지 못했습니다: {result.Error}");
            return result.Characteristic;
        }

        // Malformed JSON counts as not a phone, so an old plain-name client is treated as a tablet
        // when it asks to pair.
        bool HelloFromPhone(string json)
        {
            try { return string.Equals(JsonSerializer.Deserialize<PairingHello>(json, jsonOptions)?.Kind, "phone", StringComparison.OrdinalIgnoreCase); }
            catch (JsonException) { return false; }
        }

        // Only an explicit pair:true counts; a missing field, null or malformed JSON means the
        // device is still waiting for the user.
        bool HelloAsksToPair(string json)
        {
            try { return JsonSerializer.Deserialize<PairingHello>(json, jsonOptions)?.Pair ?? false; }
            catch (JsonException) { return false; }
        }

        // Two-byte payload [onTablet, tabletOnLeft]; for example, pointer on the tablet with the
        // tablet placed left sends 01 01. TabletOnLeft is read at send time, not passed in.
        // Failures are logged per subscriber.
        async Task PointerSideChangedAsync(bool onTablet)
        {
            if (pointerSideChar.SubscribedClients.Count == 0) return;
            var writer = new DataWriter();
            writer.WriteByte(onTablet ? (byte)1 : (byte)0);
            writer.WriteByte(PointerCrossing.TabletOnLeft ? (byte)1 : (byte)0);
            foreach (var r in await pointerSideChar.NotifyValueAsync(writer.DetachBuffer()))
                if (r.Status != GattCommunicationStatus.Success)
                    Console.WriteLine($"[pointer] {(onTablet ? "아이패드" : "노트북")} 쪽 알림이 안 갔다: {r.Status}");
        }

        // Two-byte payload: the mask, then sensitivity in 10% steps clamped to 4–30. For example
        // 125% sends 12 by integer division, and 350% sends 30.
        async Task SharingChangedAsync()
        {
            if (sharingChar.SubscribedClients.Count == 0) return;
            var writer = new DataWriter();
            writer.WriteByte(Sharing.Mask);
            writer.WriteByte((byte)Math.Clamp(PointerCrossing.SensitivityPercent / 10, 4, 30));
            await sharingChar.NotifyValueAsync(writer.DetachBuffer());
        }
    }

    /// <summary>
    /// Logs the exception type, HResult as 8 hex digits and message; TrimEnd drops the trailing
    /// space left when the message is empty.
    /// </summary>
    internal static void Ble(string where, Exception ex) => Console.WriteLine($"[ble] {where} 처리 중 던졌다: {ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message}".TrimEnd());

    /// <summary>페어링되지 않았거나 자리가 찼으면 거절 까닭을, 들어올 수 있으면 null을 돌려준다.</summary>
    internal static async Task<string?> Admit(GattSession session)
    {
        if (!await TabletPairing.IsBondedAsync(session.DeviceId.Id)) return "페어링 전";
        if (!PairedDevice.Admit(session.DeviceId.Id)) return "자리가 없다(이미 2대)";
        WhoWatchesKeyboard();
        return null;
    }

    /// <summary>
    /// Depends on Admit's exact refusal text: "페어링 전" maps to 0x80 (128, the same code hello uses
    /// for unpaired devices), and any other reason maps to InsufficientResources.
    /// </summary>
    internal static void RefuseAdmit(GattReadRequest request, string why)
        => request.RespondWithProtocolError(why == "페어링 전" ? (byte)0x80 : GattProtocolError.InsufficientResources);

    /// <summary>키보드·마우스를 받을 기기를 지금의 주인 기기로 맞춘다.</summary>
    internal static void WhoWatchesKeyboard()
    {
        // Assigns HidPeripheral.Owner only when it differs from PairedDevice.OwnerId, so repeated
        // calls with no change write nothing.
        var ownerId = PairedDevice.OwnerId;
        if (ownerId != HidPeripheral.Owner) HidPeripheral.Owner = ownerId;
    }

    internal static void WakeUnlocked(string what)
    {
        // Does nothing unless the beacon is resting. If the app was heard within 600,000 ms (10
        // minutes) it stays resting; for example QuietMs 125,000 logs 125 s. An unknown QuietMs
        // (null) wakes it.
        if (!Beacon.Resting) return;
        if (PairedDevice.QuietMs is { } quiet && quiet < 600_000) { Console.WriteLine($"[beacon] {what} — 앱이 {quiet / 1000}초 전까지 말했다, 쉰 채로 둔다"); return; }
        Beacon.Wake(what);
    }

    internal static string LocalIp(string? peerIp = null)
    {
        // Candidates are IPv4 addresses of up, non-loopback adapters, excluding 169.254
        // link-local. Ethernet and Wi-Fi come first, and the stable sort keeps the system order
        // within each group.
        var candidates = NetworkInterface.GetAllNetworkInterfaces()
            .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            // 가상 어댑터가 진짜 이더넷·무선랜보다 앞에 나올 수 있어 진짜 쪽을 앞세운다.
            .OrderByDescending(networkInterface => networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
            .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
            .Select(address => address.Address)
            .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork && !ip.ToString().StartsWith("169.254."))
            .Select(ip => ip.ToString())
            .ToList();
        return PreferredIp(peerIp) ?? candidates.FirstOrDefault(ip => SameSegment(ip, peerIp)) ?? candidates.FirstOrDefault() ?? "127.0.0.1";
    }

    /// <summary>상대(없으면 바깥)로 가는 경로가 쓰는 이쪽 주소.</summary>
    internal static string? PreferredIp(string? peer)
    {
        try
        {
            // Connecting a UDP socket only selects a local endpoint for the route. Port 65530 and
            // the fixed outside address just give the routing table a destination.
            using var route = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // UDP라 패킷은 나가지 않고 경로만 고른다. ZENMEBEX_ROUTE_PROBE 가 있으면 바깥 대신 그 주소로 고른다(시험·대역 실행).
            route.Connect(peer ?? Environment.GetEnvironmentVariable("ZENMEBEX_ROUTE_PROBE") ?? "8.8.8.8", 65530);
            var address = (route.LocalEndPoint as IPEndPoint)?.Address.ToString();
            return address is null or "0.0.0.0" || address.StartsWith("169.254.") ? null : address;
        }
        catch { return null; }
    }

    internal static bool SameSegment(string address, string? peer)
    {
        if (peer == null) return false;
        int addressDot = address.LastIndexOf('.'), peerDot = peer.LastIndexOf('.');
        return addressDot > 0 && peerDot > 0 && address.AsSpan(0, addressDot).SequenceEqual(peer.AsSpan(0, peerDot));
    }
}
