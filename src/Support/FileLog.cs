using System.Reflection;
using System.Text;

/// 콘솔에 찍는 것을 설정 옆 agent.log 에도 남긴다. 문의할 때 이 파일을 받는다.
internal static class FileLog
{
    public static readonly string Path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmebex", "agent.log");

    /// 이 빌드의 이름표: 버전, 빌드한 때, 어셈블리 고유 번호(빌드마다 다르다) 앞 8자리.
    public static string Build { get; } = MakeBuild();

    static string MakeBuild()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString();
        var built = File.GetLastWriteTime(assembly.Location);
        return $"{version} ({built:yyyy-MM-dd HH:mm}, {assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 8)})";
    }

    public static void Start()
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // 한없이 자라지 않게, 4MB 를 넘으면 새로 시작한다.
            bool fresh = File.Exists(Path) && new FileInfo(Path).Length > 4 << 20;
            var file = new StreamWriter(new FileStream(Path, fresh ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false)) { AutoFlush = true };
            var gate = new object();
            Console.SetOut(new Tee(Console.Out, file, gate));
            Console.SetError(new Tee(Console.Error, file, gate));
            Console.WriteLine($"[log] ---- {DateTime.Now:yyyy-MM-dd HH:mm:ss} 시작, {Build}, 기록 {Path}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"[log] agent.log 를 열지 못해 콘솔에만 찍는다: {ex.Message}");
        }
    }

    /// 콘솔과 파일에 같이 쓴다. 파일 쪽 줄 머리에는 시각을 붙인다.
    sealed class Tee(TextWriter console, StreamWriter file, object gate) : TextWriter
    {
        static bool lineStart = true;   // 두 Tee 가 한 파일을 같이 쓴다

        public override Encoding Encoding => console.Encoding;

        public override void Write(char value) => Write(value.ToString());

        public override void Write(string? value)
        {
            if (string.IsNullOrEmpty(value)) return;
            lock (gate)
            {
                var stamped = new StringBuilder();
                foreach (var c in value)
                {
                    if (lineStart) stamped.Append(DateTime.Now.ToString("HH:mm:ss.fff "));
                    stamped.Append(c);
                    lineStart = c == '\n';
                }
                console.Write(value);
                file.Write(stamped.ToString());
            }
        }

        public override void WriteLine(string? value) => Write(value + Environment.NewLine);

        public override void Flush()
        {
            lock (gate) { console.Flush(); file.Flush(); }
        }
    }
}
