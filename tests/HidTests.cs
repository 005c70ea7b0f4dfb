/*
 * The vendor receiver job: the simulated Aula receiver and Barracuda dongle of the data file are read
 * over HID into the keyboard and headset with their levels and charging state; a headset that is
 * off is listed without a level, as not connected. --probe-receiver prints the device-info exchange
 * with the receiver.
 */
using System.Diagnostics;
using BlueBat.Hid;
using Xunit;

namespace BlueBat.Tests;

[Collection("Environment")]
public class HidTests
{
    private const string Aula = @"hid \\?\HID#VID_3554&PID_FA09&MI_02&Col02#8&2a1b3c4d&0&0001#{4d1e55b2-f16f-11cf-88cb-001111000030} | Product=2.4G Wireless Receiver | UsagePage=0xFF02 | Usage=2 | Input=20 | Output=20 | Battery=72 | Charging=1";
    private const string Barracuda = @"hid \\?\HID#VID_1532&PID_0550&MI_03#8&3b2c4d5e&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030} | Product=Razer Barracuda X | UsagePage=0xFF00 | Usage=1 | Input=64 | Output=64 | Battery=58";

    [Fact]
    public void Read_lists_the_receivers_devices_and_a_headset_that_is_off()
    {
        var file = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("BLUEBAT_DEVICES", file);

        File.WriteAllLines(file, [Aula, Barracuda]);
        var devices = VendorReader.Read().ToDictionary(d => d.Address);
        Assert.Equal((72, true, true), (devices["usb-by-receiver"].Battery, devices["usb-by-receiver"].Charging, devices["usb-by-receiver"].IsConnected));
        Assert.Equal((58, false, true), (devices["usb-razer-1532-0550"].Battery, devices["usb-razer-1532-0550"].Charging, devices["usb-razer-1532-0550"].IsConnected));

        File.WriteAllLines(file, [Barracuda + " | Asleep=1"]);
        var off = Assert.Single(VendorReader.Read());
        Assert.Equal((null, false), (off.Battery, off.IsConnected));
    }

    [Fact]
    public void Probe_receiver_prints_the_device_info_exchange()
    {
        var file = Path.GetTempFileName();
        File.WriteAllLines(file, [Aula]);
        Environment.SetEnvironmentVariable("BLUEBAT_DEVICES", file);

        using var probe = Process.Start(new ProcessStartInfo("mono", $"\"{typeof(VendorReader).Assembly.Location}\" --probe-receiver")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        var lines = probe.StandardOutput.ReadToEnd().Split('\n');
        Assert.True(probe.WaitForExit(30_000));

        Assert.Equal(0, probe.ExitCode);
        Assert.Contains("device info (05):", lines);
        // The reply carries the receiver's vendor and product ids, 3554 and FA09, low byte first.
        Assert.Contains(lines, l => l.StartsWith("  reply 1385") && l.Contains("543509FA"));
    }
}
