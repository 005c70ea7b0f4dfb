/*
 * Raises one balloon when a connected device falls to the low level, and not again for that
 * device until its level is back above it.
 */
using BlueBat.Battery;
using BlueBat.Settings;

namespace BlueBat.Tray;

internal sealed class LowBatteryNotifier(NotifyIcon icon)
{
    /// <summary>Addresses already warned about while low.</summary>
    private readonly HashSet<string> _warned = new(StringComparer.OrdinalIgnoreCase);

    public void Check(IReadOnlyList<BtDevice> devices)
    {
        var settings = AppSettings.Current;
        foreach (var device in devices)
        {
            if (!device.ShowAsConnected || device.Battery is not int level) continue;
            if (level > settings.LowPercent)
            {
                _warned.Remove(device.Address);
                continue;
            }
            if (!settings.LowBatteryNotifications || !_warned.Add(device.Address)) continue;
            icon.ShowBalloonTip(10000, "Battery low", $"{device.Name} is at {level}%.", ToolTipIcon.Warning);
        }
    }
}
