/*
 * The rules the Bluetooth list rests on: reading an address out of an instance id, and classifying
 * a device by its category, Class of Device or name.
 */
using BlueBat.Battery;
using Xunit;

namespace BlueBat.Tests;

public class RulesTests
{
    [Theory]
    [InlineData(@"BTHLE\DEV_A1B2C3D4E5F6\7&2&0&A1B2C3D4E5F6", "A1B2C3D4E5F6")]
    [InlineData(@"BTHENUM\{0000111e-0000-1000-8000-00805f9b34fb}_LOCALMFG&0002\7&1&0&001122aabbcc_C00000000", "001122AABBCC")]
    [InlineData(@"BTHENUM\{x}\7&1&0&000000000000_C00000000", null)]
    [InlineData(@"BTHENUM\DEV_001122AABBCC", null)]
    public void ParseAddress_reads_second_then_last_segment(string id, string? expected) =>
        Assert.Equal(expected, BatteryReader.ParseAddress(id));

    [Fact]
    public void Kind_comes_from_category_then_class_of_device_then_name()
    {
        Assert.Equal(DeviceKind.Mouse, DeviceKinds.FromCategory(["Other", "Input.Mouse"], 0x240404));
        Assert.Equal(DeviceKind.Headset, DeviceKinds.FromCategory([], 0x240404));
        Assert.Equal(DeviceKind.Unknown, DeviceKinds.FromCategory(null!, null));
        Assert.Equal(DeviceKind.Keyboard, DeviceKinds.FromName("MX Keys"));
    }
}
