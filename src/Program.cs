/*
 * Entry point. Installs the crash handlers first, then either runs one of the command-line jobs
 * (install, uninstall, the receiver probe) and exits with its code, or claims the single instance
 * and runs the tray app. A second launch only asks the running copy to show its device list.
 */
using BlueBat.Hid;
using BlueBat.Shell;
using BlueBat.Tray;

namespace BlueBat;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        Polyfills.Polyfill.UseOwnExePath();
        Crash.Install();
        bool Has(string flag) => args.Contains(flag, StringComparer.OrdinalIgnoreCase);

        if (Has("--install")) return Installer.Install(Has("--quiet"), Has("--startup"));
        if (Has("--uninstall")) return Installer.Uninstall(Has("--quiet"));
        if (Has("--probe-receiver"))
        {
            // Writes what the receivers answer to the log, for diagnosing a keyboard that reads no level.
            AulaReader.Probe(HidDevice.Enumerate(AulaReader.VendorIds), line => { Console.WriteLine(line); Log.Write(line); });
            return 0;
        }

        using var instance = Instance.TryClaim();
        if (instance is null)
        {
            Instance.SignalShow();
            return 0;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayApp(instance));
        return 0;
    }
}
