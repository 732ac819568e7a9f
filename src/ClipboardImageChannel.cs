/*
 * Runs a TCP server that moves clipboard images and text between the tablet and this machine, plus
 * a loopback self-test. Each connection's first four bytes are sniffed. HTTP goes to
 * ClipboardHttpBridge; otherwise the client must send a 32-byte ASCII token, then a 5-byte header
 * (op letter, big-endian int32 length) and any payload. Replies are one status byte, a big-endian
 * int32 length and the payload. The binary token is regenerated every process start, unlike the
 * HTTP bridge's persisted one. Duplicate pushes within three minutes are acknowledged but not
 * written to the clipboard.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The Windows side of the tablet's clipboard.
///
/// Its own TCP channel on 47824, guarded by a token made for this run. HTTP requests
/// arriving on the same port are handed to ClipboardHttpBridge.
/// </summary>
internal static class ClipboardImageChannel
{
    /// <summary>
    /// The HTTP bridge's shortcut requests share this same port.
    /// </summary>
    public const int Port = 47824;
    /// <summary>
    /// 32 * 1024 * 1024 = 33,554,432 bytes.
    /// </summary>
    const int MaxImage = 32 * 1024 * 1024;
    /// <summary>
    /// StatusEmpty also serves as the refusal for out-of-range lengths and unknown op letters.
    /// </summary>
    const byte StatusOk = 0, StatusEmpty = 1, StatusDenied = 2;

    /// <summary>
    /// 32 lowercase hex characters give exactly 32 ASCII bytes, matching the 32-byte token buffer
    /// read in ServeAsync.
    /// </summary>
    public static readonly string Token = RandomNumberGenerator.GetHexString(32, lowercase: true);
    static readonly byte[] TokenBytes = Encoding.ASCII.GetBytes(Token);

    public static void Start()
    {
        // The listener binds every interface, not just loopback.
        var listener = new TcpListener(IPAddress.Any, Port);
        listener.Start();
        Console.WriteLine($"[clipboard] image channel on TCP {Port}");
        _ = Task.Run(async () =>
        {
            // The accept loop never exits. Accept failures are logged and retried after 500 ms
            // instead of stopping the listener.
            while (true)
            {
                try
                {
                    var client = await listener.AcceptTcpClientAsync();
                    // Each client is served on its own task, so one slow transfer does not hold up
                    // the next accept. ServeAsync catches its own errors.
                    _ = Task.Run(() => ServeAsync(client));
                }
                catch (Exception e)
                {
                    Console.WriteLine("[clipboard] accept failed: " + e.Message + "; still listening");
                    await Task.Delay(500);
                }
            }
        });
    }

    static async Task ServeAsync(TcpClient client)
    {
        try
        {
        using (client)
        {
            // Turns off Nagle buffering so the small 5-byte replies go out at once.
            client.NoDelay = true;
            var stream = client.GetStream();
            var token = new byte[32];
            // Only four bytes are read first, which is enough to tell "GET ", "POST" or "HEAD"
            // from a token.
            await stream.ReadExactlyAsync(token.AsMemory(0, 4));
            if (ClipboardHttpBridge.LooksLikeHttp(token.AsSpan(0, 4)))
            {
                // Those four bytes are passed on as text so the HTTP reader can rebuild the
                // request line.
                await ClipboardHttpBridge.ServeAsync(stream, Encoding.ASCII.GetString(token, 0, 4));
                return;
            }
            // Reads the remaining 28 token bytes into the same buffer after the first four.
            await stream.ReadExactlyAsync(token.AsMemory(4));
            // Both arrays are 32 bytes long, so the fixed-time comparison covers the whole token.
            if (!CryptographicOperations.FixedTimeEquals(token, TokenBytes))
            {
                Console.WriteLine("[clipboard] image channel: bad token, refused");
                await RespondAsync(stream, StatusDenied);
                return;
            }
            var header = new byte[5];
            await stream.ReadExactlyAsync(header);
            // Byte 0 is the op letter and bytes 1–4 the big-endian length, which may read as
            // negative. Each op that reads a payload rejects length <= 0.
            var length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1));
            PairedDevice.StayAwake();

            // G ignores the declared length and reads no payload.
            if (header[0] == (byte)'G')
            {
                var png = ClipboardBridge.ReadImagePng();
                if (png == null) { await RespondAsync(stream, StatusEmpty); return; }
                Console.WriteLine($"[clipboard] tablet pulled image, {png.Length} bytes");
                await RespondAsync(stream, StatusOk, png);
            }
            else if (header[0] == (byte)'X')
            {
                // 클립보드 텍스트를 통째로 돌려준다. 텍스트가 없으면 비어 있다고 답한다.
                var full = ClipboardBridge.ReadTextFull();
                // An empty string, which ReadTextFull also returns when there is no text, answers
                // StatusEmpty.
                if (full.Length == 0) { await RespondAsync(stream, StatusEmpty); return; }
                var utf8 = Encoding.UTF8.GetBytes(full);
                Console.WriteLine($"[clipboard] tablet pulled {utf8.Length} bytes of text");
                await RespondAsync(stream, StatusOk, utf8);
            }
            else if (header[0] == (byte)'L')
            {
                // Diagnostic text is capped at 65,536 bytes and printed as one console line per
                // '\n'-separated piece.
                if (length <= 0 || length > 64 * 1024) { await RespondAsync(stream, StatusEmpty); return; }
                var utf8 = new byte[length];
                await stream.ReadExactlyAsync(utf8);
                foreach (var line in Encoding.UTF8.GetString(utf8).Split('\n'))
                    Console.WriteLine("[tablet] " + line);
                await RespondAsync(stream, StatusOk);
            }
            else if (header[0] == (byte)'T')
            {
                // Pushed text is capped at 1,048,576 bytes.
                if (length <= 0 || length > 1024 * 1024) { await RespondAsync(stream, StatusEmpty); return; }
                var utf8 = new byte[length];
                await stream.ReadExactlyAsync(utf8);
                // A repeat is still answered StatusOk, so the tablet cannot tell it was skipped.
                if (ClipboardBridge.Repeat(utf8)) { Console.WriteLine($"[clipboard] 3분 안에 받은 것과 같다 — 다시 넣지 않는다({length} bytes of text)"); await RespondAsync(stream, StatusOk); return; }
                ClipboardBridge.WriteText(Encoding.UTF8.GetString(utf8));
                Console.WriteLine($"[clipboard] tablet pushed {length} bytes of text");
                await RespondAsync(stream, StatusOk);
            }
            else if (header[0] == (byte)'P')
            {
                // The length is checked before any payload is read, so an oversized claim is
                // refused without buffering it. The self-test relies on this.
                if (length <= 0 || length > MaxImage)
                {
                    Console.WriteLine($"[clipboard] image channel: refused a {length} byte image");
                    await RespondAsync(stream, StatusEmpty); return;
                }
                var png = new byte[length];
                await stream.ReadExactlyAsync(png);
                // Repeat hashes the raw bytes in the same table as text, so any identical payload
                // within 180 seconds is skipped.
                if (ClipboardBridge.Repeat(png)) { Console.WriteLine($"[clipboard] 3분 안에 받은 것과 같다 — 다시 넣지 않는다(image, {length} bytes)"); await RespondAsync(stream, StatusOk); return; }
                ClipboardBridge.WriteImagePng(png);
                Console.WriteLine($"[clipboard] tablet pushed image, {length} bytes");
                await RespondAsync(stream, StatusOk);
            }
            else
            {
                // Unknown op letters get StatusEmpty, and any payload sent with them is left
                // unread.
                await RespondAsync(stream, StatusEmpty);
            }
        }
        }
        catch (Exception e)
        {
            // Short reads from ReadExactlyAsync, image decode failures and HTTP bridge errors all
            // end here. They are logged, and the connection closes with no reply.
            Console.WriteLine("[clipboard] image channel error: " + e.Message);
        }
    }

    static async Task RespondAsync(NetworkStream stream, byte status, byte[]? payload = null)
    {
        var head = new byte[5];
        head[0] = status;
        // The length is 0 when there is no payload.
        BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(1), payload?.Length ?? 0);
        await stream.WriteAsync(head);
        if (payload != null && payload.Length > 0) await stream.WriteAsync(payload);
    }

    /// <summary>
    /// Starts the channel and checks every kind of request against it.
    /// </summary>
    public static async Task SelfTestAsync()
    {
        // The self-test starts the real listener itself and talks to it over loopback.
        Start();

        // The wrong token is exactly 32 characters, so the server reads it in full and reaches the
        // comparison instead of failing on a short read.
        Check((await RoundTripAsync("wrong-token-padded-to-32-chars!!", 'G')).status == StatusDenied, "a bad token must be refused");

        // An image is placed on the clipboard first so the G pull has something to return.
        ClipboardBridge.WriteImagePng(SmallPng());
        var pulled = await RoundTripAsync(Token, 'G');
        // A PNG starts with an 8-byte signature whose first two bytes are 0x89 and 'P'.
        if (pulled.status != StatusOk || pulled.body.Length <= 8 || pulled.body[0] != 0x89 || pulled.body[1] != 0x50)
            throw new Exception("self-test failed: pull must return a PNG");

        var pushed = await RoundTripAsync(Token, 'P', SmallPng());
        if (pushed.status != StatusOk) throw new Exception("self-test failed: push must be accepted");
        if (!ClipboardBridge.HasImage()) throw new Exception("self-test failed: push must land on the clipboard");
        // The header claims 33,554,433 bytes but sends none. A reply comes back only because the
        // server refuses before trying to read them.
        Check((await RoundTripAsync(Token, 'P', null, MaxImage + 1)).status == StatusEmpty, "an oversized image must be refused before it is read");

        // Each '가' is 3 bytes in UTF-8, so this is 1,200 + 400 = 1,600 bytes, well past
        // ClipboardBridge.MaxBytes, which shows whether the text is cut.
        var longText = new string('가', 400) + new string('x', 400);
        if ((await RoundTripAsync(Token, 'T', Encoding.UTF8.GetBytes(longText))).status != StatusOk)
            throw new Exception("self-test failed: long text must be accepted");
        if (ClipboardBridge.ReadTextFull() != longText)
            throw new Exception("self-test failed: long text must arrive whole");

        if ((await RoundTripAsync(Token, 'L', Encoding.UTF8.GetBytes("self-test\ncrash report line"))).status != StatusOk)
            throw new Exception("self-test failed: a diagnostic line must be accepted");

        {
            // A 3024 × 4032 bitmap is sent as JPEG. The P op does not check the format, and
            // WriteImagePng decodes whatever Image.FromStream accepts.
            using var photo = new System.Drawing.Bitmap(3024, 4032);
            using var jpeg = new MemoryStream();
            photo.Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
            var big = jpeg.ToArray();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var photoStatus = (await RoundTripAsync(Token, 'P', big)).status;
            Console.WriteLine($"[clipboard] self-test: {big.Length} byte photo round trip in {clock.ElapsedMilliseconds}ms");
            if (photoStatus != StatusOk)
                throw new Exception("self-test failed: a real-sized photo must be accepted");
        }

        // HttpClient's request starts with "GET " or "POST", so the server's sniffing routes it to
        // the HTTP bridge.
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{ClipboardImageChannel.Port}") };
        // A 32-character path has the right length, so the check expects the comparison to reject
        // it and the 404 branch to answer.
        if ((await http.GetAsync("/copy/" + new string('0', 32))).StatusCode != System.Net.HttpStatusCode.NotFound)
            throw new Exception("self-test failed: a shortcut with the wrong token must be refused");
        ClipboardBridge.WriteText("shortcut round trip");
        // The HTTP routes take ClipboardHttpBridge.Token, which is separate from this channel's
        // per-run Token.
        var copied = await http.GetStringAsync("/copy/" + ClipboardHttpBridge.Token);
        if (copied != "shortcut round trip") throw new Exception("self-test failed: shortcut pull returned '" + copied + "'");
        // StringContent gives the request a Content-Length, which the paste route requires.
        var posted = await http.PostAsync("/paste/" + ClipboardHttpBridge.Token, new StringContent("from the tablet", Encoding.UTF8));
        if (!posted.IsSuccessStatusCode) throw new Exception("self-test failed: shortcut push must be accepted");
        if (ClipboardBridge.ReadTextFull() != "from the tablet")
            throw new Exception("self-test failed: shortcut push must land on the clipboard");

        ClipboardBridge.WriteText(longText);
        // X returns the full text, so all 1,600 bytes must come back, unlike ReadText's 512-byte
        // cut.
        var full = await RoundTripAsync(Token, 'X');
        if (full.status != StatusOk || Encoding.UTF8.GetString(full.body) != longText)
            throw new Exception("self-test failed: long text must come back whole, got " + full.body.Length + " bytes");

        Console.WriteLine("[clipboard] self-test passed");
    }

    /// <summary>
    /// This is the client side of the binary protocol. declaredLength overrides the payload's
    /// length, so a header can claim bytes that are never sent. The token is written as-is, so its
    /// ASCII length must be 32 for the server to reach the comparison.
    /// </summary>
    static async Task<(byte status, byte[] body)> RoundTripAsync(string token, char op, byte[]? payload = null, int? declaredLength = null)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ClipboardImageChannel.Port);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(token));
        var header = new byte[5];
        header[0] = (byte)op;
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), declaredLength ?? payload?.Length ?? 0);
        await stream.WriteAsync(header);
        if (payload != null && payload.Length > 0) await stream.WriteAsync(payload);
        var reply = new byte[5];
        await stream.ReadExactlyAsync(reply);
        // The reply body is sized from the length in the reply header.
        var body = new byte[BinaryPrimitives.ReadInt32BigEndian(reply.AsSpan(1))];
        if (body.Length > 0) await stream.ReadExactlyAsync(body);
        return (reply[0], body);
    }

    static byte[] SmallPng()
    {
        using var bitmap = new System.Drawing.Bitmap(2, 2);
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }

    static void Check(bool ok, string what)
    {
        if (!ok) throw new Exception("self-test failed: " + what);
    }
}
