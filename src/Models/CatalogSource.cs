/*
 * A folder root that is catalogued, with its enabled flag, scan state and the number of files it
 * has indexed.
 */
namespace MediaCatalog.Models;

public sealed class CatalogSource
{
    public long Id { get; set; }
    public string RootPath { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? VolumeId { get; set; }
    public bool IsDriveRoot { get; set; }
    public bool IsEnabled { get; set; }
    public SourceState State { get; set; }
    public long IndexedCount { get; set; }
}
