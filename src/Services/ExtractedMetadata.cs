/*
 * The results of reading one file. Fields stay null, and ContentState stays None, until the reader
 * for that category fills them in.
 */
using MediaCatalog.Models;

namespace MediaCatalog.Services;

/// <summary>
/// What extraction found in one file; a new instance is empty.
/// </summary>
public sealed class ExtractedMetadata
{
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
    public string? ContentText { get; set; }
    public ContentIndexState ContentState { get; set; }
    /// <summary>
    /// The time taken from the file's own metadata, which the Auto strategy prefers over file
    /// times.
    /// </summary>
    public DateTime? MediaDateLocal { get; set; }
}
