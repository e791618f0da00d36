/*
 * The three categories a file can be catalogued under. Values start at 1.
 */
namespace MediaCatalog.Models;

public enum FileCategory
{
    Photo = 1,
    Video = 2,
    Document = 3
}
