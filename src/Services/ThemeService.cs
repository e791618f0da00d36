using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace MediaCatalog.Services;

/// <summary>
/// Applies the light or dark theme to the application's resources by overriding the system brush
/// keys that the standard controls look up. "System" follows Windows' app light/dark preference,
/// also when it changes while the program runs.
/// </summary>
public sealed class ThemeService : IDisposable
{
    private const string PersonalizeKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private readonly SettingsService _settings;
    private bool _subscribed;

    public ThemeService(SettingsService settings) { _settings = settings; }

    public void Initialize()
    {
        Apply();
        if (_subscribed) return;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        _subscribed = true;
    }

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // A change of the Windows light/dark preference arrives as a General change.
        if (e.Category == UserPreferenceCategory.General && _settings.Current.Theme == "System")
            Application.Current?.Dispatcher.BeginInvoke(Apply);
    }

    private void Apply()
    {
        bool dark = _settings.Current.Theme switch
        {
            "Dark" => true,
            "Light" => false,
            // AppsUseLightTheme is 0 when Windows' apps are set to dark; a missing value means light.
            _ => Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", 1) is int light && light == 0
        };
        var resources = Application.Current.Resources;
        resources[SystemColors.WindowBrushKey] = Brush(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Colors.White);
        resources[SystemColors.WindowTextBrushKey] = Brush(dark ? Colors.White : Colors.Black);
        resources[SystemColors.ControlBrushKey] = Brush(dark ? Color.FromRgb(0x2B, 0x2B, 0x2B) : Color.FromRgb(0xF0, 0xF0, 0xF0));
        resources[SystemColors.ControlTextBrushKey] = Brush(dark ? Colors.White : Colors.Black);
    }

    private static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    public void Dispose()
    {
        if (!_subscribed) return;
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        _subscribed = false;
    }
}
