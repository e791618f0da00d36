/*
 * Exercises a source's lifecycle in the database: adding the same root again returns the existing
 * id and refreshes it, relocating marks it for reconciliation, and removal clears its files and
 * full-text rows; a second test opens a database whose files table lacks the native identity
 * columns.
 */
using MediaCatalog.Models;
using Microsoft.Data.Sqlite;

namespace MediaCatalog.Tests;

public class SourceTests
{
    [Fact]
    public async Task SourcesAreAddedOnceDisabledRelocatedAndRemovedWithTheirFiles()
    {
        using var catalog = await TestCatalog.CreateAsync();
        var db = catalog.Database;
        catalog.Write("notes.txt", "needle");

        // This path ends with a separator and the later add does not, yet that add returns this
        // same id, so both name one source.
        long id = await db.AddSourceAsync(catalog.Folder + Path.DirectorySeparatorChar, "Pictures", "VOL-1", false);
        await catalog.Indexer.ScanSourceAsync(Assert.Single(await db.GetSourcesAsync()));
        await db.SetSourceEnabledAsync(id, false);
        Assert.False(Assert.Single(await db.GetSourcesAsync()).IsEnabled);

        // Adding again replaces the display name and volume id and re-enables the source, while
        // the earlier scan's single indexed file and Ready state carry over.
        Assert.Equal(id, await db.AddSourceAsync(catalog.Folder, "Photos", null, false));
        var source = Assert.Single(await db.GetSourcesAsync());
        Assert.Equal((catalog.Folder, "Photos", null, true, SourceState.Ready, 1L), (source.RootPath, source.DisplayName, source.VolumeId, source.IsEnabled, source.State, source.IndexedCount));

        await db.UpdateSourceRootPathAsync(id, catalog.Folder + "-moved");
        source = Assert.Single(await db.GetSourcesAsync());
        Assert.Equal((catalog.Folder + "-moved", SourceState.NeedsReconcile), (source.RootPath, source.State));

        await db.RemoveSourceAsync(id);
        Assert.Empty(await db.GetSourcesAsync());
        // A separate raw connection reads the tables directly, and the rows in files and file_fts
        // together must number zero once the source is gone.
        await using var connection = new SqliteConnection("Data Source=" + catalog.Paths.Database);
        await connection.OpenAsync();
        await using var count = connection.CreateCommand();
        count.CommandText = "SELECT (SELECT COUNT(*) FROM files) + (SELECT COUNT(*) FROM file_fts)";
        Assert.Equal(0L, await count.ExecuteScalarAsync());
    }

    [Fact]
    public async Task ADatabaseFromAnEarlyBuildWithoutNativeIdColumnsStillOpens()
    {
        string dataRoot = Directory.CreateTempSubdirectory("mc-data-").FullName;
        using (var early = await TestCatalog.CreateAsync(dataRoot))
        {
            await using var connection = new SqliteConnection("Data Source=" + early.Paths.Database);
            await connection.OpenAsync();
            await using var drop = connection.CreateCommand();
            // SQLite will not drop an indexed column, so the index goes first; reopening this
            // database afterwards must still allow a scan and a query.
            drop.CommandText = "DROP INDEX ix_files_native_id; ALTER TABLE files DROP COLUMN native_volume_serial; ALTER TABLE files DROP COLUMN native_file_id;";
            await drop.ExecuteNonQueryAsync();
        }

        using var catalog = await TestCatalog.CreateAsync(dataRoot);
        catalog.Write("notes.txt");
        await catalog.AddAndScanAsync();
        Assert.Single(await catalog.QueryAsync());
    }
}
