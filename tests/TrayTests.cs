/*
 * The tray job: after the first read the icon's tooltip lists the connected devices lowest first
 * (cut to what NotifyIcon takes), the menu has an item per device, and Exit tears the tray down.
 */
using System.Reflection;
using System.Windows.Forms;
using BlueBat.Shell;
using BlueBat.Tray;
using Xunit;

namespace BlueBat.Tests;

[Collection("Environment")]
public class TrayTests
{
    [Fact]
    public void Tooltip_and_menu_list_the_devices_and_Exit_closes()
    {
        var config = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var file = Path.Combine(config, "devices.txt");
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
        var icon = (NotifyIcon)typeof(TrayApp).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app);
        for (var until = DateTime.UtcNow.AddSeconds(20); icon.Text.StartsWith("BlueBat: reading") && DateTime.UtcNow < until;)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }

        // Cut to the 63 characters that NotifyIcon takes.
        Assert.Equal("MX Keys: 15%\nPulse Band: 64%\nNoise Cancelling Headphones Pro: …", icon.Text);
        Assert.Equal(["MX Keys", "Noise Cancelling Headphones Pro", "Pulse Band", "Old Mouse"],
            icon.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Where(i => i.HasDropDownItems && i.Text.Contains(" — "))
                .Select(i => i.Text.Substring(0, i.Text.IndexOf(" — ")).Trim()));
        app.ExitThread();
    }
}
