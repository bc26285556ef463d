using System.Windows;
using System.Windows.Media;
using WinApp = System.Windows.Application;

namespace TrayBar;

/// <summary>
/// Maps a service item's <see cref="ServiceStatus"/> to a presentation brush, read
/// from the app's resources so all status colors share one definition.
/// </summary>
public static class StatusPresentation
{
    public static Brush BrushFor(ServiceStatus status)
    {
        var key = status switch
        {
            ServiceStatus.Online => "SuccessBrush",
            ServiceStatus.Offline => "DangerBrush",
            _ => "StatusUnknownBrush",
        };
        // Falls back to gray when the resource key is missing, so a theme without these keys still
        // renders.
        return WinApp.Current.TryFindResource(key) as Brush ?? Brushes.Gray;
    }

    /// <summary>
    /// A tooltip-ready description of the item's current status and, once it has been
    /// checked, how long ago that was.
    /// </summary>
    public static string Describe(SectionItem item)
    {
        var label = item.LastStatus switch
        {
            ServiceStatus.Online => "Online",
            ServiceStatus.Offline => "Offline",
            ServiceStatus.Checking => "Checking",
            _ => "Not checked yet",
        };
        // An item that has never been checked shows only its label, with no age.
        if (item.LastCheckedUtc is not { } at) return label;
        var age = DateTime.UtcNow - at;
        // The age is clamped at 0 so a timestamp slightly in the future, from clock skew, doesn't
        // print a negative number. Each unit truncates, so 119s reads "1m ago" and 150 minutes
        // reads "2h ago".
        var when = age.TotalSeconds < 60 ? $"{Math.Max(0, (int)age.TotalSeconds)}s ago"
                 : age.TotalMinutes < 60 ? $"{(int)age.TotalMinutes}m ago"
                 : $"{(int)age.TotalHours}h ago";
        return label + " — checked " + when;
    }
}
