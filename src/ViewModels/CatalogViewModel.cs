using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Threading;
using MediaCatalog.Infrastructure;
using MediaCatalog.Models;
using MediaCatalog.Services;

namespace MediaCatalog.ViewModels;

/// <summary>
/// Holds one gallery section: a fixed key, title and sort date, plus the section's files and an
/// expanded flag that raises change notification through Set.
/// </summary>
public sealed class GalleryGroupViewModel : ObservableObject
{
    private bool _isExpanded;

    public GalleryGroupViewModel(string key, string title, DateTime sortDate, IEnumerable<CatalogFile> files, bool isExpanded)
    {
        Key = key;
        Title = title;
        SortDate = sortDate;
        Files = new ObservableCollection<CatalogFile>(files);
        _isExpanded = isExpanded;
    }

    public string Key { get; }
    public string Title { get; }
    public DateTime SortDate { get; }
    public ObservableCollection<CatalogFile> Files { get; }
    public int Count => Files.Count;
    /// <summary>
    /// Picks the Russian plural form from the last two digits: 11 to 14 always take the "many"
    /// form, otherwise a last digit of 1 takes the singular and 2 to 4 the "few" form, so 21 is
    /// singular, 112 "many", 23 "few".
    /// </summary>
    public string CountText => Count % 100 is >= 11 and <= 14
        ? $"{Count:N0} файлов"
        : (Count % 10) switch
        {
            1 => $"{Count:N0} файл",
            >= 2 and <= 4 => $"{Count:N0} файла",
            _ => $"{Count:N0} файлов"
        };

    public bool IsExpanded
    {
        get => _isExpanded;
        set => Set(ref _isExpanded, value);
    }
}

public sealed class SourceFilterItem : ObservableObject
{
    private bool _isSelected;

    public SourceFilterItem(CatalogSource source)
    {
        Source = source;
    }

    public CatalogSource Source { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }
}

public sealed record SortOption(SortMode Value, string Label)
{
    /// <summary>
    /// Returns only the label, so anything that shows the option as text shows Label rather than
    /// the record's default text.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record DriveChoice(string Path, string DisplayName, string Capacity)
{
    /// <summary>
    /// Drives likewise show as DisplayName.
    /// </summary>
    public override string ToString() => DisplayName;
}
