// WinRT(C#/WinRT 의 바탕) 자리에 선다: As<T>() 와 MarshalInterface<T>.FromAbi.
// As<T>() 는 COM 의 QueryInterface 처럼 인터페이스의 Guid 로 찾는다: 객체가 T 를 바로 구현하지 않으면
// 같은 Guid 의 인터페이스를 구현하는지 보고, 부르는 쪽의 T(예: 어느 클래스 안의 private ComImport 인터페이스)로
// 부름을 그 인터페이스의 같은 이름 메서드로 넘기는 프록시를 준다.
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using SharpGen.Runtime;

namespace WinRT
{
    public static class CastExtensions
    {
        public static T As<T>(this object value) => ComCast.To<T>(value);
    }

    public static class MarshalInterface<T>
    {
        /// <summary>ABI 포인터가 가리키는 객체를 T 로 준다(참조 하나를 더 쥔다).</summary>
        public static T FromAbi(nint pointer)
        {
            var native = Unknown.At(pointer);
            native.AddRef();
            return (T)(object)native;
        }
    }

    static class ComCast
    {
        public static T To<T>(object value)
        {
            if (value is T same) return same;
            var face = value.GetType().GetInterfaces().FirstOrDefault(i => i.GUID == typeof(T).GUID)
                ?? throw new InvalidCastException($"{value.GetType().Name} 은 {typeof(T).Name}({typeof(T).GUID}) 로 답하지 않는다"); // E_NOINTERFACE
            return (T)new Forward(typeof(T), value, face).GetTransparentProxy();
        }

        sealed class Forward(Type asked, object target, Type face) : RealProxy(asked)
        {
            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                var args = call.Args;
                try
                {
                    var result = face.GetMethod(call.MethodName)!.Invoke(target, args);
                    return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
                }
                catch (TargetInvocationException e) { return new ReturnMessage(e.InnerException, call); }
            }
        }
    }
}
