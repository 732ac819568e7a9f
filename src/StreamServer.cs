/*
 * Serves a captured display stream over TCP to one client at a time, admitting a connection only
 * after it sends the per-run random token within five seconds. RunAsync accepts until one client
 * passes the token check, streams for a fixed number of seconds, then stops listening.
 * RunForeverAsync keeps listening and serves each client that passes in turn, attaching the
 * display before capture and detaching it afterwards. During a session, Streaming, StreamingPeer
 * and _current expose it to other threads, and End half-closes that socket. AuthSelfTestAsync runs
 * the token check against itself over loopback.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

/// <summary>
/// 세컨 디스플레이를 네트워크로 내보내는 서버. 토큰이 맞는 손님만 보기에 든다.
/// </summary>
internal static class StreamServer
{
    /// <summary>지금 누가 보고 있나.</summary>
    public static volatile bool Streaming;
    public static volatile string? StreamingPeer;
    /// <summary>
    /// Holds the live session socket so End can reach it from another thread. It is set only after
    /// the token check passes and cleared when the session finishes.
    /// </summary>
    private static volatile TcpClient? _current;

    /// <summary>진행 중인 보기를 끊는다.</summary>
    public static void End()
    {
        // Shutting down only the send direction leaves receiving open. When no session is running,
        // _current is null and nothing happens.
        try { _current?.Client.Shutdown(SocketShutdown.Send); } catch { /* 이미 끊겨 있다 */ }
    }

    public static async Task RunAsync(int port, int seconds)
    {
        var listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        Console.WriteLine($"[stream server] listening on port {port}, waiting for a client...");
        TcpClient client;
        for (;;)
        {
            // A client that fails the check is disposed and accepting continues, so one wrong
            // caller does not end the run.
            client = await listener.AcceptTcpClientAsync();
            client.NoDelay = true;
            if (await ProvenAsync(client.GetStream())) break;
            Console.WriteLine($"[stream server] refused {client.Client.RemoteEndPoint}: 열쇠가 틀림");
            client.Dispose();
        }
        // The using declaration disposes the accepted client when the method returns, after the
        // listener has been stopped.
        using var _ = client;
        Console.WriteLine($"[stream server] client connected: {client.Client.RemoteEndPoint}");
        try { await CaptureAndEncode.RunAsync(client.GetStream(), TimeSpan.FromSeconds(seconds)); }
        finally { listener.Stop(); }
    }

    /// <summary>루프백에서 열쇠 검사를 스스로 시험한다.</summary>
    public static async Task<bool> AuthSelfTestAsync()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var at = (IPEndPoint)listener.LocalEndpoint;
        bool ok = true;

        async Task<bool> Knock(string say)
        {
            // The accept is started before connecting, so the pending accept pairs with this
            // caller's connection.
            var knocking = listener.AcceptTcpClientAsync();
            using var caller = new TcpClient();
            await caller.ConnectAsync(at);
            await caller.GetStream().WriteAsync(System.Text.Encoding.ASCII.GetBytes(say));
            using var got = await knocking;
            // An empty message writes nothing, so the read waits out the five-second timeout and
            // the check returns false.
            return await ProvenAsync(got.GetStream());
        }

        void Check(bool passed, string what)
        {
            Console.WriteLine("[stream auth] " + (passed ? "ok" : "FAILED") + ": " + what);
            ok &= passed;
        }

        Check(await Knock(Token), "");
        Check(!await Knock(new string('0', 32)), "틀린 열쇠는 막힌다");
        // Only the first 16 of 32 characters match, and the comparison still covers every byte.
        Check(!await Knock(Token.Substring(0, 16) + new string('0', 16)), "반만 맞는 열쇠도 막힌다");
        Check(!await Knock(""), "말 없는 연결은 막힌다");
        listener.Stop();
        Console.WriteLine("[stream auth] self-test " + (ok ? "passed" : "FAILED"));
        return ok;
    }

    /// <summary>계속 도는 보기: 틀리면 그 연결만 끊고 다시 기다린다.</summary>
    public static async Task RunForeverAsync(int port)
    {
        var listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        Console.WriteLine($"[stream server] listening on port {port}");
        for (;;)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception e) { Console.WriteLine($"[stream server] accept failed: {e.Message}; still listening"); await Task.Delay(500); continue; }
            try
            {
                client.NoDelay = true;
                var peer = client.Client.RemoteEndPoint;
                if (!await ProvenAsync(client.GetStream()))
                {
                    Console.WriteLine($"[stream server] refused {peer}: 열쇠가 틀림");
                    // The continue still passes through the finally, so the refused client is
                    // disposed.
                    continue;   // 틀린 손님은 내 보기를 닫지 않는다 — 계속 듣는다
                }
                Streaming = true;
                _current = client;
                StreamingPeer = (peer as IPEndPoint)?.Address.ToString();
                Console.WriteLine($"[stream server] client connected: {peer}");

                SessionClock.Restart();
                var stream = client.GetStream();
                using var waiting = new CancellationTokenSource();

                // The keep-alive writes a delimiter each second until Stop runs. Stop cancels it
                // and blocks until its task ends, and it is also handed to the capture. Calling it
                // a second time on the next lines is harmless, because the task has already
                // finished.
                var keepAlive = KeepAliveAsync(stream, waiting.Token);
                void Stop()
                {
                    waiting.Cancel();
                    keepAlive.Wait();
                }
                if (!DisplayResolution.Attached)
                {
                    DisplayResolution.SetAttached(true);
                    // After attaching the display, the code waits 400 ms before capture starts.
                    await Task.Delay(400);
                }
                Console.WriteLine($"[stream server] 세컨 화면 준비 {Since}");
                try
                {
                    // A duration of 3650 days means the session effectively lasts until the
                    // connection or the capture ends.
                    await CaptureAndEncode.RunAsync(stream, TimeSpan.FromDays(3650), 60, null, default, false,
                        Stop, client.Client);
                }
                catch (Exception e)
                {
                    // The exception is only logged, so the cleanup below runs and the server keeps
                    // listening.
                    Console.WriteLine($"[stream server] session ended: {e.GetType().Name}: {e.Message}{Environment.NewLine}{e.StackTrace}");
                }
                Stop();
                _current = null;
                Streaming = false;
                StreamingPeer = null;
                DisplayResolution.SetAttached(false);
            }
            finally { client.Dispose(); }
        }
    }

    /// <summary>보는 동안 1초마다 구분자를 보내 연결이 살아 있게 한다.</summary>
    private static async Task KeepAliveAsync(Stream stream, CancellationToken stop)
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // A failed write or the cancelled delay throws, and the empty catch ends the loop
                // quietly.
                stream.Write(CaptureAndEncode.AccessUnitDelimiter);
                await Task.Delay(1000, stop);
            }
        }
        catch (Exception) { }
    }

    /// <summary>이 실행마다 새로 만드는 32자리 무작위 열쇠.</summary>
    public static string Token { get; } = RandomNumberGenerator.GetHexString(32, lowercase: true);

    /// <summary>손님은 먼저 토큰 줄을 보낸다. 틀리면 보기에 들지 못하고 끊긴다.</summary>
    static readonly byte[] TokenBytes = System.Text.Encoding.ASCII.GetBytes(Token);

    private static async Task<bool> ProvenAsync(NetworkStream stream)
    {
        // The buffer is exactly the token's length, 32 ASCII bytes, so ReadExactlyAsync succeeds
        // only once all 32 bytes have arrived.
        var got = new byte[TokenBytes.Length];
        using var giveUp = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { await stream.ReadExactlyAsync(got, giveUp.Token); }
        catch (Exception) { return false; }                          // 시간 내에 답이 없으면 막는다
        return CryptographicOperations.FixedTimeEquals(got, TokenBytes);   // 비교 시간으로 새지 않게
    }

    /// <summary>세션 시작부터 잰 시간(+ms).</summary>
    internal static string Since => $"+{SessionClock.ElapsedMilliseconds}ms";

    /// <summary>
    /// One stopwatch is shared by all sessions. It is restarted when each session connects, and
    /// until the first restart Since reports +0ms.
    /// </summary>
    private static readonly System.Diagnostics.Stopwatch SessionClock = new();
}
