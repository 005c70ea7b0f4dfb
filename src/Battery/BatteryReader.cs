/*
 * Builds the device list in passes over shared Group objects, one per parsed radio address.
 * ReadNodes first fills the groups from present ConfigManager nodes. ReadConnectionStateAsync then
 * asks WinRT whether the groups with a device node are connected. If asked, ReadAsync reads
 * a missing battery over GATT for connected LE ones. Finally each kept group becomes a BtDevice,
 * with its name and kind chosen by fallback, and connected devices sort first.
 */
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using static BlueBat.Battery.CfgMgr;

namespace BlueBat.Battery;

/// <summary>
/// Walks the BTHENUM/BTHLE device nodes and turns them into <see cref="BtDevice"/>s.
///
/// Windows creates a node per profile ("... Hands-Free AG",
/// "... A2DP SNK", …) and only some of them carry the battery property.
/// We group by MAC address, keep the highest battery reading of the group,
/// and prefer the name from a non-service node.
/// </summary>
public static partial class BatteryReader
{
    // BTHENUM covers classic BR/EDR, BTHLE and BTHLEDEVICE cover LE nodes.
    private static readonly string[] Enumerators = ["BTHENUM", "BTHLE", "BTHLEDEVICE"];

    // Profile service nodes Windows invents per classic device; stripping
    // them gives us the friendly device name without extra registry reads.
    private static readonly string[] ServiceSuffixes =
    [
        " Hands-Free AG",
        " Hands-Free HF",
        " Hands-Free",
        " Avrcp Transport",
        " Stereo",
        " A2DP SNK",
        " A2DP",
    ];

    // Second path segment ending in a 12-digit address, either on its own
    // or after an underscore.
    private static Regex SegmentEndsWithAddress() => new(@"(?:^|_)([0-9A-F]{12})$", RegexOptions.IgnoreCase);

    // Last path segment ending in "&<ADDR>", optionally followed by "_C<hex>".
    private static Regex InstanceEndsWithAddress() => new(@"&([0-9A-F]{12})(?:_C[0-9A-F]+)?$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Yields 12 upper-case hex digits or null, and rejects ids with fewer than three
    /// backslash-separated segments. The second segment is tried first, e.g. "DEV_001122AABBCC"
    /// yields "001122AABBCC" without the last segment being examined.
    /// </summary>
    internal static string? ParseAddress(string instanceId)
    {
        var segments = instanceId.Split('\\');
        if (segments.Length < 3)
            return null;

        var match = SegmentEndsWithAddress().Match(segments[1]);
        if (match.Success)
            return match.Groups[1].Value.ToUpperInvariant();

        // An all-zero address does not identify a device.
        match = InstanceEndsWithAddress().Match(segments[^1]);
        if (!match.Success)
            return null;

        var address = match.Groups[1].Value.ToUpperInvariant();
        return address is "000000000000" ? null : address;
    }

    /// <summary>
    /// True only for BTHENUM or BTHLE ids whose second segment starts with "DEV_"; every
    /// BTHLEDEVICE id and every other id counts as a service node.
    /// </summary>
    private static bool IsDeviceNode(string instanceId)
    {
        var segments = instanceId.Split('\\');
        if (segments.Length < 2)
            return false;

        if (segments[0].Equals("BTHENUM", StringComparison.OrdinalIgnoreCase) ||
            segments[0].Equals("BTHLE", StringComparison.OrdinalIgnoreCase))
            return segments[1].StartsWith("DEV_", StringComparison.OrdinalIgnoreCase);

        return false;
    }

    /// <summary>
    /// Removes at most one suffix, the first in list order that matches, so longer variants such as
    /// " Hands-Free AG" must stay ahead of " Hands-Free". For example "Buds A2DP SNK" becomes
    /// "Buds", and a name with no listed suffix comes back unchanged.
    /// </summary>
    private static string StripServiceSuffix(string name)
    {
        foreach (var suffix in ServiceSuffixes)
        {
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return name[..^suffix.Length];
        }

        return name;
    }

    public static async Task<IReadOnlyList<BtDevice>> ReadAsync(
        bool gattFallback = false,
        CancellationToken ct = default)
    {
        var groups = ReadNodes();

        // The connection state comes from the WinRT Bluetooth device objects.
        // A device without a known state is reported with a null connection.
        var connection = await ReadConnectionStateAsync(
            groups.Values.Where(g => g.HasDeviceNode),
            ct).ConfigureAwait(false);

        // GATT is tried only for LE groups with a device node, no ConfigManager battery and a
        // connection lookup that returned true.
        if (gattFallback)
        {
            // ToList fixes the candidate set before any read writes Battery; the reads then run
            // concurrently, each storing its result on its own group.
            await Task.WhenAll(groups.Values
                .Where(g => g.IsLowEnergy && g.HasDeviceNode && g.Battery is null &&
                            connection.TryGetValue(g.Address, out var linked) && linked)
                .ToList()
                .Select(async g => g.Battery = await GattBattery.ReadAsync(Convert.ToUInt64(g.Address, 16), ct)
                    .ConfigureAwait(false))).ConfigureAwait(false);
        }

        var devices = new List<BtDevice>();
        foreach (var group in groups.Values)
        {
            if (!group.HasDeviceNode && group.Battery is null)
            {
                // Service nodes without a device node or a battery reading
                // are skipped.
                continue;
            }

            // The name falls back from the device node name to the stripped service-node name to
            // the raw address.
            var name = group.DeviceNodeName ?? group.ServiceNodeName ?? group.Address;
            // Groups missing from the map keep a null state and are therefore shown as connected;
            // this includes every group without a device node, since those are not looked up.
            bool? linked = connection.TryGetValue(group.Address, out var connected)
                ? connected
                : null;

            // A device with no ConfigManager hint still gets classified by name.
            var kind = group.Kind != DeviceKind.Unknown ? group.Kind : DeviceKinds.FromName(name);
            devices.Add(new BtDevice(group.Address, name, group.Battery, linked, group.IsLowEnergy, kind));
        }

        // ShowAsConnected sorts true before false, so connected and unknown-state devices come
        // first, then by name ignoring case in the current culture.
        return devices
            .OrderByDescending(d => d.ShowAsConnected)
            .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Mutable accumulator for all nodes sharing one address; IsLowEnergy and HasClassic are OR-ed
    /// over those nodes, so a device seen under both enumerator families has both set.
    /// </summary>
    private sealed class Group
    {
        public Group(string address) => Address = address;

        public string Address { get; }
        public string? DeviceNodeName;
        public string? ServiceNodeName;
        public int? Battery;
        public bool IsLowEnergy;
        public bool HasClassic;
        public bool HasDeviceNode;
        public DeviceKind Kind;
    }

    private static Dictionary<string, Group> ReadNodes()
    {
        var groups = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);

        foreach (var enumerator in Enumerators)
        {
            foreach (var instanceId in CfgMgr.GetPresentDeviceIds(enumerator))
            {
                var address = ParseAddress(instanceId);
                if (address is null)
                    continue;

                if (CfgMgr.Locate(instanceId) is not { } devInst)
                    continue;

                if (!groups.TryGetValue(address, out var group))
                    groups[address] = group = new Group(address);

                var isLowEnergy = enumerator != "BTHENUM";
                group.IsLowEnergy |= isLowEnergy;
                group.HasClassic |= !isLowEnergy;

                var friendly = CfgMgr.GetString(devInst, FriendlyName)
                    ?? CfgMgr.GetString(devInst, DeviceDesc);

                if (IsDeviceNode(instanceId))
                {
                    group.HasDeviceNode = true;
                    // An LE device node sets the name only if none is stored yet, while a classic
                    // device node always overwrites it, so with BTHENUM read first a classic name
                    // wins over LE names.
                    if (friendly is not null && (group.DeviceNodeName is null || !isLowEnergy))
                    {
                        group.DeviceNodeName = friendly;
                    }

                    // Classification runs on each device node until one yields a known kind; LE
                    // nodes pass no Class of Device, so only their category list counts.
                    if (group.Kind == DeviceKind.Unknown)
                    {
                        group.Kind = DeviceKinds.FromCategory(
                            CfgMgr.GetStringList(devInst, ContainerCategory),
                            isLowEnergy ? null : CfgMgr.GetUInt32(devInst, ClassOfDevice));
                    }
                }
                else if (friendly is not null && group.ServiceNodeName is null)
                {
                    // Only the first service node with a friendly name supplies this fallback
                    // name, minus its profile suffix.
                    group.ServiceNodeName = StripServiceSuffix(friendly);
                }

                // Readings above 100 are ignored and the group keeps the highest one, e.g. nodes
                // reporting 80 and 85 leave 85.
                if (CfgMgr.GetByte(devInst, BluetoothBattery) is { } bat && bat <= 100)
                {
                    group.Battery = Math.Max(group.Battery ?? 0, bat);
                }
            }
        }

        return groups;
    }

    /// <summary>
    /// Maps each address to a known connection state, and groups whose lookups all return null are
    /// left out. Groups are checked concurrently, but a group's classic and LE lookups run one
    /// after the other.
    /// </summary>
    private static async Task<Dictionary<string, bool>> ReadConnectionStateAsync(
        IEnumerable<Group> groups, CancellationToken ct)
    {
        var tasks = groups.Select(async g =>
        {
            var address = Convert.ToUInt64(g.Address, 16);

            // A split device has both endpoints; either one being connected
            // counts as connected.
            var classic = g.HasClassic
                ? await IsConnectedAsync(address, classic: true, ct).ConfigureAwait(false)
                : null;
            var le = g.IsLowEnergy
                ? await IsConnectedAsync(address, classic: false, ct).ConfigureAwait(false)
                : null;
            // True if either lookup reports connected; otherwise the classic result, or the LE one
            // when classic is null. For example, classic false with LE null gives false, and both
            // null gives null.
            return (g.Address, classic is true || le is true ? true : classic ?? le);
        });

        var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var (address, connected) in await Task.WhenAll(tasks).ConfigureAwait(false))
        {
            if (connected is { } c)
                result[address] = c;
        }

        return result;
    }

    private static async Task<bool?> IsConnectedAsync(ulong address, bool classic, CancellationToken ct)
    {
        try
        {
            // The linked source adds a five-second limit to the caller's token, and AsTask stops
            // waiting when either one fires.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            if (classic)
            {
                using var device = await Windows.Devices.Bluetooth.BluetoothDevice
                    .FromBluetoothAddressAsync(address).AsTask(timeout.Token).ConfigureAwait(false);
                // A null device object gives an unknown state (null) rather than false.
                return device is null
                    ? null
                    : device.ConnectionStatus is Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected;
            }
            else
            {
                using var device = await Windows.Devices.Bluetooth.BluetoothLEDevice
                    .FromBluetoothAddressAsync(address).AsTask(timeout.Token).ConfigureAwait(false);
                return device is null
                    ? null
                    : device.ConnectionStatus is Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets an OperationCanceledException escape only when the caller's token
            // was cancelled; a timeout or any other failure is logged and reported as unknown.
            Log.Write($"{(classic ? "Classic" : "LE")} lookup failed for {address:X12}: {ex.Message}");
            return null;
        }
    }
}
