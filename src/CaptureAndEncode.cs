/*
 * Streams one non-primary monitor as H.264. Captured frames are scaled on the GPU, either into
 * textures that go straight to the encoder or into NV12 byte buffers, and each encoded frame is
 * written to the output followed by an access unit delimiter. RunAsync links the capture callbacks
 * (Pace, OnFrame) to the encoder callbacks (OnEncoded, OnBufferFree, OnTextureFree, OnFailed).
 * They share bags of reusable buffers and textures, and a busy flag lets only one frame convert at
 * a time. With a socket, each write waits for the TCP backlog to drain. Every 30 frames the
 * bitrate is lowered or raised based on write time. A zero-copy failure moves later runs in the
 * process to the CPU path.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using Windows.Graphics.Capture;
using Vortice.Direct3D11;

static class CaptureAndEncode
{
    /// <summary>
    /// Process-wide. It holds the error message once zero-copy encoding has failed, and from then
    /// on each later RunAsync uses the CPU path.
    /// </summary>
    static string? s_zeroCopyBroken;

    const int MaxBitrate = 25_000_000;
    const int MinBitrate = 6_000_000;
    const int SlowWifiBitrate = 12_000_000;
    /// <summary>
    /// Allowed TCP backlog, measured as this many milliseconds of video at the current bitrate;
    /// used by Pump.
    /// </summary>
    const int QueueBudgetMs = 60;

    // H.264 access unit delimiter
    internal static readonly byte[] AccessUnitDelimiter = new byte[] { 0x00, 0x00, 0x00, 0x01, 0x09, 0xF0 };

    // 60 화면의 평균(ms)
    internal static double Ms(long ticks) => ticks * 1000d / Stopwatch.Frequency / 60;

    /// <summary>
    /// Returns at once if there is no non-primary monitor. Otherwise it runs until the duration
    /// passes, the token is cancelled, or a write, frame or encoder error occurs.
    /// </summary>
    public static async Task RunAsync(
        Stream output,
        TimeSpan duration,
        int fps = 60,
        int? bitrate = null,
        CancellationToken cancellationToken = default,
        bool jiggleMouseForTesting = false,
        Action? beforeFirstWrite = null, // 첫 화면을 쓰기 전에 한 번 부른다
        Socket? socket = null) // 있으면 TCP 상태를 이 연결에서 읽는다
    {
        var monitor = ScreenCaptureTest.FindNonPrimaryMonitor();
        if (monitor == IntPtr.Zero)
        {
            Console.WriteLine("[capture+encode] No non-primary monitor found.");
            return;
        }
        var item = ScreenCaptureTest.CreateItemForMonitor(monitor);
        Console.WriteLine("[capture+encode] 캡처할 화면 잡음 " + StreamServer.Since);

        // Drops one pixel from an odd size, e.g. 1921 becomes 1920.
        int width = item.Size.Width - item.Size.Width % 2;                 // H.264 needs even dims
        int height = item.Size.Height - item.Size.Height % 2;

        // 짝 기기가 알려 준 가로의 두 배까지로 줄인다.
        // 가로를 맞추려고 원본보다 키우지는 않는다
        int encWidth = width;
        if (PairedDevice.Points is { } pt)
        {
            // Example: a reported width of 800 on a 2560x1440 monitor gives 1600, and the height
            // then follows the aspect ratio: 1600 × 1440 / 2560 = 900.
            encWidth = Math.Min(pt.W * 2, width);
        }
        encWidth -= encWidth % 2;
        var encHeight = (int)Math.Round((double)encWidth * height / width);
        encHeight -= encHeight % 2;
        // The default is a quarter bit per pixel per frame. 1600×900 at 60 fps gives 21.6 Mbps,
        // and 1920×1080 gives 31.1 Mbps, which is capped at 25. The long cast keeps the product
        // from overflowing int.
        var targetBitrate = bitrate ?? (int)Math.Min(MaxBitrate, (long)encWidth * encHeight * fps / 4);
        // 2.4GHz 에서는 정해 준 비트레이트가 없을 때 상한을 낮춘다
        uint? channel = NetLink.WifiChannel();
        var slowWifi = NetLink.Is24GHz(channel);
        if (slowWifi && bitrate == null)
        {
            targetBitrate = Math.Min(targetBitrate, SlowWifiBitrate);
        }
        Console.WriteLine($"[capture+encode] 와이파이: {(channel != null ? $"채널 {channel} ({(slowWifi ? "2.4GHz" : "5GHz 이상")})" : "없음(유선이거나 못 읽음)")} {StreamServer.Since}");
        if (slowWifi) MainWindow.Current?.TipSlowWifi();
        Console.WriteLine($"[capture+encode] capturing '{item.DisplayName}' at {width}x{height}, encoding at {encWidth}x{encHeight}, {fps}fps, {targetBitrate / 1_000_000}Mbps");

        // One device for capture, the converter, and the encoder. On the
        // zero-copy path frames then stay in GPU memory end to end.
        var d3dDevice = ScreenCaptureTest.CreateDirect3DDevice();

        // Holds two buffered frames. A free-threaded pool raises FrameArrived on a worker thread.
        using var framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            d3dDevice, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, item.Size);
        using var session = framePool.CreateCaptureSession(item);

        using var converter = new GpuFrameConverter(d3dDevice, width, height, encWidth, encHeight);

        using var owned = new Owned();
        // Setting ZENMEBEX_ZEROCOPY=0 forces the CPU path. The encoder may still turn down the
        // device, which is why the path below is chosen by encoder.ZeroCopy.
        var useGpu = s_zeroCopyBroken == null && Environment.GetEnvironmentVariable("ZENMEBEX_ZEROCOPY") != "0";
        var encoder = new H264Encoder(encWidth, encHeight, fps, targetBitrate, useGpu ? converter.Device : null);
        using (encoder)
        {
            var zeroCopy = encoder.ZeroCopy;
            Console.WriteLine("[capture+encode] 압축기 준비 " + StreamServer.Since);
            Console.WriteLine($"[capture+encode] 길: {(useGpu ? encoder.Path : s_zeroCopyBroken == null ? "CPU 경유 (시험: ZENMEBEX_ZEROCOPY=0)" : "CPU 경유 (이번 실행에서 제로 카피 실패: " + s_zeroCopyBroken + ")")}");

            var frameCount = 0;

            const int TexturePoolSize = 6;
            var textures = new ConcurrentBag<ID3D11Texture2D>();
            if (zeroCopy)
            {
                // Six textures circulate. OnFrame takes one, the encoder hands it back through
                // OnTextureFree, and a displaced one is returned directly. When all six are in
                // use, new frames are dropped and counted as busy.
                for (var i = 0; i < TexturePoolSize; i++) owned.Textures.Add(converter.CreateEncoderTexture());
                foreach (var t in owned.Textures) textures.Add(t);
                encoder.OnTextureFree = t => textures.Add(t);
            }

            var frameIntervalTicks = Stopwatch.Frequency / fps;
            var nextFrameTicks = Stopwatch.GetTimestamp();

            // NV12 buffers for the CPU path. They are created on demand in OnFrame and returned
            // through OnBufferFree or when displaced.
            var buffers = new ConcurrentBag<byte[]>();

            var stopAt = DateTime.UtcNow + duration;
            var done = new TaskCompletionSource();
            cancellationToken.Register(() => done.TrySetResult());

            // Set to 1 while OnFrame handles a frame. It is swapped with Interlocked, so an
            // overlapping FrameArrived call drops its frame instead of running at the same time.
            var busy = 0;
            long convertTicks = 0, writeTicks = 0;
            var droppedBusy = 0;
            var superseded = 0;
            var droppedThrottle = 0;
            var statsFrom = Stopwatch.GetTimestamp();

            long backlogBytes = 0;
            long netWaitTicks = 0;
            // The socket's retransmit and timeout counters are cumulative, so these keep the last
            // reading and each report shows the difference.
            uint retransFrom = 0, timeoutsFrom = 0;
            long writtenBytes = 0, frameBytes = 0;
            var frameMax = 0;
            var latencyTicks = 0L;
            var currentBitrate = targetBitrate;
            var windowWriteTicks = 0L;
            var windowFrames = 0;
            var calmWindows = 0;
            var canAdapt = true;

            void Pump()
            {
                // 아직 받는 쪽에 닿지 않은 양이 예산 아래로 내려갈 때까지(최대 1초) 기다린다.
                var budget = Math.Max(49_152L, currentBitrate / 8 * QueueBudgetMs / 1000);
                var sw = Stopwatch.GetTimestamp();
                while (socket != null && NetLink.Query(socket) is { } info)
                {
                    // Bytes written but not yet sent by TCP, clamped at zero, plus bytes sent but
                    // not yet acknowledged.
                    var outstanding = Math.Max(0L, writtenBytes - (long)info.BytesOut) + info.BytesInFlight;
                    if (outstanding > backlogBytes) backlogBytes = outstanding;
                    if (outstanding <= budget || Stopwatch.GetTimestamp() - sw > Stopwatch.Frequency) break;
                    // Polls every millisecond. If Query returns nothing, the wait ends at once.
                    Thread.Sleep(1);
                }
                netWaitTicks += Stopwatch.GetTimestamp() - sw;
            }

            void OnEncoded(byte[] encoded, long capturedAt)
            {
                try
                {
                    if (frameCount == 0)
                    {
                        beforeFirstWrite?.Invoke();
                        Console.WriteLine("[capture+encode] 첫 화면 보냄 " + StreamServer.Since);
                    }
                    if (socket != null) Pump();
                    var beforeWrite = Stopwatch.GetTimestamp();
                    output.Write(encoded);
                    output.Write(AccessUnitDelimiter);

                    var afterWrite = Stopwatch.GetTimestamp();
                    frameCount++;
                    // The delimiter is counted too, because Pump compares this total with the
                    // bytes the socket reports as sent.
                    writtenBytes += encoded.Length + AccessUnitDelimiter.Length;
                    frameBytes += encoded.Length;
                    if (encoded.Length > frameMax) frameMax = encoded.Length;
                    writeTicks += afterWrite - beforeWrite;
                    latencyTicks += afterWrite - capturedAt;
                    windowWriteTicks += afterWrite - beforeWrite;

                    // 30 화면마다 쓰기 시간을 보고 비트레이트를 내리거나 올린다
                    if (canAdapt && ++windowFrames == 30)
                    {
                        var writeMs = (double)windowWriteTicks * 1000 / Stopwatch.Frequency / 30;
                        var next = currentBitrate;
                        if (writeMs > 4)
                        {
                            // Repeated slow windows take 25 Mbps to 17.5, 12.25, 8.575 and 6.0025,
                            // then to the 6 Mbps floor.
                            next = Math.Min(currentBitrate, Math.Max(MinBitrate, (int)(currentBitrate * 0.7)));   // never up from below the floor
                            calmWindows = 0;
                        }
                        else if (writeMs < 1 && ++calmWindows >= 5)
                        {
                            // Raised by 15%, never above the starting target, only after five calm
                            // windows in a row (150 frames). Any window of 1 ms or more resets
                            // that count.
                            next = Math.Min(targetBitrate, (int)(currentBitrate * 1.15));
                            calmWindows = 0;
                        }
                        else if (writeMs >= 1) calmWindows = 0;
                        if (next != currentBitrate)
                        {
                            // If the encoder turns down a change even once, adaptation stops for
                            // the rest of the run.
                            if (encoder.TrySetBitrate(next))
                            {
                                Console.WriteLine($"[capture+encode] bitrate {currentBitrate / 1_000_000}→{next / 1_000_000}Mbps (write {writeMs:F1}ms)");
                                currentBitrate = next;
                            }
                            else
                            {
                                Console.WriteLine("[capture+encode] 이 인코더는 도중에 비트레이트를 못 바꾼다 — 고정으로 간다");
                                canAdapt = false;
                            }
                        }
                        windowWriteTicks = 0;
                        windowFrames = 0;
                    }

                    // Runs every 60 frames. Ms divides each total by 60, so timings print as
                    // per-frame averages: 600 ms of write ticks shows as 10.0.
                    if (frameCount % 60 == 0)
                    {
                        var elapsed = (double)(Stopwatch.GetTimestamp() - statsFrom) / Stopwatch.Frequency;
                        Console.WriteLine($"[perf] {60 / elapsed:F1}fps — capture→socket {Ms(latencyTicks):F1}ms " +
                            $"(convert {Ms(convertTicks):F1}, encoder wait {Ms(encoder.WaitTicks):F1}, write {Ms(writeTicks):F1}), " +
                            $"dropped {droppedBusy}busy/{droppedThrottle}throttle, superseded {superseded}");
                        if (socket != null)
                        {
                            if (NetLink.Query(socket) is { } info)
                            {
                                Console.WriteLine($"[net] rtt {info.RttUs / 1000d:F0}ms (min {info.MinRttUs / 1000d:F0}), " +
                                    $"queue max {backlogBytes / 1024}KB, wait {Ms(netWaitTicks):F1}ms, " +
                                    $"retrans {(info.BytesRetrans - retransFrom) / 1024}KB, " +
                                    $"timeouts {info.TimeoutEpisodes - timeoutsFrom}, max frame {frameMax / 1024}KB, " +
                                    $"{frameBytes * 8 / Math.Max(0.001, elapsed) / 1e6:F1}Mbps");
                                retransFrom = info.BytesRetrans;
                                timeoutsFrom = info.TimeoutEpisodes;
                            }
                        }
                        backlogBytes = netWaitTicks = frameBytes = 0;
                        frameMax = 0;
                        // convertTicks is also added to from OnFrame, hence the atomic reset.
                        Interlocked.Exchange(ref convertTicks, 0);
                        writeTicks = latencyTicks = 0;
                        encoder.ResetStats();
                        droppedBusy = droppedThrottle = superseded = 0;
                        statsFrom = Stopwatch.GetTimestamp();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[capture+encode] write error: " + ex.Message);
                    // A failed write is logged, not thrown, and it ends the run through done.
                    done.TrySetResult();
                }
            }

            void OnFailed(Exception ex)
            {
                if (zeroCopy)
                {
                    // Only zero-copy failures are recorded here, so the next connection starts on
                    // the CPU path.
                    s_zeroCopyBroken = ex.Message;
                    Console.WriteLine("[capture+encode] 제로 카피 인코딩 실패 — 이번 연결을 끝내고 다음부터 CPU 길로");
                }
                done.TrySetResult();
            }

            encoder.OnBufferFree = buffer => buffers.Add(buffer);
            encoder.OnFailed = OnFailed;
            encoder.OnEncoded = OnEncoded;

            void Pace()
            {
                // 화면을 받는 동안만 스레드 우선순위를 올린다
                var thread = Thread.CurrentThread;
                var priority = thread.Priority;
                // The old priority is restored in finally, even if OnFrame throws.
                thread.Priority = ThreadPriority.Highest;
                try
                {
                    OnFrame();
                }
                finally
                {
                    thread.Priority = priority;
                }
            }

            void OnFrame()
            {
                // Disposing the frame returns it to the two-frame pool. Frames are still taken and
                // released after done is set, so the pool keeps moving.
                using var frame = framePool.TryGetNextFrame();
                if (frame == null || done.Task.IsCompleted) return;

                // 너무 이르게 온 화면과 앞 화면이 아직 도는 동안 온 화면은 버린다
                var now = Stopwatch.GetTimestamp();
                // At 60 fps with a 10 MHz stopwatch, the interval is 166,666 ticks. A frame may
                // arrive up to 41,666 ticks (about 4 ms) before its slot; anything earlier is
                // dropped.
                if (now + frameIntervalTicks / 4 < nextFrameTicks)
                {
                    Interlocked.Increment(ref droppedThrottle);
                    return;
                }
                if (Interlocked.Exchange(ref busy, 1) == 1)
                {
                    Interlocked.Increment(ref droppedBusy);
                    return;
                }
                try
                {
                    // Moves the slot one interval forward, but never behind now. After a stall,
                    // the schedule restarts from the current time instead of letting a burst of
                    // late frames all pass the check.
                    nextFrameTicks = Math.Max(nextFrameTicks + frameIntervalTicks, now);

                    object encoderInput;
                    var convertStart = Stopwatch.GetTimestamp();
                    if (zeroCopy)
                    {
                        if (!textures.TryTake(out var texture))
                        {
                            Interlocked.Increment(ref droppedBusy);
                            // This return still goes through finally, which clears busy.
                            return;
                        }
                        converter.ConvertTo(frame.Surface, texture); // async on the GPU
                        encoderInput = texture;
                    }
                    else
                    {
                        if (!buffers.TryTake(out var buffer))
                        {
                            buffer = new byte[converter.Nv12Length];
                        }
                        converter.Convert(frame.Surface, buffer); // blocking CPU copy
                        encoderInput = buffer;
                    }
                    Interlocked.Add(ref convertTicks, Stopwatch.GetTimestamp() - convertStart);   // the encoder's thread resets it

                    // A frame still waiting in the encoder's queue may be replaced. The replaced
                    // input comes back here, goes back to its pool, and is counted as superseded.
                    var displaced = encoder.Enqueue(encoderInput, now);
                    if (displaced != null)
                    {
                        if (displaced is byte[] old) buffers.Add(old);
                        else textures.Add((ID3D11Texture2D)displaced);
                        Interlocked.Increment(ref superseded);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[capture+encode] frame error: " + ex.Message);
                    done.TrySetResult();
                }
                finally
                {
                    Volatile.Write(ref busy, 0);
                }

                if (DateTime.UtcNow >= stopAt) done.TrySetResult();
            }

            framePool.FrameArrived += (sender, args) => Pace();

            using var jigglerStop = new CancellationTokenSource();
            var jiggling = jiggleMouseForTesting ? MouseJiggler.JiggleAsync(x: 2900, y: 100, token: jigglerStop.Token) : Task.CompletedTask;
            using var usePriority = StreamPriority.RaiseProcess();
            using var preventSleep = NetLink.HoldForStreaming();
            using var stallStop = new CancellationTokenSource();
            // Watches for stalls only when there is a socket. The watcher is cancelled and awaited
            // once done completes.
            var stalls = socket == null
                ? Task.CompletedTask
                : Task.Run(() => NetLink.WatchStallsAsync(socket, stallStop.Token));

            // 화면이 멈춰 새 화면이 오지 않아도 정한 시간에 끝낸다
            using var deadline = new System.Threading.Timer(_ => { if (DateTime.UtcNow >= stopAt) done.TrySetResult(); }, null, 500, 500);
            session.StartCapture();
            Console.WriteLine("[capture+encode] 캡처 시작 " + StreamServer.Since);
            // 캡처와 인코딩이 돌기 시작했다
            MainWindow.Current?.BlinkMascot();
            // Every stop reason completes this same task, so shutdown always follows the same
            // steps.
            await done.Task;
            stallStop.Cancel();
            await stalls;
            jigglerStop.Cancel();

            // Capture stops first so no new frames reach the encoder, and then Complete ends
            // encoding. The encoder is disposed when this block closes, before the converter and
            // the owned textures, whose using declarations sit outside it.
            session.Dispose();
            encoder.Complete();
            Console.WriteLine($"[capture+encode] stopped after {frameCount} frames");
        }
    }

    /// <summary>
    /// Holds the zero-copy textures so they are disposed at the end of RunAsync's scope, after the
    /// encoder that used them.
    /// </summary>
    sealed class Owned : IDisposable
    {
        public readonly List<ID3D11Texture2D> Textures = new();

        public void Dispose()
        {
            foreach (var t in Textures) t.Dispose();
        }
    }
}
