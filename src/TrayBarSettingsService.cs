using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TrayBar;

/// <summary>
/// Owns the config: loads it from config.json at start, and saves it shortly after changes, once
/// for a burst of them. The folder also holds the icon cache and the log.
/// </summary>
public sealed class TrayBarSettingsService
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly object _saveGate = new();
    private readonly Timer _saveTimer;
    /// <summary>
    /// The context the service was made on (the UI thread in the app), so a delayed save
    /// serializes the config on the thread that edits it.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;

    /// <param name="directory">Defaults to TrayBar in the user's application-data folder.</param>
    public TrayBarSettingsService(string? directory = null)
    {
        ConfigDirectory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TrayBar");
        Directory.CreateDirectory(ConfigDirectory);
        AppLog.FilePath = Path.Combine(ConfigDirectory, "traybar.log");
        _saveTimer = new Timer(_ => SaveFromTimer());
        Current = Load();
    }

    /// <summary>Raised by <see cref="NotifyChanged"/>, on the caller's thread.</summary>
    public event EventHandler? Changed;

    public string ConfigDirectory { get; }
    public string ConfigPath => Path.Combine(ConfigDirectory, "config.json");
    public string IconCacheDirectory => Path.Combine(ConfigDirectory, "icons");
    public TrayBarConfig Current { get; }

    /// <summary>Tells listeners the config changed and schedules a save.</summary>
    public void NotifyChanged()
    {
        Changed?.Invoke(this, EventArgs.Empty);
        RequestSave();
    }

    /// <summary>Saves half a second after the last request.</summary>
    public void RequestSave() => _saveTimer.Change(500, Timeout.Infinite);

    /// <summary>Writes the config now, through a temporary file so a crash never leaves half a file.</summary>
    public void Flush()
    {
        _saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
        try
        {
            lock (_saveGate)
            {
                var temp = ConfigPath + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(Current, Json));
                File.Move(temp, ConfigPath, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Saving the config failed: " + ex.Message);
        }
    }

    private void SaveFromTimer()
    {
        if (_context is null) Flush();
        else _context.Post(_ => Flush(), null);
    }

    private TrayBarConfig Load()
    {
        if (!File.Exists(ConfigPath)) return new TrayBarConfig();
        try
        {
            return JsonSerializer.Deserialize<TrayBarConfig>(File.ReadAllText(ConfigPath), Json) ?? new TrayBarConfig();
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Config '{ConfigPath}' could not be read, using defaults: {ex.Message}");
            return new TrayBarConfig();
        }
    }
}
