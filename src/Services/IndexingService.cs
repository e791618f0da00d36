/*
 * Walks each catalog source's directory tree and writes one database record per recognized file,
 * reporting progress through an event. A scan holds a one-slot gate and sets the source to
 * Indexing. One producer task then enumerates files depth-first into a bounded channel, and
 * several worker tasks read paths from it and call IndexPathAsync. Each record is upserted under a
 * second gate so database writes happen one at a time, and each carries a fresh scan id that
 * FinalizeScanAsync receives once all workers finish. The found, indexed and error counters are
 * shared across tasks through Interlocked.
 */
#pragma warning disable CA1416
using System.Collections.Concurrent;
using System.Security;
using System.Threading.Channels;
using MediaCatalog.Models;

namespace MediaCatalog.Services;

public sealed class IndexingService
{
    private readonly DatabaseService _db;
    private readonly SettingsService _settings;
    private readonly MetadataExtractor _metadata;
    private readonly SimpleLogger _logger;
    private readonly WindowsFileIdentityService _identity;
    /// <summary>
    /// Lets only one scan run at a time across ScanAllAsync and ScanSourceAsync.
    /// </summary>
    private readonly SemaphoreSlim _scanGate = new(1, 1);
    /// <summary>
    /// Serializes UpsertFileAsync calls from concurrent workers and from any direct caller of
    /// IndexPathAsync.
    /// </summary>
    private readonly SemaphoreSlim _dbWriteGate = new(1, 1);

    public event EventHandler<IndexProgress>? ProgressChanged;

    public IndexingService(DatabaseService db, SettingsService settings, MetadataExtractor metadata, SimpleLogger logger, WindowsFileIdentityService identity)
    {
        _db = db;
        _settings = settings;
        _metadata = metadata;
        _logger = logger;
        _identity = identity;
    }

    public async Task ScanAllAsync(CancellationToken ct = default)
    {
        // A later request does not queue another full-library scan while one is active.
        if (!await _scanGate.WaitAsync(0, ct))
            return;
        try
        {
            var sources = await _db.GetSourcesAsync();
            foreach (var source in sources)
            {
                ct.ThrowIfCancellationRequested();
                if (source.IsEnabled)
                    await ScanSourceCoreAsync(source, ct);
            }
        }
        finally
        {
            _scanGate.Release();
        }
    }

    /// <summary>
    /// Unlike ScanAllAsync, this waits for a running scan to finish rather than returning at once.
    /// </summary>
    public async Task ScanSourceAsync(CatalogSource source, CancellationToken ct = default)
    {
        await _scanGate.WaitAsync(ct);
        try
        {
            await ScanSourceCoreAsync(source, ct);
        }
        finally
        {
            _scanGate.Release();
        }
    }

    private async Task ScanSourceCoreAsync(CatalogSource source, CancellationToken ct)
    {
        // A missing root marks the source Unavailable and skips the scan without raising any
        // progress event.
        if (!Directory.Exists(source.RootPath))
        {
            await _db.SetSourceStateAsync(source.Id, SourceState.Unavailable);
            return;
        }
        // Every record upserted in this pass is stamped with this id, which FinalizeScanAsync
        // receives with the source id after all workers finish.
        string scanId = Guid.NewGuid().ToString("N");
        await _db.SetSourceStateAsync(source.Id, SourceState.Indexing);
        long found = 0, indexed = 0, errors = 0;
        ProgressChanged?.Invoke(this, new IndexProgress(source.Id, source.DisplayName, 0, 0, 0, null));
        try
        {
            // Maps the CPU setting to a worker count capped between 1 and 4; e.g. 75 on an 8-core
            // machine gives min(3, max(1, 4)) = 3, 100 on a 2-core machine gives min(4, 2) = 2,
            // and any value other than 25, 50, 75 or 100 falls back to the 50 rule.
            int workerCount = _settings.Current.CpuPercent switch { 25 => 1, 50 => Math.Min(2, Math.Max(1, Environment.ProcessorCount / 2)), 75 => Math.Min(3, Math.Max(1, Environment.ProcessorCount / 2)), 100 => Math.Min(4, Math.Max(1, Environment.ProcessorCount)), _ => Math.Min(2, Math.Max(1, Environment.ProcessorCount / 2)) };
            // The 2048-slot bound makes the producer wait when workers fall behind, capping queued
            // paths; only the producer writes, so SingleWriter holds.
            var channel = Channel.CreateBounded<string>(new BoundedChannelOptions(2048) { SingleWriter = true, SingleReader = false, FullMode = BoundedChannelFullMode.Wait });
            var producer = Task.Run(async () =>
            {
                try
                {
                    foreach (var path in EnumerateFilesSafe(source.RootPath, ct))
                    {
                        ct.ThrowIfCancellationRequested();
                        // Files of unrecognized type are skipped before counting, so Found counts
                        // only candidate files.
                        if (FileTypeService.Classify(path, _settings.Current) is null)
                            continue;
                        long n = Interlocked.Increment(ref found);
                        await channel.Writer.WriteAsync(path, ct);
                        // Progress is raised every 100 found files from the producer's thread, so
                        // handlers can be invoked from several threads at once.
                        if (n % 100 == 0)
                            ProgressChanged?.Invoke(this, new IndexProgress(source.Id, source.DisplayName, n, Interlocked.Read(ref indexed), Interlocked.Read(ref errors), null));
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // A non-cancellation enumeration failure ends the producer early and counts as
                    // one error; paths already queued are still indexed.
                    Interlocked.Increment(ref errors);
                    _logger.Warn("Enumeration warning: " + source.RootPath + " :: " + ex.Message);
                }
                finally
                {
                    // Completing the writer in every case lets the workers' ReadAllAsync loops end
                    // after an enumeration failure instead of waiting forever.
                    channel.Writer.TryComplete();
                }
            }, ct);

            var workers = Enumerable.Range(0, workerCount).Select(_ => Task.Run(async () =>
            {
                await foreach (var path in channel.Reader.ReadAllAsync(ct))
                {
                    try
                    {
                        // Scans skip the 250 ms stability check that IndexPathAsync can perform.
                        bool ok = await IndexPathAsync(source, path, scanId, ct, verifyStable: false);
                        // A false result (unrecognized, vanished or excluded file) counts as
                        // neither indexed nor an error.
                        if (ok) Interlocked.Increment(ref indexed);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref errors);
                        _logger.Warn("Index file failed: " + path + " :: " + ex.Message);
                    }
                    // Progress fires whenever the indexed count is a multiple of 25, so it also
                    // repeats for failed or skipped files while the count is unchanged, e.g. at 0
                    // before anything succeeds.
                    long c = Interlocked.Read(ref indexed);
                    if (c % 25 == 0)
                        ProgressChanged?.Invoke(this, new IndexProgress(source.Id, source.DisplayName, Interlocked.Read(ref found), c, Interlocked.Read(ref errors), path));
                }
            }, ct)).ToArray();

            // Awaiting the producer surfaces its cancellation; awaiting the workers next ensures
            // every queued path is processed before finalization and the Ready state.
            await producer;
            await Task.WhenAll(workers);
            await _db.FinalizeScanAsync(source.Id, scanId);
            await _db.SetSourceStateAsync(source.Id, SourceState.Ready, indexed);
            ProgressChanged?.Invoke(this, new IndexProgress(source.Id, source.DisplayName, found, indexed, errors, null, true));
        }
        catch (OperationCanceledException)
        {
            // A cancelled scan leaves the source Ready with the partial indexed count, and
            // FinalizeScanAsync is not called.
            await _db.SetSourceStateAsync(source.Id, SourceState.Ready, indexed);
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure sets Error and raises a completed progress event with one extra
            // error counted.
            _logger.Error(ex, "Scan source failed: " + source.RootPath);
            await _db.SetSourceStateAsync(source.Id, SourceState.Error, indexed);
            ProgressChanged?.Invoke(this, new IndexProgress(source.Id, source.DisplayName, found, indexed, errors + 1, null, true));
        }
    }

    /// <summary>
    /// Iterative depth-first walk with an explicit stack that yields a directory's files before
    /// descending; unreadable directories are logged and skipped instead of ending the walk.
    /// </summary>
    private IEnumerable<string> EnumerateFilesSafe(string root, CancellationToken ct)
    {
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            string dir = stack.Pop();
            string[] files;
            try { files = Directory.GetFiles(dir); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
            { _logger.Warn("Skip unreadable directory: " + dir + " :: " + ex.Message); continue; }
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                yield return f;
            }
            string[] subdirs;
            // If subdirectories cannot be listed, files already yielded from this directory stay
            // yielded and only its children are lost.
            try { subdirs = Directory.GetDirectories(dir); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
            { _logger.Warn("Subdirectory enumeration warning: " + dir + " :: " + ex.Message); continue; }
            foreach (var sub in subdirs)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var attr = File.GetAttributes(sub);
                    // Reparse-point directories are never followed, whatever the setting, so links
                    // cannot lead the walk in loops or outside the root.
                    if ((attr & FileAttributes.ReparsePoint) != 0) continue;
                    // Hidden or system directories are pruned only when the exclude setting is on;
                    // the root itself is never checked.
                    if (_settings.Current.ExcludeSystemHiddenReparse && (attr & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                    stack.Push(sub);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                { _logger.Warn("Skip directory: " + sub + " :: " + ex.Message); }
            }
        }
    }

    /// <summary>
    /// Can be called directly for one path; returns false when the file is unrecognized, missing,
    /// unstable or excluded, and true only after the upsert completes.
    /// </summary>
    public async Task<bool> IndexPathAsync(CatalogSource source, string path, string scanId, CancellationToken ct, bool verifyStable = false)
    {
        var cat = FileTypeService.Classify(path, _settings.Current);
        if (cat is null || !File.Exists(path)) return false;
        var fi = new FileInfo(path);
        if (verifyStable && !await IsStableAsync(fi, ct)) return false;
        // Reloads attributes and length after the possible stability wait, so the exclusion check
        // and the record use current values.
        fi.Refresh();
        // Unlike directory pruning, a file that is itself a reparse point is excluded only when
        // the setting is on.
        if (_settings.Current.ExcludeSystemHiddenReparse && (fi.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0)
            return false;
        var meta = await _metadata.ExtractAsync(path, cat.Value, fi, ct);
        DateTime createdUtc = fi.CreationTimeUtc;
        DateTime modifiedUtc = fi.LastWriteTimeUtc;
        var chosen = ChooseDate(meta.MediaDateLocal, createdUtc, modifiedUtc, _settings.Current.DateStrategy, cat.Value);
        string rel = Path.GetRelativePath(source.RootPath, path);
        // A null identity stores null volume serial and file id.
        var nativeIdentity = _identity.TryGetIdentity(path);
        var rec = new FileIndexRecord(source.Id, path, rel, fi.Name, fi.Extension.ToLowerInvariant(), cat.Value, fi.Length,
            createdUtc, modifiedUtc, meta.MediaDateLocal, chosen.Date, chosen.Kind, meta.Width, meta.Height,
            meta.DurationSeconds, meta.FrameRate, meta.Camera, meta.Lens, meta.VideoCodec, meta.AudioCodec,
            meta.DocumentAuthor, meta.PageCount, meta.ContentText, meta.ContentState, scanId,
            nativeIdentity?.VolumeSerial, nativeIdentity?.FileId);
        // The write gate covers only the upsert, so metadata extraction still runs in parallel
        // across workers.
        await _dbWriteGate.WaitAsync(ct);
        try
        {
            await _db.UpsertFileAsync(rec);
        }
        finally
        {
            _dbWriteGate.Release();
        }
        return true;
    }

    private static async Task<bool> IsStableAsync(FileInfo fi, CancellationToken ct)
    {
        try
        {
            // Stable means length and last-write time are unchanged across a 250 ms wait; any
            // exception, including cancellation of the delay, reports unstable.
            fi.Refresh(); var a = (fi.Length, fi.LastWriteTimeUtc);
            await Task.Delay(250, ct); fi.Refresh(); var b = (fi.Length, fi.LastWriteTimeUtc);
            return a == b;
        }
        catch { return false; }
    }

    /// <summary>
    /// Created and Modified convert the file time to local; any other strategy prefers the media
    /// date, marked Unspecified and labeled DocumentProperty for documents or MediaMetadata
    /// otherwise, and falls back to the created time when none exists.
    /// </summary>
    private static (DateTime Date, DateSourceKind Kind) ChooseDate(DateTime? media, DateTime createdUtc, DateTime modifiedUtc, DateStrategy s, FileCategory category)
    {
        switch (s)
        {
            case DateStrategy.Created: return (createdUtc.ToLocalTime(), DateSourceKind.FileCreated);
            case DateStrategy.Modified: return (modifiedUtc.ToLocalTime(), DateSourceKind.FileModified);
            default:
                if (media is not null) return (DateTime.SpecifyKind(media.Value, DateTimeKind.Unspecified), category == FileCategory.Document ? DateSourceKind.DocumentProperty : DateSourceKind.MediaMetadata);
                return (createdUtc.ToLocalTime(), DateSourceKind.FileCreated);
        }
    }
}

/// <summary>
/// Completed is true only on the final event of a scan, whether it succeeded or failed.
/// </summary>
public sealed record IndexProgress(long SourceId, string SourceName, long Found, long Indexed, long Errors, string? CurrentPath, bool Completed = false);
