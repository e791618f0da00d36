/*
 * Checks that settings start at their defaults, survive a save and reload through the same data
 * root, and fall back to the defaults when the stored file cannot be parsed, then checks the
 * Russian plural form of a gallery group's file count.
 */
using MediaCatalog.Models;
using MediaCatalog.ViewModels;

namespace MediaCatalog.Tests;

public class SettingsTests
{
    [Fact]
    public async Task SettingsStartAtTheDefaultsAndWhatIsSavedOnExitIsLoadedAgain()
    {
        // All three catalogs share this data root, while each gets its own folder, so disposing
        // one leaves the settings file in place for the next.
        string root = Directory.CreateTempSubdirectory("mc-data-").FullName;
        using (var first = await TestCatalog.CreateAsync(root))
        {
            var defaults = first.Settings.Current;
            Assert.Equal((true, 50, true, DateStrategy.Auto, "System"), (defaults.WatchersEnabled, defaults.CpuPercent, defaults.ExcludeSystemHiddenReparse, defaults.DateStrategy, defaults.Theme));
            defaults.CpuPercent = 75;
            defaults.DateStrategy = DateStrategy.Modified;
            defaults.PhotoExtensions = new() { ".jpg" };
            first.Settings.TrySaveOnExit(1500);
        }

        using (var second = await TestCatalog.CreateAsync(root))
        {
            var loaded = second.Settings.Current;
            Assert.Equal((75, DateStrategy.Modified, ".jpg"), (loaded.CpuPercent, loaded.DateStrategy, string.Join(" ", loaded.PhotoExtensions)));
        }

        // Overwriting the saved file with malformed JSON must make loading fall back to the
        // defaults rather than fail.
        File.WriteAllText(Path.Combine(root, "settings.json"), "{ not json");
        using var third = await TestCatalog.CreateAsync(root);
        Assert.Equal((50, DateStrategy.Auto), (third.Settings.Current.CpuPercent, third.Settings.Current.DateStrategy));
    }

    [Theory]
    [InlineData(1, "1 файл")]
    [InlineData(2, "2 файла")]
    [InlineData(5, "5 файлов")]
    [InlineData(11, "11 файлов")]
    [InlineData(21, "21 файл")]
    [InlineData(22, "22 файла")]
    [InlineData(112, "112 файлов")]
    public void GalleryGroupCountTextTakesTheRussianPluralForm(int count, string expected)
    {
        // Counts ending in 1 take one form and those ending in 2 to 4 a second; 11 and 112 show
        // that the teens take the third form.
        var group = new GalleryGroupViewModel("key", "title", DateTime.Today, Enumerable.Range(0, count).Select(_ => new CatalogFile()), false);
        Assert.Equal(expected, group.CountText);
    }
}
