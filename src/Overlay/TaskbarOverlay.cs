/*
 * Keeps one overlay window on one taskbar, forwards its click and hover events, and on each Update
 * renders the device list at the richest detail level that fits, then positions it. A string key
 * of theme, DPI, size, room and device state remembers the last render, so a pass with nothing
 * changed only repositions the window. On Windows 11 the room is the gap between the end of the
 * task buttons and the tray or widgets. On Windows 10 the overlay sits at the right end of the
 * rebar and shrinks the task strip by its width, giving the width back on Dispose.
 */
using System.Drawing;
using System.Windows.Forms;
using BlueBat.Battery;
using BlueBat.Settings;

namespace BlueBat.Overlay;

/// <summary>
/// Draws on one taskbar, choosing the detail level that fits the room there.
/// </summary>
internal sealed class TaskbarOverlay : IDisposable
{
    /// <summary>
    /// Constructed with the taskbar handle, which Taskbar reads back through Parent.
    /// </summary>
    private readonly OverlayWindow _window;
    /// <summary>
    /// Key of the last render; null makes the next Update render again.
    /// </summary>
    private string? _renderedKey;
    /// <summary>
    /// Found lazily on Windows 10 only; stays null on Windows 11.
    /// </summary>
    private Win10Strip? _strip;

    public nint Taskbar => _window.Parent;
    public nint Handle => _window.Handle;
    public bool IsAlive => _window.IsAlive;
    /// <summary>
    /// The detail level last drawn; UpdateWin11 logs only when a new choice differs from it.
    /// </summary>
    public OverlayDetail Detail { get; private set; }

    public event Action<MouseButtons>? Clicked;
    public event Action<bool>? Hover;

    public TaskbarOverlay(TaskbarInfo tb)
    {
        _window = new OverlayWindow(tb.Taskbar);
        // Re-raised so subscribers attach to the overlay rather than to the inner window.
        _window.Clicked += b => Clicked?.Invoke(b);
        _window.Hover += h => Hover?.Invoke(h);
    }

    /// <summary>Forget what was drawn, so the next Update paints again.</summary>
    public void Invalidate() => _renderedKey = null;

    public void Update(TaskbarInfo tb, TaskbarLayout? layout, IReadOnlyList<BtDevice> devices,
                       bool light)
    {
        // A dead window ignores updates; callers can check IsAlive to replace the overlay.
        if (!IsAlive) return;
        if (TaskbarLocator.IsWindows11) UpdateWin11(tb, layout, devices, light);
        else UpdateWin10(tb, devices, light);
    }

    private void UpdateWin11(TaskbarInfo tb, TaskbarLayout? layout, IReadOnlyList<BtDevice> devices,
                             bool light)
    {
        // Px scales device-independent pixels, so 4 at scale 1.5 becomes 6.
        int gap = Px(4, tb.Scale);
        // The right limit is the tray's left edge when a tray handle exists, else the layout's
        // tray edge, else 88 DIPs from the bar's right end; a 1920-wide bar at scale 1 with
        // neither gives 1832.
        int slotRight = tb.TrayNotify != 0 ? tb.TrayNotifyRect.Left
                        : layout?.TrayLeft ?? (tb.Width - Px(88, tb.Scale));
        // Widgets left of the tray pull the right limit further left.
        if (layout?.WidgetsLeft is { } wl && wl < slotRight) slotRight = wl;
        slotRight -= gap;

        // The slot we own runs from where the running apps end to where the
        // tray begins.
        int tasksRight = layout?.TasksRight is { } tr ? tr + Px(8, tb.Scale) : 0;
        // room can be zero or negative, in which case only Lowest ends up drawn.
        int room = slotRight - tasksRight;

        // Draw the most we can, from Full down to Lowest.
        string key = $"11|{light}|{tb.Dpi}|{tb.Height}|{room}|{DevicesKey(devices)}";
        // The key covers everything that changes the bitmap or the room; position is handled
        // separately below on every pass.
        if (key != _renderedKey)
        {
            foreach (OverlayDetail detail in Details)
            {
                using var bmp = OverlayRenderer.Render(devices, detail, light, tb.Scale, tb.Height);
                // Lowest comes last and is accepted even when too wide, so content is always set;
                // with room 150, Full 220 px and Compact 140 px, Compact is chosen.
                if (bmp.Width > room && detail != OverlayDetail.Lowest) continue;
                if (detail != Detail) Log.Write($"Overlay on {tb.Taskbar:X}: {detail} ({bmp.Width}px, room {room}px).");
                _window.SetContent(bmp);
                Detail = detail;
                break;
            }
            _renderedKey = key;
        }

        // The current content's width right-aligns the window at slotRight.
        int width = _window.CurrentSize.Width;
        Place(tb, new Point(slotRight - width, 0));
    }

    private void UpdateWin10(TaskbarInfo tb, IReadOnlyList<BtDevice> devices, bool light)
    {
        // Taskbar-client coords are (0,0) at the bar's top-left regardless of where
        // the bar actually sits, so no subtraction is needed.
        // The rebar may not be there yet; look again next pass instead of latching.
        _strip ??= Win10Strip.Find(tb.Taskbar);
        if (_strip is null) return;
        var rebar = _strip.RebarRect(tb.Taskbar);

        // Here the rebar's width and height take the place of room in the key.
        string key = $"10|{light}|{tb.Dpi}|{rebar.Height}|{rebar.Width}|{DevicesKey(devices)}";
        if (key != _renderedKey)
        {
            // Same taper as on Windows 11, but only half the rebar's width is ours.
            foreach (OverlayDetail detail in Details)
            {
                using var bmp = OverlayRenderer.Render(devices, detail, light, tb.Scale, rebar.Height);
                // Only half the rebar's width is allowed: a rebar 800 wide accepts bitmaps up to
                // 400.
                if (bmp.Width <= rebar.Width / 2 || detail == OverlayDetail.Lowest)
                {
                    _window.SetContent(bmp);
                    Detail = detail;
                    break;
                }
            }
            _renderedKey = key;
        }

        int width = _window.CurrentSize.Width;
        // Reserve runs every pass and recomputes from the rebar's current width.
        _strip.Reserve(width);
        // Right-aligned inside the rebar, in the space the strip gave up.
        Place(tb, new Point(rebar.Right - width, rebar.Top));
    }

    private void Place(TaskbarInfo tb, Point target)
    {
        // Skip the move when the window already sits where it should.
        if (Native.GetWindowRect(_window.Handle, out var cur))
        {
            // Screen rect mapped into taskbar-client coordinates, the same coordinates the target
            // is built in.
            Native.MapWindowPoints(0, tb.Taskbar, ref cur, 2);
            if (cur.Left == target.X && cur.Top == target.Y) return;
        }
        // If the window rect can't be read, the move happens anyway.
        _window.MoveTo(target);
    }

    private static string DevicesKey(IReadOnlyList<BtDevice> devices)
        => OverlayRenderer.SettingsKey + "#" + string.Join(";", devices.Select(d => $"{d.Name}={d.Battery}/{d.Kind}/{d.Charging}"));

    // Names first when they are wanted, then the shorter forms.
    private static OverlayDetail[] Details => AppSettings.Current.ShowNames
        ? [OverlayDetail.Full, OverlayDetail.Compact, OverlayDetail.Lowest]
        : [OverlayDetail.Compact, OverlayDetail.Lowest];

    /// <summary>Where the overlay is, in screen coordinates.</summary>
    public Rectangle ScreenBounds
    {
        // Empty when the window rect can't be read.
        get { return Native.GetWindowRect(_window.Handle, out var r) ? Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom) : Rectangle.Empty; }
    }

    /// <summary>
    /// Math.Round's default rounds halves to even, so 2.5 becomes 2; 88 at scale 1.25 gives 110.
    /// </summary>
    private static int Px(int dip, float scale) => (int)Math.Round(dip * scale);

    public void Dispose()
    {
        // The strip gets its full width back before the overlay window is disposed.
        _strip?.Restore();
        _window.Dispose();
    }

    /// <summary>
    /// Shrinks the task strip inside the rebar by the overlay's width while the
    /// overlay lives, and gives the room back when it goes away.
    /// </summary>
    private sealed class Win10Strip(nint rebar, nint taskSw)
    {
        public static Win10Strip? Find(nint taskbar)
        {
            // Both the rebar and its task-switcher child must exist; otherwise null and the caller
            // retries on a later pass.
            nint rebar = Native.FindWindowEx(taskbar, 0, "ReBarWindow32", null);
            if (rebar == 0) return null;
            nint sw = Native.FindWindowEx(rebar, 0, "MSTaskSwWClass", null);
            return sw == 0 ? null : new Win10Strip(rebar, sw);
        }

        /// <returns>Taskbar-client rect of the rebar, for anchoring.</returns>
        public Native.RECT RebarRect(nint taskbar)
        {
            Native.GetWindowRect(rebar, out var r);
            Native.MapWindowPoints(0, taskbar, ref r, 2);
            return r;
        }

        private Native.RECT StripInRebar()
        {
            // Mapped relative to the rebar, so Left is the strip's offset inside it.
            Native.GetWindowRect(taskSw, out var r);
            Native.MapWindowPoints(0, rebar, ref r, 2);
            return r;
        }

        public void Reserve(int width)
        {
            // Does nothing if the strip window no longer exists.
            if (!Native.IsWindow(taskSw)) return;
            Native.GetClientRect(rebar, out var rb);
            var strip = StripInRebar();
            // The strip is made to end width pixels before the rebar's right edge: rebar 1000,
            // strip left 40, width 120 gives 840, floored at 0.
            int newWidth = Math.Max(0, rb.Width - strip.Left - width);
            // Moves only when the width differs, so steady passes don't resize the strip.
            if (strip.Width != newWidth)
                Native.MoveWindow(taskSw, strip.Left, strip.Top, newWidth, strip.Height, true);
        }

        public void Restore()
        {
            if (!Native.IsWindow(taskSw)) return;
            Native.GetClientRect(rebar, out var rb);
            var strip = StripInRebar();
            // Stretches the strip to the rebar's right edge whatever its current width.
            Native.MoveWindow(taskSw, strip.Left, strip.Top, rb.Width - strip.Left, strip.Height, true);
        }
    }
}
