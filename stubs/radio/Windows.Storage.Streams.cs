// Windows.Storage.Streams 자리에 선다: IBuffer, DataWriter, DataReader.
// 바이트를 실제로 쓰고 읽는다. 순서는 WinRT 기본값(ByteOrder.BigEndian), 글자는 기본값 UTF-8 이다.
using System.Runtime.InteropServices;
using System.Text;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    /// <summary>IBuffer 의 바이트 그릇(WinRT 의 Buffer 자리). 코드는 이름으로 부르지 않는다.</summary>
    internal sealed class ByteBuffer(byte[] data) : IBuffer
    {
        internal readonly byte[] Data = data;

        public uint Length => (uint)Data.Length;

        internal static byte[] Bytes(IBuffer buffer) => ((ByteBuffer)buffer).Data;
    }

    public sealed class DataWriter
    {
        readonly MemoryStream _bytes = new();

        public void WriteByte(byte value) => _bytes.WriteByte(value);

        public void WriteBytes(byte[] value) => _bytes.Write(value, 0, value.Length);

        /// <summary>큰 끝부터 쓴다(ByteOrder.BigEndian).</summary>
        public void WriteUInt16(ushort value)
        {
            WriteByte((byte)(value >> 8));
            WriteByte((byte)value);
        }

        /// <summary>UTF-8 로 쓰고, 쓴 바이트 수를 돌려준다.</summary>
        public uint WriteString(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            WriteBytes(bytes);
            return (uint)bytes.Length;
        }

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(_bytes.ToArray());
            _bytes.SetLength(0);
            return buffer;
        }
    }

    public sealed class DataReader
    {
        readonly byte[] _data;
        int _at;

        DataReader(byte[] data) => _data = data;

        public static DataReader FromBuffer(IBuffer buffer) => new(ByteBuffer.Bytes(buffer));

        public uint UnconsumedBufferLength => (uint)(_data.Length - _at);

        public byte ReadByte() => Take(1)[0];

        /// <summary>codeUnitCount 바이트를 UTF-8 로 푼다.</summary>
        public string ReadString(uint codeUnitCount) => Encoding.UTF8.GetString(Take((int)codeUnitCount));

        byte[] Take(int count)
        {
            // WinRT 는 남은 것보다 많이 읽으면 E_BOUNDS 를 던진다.
            if (count > _data.Length - _at)
                throw new COMException("The operation attempted to access data outside the valid range", unchecked((int)0x8000000B));
            var bytes = new byte[count];
            Array.Copy(_data, _at, bytes, 0, count);
            _at += count;
            return bytes;
        }
    }
}
