/*
 * Stand-in for Windows' named kernel objects, which Mono keeps inside one process. Compiled into
 * BlueBat off Windows in Instance's namespace, so its Mutex and EventWaitHandle are the ones Instance
 * uses. A named mutex is a lock file held with flock, so it is free again when its holder exits; a
 * named event is a FIFO that its creator reads, so opening it fails when no process listens, and
 * each byte written to it sets the creator's event. Only the members Instance calls are here.
 */
using System.Runtime.InteropServices;

namespace BlueBat.Shell;

/// <summary>A cross-process mutex over a lock file in the temp folder.</summary>
internal sealed class Mutex : IDisposable
{
    private readonly int _fd;

    private Mutex(int fd) => _fd = fd;

    /// <summary>Opens or creates the lock file; <paramref name="createdNew"/> is true when this call took the lock.</summary>
    public Mutex(bool initiallyOwned, string name, out bool createdNew)
        : this(Libc.open(Libc.PathFor(name), Libc.O_RDWR | Libc.O_CREAT, 0x180)) =>
        createdNew = initiallyOwned && WaitOne(0);

    /// <summary>False when no process has created the lock file yet.</summary>
    public static bool TryOpenExisting(string name, out Mutex result)
    {
        var fd = Libc.open(Libc.PathFor(name), Libc.O_RDWR, 0);
        result = new Mutex(fd);
        return fd >= 0;
    }

    /// <summary>Takes the lock if no process holds it; only the zero timeout Instance uses is supported.</summary>
    public bool WaitOne(int millisecondsTimeout) => Libc.flock(_fd, Libc.LOCK_EX | Libc.LOCK_NB) == 0;

    public void ReleaseMutex() => Libc.flock(_fd, Libc.LOCK_UN);

    public void Dispose() => Libc.close(_fd);
}

/// <summary>A cross-process event: the creator reads a FIFO and sets itself for each byte another process writes.</summary>
internal sealed class EventWaitHandle : System.Threading.EventWaitHandle
{
    private readonly int _fd;
    private readonly bool _listening;
    private volatile bool _closed;

    /// <summary>Creates the FIFO and listens on it until disposed.</summary>
    public EventWaitHandle(bool initialState, EventResetMode mode, string name) : base(initialState, mode)
    {
        var path = Libc.PathFor(name);
        Libc.mkfifo(path, 0x180);
        // Opened for reading and writing, so the open doesn't wait for a writer and reads never see the end.
        _fd = Libc.open(path, Libc.O_RDWR, 0);
        _listening = true;
        new Thread(() =>
        {
            var one = new byte[1];
            while (Libc.read(_fd, one, 1) == 1 && !_closed) base.Set();
            Libc.close(_fd);
        }) { IsBackground = true }.Start();
    }

    private EventWaitHandle(int fd) : base(false, EventResetMode.AutoReset) => _fd = fd;

    /// <summary>False when no process listens on the event.</summary>
    public static bool TryOpenExisting(string name, out EventWaitHandle result)
    {
        var fd = Libc.open(Libc.PathFor(name), Libc.O_WRONLY | Libc.O_NONBLOCK, 0);
        result = new EventWaitHandle(fd);
        return fd >= 0;
    }

    /// <summary>Sets the listening process's event.</summary>
    public new bool Set() => Libc.write(_fd, [1], 1) == 1;

    protected override void Dispose(bool explicitDisposing)
    {
        // The listening thread closes its end once this byte wakes it.
        if (_listening) { _closed = true; Set(); }
        else Libc.close(_fd);
        base.Dispose(explicitDisposing);
    }
}

internal static class Libc
{
    public const int O_WRONLY = 1, O_RDWR = 2, O_CREAT = 0x40, O_NONBLOCK = 0x800;
    public const int LOCK_EX = 2, LOCK_NB = 4, LOCK_UN = 8;

    /// <summary>One file per user and object name in the temp folder.</summary>
    public static string PathFor(string name) =>
        Path.Combine(Path.GetTempPath(), $"{Environment.UserName}.{name.Replace('\\', '.')}");

    [DllImport("libc")] public static extern int open(string path, int flags, int mode);
    [DllImport("libc")] public static extern int close(int fd);
    [DllImport("libc")] public static extern int flock(int fd, int operation);
    [DllImport("libc")] public static extern int mkfifo(string path, int mode);
    [DllImport("libc")] public static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc")] public static extern nint write(int fd, byte[] buffer, nint count);
}
