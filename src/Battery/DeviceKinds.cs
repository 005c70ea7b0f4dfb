/*
 * Maps ConfigManager data or a display name to a DeviceKind. BatteryReader calls FromCategory for
 * device nodes and passes the Class of Device only for classic ones. It calls FromName only when
 * the stored kind is still Unknown.
 */
using static BlueBat.Battery.CfgMgr;

namespace BlueBat.Battery;

/// <summary>
/// Guesses what kind of device a node describes.
///
/// The container's ContainerCategory list is the best signal; failing that,
/// the major and minor class bits of the classic ClassOfDevice value are used.
/// FromName classifies by common words in the device name.
/// </summary>
static class DeviceKinds
{
    /// <summary>
    /// The first category that maps to a known kind wins, so list order decides ties, and a null
    /// list is treated as empty. The Class of Device is consulted only when no category matched.
    /// </summary>
    public static DeviceKind FromCategory(IEnumerable<string> categories, uint? classOfDevice)
    {
        foreach (var category in categories ?? Array.Empty<string>())
        {
            // Arms are tested top to bottom by prefix, except Watch, which matches anywhere in the
            // string.
            var kind = category switch
            {
                _ when category.StartsWith("Audio.Headphone", StringComparison.OrdinalIgnoreCase) => DeviceKind.Headphones,
                _ when category.StartsWith("Communication.Headset", StringComparison.OrdinalIgnoreCase) => DeviceKind.Headset,
                _ when category.StartsWith("Audio.Speaker", StringComparison.OrdinalIgnoreCase) => DeviceKind.Speaker,
                _ when category.StartsWith("Input.Keyboard", StringComparison.OrdinalIgnoreCase) => DeviceKind.Keyboard,
                _ when category.StartsWith("Input.Mouse", StringComparison.OrdinalIgnoreCase) => DeviceKind.Mouse,
                _ when category.StartsWith("Input.Gaming", StringComparison.OrdinalIgnoreCase) => DeviceKind.Gamepad,
                _ when category.StartsWith("Input.Pen", StringComparison.OrdinalIgnoreCase) => DeviceKind.Pen,
                _ when category.StartsWith("Communication.Phone", StringComparison.OrdinalIgnoreCase) => DeviceKind.Phone,
                _ when category.Contains("Watch", StringComparison.OrdinalIgnoreCase) => DeviceKind.Watch,
                _ => DeviceKind.Unknown,
            };
            if (kind is not DeviceKind.Unknown)
                return kind;
        }

        // Fall back to the major/minor class bits of the Class of Device.
        if (classOfDevice is { } cod)
        {
            // The major class sits in bits 8 to 12 and the minor class in bits 2 to 7. For
            // example, 0x240404 gives major 0x04 and minor 0x01, hence Headset.
            var major = (cod >> 8) & 0x1f;
            var minor = (cod >> 2) & 0x3f;
            // Audio minors not listed default to Headphones. For peripherals, the top two minor
            // bits choose Keyboard or Mouse; otherwise a low nibble of 1 or 2 gives Gamepad, so
            // minors 0x01 and 0x32 are both Gamepad.
            return major switch
            {
                0x02 => DeviceKind.Phone,
                0x04 => minor switch               // Audio/Video
                {
                    0x01 or 0x02 => DeviceKind.Headset,
                    0x06 => DeviceKind.Headphones,
                    0x05 or 0x07 => DeviceKind.Speaker,
                    _ => DeviceKind.Headphones,
                },
                0x05 => (minor & 0x30) switch      // Peripheral
                {
                    0x10 => DeviceKind.Keyboard,
                    0x20 => DeviceKind.Mouse,
                    _ => (minor & 0x0f) is > 0 and <= 2 ? DeviceKind.Gamepad : DeviceKind.Unknown,
                },
                0x07 => DeviceKind.Watch,
                _ => DeviceKind.Unknown,
            };
        }

        // Reached when no category matched and no Class of Device was given.
        return DeviceKind.Unknown;
    }

    /// <summary>
    /// Name-based fallback. Keep the list tight: a stray false positive is
    /// worse than Unknown.
    /// </summary>
    public static DeviceKind FromName(string name)
    {
        // Matching is by substring on the lower-cased name and the first arm that hits wins, so a
        // name containing both "keys" and "pods" becomes Keyboard.
        var lower = name.ToLowerInvariant();
        return lower switch
        {
            _ when lower.Contains("keyboard") || lower.Contains("keys") => DeviceKind.Keyboard,
            _ when lower.Contains("mouse") || lower.Contains("mx master") || lower.Contains("trackball") => DeviceKind.Mouse,
            _ when lower.Contains("controller") || lower.Contains("gamepad") || lower.Contains("dualsense") || lower.Contains("joy-con") => DeviceKind.Gamepad,
            _ when lower.Contains("buds") || lower.Contains("pods") || lower.Contains("headphone") || lower.Contains("wh-") || lower.Contains("wf-") => DeviceKind.Headphones,
            _ when lower.Contains("headset") => DeviceKind.Headset,
            _ when lower.Contains("speaker") || lower.Contains("soundbar") => DeviceKind.Speaker,
            _ when lower.Contains("watch") || lower.Contains("band") => DeviceKind.Watch,
            _ when lower.Contains("pen") || lower.Contains("stylus") => DeviceKind.Pen,
            _ => DeviceKind.Unknown,
        };
    }
}
