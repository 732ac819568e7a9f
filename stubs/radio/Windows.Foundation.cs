// Windows.Foundation 자리에 선다(WinRT 의 기본 형식): TypedEventHandler 와 Deferral.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>처리기가 응답을 미룰 때 받는 것. Complete 로 다 끝났음을 알린다(두 번째부터는 아무 일 없음).</summary>
    public sealed class Deferral
    {
        readonly Action _completed;
        int _done;

        internal Deferral(Action completed) => _completed = completed;

        public void Complete()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0) _completed();
        }
    }
}
