/*
 * ExtractAsync is the single entry point and picks a reader by category. Photos are read through
 * the directory reader of the MetadataExtractor library, and videos through the probe service.
 * Every other category goes to a reader that only handles .txt and .pdf. The photo and document
 * readers are static and share no state, so the probe is the only dependency held.
 */
using MediaCatalog.Models;
using MetadataExtractor;
using MetadataExtractor.Formats.Bmp;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Gif;
using MetadataExtractor.Formats.Jpeg;
using MetadataExtractor.Formats.Png;
using MetadataExtractor.Formats.WebP;
using UglyToad.PdfPig;

namespace MediaCatalog.Services;

/// <summary>
/// Reads what each category of file tells about itself: Exif for photos, ffprobe for videos, the
/// properties and text of PDF and plain-text documents. Failures are left to the caller.
/// </summary>
public sealed class MetadataExtractor
{
    private readonly MediaProbeService _probe;

    public MetadataExtractor(AppSettings settings, MediaProbeService probe, SimpleLogger logger) { _probe = probe; }

    /// <summary>
    /// Any category other than Photo or Video is read as a document. The FileInfo is used only for
    /// its extension, which is lower-cased so that the exact string comparisons in
    /// ReadDocumentAsync match ".TXT" or ".Pdf" too.
    /// </summary>
    public async Task<ExtractedMetadata> ExtractAsync(string path, FileCategory category, FileInfo file, CancellationToken ct)
    {
        return category switch
        {
            FileCategory.Photo => ReadPhoto(path),
            FileCategory.Video => await _probe.ProbeAsync(path, ct),
            _ => await ReadDocumentAsync(path, file.Extension.ToLowerInvariant(), ct)
        };
    }

    /// <summary>
    /// Walks every metadata directory once. Each field is filled by the first directory that yields
    /// it, and later directories never overwrite it. For example, if a JPEG header gives 64x48 and
    /// an Exif sub-IFD also gives a size, the 64x48 stays.
    /// </summary>
    private static ExtractedMetadata ReadPhoto(string path)
    {
        var meta = new ExtractedMetadata();
        foreach (var dir in ImageMetadataReader.ReadMetadata(path))
        {
            // The first directory that gives both a width and a height is kept.
            (int Width, int Height)? sizeTags = dir switch
            {
                JpegDirectory => (JpegDirectory.TagImageWidth, JpegDirectory.TagImageHeight),
                PngDirectory => (PngDirectory.TagImageWidth, PngDirectory.TagImageHeight),
                GifHeaderDirectory => (GifHeaderDirectory.TagImageWidth, GifHeaderDirectory.TagImageHeight),
                BmpHeaderDirectory => (BmpHeaderDirectory.TagImageWidth, BmpHeaderDirectory.TagImageHeight),
                WebPDirectory => (WebPDirectory.TagImageWidth, WebPDirectory.TagImageHeight),
                ExifSubIfdDirectory => (ExifDirectoryBase.TagExifImageWidth, ExifDirectoryBase.TagExifImageHeight),
                _ => null
            };
            // Both dimensions must read as integers before either is stored, so Width and Height
            // are always set together. The null check on Width skips every later size directory.
            if (meta.Width is null && sizeTags is { } tags && dir.TryGetInt32(tags.Width, out int w) && dir.TryGetInt32(tags.Height, out int h))
            {
                meta.Width = w;
                meta.Height = h;
            }
            if (dir is ExifIfd0Directory ifd0)
            {
                // Make and model are trimmed, and empty or missing parts are dropped before the
                // join. For example, a make of "X " with no model gives "X", while two missing
                // parts give an empty string, which is not stored.
                string camera = string.Join(" ", new[] { ifd0.GetString(ExifDirectoryBase.TagMake), ifd0.GetString(ExifDirectoryBase.TagModel) }.Select(x => x?.Trim()).Where(x => !string.IsNullOrEmpty(x)));
                if (camera.Length > 0) meta.Camera ??= camera;
            }
            else if (dir is ExifSubIfdDirectory sub)
            {
                // Exif dates carry no zone: they are the camera's wall-clock time, kept as it is.
                if (meta.MediaDateLocal is null && sub.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out DateTime taken))
                    meta.MediaDateLocal = taken;
                // A null lens from one sub-IFD directory leaves the field open for a later one.
                meta.Lens ??= sub.GetString(ExifDirectoryBase.TagLensModel)?.Trim();
            }
        }
        return meta;
    }

    /// <summary>
    /// Text files are read whole and marked Indexed. Formats other than .txt and .pdf return
    /// Unsupported with no other fields set.
    /// </summary>
    private static async Task<ExtractedMetadata> ReadDocumentAsync(string path, string extension, CancellationToken ct)
    {
        if (extension == ".txt")
            return new ExtractedMetadata { ContentText = await File.ReadAllTextAsync(path, ct), ContentState = ContentIndexState.Indexed };
        if (extension != ".pdf")
            return new ExtractedMetadata { ContentState = ContentIndexState.Unsupported };
        // The object below is fully built, and every page's text enumerated by string.Join, before
        // the using disposes the document at return. A blank author becomes null. The creation
        // date, which carries an offset, is converted to local time, unlike the zone-less Exif
        // date.
        using var pdf = PdfDocument.Open(path);
        return new ExtractedMetadata
        {
            DocumentAuthor = string.IsNullOrWhiteSpace(pdf.Information.Author) ? null : pdf.Information.Author,
            PageCount = pdf.NumberOfPages,
            ContentText = string.Join(Environment.NewLine, pdf.GetPages().Select(p => p.Text)),
            ContentState = ContentIndexState.Indexed,
            MediaDateLocal = pdf.Information.GetCreatedDateTimeOffset()?.LocalDateTime
        };
    }
}
