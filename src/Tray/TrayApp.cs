/*
 * Builds the tray icon, its menu, the hover and click device list and the taskbar overlay, and
 * keeps them in step with the device monitor and the settings. Each monitor change runs UpdateUi.
 * It finds the lowest battery among the connected devices the user hasn't hidden, then redraws the
 * icon, tooltip, list, notifier and menu. A settings change runs ApplySettings, which pushes the
 * refresh interval and the overlay state, then has the monitor reapply and the overlay redraw.
 * Clicks and hovers from the icon and the overlay reach the list through two timers and ShowPopup.
 * ExitThreadCore releases every component.
 */
using System.Drawing;
using System.Windows.Forms;
using BlueBat.Battery;
using BlueBat.Overlay;
using BlueBat.Settings;
using BlueBat.Shell;

namespace BlueBat.Tray;

/// <summary>
/// The notification area icon, its menu, its tooltip, the hover list and the taskbar overlay.
/// </summary>
internal sealed class TrayApp : ApplicationContext
{
    /// <summary>
    /// The longest text a notification area tooltip is given (NotifyIcon.Text on .NET Framework
    /// throws past 63); anything longer is cut here.
    /// </summary>
    private const int TooltipMax = 63;

    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu = new();
    private readonly DeviceListPopup _popup = new();
    private readonly DeviceMonitor _monitor;
    private readonly OverlayController _overlay;
    private readonly LowBatteryNotifier _notifier;

    /// <summary>
    /// Hovering the overlay opens the list after a pause; leaving it gives the pointer a moment
    /// to reach the list before it closes.
    /// </summary>
    private readonly System.Windows.Forms.Timer _showTimer = new() { Interval = 350 };
    private readonly System.Windows.Forms.Timer _hideTimer = new() { Interval = 300 };
    /// <summary>
    /// Bounds of the overlay from the last time the pointer entered it; the show timer anchors the
    /// list here when it fires.
    /// </summary>
    private Rectangle _hoverAnchor;
    /// <summary>
    /// Whether the pointer is over the overlay right now; both timers check it when they fire, so a
    /// pointer that has already left or returned wins over the pending action.
    /// </summary>
    private bool _overOverlay;
    /// <summary>
    /// Set when BuildMenu is asked to run while the menu is open; the Opening and Closed handlers
    /// use it to run the rebuild later.
    /// </summary>
    private bool _menuDirty;

    private Icon? _currentIcon;
    /// <summary>
    /// Key of the icon now shown. The threshold scheme is part of the key even though it isn't
    /// passed to Render, so changing LowPercent or MediumPercent forces a fresh render.
    /// </summary>
    private (int? Lowest, int Size, string Scheme, bool Light)? _renderedFor;
    /// <summary>
    /// Last percent given to SetIcon, kept so a theme change can redraw with the same level.
    /// </summary>
    private int? _lowest;

    /// <summary>What the current balloon does when clicked. Balloons are only clickable while they're up.</summary>
    private System.Action? _balloonClick;

    public TrayApp(Instance instance)
    {
        // Settings are initialized before AppSettings.Current is read below, and before anything
        // subscribes to their changes.
        AppSettings.Initialize();
        AppSettings.Changed += (_, _) => ApplySettings();

        var settings = AppSettings.Current;
        _monitor = new DeviceMonitor(TimeSpan.FromSeconds(settings.RefreshSeconds));
        _monitor.Changed += (_, _) => UpdateUi();

        _icon = new NotifyIcon
        {
            Text = "BlueBat: reading devices…",
            ContextMenuStrip = _menu,
            Visible = true,
        };
        // Draws the icon with no level, so it has an image before the first device read arrives.
        SetIcon(null);
        _icon.MouseUp += OnIconMouseUp;

        _notifier = new LowBatteryNotifier(_icon);

        _overlay = new OverlayController(_monitor);
        // The taskbar display starts off when the settings say so.
        if (!settings.ShowOnTaskbar)
        {
            // Only the off case is set here; when the setting is on, the controller keeps its own
            // starting state.
            _overlay.Enabled = false;
        }

        _overlay.Clicked += OnOverlayClicked;
        _overlay.Hover += OnOverlayHover;
        // The overlay's status text is part of the "Show on taskbar" label, so a status change
        // rebuilds the menu.
        _overlay.StatusChanged += (_, _) => BuildMenu();

        _showTimer.Tick += (_, _) =>
        {
            // Each timer is one-shot: it stops itself on the first tick.
            _showTimer.Stop();
            if (_overOverlay)
            {
                ShowPopup(_hoverAnchor, pinned: false);
            }
        };
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            // Pinned lists stay until they're closed on purpose.
            if (!_popup.Pinned && !_popup.PointerInside && !_overOverlay)
            {
                _popup.HidePopup();
            }
        };
        // Leaving the list starts the same delayed check as leaving the overlay, so moving from
        // one to the other keeps the list open.
        _popup.PointerLeft += (_, _) => _hideTimer.Start();
        _menu.Opening += (_, _) =>
        {
            // Only one of "list" and "menu" is ever on screen, so opening the context menu closes
            // the list.
            _popup.HidePopup();
            // Rebuilt while it is closed, rather than on every poll, so the items never change
            // from under the mouse.
            if (_menuDirty)
            {
                BuildMenu();
            }
        };
        // Changes that came in while the menu was open are applied once it closes.
        _menu.Closed += (_, _) =>
        {
            if (_menuDirty)
            {
                BuildMenu();
            }
        };

        BuildMenu();
        // Polling starts only after the menu exists and every handler is attached, so the first
        // Changed event finds a complete UI.
        _monitor.Start();

        // Another launch calls ShowFromSecondLaunch and a quit request ends the message loop; the
        // current synchronization context is passed along with both.
        instance.Listen(SynchronizationContext.Current,
            show: ShowFromSecondLaunch,
            exit: ExitThread);

        _icon.BalloonTipClicked += (_, _) =>
        {
            // The action is taken and cleared before it runs, so one balloon click can run it at
            // most once.
            var action = _balloonClick;
            _balloonClick = null;
            action?.Invoke();
        };
        // A balloon that closes without a click drops its action, so a later balloon click can't
        // run a stale one.
        _icon.BalloonTipClosed += (_, _) => _balloonClick = null;

        ReportPreviousCrash();

        // System theme and visual style changes.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    /// <summary>
    /// Taskbar theme changes arrive as preference changes; the icon is redrawn so it matches.
    /// </summary>
    private void OnUserPreferenceChanged(object? sender, Microsoft.Win32.UserPreferenceChangedEventArgs e)
    {
        // SetIcon re-reads whether the taskbar is light, and it only renders when its key differs,
        // so a preference change that leaves the theme alone costs no redraw.
        if (e.Category is Microsoft.Win32.UserPreferenceCategory.General or Microsoft.Win32.UserPreferenceCategory.VisualStyle)
        {
            SetIcon(_lowest);
        }
    }

    /// <summary>
    /// Starting BlueBat a second time shows the device list in the corner of the primary screen.
    /// </summary>
    private void ShowFromSecondLaunch()
    {
        // Without a primary screen the area falls back to 800×600. The anchor is a 16×16 box 120
        // pixels left of the right edge, on the bottom of the working area.
        var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 800, 600);
        ShowPopup(new Rectangle(area.Right - 120, area.Bottom, 16, 16), pinned: true);
    }

    /// <summary>
    /// Tells the user about a crash in the previous run; clicking the balloon opens the report.
    /// </summary>
    private void ReportPreviousCrash()
    {
        var report = Crash.TakeUnreported();
        if (report is null)
        {
            return;
        }

        // The report file is opened in Notepad.
        _balloonClick = () => Open(report.FullName, "notepad.exe");
        _icon.ShowBalloonTip(
            15000,
            "BlueBat restarted after a problem",
            $"It closed unexpectedly at {report.CreationTime:HH:mm} on {report.CreationTime:d MMM}. Click to see the report.",
            ToolTipIcon.Info);
    }

    private void OnIconMouseUp(object? sender, MouseEventArgs e)
    {
        // Right clicks are left to the ContextMenuStrip attached to the icon.
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // Re-clicking while it is up closes it.
        if (_popup.Visible && _popup.Pinned)
        {
            _popup.HidePopup();
            return;
        }

        // The notification area has no usable rectangle of its own, so anchor around the cursor.
        var p = Cursor.Position;
        // A 16×16 box centred on the cursor: a click at (500, 1060) gives the rectangle from (492,
        // 1052) to (508, 1068).
        ShowPopup(new Rectangle(p.X - 8, p.Y - 8, 16, 16), pinned: true);
    }

    private void OnOverlayClicked(MouseButtons button, Rectangle bounds)
    {
        // Stops a pending hover show, so the list can't pop up again just after a click has dealt
        // with it.
        _showTimer.Stop();

        // Right opens the context menu, as the icon does; the device list never comes up from it.
        if (button == MouseButtons.Right)
        {
            _popup.HidePopup();
            ShowMenu();
            return;
        }

        // A pinned list closes on a second click; an unpinned hover list is replaced by a pinned
        // one at the same bounds.
        if (_popup.Visible && _popup.Pinned)
        {
            _popup.HidePopup();
            return;
        }
        ShowPopup(bounds, pinned: true);
    }

    /// <summary>
    /// The notification area icon's own menu, shown for the overlay too. <see cref="NotifyIcon"/>
    /// has no public way to do this, so it calls the private method it uses itself, and falls back
    /// to showing the menu at the cursor.
    /// </summary>
    private void ShowMenu()
    {
        // The method is looked up on every call. When the lookup finds nothing, the menu is shown
        // at the cursor instead.
        var method = typeof(NotifyIcon).GetMethod(
            "ShowContextMenu",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        if (method is not null)
        {
            method.Invoke(_icon, null);
            return;
        }

        _menu.Show(Cursor.Position);
    }

    /// <summary>
    /// Hovering the overlay opens the list after a short pause, so that a cursor sweeping across
    /// the taskbar doesn't flash it open; a click opens it at once.
    /// </summary>
    private void OnOverlayHover(bool inside, Rectangle bounds)
    {
        _overOverlay = inside;

        if (inside)
        {
            _hoverAnchor = bounds;
            _hideTimer.Stop();
            // A menu or list already open stays put.
            if (!_popup.Visible && !_menu.Visible)
            {
                // Stop then Start restarts the countdown, so the 350 ms pause counts from the
                // latest entry.
                _showTimer.Stop();
                _showTimer.Start();
            }
        }
        else
        {
            // Leaving cancels a pending show; the hide timer is restarted so its 300 ms count from
            // this exit.
            _showTimer.Stop();
            // Give the pointer a moment to reach the list.
            _hideTimer.Stop();
            _hideTimer.Start();
        }
    }

    private void ShowPopup(Rectangle anchor, bool pinned)
    {
        // The list is given the monitor's current devices and refresh time just before it is
        // shown, so it is never stale when it appears.
        _popup.SetDevices(_monitor.Devices, _monitor.LastRefresh);
        _popup.ShowAt(anchor, pinned);
    }

    /// <summary>
    /// Recomputes everything that depends on the device list. Min over nullable ints skips nulls
    /// and gives null for an empty or all-null list: levels 80, null and 35 give 35, and no devices
    /// gives null, which draws the no-level icon.
    /// </summary>
    private void UpdateUi()
    {
        var settings = AppSettings.Current;
        var all = _monitor.Devices;

        // The connected devices the user has not hidden, so the icon and tooltip agree with the
        // taskbar display.
        var shown = all
            .Where(d => d.ShowAsConnected && !settings.IsHidden(d.Address))
            .ToList();

        // The worst of what the user chose to show, rather than of everything.
        var lowest = shown.Select(d => d.Battery).Min();

        SetIcon(lowest);
        _icon.Text = BuildTooltip(shown, lowest);
        // The list, the notifier and the menu get every device, hidden and disconnected ones
        // included; only the icon and tooltip use the filtered set.
        _popup.SetDevices(all, _monitor.LastRefresh);
        _notifier.Check(all);

        // Rebuilt on every update; while the menu is open, this only marks it dirty.
        BuildMenu();
    }

    private void ApplySettings()
    {
        var settings = AppSettings.Current;
        // The refresh interval is pushed to the monitor on every settings change.
        _monitor.Interval = TimeSpan.FromSeconds(settings.RefreshSeconds);
        // The environment can turn the overlay off for a run; editing settings.json must not turn
        // it back on.
        if (_overlay.Enabled != settings.ShowOnTaskbar && !DebugFlags.NoOverlay)
        {
            _overlay.Enabled = settings.ShowOnTaskbar;
        }

        // The monitor reapplies the settings and the overlay redraws even when neither value above
        // changed, so edits such as names or hidden devices show at once.
        _monitor.Reapply();
        _overlay.Redraw();
    }

    private void SetIcon(int? percent)
    {
        // The render size follows the system's small icon width, so a DPI change also changes the
        // key and forces a redraw.
        var size = SystemInformation.SmallIconSize.Width;
        var scheme = $"{AppSettings.Current.LowPercent}/{AppSettings.Current.MediumPercent}";
        var light = DeviceIcons.IsLightTaskbar();

        // Re-drawing and recreating the icon on every poll would be wasteful.
        _lowest = percent;
        if (_renderedFor == (percent, size, scheme, light) && _currentIcon is not null)
        {
            return;
        }

        var icon = IconRenderer.Render(percent, size, light);
        // The new icon is assigned before the old one is disposed, so the notify icon never holds
        // a disposed icon.
        _icon.Icon = icon;
        _currentIcon?.Dispose();
        _currentIcon = icon;
        _renderedFor = (percent, size, scheme, light);
    }

    /// <summary>
    /// Lists shown devices by rising level, so levels 40, none and 90 give the order 40, 90, then
    /// the one without a level. The result is capped at TooltipMax: a longer text keeps its first
    /// 62 characters plus "…", 63 in all.
    /// </summary>
    private static string BuildTooltip(List<BtDevice> shown, int? lowest)
    {
        if (shown.Count == 0)
        {
            return "BlueBat: no connected devices";
        }

        // Lowest first, matching the icon badge. A device that reports no level sorts last.
        var lines = shown
            .OrderBy(d => d.Battery ?? int.MaxValue)
            .Select(d => $"{d.Name}: {d.BatteryText}{(d.Charging ? " (charging)" : "")}");
        var text = string.Join("\n", lines);
        // Lowest is null only when none of the shown devices reports a level, and a header line
        // then says so.
        if (lowest is null)
        {
            text = "No battery reported\n" + text;
        }
        if (text.Length > TooltipMax)
        {
            // Shortened here with a "…" so the cut is visible.
            return text[..(TooltipMax - 1)] + "…";
        }
        return text;
    }

    /// <summary>
    /// Rebuilds the context menu: the devices, the toggles, the options and the commands.
    /// </summary>
    private void BuildMenu()
    {
        // While the menu is open, this only marks it dirty.
        if (_menu.Visible)
        {
            // Changing the items while the menu is up would move them under the mouse, so this
            // waits for the Closed event.
            _menuDirty = true;
            return;
        }
        _menuDirty = false;

        var settings = AppSettings.Current;

        _menu.SuspendLayout();

        // The items are copied out before Clear, so each can still be disposed after it leaves the
        // collection.
        var oldItems = _menu.Items.Cast<ToolStripItem>().ToArray();
        _menu.Items.Clear();
        foreach (var item in oldItems)
        {
            item.Dispose();
        }

        var all = _monitor.Devices;
        // Devices are split by connection only; a hidden device still appears among the connected
        // ones, greyed by DeviceItem.
        var connected = all.Where(d => d.ShowAsConnected).ToList();
        var remembered = all.Where(d => !d.ShowAsConnected).ToList();

        // LastRefresh is null until the first read finishes, so the placeholder says devices are
        // still being read rather than that there are none.
        if (_monitor.LastRefresh is null)
        {
            _menu.Items.Add(new ToolStripMenuItem("Reading devices…") { Enabled = false });
        }
        else if (connected.Count == 0)
        {
            _menu.Items.Add(new ToolStripMenuItem("No connected devices") { Enabled = false });
        }

        foreach (var d in connected)
        {
            _menu.Items.Add(DeviceItem(d, dim: false));
        }

        // Devices that are paired but not connected, with their last known level.
        if (remembered.Count > 0)
        {
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add(new ToolStripMenuItem("Not connected (last known)") { Enabled = false });
            foreach (var d in remembered)
            {
                _menu.Items.Add(DeviceItem(d, dim: true));
            }
        }

        _menu.Items.Add(new ToolStripSeparator());
        // The overlay's status is appended only while it is enabled but not attached to the
        // taskbar.
        var overlayLabel = _overlay.Enabled && !_overlay.IsAttached
            ? $"Show on taskbar ({_overlay.Status})"
            : "Show on taskbar";
        _menu.Items.Add(Toggle(overlayLabel, settings.ShowOnTaskbar,
            v => v.ShowOnTaskbar = !v.ShowOnTaskbar));
        _menu.Items.Add(new ToolStripMenuItem("Start with Windows", null, (_, _) => ToggleStartup())
        {
            Checked = Startup.IsEnabledForThisExe,
        });

        var options = new ToolStripMenuItem("Options");
        options.DropDownItems.Add(Toggle("Device names on the taskbar", settings.ShowNames,
            v => v.ShowNames = !v.ShowNames));
        options.DropDownItems.Add(Toggle("Device icons", settings.ShowDeviceIcons,
            v => v.ShowDeviceIcons = !v.ShowDeviceIcons));
        options.DropDownItems.Add(Toggle($"Low-battery notifications (at {settings.LowPercent}%)", settings.LowBatteryNotifications,
            v => v.LowBatteryNotifications = !v.LowBatteryNotifications));
        options.DropDownItems.Add(Toggle("Read Bluetooth LE battery service directly", settings.GattFallback,
            v => v.GattFallback = !v.GattFallback));
        options.DropDownItems.Add(new ToolStripSeparator());
        options.DropDownItems.Add(new ToolStripMenuItem("Edit settings file…", null, (_, _) => Open(AppSettings.FilePath, "notepad.exe")));
        options.DropDownItems.Add(new ToolStripMenuItem("Open data folder", null, (_, _) => Open(Path.GetDirectoryName(Log.FilePath)!, null)));
        options.DropDownItems.Add(new ToolStripSeparator());
        options.DropDownItems.Add(new ToolStripMenuItem(
            $"BlueBat {Crash.Version}{(Installer.IsInstalledCopy ? "" : " (not installed)")}")
        { Enabled = false });
        _menu.Items.Add(options);

        // Shows the time of the last finished read, when there has been one.
        var refresh = _monitor.LastRefresh is { } t ? $"Refresh (last {t:HH:mm:ss})" : "Refresh";
        _menu.Items.Add(new ToolStripMenuItem(refresh, null, async (_, _) => await _monitor.RefreshAsync()));
        _menu.Items.Add(new ToolStripMenuItem("Open log", null, (_, _) =>
        {
            // When the log file doesn't exist yet, a line is written first, before the file is
            // opened.
            if (!File.Exists(Log.FilePath))
            {
                Log.Write("Log opened.");
            }
            Open(Log.FilePath, null);
        }));

        // Offered only for a copy that is not installed and can install itself.
        if (!Installer.IsInstalledCopy && Installer.CanInstallFromHere && Environment.ProcessPath is { } self)
        {
            // Starts this executable again with "--install".
            _menu.Items.Add(new ToolStripMenuItem("Install BlueBat…", null,
                (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(self, "--install") { UseShellExecute = false })));
        }
        _menu.Items.Add(new ToolStripMenuItem("Exit", null, (_, _) => ExitThread()));

        _menu.ResumeLayout();
    }

    /// <summary>
    /// The tick reflects the settings when the menu was built; clicking passes flip to
    /// AppSettings.Update, which inverts that setting on the object it gets.
    /// </summary>
    private static ToolStripMenuItem Toggle(string text, bool on, Action<AppSettings> flip) =>
        new(text, null, (_, _) => AppSettings.Update(flip)) { Checked = on };

    private ToolStripMenuItem DeviceItem(BtDevice d, bool dim)
    {
        var hidden = AppSettings.Current.IsHidden(d.Address);
        var battery = d.BatteryText + (d.Charging ? " ⚡" : "");
        var item = new ToolStripMenuItem($"{d.Name}  —  {battery}")
        {
            Image = DeviceImage(d.Kind, d.IsUsbReceiver, dim ? IconRenderer.Grey : IconRenderer.ColorFor(d.Battery)),
        };
        // Grey text marks a device that is either not connected or hidden from the taskbar.
        if (dim || hidden)
        {
            item.ForeColor = SystemColors.GrayText;
        }

        var info = new List<string> { DeviceIcons.KindText(d.Kind), d.TransportText };
        if (d.Charging)
        {
            info.Add("charging");
        }
        item.DropDownItems.Add(new ToolStripMenuItem(string.Join(" · ", info)) { Enabled = false });
        item.DropDownItems.Add(new ToolStripMenuItem(d.AddressText) { Enabled = false });

        item.DropDownItems.Add(new ToolStripSeparator());
        // The address is copied to a local so the click handlers keep it after the menu is
        // rebuilt.
        var address = d.Address;
        item.DropDownItems.Add(new ToolStripMenuItem("Show on taskbar", null, (_, _) => AppSettings.Update(v =>
        {
            // RemoveAll ignores case and returns how many entries it removed. Zero means the
            // address wasn't hidden, so it is added; otherwise removing it unhides the device.
            // Either way, one click flips the state.
            if (v.HiddenDevices.RemoveAll(c => c.Equals(address, StringComparison.OrdinalIgnoreCase)) == 0)
            {
                v.HiddenDevices.Add(address);
            }
        })) { Checked = !hidden });
        item.DropDownItems.Add(new ToolStripMenuItem("Rename…", null, (_, _) => Rename(address, d.Name)));
        return item;
    }

    private void ToggleStartup()
    {
        try
        {
            // With no ProcessPath, nothing is enabled. Failures are logged, and the menu is
            // rebuilt either way so its tick shows the real state.
            if (Startup.IsEnabledForThisExe)
            {
                Startup.Disable();
            }
            else if (Environment.ProcessPath is { } exe)
            {
                Startup.Enable(exe);
            }
        }
        catch (Exception ex)
        {
            Log.Write($"Start with Windows not changed: {ex.Message}");
        }
        BuildMenu();
    }

    /// <summary>
    /// Stores a user-chosen name for a device. Renaming back to the device's own name, or to
    /// nothing, removes the entry rather than storing a duplicate of it.
    /// </summary>
    private void Rename(string address, string current)
    {
        // The monitor's own name for the address is preferred; the shown name is the fallback.
        var original = _monitor.OriginalName(address) ?? current;
        using var dialog = new RenameDialog(original, current);
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        var value = dialog.Value;
        AppSettings.Update(v =>
        {
            // An empty name or the original name removes the override: renaming "Mouse" back to
            // "Mouse" deletes the entry instead of storing it.
            if (value.Length == 0 || value == original)
            {
                v.Names.Remove(address);
            }
            else
            {
                v.Names[address] = value;
            }
        });
    }

    /// <summary>Device glyphs for the context menu, cached per kind, receiver flag and colour.</summary>
    private static readonly Dictionary<(DeviceKind Kind, bool Usb, Color Color), Bitmap> Images = new();

    private static Bitmap DeviceImage(DeviceKind kind, bool usb, Color color)
    {
        if (Images.TryGetValue((kind, usb, color), out var existing))
        {
            return existing;
        }

        var bmp = new Bitmap(16, 16);
        // The bitmap is cached first and drawn in place afterwards; the cache holds the same
        // object.
        Images[(kind, usb, color)] = bmp;

        using var g = Graphics.FromImage(bmp);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var font = new Font(DeviceIcons.FontFamily, 14f, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(color);
        // A 14-pixel glyph is drawn one pixel down in the 16×16 bitmap, with typographic format so
        // no extra padding shifts it.
        g.DrawString(DeviceIcons.Glyph(kind, usb).ToString(), font, brush, 0, 1, StringFormat.GenericTypographic);
        return bmp;
    }

    /// <summary>
    /// With no app, the shell opens the path by its association; otherwise the app starts with the
    /// quoted path as its argument. Failures are logged and never thrown to the menu click.
    /// </summary>
    private static void Open(string path, string? app)
    {
        try
        {
            var info = app is null
                ? new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }
                : new System.Diagnostics.ProcessStartInfo(app, $"\"{path}\"") { UseShellExecute = true };
            System.Diagnostics.Process.Start(info)?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Write($"Could not open {path}: {ex.Message}");
        }
    }

    protected override void ExitThreadCore()
    {
        // SystemEvents is static and keeps its subscribers, so the handler is removed first.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        _showTimer.Dispose();
        _hideTimer.Dispose();
        _popup.Dispose();
        _overlay.Dispose();
        // The icon is hidden before it is disposed, so it leaves the notification area.
        _icon.Visible = false;
        _icon.Dispose();
        _monitor.Dispose();
        _menu.Dispose();
        _currentIcon?.Dispose();
        base.ExitThreadCore();
    }
}
