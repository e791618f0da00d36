using System.Collections.Concurrent;
using System.IO;
using MediaCatalog.Models;

namespace MediaCatalog.Services;

/// <summary>
/// Watches each enabled catalogue folder, re-indexing created, changed or renamed files after a
/// pause and rescanning a folder on deletions, renames or watcher errors.
/// </summary>
public sealed class FileWatcherService : IDisposable
{
    private readonly IndexingService _indexer;
    private readonly DatabaseService _db;
    private readonly SettingsService _settings;
    private readonly SimpleLogger _logger;
    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _debounce = new(StringComparer.OrdinalIgnoreCase);
    public FileWatcherService(IndexingService indexer, DatabaseService db, SettingsService settings, SimpleLogger logger) { _indexer = indexer; _db = db; _settings = settings; _logger = logger; }
    public async Task StartAsync()
    {
        // Restarting replaces every watcher, so calling this twice leaves no duplicate event
        // handlers.
        DisposeWatchers();
        if (!_settings.Current.WatchersEnabled) return;
        foreach (var s in await _db.GetSourcesAsync())
        {
            if (!s.IsEnabled || !Directory.Exists(s.RootPath)) continue;
            try
            {
                var w = new FileSystemWatcher(s.RootPath)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024
                };
                w.Created += (_, e) => Queue(s, e.FullPath);
                w.Changed += (_, e) => Queue(s, e.FullPath);
                // A rename also leaves the old path behind, and a renamed folder moves every file
                // under it, so the source is reconciled as after a deletion.
                w.Renamed += (_, e) => { Queue(s, e.FullPath); _ = ReconcileLater(s); };
                // Deletions cannot be matched to one file, so the whole source is marked for
                // reconciling and rescanned after 1.5 seconds.
                w.Deleted += (_, e) => _ = ReconcileLater(s);
                // An error may mean the buffer overflowed and events were lost, so a full rescan
                // follows.
                w.Error += (_, e) => _ = ReconcileLater(s);
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
            }
            catch (Exception ex) { _logger.Warn($"Watcher unavailable {s.RootPath}: {ex.Message}"); }
        }
    }
    private void Queue(CatalogSource s, string path)
    {
        // Folder events are ignored here; only files are re-indexed.
        if (Directory.Exists(path)) return;
        var cts = new CancellationTokenSource();
        // Each new event for a path cancels the pending one, so a file written in bursts is
        // indexed once, 700 ms after its last event.
        _debounce.AddOrUpdate(path, cts, (_, x) => { x.Cancel(); x.Dispose(); return cts; });
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(700, cts.Token);
                if (File.Exists(path)) await _indexer.IndexPathAsync(s, path, "watcher", cts.Token, true);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _logger.Warn($"Watcher update failed: {path} :: {ex.Message}"); }
            finally
            {
                // Only the latest token may clear the entry; an older task must not remove the
                // token a newer event just stored, so the removal is conditional on this token.
                _debounce.TryRemove(new KeyValuePair<string, CancellationTokenSource>(path, cts));
                cts.Dispose();
            }
        });
    }
    private async Task ReconcileLater(CatalogSource s)
    {
        try { await Task.Delay(1500); await _db.SetSourceStateAsync(s.Id, SourceState.NeedsReconcile); await _indexer.ScanSourceAsync(s, default); }
        catch (Exception ex) { _logger.Warn($"Watcher reconcile failed: {s.RootPath} :: {ex.Message}"); }
    }
    private void DisposeWatchers()
    {
        foreach (var w in _watchers) try { w.Dispose(); } catch { }
        _watchers.Clear();
    }
    public void Dispose() { DisposeWatchers(); foreach (var c in _debounce.Values) c.Cancel(); }
}
