// .NET 8 의 API 가운데 net48 에서 Polyfill 패키지도 주지 않는 네 가지.
using System.Diagnostics;

static class NewerApis
{
    extension(Environment)
    {
        /// <summary>켠 뒤 지난 밀리초(64비트라 넘치지 않는다).</summary>
        public static long TickCount64
        {
            get
            {
                long now = Stopwatch.GetTimestamp(), frequency = Stopwatch.Frequency;
                return now / frequency * 1000 + now % frequency * 1000 / frequency;
            }
        }
    }

    extension(Array)
    {
        public static void Fill<T>(T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++) array[i] = value;
        }
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(Guid guid)
    {
        /// <summary>bigEndian 이면 RFC 4122 순서(글로 쓴 순서)의 바이트.</summary>
        public byte[] ToByteArray(bool bigEndian)
        {
            var bytes = guid.ToByteArray();
            if (!bigEndian) return bytes;
            Array.Reverse(bytes, 0, 4);
            Array.Reverse(bytes, 4, 2);
            Array.Reverse(bytes, 6, 2);
            return bytes;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>배열의 범위(array[a..b])를 컴파일러가 잘라 내는 곳.</summary>
    static class RuntimeHelpers
    {
        /// <summary>fixed (char* p = 문자열) 이 쓰는 값: 이름이 같은 이 클래스가 가리므로 런타임의 것을 넘겨준다.</summary>
        public static int OffsetToStringData { get; } = (int)typeof(object).Assembly
            .GetType("System.Runtime.CompilerServices.RuntimeHelpers")!.GetProperty("OffsetToStringData")!.GetValue(null)!;


        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
