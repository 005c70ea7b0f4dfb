/*
 * Keeps the latest taskbar zone edges for each taskbar window handle, refreshed by walking each
 * taskbar's UI Automation tree on a pool thread. Request starts at most one walk at a time; a
 * request made during a walk sets a flag, and that flag triggers one more walk when the current
 * one ends. Each walk drops entries for windows no longer listed and replaces entries whose edges
 * changed, then posts Changed to the UI context so readers call Get again. Outside Windows 11
 * nothing is probed and Get returns null.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Windows.Automation;

namespace BlueBat.Overlay;

/// <summary>
/// Zone edges of the Windows 11 taskbar (tray, Widgets, task buttons), in pixels from the
/// left edge of the taskbar; a value is null when that zone was not found.
/// </summary>
internal sealed record TaskbarLayout(
    /// <summary>Leftmost edge of the tray, in pixels from the beginning of the taskbar strip.</summary>
    int? TrayLeft,
    /// <summary>Left edge of the Widgets button when it sits in the right half of the taskbar.</summary>
    int? WidgetsLeft,
    /// <summary>Rightmost edge of the task buttons (Start, Task View, Search, apps).</summary>
    int? TasksRight);

/// <summary>
/// Reads the zone edges of the Windows 11 taskbar from the UI Automation tree.
/// The walk lasts a few milliseconds and must not run on the UI thread, hence the thread pool.
/// </summary>
internal sealed class LayoutProbe : IDisposable
{
    /// <summary>
    /// Captured on the constructing thread, where Changed is later raised; if that thread has no
    /// context, a new Windows Forms context is used.
    /// </summary>
    private readonly SynchronizationContext _ui = SynchronizationContext.Current
        ?? new WindowsFormsSynchronizationContext();
    private readonly ConcurrentDictionary<nint, TaskbarLayout> _layouts = new();
    /// <summary>
    /// Set to 1 while a walk runs; Interlocked.Exchange sets and tests it in one step, so two
    /// callers cannot both start a walk.
    /// </summary>
    private int _running;
    /// <summary>
    /// Collapses any number of requests made during a walk into one follow-up walk.
    /// </summary>
    private int _pending;
    /// <summary>The taskbar list of the latest request made during a walk.</summary>
    private IReadOnlyList<(nint Taskbar, Native.RECT Rect)>? _pendingTaskbars;
    private bool _disposed;

    public event EventHandler? Changed;

    public TaskbarLayout? Get(nint taskbar) =>
        _layouts.TryGetValue(taskbar, out var layout) ? layout : null;

    public void Request(IReadOnlyList<(nint Taskbar, Native.RECT Rect)> taskbars)
    {
        if (_disposed || !TaskbarLocator.IsWindows11) return;
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            _pendingTaskbars = taskbars;
            Interlocked.Exchange(ref _pending, 1);
            return;
        }
        Task.Run(() =>
        {
            var changed = false;
            try
            {
                // Drop layouts of taskbars that no longer exist.
                foreach (var key in _layouts.Keys)
                    if (!taskbars.Any(t => t.Taskbar == key)) _layouts.TryRemove(key, out _);
                foreach (var (taskbar, rect) in taskbars)
                {
                    var layout = Read(taskbar, rect);
                    if (layout is null) continue;           // unreadable — keep the previous one
                    // Records compare by value, so a layout that has not changed is neither logged
                    // nor reported.
                    if (!_layouts.TryGetValue(taskbar, out var old) || old != layout)
                    {
                        Log.Write($"Taskbar {taskbar:X} layout: {layout}");
                        _layouts[taskbar] = layout;
                        changed = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Layout probe failed: " + ex.Message);
            }
            finally
            {
                // Cleared before the follow-up check so that the repeated Request below can start
                // its own walk.
                Interlocked.Exchange(ref _running, 0);
            }
            if (changed && !_disposed) _ui.Post(_ => Changed?.Invoke(this, EventArgs.Empty), null);
            // The follow-up walk takes the list of the latest request made during this walk.
            if (Interlocked.Exchange(ref _pending, 0) == 1) Request(_pendingTaskbars ?? taskbars);
        });
    }

    /// <summary>
    /// Reads the edges of the three zones from the taskbar's automation tree. The element names are
    /// in the user's locale, but the class and ID are stable across versions.
    /// </summary>
    private static TaskbarLayout? Read(nint hwnd, Native.RECT rect)
    {
        if (!Native.IsWindow(hwnd)) return null;             // taskbar window is gone
        var elements = AutomationElement.FromHandle(hwnd)
            .FindAll(TreeScope.Subtree, Condition.TrueCondition);
        int? trayLeft = null, widgetsLeft = null, tasksRight = null;
        // A screen coordinate, compared with the unshifted bounds.Left: for a taskbar from 0 to
        // 1920 the middle is 960, so a Widgets button at 1500 counts as a zone of its own.
        var taskbarMid = rect.Left + rect.Width / 2;
        foreach (AutomationElement element in elements)
        {
            AutomationElement.AutomationElementInformation current;
            // Elements can vanish between FindAll and the reading of their properties; those
            // elements are skipped.
            try { current = element.Current; }
            catch (ElementNotAvailableException) { continue; }
            var bounds = current.BoundingRectangle;
            if (bounds.IsEmpty || bounds.Width <= 0) continue;
            // Shifted to the taskbar's left edge: with rect.Left at 1920 on a second monitor, an
            // element at 2000 gives 80.
            var left = (int)bounds.Left - rect.Left;
            var right = (int)bounds.Right - rect.Left;
            var className = current.ClassName ?? "";
            var id = current.AutomationId ?? "";
            if (className.StartsWith("SystemTray.", StringComparison.Ordinal))
            {
                // The tray's left edge is the smallest left edge among all of its elements.
                trayLeft = Math.Min(trayLeft ?? int.MaxValue, left);
            }
            else if (id.Contains("Widgets", StringComparison.OrdinalIgnoreCase))
            {
                // In the right half the Widgets button is a zone of its own;
                // in the left half it sits among the task buttons.
                if (bounds.Left > taskbarMid) widgetsLeft = left;
                else tasksRight = Math.Max(tasksRight ?? 0, right);
            }
            else if (className == "Taskbar.TaskListButtonAutomationPeer" ||
                     id is "StartButton" or "TaskViewButton" or "CopilotButton" ||
                     id.Contains("Search", StringComparison.OrdinalIgnoreCase))
            {
                tasksRight = Math.Max(tasksRight ?? 0, right);
            }
        }
        // Zones that matched no element stay null; only a missing window makes the whole result
        // null.
        return new TaskbarLayout(trayLeft, widgetsLeft, tasksRight);
    }

    public void Dispose()
    {
        // Only blocks new requests and the posting of Changed; a walk that is already running
        // still finishes.
        _disposed = true;
    }
}
