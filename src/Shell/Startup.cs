/*
 * Manages autostart at sign-in as a single value under the current user's Run key. Enable writes
 * the quoted exe path followed by --startup, Disable deletes the value, and RegisteredExe parses
 * the exe path back out of whatever command is stored.
 */
using Microsoft.Win32;

namespace BlueBat.Shell;

/// <summary>
/// Starting with Windows: a per-user Run entry, visible and removable in
/// Task Manager's Startup tab.
/// </summary>
internal static class Startup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "BlueBat";

    private static string Command(string exe) => "\"" + exe + "\" --startup";

    /// <summary>The exe the current Run entry starts, or null.</summary>
    public static string? RegisteredExe()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        if (key?.GetValue(ValueName) is not string command) return null;
        // Value is "<exe>" [args], or an unquoted exe path.
        command = command.Trim();
        if (command.StartsWith('"'))
        {
            var end = command.IndexOf('"', 1);
            // "\"C:\\A\\BlueBat.exe\" --startup" yields C:\A\BlueBat.exe. An empty pair of quotes,
            // or a missing closing quote, gives null.
            return end > 1 ? command.Substring(1, end - 1) : null;
        }
        var space = command.IndexOf(' ');
        // "C:\A\b.exe --x" yields C:\A\b.exe. An unquoted path that contains spaces is cut at the
        // first one.
        return space > 0 ? command.Substring(0, space) : command;
    }

    /// <summary>
    /// Compares full paths ignoring case, so differences in case or relative segments still match.
    /// </summary>
    public static bool IsEnabledForThisExe
        => RegisteredExe() is { } r && Environment.ProcessPath is { } p
           && string.Equals(Path.GetFullPath(r), Path.GetFullPath(p), StringComparison.OrdinalIgnoreCase);

    public static void Enable(string exe)
    {
        // Creates the key if it is missing and overwrites any earlier value, so the Run entry
        // always names the last exe passed in.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
        key.SetValue(ValueName, Command(exe));
        Log.Write($"Start with Windows: on ({exe}).");
    }

    public static void Disable()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        if (key?.GetValue(ValueName) is null) return;   // nothing of ours there, leave the key alone
        key.DeleteValue(ValueName, throwOnMissingValue: false);
        Log.Write("Start with Windows: off.");
    }
}
