/*
 * The settings job: an edit of settings.json on disk is loaded, a file with a JSON error keeps
 * the settings loaded before it, and custom names that differ only in case load too.
 */
using System.Windows.Forms;
using BlueBat.Settings;
using Xunit;

namespace BlueBat.Tests;

[Collection("Environment")]
public class SettingsTests
{
    [Fact]
    public void Edited_file_is_loaded_and_a_broken_one_keeps_the_previous_settings()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        AppSettings.Initialize();
        int changes = 0;
        AppSettings.Changed += (_, _) => changes++;

        File.WriteAllText(AppSettings.FilePath, "{ \"LowPercent\": 33, \"MediumPercent\": 10 }");
        Pump(TimeSpan.FromSeconds(10), () => changes > 0);
        Assert.Equal((33, 33), (AppSettings.Current.LowPercent, AppSettings.Current.MediumPercent));

        File.WriteAllText(AppSettings.FilePath, "{ \"LowPercent\": 44, ");
        Pump(TimeSpan.FromSeconds(2), () => false);
        Assert.Equal((1, 33), (changes, AppSettings.Current.LowPercent));

        // Names are looked up ignoring case, so of two keys that differ only in case the last wins.
        File.WriteAllText(AppSettings.FilePath, "{ \"Names\": { \"A1B2C3\": \"Desk\", \"a1b2c3\": \"Keys\" } }");
        Pump(TimeSpan.FromSeconds(10), () => changes > 1);
        Assert.Equal("Keys", AppSettings.Current.DisplayName("A1B2C3", "MX Keys"));
    }

    /// <summary>Runs the message loop until done or the limit passes; the other tests use it too.</summary>
    internal static void Pump(TimeSpan limit, Func<bool> done)
    {
        for (var until = DateTime.UtcNow + limit; !done() && DateTime.UtcNow < until;)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
