// Windows.Graphics.Capture 자리에 선다: 모니터의 GraphicsCaptureItem(IGraphicsCaptureItemInterop.CreateForMonitor),
// Direct3D11CaptureFramePool.CreateFreeThreaded, GraphicsCaptureSession, 화면(Surface)과 FrameArrived.
// 세션이 도는 동안 일꾼 스레드가 그 모니터 자리의 X 화면을 XGetImage 로 떠서(Graphics.CopyFromScreen 은 Mono 에서
// 점 하나씩 옮겨 한 장에 100ms 가까이 걸린다) 풀의 빈 BGRA 텍스처에 담고 FrameArrived 를 올린다.
// 빈 버퍼가 없으면 그 화면은 버린다(Windows 처럼). 빠르기는 초당 60 장까지.
using System.Diagnostics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace Windows.Graphics.Capture
{
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    public interface IGraphicsCaptureItemInterop
    {
        nint CreateForMonitor(nint monitor, ref Guid iid);
    }

    public sealed class GraphicsCaptureItem
    {
        internal readonly Rectangle Area;

        GraphicsCaptureItem(Rectangle area, string name) { Area = area; DisplayName = name; }

        public string DisplayName { get; }
        public SizeInt32 Size => new() { Width = Area.Width, Height = Area.Height };

        /// <summary>활성화 팩터리의 인터페이스(IGraphicsCaptureItemInterop).</summary>
        public static I As<I>() => WinRT.CastExtensions.As<I>(Factory.Instance);

        public static GraphicsCaptureItem FromAbi(nint pointer) => ((Factory.Box)Unknown.At(pointer)).Item;

        sealed class Factory : IGraphicsCaptureItemInterop
        {
            public static readonly Factory Instance = new();
            static readonly Guid ItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            struct MonitorInfo
            {
                public int Size, Left, Top, Right, Bottom, WorkLeft, WorkTop, WorkRight, WorkBottom, Flags;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
            }

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);

            public nint CreateForMonitor(nint monitor, ref Guid iid)
            {
                if (iid != ItemIid) throw new InvalidCastException("E_NOINTERFACE " + iid);
                var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                if (!GetMonitorInfoW(monitor, ref info)) throw new ArgumentException("E_INVALIDARG: 없는 모니터 " + monitor);
                return new Box(new GraphicsCaptureItem(Rectangle.FromLTRB(info.Left, info.Top, info.Right, info.Bottom), info.Device)).Pointer;
            }

            internal sealed class Box(GraphicsCaptureItem item) : Unknown
            {
                public readonly GraphicsCaptureItem Item = item;
                public override bool Answers(Type face) => false;
            }
        }
    }

    public sealed class Direct3D11CaptureFrame : IDisposable
    {
        readonly Action _back;
        internal Direct3D11CaptureFrame(IDirect3DSurface surface, TimeSpan time, Action back) { Surface = surface; SystemRelativeTime = time; _back = back; }

        public IDirect3DSurface Surface { get; }
        public TimeSpan SystemRelativeTime { get; }

        /// <summary>버퍼를 풀에 돌려준다.</summary>
        public void Dispose() => _back();
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable
    {
        readonly Direct3D11Surface[] _surfaces;
        readonly Queue<int> _free = new();
        readonly Queue<(int Index, TimeSpan Time)> _ready = new();

        Direct3D11CaptureFramePool(IDirect3DDevice device, DirectXPixelFormat format, int buffers, SizeInt32 size)
        {
            if (format != DirectXPixelFormat.B8G8R8A8UIntNormalized) throw new ArgumentException("E_INVALIDARG: " + format);
            Size = size;
            var iid = new Guid("db6f6ddb-ac77-4e88-8253-819df9bbf140"); // ID3D11Device
            using var d3d = new ID3D11Device(((Direct3D11Device)device).GetInterface(ref iid));
            _surfaces = Enumerable.Range(0, buffers).Select(_ => new Direct3D11Surface(d3d.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)size.Width, Height = (uint)size.Height, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget,
            }))).ToArray();
            for (int i = 0; i < buffers; i++) _free.Enqueue(i);
        }

        internal readonly SizeInt32 Size;

        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat pixelFormat, int numberOfBuffers, SizeInt32 size)
            => new(device, pixelFormat, numberOfBuffers, size);

        public event TypedEventHandler<Direct3D11CaptureFramePool, object?>? FrameArrived;

        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) => new(this, item);

        public Direct3D11CaptureFrame? TryGetNextFrame()
        {
            lock (_free)
            {
                if (_ready.Count == 0) return null;
                var (index, time) = _ready.Dequeue();
                return new Direct3D11CaptureFrame(_surfaces[index], time, () => { lock (_free) _free.Enqueue(index); });
            }
        }

        /// <summary>빈 버퍼를 하나 빌린다. 없으면 -1.</summary>
        internal int Borrow() { lock (_free) return _free.Count > 0 ? _free.Dequeue() : -1; }

        /// <summary>32 비트 BGRX 화면을 버퍼에 담는다(알파는 불투명으로).</summary>
        internal unsafe void Fill(int index, nint pixels, int stride, Size size)
        {
            var texture = (TextureNative)Unknown.At(_surfaces[index].Texture.NativePointer);
            for (int y = 0; y < size.Height; y++)
            {
                var row = (uint*)((byte*)texture.Memory + y * texture.Pitch);
                Buffer.MemoryCopy((byte*)pixels + y * stride, row, texture.Pitch, size.Width * 4);
                for (int x = 0; x < size.Width; x++) row[x] |= 0xFF000000;
            }
            lock (_free) _ready.Enqueue((index, TimeSpan.FromTicks(Stopwatch.GetTimestamp() * TimeSpan.TicksPerSecond / Stopwatch.Frequency)));
            FrameArrived?.Invoke(this, null);
        }

        public void Dispose()
        {
            foreach (var s in _surfaces) s.Dispose();
        }
    }

    public sealed class GraphicsCaptureSession : IDisposable
    {
        readonly Direct3D11CaptureFramePool _pool;
        readonly GraphicsCaptureItem _item;
        Thread? _worker;
        volatile bool _stop;

        internal GraphicsCaptureSession(Direct3D11CaptureFramePool pool, GraphicsCaptureItem item) { _pool = pool; _item = item; }

        public void StartCapture()
        {
            _worker = new Thread(Capture) { IsBackground = true, Name = "capture" };
            _worker.Start();
        }

        [DllImport("libX11")] static extern nint XOpenDisplay(nint name);
        [DllImport("libX11")] static extern nint XDefaultRootWindow(nint display);
        [DllImport("libX11")] static extern nint XGetImage(nint display, nint drawable, int x, int y, uint width, uint height, ulong planes, int format);
        [DllImport("libX11")] static extern int XDestroyImage(nint image);
        [DllImport("libX11")] static extern int XCloseDisplay(nint display);
        const int ZPixmap = 2;

        void Capture()
        {
            var size = new Size(Math.Min(_pool.Size.Width, _item.Area.Width), Math.Min(_pool.Size.Height, _item.Area.Height));
            var display = XOpenDisplay(0);
            if (display == 0) throw new InvalidOperationException("X 화면에 붙지 못했다");
            var root = XDefaultRootWindow(display);
            var interval = Stopwatch.Frequency / 60;
            while (!_stop)
            {
                var start = Stopwatch.GetTimestamp();
                var index = _pool.Borrow();
                if (index >= 0)
                {
                    var image = XGetImage(display, root, _item.Area.X, _item.Area.Y, (uint)size.Width, (uint)size.Height, ulong.MaxValue, ZPixmap);
                    try
                    {
                        // XImage: data 는 16, bytes_per_line 은 44, bits_per_pixel 은 48 바이트째(64 비트)
                        if (Marshal.ReadInt32(image, 48) != 32) throw new NotSupportedException("32 비트 화면만 뜬다");
                        _pool.Fill(index, Marshal.ReadIntPtr(image, 16), Marshal.ReadInt32(image, 44), size);
                    }
                    finally { XDestroyImage(image); }
                }
                var left = interval - (Stopwatch.GetTimestamp() - start);
                if (left > 0) Thread.Sleep((int)(left * 1000 / Stopwatch.Frequency));
            }
            XCloseDisplay(display);
        }

        public void Dispose()
        {
            _stop = true;
            if (_worker != null && _worker != Thread.CurrentThread) _worker.Join();
        }
    }
}
