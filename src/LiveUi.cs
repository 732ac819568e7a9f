/*
 * 에이전트가 화면을 직접 내보낸다.
 *
 * 맡은 주소 안에서만(/ui/<토큰>/), 폴더 밖으로 나가지 않게.
 * 토큰이 들어맞지 않으면 아무것도 내보내지 않는다 — 묻지 않음.
 */
using System.IO;

static class LiveUi
{
    // 배포본에는 저장소가 없으니 꺼진다 — 늘 null.
    public static string? Root => null;

    /// <summary>
    /// Unknown extensions go out as octet-stream, not as text.
    /// </summary>
    static string TypeOf(string extension) => extension.ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".png" => "image/png",
        ".jpeg" or ".jpg" => "image/jpeg",
        ".svg" => "image/svg+xml",
        ".woff2" => "font/woff2",
        _ => "application/octet-stream",
    };

    // 맡은 주소면 내보낸다. 아니면 false — 관리 페이지나 404로 넘어간다.
    public static bool TryRead(string path, string token, out byte[] body, out string type)
    {
        body = Array.Empty<byte>();
        type = "text/plain; charset=utf-8";
        string prefix = "/ui/" + token + "/";
        if (Root == null || !path.StartsWith(prefix, StringComparison.Ordinal))
            return false;

        // Drop the query before unescaping, so an encoded "%3F" stays part of the file name.
        // Unescaping before the folder check means "..%2F" is caught there too.
        string rest = Uri.UnescapeDataString(path[prefix.Length..].Split('?')[0]);
        if (rest.Length == 0)
            rest = "index.html";
        // A rooted rest such as "/etc/passwd" makes Combine ignore Root. The check below rejects
        // it.
        string file = Path.GetFullPath(Path.Combine(Root, rest));
        // The trailing separator keeps a sibling folder whose name starts with Root's name from
        // passing the prefix check.
        string inside = Path.GetFullPath(Root) + Path.DirectorySeparatorChar;
        if (!file.StartsWith(inside, StringComparison.OrdinalIgnoreCase))
            return false;          // 폴더 밖
        if (!File.Exists(file))
            return false;

        body = File.ReadAllBytes(file);
        type = TypeOf(Path.GetExtension(file));
        return true;
    }

    // 자기 시험.
    public static void SelfTest()
    {
        if (Root == null)
        {
            Console.WriteLine("live ui: 저장소가 옆에 없다 — 꺼짐 (배포본에서는 정상)");
            return;
        }

        // 맞는 토큰으로 화면을 읽는다.
        if (!TryRead("/ui/tok/index.html", "tok", out var body, out var type))
            throw new Exception("index.html 을 못 읽는다");
        if (body.Length == 0)
            throw new Exception("빈 파일을 내보낸다");
        if (!type.StartsWith("text/html"))
            throw new Exception($"index.html 이 {type} 로 나간다");

        // 틀린 토큰 — 아무것도 내보내지 않는다.
        if (TryRead("/ui/wrong/index.html", "tok", out _, out _))
            throw new Exception("토큰이 틀렸는데 내보낸다");

        // 폴더 밖 — 아무것도 내보내지 않는다.
        foreach (string bad in new[] { "../../PROJECT.md", "..%2F..%2FPROJECT.md", "/etc/passwd" })
            if (TryRead("/ui/tok/" + bad, "tok", out _, out _))
                throw new Exception($"폴더 밖을 내보낸다: {bad}");

        Console.WriteLine($"live ui: ok, {Root}");
    }
}
