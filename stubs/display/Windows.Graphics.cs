// Windows.Graphics, Windows.Graphics.DirectX, Windows.Graphics.DirectX.Direct3D11 자리에 선다:
// SizeInt32, DirectXPixelFormat, IDirect3DDevice/IDirect3DSurface 와 그 뒤의 D3D11 객체를 내주는
// IDirect3DDxgiInterfaceAccess(같은 Guid, WinRT.As<T> 가 찾는다).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Windows.Graphics
{
    public struct SizeInt32
    {
        public int Width;
        public int Height;
    }
}

namespace Windows.Graphics.DirectX
{
    public enum DirectXPixelFormat { Unknown = 0, B8G8R8A8UIntNormalized = 87, NV12 = 103 }
}

namespace Windows.Graphics.DirectX.Direct3D11
{
    public interface IDirect3DDevice : IDisposable { }
    public interface IDirect3DSurface : IDisposable { }

    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    public interface IDirect3DDxgiInterfaceAccess
    {
        /// <summary>iid 의 D3D 인터페이스 포인터(참조 하나를 더 쥔 것)를 준다.</summary>
        nint GetInterface(ref Guid iid);
    }

    /// <summary>CreateDirect3D11DeviceFromDXGIDevice 가 만드는 WinRT 장치. D3D11 장치에 참조 하나를 쥔다.</summary>
    sealed class Direct3D11Device : Unknown, IDirect3DDevice, IDirect3DDxgiInterfaceAccess
    {
        static readonly Guid[] Answered = { new("db6f6ddb-ac77-4e88-8253-819df9bbf140"), new("54ec77fa-1377-44e6-8c32-88fd5f44c84c") }; // ID3D11Device, IDXGIDevice
        internal readonly Unknown Device;

        public Direct3D11Device(nint dxgiDevice) { Device = Unknown.At(dxgiDevice); Device.AddRef(); }

        public override bool Answers(Type face) => face == typeof(SharpGen.Runtime.Win32.IInspectable);

        public nint GetInterface(ref Guid iid)
            => Answered.Contains(iid) ? Device.AddRef() : throw new InvalidCastException("E_NOINTERFACE " + iid);

        public void Dispose() => Release();
        protected override void Free() => Device.Release();
    }

    /// <summary>캡처 버퍼 하나의 WinRT 표면. D3D11 텍스처에 참조 하나를 쥔다.</summary>
    sealed class Direct3D11Surface : IDirect3DSurface, IDirect3DDxgiInterfaceAccess
    {
        static readonly Guid[] Answered = { new("6f15aaf2-d208-4e89-9ab4-489535d34f9c"), new("dc8e63f3-d12b-4952-b47b-5e45026a862d") }; // ID3D11Texture2D, ID3D11Resource
        internal readonly Vortice.Direct3D11.ID3D11Texture2D Texture;

        public Direct3D11Surface(Vortice.Direct3D11.ID3D11Texture2D texture) => Texture = texture;

        public nint GetInterface(ref Guid iid)
            => Answered.Contains(iid) ? Unknown.At(Texture.NativePointer).AddRef() : throw new InvalidCastException("E_NOINTERFACE " + iid);

        public void Dispose() => Texture.Dispose();
    }
}
