namespace MediaCatalog.Models;

/// <summary>
/// All applies no category filter.
/// </summary>
public enum AppSection
{
    All = 0,
    Photos,
    Videos,
    Documents,
    Favorites
}
