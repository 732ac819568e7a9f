/*
 * Answers plain HTTP requests that reach the image channel's port after that channel has already
 * read their first four bytes. ServeAsync rebuilds the request head from those bytes and the rest
 * of the stream, then splits out the method and path. A path is accepted only when it ends in the
 * exact persisted token. GET /copy/<token> returns the whole clipboard text, POST /paste/<token>
 * writes a body of up to 64 KiB to it, other GETs go to LiveUi, and anything else gets 404. Every
 * response it sends carries Connection: close.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The picture channel's other door. Copy and paste from the Shortcuts app on the tablet are
/// text, not a picture, so they reach the agent as GET /copy/&lt;token&gt; and POST /paste/&lt;token&gt;.
///
/// The token is kept in a file, so it stays the same across restarts of the agent.
/// </summary>
internal static class ClipboardHttpBridge
{
    /// <summary>
    /// 64 * 1024 = 65,536 bytes, the largest Content-Length a paste may declare.
    /// </summary>
    const int MaxBody = 64 * 1024;
    static readonly string TokenPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Zenmebex", "shortcut-token.txt");

    /// <summary>저장된 토큰을 한 번만 읽는다. 없으면 새로 만들어 저장한다.</summary>
    static readonly Lazy<string> PersistentToken = new(() =>
    {
        // If reading or writing raises IOException, a fresh token is used for this run only and is
        // not saved, so it won't match after the next restart.
        try
        {
            if (File.Exists(TokenPath))
            {
                var read = File.ReadAllText(TokenPath).Trim();
                // A stored token is reused only when it is exactly 32 characters after trimming.
                // Anything else is replaced by a fresh token written over the file.
                if (read.Length == 32) return read;
            }
            var fresh = RandomNumberGenerator.GetHexString(32, lowercase: true);
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
            File.WriteAllText(TokenPath, fresh);
            return fresh;
        }
        catch (IOException) { return RandomNumberGenerator.GetHexString(32, lowercase: true); }
    });

    /// <summary>
    /// The Lazy makes the file be read at most once per process, so every caller sees the same
    /// value.
    /// </summary>
    public static string Token => PersistentToken.Value;

    static bool Proves(string path, string prefix)
    {
        // With prefix /copy/, the path must be 6 + 32 = 38 characters and start with the prefix.
        // Its last 32 characters must also equal the token byte for byte. The length test runs
        // first, so the fixed-time comparison always gets spans of equal length.
        return path.Length == prefix.Length + Token.Length
            && path.StartsWith(prefix, StringComparison.Ordinal)
            && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(path[prefix.Length..]), Encoding.ASCII.GetBytes(Token));
    }

    public static bool LooksLikeHttp(ReadOnlySpan<byte> start)
    {
        var word = Encoding.ASCII.GetString(start);
        // Matches the four bytes exactly, and "GET " includes its space. HEAD passes here, but
        // ServeAsync has no HEAD branch, so it ends in the 404 branch.
        return word == "POST" || word == "GET " || word == "HEAD";
    }

    /// <summary>
    /// 이미 읽은 앞부분에 이어 HTTP 요청 머리를 읽고 /copy, /paste, 그리고 LiveUi 경로에 답한다.
    /// </summary>
    public static async Task ServeAsync(NetworkStream stream, string alreadyRead)
    {
        var head = await ReadHeadAsync(stream, alreadyRead);
        // A null head means the connection dropped or the head passed 8192 bytes; the connection
        // ends with no reply.
        if (head == null) return;
        var lines = head.Split("\r\n");
        var requestLine = lines[0].Split(' ');
        var method = requestLine[0];
        var path = requestLine.Length > 1 ? requestLine[1] : "/";

        if (Proves(path, "/copy/") && method == "GET")
        {
            var text = ClipboardBridge.ReadTextFull();
            Console.WriteLine($"[clipboard] shortcut pulled {Encoding.UTF8.GetByteCount(text)} bytes");
            await RespondAsync(stream, "200 OK", Encoding.UTF8.GetBytes(text), "text/plain; charset=utf-8");
        }
        else if (Proves(path, "/paste/") && method == "POST")
        {
            // A missing, unparsable, zero, negative or over-65,536 Content-Length all get 413.
            if (!int.TryParse(Header(lines, "content-length"), out var length) || length <= 0 || length > MaxBody)
            {
                await RespondAsync(stream, "413 Payload Too Large");
                return;
            }
            var body = new byte[length];
            // The body read is bounded to 10 seconds. On timeout the cancellation exception
            // propagates to the caller.
            using var giveUp = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await stream.ReadExactlyAsync(body, giveUp.Token);
            ClipboardBridge.WriteText(Encoding.UTF8.GetString(body));
            Console.WriteLine($"[clipboard] shortcut pushed {length} bytes");
            await RespondAsync(stream, "200 OK", Encoding.UTF8.GetBytes("ok"), "text/plain; charset=utf-8");
        }
        else if (method == "GET" && LiveUi.TryRead(path, Token, out var uiBytes, out var uiType))
        {
            await RespondAsync(stream, "200 OK", uiBytes, uiType);
        }
        else
        {
            // Only the first 12 characters are logged. For /copy/<token> that is /copy/ plus six
            // token characters, so the whole token never reaches the log.
            Console.WriteLine($"[clipboard] shortcut: refused {method} {(path.Length > 12 ? path[..12] + "…" : path)}");
            await RespondAsync(stream, "404 Not Found", contentType: "text/plain");
        }
    }

    /// <summary>빈 줄로 끝나는 요청 머리를 한 바이트씩 읽는다. 8192바이트를 넘거나 연결이 끊기면 null.</summary>
    static async Task<string?> ReadHeadAsync(NetworkStream stream, string alreadyRead)
    {
        // Reading one byte at a time stops right after the blank line. This leaves any POST body
        // unread in the stream for ReadExactlyAsync. The 8192 limit also counts the bytes in
        // alreadyRead.
        var head = new List<byte>(Encoding.ASCII.GetBytes(alreadyRead));
        var one = new byte[1];
        while (head.Count < 8192)
        {
            if (await stream.ReadAsync(one) == 0) return null;
            head.Add(one[0]);
            if (head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n')
                return Encoding.ASCII.GetString(head.ToArray());
        }
        return null;
    }

    /// <summary>
    /// Returns the trimmed value of the first line whose name before the colon matches
    /// case-insensitively, or null if no line matches.
    /// </summary>
    static string? Header(string[] lines, string name)
    {
        foreach (var line in lines)
        {
            var colon = line.IndexOf(':');
            if (colon > 0 && line[..colon].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return line[(colon + 1)..].Trim();
        }
        return null;
    }

    static async Task RespondAsync(NetworkStream stream, string status, byte[]? body = null, string contentType = "text/plain")
    {
        // Content-Length is 0 when there is no body.
        var head = $"HTTP/1.1 {status}\r\nContent-Length: {body?.Length ?? 0}\r\nContent-Type: {contentType}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        if (body != null && body.Length > 0) await stream.WriteAsync(body);
    }
}
