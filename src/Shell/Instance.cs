/*
 * Uses three named kernel objects in the session's Local namespace to coordinate the tray app with
 * other launches of it. The running app calls TryClaim to own the mutex, then Listen to turn the
 * two events into callbacks on its UI thread. Any other process calls SignalShow, StopRunning or
 * IsRunning, which only open the existing objects and never keep them. Dispose undoes Listen and
 * gives up the mutex, so StopRunning in another process sees the app as gone.
 */
namespace BlueBat.Shell;

/// <summary>
/// The tray app's single-instance rendezvous, shared with the installer and
/// uninstaller so they can replace a running exe cleanly. Mutex = running,
/// event = "bring up your menu", second event = "exit".
/// </summary>
internal sealed class Instance : IDisposable
{
    private const string MutexName = @"Local\BlueBat.SingleInstance";
    private const string ShowName = @"Local\BlueBat.Show";
    private const string ExitName = @"Local\BlueBat.Exit";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _show, _exit;
    private readonly List<RegisteredWaitHandle> _waits = new();

    private Instance(Mutex mutex)
    {
        _mutex = mutex;
        // Created or opened by name. Auto-reset means each Set wakes one wait once.
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowName);
        _exit = new EventWaitHandle(false, EventResetMode.AutoReset, ExitName);
    }

    /// <summary>Null if another copy already runs.</summary>
    public static Instance? TryClaim()
    {
        // initiallyOwned true; own comes back false when another process already owns the mutex.
        var mutex = new Mutex(true, MutexName, out var own);
        if (own) return new Instance(mutex);
        // Closing this handle leaves the other copy's mutex untouched.
        mutex.Dispose();
        return null;
    }

    /// <summary>
    /// Signals are posted back onto the UI thread.
    /// </summary>
    public void Listen(SynchronizationContext ui, Action show, Action exit)
    {
        // Another process asks us to bring the menu up.
        _waits.Add(ThreadPool.RegisterWaitForSingleObject(_show,
            (_, _) => ui.Post(_ => show(), null), null, Timeout.Infinite, false));
        // executeOnlyOnce is false, so each wait re-arms and every later signal is delivered
        // again. Post moves the callback from the pool thread onto the UI thread.
        _waits.Add(ThreadPool.RegisterWaitForSingleObject(_exit,
            (_, _) => ui.Post(_ => exit(), null), null, Timeout.Infinite, false));
    }

    /// <summary>
    /// Asks the running app to bring its menu up; false if none is running.
    /// </summary>
    public static bool SignalShow() => Signal(ShowName);

    /// <summary>
    /// Asks the app to exit and waits until it has let go of the mutex.
    /// Needed before touching the exe (installing, uninstalling).
    /// </summary>
    public static bool StopRunning(TimeSpan timeout)
    {
        // With no app running there is nothing to wait for.
        if (!IsRunning()) return true;
        Signal(ExitName);
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            // Polls every 100 ms, so an 8-second timeout means about 80 checks before giving up.
            Thread.Sleep(100);
            if (!IsRunning()) return true;
        }
        return false;
    }

    public static bool IsRunning()
    {
        if (!Mutex.TryOpenExisting(MutexName, out var mutex)) return false;
        using (mutex)
        {
            try
            {
                // A zero-timeout wait that succeeds means no one holds the mutex, so we take it,
                // release it at once and report it as free.
                if (!mutex.WaitOne(0)) return true;
                mutex.ReleaseMutex();
                return false;
            }
            catch (AbandonedMutexException)
            {
                mutex.ReleaseMutex();
                return false;
            }
        }
    }

    private static bool Signal(string name)
    {
        // False when no process has the event open, meaning no app is listening.
        if (!EventWaitHandle.TryOpenExisting(name, out var e)) return false;
        using (e) return e.Set();
    }

    public void Dispose()
    {
        foreach (var w in _waits) w.Unregister(null);
        _show.Dispose();
        _exit.Dispose();
        // ReleaseMutex throws ApplicationException when the calling thread doesn't own the mutex;
        // that case is ignored so disposal finishes.
        try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }
        _mutex.Dispose();
    }
}
