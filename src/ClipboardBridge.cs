using System.Text;

/// <summary>
/// The Windows side of the tablet's clipboard.
/// </summary>
internal static class ClipboardBridge
{
    public const int MaxBytes = 512;

    /// <summary>
    /// 3분 동안 여기를 지나간 내용의 SHA-256.
    /// </summary>
    static readonly Dictionary<string, long> Recent = [];
    static readonly object Gate = new();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern uint GetClipboardSequenceNumber();

    /// <summary>
    /// 클립보드 텍스트를 UTF-8 바이트로. 최대 512바이트로 자른다.
    /// </summary>
    public static byte[] ReadText()
    {
        var text = OnStaThread(() => Clipboard.ContainsText() ? Clipboard.GetText() : "");
        return Truncate(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// 클립보드 텍스트를 자르지 않고 통째로 돌려준다. 텍스트가 없으면 빈 문자열.
    /// </summary>
    public static string ReadTextFull()
    {
        return OnStaThread(() => Clipboard.ContainsText() ? Clipboard.GetText() : "");
    }

    public static void WriteText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        lock (Gate)
        {
            OnStaThread<object?>(() => { Clipboard.SetText(text); return null; });
            LastWriteSequence = Sequence();
        }
    }

    /// <summary>
    /// 같은 내용이 3분 안에 이미 지나갔으면 true. 아니면 기록하고 false.
    /// </summary>
    public static bool Repeat(byte[] content)
    {
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content));
        var now = Environment.TickCount64;
        lock (Recent)
        {
            foreach (var stale in Recent.Where(r => now - r.Value > 180_000).Select(r => r.Key).ToList())
                Recent.Remove(stale);
            if (Recent.ContainsKey(key)) return true;
            Recent[key] = now;
            return false;
        }
    }

    /// <summary>클립보드 텍스트가 512바이트를 넘는지 검사한다.</summary>
    public static bool TextExceedsAttribute()
    {
        return Encoding.UTF8.GetByteCount(ReadTextFull()) > MaxBytes;
    }

    public static bool HasImage()
    {
        return OnStaThread(() => Clipboard.ContainsImage());
    }

    /// <summary>클립보드의 이미지를 PNG 바이트로. 이미지가 아니면 null.</summary>
    public static byte[]? ReadImagePng()
    {
        return OnStaThread(() =>
        {
            if (!Clipboard.ContainsImage()) return (byte[]?)null;
            using var image = Clipboard.GetImage();
            if (image == null) return (byte[]?)null;
            using var stream = new MemoryStream();
            image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return stream.ToArray();
        });
    }

    public static void WriteImagePng(byte[] png)
    {
        lock (Gate)
        {
            OnStaThread<object?>(() =>
            {
                using var input = new MemoryStream(png);
                using var image = System.Drawing.Image.FromStream(input);
                using var bitmap = new System.Drawing.Bitmap(image);
                Clipboard.SetImage(bitmap);
                return null;
            });
            LastWriteSequence = Sequence();
        }
    }

    /// <summary>
    /// 시퀸스와 그것이 우리가 마지막으로 쓴 시퀸스인지를 한 번에 묶어 읽는다.
    /// </summary>
    public static (uint sequence, bool ownWrite) Look()
    {
        lock (Gate)
        {
            var sequence = Sequence();
            return (sequence, sequence == LastWriteSequence);
        }
    }

    /// <summary>
    /// 클립보드가 바뀌었는지 가볍게 알려준다 (GetClipboardSequenceNumber).
    /// 내용을 열지 않으니 다른 앱을 건드리지 않는다.
    /// </summary>
    public static uint Sequence()
    {
        return GetClipboardSequenceNumber();
    }

    /// <summary>우리가 쓴 직후의 시퀸스.</summary>
    public static uint LastWriteSequence { get; private set; }

    /// <summary>유효한 UTF-8 경계에서 512바이트 이하로 잘라 돌려준다.</summary>
    static byte[] Truncate(byte[] utf8)
    {
        if (utf8.Length <= MaxBytes) return utf8;
        int cut = MaxBytes;
        // 연속 바이트(10xxxxxx)를 건너뛰어 글자 시작에서 끊는다
        while (cut > 0 && (utf8[cut] & 0b1100_0000) == 0b1000_0000) cut--;
        return utf8[..cut];
    }

    /// <summary>
    /// 임시 STA 스레드에서 실행하고 끝날 때까지 기다린다. Clipboard는 STA 스레드에서만 쓸 수 있다.
    /// </summary>
    static T OnStaThread<T>(Func<T> work)
    {
        lock (Gate)
        {
        T result = default!;
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try { result = work(); }
            catch (Exception e) { failure = e; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure != null) throw failure;
        return result;
        }
    }
}
