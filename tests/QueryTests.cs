/*
 * Each test builds a fresh TestCatalog with two sources and writes rows straight through
 * UpsertFileAsync, bypassing any scan. It then checks what the database's query, favourite, tag,
 * count and date methods return. Names joins the result's file names with spaces, so a whole
 * ordering is compared in one assertion. Every catalogue is disposed through a using declaration
 * when its test ends.
 */
using MediaCatalog.Models;
using MediaCatalog.Services;

namespace MediaCatalog.Tests;

/// <summary>
/// Browsing, searching, favourites, tags and date recalculation over rows written as the indexer
/// writes them.
/// </summary>
public class QueryTests
{
    /// <summary>
    /// The base time from which every row's date is offset. It has Unspecified kind, so
    /// ToUniversalTime in Record treats it as local time.
    /// </summary>
    private static readonly DateTime Day = new(2023, 3, 10, 12, 0, 0);

    /// <summary>
    /// Builds a row as a scan would store a plain file. It has a path under /catalogue/, the name
    /// reused for a second name field, size 100, and created and modified times set to the date in
    /// UTC. The catalog date is the given date with FileCreated as its source, there are no
    /// extracted details, and the content state is None. Tests change single fields with a
    /// with-expression.
    /// </summary>
    private static FileIndexRecord Record(long sourceId, string name, FileCategory category, DateTime date) =>
        new(sourceId, "/catalogue/" + name, name, name, Path.GetExtension(name), category, 100, date.ToUniversalTime(), date.ToUniversalTime(), null, date,
            DateSourceKind.FileCreated, null, null, null, null, null, null, null, null, null, null, null, ContentIndexState.None, "scan", null, null);

    /// <summary>
    /// A catalogue with two sources, A and B, holding the given rows; each row takes its source
    /// from the pair of ids.
    /// </summary>
    private static async Task<(TestCatalog Catalog, Dictionary<string, long> Ids)> CatalogAsync(Func<long, long, FileIndexRecord[]> records)
    {
        var catalog = await TestCatalog.CreateAsync();
        // Sources are added in order, A then B. SectionsAndFiltersNarrowTheCatalogue relies on
        // this when it reads B as the second entry from GetSourcesAsync.
        long a = await catalog.Database.AddSourceAsync("/a", "A", null, false), b = await catalog.Database.AddSourceAsync("/b", "B", null, false);
        var ids = new Dictionary<string, long>();
        // Ids are keyed by name, so names must be unique within a test; a repeated name would keep
        // only the last id.
        foreach (var record in records(a, b)) ids[record.Name] = await catalog.Database.UpsertFileAsync(record);
        return (catalog, ids);
    }

    /// <summary>
    /// The default of 500 rows from offset 0 exceeds every test's row count, so the full result
    /// comes back unless a test pages.
    /// </summary>
    private static async Task<string> Names(TestCatalog catalog, AppSection section, FilterState filter, int limit = 500, int offset = 0) =>
        string.Join(" ", (await catalog.Database.QueryFilesAsync(section, filter, limit, offset)).Select(f => f.Name));

    [Fact]
    public async Task SectionsAndFiltersNarrowTheCatalogue()
    {
        var (catalog, ids) = await CatalogAsync((a, b) => new[]
        {
            Record(a, "wide.jpg", FileCategory.Photo, Day) with { Width = 40, Height = 30 },
            Record(a, "tall.jpeg", FileCategory.Photo, Day.AddDays(2).AddHours(11)) with { Width = 30, Height = 40 },
            Record(b, "square.tif", FileCategory.Photo, Day.AddDays(3).AddHours(11)) with { Width = 30, Height = 30 },
            Record(b, "raw.nef", FileCategory.Photo, Day.AddDays(4)),
            Record(a, "short.mp4", FileCategory.Video, Day.AddDays(5)) with { DurationSeconds = 30 },
            Record(b, "long.mkv", FileCategory.Video, Day.AddDays(6)) with { DurationSeconds = 2000 },
            Record(a, "doc.pdf", FileCategory.Document, Day.AddDays(7)),
        });
        using var _ = catalog;

        // With no sort set the order is DateNewest: doc.pdf at Day+7 down to wide.jpg at Day.
        Assert.Equal("doc.pdf long.mkv short.mp4 raw.nef square.tif tall.jpeg wide.jpg", await Names(catalog, AppSection.All, new()));
        Assert.Equal("raw.nef square.tif tall.jpeg wide.jpg", await Names(catalog, AppSection.Photos, new()));
        Assert.Equal("long.mkv short.mp4", await Names(catalog, AppSection.Videos, new()));
        Assert.Equal("doc.pdf", await Names(catalog, AppSection.Documents, new()));
        // A Category in the filter narrows the All section just as the Videos section does.
        Assert.Equal("long.mkv short.mp4", await Names(catalog, AppSection.All, new() { Category = FileCategory.Video }));
        long b = (await catalog.Database.GetSourcesAsync())[1].Id;
        Assert.Equal("long.mkv raw.nef square.tif", await Names(catalog, AppSection.All, new() { SourceIds = { b } }));
        // square.tif lies 11 hours past the To value yet is included, so the whole To day counts.
        // wide.jpg at Day and raw.nef at Day+4 fall outside the range.
        Assert.Equal("square.tif tall.jpeg", await Names(catalog, AppSection.All, new() { From = Day.AddDays(1), To = Day.AddDays(3) }));
        // Format names group extensions: jpg matches .jpg and .jpeg, tiff matches .tif, RAW
        // matches .nef, and a dotted extension matches as written.
        Assert.Equal("tall.jpeg wide.jpg", await Names(catalog, AppSection.Photos, new() { Format = "jpg" }));
        Assert.Equal("square.tif", await Names(catalog, AppSection.Photos, new() { Format = "tiff" }));
        Assert.Equal("raw.nef", await Names(catalog, AppSection.Photos, new() { Format = "RAW" }));
        Assert.Equal("long.mkv", await Names(catalog, AppSection.All, new() { Format = ".mkv" }));
        // The three orientation labels select width over height (40x30), height over width (30x40)
        // and equal sides (30x30). raw.nef has no size and matches none of them.
        Assert.Equal("wide.jpg", await Names(catalog, AppSection.Photos, new() { Orientation = "Горизонтальные" }));
        Assert.Equal("tall.jpeg", await Names(catalog, AppSection.Photos, new() { Orientation = "Вертикальные" }));
        Assert.Equal("square.tif", await Names(catalog, AppSection.Photos, new() { Orientation = "Квадратные" }));
        // 30 seconds falls in the first bucket and 2000 seconds, about 33 minutes, in the second.
        Assert.Equal("short.mp4", await Names(catalog, AppSection.Videos, new() { DurationBucket = "<1 мин" }));
        Assert.Equal("long.mkv", await Names(catalog, AppSection.Videos, new() { DurationBucket = ">30 мин" }));

        await catalog.Database.SetFavoriteAsync(ids["raw.nef"], true);
        // Only raw.nef was made a favourite, so FavoritesOnly narrows the result to it.
        Assert.Equal("raw.nef", await Names(catalog, AppSection.All, new() { FavoritesOnly = true }));
    }

    [Fact]
    public async Task SearchFoldsWidthAndCaseAndRanksExactPrefixSubstringThenContent()
    {
        var (catalog, _) = await CatalogAsync((a, b) => new[]
        {
            Record(a, "cat", FileCategory.Document, Day),
            Record(a, "catalog.pdf", FileCategory.Document, Day.AddDays(1)),
            Record(a, "bobcat.jpg", FileCategory.Photo, Day.AddDays(2)),
            Record(a, "notes.txt", FileCategory.Document, Day.AddDays(3)) with { ContentText = "the cat sat on the mat" },
            Record(a, "dog.jpg", FileCategory.Photo, Day.AddDays(4)),
        });
        using var _ = catalog;

        // The content match below needs the database's full-text support.
        Assert.True(catalog.Database.FtsAvailable);
        // Matching ignores case. Ranking puts an exact name first (cat), then a name prefix
        // (catalog.pdf), then a substring (bobcat.jpg), and last a row found only through its
        // content text (notes.txt). dog.jpg matches nothing.
        Assert.Equal("cat catalog.pdf bobcat.jpg notes.txt", await Names(catalog, AppSection.All, new() { Search = "Cat" }));
        // Full-width letters fold to plain ones for name matching, but notes.txt drops out, so the
        // folded form does not reach the content search.
        Assert.Equal("cat catalog.pdf bobcat.jpg", await Names(catalog, AppSection.All, new() { Search = "ＣＡＴ" }));
    }

    [Fact]
    public async Task SortModesOrderTheRowsAndPagesFollowTheOrder()
    {
        var (catalog, _) = await CatalogAsync((a, b) => new[]
        {
            Record(a, "b.jpg", FileCategory.Photo, Day.AddDays(1)) with { SizeBytes = 300 },
            Record(a, "a.mp4", FileCategory.Video, Day.AddDays(2)) with { SizeBytes = 100, DurationSeconds = 50 },
            Record(a, "c.pdf", FileCategory.Document, Day) with { SizeBytes = 200 },
            Record(a, "d.mov", FileCategory.Video, Day.AddDays(3)) with { SizeBytes = 400, DurationSeconds = 10 },
        });
        using var _ = catalog;

        // Type groups photos, then videos, then documents; here the videos fall newest first,
        // d.mov at Day+3 before a.mp4 at Day+2. Duration puts the longest first (50 before 10),
        // with rows that have no duration after them. FavoriteAdded is checked in the favourites
        // test.
        var expected = new Dictionary<SortMode, string>
        {
            [SortMode.DateNewest] = "d.mov a.mp4 b.jpg c.pdf",
            [SortMode.DateOldest] = "c.pdf b.jpg a.mp4 d.mov",
            [SortMode.NameAsc] = "a.mp4 b.jpg c.pdf d.mov",
            [SortMode.NameDesc] = "d.mov c.pdf b.jpg a.mp4",
            [SortMode.SizeDesc] = "d.mov b.jpg c.pdf a.mp4",
            [SortMode.SizeAsc] = "a.mp4 c.pdf b.jpg d.mov",
            [SortMode.Type] = "b.jpg d.mov a.mp4 c.pdf",
            [SortMode.Duration] = "a.mp4 d.mov c.pdf b.jpg",
        };
        foreach (var (sort, names) in expected)
            Assert.Equal((sort, names), (sort, await Names(catalog, AppSection.All, new() { Sort = sort })));
        // DateNewest gives d.mov a.mp4 b.jpg c.pdf. Skipping one row and taking two leaves a.mp4
        // b.jpg, so paging follows the sort.
        Assert.Equal("a.mp4 b.jpg", await Names(catalog, AppSection.All, new(), limit: 2, offset: 1));
    }

    [Fact]
    public async Task FavouritesAreMarkedOrderedByWhenAddedAndCountedOnlyWhileAvailable()
    {
        var (catalog, ids) = await CatalogAsync((a, b) => new[]
        {
            Record(a, "x.jpg", FileCategory.Photo, Day.AddDays(2)),
            Record(a, "y.jpg", FileCategory.Photo, Day),
            Record(a, "z.mp4", FileCategory.Video, Day.AddDays(1)),
        });
        using var _ = catalog;
        var db = catalog.Database;
        foreach (var name in new[] { "x.jpg", "y.jpg", "z.mp4" })
        {
            await db.SetFavoriteAsync(ids[name], true);
            // The 20 ms pause gives each favourite a distinct added time, so the FavoriteAdded
            // order below is fixed.
            await Task.Delay(20);
        }
        // Clearing z.mp4 removes it from the Favorites section.
        await db.SetFavoriteAsync(ids["z.mp4"], false);

        // The most recent addition comes first: y.jpg was favourited after x.jpg.
        Assert.Equal("y.jpg x.jpg", await Names(catalog, AppSection.Favorites, new() { Sort = SortMode.FavoriteAdded }));
        // Favouriting x.jpg again renews its added time and moves it ahead of y.jpg.
        await db.SetFavoriteAsync(ids["x.jpg"], true);
        Assert.Equal("x.jpg y.jpg", await Names(catalog, AppSection.Favorites, new() { Sort = SortMode.FavoriteAdded }));
        // The five counts match all rows, photos, videos, documents and favourites: three rows,
        // two photos, one video, no documents and two favourites.
        Assert.Equal((3L, 2L, 1L, 0L, 2L), await db.GetCountsAsync());

        // An unavailable row leaves the Favorites section and every count it was part of, with the
        // totals dropping from 3 to 2, photos from 2 to 1 and favourites from 2 to 1.
        await db.MarkFileUnavailableAsync(ids["y.jpg"]);
        Assert.Equal("x.jpg", await Names(catalog, AppSection.Favorites, new()));
        Assert.Equal((2L, 1L, 1L, 0L, 1L), await db.GetCountsAsync());
    }

    [Fact]
    public async Task TagsAreTrimmedSharedAcrossCaseAndDroppedWithTheirLastFile()
    {
        var (catalog, ids) = await CatalogAsync((a, b) => new[] { Record(a, "p.jpg", FileCategory.Photo, Day), Record(a, "q.jpg", FileCategory.Photo, Day) });
        using var _ = catalog;
        var db = catalog.Database;
        long p = ids["p.jpg"], q = ids["q.jpg"];

        // Tags are trimmed. A whitespace-only tag and a 65-character tag are not stored, while a
        // 64-character tag is, so 64 is the length limit.
        await db.AddTagAsync(p, "  Trip ");
        await db.AddTagAsync(q, "trip");
        await db.AddTagAsync(p, "   ");
        await db.AddTagAsync(p, new string('a', 65));
        await db.AddTagAsync(p, new string('b', 64));
        // Tags are listed ignoring case, so the b tag sorts before Trip.
        Assert.Equal(new[] { new string('b', 64), "Trip" }, await db.GetTagsAsync(p));
        // q's "trip" reuses the tag p created, keeping its first spelling, Trip.
        Assert.Equal(new[] { "Trip" }, await db.GetTagsAsync(q));

        // Removing the tag from p, in any case, leaves q's link to the shared tag.
        await db.RemoveTagAsync(p, "TRIP");
        Assert.Equal(new[] { "Trip" }, await db.GetTagsAsync(q));
        await db.RemoveTagAsync(q, "trip");
        // Once the last file has let go, the tag is dropped, so adding TRIP creates it again with
        // the new spelling.
        await db.AddTagAsync(p, "TRIP");
        Assert.Equal(new[] { new string('b', 64), "TRIP" }, await db.GetTagsAsync(p));
    }

    [Fact]
    public async Task RecalculatedDatesFollowEachStrategy()
    {
        // created and modified are UTC file times. media has no kind, like a camera's wall-clock
        // time.
        DateTime created = new(2011, 1, 1, 10, 0, 0, DateTimeKind.Utc), modified = new(2012, 1, 1, 10, 0, 0, DateTimeKind.Utc), media = new(2010, 6, 1, 8, 0, 0);
        var (catalog, _) = await CatalogAsync((a, b) => new[]
        {
            Record(a, "m.jpg", FileCategory.Photo, Day) with { CreatedUtc = created, ModifiedUtc = modified, MediaDateLocal = media },
            Record(a, "f.txt", FileCategory.Document, Day) with { CreatedUtc = created, ModifiedUtc = modified },
        });
        using var _ = catalog;

        // Recalculates with one strategy, then lists each row as name=date/source in name order.
        async Task<string> Dates(DateStrategy strategy)
        {
            await catalog.Database.RecalculateCatalogDatesAsync(strategy);
            return string.Join(" ", (await catalog.QueryAsync(filter: new() { Sort = SortMode.NameAsc })).Select(f => $"{f.Name}={f.CatalogDateLocal:yyyy-MM-dd HH:mm}/{f.DateSource}"));
        }

        // Renders a UTC file time in the machine's zone, as file-time based catalog dates are
        // expected to be.
        string Local(DateTime utc) => utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        // Auto keeps m.jpg's media date unchanged and falls back to the creation time for f.txt,
        // which has no media date.
        Assert.Equal($"f.txt={Local(created)}/FileCreated m.jpg=2010-06-01 08:00/MediaMetadata", await Dates(DateStrategy.Auto));
        // Created and Modified ignore the media date, so both rows take the chosen file time.
        Assert.Equal($"f.txt={Local(created)}/FileCreated m.jpg={Local(created)}/FileCreated", await Dates(DateStrategy.Created));
        Assert.Equal($"f.txt={Local(modified)}/FileModified m.jpg={Local(modified)}/FileModified", await Dates(DateStrategy.Modified));
    }
}
