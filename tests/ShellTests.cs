/*
 * The shell jobs: a fatal crash report is handed back once on the next start, a non-fatal one
 * never; and BlueBat, started as the README says, installs itself for the current user, starts the
 * installed copy, and removes both again.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BlueBat.Shell;
using Xunit;

namespace BlueBat.Tests;

[Collection("Environment")]
public class ShellTests
{
    [Fact]
    public void Fatal_report_is_handed_back_once_and_an_error_report_never()
    {
        // Clears out any report left by an earlier run, so the next take can only return the one
        // written here.
        Crash.TakeUnreported();
        Crash.Write("Unhandled exception", new InvalidOperationException("boom"), fatal: true);
        var report = Crash.TakeUnreported();
        Assert.NotNull(report);
        Assert.Contains("boom", File.ReadAllText(report.FullName));
        Assert.Null(Crash.TakeUnreported());

        Crash.Write("UI thread exception (app kept running)", new InvalidOperationException("oops"), fatal: false);
        Assert.Null(Crash.TakeUnreported());
    }

    [Fact]
    public void Install_leaves_copy_uninstall_entry_and_Run_key_and_uninstall_removes_them()
    {
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        var installDir = Path.Combine(home, ".local", "share", "Programs", "BlueBat");
        // Mono keeps the registry as folders of values.xml files under ~/.mono/registry, so the
        // Run value and the uninstall entry can be read as text.
        var registry = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion");
        var run = Path.Combine(registry, "run", "values.xml");
        var uninstallEntry = Path.Combine(registry, "uninstall", "bluebat", "values.xml");

        Assert.Equal(0, BlueBat(home, "--install --quiet --startup"));
        Assert.True(File.Exists(Path.Combine(installDir, "BlueBat.exe")));
        Assert.Contains("--uninstall --quiet", File.ReadAllText(uninstallEntry));
        // &quot; is the XML-escaped quote that closes the exe path, so the Run value is the quoted
        // installed path followed by --startup.
        Assert.Contains(Path.Combine(installDir, "BlueBat.exe") + "&quot; --startup", File.ReadAllText(run));

        Assert.Equal(0, BlueBat(home, "--uninstall --quiet"));
        Assert.False(File.Exists(uninstallEntry));
        Assert.DoesNotContain("BlueBat", File.ReadAllText(run));
        // The install folder may still be there when uninstall exits, so it is polled every 200 ms
        // for up to 15 seconds.
        for (var until = DateTime.UtcNow.AddSeconds(15); Directory.Exists(installDir) && DateTime.UtcNow < until;)
            Thread.Sleep(200);
        Assert.False(Directory.Exists(installDir));
    }

    /// <summary>Runs BlueBat the README's way, with its own home, XDG and temporary folders.</summary>
    private static int BlueBat(string home, string arguments, [CallerFilePath] string source = "")
    {
        // CallerFilePath gives this source file's path. Two GetDirectoryName calls climb from
        // tests/ShellTests.cs to the folder above tests, where stubs/start lives.
        var start = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(source))!, "stubs", "start"), arguments)
            { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
        // With HOME, both XDG folders and TMPDIR inside the test folder, the installed copy, the
        // registry and the temporary files stay out of the real user's home.
        start.EnvironmentVariables["TMPDIR"] = home;
        using var process = Process.Start(start)!;
        // A run longer than 60 seconds fails the test instead of hanging it.
        Assert.True(process.WaitForExit(60_000));
        return process.ExitCode;
    }
}
