/*
 * One catalogued file. It records where the file sits under its source, its category, size and
 * file times, and the chosen catalog date together with where that date came from. It also holds
 * the extracted media and document details, and whether the file is available and a favourite.
 */
namespace MediaCatalog.Models;

public sealed class CatalogFile
{
    public long Id { get; set; }
    public long SourceId { get; set; }
    public string FullPath { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public FileCategory Category { get; set; }
    public long SizeBytes { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime ModifiedUtc { get; set; }
    /// <summary>
    /// The local wall-clock date that date sorting and date ranges use. DateSource records which
    /// input it was taken from.
    /// </summary>
    public DateTime CatalogDateLocal { get; set; }
    public DateSourceKind DateSource { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    public double? DurationSeconds { get; set; }
    public double? FrameRate { get; set; }
    public string? Camera { get; set; }
    public string? Lens { get; set; }
    public string? VideoCodec { get; set; }
    public string? AudioCodec { get; set; }
    public string? DocumentAuthor { get; set; }
    public int? PageCount { get; set; }
    public string? ContentSnippet { get; set; }
    public bool IsAvailable { get; set; }
    public bool IsFavorite { get; set; }
    public DateTime? FavoriteAddedUtc { get; set; }
}
