/*
 * Switches read once from the environment, for turning parts of the taskbar display off while
 * diagnosing a problem: BLUEBAT_NO_OVERLAY, BLUEBAT_NO_PROBE and BLUEBAT_NO_HOOK, each set to 1.
 */
namespace BlueBat;

internal static class DebugFlags
{
    /// <summary>Starts with the taskbar overlay off, whatever the settings say.</summary>
    public static bool NoOverlay { get; } = IsSet("BLUEBAT_NO_OVERLAY");

    /// <summary>Skips the UI Automation walk of the taskbar.</summary>
    public static bool NoProbe { get; } = IsSet("BLUEBAT_NO_PROBE");

    /// <summary>Sets no WinEvent hook on the taskbar; the one-second timer does the work.</summary>
    public static bool NoHook { get; } = IsSet("BLUEBAT_NO_HOOK");

    private static bool IsSet(string name) => Environment.GetEnvironmentVariable(name) is "1" or "true";
}
