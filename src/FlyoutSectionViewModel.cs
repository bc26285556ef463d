using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace TrayBar;

/// <summary>
/// Backs one section card of the flyout: its items (with live status brushes for service
/// pings), its visibility, and its expand/collapse state.
/// </summary>
public sealed class FlyoutSectionViewModel : INotifyPropertyChanged
{
    private readonly Section _section;
    private readonly string _iconCacheDirectory;
    private readonly bool _showNames;
    private readonly bool _flatIcons;
    private readonly int _iconSize;
    private Visibility _sectionVisibility;
    private bool _isExpanded;
    private bool _queryActive;

    public ObservableCollection<FlyoutItemViewModel> Items { get; } = new();

    public FlyoutSectionViewModel(Section section, string iconCacheDirectory, int columns, bool showItemNames, bool flatIcons, int iconSize, bool initiallyExpanded = true)
    {
        _section = section;
        _iconCacheDirectory = iconCacheDirectory;
        // Names show only when both the global setting and this section allow them.
        _showNames = showItemNames && section.ShowItemNames;
        _flatIcons = flatIcons;
        // Out-of-range sizes are pulled into 16-40, e.g. 12 becomes 16 and 64 becomes 40.
        _iconSize = Math.Clamp(iconSize, 16, 40);
        _isExpanded = initiallyExpanded;
        Columns = Math.Clamp(columns, 3, 10);
        Title = section.Name;
        var isWidgets = section.Kind == SectionKind.Widgets;
        TitleVisibility = section.ShowTitle ? Visibility.Visible : Visibility.Collapsed;
        SearchVisibility = section.Kind == SectionKind.Search ? Visibility.Visible : Visibility.Collapsed;
        ItemsVisibility = isWidgets ? Visibility.Visible : Visibility.Collapsed;
        HeaderVisibility = isWidgets ? Visibility.Visible : Visibility.Collapsed;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid Id => _section.Id;
    public bool IsSearch => _section.Kind == SectionKind.Search;
    public string Title { get; }
    public string HeaderGlyph => IconGlyphs.GlyphFor(_section.IconKey);
    public string CountText => _section.Items.Count.ToString();
    public Visibility TitleVisibility { get; }
    public Visibility HeaderVisibility { get; }
    public Visibility SearchVisibility { get; }
    public Visibility ItemsVisibility { get; }

    /// <summary>Whether the section's items are shown; the chevron follows it.</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded != value) { _isExpanded = value; RaiseExpansion(); }
        }
    }

    /// <summary>
    /// Items show when expanded, or while searching whenever there are matches, so matches
    /// in a collapsed section are never hidden.
    /// </summary>
    public Visibility ContentVisibility => _queryActive
        ? (Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed)
        : (_isExpanded ? Visibility.Visible : Visibility.Collapsed);

    /// <summary>Chevron rotation: pointing down when showing content, right when collapsed.</summary>
    public double ChevronAngle => ContentVisibility == Visibility.Visible ? 0 : -90;

    /// <summary>
    /// ContentVisibility and ChevronAngle depend on both _isExpanded and _queryActive, so every
    /// change to either must raise all three.
    /// </summary>
    private void RaiseExpansion()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ContentVisibility)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ChevronAngle)));
    }

    public Visibility SectionVisibility
    {
        get => _sectionVisibility;
        private set
        {
            if (_sectionVisibility != value)
            {
                _sectionVisibility = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SectionVisibility)));
            }
        }
    }

    /// <summary>Columns per icon row, 3-10.</summary>
    public int Columns { get; }

    /// <summary>
    /// Reapplies the search filter, reusing item view models so their status brushes
    /// keep updating while filtered.
    /// </summary>
    public void ApplyFilter(string query)
    {
        // A whitespace-only query counts as no query, so collapsed sections stay collapsed.
        _queryActive = !string.IsNullOrWhiteSpace(query);
        // Only item sections are filtered; other kinds never fill Items here.
        if (_section.Kind != SectionKind.Widgets)
        {
            // Sections other than item sections stay visible whatever the query.
            SectionVisibility = Visibility.Visible;
            RaiseExpansion();
            return;
        }

        var matches = _section.Items.Where(item => Matches(item, query)).ToList();
        var keep = matches.Select(m => m.Id).ToHashSet();

        // Removal runs backwards so deleting an entry does not shift the indices still to be
        // visited.
        for (var i = Items.Count - 1; i >= 0; i--)
        {
            if (!keep.Contains(Items[i].Item.Id)) Items.RemoveAt(i);
        }

        // Keep the surviving item view models in place and insert only the new ones at their
        // target index, so the surviving view models keep their live status brushes.
        for (var i = 0; i < matches.Count; i++)
        {
            // After removals, the survivors keep the relative order of _section.Items, and matches
            // has that order too. So at each index either the right view model is already there or
            // a new one is inserted, and the existing ones are never moved.
            if (i >= Items.Count || Items[i].Item.Id != matches[i].Id)
            {
                // A list row spans at least two columns; grid tiles stay 1 wide.
                var span = _section.Layout == SectionLayout.List ? Math.Max(2, matches[i].Span) : 1;
                // For a list row, a Span of 1 becomes 2 and 12 becomes 10 in a 10-column grid.
                // With a 24 DIP icon the tile is 76 high with names and 44 without.
                Items.Insert(i, new FlyoutItemViewModel(matches[i], _iconCacheDirectory)
                {
                    Span = Math.Clamp(span, 1, Columns),
                    NameVisibility = _showNames ? Visibility.Visible : Visibility.Collapsed,
                    TileHeight = _showNames ? _iconSize + 52 : _iconSize + 20,
                    FlatIcon = _flatIcons,
                    IconSize = _iconSize,
                });
            }
        }

        // An empty search section hides entirely instead of showing a stray header.
        SectionVisibility = matches.Count > 0 || !_queryActive ? Visibility.Visible : Visibility.Collapsed;
        // ContentVisibility also depends on Items.Count, which the filter just changed.
        RaiseExpansion();
    }

    private static bool Matches(SectionItem item, string query)
    {
        // No query matches every item, so clearing the search refills the section.
        if (string.IsNullOrWhiteSpace(query)) return true;
        // Path and ping host count only when present. Any one step target can make the item match.
        return item.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || (item.ExecutablePath?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
            || (item.Ping?.HostOrUrl.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
            || item.Steps.Any(s => s.Target.Contains(query, StringComparison.OrdinalIgnoreCase));
    }
}
