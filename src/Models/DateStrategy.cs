namespace MediaCatalog.Models;

/// <summary>
/// Auto takes the media date, else the file's creation time.
/// </summary>
public enum DateStrategy
{
    Auto = 0,
    Created,
    Modified
}
