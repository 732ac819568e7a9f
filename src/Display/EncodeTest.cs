/// <summary>확장 화면을 몇 초 캡처·압축해 파일에 쓴다. 화면이 바뀌도록 마우스를 흔든다.</summary>
static class EncodeTest
{
    public static async Task RunAsync(string file, int seconds)
    {
        using (var output = File.Create(file))
            await CaptureAndEncode.RunAsync(output, TimeSpan.FromSeconds(seconds), jiggleMouseForTesting: true);
        var bytes = new FileInfo(file).Length;
        Console.WriteLine($"[encode test] {file}: {bytes} bytes");
        Environment.ExitCode = bytes > 0 ? 0 : 1;
    }
}
