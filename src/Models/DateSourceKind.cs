namespace MediaCatalog.Models;

/// <summary>
/// Where a file's catalog date came from; the numbers are stored in files.date_source.
/// </summary>
public enum DateSourceKind
{
    MediaMetadata = 0,
    DocumentProperty = 1,
    FileCreated = 2,
    FileModified = 3
}
