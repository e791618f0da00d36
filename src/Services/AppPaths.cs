/*
 * Resolves one data root and derives the database, settings, thumbnail cache and log paths from
 * it. The three directories are created up front, so later writers can assume they exist.
 */
using System;
using System.IO;

namespace MediaCatalog.Services
{
    public sealed class AppPaths
    {
        public string Root { get; }

        public string Database { get; }

        public string Settings { get; }

        public string Cache { get; }

        public string Logs { get; }

        public AppPaths()
        {
            string? overrideRoot = Environment.GetEnvironmentVariable("MEDIACATALOG_DATA_ROOT");
            // A blank or whitespace-only override falls back to
            // LocalApplicationData\MediaCatalog\v1, and a relative override is resolved against
            // the current directory.
            Root = string.IsNullOrWhiteSpace(overrideRoot)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MediaCatalog", "v1")
                : Path.GetFullPath(overrideRoot);

            Database = Path.Combine(Root, "catalog.db");
            Settings = Path.Combine(Root, "settings.json");
            Cache = Path.Combine(Root, "thumbs");
            Logs = Path.Combine(Root, "logs");

            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(Cache);
            Directory.CreateDirectory(Logs);
        }
    }
}
