/*
 * Sets up or removes the running single-file exe for the current user only, with no admin rights.
 * Install checks that the exe can be copied and asks the user (unless quiet). It then stops any
 * running copy through Instance, copies the exe, writes the Start menu shortcut and the uninstall
 * entry, sets autostart through Startup, and launches the installed copy. Uninstall stops the app,
 * removes the autostart entry, shortcut and registry key, then deletes the folder from a separate
 * process after this one exits. Both return 0 on success, 1 when the user cancels and 2 on
 * failure, which is shown in a message box unless quiet.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BlueBat.Shell;

/// <summary>
/// A one-click setup for people who shouldn't have to unzip a folder,
/// find an .exe and make a shortcut: copy the running (single-file) exe to
/// the user's Programs folder, add a Start menu entry and an uninstall entry,
/// and start it. No admin rights — everything lives under the current user.
/// </summary>
internal static class Installer
{
    public static string InstallDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "BlueBat");
    public static string InstalledExe => Path.Combine(InstallDir, "BlueBat.exe");
    /// <summary>
    /// SpecialFolder.Programs is the current user's Start menu Programs folder.
    /// </summary>
    private static string ShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "BlueBat.lnk");
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BlueBat";
    private const string Title = "BlueBat";

    /// <summary>We are running out of the install folder (Start menu shortcut).</summary>
    public static bool IsInstalledCopy
        => Environment.ProcessPath is { } p
           && string.Equals(Path.GetFullPath(p), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the single-file publish can be installed as-is: a dev build that
    /// runs beside its BlueBat.dll must keep its files next to it.
    /// </summary>
    public static bool CanInstallFromHere
        => Environment.ProcessPath is { } p && !File.Exists(Path.Combine(Path.GetDirectoryName(p)!, "BlueBat.dll"));

    /// <summary>
    /// In quiet mode no dialog appears and startup is used as passed. Otherwise the user's answer
    /// replaces it.
    /// </summary>
    public static int Install(bool quiet, bool startup)
    {
        var from = Environment.ProcessPath;
        if (from is null) return Fail(quiet, "Can't tell where BlueBat.exe is.");
        if (!CanInstallFromHere)
            return Fail(quiet, "This is a development build, which needs the files next to it.\n\n" +
                               "Build the single-file exe with\n  dotnet publish src/BlueBat -c Release -r win-x64\nand install that.");

        // Null means a fresh install, and a version string means an update. This only changes the
        // wording of the question.
        var previous = InstalledVersion();
        if (!quiet)
        {
            var answer = Ask(previous is null
                ? $"Install BlueBat {Crash.Version} for {Environment.UserName}?\n\nIt goes in {InstallDir}, with a Start menu shortcut. No admin rights are needed."
                : $"Update BlueBat {previous} to {Crash.Version}?", MessageBoxButtons.OKCancel);
            if (answer != DialogResult.OK) return 1;
            startup = Ask("Start BlueBat when you sign in to Windows?\n\nYou can change this later from its menu.",
                MessageBoxButtons.YesNo) == DialogResult.Yes;
        }

        // This has to come before the copy, because a running exe can't be overwritten.
        if (!Instance.StopRunning(TimeSpan.FromSeconds(8)))
            return Fail(quiet, "BlueBat is running and didn't close. Exit it from its menu and try again.");

        try
        {
            Directory.CreateDirectory(InstallDir);
            // When the installed copy reinstalls itself, source and target are the same file, so
            // the copy is skipped.
            if (!IsInstalledCopy) CopyWithRetry(from, InstalledExe);
            CreateShortcut(ShortcutPath, InstalledExe);
            WriteUninstallEntry();
            if (startup) Startup.Enable(InstalledExe);
            else if (Startup.RegisteredExe() is not null) Startup.Disable();
            Log.Write($"Installed {Crash.Version} to {InstallDir} (start with Windows: {startup}).");
        }
        catch (Exception ex)
        {
            Log.Write($"Install failed: {ex}");
            return Fail(quiet, "Install failed: " + ex.Message);
        }

        // Starts the installed copy so the app keeps running from its new place. Launch errors are
        // not caught and would surface from here.
        Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = false, WorkingDirectory = InstallDir });
        return 0;
    }

    public static int Uninstall(bool quiet)
    {
        if (!quiet && Ask("Remove BlueBat?\n\nYour settings are kept in case you install it again.",
                MessageBoxButtons.OKCancel) != DialogResult.OK) return 1;
        if (!Instance.StopRunning(TimeSpan.FromSeconds(8)))
            return Fail(quiet, "BlueBat is running and didn't close. Exit it from its menu and try again.");

        try
        {
            var autostart = Startup.RegisteredExe();
            // Autostart is removed only when it points into the install folder or at any exe named
            // BlueBat.exe. A Run entry for a renamed exe elsewhere is kept.
            if (autostart is not null && (autostart.StartsWith(InstallDir, StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(autostart).Equals("BlueBat.exe", StringComparison.OrdinalIgnoreCase)))
                Startup.Disable();

            if (File.Exists(ShortcutPath)) File.Delete(ShortcutPath);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
            Log.Write("Uninstalled.");
        }
        catch (Exception ex)
        {
            Log.Write($"Uninstall failed: {ex}");
            return Fail(quiet, "Uninstall failed: " + ex.Message);
        }

        // Runs only after the registry and shortcut cleanup succeeded. A failure above leaves the
        // folder in place.
        RemoveInstallDirAfterExit();
        return 0;
    }

    private static string? InstalledVersion()
    {
        using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
        // Null whenever the installed exe is missing, even if the key remains. "?" when the exe
        // exists but no version was recorded.
        return File.Exists(InstalledExe) ? key?.GetValue("DisplayVersion") as string ?? "?" : null;
    }

    private static void WriteUninstallEntry()
    {
        // If a BlueBat_is1 entry already exists, leave Programs & Features alone.
        using (var existing = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BlueBat_is1"))
            if (existing is not null) return;

        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
        var command = "\"" + InstalledExe + "\"";
        key.SetValue("DisplayName", Title);
        key.SetValue("DisplayVersion", Crash.Version);
        key.SetValue("Publisher", Title);
        key.SetValue("DisplayIcon", InstalledExe + ",0");
        key.SetValue("InstallLocation", InstallDir);
        // Stored as yyyyMMdd, the form the uninstall list reads.
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        key.SetValue("UninstallString", command + " --uninstall");
        key.SetValue("QuietUninstallString", command + " --uninstall --quiet");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // Size in kilobytes, so a 70,000,000-byte exe gives 68359. It reads the installed file, so
        // it must run after the copy.
        key.SetValue("EstimatedSize", (int)(new FileInfo(InstalledExe).Length / 1024), RegistryValueKind.DWord);
    }

    // WScript.Shell is the dependable way to write a .lnk without a COM
    // interop package; it is reached through late binding (CreateObject, which Mono also serves).
    private static void CreateShortcut(string path, string target)
    {
        var shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        try
        {
            dynamic wscript = shell;
            dynamic link = wscript.CreateShortcut(path);
            link.TargetPath = target;
            link.WorkingDirectory = Path.GetDirectoryName(target);
            link.IconLocation = target + ",0";
            link.Description = "Battery levels of Bluetooth and wireless devices on the taskbar";
            link.Save();
            // The shell object is released in the finally block even if a property assignment
            // throws.
            if (Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
        }
        finally
        {
            if (Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }

    private static void CopyWithRetry(string from, string to)
    {
        // A second copy (or a shortcut scanner) can hold the target briefly.
        for (var attempt = 0; ; attempt++)
        {
            // The filter lets attempts 0 to 19 retry, which is at most 20 waits of 250 ms, or 5
            // seconds. The 21st IOException, or any other exception type at once, goes to the
            // caller.
            try { File.Copy(from, to, overwrite: true); return; }
            catch (IOException) when (attempt < 20) { Thread.Sleep(250); }
        }
    }

    /// <summary>
    /// We are inside the folder we want to remove, so delete it from a tiny
    /// detached process once this one has exited.
    /// </summary>
    private static void RemoveInstallDirAfterExit()
    {
        if (!Directory.Exists(InstallDir)) return;
        // A trailing backslash would sit just before the closing quote and change how cmd reads
        // the argument.
        var dir = InstallDir.TrimEnd('\\');
        // /d skips cmd's AutoRun commands. The three local pings take about two seconds, which
        // gives this process time to exit and release the folder. & runs rmdir whatever ping
        // returns.
        Process.Start(new ProcessStartInfo("cmd.exe",
                "/d /c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + dir + "\"")
        { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
    }

    /// <summary>
    /// Shown as a question; the buttons passed in set what the answer can be.
    /// </summary>
    private static DialogResult Ask(string text, MessageBoxButtons buttons)
        => MessageBox.Show(text, Title, buttons, MessageBoxIcon.Question);

    private static int Fail(bool quiet, string message)
    {
        if (!quiet) MessageBox.Show(message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // 2 tells callers this was a failure, as opposed to 1 for a cancel.
        return 2;
    }
}
