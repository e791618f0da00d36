/*
 * CreateAsync loads the settings first and initializes the database second, then builds every
 * other service from them, so a test can pass an existing data root to reopen what an earlier
 * catalog saved. The helpers write files into Folder, register and scan it as one source, poll
 * asynchronous conditions and query files. Disposal stops the watchers and deletes Folder but
 * leaves the data root behind.
 */
using MediaCatalog.Models;
using MediaCatalog.Services;

namespace MediaCatalog.Tests;

/// <summary>
/// The services joined as AppServices.CreateAsync joins them, in the same order, less the WPF
/// theme, over a temporary data root; Folder is a temporary folder to catalogue.
/// </summary>
public sealed class TestCatalog : IDisposable
{
    /// <summary>
    /// Setting the process-wide variable and building AppPaths happen under this lock, so tests
    /// running in parallel cannot swap data roots between the two steps.
    /// </summary>
    private static readonly object EnvironmentGate = new();

    public string Folder { get; } = Directory.CreateTempSubdirectory("mc-files-").FullName;
    public AppPaths Paths { get; private init; } = null!;
    public SettingsService Settings { get; private init; } = null!;
    public DatabaseService Database { get; private init; } = null!;
    public IndexingService Indexer { get; private init; } = null!;
    public FileWatcherService Watchers { get; private init; } = null!;

    public static async Task<TestCatalog> CreateAsync(string? dataRoot = null, Action<AppSettings>? configure = null)
    {
        AppPaths paths;
        lock (EnvironmentGate)
        {
            Environment.SetEnvironmentVariable("MEDIACATALOG_DATA_ROOT", dataRoot ?? Directory.CreateTempSubdirectory("mc-data-").FullName);
            paths = new AppPaths();
        }
        var logger = new SimpleLogger(paths.Logs);
        var settings = new SettingsService(paths, logger);
        await settings.LoadAsync();
        // The callback runs after loading but before any service receives settings.Current, so its
        // changes reach every service built below.
        configure?.Invoke(settings.Current);
        var db = new DatabaseService(paths, logger);
        await db.InitializeAsync();
        var probe = new MediaProbeService();
        var metadata = new MediaCatalog.Services.MetadataExtractor(settings.Current, probe, logger);
        var thumbnails = new ThumbnailService(paths, settings.Current, logger);
        // Hover previews are switched off when the thumbnail service reports no video preview
        // support.
        if (!thumbnails.VideoPreviewAvailable) settings.Current.VideoHoverPreview = false;
        var identity = new WindowsFileIdentityService();
        var indexer = new IndexingService(db, settings, metadata, logger, identity);
        var watchers = new FileWatcherService(indexer, db, settings, logger);
        return new TestCatalog { Paths = paths, Settings = settings, Database = db, Indexer = indexer, Watchers = watchers };
    }

    public string Write(string relativePath, string text = "x")
    {
        string path = Path.Combine(Folder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public async Task<CatalogSource> AddAndScanAsync()
    {
        long id = await Database.AddSourceAsync(Folder, "Test", null, false);
        // Looking the source up by the returned id keeps this correct even when the database
        // already holds other sources.
        var source = (await Database.GetSourcesAsync()).Single(s => s.Id == id);
        await Indexer.ScanSourceAsync(source);
        return source;
    }

    /// <summary>
    /// Polls until the condition holds, for at most 20 seconds.
    /// </summary>
    public static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        // The condition is checked first, then the deadline, then a 100 ms pause, so a condition
        // that is already true returns without any delay.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); !await condition(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < deadline, "The condition did not hold within 20 seconds.");
    }

    public Task<List<CatalogFile>> QueryAsync(AppSection section = AppSection.All, FilterState? filter = null) =>
        Database.QueryFilesAsync(section, filter ?? new FilterState());

    public void Dispose()
    {
        Watchers.Dispose();
        Directory.Delete(Folder, true);
    }
}
