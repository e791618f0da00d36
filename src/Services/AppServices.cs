/*
 * Builds the application's service graph in dependency order and tears part of it down on exit;
 * the constructor is private, so instances come only from CreateAsync. CreateAsync creates paths
 * and a logger first, loads settings before anything reads settings.Current, initializes the
 * database before the indexer and watchers are built on it, and initializes the theme last.
 * Dispose stops the watchers and the theme, then undoes the session-only hover-preview override
 * and saves settings under a time limit. Each Dispose failure is logged rather than allowed to
 * stop the later steps.
 */
using System;
using System.Threading.Tasks;

namespace MediaCatalog.Services
{
    public sealed class AppServices : IDisposable
    {
        public AppPaths Paths { get; }

        public SimpleLogger Logger { get; }

        public SettingsService Settings { get; }

        public ThemeService Theme { get; }

        public DatabaseService Database { get; }

        public MediaProbeService MediaProbe { get; }

        public MetadataExtractor Metadata { get; }

        public ThumbnailService Thumbnails { get; }

        public IndexingService Indexer { get; }

        public FileWatcherService Watchers { get; }

        public FileActionService FileActions { get; }

        public WindowsFileIdentityService FileIdentity { get; }

        /// <summary>
        /// Holds the setting value read before any override, and is only consulted in Dispose when
        /// video previews are unavailable.
        /// </summary>
        private bool _videoHoverPreview;

        private AppServices(AppPaths paths, SimpleLogger logger, SettingsService settings, ThemeService theme, DatabaseService database, MediaProbeService probe, MetadataExtractor metadata, ThumbnailService thumbnails, IndexingService indexer, FileWatcherService watchers, FileActionService actions, WindowsFileIdentityService identity)
        {
            Paths = paths;
            Logger = logger;
            Settings = settings;
            Theme = theme;
            Database = database;
            MediaProbe = probe;
            Metadata = metadata;
            Thumbnails = thumbnails;
            Indexer = indexer;
            Watchers = watchers;
            FileActions = actions;
            FileIdentity = identity;
        }

        /// <summary>
        /// Any exception from loading settings or initializing the database propagates to the
        /// caller, and services already created by then, such as the logger, are not disposed here.
        /// </summary>
        public static async Task<AppServices> CreateAsync()
        {
            BootstrapDiagnostics.Write("AppServices: creating paths.");
            AppPaths paths = new AppPaths();
            SimpleLogger logger = new SimpleLogger(paths.Logs);
            logger.Info("Application bootstrap started.");

            BootstrapDiagnostics.Write("AppServices: loading settings.");
            SettingsService settings = new SettingsService(paths, logger);

            await settings.LoadAsync();

            ThemeService theme = new ThemeService(settings);

            BootstrapDiagnostics.Write("AppServices: initializing database.");
            DatabaseService db = new DatabaseService(paths, logger);

            // FtsAvailable is only meaningful once this await completes, which is why it is first
            // logged on the next line.
            await db.InitializeAsync();

            BootstrapDiagnostics.Write($"AppServices: database initialized. FTS5={db.FtsAvailable}.");
            MediaProbeService probe = new MediaProbeService();
            MetadataExtractor metadata = new MetadataExtractor(settings.Current, probe, logger);
            ThumbnailService thumbnails = new ThumbnailService(paths, settings.Current, logger);

            // Hover previews are switched off whenever the thumbnail service reports video
            // previews unavailable, overriding the loaded setting for this session only: Dispose
            // puts the loaded value back before saving.
            bool videoHoverPreview = settings.Current.VideoHoverPreview;
            if (!thumbnails.VideoPreviewAvailable)
            {
                settings.Current.VideoHoverPreview = false;
            }

            WindowsFileIdentityService identity = new WindowsFileIdentityService();
            IndexingService indexer = new IndexingService(db, settings, metadata, logger, identity);
            FileWatcherService watchers = new FileWatcherService(indexer, db, settings, logger);
            FileActionService actions = new FileActionService();

            // The loaded hover value is set through an object initializer because the constructor
            // does not take it.
            AppServices services = new AppServices(paths, logger, settings, theme, db, probe, metadata, thumbnails, indexer, watchers, actions, identity) { _videoHoverPreview = videoHoverPreview };

            BootstrapDiagnostics.Write("AppServices: initializing theme.");
            // This runs after the whole graph is built, so a failure here leaves a constructed
            // AppServices that is never returned or disposed.
            theme.Initialize();

            BootstrapDiagnostics.Write("AppServices: ready.");
            logger.Info($"Application services ready. FTS5={db.FtsAvailable}.");

            return services;
        }

        public void Dispose()
        {
            BootstrapDiagnostics.Write("AppServices.Dispose entered.");

            // Each step has its own try/catch, so a failing watcher or theme dispose cannot skip
            // the settings save.
            try
            {
                Watchers.Dispose();
            }
            catch (Exception exception)
            {
                Logger.Warn("Watcher dispose failed: " + exception.Message);
            }

            BootstrapDiagnostics.Write("Watchers disposed.");

            try
            {
                Theme.Dispose();
            }
            catch (Exception exception)
            {
                Logger.Warn("Theme dispose failed: " + exception.Message);
            }

            BootstrapDiagnostics.Write("Theme disposed.");

            try
            {
                // Availability is checked again at exit. If previews are unavailable, the loaded
                // value is restored so the forced false is not persisted. Example: the setting
                // loads as true, previews are unavailable, so it is forced to false at startup and
                // set back to true here before saving.
                if (!Thumbnails.VideoPreviewAvailable)
                {
                    Settings.Current.VideoHoverPreview = _videoHoverPreview;
                }

                // The save is bounded to 1500 ms, so closing the application does not wait on it
                // indefinitely.
                Settings.TrySaveOnExit(1500);
            }
            catch (Exception exception)
            {
                Logger.Warn("Final settings save failed: " + exception.Message);
            }

            BootstrapDiagnostics.Write("Final settings save finished.");
        }
    }
}
