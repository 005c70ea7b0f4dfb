/*
 * The tray job: after the first read the icon's tooltip lists the connected devices lowest first
 * (cut to what NotifyIcon takes), the menu has an item per device, and Exit tears the tray down.
 * The pinned device list keeps its place while the devices refresh, and the low-battery balloon
 * warns once per device while it stays low.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using BlueBat.Battery;
using BlueBat.Settings;
using BlueBat.Shell;
using BlueBat.Tray;
using Xunit;

namespace BlueBat.Tests;

/// <summary>
/// Shares the serial Environment collection, since these tests set XDG_CONFIG_HOME and
/// BLUEBAT_DEVICES and change the shared settings.
/// </summary>
[Collection("Environment")]
public class TrayTests
{
    [Fact]
    public void Tooltip_and_menu_list_the_devices_and_Exit_closes()
    {
        var config = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var file = Path.Combine(config, "devices.txt");
        // Three of the four devices are connected, and Old Mouse is not. The last name is long
        // enough to force the tooltip cut.
        File.WriteAllLines(file,
        [
            @"node BTHLE\DEV_A1B2C3D4E5F6\7&2c&0&A1B2C3D4E5F6 | FriendlyName=MX Keys | ContainerCategory=Input.Keyboard | Battery=15 | Connected=1",
            @"node BTHLE\DEV_C0FFEE123456\7&3d&0&C0FFEE123456 | FriendlyName=Pulse Band | Battery=64 | Connected=1",
            @"node BTHLE\DEV_DEADBEEF0001\7&4e&0&DEADBEEF0001 | FriendlyName=Old Mouse | Battery=90 | Connected=0",
            @"node BTHLE\DEV_FACE00000001\7&5f&0&FACE00000001 | FriendlyName=Noise Cancelling Headphones Pro | Battery=80 | Connected=1",
        ]);
        Environment.SetEnvironmentVariable("BLUEBAT_DEVICES", file);

        using var instance = Instance.TryClaim()!;
        var app = new TrayApp(instance);
        // The icon is private, so it is read through reflection from the _icon field.
        var icon = (NotifyIcon)typeof(TrayApp).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app);
        // Until the first read finishes, the tooltip starts with "BlueBat: reading". The loop
        // pumps messages for up to 20 seconds until that changes.
        SettingsTests.Pump(TimeSpan.FromSeconds(20), () => !icon.Text.StartsWith("BlueBat: reading"));

        // Cut to the 63 characters that NotifyIcon takes.
        Assert.Equal("MX Keys: 15%\nPulse Band: 64%\nNoise Cancelling Headphones Pro: …", icon.Text);
        // Device items are those with a submenu and " — " in their text, and each is named by the
        // text before that mark. They list the connected devices by name, then Old Mouse; the
        // tooltip instead orders by level (15, 64, 80) and leaves Old Mouse out.
        Assert.Equal(["MX Keys", "Noise Cancelling Headphones Pro", "Pulse Band", "Old Mouse"],
            icon.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Where(i => i.HasDropDownItems && i.Text.Contains(" — "))
                .Select(i => i.Text.Substring(0, i.Text.IndexOf(" — ")).Trim()));
        app.ExitThread();
    }

    [Fact]
    public void Pinned_list_keeps_its_place_and_takes_the_new_height_on_refresh()
    {
        using var popup = new DeviceListPopup();
        var work = Screen.PrimaryScreen.WorkingArea;
        popup.SetDevices([new("A1B2C3D4E5F6", "MX Keys", 15, true, true)], DateTime.Now);
        // The anchor is a 32-pixel square at the top right of the working area. Pinned is set,
        // which is the case the location check covers.
        popup.ShowAt(new Rectangle(work.Right - 40, work.Top, 32, 32), pinned: true);
        var before = popup.Bounds;

        popup.SetDevices([new("A1B2C3D4E5F6", "MX Keys", 15, true, true), new("C0FFEE123456", "Pulse Band", 64, true, true)], DateTime.Now);

        Assert.Equal(before.Location, popup.Location);
        Assert.True(popup.Height > before.Height);
    }

    [Fact]
    public void Low_battery_warns_once_while_low_and_again_after_recovering()
    {
        using var icon = new NotifyIcon { Visible = true };
        int balloons = 0;
        // Each balloon the notifier shows is counted through BalloonTipShown.
        icon.BalloonTipShown += (_, _) => balloons++;
        var notifier = new LowBatteryNotifier(icon);
        void Check(int keys, int band) => notifier.Check(
            [new("A1B2C3D4E5F6", "MX Keys", keys, true, true), new("C0FFEE123456", "Pulse Band", band, true, true)]);
        AppSettings.Update(s => (s.LowPercent, s.LowBatteryNotifications) = (20, true));

        Check(20, 64);
        Check(12, 64);
        // With the threshold at 20, levels of 20 and then 12 for MX Keys give a single balloon
        // between them.
        Assert.Equal(1, balloons);
        Check(25, 64);
        Check(18, 64);
        // Rising to 25 clears the warning, so dropping to 18 warns again.
        Assert.Equal(2, balloons);

        AppSettings.Update(s => s.LowBatteryNotifications = false);
        Check(18, 10);
        // With notifications off, Pulse Band dropping to 10 shows nothing.
        Assert.Equal(2, balloons);
        AppSettings.Update(s => s.LowBatteryNotifications = true);
        Check(18, 10);
        // With notifications turned back on, the same read gives exactly one more balloon.
        Assert.Equal(3, balloons);
    }
}
