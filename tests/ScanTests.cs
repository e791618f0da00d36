/*
 * These tests scan real files written into a TestCatalog folder, through the indexer and the
 * watchers, and check the resulting rows. They cover extracted metadata and catalog dates, source
 * states after a scan, files that go away and return, and the hidden-entry and extension rules.
 * They also check that rows keep their id across renames. Sample media are copied from the Data
 * folder in the test's base directory.
 */
using MediaCatalog.Models;
using MediaCatalog.Services;

namespace MediaCatalog.Tests;

public class ScanTests
{
    [Fact]
    public async Task ScanReadsPhotoVideoAndDocumentMetadata()
    {
        using var catalog = await TestCatalog.CreateAsync();
        foreach (var name in new[] { "photo.jpg", "clip.mp4", "report.pdf" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", name), Path.Combine(catalog.Folder, name));
        // The text file gets known content so that its snippet can be compared whole.
        catalog.Write("notes.txt", "Plum jam recipe");

        await catalog.AddAndScanAsync();
        var files = (await catalog.QueryAsync()).ToDictionary(f => f.Name);

        var photo = files["photo.jpg"];
        // The photo's date comes from its metadata as a wall-clock time with no zone conversion.
        Assert.Equal((FileCategory.Photo, DateSourceKind.MediaMetadata, new DateTime(2021, 7, 14, 9, 30, 0)), (photo.Category, photo.DateSource, photo.CatalogDateLocal));
        // Camera is make and model joined by a space, and the size comes from the first directory
        // that gives both dimensions.
        Assert.Equal(("Canon EOS 80D", "EF-S 18-135mm", 64, 48), (photo.Camera, photo.Lens, photo.Width, photo.Height));

        var clip = files["clip.mp4"];
        Assert.Equal((FileCategory.Video, 64, 48, "h264", "aac"), (clip.Category, clip.Width, clip.Height, clip.VideoCodec, clip.AudioCodec));
        // Duration is compared to one decimal place and frame rate to three, because probed values
        // are not exact.
        Assert.Equal(1.0, clip.DurationSeconds!.Value, 1);
        Assert.Equal(25.0, clip.FrameRate!.Value, 3);
        // Unlike the photo, the video's metadata date is treated as UTC and converted to local
        // time.
        Assert.Equal((DateSourceKind.MediaMetadata, new DateTime(2020, 5, 1, 10, 0, 0, DateTimeKind.Utc).ToLocalTime()), (clip.DateSource, clip.CatalogDateLocal));

        var report = files["report.pdf"];
        Assert.Equal((FileCategory.Document, "Anna Petrova", 2, DateSourceKind.DocumentProperty), (report.Category, report.DocumentAuthor, report.PageCount, report.DateSource));
        // The PDF creation date becomes the catalog date, with DocumentProperty as its source, in
        // local time.
        Assert.Equal(new DateTime(2019, 3, 2, 12, 0, 0, DateTimeKind.Utc).ToLocalTime(), report.CatalogDateLocal);
        // The snippet carries text drawn from the PDF's pages.
        Assert.Contains("Quarterly harvest report", report.ContentSnippet);
        Assert.Contains("Apples and pears", report.ContentSnippet);

        var notes = files["notes.txt"];
        // A text file has no media date, so Auto falls back to the creation time.
        Assert.Equal(("Plum jam recipe", DateSourceKind.FileCreated), (notes.ContentSnippet, notes.DateSource));
    }

    [Fact]
    public async Task DateStrategyCreatedAndModifiedPickTheFileDates()
    {
        using var catalog = await TestCatalog.CreateAsync(configure: s => s.DateStrategy = DateStrategy.Modified);
        string path = Path.Combine(catalog.Folder, "photo.jpg");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "photo.jpg"), path);
        // The write time is set in UTC and compared in local time, since catalog dates are local.
        File.SetLastWriteTimeUtc(path, new DateTime(2015, 1, 2, 3, 4, 5, DateTimeKind.Utc));

        var source = await catalog.AddAndScanAsync();
        var photo = Assert.Single(await catalog.QueryAsync());
        Assert.Equal((DateSourceKind.FileModified, new DateTime(2015, 1, 2, 3, 4, 5, DateTimeKind.Utc).ToLocalTime()), (photo.DateSource, photo.CatalogDateLocal));

        // A changed setting applies at the next rescan, which rewrites the date of the same row.
        catalog.Settings.Current.DateStrategy = DateStrategy.Created;
        await catalog.Indexer.ScanSourceAsync(source);
        photo = Assert.Single(await catalog.QueryAsync());
        // File.GetCreationTime already returns local time, so it compares directly with
        // CatalogDateLocal.
        Assert.Equal((DateSourceKind.FileCreated, File.GetCreationTime(path)), (photo.DateSource, photo.CatalogDateLocal));
    }

    [Fact]
    public async Task ScanEndsReadyAndMarksFilesThatGoUnavailableUntilTheyReturn()
    {
        using var catalog = await TestCatalog.CreateAsync();
        catalog.Write("a.txt");
        string b = catalog.Write("sub/b.txt");
        var reports = new List<IndexProgress>();
        // The lock guards the list in case reports arrive on more than one thread.
        catalog.Indexer.ProgressChanged += (_, p) => { lock (reports) reports.Add(p); };

        var source = await catalog.AddAndScanAsync();
        var stored = Assert.Single(await catalog.Database.GetSourcesAsync());
        Assert.Equal((SourceState.Ready, 2L), (stored.State, stored.IndexedCount));
        // At least one report marks completion, with both files found and indexed and no errors.
        Assert.Contains(reports, p => p.Completed && p.Found == 2 && p.Indexed == 2 && p.Errors == 0);

        File.Delete(b);
        // After the rescan the deleted file no longer appears in queries.
        await catalog.Indexer.ScanSourceAsync(source);
        Assert.Equal(new[] { "a.txt" }, (await catalog.QueryAsync()).Select(f => f.Name));

        catalog.Write("sub/b.txt");
        // Writing the file again and rescanning brings back two rows.
        await catalog.Indexer.ScanSourceAsync(source);
        Assert.Equal(2, (await catalog.QueryAsync()).Count);
    }

    [Fact]
    public async Task ScanAllSkipsDisabledSourcesAndMarksMissingRootsUnavailable()
    {
        using var catalog = await TestCatalog.CreateAsync();
        catalog.Write("on/a.txt");
        catalog.Write("off/b.txt");
        var db = catalog.Database;
        long on = await db.AddSourceAsync(Path.Combine(catalog.Folder, "on"), "On", null, false);
        long off = await db.AddSourceAsync(Path.Combine(catalog.Folder, "off"), "Off", null, false);
        long missing = await db.AddSourceAsync(Path.Combine(catalog.Folder, "missing"), "Missing", null, false);
        // A disabled source is skipped by ScanAllAsync and stays NeedsReconcile, the state new
        // sources start in, while a missing root becomes Unavailable.
        await db.SetSourceEnabledAsync(off, false);

        await catalog.Indexer.ScanAllAsync();

        var states = (await db.GetSourcesAsync()).ToDictionary(s => s.Id, s => s.State);
        Assert.Equal((SourceState.Ready, SourceState.NeedsReconcile, SourceState.Unavailable), (states[on], states[off], states[missing]));
        Assert.Equal(new[] { "a.txt" }, (await catalog.QueryAsync()).Select(f => f.Name));
    }

    [Fact]
    public async Task HiddenFilesAndFoldersFollowTheSettingAndUnclassifiedFilesAreNeverIndexed()
    {
        using var catalog = await TestCatalog.CreateAsync();
        catalog.Write("shown.txt");
        // Names that start with a dot count as hidden here, and so does everything inside a
        // dot-named folder. data.xyz has no category, so it is never indexed.
        catalog.Write(".hidden.txt");
        catalog.Write(".secret/inner.txt");
        catalog.Write("data.xyz");

        var source = await catalog.AddAndScanAsync();
        Assert.Equal(new[] { "shown.txt" }, (await catalog.QueryAsync()).Select(f => f.Name));

        // Turning the exclusion off lets the next scan add the dot-named file and the file in the
        // dot-named folder.
        catalog.Settings.Current.ExcludeSystemHiddenReparse = false;
        await catalog.Indexer.ScanSourceAsync(source);
        Assert.Equal(new[] { ".hidden.txt", "inner.txt", "shown.txt" }, (await catalog.QueryAsync(filter: new FilterState { Sort = SortMode.NameAsc })).Select(f => f.Name));
    }

    [Fact]
    public async Task WatchedFolderPicksUpNewFilesDeletionsAndRenamedFolders()
    {
        using var catalog = await TestCatalog.CreateAsync();
        catalog.Write(Path.Combine("album", "a.txt"));
        await catalog.AddAndScanAsync();
        // The watchers start after the first scan, so only later changes reach the catalogue
        // through them.
        await catalog.Watchers.StartAsync();

        string path = catalog.Write("new.txt", "hello");
        // The test waits until the watcher's change shows up in a query, because events arrive
        // asynchronously.
        await TestCatalog.WaitUntilAsync(async () => (await catalog.QueryAsync()).Any(f => f.Name == "new.txt"));

        File.Delete(path);
        await TestCatalog.WaitUntilAsync(async () => (await catalog.QueryAsync()).Count == 1);

        // A renamed folder moves the existing row to the new relative path instead of adding a
        // second row.
        Directory.Move(Path.Combine(catalog.Folder, "album"), Path.Combine(catalog.Folder, "trip"));
        await TestCatalog.WaitUntilAsync(async () => (await catalog.QueryAsync()).Select(f => f.RelativePath).SequenceEqual(new[] { Path.Combine("trip", "a.txt") }));
    }

    [Fact]
    public async Task RenamedFileKeepsItsRowFavouriteAndTags()
    {
        using var catalog = await TestCatalog.CreateAsync();
        string path = catalog.Write("before.txt");
        var source = await catalog.AddAndScanAsync();
        long id = Assert.Single(await catalog.QueryAsync()).Id;
        await catalog.Database.SetFavoriteAsync(id, true);
        await catalog.Database.AddTagAsync(id, "Trip");

        File.Move(path, Path.Combine(catalog.Folder, "after.txt"));
        // The rescan matches the moved file to its old row rather than creating a new one, so its
        // id, favourite and tag carry over.
        await catalog.Indexer.ScanSourceAsync(source);

        var file = Assert.Single(await catalog.QueryAsync());
        Assert.Equal((id, "after.txt", true), (file.Id, file.Name, file.IsFavorite));
        Assert.Equal(new[] { "Trip" }, await catalog.Database.GetTagsAsync(id));
    }
}
