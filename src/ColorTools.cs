using System.Windows.Media;

namespace TrayBar;

/// <summary>
/// Parses a "#RRGGBB" string into a SolidColorBrush, falling back to <paramref name="fallback"/>
/// on any invalid input (ColorConverter.ConvertFromString throws rather than returning null).
/// </summary>
public static class ColorTools
{
    public static SolidColorBrush BrushFrom(string color, string fallback = "#64748B")
    {
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }
        catch { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback)); }
    }
}
