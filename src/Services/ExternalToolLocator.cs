/*
 * Returns the bundled path when that file exists; otherwise returns the first PATH directory that
 * holds a file with the given name. Returns null when neither is found or the lookup throws.
 */
namespace MediaCatalog.Services;

/// <summary>
/// Resolves an external command-line tool from an exact bundled path or, failing that, the current PATH.
/// </summary>
public static class ExternalToolLocator
{
    public static string? Resolve(string bundledPath, string executableName)
    {
        try
        {
            if (File.Exists(bundledPath))
                return bundledPath;

            var path = Environment.GetEnvironmentVariable("PATH");
            if (string.IsNullOrWhiteSpace(path))
                return null;

            // Empty PATH entries are dropped and the rest are trimmed, so stray separators or
            // spaces do not produce bogus directories.
            foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // An exception for one directory skips only that directory, and the search moves
                // on to the next entry.
                try
                {
                    var candidate = Path.Combine(dir, executableName);
                    if (File.Exists(candidate))
                        return candidate;
                }
                catch
                {
                }
            }
        }
        catch
        {
            return null;
        }

        return null;
    }
}
