/*
 * Appends timestamped lines to log.txt in the settings folder. Every thread may write, so writes
 * are serialised, and a failure to write is ignored: logging never stops the app.
 */
using BlueBat.Settings;

namespace BlueBat;

internal static class Log
{
    private static readonly object Gate = new();

    /// <summary>The log file, beside settings.json.</summary>
    public static string FilePath { get; } = Path.Combine(Path.GetDirectoryName(AppSettings.FilePath)!, "log.txt");

    public static void Write(string message)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
