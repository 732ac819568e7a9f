// Windows 세션의 이름 붙은 커널 객체 자리에 선다(System.Threading 의 Mutex 와 EventWaitHandle, Program 과 MainWindow 가
// 부르는 멤버만). Mono 의 이름 붙은 Mutex·EventWaitHandle 은 제 프로세스 안에서만 보여서, 두 번째 실행이 떠 있는 것을 못 본다.
// 여기서는 세션의 런타임 폴더(XDG_RUNTIME_DIR, 없으면 임시 폴더의 windows-session-<사용자>)에 이름마다 파일을 둔다:
//   Mutex          — flock 으로 잡은 잠금 파일. 잡은 프로세스가 끝나면(죽어도) 커널이 놓으니 객체도 사라진다(Main 이 끝날 때 먼저 놓는다).
//   EventWaitHandle — FIFO. 만든 쪽이 읽기로 열어 두고, Set 은 한 바이트를 쓴다(AutoReset: 한 번에 기다리는 하나를 깨운다).
//                    만든 쪽이 끝나면 읽는 쪽이 없어 열리지 않으니(ENXIO) 객체도 사라진 것이다.
using System.Runtime.InteropServices;

static class SessionObjects
{
    const int O_WRONLY = 1, O_RDWR = 2, O_CREAT = 0x40, O_NONBLOCK = 0x800, O_CLOEXEC = 0x80000;
    internal const int LOCK_SH = 1, LOCK_EX = 2, LOCK_NB = 4;

    [DllImport("libc", SetLastError = true)] internal static extern int open(string path, int flags, int mode);
    [DllImport("libc", SetLastError = true)] internal static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] internal static extern int flock(int fd, int operation);
    [DllImport("libc", SetLastError = true)] internal static extern int mkfifo(string path, int mode);
    [DllImport("libc", SetLastError = true)] internal static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
    [DllImport("libc", SetLastError = true)] internal static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

    internal static string PathOf(string name)
    {
        var folder = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") is { Length: > 0 } runtime
            ? Path.Combine(runtime, "windows-session")
            : Path.Combine(Path.GetTempPath(), "windows-session-" + Environment.UserName);
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }

    internal static int OpenLock(string name) => open(PathOf(name + ".mutex"), O_RDWR | O_CREAT | O_CLOEXEC, 0x180 /* 0600 */);

    internal static int OpenEvent(string name, bool create)
    {
        var path = PathOf(name + ".event");
        if (create) mkfifo(path, 0x180);
        // 만드는 쪽은 읽고 쓰기로 연다: 쓰는 쪽이 없어도 막히지 않고 EOF 도 안 온다.
        return File.Exists(path) ? open(path, (create ? O_RDWR : O_WRONLY | O_NONBLOCK) | O_CLOEXEC, 0) : -1;
    }
}

sealed class Mutex : IDisposable
{
    int _fd;

    Mutex(int fd) => _fd = fd;

    /// <summary>잡아 본다(Program 은 늘 잡으며 만든다): 아무도 안 쥐었으면 createdNew, 이 프로세스가 끝날 때까지 쥔다.</summary>
    public Mutex(bool initiallyOwned, string name, out bool createdNew)
    {
        _fd = SessionObjects.OpenLock(name);
        if (_fd < 0) throw new IOException($"{name}: 잠금 파일을 열지 못했다({Marshal.GetLastWin32Error()})");
        createdNew = SessionObjects.flock(_fd, SessionObjects.LOCK_EX | SessionObjects.LOCK_NB) == 0;
        // 윈도우에서는 Main 이 끝나면 프로세스도 끝나 잠금이 풀린다. Mono 는 그 뒤에도 프로세스가 수십 초 남기도 해서(시험에서 보았다)
        // 그때 놓는다: 그사이 /restart 로 켠 새 판이 앞의 것이 아직 떠 있다고 보고 끝나지 않게.
        if (createdNew) AppDomain.CurrentDomain.ProcessExit += (_, _) => Dispose();
    }

    /// <summary>누가 쥐고 있으면(살아 있는 프로세스가 만들었으면) 있다.</summary>
    public static bool TryOpenExisting(string name, out Mutex result)
    {
        result = null!;
        var fd = SessionObjects.OpenLock(name);
        if (fd < 0) return false;
        if (SessionObjects.flock(fd, SessionObjects.LOCK_SH | SessionObjects.LOCK_NB) == 0)
        {
            SessionObjects.close(fd);   // 아무도 안 쥐었다
            return false;
        }
        result = new Mutex(fd);
        return true;
    }

    public void Dispose()
    {
        if (_fd >= 0) SessionObjects.close(_fd);
        _fd = -1;
    }
}

sealed class EventWaitHandle : IDisposable
{
    int _fd;
    readonly byte[] _one = new byte[1];

    EventWaitHandle(int fd) => _fd = fd;

    /// <summary>있으면 연다. 늘 AutoReset 으로 돈다(MainWindow 가 쓰는 것).</summary>
    public EventWaitHandle(bool initialState, EventResetMode mode, string name)
    {
        _fd = SessionObjects.OpenEvent(name, create: true);
        if (_fd < 0) throw new IOException($"{name}: FIFO 를 열지 못했다({Marshal.GetLastWin32Error()})");
        if (initialState) Set();
    }

    /// <summary>만든 프로세스가 살아 있으면 있다.</summary>
    public static bool TryOpenExisting(string name, out EventWaitHandle result)
    {
        var fd = SessionObjects.OpenEvent(name, create: false);
        result = fd < 0 ? null! : new EventWaitHandle(fd);
        return fd >= 0;
    }

    /// <summary>신호 하나가 올 때까지 기다린다.</summary>
    public bool WaitOne()
    {
        while ((long)SessionObjects.read(_fd, _one, (IntPtr)1) != 1)
            if (Marshal.GetLastWin32Error() != 4 /* EINTR */) return false;
        return true;
    }

    public bool Set() => (long)SessionObjects.write(_fd, _one, (IntPtr)1) == 1;

    public void Dispose()
    {
        if (_fd >= 0) SessionObjects.close(_fd);
        _fd = -1;
    }
}
