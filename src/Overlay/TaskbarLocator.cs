/*
 * Enumerates all top-level windows, keeps those whose class marks them as the primary or a
 * secondary taskbar, and turns each visible one into a TaskbarInfo. A TaskbarInfo holds the bar's
 * screen rect and its DPI. For the primary bar it also holds the notification area's rect, mapped
 * into the bar's client coordinates. Secondary bars carry a zero tray handle and an empty tray
 * rect. IsWindows11 is read once from the OS build number.
 */
namespace BlueBat.Overlay;

internal readonly record struct TaskbarInfo(
    nint Taskbar,
    bool IsPrimary,
    Native.RECT TaskbarRect,
    nint TrayNotify,
    Native.RECT TrayNotifyRect,
    int Dpi)
{
    /// <summary>
    /// DPI relative to the 96 baseline, so 144 dpi gives 1.5.
    /// </summary>
    public float Scale => Dpi / 96f;
    public int Width => TaskbarRect.Width;
    public int Height => TaskbarRect.Height;
    /// <summary>
    /// A square bar counts as horizontal, while a bar docked at a side is taller than it is wide.
    /// </summary>
    public bool IsHorizontal => TaskbarRect.Width >= TaskbarRect.Height;
}

/// <summary>Finds every taskbar window on the desktop.</summary>
internal static class TaskbarLocator
{
    /// <summary>
    /// Build 22000 and later is treated as Windows 11.
    /// </summary>
    public static bool IsWindows11 { get; } = Environment.OSVersion.Version.Build >= 22000;

    public static List<TaskbarInfo> FindAll()
    {
        var handles = new List<(nint Hwnd, bool Primary)>();
        // The callback returns true so enumeration never stops early; handles are only collected
        // here and described afterwards.
        Native.EnumWindows((h, _) =>
        {
            string cls = Native.GetClassName(h);
            if (cls == "Shell_TrayWnd") handles.Add((h, true));
            else if (cls == "Shell_SecondaryTrayWnd") handles.Add((h, false));
            return true;
        }, 0);

        // The capacity is an upper bound, since Describe drops hidden bars, zero-width bars and
        // primary bars without a tray.
        var list = new List<TaskbarInfo>(handles.Count);
        foreach (var (h, primary) in handles)
            if (Describe(h, primary) is { } info) list.Add(info);
        return list;
    }

    private static TaskbarInfo? Describe(nint taskbar, bool primary)
    {
        if (!Native.IsWindowVisible(taskbar)) return null;
        // rc stays in screen coordinates, and Width, Height and IsHorizontal are derived from it.
        if (!Native.GetWindowRect(taskbar, out var rc) || rc.Width <= 0) return null;

        nint tray = 0;
        var trayRc = new Native.RECT();
        if (primary)
        {
            tray = Native.FindWindowEx(taskbar, 0, "TrayNotifyWnd", null);
            // A primary bar with no tray child is skipped entirely rather than described without a
            // tray.
            if (tray == 0) return null;
            if (!Native.GetWindowRect(tray, out trayRc) || trayRc.Width <= 0) return null;
            // The tray rect must be expressed in taskbar-client coordinates so it
            // lines up with the bar we'll draw into.
            Native.MapWindowPoints(0, taskbar, ref trayRc, 2);
        }

        uint dpi = Native.GetDpiForWindow(taskbar);
        // GetDpiForWindow yields 0 when it fails, so 96 is used instead and Scale becomes 1.
        return new TaskbarInfo(taskbar, primary, rc, tray, trayRc, (int)(dpi == 0 ? 96 : dpi));
    }

    /// <summary>
    /// Only a class-name lookup; unlike Describe, it does not check visibility.
    /// </summary>
    public static bool PrimaryExists => Native.FindWindow("Shell_TrayWnd", null) != 0;
}
