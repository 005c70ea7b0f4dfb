/*
 * The single-instance job: a second launch of BlueBat.exe signals the copy that holds the instance
 * and exits, and StopRunning ends the holder and sees it gone.
 */
using System.Diagnostics;
using BlueBat.Shell;
using Xunit;

namespace BlueBat.Tests;

[Collection("Environment")]
public class InstanceTests
{
    [Fact]
    public void Second_launch_shows_the_running_copy_and_StopRunning_ends_it()
    {
        var instance = Instance.TryClaim();
        Assert.NotNull(instance);
        using var shown = new ManualResetEventSlim();
        instance.Listen(new SynchronizationContext(), show: shown.Set, exit: instance.Dispose);

        using (var second = Process.Start(new ProcessStartInfo("mono", $"\"{typeof(Instance).Assembly.Location}\"") { UseShellExecute = false })!)
        {
            Assert.True(second.WaitForExit(30_000));
            Assert.Equal(0, second.ExitCode);
        }
        Assert.True(shown.Wait(5_000));

        Assert.True(Instance.IsRunning());
        Assert.True(Instance.StopRunning(TimeSpan.FromSeconds(5)));
        Assert.False(Instance.IsRunning());
    }
}
