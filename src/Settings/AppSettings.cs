/*
 * Holds the user's preferences as one shared Current instance, which Initialize loads from the
 * JSON file (or writes out as defaults) and Update changes and saves. A file watcher and a short
 * UI timer debounce outside edits: each watcher event restarts the timer, and on its tick Load
 * rereads the file and raises Changed only when the text differs from what was last read or
 * written and parses. Normalize runs on every loaded or updated instance, so consumers see clamped
 * ranges and a case-insensitive Names map. Initialize must run on a thread with a synchronization
 * context, or later edits to the file are never reloaded.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BlueBat.Settings;

internal sealed class AppSettings
{
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BlueBat", "settings.json");

    /// <summary>
    /// Load replaces this whole instance, while Update changes it in place.
    /// </summary>
    public static AppSettings Current { get; private set; } = new();

    public static event EventHandler? Changed;

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    private static FileSystemWatcher? _watcher;
    private static System.Windows.Forms.Timer? _reloadTimer;
    /// <summary>
    /// Text of the file as last loaded or saved; Load compares against it, so the app's own writes
    /// and edits that leave the text unchanged cause no reload.
    /// </summary>
    private static string? _lastText;

    public int RefreshSeconds { get; set; } = 60;
    public int LowPercent { get; set; } = 20;
    public int MediumPercent { get; set; } = 60;
    public bool ShowOnTaskbar { get; set; } = true;
    public bool ShowDeviceIcons { get; set; } = true;
    public bool ShowNames { get; set; } = true;
    public bool LowBatteryNotifications { get; set; } = true;
    public bool GattFallback { get; set; } = true;
    public List<string> HiddenDevices { get; set; } = [];
    public Dictionary<string, string> Names { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public bool IsHidden(string id) =>
        HiddenDevices.Contains(id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A custom name wins when it is set and not blank, and it is trimmed: Names["dev1"] = "  Mouse
    /// " gives "Mouse", while "   " falls back to the given name.
    /// </summary>
    public string DisplayName(string id, string name) =>
        Names.TryGetValue(id, out var named) && !string.IsNullOrWhiteSpace(named)
            ? named.Trim() : name;

    public static void Initialize()
    {
        if (File.Exists(FilePath)) Load();
        else Save();

        try
        {
            // Created on the UI thread, so Tick and Changed fire there; after 300 ms with no
            // further file event, a single reload runs.
            _reloadTimer = new System.Windows.Forms.Timer { Interval = 300 };
            _reloadTimer.Tick += (_, _) => { _reloadTimer.Stop(); if (Load()) Changed?.Invoke(null, EventArgs.Empty); };
            var ctx = System.Threading.SynchronizationContext.Current;
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(FilePath)!, Path.GetFileName(FilePath))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            // Watcher events arrive on pool threads, so the timer is touched only through the
            // captured context; with no context the edit is ignored.
            FileSystemEventHandler onChange = (_, _) => ctx?.Post(_ =>
            {
                _reloadTimer.Stop();     // restart the timer while the write is still finishing
                _reloadTimer.Start();
            }, null);
            _watcher.Changed += onChange;
            _watcher.Created += onChange;
            // Editors that save to a temporary file and rename it onto settings.json still trigger
            // the reload.
            _watcher.Renamed += (s, e) => onChange(s, e);
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            Log.Write("Settings watcher failed: " + ex.Message);
        }
    }

    private static bool Load()
    {
        string text;
        try
        {
            text = ReadShared(FilePath);
        }
        catch (Exception ex)
        {
            Log.Write("Settings not read: " + ex.Message);
            return false;
        }
        if (text == _lastText) return false;
        try
        {
            // A file holding only null yields the defaults rather than a null Current.
            var loaded = JsonSerializer.Deserialize<AppSettings>(text, Json) ?? new AppSettings();
            loaded.Normalize();
            Current = loaded;
            _lastText = text;
            Log.Write("Settings loaded.");
            return true;
        }
        catch (JsonException ex)
        {
            // Invalid JSON in the file does not crash the app — the last valid settings remain.
            Log.Write("Settings file has an error, keeping the previous settings: " + ex.Message);
            return false;
        }
    }

    public static void Update(Action<AppSettings> change)
    {
        // Current is changed before Normalize runs, and listeners are told about the change even
        // if Save fails below.
        change(Current);
        Current.Normalize();
        Save();
        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var text = JsonSerializer.Serialize(Current, Json);
            // Set before writing, so when the watcher reloads this very write it finds the same
            // text and does nothing.
            _lastText = text;
            File.WriteAllText(FilePath, text);
        }
        catch (Exception ex)
        {
            Log.Write("Settings not saved: " + ex.Message);
        }
    }

    private void Normalize()
    {
        RefreshSeconds = Math.Clamp(RefreshSeconds, 5, 3600);
        LowPercent = Math.Clamp(LowPercent, 0, 100);
        // Medium never drops below Low: Low 30 with Medium 10 becomes 30 and 30, and Low 150
        // becomes 100, which pulls Medium up to 100.
        MediumPercent = Math.Clamp(MediumPercent, LowPercent, 100);
        HiddenDevices ??= [];
        // Rebuilt with an ignore-case comparer because a dictionary that comes from JSON may not
        // have one, and DisplayName relies on it. Of keys that differ only in case, the last wins.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in Names ?? []) names[pair.Key] = pair.Value;
        Names = names;
    }

    /// <summary>
    /// Reads the file even while it is open for writing — `File.ReadAllText` throws
    /// as long as an editor holds the file, so saved settings would never be loaded.
    /// </summary>
    private static string ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
