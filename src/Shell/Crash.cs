/*
 * Catches crashes and error reports from every source the app can't recover from locally, writes
 * each one to the log, and saves most as a timestamped text report next to the log file. Install
 * wires up three handlers that all end in Log.Write, and two of them go through Write. Write also
 * trims the folder to the newest reports. On a later launch, TakeUnreported finds the fatal
 * reports nobody has seen, renames them so they are not shown again, and hands back the newest
 * one. Install has to run before the first window is created, because Windows Forms rejects a
 * change of exception mode after that.
 */
using System.Text;

namespace BlueBat.Shell;

/// <summary>
/// Records anything that throws on a thread we don't own as a crash report
/// in the log folder. Exceptions on the UI thread are caught and logged, and
/// the app keeps running.
/// </summary>
internal static class Crash
{
    /// <summary>
    /// How many crash-*.txt files survive each save, counted newest first across every kind of
    /// report.
    /// </summary>
    private const int Keep = 5;

    /// <summary>
    /// Major.minor.build of the assembly, for example "1.2.3", or "?" when the assembly has no
    /// version.
    /// </summary>
    public static string Version
        => typeof(Crash).Assembly.GetName().Version?.ToString(3) ?? "?";

    private static string Folder => Path.GetDirectoryName(Log.FilePath)!;

    public static void Install()
    {
        // With CatchException, a UI-thread exception raises ThreadException instead of ending the
        // process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Write("UI thread exception (app kept running)", e.Exception, fatal: false);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write("Unhandled exception", e.ExceptionObject as Exception, fatal: e.IsTerminating);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Logged only and marked observed, so no report file is written and the process is not
            // ended.
            Log.Write("Unobserved task exception: " + e.Exception.GetBaseException().Message);
            e.SetObserved();
        };
    }

    /// <summary>
    /// Shared by every thread that reports, so it is updated with Interlocked. It is never reset,
    /// so the limit covers the whole run.
    /// </summary>
    private static int _nonFatal;

    public static void Write(string what, Exception? ex, bool fatal)
    {
        Log.Write($"{what}: {ex}");
        // A resize race or flaky driver call can log in a loop; don't fill the
        // folder (or slow the app) saving every repeat. Fatal ones always save.
        if (!fatal && ex is not null && Interlocked.Increment(ref _nonFatal) > 3) return;
        try
        {
            Directory.CreateDirectory(Folder);
            var report = new StringBuilder()
                .AppendLine($"BlueBat {Version} {(fatal ? "crashed" : "hit an error")} at {DateTime.Now:yyyy-MM-dd HH:mm:ss}")
                .AppendLine($"Windows {Environment.OSVersion.Version}, {(Environment.Is64BitProcess ? "64" : "32")}-bit, .NET {Environment.Version}")
                .AppendLine($"Exe: {Environment.ProcessPath}").AppendLine()
                .AppendLine(what).AppendLine(ex?.ToString() ?? "(no exception object)");
            // Names follow crash-yyyyMMdd-HHmmss.txt, with "-error" added for non-fatal ones, so
            // two reports of the same kind in one second overwrite each other.
            File.WriteAllText(Path.Combine(Folder,
                $"crash-{DateTime.Now:yyyyMMdd-HHmmss}{(fatal ? "" : "-error")}.txt"), report.ToString());

            // The pattern also matches renamed ".reported.txt" files and "-error" files, so they
            // all compete for the same five places.
            foreach (var stale in new DirectoryInfo(Folder).GetFiles("crash-*.txt")
                         .OrderByDescending(f => f.CreationTimeUtc).Skip(Keep))
                stale.Delete();
        }
        catch { }
    }

    /// <summary>
    /// At startup: returns the newest crash report that hasn't been shown to
    /// the user yet and marks every unreported one as seen, so a crash is
    /// reported once — but none is lost if the app dies again immediately.
    /// Rename happens before display: a crash while the dialog is open won't
    /// make the next launch show it again.
    /// </summary>
    public static FileInfo? TakeUnreported()
    {
        try
        {
            if (!Directory.Exists(Folder)) return null;
            // Non-fatal notes stay in the log file; only real crashes get the
            // "oops" dialog.
            var unreported = new DirectoryInfo(Folder).GetFiles("crash-*.txt")
                .Where(f => !f.Name.Contains("-error") && !f.Name.EndsWith(".reported.txt"))
                .OrderByDescending(f => f.CreationTimeUtc).ToList();
            // Returning here skips the renaming loop when there is nothing to show.
            if (unreported.Count == 0) return null;

            FileInfo? newest = null;
            foreach (var f in unreported)
            {
                // "crash-X.txt" becomes "crash-X.reported.txt", and that file no longer passes the
                // filter above.
                var seen = Path.Combine(f.DirectoryName!, Path.GetFileNameWithoutExtension(f.Name) + ".reported.txt");
                f.MoveTo(seen, overwrite: true);
                // The list is sorted newest first, so only the first file is kept. MoveTo updates
                // the FileInfo, so the caller gets the renamed path.
                newest ??= f;
            }
            return newest;
        }
        catch (Exception ex)
        {
            // Any error here means no dialog, and the app still starts.
            Log.Write("Crash report check failed: " + ex.Message);
            return null;
        }
    }
}
