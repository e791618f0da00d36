/*
 * Holds one indexed file as an immutable positional record, pairing file-system facts with
 * extracted media and document metadata.
 */
using MediaCatalog.Models;

namespace MediaCatalog.Services;

/// <summary>
/// As a record, two instances compare equal only when all these positional values match.
/// </summary>
public sealed record FileIndexRecord(long SourceId, string FullPath, string RelativePath, string Name, string Extension, FileCategory Category, long SizeBytes, DateTime CreatedUtc, DateTime ModifiedUtc, DateTime? MediaDateLocal, DateTime CatalogDateLocal, DateSourceKind DateSource, int? Width, int? Height, double? DurationSeconds, double? FrameRate, string? Camera, string? Lens, string? VideoCodec, string? AudioCodec, string? DocumentAuthor, int? PageCount, string? ContentText, ContentIndexState ContentState, string ScanId, string? NativeVolumeSerial, string? NativeFileId);
