/*
 * The orders a catalogue query can return. DateNewest is 0, the default.
 */
namespace MediaCatalog.Models;

public enum SortMode
{
    DateNewest = 0,
    DateOldest,
    NameAsc,
    NameDesc,
    SizeDesc,
    SizeAsc,
    Type,
    Duration,
    FavoriteAdded
}
