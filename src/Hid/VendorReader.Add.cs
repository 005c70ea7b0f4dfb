/*
 * The other half of VendorReader: runs one reader, lists what it found as a receiver entry, and
 * logs each problem once, when it first appears or changes.
 */
using BlueBat.Battery;

namespace BlueBat.Hid;

internal static partial class VendorReader
{
    /// <summary>
    /// A null reading means the receiver isn't plugged in, so nothing is listed. A reading with a
    /// reason is listed without a level and as not connected; the reason goes to the log.
    /// </summary>
    private static void Add(List<BtDevice> results, string key, DeviceKind kind, Func<VendorReading?> read)
    {
        VendorReading? reading;
        try
        {
            reading = read();
        }
        catch (Exception e)
        {
            reading = new VendorReading(key, null, false, e.Message);
        }
        if (reading is null)
        {
            LastProblem.Remove(key);
            return;
        }

        if (reading.Reason is null) LastProblem.Remove(key);
        else if (!LastProblem.TryGetValue(key, out var last) || last != reading.Reason)
        {
            LastProblem[key] = reading.Reason;
            Log.Write($"{reading.Name} ({key}): {reading.Reason}");
        }
        results.Add(new BtDevice(key, reading.Name, reading.Level, reading.Reason is null, false, kind, reading.Charging));
    }
}
