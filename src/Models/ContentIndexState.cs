namespace MediaCatalog.Models;

/// <summary>
/// None: no text was looked for. Unsupported: a document whose format gives no text here.
/// </summary>
public enum ContentIndexState
{
    None = 0,
    Indexed,
    Unsupported
}
