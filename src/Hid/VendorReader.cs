/*
 * Runs a single HID enumeration covering Razer and Aula vendor ids and hands the same collection
 * list to each vendor reader. Their battery readings are gathered into one list. If enumeration
 * throws, the error is logged and an empty list is returned.
 */
using BlueBat.Battery;

namespace BlueBat.Hid;

/* Battery readings for the vendor HID protocols. */
internal static partial class VendorReader
{
    private static readonly Dictionary<string, string> LastProblem = new();

    /* One HID enumeration shared by every vendor reader. */
    public static List<BtDevice> Read()
    {
        List<HidCollectionInfo> collections;
        var results = new List<BtDevice>();
        try
        {
            // Razer's vendor id rides along with the Aula ones
            collections = HidDevice.Enumerate(
                [HeadsetReaders.RazerVid, .. AulaReader.VendorIds]);
        }
        catch (Exception e)
        {
            Log.Write($"HID enumeration failed: {e.Message}");
            return results;
        }

        // Each reader is passed as a delegate over the shared collections together with a key and
        // a device kind, so no reader enumerates again.
        Add(results, "usb-razer-1532-0550", DeviceKind.Headset,
            () => BarracudaReader.Read(collections));
        Add(results, "usb-by-receiver", DeviceKind.Keyboard,
            () => AulaReader.Read(collections));

        return results;
    }
}
