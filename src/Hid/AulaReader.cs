/*
 * Picks a listed receiver's private HID collection, opens it and asks for the keyboard's battery
 * through Exchange. Exchange writes 20-byte checksummed requests on a resend schedule and filters
 * incoming reports until a matching reply arrives or the deadline passes. Read turns the reply, or
 * each way of failing, into a VendorReading whose reason text says what went wrong. Probe is a
 * diagnostic path: it reuses Exchange with command 0x05, logs raw pushed reports for three
 * seconds, then logs feature reports from the FF04 collection.
 */
using BlueBat.Battery;

namespace BlueBat.Hid;

/// <summary>
/// Reads the battery of a wireless keyboard through its receiver's private
/// report 0x13, command 0x4A. Byte 5 of the reply is the level, 1..100, and any
/// of byte 6's high bits means charging. The request is resent every 1.3 s until
/// a usable reply arrives or 4 s have passed.
/// </summary>
internal static class AulaReader
{
    // The receivers this vendor ships.
    private static readonly (ushort VendorId, ushort ProductId)[] Receivers =
        [(0x3554, 0xfa09), (0x3554, 0xfb40), (0x41e4, 0x2001)];

    /// <summary>
    /// The table holds two distinct vendor IDs.
    /// </summary>
    public static ushort[] VendorIds =>
        Receivers.Select(r => r.VendorId).Distinct().ToArray();

    private const byte ReportId = 0x13;
    private const byte BatteryCmd = 0x4A;
    private const int ResendMs = 1300;
    private const int DeadlineMs = 4000;

    /// <returns>Null if this isn't an Aula dongle at all; otherwise a reading, even a
    /// failed one, so the caller can tell "there's no keyboard" apart from
    /// "there's a keyboard and it isn't answering".</returns>
    public static VendorReading? Read(List<HidCollectionInfo> collections, Action<string>? trace = null)
    {
        // The private collection: usage page FF02 or FF04, usage 2, 20-byte reports.
        var target = collections.FirstOrDefault(c =>
            Receivers.Contains((c.VendorId, c.ProductId)) &&
            (c.UsagePage == 0xFF02 || c.UsagePage == 0xFF04) &&
            c.Usage == 2 && c.InputLength >= 20 && c.OutputLength >= 20);
        // Null here means no receiver, which is kept distinct from the failed readings below.
        if (target is null) return null;

        using var dev = HidDevice.TryOpen(target);
        // Each failure returns a reading with a null level and a reason text.
        if (dev is null) return new VendorReading("Wireless keyboard", null, false, "could not open receiver");

        var reply = Exchange(dev, BatteryCmd, trace);
        if (reply is null) return new VendorReading("Wireless keyboard", null, false, "keyboard not answering");

        // Exchange only returns replies of at least 20 bytes, so byte 5 and byte 6 exist.
        int level = reply[5];
        // A level of 0 or above 100 is reported as a failure rather than clamped.
        if (level is < 1 or > 100) return new VendorReading("Wireless keyboard", null, false, $"odd level {level}");

        // Byte 6 of 0x10 means charging; 0x0F does not.
        bool charging = (reply[6] & 0xF0) != 0;
        return new VendorReading("Wireless keyboard", level, charging, null);
    }

    /// <summary>
    /// Dumps what the receiver answers, for diagnosis: the device-info command,
    /// three seconds of unsolicited reports, and feature reports 0..15.
    /// </summary>
    public static void Probe(List<HidCollectionInfo> collections, Action<string> trace)
    {
        // Probe's filter is looser than Read's: only usage page FF02 and the output length are
        // checked.
        var target = collections.FirstOrDefault(c =>
            Receivers.Contains((c.VendorId, c.ProductId)) && c.UsagePage == 0xFF02 && c.OutputLength >= 20);
        if (target is not null)
        {
            using var dev = HidDevice.TryOpen(target);
            if (dev is not null)
            {
                trace("device info (05):");
                var info = Exchange(dev, 0x05, trace);
                trace(info is null ? "  no reply" : "  reply " + Convert.ToHexString(info, 0, 20));

                trace("listening 3 s for anything the receiver pushes:");
                // Each Read waits for whatever remains of the three seconds.
                long until = Environment.TickCount64 + 3000;
                while (Environment.TickCount64 < until)
                {
                    var report = dev.Read((int)(until - Environment.TickCount64));
                    if (report is not null) trace("  < " + Convert.ToHexString(report));
                }
            }
        }

        // Feature reports are taken from a separate FF04 collection that declares a feature
        // length.
        var feature = collections.FirstOrDefault(c =>
            Receivers.Contains((c.VendorId, c.ProductId)) && c.UsagePage == 0xFF04 && c.FeatureLength > 0);
        if (feature is not null)
        {
            using var dev = HidDevice.TryOpen(feature);
            if (dev is not null)
                for (int reportId = 0; reportId < 0x10; reportId++)
                {
                    // Report IDs 0 through 15; IDs that return null are skipped.
                    var got = dev.GetFeature((byte)reportId);
                    if (got is not null) trace($"feature {reportId:X2}: {Convert.ToHexString(got)}");
                }
        }
    }

    private static byte[]? Exchange(HidDevice dev, byte cmd, Action<string>? trace)
    {
        dev.Flush();
        // The resend schedule is relative to start: sends at 0, 1300, 2600 and 3900 ms before the
        // 4000 ms deadline, so at most four requests.
        long start = Environment.TickCount64, deadline = start + DeadlineMs;
        int seq = 0;
        for (;;)
        {
            long now = Environment.TickCount64;
            if (now >= deadline) return null;

            // seq counts requests sent, so the first pass always sends, and later passes send once
            // the next 1.3 s slot is reached.
            if (now >= start + seq * ResendMs)
            {
                var request = new byte[20];
                request[0] = ReportId;
                request[1] = cmd;
                request[2] = (byte)(seq & 1);   // alternates 0, 1 between resends
                // The checksum is the low byte of bytes 0 to 18; with only bytes 0 to 2 set, 0x13
                // + 0x4A + 1 gives 0x5E.
                request[19] = Sum(request);
                trace?.Invoke("> " + Convert.ToHexString(request));
                // A failed write ends the exchange at once with null; it is not retried.
                if (!dev.Write(request)) return null;
                seq++;
            }

            long nextResend = start + seq * ResendMs;
            // Read waits until the next resend or the deadline, whichever comes first, and at
            // least 1 ms.
            int wait = (int)Math.Max(1, Math.Min(nextResend, deadline) - now);
            var reply = dev.Read(wait);
            // A timed-out or short read loops back to check the deadline and the resend slot.
            if (reply is null || reply.Length < 20) continue;

            trace?.Invoke("< " + Convert.ToHexString(reply, 0, 20));
            // The top bit of the reply's command byte is ignored, so 0x4A and 0xCA both match
            // 0x4A.
            if (reply[0] != ReportId || (reply[1] & 0x7F) != cmd) continue;

            // Accept a reply with a nonzero payload that either checksums or has
            // the empty-reply shape.
            int firstNonZero = reply.AsSpan(4, 15).IndexOfAnyExcept((byte)0);
            bool checksummed = reply[19] == Sum(reply), empty = reply[19] == 0 && reply[2] == 1 && reply[3] == 0;
            // An all-zero payload is rejected even when its checksum matches, and reading
            // continues.
            if (firstNonZero >= 0 && (checksummed || empty)) return reply;
        }
    }

    private static byte Sum(byte[] b)
    {
        int s = 0;
        // Byte 19 is excluded, so the same routine checks received replies; the cast keeps the low
        // byte, so a sum of 0x1A3 gives 0xA3.
        for (int i = 0; i < 19; i++) s += b[i];
        return (byte)s;
    }
}
