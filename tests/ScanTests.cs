using MediaCatalog.Models;

namespace MediaCatalog.Tests;

public class ScanTests
{
    [Fact]
    public async Task ScanReadsPhotoVideoAndDocumentMetadata()
    {
        using var catalog = await TestCatalog.CreateAsync();
        foreach (var name in new[] { "photo.jpg", "clip.mp4", "report.pdf" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", name), Path.Combine(catalog.Folder, name));
        catalog.Write("notes.txt", "Plum jam recipe");

        await catalog.AddAndScanAsync();
        var files = (await catalog.QueryAsync()).ToDictionary(f => f.Name);

        var photo = files["photo.jpg"];
        Assert.Equal((FileCategory.Photo, DateSourceKind.MediaMetadata, new DateTime(2021, 7, 14, 9, 30, 0)), (photo.Category, photo.DateSource, photo.CatalogDateLocal));
        Assert.Equal(("Canon EOS 80D", "EF-S 18-135mm", 64, 48), (photo.Camera, photo.Lens, photo.Width, photo.Height));

        var clip = files["clip.mp4"];
        Assert.Equal((FileCategory.Video, 64, 48, "h264", "aac"), (clip.Category, clip.Width, clip.Height, clip.VideoCodec, clip.AudioCodec));
        Assert.Equal(1.0, clip.DurationSeconds!.Value, 1);
        Assert.Equal(25.0, clip.FrameRate!.Value, 3);
        Assert.Equal((DateSourceKind.MediaMetadata, new DateTime(2020, 5, 1, 10, 0, 0, DateTimeKind.Utc).ToLocalTime()), (clip.DateSource, clip.CatalogDateLocal));

        var report = files["report.pdf"];
        Assert.Equal((FileCategory.Document, "Anna Petrova", 2, DateSourceKind.DocumentProperty), (report.Category, report.DocumentAuthor, report.PageCount, report.DateSource));
        Assert.Equal(new DateTime(2019, 3, 2, 12, 0, 0, DateTimeKind.Utc).ToLocalTime(), report.CatalogDateLocal);
        Assert.Contains("Quarterly harvest report", report.ContentSnippet);
        Assert.Contains("Apples and pears", report.ContentSnippet);

        var notes = files["notes.txt"];
        Assert.Equal(("Plum jam recipe", DateSourceKind.FileCreated), (notes.ContentSnippet, notes.DateSource));
    }
}
