/*
 * Takes frames that arrive as WinRT Direct3D surfaces and scales and converts them to NV12 with
 * the D3D11 video processor. The constructor unwraps the native device and builds a video
 * processor fixed to one source size and one destination size. It also creates an internal NV12
 * render target with a CPU-readable staging twin. ConvertTo writes straight into a caller's
 * texture and caches one output view per target. Convert writes into the internal texture, then
 * reads it back and packs it into a byte array with no row padding.
 */
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace ZenmebexAgent;

/// <summary>Converts WinRT D3D11 frames to encoder-ready NV12 on the GPU.</summary>
internal sealed class GpuFrameConverter : IDisposable
{
    /// <summary>
    /// Interface IDs passed to GetDxgiInterface to get raw D3D11 pointers out of the WinRT device
    /// and surface wrappers.
    /// </summary>
    private static readonly Guid IID_ID3D11Device = new("db6f6ddb-ac77-4e88-8253-819df9bbf140");
    private static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly ID3D11VideoDevice _videoDevice;
    private readonly ID3D11VideoContext _videoContext;
    private readonly ID3D11VideoProcessorEnumerator _enumerator;
    private readonly ID3D11VideoProcessor _processor;
    private readonly ID3D11Texture2D _nv12Texture;
    private readonly ID3D11Texture2D _staging;
    private readonly ID3D11VideoProcessorOutputView _outputView;
    private readonly int _dstWidth;
    private readonly int _dstHeight;
    /// <summary>
    /// Holds packed NV12: width*height luma bytes plus half that again for interleaved chroma. For
    /// example, 1920x1080 gives 2,073,600 + 1,036,800 = 3,110,400 bytes.
    /// </summary>
    private readonly byte[] _nv12;
    /// <summary>
    /// Output views keyed by the target texture's native pointer, so repeated ConvertTo calls on
    /// the same texture reuse its view; they are released only in Dispose.
    /// </summary>
    private readonly Dictionary<nint, ID3D11VideoProcessorOutputView> _views = new();

    public GpuFrameConverter(IDirect3DDevice graphicsDevice, int srcWidth, int srcHeight, int dstWidth, int dstHeight)
    {
        _dstWidth = dstWidth;
        _dstHeight = dstHeight;
        _nv12 = new byte[dstWidth * dstHeight * 3 / 2];
        _device = new ID3D11Device(GetDxgiInterface(graphicsDevice, IID_ID3D11Device));
        _context = _device.ImmediateContext;
        _videoDevice = _device.QueryInterface<ID3D11VideoDevice>();
        _videoContext = _context.QueryInterface<ID3D11VideoContext>();

        var contentDesc = new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputWidth = (uint)srcWidth,
            InputHeight = (uint)srcHeight,
            OutputWidth = (uint)dstWidth,
            OutputHeight = (uint)dstHeight,
            Usage = VideoUsage.PlaybackNormal
        };
        // Both the enumerator and the processor are tied to the fixed source and destination sizes
        // given here, and the processor uses rate-conversion index 0.
        _enumerator = _videoDevice.CreateVideoProcessorEnumerator(contentDesc);
        _processor = _videoDevice.CreateVideoProcessor(_enumerator, 0);

        var desc = new Texture2DDescription
        {
            Width = (uint)dstWidth,
            Height = (uint)dstHeight,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.NV12,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget
        };
        _nv12Texture = _device.CreateTexture2D(desc);
        // The staging copy matches the size and format but drops all bind flags and allows CPU
        // reads, because a staging texture cannot be bound to the pipeline.
        var stagingDesc = desc;
        stagingDesc.Usage = ResourceUsage.Staging;
        stagingDesc.BindFlags = BindFlags.None;
        stagingDesc.CPUAccessFlags = CpuAccessFlags.Read;
        _staging = _device.CreateTexture2D(stagingDesc);
        _outputView = _videoDevice.CreateVideoProcessorOutputView(_nv12Texture, _enumerator,
            new VideoProcessorOutputViewDescription { ViewDimension = VideoProcessorOutputViewDimension.Texture2D });

        // Turns on multithread protection for the device when the interface is available; the
        // wrapper is released when the constructor ends.
        using var multithread = _device.QueryInterfaceOrNull<ID3D11Multithread>();
        multithread?.SetMultithreadProtected(true);
    }

    public int Nv12Length => _nv12.Length;

    /// <summary>Underlying D3D11 device.</summary>
    public ID3D11Device Device => _device;

    /// <summary>Creates an encoder-compatible NV12 texture that stays on the GPU — converter outputs can
    /// be handed to a GPU encoder directly without any CPU staging. Requests D3D11_BIND_VIDEO_ENCODER (0x00000400).</summary>
    public ID3D11Texture2D CreateEncoderTexture()
    {
        var desc = new Texture2DDescription
        {
            Width = (uint)_dstWidth,
            Height = (uint)_dstHeight,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.NV12,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.VideoEncoder | BindFlags.RenderTarget
        };
        // If the driver rejects the video-encoder bind flag, the catch retries with a plain
        // render-target texture.
        try { return _device.CreateTexture2D(desc); }
        catch
        {
            // Encoder bind flag rejected — try without it.
            desc.BindFlags = BindFlags.RenderTarget;
            return _device.CreateTexture2D(desc);
        }
    }

    /// <summary>Converts into a caller-owned NV12 texture without any CPU readback.</summary>
    public void ConvertTo(IDirect3DSurface surface, ID3D11Texture2D target)
    {
        if (!_views.TryGetValue(target.NativePointer, out var output))
        {
            output = _videoDevice.CreateVideoProcessorOutputView(target, _enumerator,
                new VideoProcessorOutputViewDescription { ViewDimension = VideoProcessorOutputViewDimension.Texture2D });
            _views[target.NativePointer] = output;
        }
        // Input views are built for each call because the source surface differs per frame; both
        // wrappers are disposed after the blit.
        using var source = new ID3D11Texture2D(GetDxgiInterface(surface, IID_ID3D11Texture2D));
        using var input = _videoDevice.CreateVideoProcessorInputView(source, _enumerator,
            new VideoProcessorInputViewDescription { ViewDimension = VideoProcessorInputViewDimension.Texture2D });
        var stream = new VideoProcessorStream { Enable = true, InputSurface = input };
        // Blits one enabled stream into output frame 0; the processor scales from the source size
        // to the destination size.
        _videoContext.VideoProcessorBlt(_processor, output, 0, 1, new[] { stream });
        // Flush submits the queued blit to the GPU without waiting for it to finish.
        _context.Flush();
    }

    public unsafe void Convert(IDirect3DSurface surface, byte[] destination)
    {
        using var source = new ID3D11Texture2D(GetDxgiInterface(surface, IID_ID3D11Texture2D));
        using var input = _videoDevice.CreateVideoProcessorInputView(source, _enumerator,
            new VideoProcessorInputViewDescription { ViewDimension = VideoProcessorInputViewDimension.Texture2D });
        var stream = new VideoProcessorStream { Enable = true, InputSurface = input };
        _videoContext.VideoProcessorBlt(_processor, _outputView, 0, 1, new[] { stream });
        // Map with Read waits until the GPU has finished this copy, so the mapped bytes hold the
        // converted frame.
        _context.CopyResource(_staging, _nv12Texture);
        var mapped = _context.Map(_staging, 0, MapMode.Read);
        try
        {
            byte* src = (byte*)mapped.DataPointer;
            // RowPitch can be wider than the image width, so rows are copied one at a time to drop
            // the padding.
            int pitch = (int)mapped.RowPitch;
            for (int y = 0; y < _dstHeight; y++)
                System.Runtime.InteropServices.Marshal.Copy((nint)(src + (y * pitch)), destination, y * _dstWidth, _dstWidth);
            // In the mapped texture the chroma plane begins at row _dstHeight. Each of its
            // _dstHeight/2 rows holds _dstWidth bytes of interleaved chroma. For 1920x1080 that is
            // 540 rows packed from destination offset 2,073,600.
            int uv = _dstWidth * _dstHeight;
            for (int y = 0; y < _dstHeight / 2; y++)
                System.Runtime.InteropServices.Marshal.Copy((nint)(src + ((_dstHeight + y) * pitch)), destination,
                    uv + y * _dstWidth, _dstWidth);
        }
        finally { _context.Unmap(_staging, 0); }
    }

    private static nint GetDxgiInterface(object winrtObject, Guid iid) =>
        winrtObject.As<IDirect3DDxgiInterfaceAccess>().GetInterface(ref iid);

    /// <summary>
    /// Releases the cached views and textures before the processor, enumerator and contexts, and
    /// the device last.
    /// </summary>
    public void Dispose()
    {
        foreach (var view in _views.Values) view.Dispose();
        _outputView.Dispose();
        _staging.Dispose();
        _nv12Texture.Dispose();
        _processor.Dispose();
        _enumerator.Dispose();
        _videoContext.Dispose();
        _videoDevice.Dispose();
        _context.Dispose();
        _device.Dispose();
    }

    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        /// <summary>
        /// Returns the native interface matching iid from the WinRT object it is called on.
        /// </summary>
        nint GetInterface([System.Runtime.InteropServices.In] ref Guid iid);
    }
}
