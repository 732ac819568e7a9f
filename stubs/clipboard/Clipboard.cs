// Windows 의 클립보드 자리에 선다(System.Windows.Forms.Clipboard, 부르는 멤버만). Mono 의 X11 Clipboard 는 제가 넣은
// 그림을 다시 꺼내지 못하고, 쓰기를 X 에 늦게(때로는 아예) 보내고, 모든 형식에 답하는 앱(xclip)의 그림에서 죽는다.
// 그래서 여기서는 X 의 CLIPBOARD 를 user32 자리(stubs/user32/clipboard.c)가 직접 잡고 읽는다: 글은 UTF-8, 그림은 PNG.
// Windows 처럼 Set 이 돌아올 때 이미 클립보드에 있고(GetClipboardSequenceNumber 가 센다), 안 되면 ExternalException.
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

static class Clipboard
{
    const int Text = 0, Picture = 1;

    [DllImport("user32.dll")] static extern int ClipboardPut(int kind, byte[] data, int length);
    [DllImport("user32.dll")] static extern int ClipboardHas(int kind);
    [DllImport("user32.dll")] static extern IntPtr ClipboardTake(int kind, out int length);
    [DllImport("user32.dll")] static extern void ClipboardFree(IntPtr data);

    public static bool ContainsText() => ClipboardHas(Text) != 0;

    public static string GetText() => Encoding.UTF8.GetString(Take(Text) ?? []);

    public static void SetText(string text) => Put(Text, Encoding.UTF8.GetBytes(text));

    public static bool ContainsImage() => ClipboardHas(Picture) != 0;

    public static Image? GetImage()
    {
        var png = Take(Picture);
        return png == null ? null : new Bitmap(new MemoryStream(png));
    }

    public static void SetImage(Image image)
    {
        using var png = new MemoryStream();
        image.Save(png, ImageFormat.Png);
        Put(Picture, png.ToArray());
    }

    static void Put(int kind, byte[] data)
    {
        if (ClipboardPut(kind, data, data.Length) == 0)
            throw new ExternalException("Requested Clipboard operation did not succeed.");
    }

    static byte[]? Take(int kind)
    {
        var data = ClipboardTake(kind, out var length);
        if (data == IntPtr.Zero) return null;
        var bytes = new byte[length];
        Marshal.Copy(data, bytes, 0, length);
        ClipboardFree(data);
        return bytes;
    }
}
