/*
 * Builds the services at start-up, starts the folder watchers and then scans the sources. On exit
 * it disposes the services.
 */
using System.Windows;
using MediaCatalog.Services;

namespace MediaCatalog;

public partial class App : Application
{
    private AppServices? _services;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _services = await AppServices.CreateAsync();
        await _services.Watchers.StartAsync();
        await _services.Indexer.ScanAllAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // _services stays null until CreateAsync completes, so the null check covers an exit that
        // comes before that.
        _services?.Dispose();
        base.OnExit(e);
    }
}
