namespace MediaCatalog.Models;

/// <summary>
/// New and relocated sources are stored as NeedsReconcile and wait for a scan.
/// </summary>
public enum SourceState
{
    NeedsReconcile = 0,
    Indexing,
    Ready,
    Unavailable,
    Error
}
