/*
 * Keeps one overlay per horizontal taskbar in step with the taskbars that TaskbarLocator reports,
 * the devices the monitor lists and the taskbar theme. Nearly every trigger ends in Tick: the
 * one-second timer, device and probe changes, a debounced WinEvent hook on the taskbar's thread,
 * and shell broadcasts caught by the hidden host window. Tick drops overlays that are dead or have
 * gone missing for too long, attaches new ones, tracks the theme, and passes devices and probe
 * results to each overlay. Both dictionaries are keyed by taskbar handle and shared by these
 * callbacks, which arrive through Forms timers and window messages.
 */
using BlueBat.Battery;
using BlueBat.Settings;
using Microsoft.Win32;

namespace BlueBat.Overlay;

/// <summary>Keeps <see cref="TaskbarOverlay"/> windows attached to every usable taskbar.</summary>
internal sealed class OverlayController : IDisposable
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const uint WinEventFlags = 2;  // WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS
    private readonly DeviceMonitor _monitor;
    private readonly LayoutProbe _probe = new();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    /// <summary>
    /// Restarted on every relevant window event, so a burst of moves collapses into one Tick and
    /// one forced probe 400 ms after the last event.
    /// </summary>
    private readonly System.Windows.Forms.Timer _debounce = new() { Interval = 400 };
    private readonly Dictionary<nint, TaskbarOverlay> _overlays = new();
    /// <summary>
    /// Counts consecutive Tick calls in which a taskbar with an overlay was not found; it goes back
    /// to 0 as soon as the taskbar is seen again.
    /// </summary>
    private readonly Dictionary<nint, int> _notReady = new();
    private readonly HostWindow _host;
    private const int NotReadyLimit = 5;
    private DateTime _lastProbe = DateTime.MinValue;
    /// <summary>
    /// Held in a field so the delegate given to SetWinEventHook stays referenced, and is not
    /// collected, for as long as the hooks exist.
    /// </summary>
    private readonly Native.WinEventProc _hookProc;
    private nint _hook;
    private nint _hookShowHide;
    private uint _hookThread;
    private bool _enabled = true;
    private string _status = "starting";
    /// <summary>
    /// Keys already logged by LogOnce; each key includes the taskbar handle, so each skipped
    /// taskbar is reported once per run.
    /// </summary>
    private readonly HashSet<string> _logged = new();
    private bool? _lastLight;

    public event Action<MouseButtons, Rectangle>? Clicked;
    public event Action<bool, Rectangle>? Hover;
    public event EventHandler? StatusChanged;

    public bool IsAttached => _overlays.Values.Any(o => o.IsAlive);
    public string Status => _status;

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            // Turning the overlay back on calls Tick at once, and Tick sets the hook up again
            // through EnsureHook.
            if (value) Tick();
            else { DetachAll("turned off"); Unhook(); }
        }
    }

    public OverlayController(DeviceMonitor monitor)
    {
        _monitor = monitor;
        // A debug flag can start the controller disabled; the timer still runs, but Tick returns
        // early until Enabled is set.
        _enabled = !DebugFlags.NoOverlay;
        _monitor.Changed += (_, _) => Tick();
        _probe.Changed += (_, _) => Tick();
        _hookProc = OnWinEvent;
        _host = new HostWindow(this);
        _timer.Tick += (_, _) => Tick();
        // Stops itself before working, so a single Start leads to one Tick, not one every 400 ms.
        _debounce.Tick += (_, _) => { _debounce.Stop(); Tick(); RequestProbe(force: true); };
        _timer.Start();
        // Runs once at construction so overlays appear without waiting for the first timer tick.
        Tick();
    }

    /// <summary>Reconcile overlays with the current taskbars and current battery data.</summary>
    private void Tick()
    {
        if (!_enabled) return;
        try
        {
            var taskbars = TaskbarLocator.FindAll();

            // Drop overlays that no longer match a layout we want — taskbar gone, or not ready
            // for long enough to be the result of a race rather than a real change.
            foreach (var (hwnd, overlay) in _overlays.ToList())
            {
                bool exists = taskbars.Any(t => t.Taskbar == hwnd);
                // A missing taskbar counts up one per Tick; with NotReadyLimit 5, a taskbar absent
                // on five Ticks in a row (counts 1 to 5) loses its overlay at the fifth, while a
                // dead overlay, a destroyed taskbar window or a taskbar turned vertical is removed
                // at once.
                _notReady[hwnd] = exists ? 0 : _notReady.GetValueOrDefault(hwnd) + 1;
                if (!overlay.IsAlive || !Native.IsWindow(hwnd) || _notReady[hwnd] >= NotReadyLimit
                    || taskbars.Any(t => t.Taskbar == hwnd && !t.IsHorizontal))
                {
                    overlay.Dispose();
                    _overlays.Remove(hwnd);
                    _notReady.Remove(hwnd);
                    Log.Write($"Overlay removed from taskbar {hwnd:X}.");
                }
            }

            if (taskbars.Count == 0)
            {
                SetStatus(TaskbarLocator.PrimaryExists ? "tray area not found" : "taskbar not found");
                return;
            }
            // The hook follows the first taskbar in the list; EnsureHook only hooks again when
            // that taskbar's thread changes.
            EnsureHook(taskbars[0].Taskbar);

            // Theme and work area can change without a window event we will see.
            // Recompute the light-theme flag on ticks.
            bool light = IsLightTaskbar();
            // True on the first Tick, because _lastLight starts null, and on each later Tick where
            // the registry value has flipped; existing overlays are then invalidated so they
            // repaint in the new colours.
            if (_lastLight is not bool lightWas || lightWas != light)
            {
                foreach (var o in _overlays.Values) o.Invalidate();
                _lastLight = light;
            }

            AppSettings s = AppSettings.Current;
            // Only devices marked as connected and not hidden in settings go to the overlays.
            var shown = _monitor.Devices.Where(d => d.ShowAsConnected && !s.IsHidden(d.Address)).ToList();

            foreach (var tb in taskbars)
            {
                if (!tb.IsHorizontal) { LogOnce("vertical:" + tb.Taskbar, "Vertical taskbar: not supported yet, skipped."); continue; }
                if (!_overlays.TryGetValue(tb.Taskbar, out var existing))
                {
                    // On Windows 10 only the primary taskbar gets an overlay.
                    if (!TaskbarLocator.IsWindows11 && !tb.IsPrimary)
                    { LogOnce("w10sec:" + tb.Taskbar, "Windows 10 secondary taskbar: not supported yet, skipped."); continue; }
                    // Attach returns null if the overlay could not be created; that taskbar is
                    // retried on the next Tick.
                    existing = Attach(tb);
                    if (existing == null) continue;
                }
                // Every Tick, every overlay gets the current taskbar info, that taskbar's latest
                // probe result, the shown devices and the theme flag.
                existing.Update(tb, _probe.Get(tb.Taskbar), shown, light);
            }

            SetStatus(IsAttached ? "on the taskbar" : "could not attach");
            // Not forced, so while overlays exist this probes at most once every 30 seconds.
            RequestProbe(force: false);
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed, so the timer and events keep calling Tick.
            Log.Write("Overlay tick failed: " + ex);
        }
    }

    /// <summary>Force a repaint everywhere, e.g. after changing a display setting.</summary>
    public void Redraw()
    {
        foreach (var o in _overlays.Values) o.Invalidate();
        Tick();
    }

    private TaskbarOverlay? Attach(TaskbarInfo tb)
    {
        try
        {
            var overlay = new TaskbarOverlay(tb);
            // Click and hover events are passed on with the overlay's screen bounds at the moment
            // they are raised.
            overlay.Clicked += b => Clicked?.Invoke(b, overlay.ScreenBounds);
            overlay.Hover += h => Hover?.Invoke(h, overlay.ScreenBounds);
            _overlays[tb.Taskbar] = overlay;
            Log.Write($"Overlay attached to {(tb.IsPrimary ? "primary" : "secondary")} taskbar {tb.Taskbar:X} {tb.TaskbarRect}, tray {tb.TrayNotifyRect}, dpi {tb.Dpi}, Windows {(TaskbarLocator.IsWindows11 ? "11" : "10")}.");
            // A new overlay gets a probe at once rather than waiting out the 30-second interval.
            RequestProbe(force: true);
            return overlay;
        }
        catch (Exception ex)
        {
            Log.Write("Overlay attach failed: " + ex.Message);
            return null;
        }
    }

    private static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(30);

    private void RequestProbe(bool force)
    {
        if (DebugFlags.NoProbe) return;
        // Unforced calls within 30 seconds of the last probe do nothing; the time is stamped even
        // if no window rectangles can be read.
        if (!force && DateTime.UtcNow - _lastProbe < ProbeInterval) return;
        _lastProbe = DateTime.UtcNow;
        // Pairs each overlaid taskbar handle with its current screen rectangle and drops any
        // handle for which GetWindowRect fails.
        var items = _overlays.Keys.Select(h => (tb: h, ok: Native.GetWindowRect(h, out var r), r)).Where(t => t.ok).Select(t => (t.tb, t.r)).ToList();
        if (items.Count > 0)
            _probe.Request(items);
    }

    private void EnsureHook(nint taskbar)
    {
        if (DebugFlags.NoHook) return;
        // Hook only the taskbar's own thread and process.
        uint threadId = Native.GetWindowThreadProcessId(taskbar, out uint pid);
        // Explorer restarting puts the taskbar on a new thread, so a changed thread id means the
        // hooks are replaced.
        if (_hook != IntPtr.Zero && threadId == _hookThread) return;
        Unhook();
        _hook = Native.SetWinEventHook(Native.EVENT_OBJECT_LOCATIONCHANGE, Native.EVENT_OBJECT_LOCATIONCHANGE,
            IntPtr.Zero, _hookProc, pid, threadId, WinEventFlags);
        // SHOW through HIDE is one event range, so this second hook covers both show and hide.
        _hookShowHide = Native.SetWinEventHook(Native.EVENT_OBJECT_SHOW, Native.EVENT_OBJECT_HIDE,
            IntPtr.Zero, _hookProc, pid, threadId, WinEventFlags);
        _hookThread = threadId;
        if (_hook == IntPtr.Zero)
            Log.Write("SetWinEventHook failed; relying on the 1-second timer.");
    }

    private void OnWinEvent(nint hook, uint eventType, nint hWnd, int idObject, int idChild, uint thread, uint time)
    {
        // Only whole-window events count, and events for the overlays' own windows are ignored so
        // that moving an overlay does not schedule another check.
        if (idObject != Native.OBJID_WINDOW || hWnd == IntPtr.Zero) return;
        bool relevant = eventType is Native.EVENT_OBJECT_SHOW or Native.EVENT_OBJECT_HIDE
            or Native.EVENT_OBJECT_LOCATIONCHANGE;
        if (!relevant) return;
        foreach (var o in _overlays.Values)
            if (o.Handle == hWnd) return;
        ScheduleLayoutCheck();
    }

    /// <summary>Trigger for layout recovery, e.g. a shell-hook message.</summary>
    private void ScheduleLayoutCheck()
    {
        // Stop then Start restarts the 400 ms wait from now.
        _debounce.Stop();
        _debounce.Start();
    }

    private void Unhook()
    {
        if (_hook != IntPtr.Zero) Native.UnhookWinEvent(_hook);
        if (_hookShowHide != IntPtr.Zero) Native.UnhookWinEvent(_hookShowHide);
        // Clearing the thread id makes the next EnsureHook call hook again.
        _hook = _hookShowHide = IntPtr.Zero;
        _hookThread = 0;
    }

    private void DetachAll(string reason)
    {
        if (_overlays.Count > 0) Log.Write("Overlays detached: " + reason + ".");
        foreach (var o in _overlays.Values) o.Dispose();
        _overlays.Clear();
        // The detach reason becomes the status, for example "turned off".
        SetStatus(reason);
    }

    private void SetStatus(string status)
    {
        // StatusChanged fires only when the text changes, so ticks that repeat a status raise
        // nothing.
        if (_status == status) return;
        _status = status;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    private void LogOnce(string key, string message)
    {
        if (_logged.Add(key)) Log.Write(message);
    }

    private static bool IsLightTaskbar()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        // A missing key, a missing value or a non-integer value all count as a dark taskbar.
        return key?.GetValue("SystemUsesLightTheme") is int v && v != 0;
    }

    public void Dispose()
    {
        // The timers go first so no Tick runs while hooks, probe and overlays are torn down.
        _timer.Dispose();
        _debounce.Dispose();
        Unhook();
        _probe.Dispose();
        foreach (var o in _overlays.Values) o.Dispose();
        _overlays.Clear();
        _host.Release();
    }

    /// <summary>Receives shell broadcasts: Explorer restart, shell-hook notifications and setting or display changes.</summary>
    private sealed class HostWindow : NativeWindow
    {
        private static readonly uint TaskbarCreated = Native.RegisterWindowMessage("TaskbarCreated");
        private static readonly uint ShellHook = Native.RegisterWindowMessage("SHELLHOOK");
        private readonly OverlayController _owner;

        public HostWindow(OverlayController owner)
        {
            _owner = owner;
            // The host window has no parent and exists only to receive broadcasts and shell-hook
            // messages.
            CreateHandle(new CreateParams { Caption = "BlueBat host", ExStyle = Native.WS_EX_TOOLWINDOW });
            if (!Native.RegisterShellHookWindow(Handle)) Log.Write("RegisterShellHookWindow failed.");
        }

        public void Release()
        {
            if (Handle == IntPtr.Zero) return;
            Native.DeregisterShellHookWindow(Handle);
            // DestroyWindow rather than DestroyHandle, which Mono only supports for a control's window.
            Native.DestroyWindow(Handle);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == ShellHook)
            {
                // The low 15 bits hold the shell-hook code; the high bit is masked off so flagged
                // variants match the same codes.
                int code = (int)(m.WParam.ToInt64() & 0x7FFF);
                if (code is 1 or 2 or 13)  // window created/destroyed/replaced: layout may have shifted
                    _owner.ScheduleLayoutCheck();
            }
            else if (m.Msg == TaskbarCreated)
            {
                Log.Write("TaskbarCreated received.");
                // TaskbarCreated is broadcast when Explorer rebuilds the taskbar, so Tick runs at
                // once instead of waiting out the debounce.
                _owner.Tick();
            }
            else if (m.Msg is 0x1A /* WM_SETTINGCHANGE */ or 0x7E /* WM_DISPLAYCHANGE */)
            {
                // Theme flip, DPI change, or resolution change — repaint regardless of
                // whether the taskbar itself moved.
                foreach (var o in _owner._overlays.Values) o.Invalidate();
                _owner.Tick();
                // Forced so the probe reflects the new resolution or DPI straight away.
                _owner.RequestProbe(force: true);
            }
            base.WndProc(ref m);
        }
    }
}
