using MediaCatalog.Models;

namespace MediaCatalog.Services;

public static class FileTypeService
{
    /// <summary>
    /// The category whose extension list holds the path's extension, compared case-insensitively;
    /// null when none does.
    /// </summary>
    public static FileCategory? Classify(string path, AppSettings settings)
    {
        string ext = Path.GetExtension(path);
        if (settings.PhotoExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase)) return FileCategory.Photo;
        if (settings.VideoExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase)) return FileCategory.Video;
        if (settings.DocumentExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase)) return FileCategory.Document;
        return null;
    }
}
