/*
 * Reads the device list on a timer and on request, and keeps the last result. Each read runs the
 * Bluetooth and vendor HID readers off the UI thread and merges their lists; Reapply then puts the
 * user's names on that list, sorts it as the readers do, and raises Changed on the UI thread. A
 * failed read is logged and the previous list stays.
 */
using BlueBat.Hid;
using BlueBat.Settings;

namespace BlueBat.Battery;

internal sealed class DeviceMonitor : IDisposable
{
    private readonly System.Windows.Forms.Timer _timer = new();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>The last read as the readers returned it, before any rename.</summary>
    private IReadOnlyList<BtDevice> _read = [];
    /// <summary>The read in progress; a refresh asked for meanwhile waits for it instead.</summary>
    private Task? _reading;

    /// <summary>Raised on the UI thread after each read and each Reapply.</summary>
    public event EventHandler? Changed;

    public IReadOnlyList<BtDevice> Devices { get; private set; } = [];

    /// <summary>When the last read finished; null before the first.</summary>
    public DateTime? LastRefresh { get; private set; }

    public DeviceMonitor(TimeSpan interval)
    {
        Interval = interval;
        _timer.Tick += async (_, _) => await RefreshAsync();
    }

    /// <summary>Setting it restarts the wait for the next read.</summary>
    public TimeSpan Interval
    {
        get => TimeSpan.FromMilliseconds(_timer.Interval);
        set => _timer.Interval = (int)Math.Max(1, value.TotalMilliseconds);
    }

    /// <summary>Reads at once, then on every interval.</summary>
    public void Start()
    {
        _timer.Start();
        _ = RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        if (_reading is { } running)
        {
            await running;
            return;
        }
        try
        {
            _reading = ReadAsync();
            await _reading;
        }
        finally
        {
            _reading = null;
        }
    }

    private async Task ReadAsync()
    {
        var gattFallback = AppSettings.Current.GattFallback;
        try
        {
            // The readers block on device IO, so both run on the pool; the await comes back to
            // the caller's (UI) thread.
            _read = await Task.Run(async () =>
            {
                var bluetooth = await BatteryReader.ReadAsync(gattFallback, _stop.Token).ConfigureAwait(false);
                return (IReadOnlyList<BtDevice>)[.. bluetooth, .. VendorReader.Read()];
            });
            LastRefresh = DateTime.Now;
        }
        catch (Exception ex) when (!_stop.IsCancellationRequested)
        {
            Log.Write("Device read failed, keeping the last list: " + ex.Message);
            return;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        Reapply();
    }

    /// <summary>Applies the current names to the last read, without reading again.</summary>
    public void Reapply()
    {
        var settings = AppSettings.Current;
        Devices = _read
            .Select(d => d with { Name = settings.DisplayName(d.Address, d.Name) })
            .OrderByDescending(d => d.ShowAsConnected)
            .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The name the device itself reported, before any rename; null when it isn't listed.</summary>
    public string? OriginalName(string address) =>
        _read.FirstOrDefault(d => d.Address.Equals(address, StringComparison.OrdinalIgnoreCase))?.Name;

    public void Dispose()
    {
        _stop.Cancel();
        _timer.Dispose();
    }
}
