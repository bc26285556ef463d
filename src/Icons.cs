using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Icon = System.Drawing.Icon;
using WinApp = System.Windows.Application;

namespace TrayBar;

/// <summary>
/// Glyph table for <see cref="ItemIconMode.Letter"/> items: Segoe MDL2 codepoints
/// mapped by semantic key. An unknown key falls back to the folder glyph (E8B7)
/// rather than throwing.
/// </summary>
public static class IconGlyphs
{
    public static readonly (string Key, string Glyph, string Name)[] All =
    {
        ("search", "\uE721", "Search"),
        ("folder", "\uE8B7", "Folder"),
        ("star", "\uE734", "Star"),
        ("home", "\uE80F", "Home"),
        ("globe", "\uE774", "Globe"),
        ("mail", "\uE715", "Mail"),
        ("people", "\uE716", "People"),
        ("calendar", "\uE787", "Calendar"),
        ("document", "\uE8A5", "Document"),
        ("terminal", "\uE756", "Terminal"),
        ("settings", "\uE713", "Settings"),
        ("tools", "\uE90F", "Tools"),
        ("video", "\uE714", "Video"),
        ("cloud", "\uE753", "Cloud"),
        ("link", "\uE71B", "Link"),
        ("pin", "\uE718", "Pin"),
        ("heart", "\uEB51", "Heart"),
    };

    public static string GlyphFor(string? key)
    {
        foreach (var (k, glyph, _) in All)
            if (k == key) return glyph;
        return "\uE8B7"; // unknown key → folder glyph
    }
}

/// <summary>
/// Reads a .lnk shortcut's target path and arguments through the WScript.Shell COM
/// object; null when the shell object is unavailable or the link can't be read.
/// </summary>
public static class ShortcutResolver
{
    public static (string Target, string Arguments)? Resolve(string lnkPath)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null) return null;
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(lnkPath);
            return ((string)shortcut.TargetPath, (string)shortcut.Arguments);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Item icons: app items and flows extract the associated shell icon of their
/// target (System.Drawing.Common) to a cached PNG keyed by item id, and keep the
/// loaded image in memory. Service items get no extracted icon.
/// </summary>
public static class IconCache
{
    private static readonly Dictionary<Guid, ImageSource> Memory = new();
    private static readonly Dictionary<string, ImageSource?> CustomImages = new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource? Get(SectionItem item, string cacheDirectory)
    {
        if (Memory.TryGetValue(item.Id, out var cached)) return cached;
        var loaded = LoadOrExtract(item, cacheDirectory);
        // Null is stored as well as images, so an item whose extraction failed stays blank until
        // Invalidate or Remove clears its entry.
        Memory[item.Id] = loaded; // null too, so the failure path isn't retried every refresh
        return loaded;
    }

    public static void Invalidate(Guid itemId) => Memory.Remove(itemId);

    /// <summary>
    /// Custom images: the frozen source for a user-chosen PNG or Windows Icon, cached
    /// by path; null when the file is missing or can't be read.
    /// </summary>
    public static ImageSource? GetCustomImage(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (CustomImages.TryGetValue(path, out var cached)) return cached;
        ImageSource? loaded = null;
        try
        {
            if (File.Exists(path))
                loaded = path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) ? LoadIco(path) : LoadPng(path);
        }
        catch { /* leave the placeholder */ }
        // A null result is cached too, so a missing or unreadable file is not read again until
        // InvalidateCustomImage is called for that path.
        CustomImages[path] = loaded;
        return loaded;
    }

    public static void InvalidateCustomImage(string? path)
    {
        if (!string.IsNullOrWhiteSpace(path)) CustomImages.Remove(path);
    }

    private static ImageSource LoadIco(string path)
    {
        // Asks the .ico for its 48x48 frame (the nearest size it has); the handle is copied into a
        // WPF bitmap before the Icon is disposed.
        using var ico = new Icon(path, 48, 48);
        return Imaging.CreateBitmapSourceFromHIcon(
            ico.Handle,
            Int32Rect.Empty,
            BitmapSizeOptions.FromEmptyOptions());
    }

    /// <summary>
    /// Drop any cached icon PNG that no current item references.
    /// </summary>
    public static void SweepOrphans(TrayBarConfig config, string cacheDirectory)
    {
        if (!Directory.Exists(cacheDirectory)) return;
        try
        {
            // The live names must match PngPath's format ("N" gives 32 hex digits with no dashes),
            // or every current icon would be deleted.
            var live = config.Sections.SelectMany(s => s.Items)
                .Select(i => $"{i.Id:N}.png")
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var png in Directory.GetFiles(cacheDirectory, "*.png"))
                if (!live.Contains(Path.GetFileName(png)))
                {
                    // A file that can't be deleted, for example one still locked, is skipped so
                    // the rest of the sweep still runs.
                    try { File.Delete(png); }
                    catch { }
                }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Icon cache sweep failed: " + ex.Message);
        }
    }

    public static void Remove(Guid itemId, string cacheDirectory)
    {
        Memory.Remove(itemId);
        try { if (File.Exists(PngPath(itemId, cacheDirectory))) File.Delete(PngPath(itemId, cacheDirectory)); }
        catch { }
    }

    private static string PngPath(Guid id, string dir) => Path.Combine(dir, $"{id:N}.png");

    private static string? ResolveExecutablePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (File.Exists(path)) return path;
        // A bare name such as "notepad" is looked up on PATH; a path that contains a separator but
        // doesn't exist gives up at once.
        if (path.Contains(Path.DirectorySeparatorChar) || path.Contains(Path.AltDirectorySeparatorChar)) return null;

        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var full = Path.Combine(dir, path);
                if (File.Exists(full)) return full;
                // Only a name without an extension gets ".exe" appended, so "notepad" finds
                // notepad.exe, while "tool.cmd" is matched only exactly.
                if (!Path.HasExtension(path) && File.Exists(full + ".exe")) return full + ".exe";
            }
            catch { }
        }
        return null;
    }

    private static ImageSource? LoadOrExtract(SectionItem item, string cacheDirectory)
    {
        var png = PngPath(item.Id, cacheDirectory);
        try
        {
            // A PNG already on disk is used without re-extracting, so a changed target keeps its
            // old icon until Remove deletes the file.
            if (File.Exists(png)) return LoadPng(png);

            // A flow takes its icon from the first step that has a non-blank target; service items
            // get no target and so no icon.
            var target = item.Kind == ItemKind.App ? item.ExecutablePath
                       : item.Kind == ItemKind.Flow
                           ? item.Steps.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Target))?.Target
                           : null;
            var resolved = ResolveExecutablePath(target);
            if (resolved is not null)
            {
                // A .lnk is swapped for its target before extracting the associated icon,
                // but only when that target actually exists.
                if (resolved.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                    && ShortcutResolver.Resolve(resolved) is { } link
                    && !string.IsNullOrWhiteSpace(link.Target)
                    && File.Exists(link.Target))
                {
                    resolved = link.Target;
                }

                using var icon = Icon.ExtractAssociatedIcon(resolved);
                if (icon is null) return null;
                using var bmp = icon.ToBitmap();
                // The cache directory is created only when there is an icon to write, so items
                // without icons never create it.
                Directory.CreateDirectory(cacheDirectory);
                bmp.Save(png, ImageFormat.Png);
                return LoadPng(png);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Icon extraction failed for '{item.Name}': {ex.Message}");
        }
        return null;
    }

    private static BitmapImage LoadPng(string path)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad together with IgnoreImageCache reads the file fully and releases it, so the PNG
        // can later be deleted or overwritten and the fresh copy is read.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        bmp.UriSource = new Uri(path, UriKind.Absolute);
        bmp.EndInit();
        // Frozen images can be shared across threads and are cached in static dictionaries.
        bmp.Freeze();
        return bmp;
    }
}

/// <summary>
/// The letter tile behind an item that has no real icon: the first glyph of the
/// name on a name-derived color, consistent across launches.
/// </summary>
public static class Monogram
{
    public static readonly string[] Palette =
        { "#5271FF", "#6D5DF7", "#2B8CDC", "#0E9888", "#49A05E", "#C46A1B", "#C4504E", "#A34FB8", "#64748B" };

    public static string Letter(string name)
    {
        var trimmed = name.Trim();
        // A name that starts with a surrogate pair, such as an emoji, keeps both of its units.
        return trimmed.Length == 0 ? "?" : trimmed[..(char.IsSurrogatePair(trimmed, 0) ? 2 : 1)].ToUpperInvariant();
    }

    public static Brush BrushFor(string name)
    {
        // Polynomial string hash: stable across launches (string.GetHashCode is not).
        int hash = 0;
        // Unchecked wraparound is intended. For "ab": 97*31+98 = 3105, and 3105 % 9 = 0, which
        // gives "#5271FF".
        foreach (var c in name) unchecked { hash = hash * 31 + c; }
        // Widened to long, since Math.Abs(int.MinValue) throws; every hash maps to an index from 0
        // to 8.
        var color = Palette[Math.Abs((long)hash) % Palette.Length];
        return ColorTools.BrushFrom(color, "#64748B");
    }
}
