/*
 * The filters and sort order for one catalogue query. The tests show that a new instance narrows
 * nothing and sorts by DateNewest.
 */
namespace MediaCatalog.Models;

public sealed class FilterState
{
    public bool FavoritesOnly { get; set; }
    public FileCategory? Category { get; set; }
    public List<long> SourceIds { get; set; } = new();
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public string? Format { get; set; }
    public string? Orientation { get; set; }
    public string? DurationBucket { get; set; }
    public string? Search { get; set; }
    public SortMode Sort { get; set; }
}
