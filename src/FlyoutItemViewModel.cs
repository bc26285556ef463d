using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace TrayBar;

/// <summary>
/// One item tile in the flyout. The status brush is updated in place so data bindings
/// stay alive.
/// </summary>
public sealed class FlyoutItemViewModel(SectionItem item, string iconCacheDirectory) : INotifyPropertyChanged
{
    private readonly string _iconCacheDirectory = iconCacheDirectory;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// This is the same SectionItem the section holds, so status reads see its current LastStatus.
    /// </summary>
    public SectionItem Item { get; } = item;
    public string Name => Item.Name;

    /// <summary>Tile height; taller when a name label is shown.</summary>
    public double TileHeight { get; set; } = 92;

    /// <summary>Columns this tile spans; 1 for grid tiles, more for a row.</summary>
    public int Span { get; set; } = 1;

    /// <summary>Icon size in DIPs.</summary>
    public double IconSize { get; set; } = 20;

    /// <summary>
    /// These setters raise no change notification, so they are set once when the view model is
    /// created.
    /// </summary>
    public Visibility NameVisibility { get; set; }
    /// <summary>
    /// Span decides the template: a row when it spans more than one column, otherwise a tile.
    /// Exactly one of the two is visible.
    /// </summary>
    public Visibility TileVisibility => Span > 1 ? Visibility.Collapsed : Visibility.Visible;
    public Visibility RowVisibility => Span > 1 ? Visibility.Visible : Visibility.Collapsed;

    public ImageSource? Icon
    {
        get
        {
            // Services in the default mode get no image, so they always fall back to the monogram.
            return Item.Icon.Mode switch
            {
                ItemIconMode.Image => IconCache.GetCustomImage(Item.Icon.ImagePath),
                ItemIconMode.Letter => null,
                _ => Item.Kind == ItemKind.Service ? null : IconCache.Get(Item, _iconCacheDirectory),
            };
        }
    }

    public Visibility ImageVisibility => Icon is null ? Visibility.Collapsed : Visibility.Visible;

    public string MonogramText
    {
        get
        {
            // Custom letters are trimmed and cut to three, so "ABCD" shows "ABC". Blank text falls
            // back to the name's letter.
            var declared = Item.Icon.Mode == ItemIconMode.Letter ? Item.Icon.Text.Trim() : "";
            return declared.Length > 0 ? declared[..Math.Min(3, declared.Length)] : Monogram.Letter(Name);
        }
    }

    public Brush MonogramBrush => Item.Icon.Mode == ItemIconMode.Letter
        ? ColorTools.BrushFrom(Item.Icon.Color, "#64748B")
        : Monogram.BrushFor(Name);

    // The app's own icon when there is one, otherwise the name monogram.
    public Visibility AppImageVisibility => Icon is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility AppMonogramVisibility => Icon is null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Tighter tile corners for the flat-icon theme.</summary>
    public bool FlatIcon { get; set; }

    /// <summary>The rounded backdrop around the icon tracks the icon size.</summary>
    public double IconCell => IconSize + (FlatIcon ? 8 : 18);
    public Visibility IconBoxVisibility => FlatIcon ? Visibility.Collapsed : Visibility.Visible;
    public Thickness MonogramMargin => new(IconSize * 0.2);       // 16 -> 3.2, 20 -> 4, 24 -> 4.8
    public Thickness MinMonogramMargin => new(IconSize * 0.15);   // 16 -> 2.4, 20 -> 3, 24 -> 3.6

    public Brush StatusBrush => StatusPresentation.BrushFor(Item.LastStatus);

    /// <summary>
    /// A non-service gets a name tooltip only as a one-column tile with its label hidden.
    /// </summary>
    public string? StatusToolTip => Item.Kind == ItemKind.Service
        ? StatusPresentation.Describe(Item)
        : (Span <= 1 && NameVisibility == Visibility.Collapsed ? Name : null);

    /// <summary>Status dot over the tile icon; only for services with the badge on icon.</summary>
    public Visibility TileDotVisibility => Item.Kind == ItemKind.Service && Item.Ping?.ShowBadge == BadgeDisplay.OnIcon
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>Status dot at the row's right edge, itemized layout.</summary>
    public Visibility RowDotVisibility => Item.Kind == ItemKind.Service && Item.Ping?.ShowBadge != BadgeDisplay.Off
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>Raw hover hint: an executable path, or the URL a GET monitor checks.</summary>
    public string LaunchTarget
    {
        get
        {
            if (Item.Kind == ItemKind.App) return Item.ExecutablePath ?? "";
            var ping = Item.Ping;
            // Only HTTP GET checks with a host produce a hint; other services give an empty
            // string.
            if (ping is null || ping.Method != CheckMethod.HttpGet || string.IsNullOrWhiteSpace(ping.HostOrUrl)) return "";
            return ping.HostOrUrl.Contains("://") ? ping.HostOrUrl : "https://" + ping.HostOrUrl;
        }
    }

    /// <summary>Pushes a fresh status to the bound tile (brush plus tooltip).</summary>
    public void RefreshStatus()
    {
        // Both derived properties read LastStatus afresh when the bindings re-query them.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusBrush)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusToolTip)));
    }
}
