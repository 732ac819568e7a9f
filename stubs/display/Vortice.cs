// SharpGen.Runtime, Vortice.Direct3D11, Vortice.DXGI, Vortice.Direct3D 자리에 선다(Direct3D 11 과 그 GPU).
// Vortice 는 .NET 8 이상만 있고 d3d11.dll(GPU)이 있어야 돈다. 여기서는 장치가 텍스처를 메모리에 둔다:
// "네이티브 포인터"는 메모리 안 객체를 가리키는 GCHandle 이고, 참조를 세어 0 이 되면 놓는다(COM 처럼).
// 비디오 프로세서는 BGRA 를 NV12(BT.601, 제한 범위)로 진짜 바꾸고 크기도 맞춘다. Map 은 텍스처의 메모리를 준다.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace SharpGen.Runtime
{
    public readonly struct Result(int code)
    {
        public int Code => code;
        public bool Failure => code < 0;
        public void CheckError() { if (Failure) throw new SharpGenException(this); }
    }

    public sealed class SharpGenException(Result result) : Exception($"HRESULT 0x{result.Code:X8}")
    {
        public Result ResultCode => result;
    }

    /// <summary>메모리 안의 "네이티브" 객체. 포인터는 GCHandle, 참조가 0 이 되면 놓인다.</summary>
    internal abstract class Unknown
    {
        int _refs = 1;
        readonly GCHandle _handle;
        public readonly nint Pointer;

        protected Unknown() { _handle = GCHandle.Alloc(this); Pointer = GCHandle.ToIntPtr(_handle); }

        public static Unknown At(nint pointer) => (Unknown)GCHandle.FromIntPtr(pointer).Target!;

        /// <summary>QueryInterface: 이 객체가 그 인터페이스로 답하나.</summary>
        public abstract bool Answers(Type face);

        public nint AddRef() { Interlocked.Increment(ref _refs); return Pointer; }

        public void Release()
        {
            if (Interlocked.Decrement(ref _refs) != 0) return;
            Free();
            _handle.Free();
        }

        protected virtual void Free() { }
    }

    /// <summary>COM 포인터 하나를 쥔 것. 만들 때 참조 하나를 넘겨받고 Dispose 에서 놓는다.</summary>
    public class ComObject(nint nativePointer) : IDisposable
    {
        public nint NativePointer { get; private set; } = nativePointer;

        internal T Native<T>() where T : Unknown => (T)Unknown.At(NativePointer);

        public T QueryInterface<T>() where T : ComObject
            => QueryInterfaceOrNull<T>() ?? throw new SharpGenException(new Result(unchecked((int)0x80004002))); // E_NOINTERFACE

        public T? QueryInterfaceOrNull<T>() where T : ComObject
        {
            var native = Unknown.At(NativePointer);
            return native.Answers(typeof(T)) ? (T)Activator.CreateInstance(typeof(T), native.AddRef())! : null;
        }

        public void Dispose()
        {
            if (NativePointer == 0) return;
            Unknown.At(NativePointer).Release();
            NativePointer = 0;
        }
    }
}

namespace SharpGen.Runtime.Win32
{
    public class IInspectable(nint nativePointer) : ComObject(nativePointer);
}

namespace Vortice.Direct3D
{
    public enum DriverType { Unknown, Hardware, Reference, Null, Software, Warp }
    public enum FeatureLevel { Level_11_0 = 0xb000, Level_11_1 = 0xb100 }
}

namespace Vortice.DXGI
{
    public enum Format { Unknown = 0, B8G8R8A8_UNorm = 87, NV12 = 103 }

    public struct SampleDescription(uint count, uint quality)
    {
        public uint Count = count;
        public uint Quality = quality;
    }

    public class IDXGIDevice(nint nativePointer) : ComObject(nativePointer);
}

namespace Vortice.Direct3D11
{
    [Flags] public enum DeviceCreationFlags : uint { None = 0, BgraSupport = 0x20, VideoSupport = 0x800 }
    [Flags] public enum BindFlags : uint { None = 0, RenderTarget = 0x20, VideoEncoder = 0x400 }
    [Flags] public enum CpuAccessFlags : uint { None = 0, Write = 0x10000, Read = 0x20000 }
    public enum ResourceUsage { Default, Immutable, Dynamic, Staging }
    public enum MapMode { Read = 1, Write, ReadWrite, WriteDiscard, WriteNoOverwrite }
    public enum VideoFrameFormat { Progressive }
    public enum VideoUsage { PlaybackNormal, OptimalSpeed, OptimalQuality }
    public enum VideoProcessorInputViewDimension { Unknown, Texture2D }
    public enum VideoProcessorOutputViewDimension { Unknown, Texture2D, Texture2DArray }

    public struct Texture2DDescription
    {
        public uint Width, Height, MipLevels, ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CPUAccessFlags;
    }

    public struct MappedSubresource
    {
        public nint DataPointer;
        public uint RowPitch, DepthPitch;
    }

    public struct VideoProcessorContentDescription
    {
        public VideoFrameFormat InputFrameFormat;
        public uint InputWidth, InputHeight, OutputWidth, OutputHeight;
        public VideoUsage Usage;
    }

    public struct VideoProcessorInputViewDescription { public VideoProcessorInputViewDimension ViewDimension; }
    public struct VideoProcessorOutputViewDescription { public VideoProcessorOutputViewDimension ViewDimension; }

    public struct VideoProcessorStream
    {
        public bool Enable;
        public ID3D11VideoProcessorInputView InputSurface;
    }

    public static class D3D11
    {
        /// <summary>장치를 만든다. 여기서는 GPU 대신 메모리에 텍스처를 두는 장치다.</summary>
        public static Result D3D11CreateDevice(nint adapter, DriverType driverType, DeviceCreationFlags flags,
            FeatureLevel[]? featureLevels, out ID3D11Device device)
        {
            device = new ID3D11Device(new DeviceNative(flags).Pointer);
            return new Result(0);
        }

        /// <summary>DXGI 장치로 WinRT 의 IDirect3DDevice 를 만든다(d3d11.dll 의 같은 이름 함수).</summary>
        public static SharpGen.Runtime.Win32.IInspectable CreateDirect3D11DeviceFromDXGIDevice(IDXGIDevice dxgiDevice)
            => new(new Windows.Graphics.DirectX.Direct3D11.Direct3D11Device(dxgiDevice.NativePointer).Pointer);
    }

    sealed class DeviceNative(DeviceCreationFlags flags) : Unknown
    {
        public readonly DeviceCreationFlags Flags = flags;
        public readonly object Gate = new();
        public volatile bool Protected;
        ContextNative? _context;

        public ContextNative Context => _context ??= new ContextNative(this);
        protected override void Free() => _context?.Release();

        public override bool Answers(Type face) => face == typeof(ID3D11Device) || face == typeof(IDXGIDevice)
            || face == typeof(ID3D11Multithread) || face == typeof(ID3D11VideoDevice) && Flags.HasFlag(DeviceCreationFlags.VideoSupport);
    }

    sealed class ContextNative(DeviceNative device) : Unknown
    {
        public readonly DeviceNative Device = device;
        public readonly List<Action> Pending = new();
        public override bool Answers(Type face) => face == typeof(ID3D11DeviceContext) || face == typeof(ID3D11VideoContext) || face == typeof(ID3D11Multithread);
    }

    /// <summary>텍스처 한 장: 줄 간격(pitch)을 64 바이트에 맞춘 메모리. NV12 는 Y 줄들 밑에 UV 줄들.</summary>
    sealed class TextureNative : Unknown
    {
        public readonly Texture2DDescription Description;
        public readonly int Pitch, Rows;
        public readonly nint Memory;
        public volatile bool Mapped;

        public TextureNative(Texture2DDescription description)
        {
            Description = description;
            int width = (int)description.Width, height = (int)description.Height;
            (int rowBytes, Rows) = description.Format switch
            {
                Format.B8G8R8A8_UNorm => (width * 4, height),
                Format.NV12 when width % 2 == 0 && height % 2 == 0 => (width, height * 3 / 2),
                _ => throw new SharpGenException(new Result(unchecked((int)0x80070057))), // E_INVALIDARG
            };
            Pitch = (rowBytes + 63) & ~63;
            Memory = Marshal.AllocHGlobal(Pitch * Rows);
        }

        public override bool Answers(Type face) => face == typeof(ID3D11Texture2D) || face == typeof(ID3D11Resource);
        protected override void Free() => Marshal.FreeHGlobal(Memory);
    }

    sealed class EnumeratorNative(VideoProcessorContentDescription description) : Unknown
    {
        public readonly VideoProcessorContentDescription Description = description;
        public override bool Answers(Type face) => face == typeof(ID3D11VideoProcessorEnumerator);
    }

    sealed class ProcessorNative : Unknown
    {
        public override bool Answers(Type face) => face == typeof(ID3D11VideoProcessor);
    }

    /// <summary>입력·출력 뷰: 텍스처에 참조 하나를 쥔다.</summary>
    sealed class ViewNative(ID3D11Resource resource, bool output) : Unknown
    {
        public readonly TextureNative Texture = (TextureNative)Unknown.At(Unknown.At(resource.NativePointer).AddRef());
        public override bool Answers(Type face) => face == (output ? typeof(ID3D11VideoProcessorOutputView) : typeof(ID3D11VideoProcessorInputView));
        protected override void Free() => Texture.Release();
    }

    public class ID3D11Resource(nint nativePointer) : ComObject(nativePointer);
    public class ID3D11Texture2D(nint nativePointer) : ID3D11Resource(nativePointer);
    public class ID3D11VideoProcessorEnumerator(nint nativePointer) : ComObject(nativePointer);
    public class ID3D11VideoProcessor(nint nativePointer) : ComObject(nativePointer);
    public class ID3D11VideoProcessorInputView(nint nativePointer) : ComObject(nativePointer);
    public class ID3D11VideoProcessorOutputView(nint nativePointer) : ComObject(nativePointer);

    public class ID3D11Multithread(nint nativePointer) : ComObject(nativePointer)
    {
        DeviceNative Device => Unknown.At(NativePointer) switch { ContextNative c => c.Device, var d => (DeviceNative)d };

        /// <summary>켜면 문맥의 일을 한 번에 하나씩만 한다. 앞의 값을 준다.</summary>
        public bool SetMultithreadProtected(bool protect)
        {
            var before = Device.Protected;
            Device.Protected = protect;
            return before;
        }
    }

    public class ID3D11Device(nint nativePointer) : ComObject(nativePointer)
    {
        public ID3D11DeviceContext ImmediateContext => new(Native<DeviceNative>().Context.AddRef());

        public ID3D11Texture2D CreateTexture2D(Texture2DDescription description)
            => new(new TextureNative(description).Pointer);
    }

    public class ID3D11VideoDevice(nint nativePointer) : ComObject(nativePointer)
    {
        public ID3D11VideoProcessorEnumerator CreateVideoProcessorEnumerator(VideoProcessorContentDescription description)
            => new(new EnumeratorNative(description).Pointer);

        public ID3D11VideoProcessor CreateVideoProcessor(ID3D11VideoProcessorEnumerator enumerator, uint rateConversionIndex)
            => new(new ProcessorNative().Pointer);

        public ID3D11VideoProcessorInputView CreateVideoProcessorInputView(ID3D11Resource resource,
            ID3D11VideoProcessorEnumerator enumerator, VideoProcessorInputViewDescription description)
            => new(new ViewNative(resource, false).Pointer);

        public ID3D11VideoProcessorOutputView CreateVideoProcessorOutputView(ID3D11Resource resource,
            ID3D11VideoProcessorEnumerator enumerator, VideoProcessorOutputViewDescription description)
            => new(new ViewNative(resource, true).Pointer);
    }

    public class ID3D11DeviceContext(nint nativePointer) : ComObject(nativePointer)
    {
        ContextNative Context => Native<ContextNative>();

        /// <summary>일은 쌓였다가 Flush(또는 Map)에서 한다. 다중 스레드 보호가 켜져 있으면 잠가서 한다.</summary>
        internal void Queue(Action work) { lock (Context.Pending) Context.Pending.Add(work); }

        public void Flush()
        {
            Action[] work;
            lock (Context.Pending) { work = Context.Pending.ToArray(); Context.Pending.Clear(); }
            if (!Context.Device.Protected) { foreach (var w in work) w(); return; }
            lock (Context.Device.Gate) foreach (var w in work) w();
        }

        public unsafe void CopyResource(ID3D11Resource destination, ID3D11Resource source)
        {
            var to = (TextureNative)Unknown.At(destination.NativePointer);
            var from = (TextureNative)Unknown.At(source.NativePointer);
            if (to.Mapped || to.Pitch * to.Rows != from.Pitch * from.Rows) throw new SharpGenException(new Result(unchecked((int)0x80070057)));
            Queue(() => Buffer.MemoryCopy((void*)from.Memory, (void*)to.Memory, to.Pitch * to.Rows, from.Pitch * from.Rows));
        }

        /// <summary>쌓인 일을 끝내고 텍스처의 메모리를 준다. 읽기는 Staging 텍스처만 된다.</summary>
        public MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode)
        {
            var texture = (TextureNative)Unknown.At(resource.NativePointer);
            if (texture.Mapped || texture.Description.Usage != ResourceUsage.Staging) throw new SharpGenException(new Result(unchecked((int)0x80070057)));
            Flush();
            texture.Mapped = true;
            return new MappedSubresource { DataPointer = texture.Memory, RowPitch = (uint)texture.Pitch, DepthPitch = (uint)(texture.Pitch * texture.Rows) };
        }

        public void Unmap(ID3D11Resource resource, uint subresource) => ((TextureNative)Unknown.At(resource.NativePointer)).Mapped = false;
    }

    public class ID3D11VideoContext(nint nativePointer) : ID3D11DeviceContext(nativePointer)
    {
        /// <summary>켜진 첫 흐름의 BGRA 를 출력 NV12 크기에 맞춰 줄이거나 늘리며 바꾼다.</summary>
        public unsafe Result VideoProcessorBlt(ID3D11VideoProcessor processor, ID3D11VideoProcessorOutputView view,
            uint outputFrame, uint streamCount, VideoProcessorStream[] streams)
        {
            var stream = streams.Take((int)streamCount).FirstOrDefault(s => s.Enable);
            if (stream.InputSurface == null) return new Result(unchecked((int)0x80070057));
            var src = ((ViewNative)Unknown.At(stream.InputSurface.NativePointer)).Texture;
            var dst = ((ViewNative)Unknown.At(view.NativePointer)).Texture;
            int sw = (int)src.Description.Width, sh = (int)src.Description.Height;
            int dw = (int)dst.Description.Width, dh = (int)dst.Description.Height;
            byte* from = (byte*)src.Memory, to = (byte*)dst.Memory;
            int sp = src.Pitch, dp = dst.Pitch;
            if (dst.Mapped) return new Result(unchecked((int)0x80070057));
            Queue(() => Parallel.For(0, dh / 2, by =>
            {
                byte* uv = to + (dh + by) * dp;
                for (int bx = 0; bx < dw / 2; bx++)
                {
                    int r = 0, g = 0, b = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        int x = bx * 2 + (k & 1), y = by * 2 + (k >> 1);
                        byte* p = from + (long)(y * sh / dh) * sp + (x * sw / dw) * 4;
                        to[y * dp + x] = (byte)(((66 * p[2] + 129 * p[1] + 25 * p[0] + 128) >> 8) + 16);
                        b += p[0]; g += p[1]; r += p[2];
                    }
                    r >>= 2; g >>= 2; b >>= 2;
                    uv[bx * 2] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                    uv[bx * 2 + 1] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
                }
            }));
            return new Result(0);
        }
    }
}
