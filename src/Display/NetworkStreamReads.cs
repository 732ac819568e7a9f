using System.Net.Sockets;

/// <summary>
/// Mono 의 NetworkStream 은 이미 걸린 읽기의 취소를 듣지 않는다(.NET 은 듣는다). 그래서 StreamServer 의
/// "5초 안에 열쇠가 없으면 막는다"가 영영 기다린다. 취소되면 연결을 닫아 걸린 읽기를 끝내고 취소로 알린다.
/// </summary>
static class NetworkStreamReads
{
    public static async ValueTask ReadExactlyAsync(this NetworkStream stream, Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        using (cancellationToken.Register(stream.Close))
        {
            try { await ((Stream)stream).ReadExactlyAsync(buffer, cancellationToken); }
            catch (Exception e) when (e is not OperationCanceledException && cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }
        }
    }
}
