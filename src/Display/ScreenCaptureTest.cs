using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

/// <summary>
/// 두 번째(주가 아닌) 모니터를 찾아 Windows.Graphics.Capture 로 잡는다. CaptureAndEncode 가 쓰고,
/// --capture-test 는 한 장을 PNG 로 남긴다.
/// </summary>
static class ScreenCaptureTest
{
    static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    static readonly Guid IID_ID3D11Device = new("db6f6ddb-ac77-4e88-8253-819df9bbf140");
    static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
    const int MONITORINFOF_PRIMARY = 1;

    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IGraphicsCaptureItemInterop
    {
        IntPtr CreateForWindow([In] IntPtr window, [In] ref Guid iid);
        IntPtr CreateForMonitor([In] IntPtr monitor, [In] ref Guid iid);
    }

    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDirect3DDxgiInterfaceAccess
    {
        IntPtr GetInterface([In] ref Guid iid);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MONITORINFOEX
    {
        public int cbSize, Left, Top, Right, Bottom, WorkLeft, WorkTop, WorkRight, WorkBottom, dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, IntPtr rect, IntPtr data);

    [DllImport("user32.dll")]
    static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc, IntPtr data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMonitorInfoW")]
    static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFOEX info);

    /// <summary>데스크톱의 모니터들.</summary>
    internal static List<(IntPtr Handle, Rectangle Area, bool Primary, string Device)> Monitors()
    {
        var found = new List<(IntPtr, Rectangle, bool, string)>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, _, _, _) =>
        {
            var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            if (GetMonitorInfo(monitor, ref info))
                found.Add((monitor, Rectangle.FromLTRB(info.Left, info.Top, info.Right, info.Bottom), (info.dwFlags & MONITORINFOF_PRIMARY) != 0, info.szDevice));
            return true;
        }, IntPtr.Zero);
        return found;
    }

    public static IntPtr FindNonPrimaryMonitor() => Monitors().FirstOrDefault(m => !m.Primary).Handle;

    public static string? FindNonPrimaryMonitorDeviceName() => Monitors().FirstOrDefault(m => !m.Primary).Device;

    public static GraphicsCaptureItem CreateItemForMonitor(IntPtr monitor)
    {
        var interop = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
        var iid = GraphicsCaptureItemIid;
        return GraphicsCaptureItem.FromAbi(interop.CreateForMonitor(monitor, ref iid));
    }

    /// <summary>캡처와 변환이 같이 쓰는 D3D11 장치를 WinRT 의 IDirect3DDevice 로 준다.</summary>
    public static IDirect3DDevice CreateDirect3DDevice()
    {
        D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Hardware, DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            null, out var device).CheckError();
        using (device)
        using (var dxgi = device.QueryInterface<IDXGIDevice>())
        using (var inspectable = D3D11.CreateDirect3D11DeviceFromDXGIDevice(dxgi))
            return MarshalInterface<IDirect3DDevice>.FromAbi(inspectable.NativePointer);
    }

    static IntPtr Dxgi(object winrtObject, Guid iid) => winrtObject.As<IDirect3DDxgiInterfaceAccess>().GetInterface(ref iid);

    /// <summary>두 번째 모니터에서 한 화면을 잡아 PNG 로 쓴다.</summary>
    public static async Task RunAsync(string png)
    {
        var monitor = FindNonPrimaryMonitor();
        if (monitor == IntPtr.Zero)
        {
            Console.WriteLine("[capture test] 두 번째 모니터가 없다");
            Environment.ExitCode = 1;
            return;
        }
        var item = CreateItemForMonitor(monitor);
        var graphicsDevice = CreateDirect3DDevice();
        using var device = new ID3D11Device(Dxgi(graphicsDevice, IID_ID3D11Device));
        using var context = device.ImmediateContext;
        using var staging = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)item.Size.Width, Height = (uint)item.Size.Height, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read,
        });
        using var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(graphicsDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 1, item.Size);
        using var session = pool.CreateCaptureSession(item);
        var shot = new TaskCompletionSource<Bitmap>(TaskCreationOptions.RunContinuationsAsynchronously);
        pool.FrameArrived += (sender, _) =>
        {
            using var frame = sender.TryGetNextFrame();
            if (frame == null || shot.Task.IsCompleted) return;
            using (var texture = new ID3D11Texture2D(Dxgi(frame.Surface, IID_ID3D11Texture2D)))
                context.CopyResource(staging, texture);
            var mapped = context.Map(staging, 0, MapMode.Read);
            try
            {
                var bitmap = new Bitmap(item.Size.Width, item.Size.Height, PixelFormat.Format32bppArgb);
                var bits = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                var row = new byte[bitmap.Width * 4];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(mapped.DataPointer + y * (int)mapped.RowPitch, row, 0, row.Length);
                    Marshal.Copy(row, 0, bits.Scan0 + y * bits.Stride, row.Length);
                }
                bitmap.UnlockBits(bits);
                shot.TrySetResult(bitmap);
            }
            finally { context.Unmap(staging, 0); }
        };
        session.StartCapture();
        if (await Task.WhenAny(shot.Task, Task.Delay(5000)) != shot.Task)
        {
            Console.WriteLine("[capture test] 5초 안에 화면이 오지 않았다");
            Environment.ExitCode = 1;
            return;
        }
        using var picture = await shot.Task;
        picture.Save(png, ImageFormat.Png);
        Console.WriteLine($"[capture test] '{item.DisplayName}' {picture.Width}x{picture.Height} → {png}");
    }
}
