namespace MediaCatalog.Models;

/// <summary>
/// What settings.json stores. The extension lists are lower-case with the dot.
/// </summary>
public sealed class AppSettings
{
    public bool WatchersEnabled { get; set; } = true;
    public int CpuPercent { get; set; } = 50;
    public bool ExcludeSystemHiddenReparse { get; set; } = true;
    public DateStrategy DateStrategy { get; set; } = DateStrategy.Auto;
    public bool VideoHoverPreview { get; set; } = true;
    /// <summary>
    /// "System", "Light" or "Dark".
    /// </summary>
    public string Theme { get; set; } = "System";
    public List<string> PhotoExtensions { get; set; } = new() { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".heic", ".webp", ".dng", ".cr2", ".nef", ".arw" };
    public List<string> VideoExtensions { get; set; } = new() { ".mp4", ".mov", ".avi", ".mkv", ".wmv", ".m4v", ".webm" };
    public List<string> DocumentExtensions { get; set; } = new() { ".pdf", ".txt", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".rtf", ".odt" };
}
