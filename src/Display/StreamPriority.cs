using System.Diagnostics;

/// <summary>화면을 내보내는 동안 프로세스 우선순위를 올린다. Dispose 하면 앞의 것으로 돌린다.</summary>
static class StreamPriority
{
    public static IDisposable RaiseProcess()
    {
        var process = Process.GetCurrentProcess();
        var before = process.PriorityClass;
        process.PriorityClass = ProcessPriorityClass.High;
        Console.WriteLine($"[stream] 프로세스 우선순위 {before} → {ProcessPriorityClass.High}");
        return new Restore(process, before);
    }

    sealed class Restore(Process process, ProcessPriorityClass before) : IDisposable
    {
        public void Dispose()
        {
            process.PriorityClass = before;
            Console.WriteLine($"[stream] 프로세스 우선순위 되돌림 {before}");
            process.Dispose();
        }
    }
}
