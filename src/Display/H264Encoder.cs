using System.Collections.Concurrent;
using System.Diagnostics;
using Vortice.Direct3D11;

/// <summary>
/// H.264 압축기. Windows 의 Media Foundation 대신 ffmpeg(x264)에 맡긴다: NV12 화면을 표준 입력으로 넣고,
/// 나오는 Annex B 흐름을 접근 단위(AU)마다 잘라 OnEncoded 로 준다(x264 가 넣는 AU 구분자에서 자르고 그 구분자는 뺀다).
/// 기다리는 화면은 하나뿐: 새 화면이 오면 기다리던 것을 밀어내고 그것을 돌려준다.
/// GPU 텍스처를 받는 길이 없어 ZeroCopy 는 false, CPU 인코더다.
/// </summary>
sealed class H264Encoder : IDisposable
{
    static readonly byte[] Aud = { 0, 0, 0, 1, 9 };   // x264 의 AU 구분자 머리(그 뒤 1 바이트)

    readonly int _frameBytes;
    readonly Process _ffmpeg;
    readonly Thread _feeder, _reader;
    readonly object _gate = new();
    readonly ConcurrentQueue<long> _sent = new();   // 넣은 화면의 찍힌 때, 넣은 순서대로
    readonly System.Text.StringBuilder _errors = new();
    object? _waiting;
    long _waitingAt, _waitingSince, _waitTicks;
    bool _closing, _disposed;

    public Action<byte[], long>? OnEncoded;
    public Action<byte[]>? OnBufferFree;
    public Action<ID3D11Texture2D>? OnTextureFree;
    public Action<Exception>? OnFailed;

    public H264Encoder(int width, int height, int fps, int bitrate, ID3D11Device? device = null)
    {
        _frameBytes = width * height * 3 / 2;
        Path = $"x264 (ffmpeg, CPU) {width}x{height}";
        _ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
            $"-hide_banner -loglevel error -f rawvideo -pix_fmt nv12 -s {width}x{height} -r {fps} -i pipe:0 " +
            $"-c:v libx264 -preset ultrafast -tune zerolatency -b:v {bitrate} -maxrate {bitrate} -bufsize {bitrate / 2} " +
            "-x264-params aud=1 -flush_packets 1 -f h264 pipe:1")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        _ffmpeg.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_errors) _errors.AppendLine(e.Data); };
        _ffmpeg.BeginErrorReadLine();
        _feeder = new Thread(Feed) { IsBackground = true, Name = "h264 in" };
        _reader = new Thread(Read) { IsBackground = true, Name = "h264 out" };
        _feeder.Start();
        _reader.Start();
        Console.WriteLine($"[h264] {Path}, {fps}fps, {bitrate / 1_000_000}Mbps");
    }

    public string Path { get; }
    public bool IsSoftware => true;
    public bool ZeroCopy => false;

    /// <summary>화면이 압축기에 들어가기까지 기다린 시간(Stopwatch 틱)의 합.</summary>
    public long WaitTicks => Interlocked.Read(ref _waitTicks);

    public void ResetStats() => Interlocked.Exchange(ref _waitTicks, 0);

    /// <summary>돌고 있는 ffmpeg 의 비트레이트는 바꿀 길이 없다.</summary>
    public bool TrySetBitrate(int bitrate) => false;

    /// <summary>NV12 버퍼를 넣는다. 아직 못 들어간 앞 화면이 있으면 그것을 밀어내고 돌려준다.</summary>
    public object? Enqueue(object nv12OrTexture, long capturedAt)
    {
        if (nv12OrTexture is not byte[] { Length: var length } || length < _frameBytes)
            throw new ArgumentException("NV12 버퍼만 받는다", nameof(nv12OrTexture));
        lock (_gate)
        {
            if (_closing) throw new InvalidOperationException("이미 끝낸 압축기");
            var displaced = _waiting;
            (_waiting, _waitingAt, _waitingSince) = (nv12OrTexture, capturedAt, Stopwatch.GetTimestamp());
            Monitor.Pulse(_gate);
            return displaced;
        }
    }

    void Feed()
    {
        var input = _ffmpeg.StandardInput.BaseStream;
        try
        {
            for (;;)
            {
                byte[] frame;
                long capturedAt;
                lock (_gate)
                {
                    while (_waiting == null && !_closing) Monitor.Wait(_gate);
                    if (_waiting == null) break;
                    (frame, capturedAt) = ((byte[])_waiting, _waitingAt);
                    _waiting = null;
                    Interlocked.Add(ref _waitTicks, Stopwatch.GetTimestamp() - _waitingSince);
                }
                _sent.Enqueue(capturedAt);
                input.Write(frame, 0, _frameBytes);
                input.Flush();
                OnBufferFree?.Invoke(frame);
            }
            input.Close();   // ffmpeg 가 남은 것을 내보내고 끝난다
        }
        catch (Exception e) when (!_disposed) { Fail(e); }
        catch (Exception) { }
    }

    void Read()
    {
        var output = _ffmpeg.StandardOutput.BaseStream;
        var pending = new MemoryStream();
        var chunk = new byte[1 << 16];
        int n;
        try
        {
            while ((n = output.Read(chunk, 0, chunk.Length)) > 0)
            {
                pending.Write(chunk, 0, n);
                var data = pending.GetBuffer();
                int length = (int)pending.Length, at = Find(data, 0, length);
                if (at < 0) continue;
                // 구분자 두 개 사이가 한 AU 다. 끝나지 않은 AU 는 제 구분자와 함께 남긴다
                int start = at + Aud.Length + 1, next;
                while ((next = Find(data, start, length)) >= 0)
                {
                    Emit(data, start, next);
                    start = next + Aud.Length + 1;
                }
                pending = Rest(data, start - Aud.Length - 1, length);
            }
            var rest = pending.ToArray();
            if (Find(rest, 0, rest.Length) == 0 && rest.Length > Aud.Length + 1) Emit(rest, Aud.Length + 1, rest.Length);
            _ffmpeg.WaitForExit();
            if (_ffmpeg.ExitCode != 0 && !_disposed)
                lock (_errors) Fail(new IOException($"ffmpeg 끝남 {_ffmpeg.ExitCode}: {_errors}"));
        }
        catch (Exception e) when (!_disposed) { Fail(e); }
        catch (Exception) { }
    }

    static int Find(byte[] data, int from, int length)
    {
        for (int i = from; i + Aud.Length < length; i++)
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 0 && data[i + 3] == 1 && data[i + 4] == 9) return i;
        return -1;
    }

    static MemoryStream Rest(byte[] data, int start, int length)
    {
        var rest = new MemoryStream();
        rest.Write(data, start, length - start);
        return rest;
    }

    void Emit(byte[] data, int start, int end)
    {
        if (_disposed) return;   // 버린 뒤에는 부르지 않는다
        var unit = new byte[end - start];
        Buffer.BlockCopy(data, start, unit, 0, unit.Length);
        _sent.TryDequeue(out var capturedAt);
        OnEncoded?.Invoke(unit, capturedAt);
    }

    void Fail(Exception e)
    {
        Console.WriteLine("[h264] 압축 실패: " + e.Message);
        OnFailed?.Invoke(e);
    }

    /// <summary>더 받지 않고, 기다리는 화면까지 압축해 다 내보낸 뒤 돌아온다.
    /// OnEncoded 안에서 불리면 기다리지 않는다: 남은 것은 그 부름이 돌아간 뒤 이어서 나간다.</summary>
    public void Complete()
    {
        lock (_gate) { _closing = true; Monitor.Pulse(_gate); }
        if (Thread.CurrentThread == _reader) return;
        _feeder.Join();
        _reader.Join();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        lock (_gate) { _closing = true; Monitor.Pulse(_gate); }
        try { if (!_ffmpeg.HasExited) _ffmpeg.Kill(); } catch (InvalidOperationException) { }
        _feeder.Join();
        if (Thread.CurrentThread != _reader) _reader.Join();
        _ffmpeg.Dispose();
    }
}
