using MediaCatalog.Models;

namespace MediaCatalog.Services;

public sealed class ThumbnailService
{
    public ThumbnailService(AppPaths paths, AppSettings settings, SimpleLogger logger)
    {
        VideoPreviewAvailable = ExternalToolLocator.Resolve(Path.Combine(AppContext.BaseDirectory, "Tools", "ffmpeg", "ffmpeg.exe"), "ffmpeg.exe") is not null;
    }

    /// <summary>
    /// True when ffmpeg is bundled beside the program or found on PATH.
    /// </summary>
    public bool VideoPreviewAvailable { get; }
}
