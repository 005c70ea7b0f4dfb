/*
 * Reads the Razer Barracuda headset through its USB dongle: the dongle's vendor collection answers
 * an input report request for its status report, which carries whether the headset is on, its
 * level and whether it charges.
 */
namespace BlueBat.Hid;

internal static class HeadsetReaders
{
    public const ushort RazerVid = 0x1532;
}

/// <summary>
/// Status report 0x05 of the dongle's vendor collection (usage page FF00 and up): byte 1 is 1 while
/// the headset is on, byte 2 its level 0..100, and bit 0 of byte 3 means charging.
/// </summary>
internal static class BarracudaReader
{
    private const ushort ProductId = 0x0550;
    private const byte StatusReport = 0x05;

    /// <returns>Null when no Barracuda dongle is listed; otherwise a reading, failed ones with a reason.</returns>
    public static VendorReading? Read(List<HidCollectionInfo> collections)
    {
        var target = collections.FirstOrDefault(c =>
            c.VendorId == HeadsetReaders.RazerVid && c.ProductId == ProductId &&
            c.UsagePage >= 0xFF00 && c.InputLength >= 4);
        if (target is null) return null;

        using var dev = HidDevice.TryOpen(target);
        if (dev is null) return new VendorReading("Barracuda headset", null, false, "could not open dongle");

        var report = dev.GetInputReport(StatusReport);
        if (report is null) return new VendorReading("Barracuda headset", null, false, "dongle not answering");
        if (report[1] == 0) return new VendorReading("Barracuda headset", null, false, "headset off");
        if (report[2] > 100) return new VendorReading("Barracuda headset", null, false, $"odd level {report[2]}");
        return new VendorReading("Barracuda headset", report[2], (report[3] & 1) != 0, null);
    }
}
