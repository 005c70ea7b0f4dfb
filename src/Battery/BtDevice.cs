/*
 * Immutable snapshot of one listed device, whose computed properties format the stored values for
 * display.
 */
namespace BlueBat.Battery;

public sealed record BtDevice(
    string Address,
    string Name,
    int? Battery,
    bool? IsConnected,
    bool IsLowEnergy,
    DeviceKind Kind = DeviceKind.Unknown,
    bool Charging = false)
{
    /// <summary>
    /// A null connection state means the OS does not know; such a device is
    /// shown as connected.
    /// </summary>
    public bool ShowAsConnected => IsConnected ?? true;

    /// <summary>
    /// Receiver entries carry a "usb-" address prefix.
    /// </summary>
    public bool IsUsbReceiver => Address.StartsWith("usb-", StringComparison.Ordinal);

    /// <summary>
    /// A missing reading shows a dash.
    /// </summary>
    public string BatteryText => Battery is { } b ? $"{b}%" : "–";

    public string TransportText =>
        IsUsbReceiver ? "USB receiver" : IsLowEnergy ? "Bluetooth LE" : "Bluetooth";

    /// <summary>
    /// Joins the hex digit pairs with colons, e.g. "001122AABBCC" becomes "00:11:22:AA:BB:CC";
    /// receiver addresses are shown as stored.
    /// </summary>
    public string AddressText =>
        IsUsbReceiver ? Address : string.Join(':', Enumerable.Range(0, Address.Length / 2)
            .Select(i => Address.Substring(i * 2, 2)));
}
