using System.Text.Json;
using MediaCatalog.Models;

namespace MediaCatalog.Services;

public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly AppPaths _paths;
    private readonly SimpleLogger _logger;

    public SettingsService(AppPaths paths, SimpleLogger logger) { _paths = paths; _logger = logger; }

    public AppSettings Current { get; private set; } = new();

    /// <summary>
    /// A missing file gives the defaults; an unreadable one is logged and gives the defaults too.
    /// </summary>
    public async Task LoadAsync()
    {
        if (!File.Exists(_paths.Settings)) return;
        try
        {
            await using var stream = File.OpenRead(_paths.Settings);
            Current = await JsonSerializer.DeserializeAsync<AppSettings>(stream, JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            _logger.Warn("Settings unreadable, defaults used: " + ex.Message);
            Current = new AppSettings();
        }
    }

    /// <summary>
    /// Writes settings.json and waits at most the given time; a failure is logged, never thrown.
    /// </summary>
    public void TrySaveOnExit(int milliseconds)
    {
        try
        {
            string json = JsonSerializer.Serialize(Current, JsonOptions);
            if (!Task.Run(() => File.WriteAllText(_paths.Settings, json)).Wait(milliseconds))
                _logger.Warn($"Settings save did not finish within {milliseconds} ms.");
        }
        catch (Exception ex)
        {
            _logger.Warn("Settings save failed: " + ex.Message);
        }
    }
}
