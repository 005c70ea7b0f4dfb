/*
 * The Bluetooth job: nodes from the device data file become one device per address, with the
 * service-node battery, the classic name and kind, WinRT connection state and the GATT fallback.
 */
using BlueBat.Battery;
using BlueBat.Settings;
using Xunit;

namespace BlueBat.Tests;

/// <summary>
/// Shares the Environment collection, whose tests run one at a time, because they set process-wide
/// environment variables such as BLUEBAT_DEVICES.
/// </summary>
[Collection("Environment")]
public class BluetoothTests
{
    [Fact]
    public async Task ReadAsync_lists_devices_from_the_data_file()
    {
        var file = Path.GetTempFileName();
        // The first two nodes share address 001122AABBCC. The service node with the GUID segment
        // brings Battery=85, and the device node brings the name, class and connection; the four
        // expected names show that the two merge into one device.
        File.WriteAllLines(file,
        [
            @"node BTHENUM\{0000111e-0000-1000-8000-00805f9b34fb}_LOCALMFG&0002\7&1a&0&001122AABBCC_C00000000 | FriendlyName=Buds Pro Hands-Free AG | Battery=85",
            @"node BTHENUM\DEV_001122AABBCC\7&1b&0&BLUETOOTHDEVICE_001122AABBCC | FriendlyName=Buds Pro | ClassOfDevice=0x240404 | Connected=1",
            @"node BTHLE\DEV_C0FFEE123456\7&3d&0&C0FFEE123456 | FriendlyName=Pulse Band | Connected=1 | Gatt=64",
            @"node BTHLE\DEV_DEADBEEF0001\7&4e&0&DEADBEEF0001 | FriendlyName=Old Mouse | ContainerCategory=Input.Mouse | Connected=0",
            @"node BTHENUM\DEV_0A0B0C0D0E0F\7&5f&0&BLUETOOTHDEVICE_0A0B0C0D0E0F | FriendlyName=Travel Cans | Battery=8 | Connected=0",
        ]);
        Environment.SetEnvironmentVariable("BLUEBAT_DEVICES", file);

        // Pulse Band has no Battery field, only Gatt=64, so its expected level of 64 comes from
        // the GATT fallback that this argument turns on.
        var devices = await BatteryReader.ReadAsync(gattFallback: true);

        Assert.Equal(["Buds Pro", "Pulse Band", "Old Mouse", "Travel Cans"], devices.Select(d => d.Name));
        Assert.Equal(85, devices[0].Battery);
        // Class of Device 0x240404 maps to Headset, as RulesTests also checks.
        Assert.Equal(DeviceKind.Headset, devices[0].Kind);
        Assert.True(devices[0].IsConnected);
        Assert.Equal(64, devices[1].Battery);
        Assert.Equal(false, devices[2].IsConnected);
        // Mouse comes from ContainerCategory=Input.Mouse, since this node gives no class.
        Assert.Equal(DeviceKind.Mouse, devices[2].Kind);
        Assert.False(devices[3].IsConnected);
    }

    [Fact]
    public async Task Monitor_applies_the_users_names_and_keeps_the_reported_one()
    {
        var config = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var file = Path.Combine(config, "devices.txt");
        File.WriteAllLines(file,
        [
            @"node BTHENUM\DEV_001122AABBCC\7&1b&0&BLUETOOTHDEVICE_001122AABBCC | FriendlyName=Buds Pro | Battery=40 | Connected=1",
            @"node BTHENUM\DEV_DEADBEEF0001\7&4e&0&BLUETOOTHDEVICE_DEADBEEF0001 | FriendlyName=Speaker | Battery=90 | Connected=1",
        ]);
        Environment.SetEnvironmentVariable("BLUEBAT_DEVICES", file);
        // The key is lower case and the name is padded with spaces, yet the device with address
        // 001122AABBCC shows as "Zed Buds".
        AppSettings.Update(s => s.Names["001122aabbcc"] = "  Zed Buds ");

        using var monitor = new DeviceMonitor(TimeSpan.FromMinutes(1));
        await monitor.RefreshAsync();

        Assert.NotNull(monitor.LastRefresh);
        // Speaker sorts before Zed Buds here, although the file lists Buds Pro first.
        Assert.Equal(["Speaker", "Zed Buds"], monitor.Devices.Select(d => d.Name));
        Assert.Equal("Buds Pro", monitor.OriginalName("001122AABBCC"));
    }
}
