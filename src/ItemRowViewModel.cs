/*
 * Wraps one SectionItem as a list row: display properties (label, secondary line, icon or
 * monogram, service status dot) are computed from the item on every read, beside an inline editor
 * held in separate text and index fields. The editor runs in order: BeginEdit copies the item into
 * the edit fields, IsDirty compares them back, Validate checks them and may rewrite EditHost, and
 * CommitToModel writes them into the item. RefreshRow then raises the display properties, because
 * nothing recomputes until a change is raised. Status results reach the row only through
 * RefreshStatus.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace TrayBar;

public sealed class ItemRowViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public SectionItem Item { get; }
    public bool IsNew { get; set; }

    public string Name => Item.Name;
    /// <summary>
    /// Any kind other than App or Service is labelled "Flow".
    /// </summary>
    public string KindLabel => Item.Kind switch { ItemKind.App => "App", ItemKind.Service => "Service", _ => "Flow" };

    /// <summary>
    /// Services show host, method and interval, for example "example.com  ·  HTTP every 30s", or an
    /// empty string when no Ping config exists.
    /// </summary>
    public string Secondary => Item.Kind switch
    {
        ItemKind.App => Item.ExecutablePath ?? "",
        ItemKind.Flow => Item.Steps.Count == 0
            ? "No steps yet"
            : string.Join("  →  ", Item.Steps.Select(StepLabel)),
        _ => Item.Ping is { } p ? $"{p.HostOrUrl}  ·  {MethodLabel(p.Method)} every {p.IntervalSeconds}s" : "",
    };

    /// <summary>A short name for a flow step: a URL's host, or the executable's name without its path.</summary>
    private static string StepLabel(FlowStep step)
    {
        // Blank targets show "?". Targets with "://" show the URI host when it parses, otherwise
        // the raw text. Paths show the file name without extension, so "C:\Tools\sync.exe" shows
        // "sync".
        var target = step.Target.Trim();
        if (target.Length == 0) return "?";
        if (target.Contains("://"))
            return Uri.TryCreate(target, UriKind.Absolute, out var uri) && uri.Host.Length > 0 ? uri.Host : target;
        // Any exception from path parsing falls back to the raw target.
        try
        {
            var name = Path.GetFileNameWithoutExtension(target);
            return name.Length > 0 ? name : target;
        }
        catch { return target; }
    }

    /// <summary>
    /// Any method other than HttpGet or TcpPort is labelled "ping".
    /// </summary>
    private static string MethodLabel(CheckMethod method) => method switch
    {
        CheckMethod.HttpGet => "HTTP",
        CheckMethod.TcpPort => "TCP",
        _ => "ping",
    };

    /// <summary>
    /// Set only by the constructor and passed to IconCache.Get for auto-mode icons.
    /// </summary>
    private readonly string _iconDirectory;

    // --- icon ------------------------------------------------------------------
    public ImageSource? Icon => Item.Icon.Mode switch
    {
        ItemIconMode.Image  => IconCache.GetCustomImage(Item.Icon.ImagePath),
        ItemIconMode.Letter => null,
        _ => Item.Kind == ItemKind.Service ? null : IconCache.Get(Item, _iconDirectory),
    };
    /// <summary>
    /// Icon is recomputed on each read, so each of these calls into IconCache again. Letter mode
    /// always yields null, and so does auto mode for services, which then show the monogram.
    /// </summary>
    public Visibility ImageVisibility => Icon != null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility MonogramVisibility => Icon == null ? Visibility.Visible : Visibility.Collapsed;
    public string MonogramText
    {
        get
        {
            // Custom letters are used only in Letter mode and are cut to at most three characters,
            // so "ABCD" shows "ABC". Blank text falls back to a letter derived from Name.
            var text = Item.Icon.Mode == ItemIconMode.Letter ? Item.Icon.Text.Trim() : "";
            return text.Length > 0 ? text[..Math.Min(3, text.Length)] : Monogram.Letter(Name);
        }
    }
    /// <summary>
    /// Letter mode uses the chosen colour with "#64748B" passed as the fallback; every other mode
    /// derives the brush from the name.
    /// </summary>
    public Brush MonogramBrush => Item.Icon.Mode == ItemIconMode.Letter
        ? ColorTools.BrushFrom(Item.Icon.Color, "#64748B")
        : Monogram.BrushFor(Name);

    // --- status dot (services only) --------------------------------------------
    public Visibility DotVisibility => Item.Kind == ItemKind.Service ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// These read Item.LastStatus, which is set outside this class; RefreshStatus is their only
    /// change notification.
    /// </summary>
    public Brush StatusBrush => StatusPresentation.BrushFor(Item.LastStatus);
    public bool IsChecking => Item.LastStatus == ServiceStatus.Checking;
    public string StatusToolTip => StatusPresentation.Describe(Item);
    public string StatusName => Item.LastStatus.ToString();

    /// <summary>
    /// Edit fields keep their defaults until BeginEdit loads them.
    /// </summary>
    public ItemRowViewModel(SectionItem item, string iconDirectory) { Item = item; _iconDirectory = iconDirectory; }

    // --- inline editor state ---------------------------------------------------
    private bool _isEditing;
    /// <summary>
    /// EditorVisibility has no setter of its own, so it is raised here with IsEditing.
    /// </summary>
    public bool IsEditing { get => _isEditing; set { _isEditing = value; Raise(); Raise(nameof(EditorVisibility)); } }
    public Visibility EditorVisibility => IsEditing ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Exactly one of these three is visible for App, Service or Flow.
    /// </summary>
    public Visibility AppEditorVisibility => Item.Kind == ItemKind.App ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ServiceEditorVisibility => Item.Kind == ItemKind.Service ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FlowEditorVisibility => Item.Kind == ItemKind.Flow ? Visibility.Visible : Visibility.Collapsed;
    public string EditorTitle => Item.Kind switch
    {
        ItemKind.Service => "Editing \"" + Name + "\" — availability check",
        ItemKind.Flow => "Editing \"" + Name + "\" — flow steps",
        _ => "Editing \"" + Name + "\"",
    };

    /// <summary>
    /// Kept as strings so text boxes can hold invalid input until Validate. The "30" and "3"
    /// defaults match the fallbacks in BeginEdit.
    /// </summary>
    private string _editName = "", _editPath = "", _editHost = "", _editPort = "", _editAuthHeader = "", _editInterval = "30", _editTimeout = "3";
    public string EditName { get => _editName; set { _editName = value; Raise(); } }
    public string EditPath { get => _editPath; set { _editPath = value; Raise(); } }
    private bool _editRunAsAdmin;
    public bool EditRunAsAdmin { get => _editRunAsAdmin; set { _editRunAsAdmin = value; Raise(); } }
    public string EditHost { get => _editHost; set { _editHost = value; Raise(); } }
    private int _editMethodIndex;
    /// <summary>0 = ping, 1 = HTTP, 2 = TCP.</summary>
    public int EditMethodIndex { get => _editMethodIndex; set { _editMethodIndex = value; Raise(); Raise(nameof(PortVisibility)); Raise(nameof(HttpOptionsVisibility)); } }
    /// <summary>
    /// Index 2 (TCP) shows the port box and index 1 (HTTP) shows the HTTP options. The
    /// EditMethodIndex setter raises both.
    /// </summary>
    public Visibility PortVisibility => EditMethodIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility HttpOptionsVisibility => EditMethodIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
    public string EditPort { get => _editPort; set { _editPort = value; Raise(); } }

    /// <summary>
    /// Rebuilt by BeginEdit. The collection notifies only additions and removals; each step row
    /// raises its own field changes.
    /// </summary>
    public ObservableCollection<FlowStepEditViewModel> EditSteps { get; } = new();
    public string EditAuthHeader { get => _editAuthHeader; set { _editAuthHeader = value; Raise(); } }

    private bool _editIgnoreCert;
    public bool EditIgnoreCert { get => _editIgnoreCert; set { _editIgnoreCert = value; Raise(); } }
    public string EditInterval { get => _editInterval; set { _editInterval = value; Raise(); } }
    public string EditTimeout { get => _editTimeout; set { _editTimeout = value; Raise(); } }
    private int _editBadgeIndex;
    /// <summary>
    /// 0 maps to BadgeDisplay.OnIcon and 1 to InListOnly, both when loading and when committing.
    /// </summary>
    public int EditBadgeIndex { get => _editBadgeIndex; set { _editBadgeIndex = value; Raise(); } }

    // icon editor
    private int _editIconModeIndex;
    /// <summary>
    /// 0 = Auto, 1 = Image, 2 = Letter; the setter also raises both dependent visibilities.
    /// </summary>
    public int EditIconModeIndex { get => _editIconModeIndex; set { _editIconModeIndex = value; Raise(); Raise(nameof(EditIconImageVisibility)); Raise(nameof(EditIconLetterVisibility)); } }
    public Visibility EditIconImageVisibility => EditIconModeIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility EditIconLetterVisibility => EditIconModeIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
    private string _editIconImagePath = "";
    public string EditIconImagePath { get => _editIconImagePath; set { _editIconImagePath = value; Raise(); } }
    private string _editIconText = "";
    public string EditIconText { get => _editIconText; set { _editIconText = value; Raise(); } }
    private int _editIconColorIndex;
    /// <summary>
    /// Index into Monogram.Palette, clamped to the palette bounds wherever it is read.
    /// </summary>
    public int EditIconColorIndex { get => _editIconColorIndex; set { _editIconColorIndex = value; Raise(); } }

    // list-item width
    private int _editSpanIndex;
    /// <summary>
    /// Indexes 0–3 stand for Span 1–4.
    /// </summary>
    public int EditSpanIndex { get => _editSpanIndex; set { _editSpanIndex = value; Raise(); } }

    private string _errorText = "";
    /// <summary>
    /// Setting an empty string hides the error area through ErrorVisibility.
    /// </summary>
    public string ErrorText { get => _errorText; set { _errorText = value; Raise(); Raise(nameof(ErrorVisibility)); } }
    public Visibility ErrorVisibility => string.IsNullOrEmpty(ErrorText) ? Visibility.Collapsed : Visibility.Visible;

    public void BeginEdit()
    {
        // Every field is loaded whatever the kind, so switching editor panels never shows stale
        // values.
        EditName = Item.Name;
        EditPath = Item.ExecutablePath ?? "";
        EditRunAsAdmin = Item.RunAsAdministrator;
        var p = Item.Ping;
        EditHost = p?.HostOrUrl ?? "";
        // A null Ping makes the switch input null, which falls to index 0 (ping).
        EditMethodIndex = p?.Method switch { CheckMethod.HttpGet => 1, CheckMethod.TcpPort => 2, _ => 0 };
        EditPort = p?.Port?.ToString() ?? "";
        EditInterval = (p?.IntervalSeconds ?? 30).ToString();
        EditTimeout = (p?.TimeoutSeconds ?? 3).ToString();
        EditBadgeIndex = p?.ShowBadge == BadgeDisplay.InListOnly ? 1 : 0;
        EditAuthHeader = p?.AuthHeader ?? "";
        EditIgnoreCert = p?.IgnoreCertificateErrors ?? false;
        // Cleared first so reopening the editor does not duplicate step rows.
        EditSteps.Clear();
        foreach (var step in Item.Steps)
            EditSteps.Add(new FlowStepEditViewModel { Target = step.Target, Arguments = step.Arguments ?? "", Delay = step.DelaySeconds.ToString() });
        // A flow with no steps gets one blank row to fill in.
        if (Item.Kind == ItemKind.Flow && EditSteps.Count == 0)
            EditSteps.Add(new FlowStepEditViewModel { Delay = "0" });
        EditIconModeIndex = Item.Icon.Mode switch { ItemIconMode.Image => 1, ItemIconMode.Letter => 2, _ => 0 };
        EditIconImagePath = Item.Icon.ImagePath ?? "";
        EditIconText = Item.Icon.Text;
        // A colour not found in the palette selects index 0.
        var colorIndex = Array.FindIndex(Monogram.Palette, c => c.Equals(Item.Icon.Color, StringComparison.OrdinalIgnoreCase));
        EditIconColorIndex = colorIndex >= 0 ? colorIndex : 0;
        // An out-of-range span is clamped first, so Span 0 gives index 0 and Span 7 gives index 3.
        EditSpanIndex = Math.Clamp(Item.Span, 1, 4) - 1;
        ErrorText = "";
        IsEditing = true;
        // Raised after loading because Name may have changed since the title was last read.
        Raise(nameof(EditorTitle));
    }

    /// <summary>True if the editor fields differ from the saved item.</summary>
    public bool IsDirty()
    {
        if (IsNew) return true;   // an unsaved new item is always worth keeping
        // Edit values are trimmed before comparing, as CommitToModel trims them, so added
        // surrounding spaces alone do not make the item dirty.
        if (EditName.Trim() != Item.Name) return true;
        var iconModeIndex = Item.Icon.Mode switch { ItemIconMode.Image => 1, ItemIconMode.Letter => 2, _ => 0 };
        // Colour counts only in Letter mode, because other modes never show it.
        if (EditIconModeIndex != iconModeIndex
            || EditIconImagePath.Trim() != (Item.Icon.ImagePath ?? "")
            || EditIconText.Trim() != Item.Icon.Text
            || (EditIconModeIndex == 2 && !string.Equals(Monogram.Palette[Math.Clamp(EditIconColorIndex, 0, Monogram.Palette.Length - 1)], Item.Icon.Color, StringComparison.OrdinalIgnoreCase))
            || EditSpanIndex + 1 != Math.Clamp(Item.Span, 1, 4))
            return true;

        // For apps, only the path and the admin flag matter beyond the common fields.
        if (Item.Kind == ItemKind.App) return EditPath.Trim() != (Item.ExecutablePath ?? "") || EditRunAsAdmin != Item.RunAsAdministrator;

        if (Item.Kind == ItemKind.Flow)
        {
            // Steps are compared by position, so reordering counts as a change. Delays are
            // compared through DelayValue, so blank or unparseable text counts as 0.
            if (EditSteps.Count != Item.Steps.Count) return true;
            for (var i = 0; i < EditSteps.Count; i++)
                if (EditSteps[i].Target.Trim() != Item.Steps[i].Target || EditSteps[i].Arguments.Trim() != (Item.Steps[i].Arguments ?? "") || EditSteps[i].DelayValue != Item.Steps[i].DelaySeconds)
                    return true;
            return false;
        }

        // A service with no config is compared against a default PingConfig.
        var cfg = Item.Ping ?? new PingConfig();
        // Interval, timeout and port are compared as text against the saved numbers' ToString.
        var methodIndex = cfg.Method switch { CheckMethod.HttpGet => 1, CheckMethod.TcpPort => 2, _ => 0 };
        return EditHost.Trim() != cfg.HostOrUrl
            || EditMethodIndex != methodIndex
            || EditPort.Trim() != (cfg.Port?.ToString() ?? "")
            || EditInterval.Trim() != cfg.IntervalSeconds.ToString()
            || EditTimeout.Trim() != cfg.TimeoutSeconds.ToString()
            || EditBadgeIndex != (cfg.ShowBadge == BadgeDisplay.InListOnly ? 1 : 0)
            || EditAuthHeader.Trim() != (cfg.AuthHeader ?? "")
            || EditIgnoreCert != cfg.IgnoreCertificateErrors;
    }

    /// <summary>
    /// The first failing check sets ErrorText and returns false; success clears ErrorText.
    /// CommitToModel relies on this having passed.
    /// </summary>
    public bool Validate()
    {
        if (string.IsNullOrWhiteSpace(EditName)) { ErrorText = "Name is required."; return false; }

        // Only Image mode needs an existing file; other modes ignore the path.
        if (EditIconModeIndex == 1)
        {
            var path = EditIconImagePath.Trim();
            if (path.Length == 0) { ErrorText = "Choose an image for the icon."; return false; }
            if (!File.Exists(path)) { ErrorText = "Icon image not found — check the path."; return false; }
        }

        if (Item.Kind == ItemKind.App)
        {
            var exe = EditPath.Trim();
            if (exe.Length == 0) { ErrorText = "Path is required."; return false; }
            if (!PathLooksLaunchable(exe)) { ErrorText = "File not found — check the path."; return false; }
            ErrorText = "";
            return true;
        }

        if (Item.Kind == ItemKind.Flow)
        {
            if (EditSteps.Count == 0) { ErrorText = "Add at least one step."; return false; }
            for (var i = 0; i < EditSteps.Count; i++)
            {
                var target = EditSteps[i].Target.Trim();
                if (target.Length == 0) { ErrorText = $"Step {i + 1}: target is required — fill it in or remove the step."; return false; }
                // Targets containing "://" are treated as URLs and skip the file check.
                if (!target.Contains("://") && !PathLooksLaunchable(target)) { ErrorText = $"Step {i + 1}: file not found — check the path."; return false; }
                // A blank delay passes because TryParseDelay reads it as 0.
                if (!EditSteps[i].TryParseDelay(out _)) { ErrorText = $"Step {i + 1}: delay must be between 0 and 600 seconds."; return false; }
            }
            ErrorText = "";
            return true;
        }

        if (string.IsNullOrWhiteSpace(EditHost)) { ErrorText = "Host or URL is required."; return false; }
        // The port is checked only for TCP; other methods ignore it.
        if (EditMethodIndex == 2)
        {
            if (!int.TryParse(EditPort.Trim(), out var port) || port is < 1 or > 65535) { ErrorText = "Port must be between 1 and 65535."; return false; }
        }
        if (!int.TryParse(EditInterval.Trim(), out var interval) || interval < 5) { ErrorText = "Interval must be at least 5 seconds."; return false; }
        // Timeout must be below the interval, so an interval of 5 allows timeouts of 1 to 4.
        if (!int.TryParse(EditTimeout.Trim(), out var timeout) || timeout < 1 || timeout >= interval) { ErrorText = "Timeout must be at least 1 second and less than the interval."; return false; }
        if (EditMethodIndex == 1 && !EditHost.Contains("://")) EditHost = "https://" + EditHost.Trim();
        ErrorText = "";
        return true;
    }

    /// <summary>True if the text names something we could start: an existing file or folder — absolute or relative like "notepad" — or a bare command on PATH.</summary>
    private static bool PathLooksLaunchable(string path)
    {
        // Relative names are resolved against the current directory. Text containing a separator
        // that does not exist fails without a PATH search.
        if (File.Exists(path) || Directory.Exists(path)) return true;
        if (path.Contains(Path.DirectorySeparatorChar) || path.Contains(Path.AltDirectorySeparatorChar)) return false;
        // Bare names are tried in each PATH folder as given and with ".exe" appended, so "notepad"
        // matches "notepad.exe".
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Path.Combine or File.Exists can throw on malformed entries; those folders are
            // skipped.
            try { if (File.Exists(Path.Combine(dir, path)) || File.Exists(Path.Combine(dir, path + ".exe"))) return true; }
            catch { /* ignore malformed PATH entries */ }
        }
        return false;
    }

    /// <summary>
    /// Must follow a successful Validate, because int.Parse below throws on non-numeric interval or
    /// timeout text. Common fields are written for every kind. Apps and flows return early, leaving
    /// Ping untouched, and services leave the path and steps as they were.
    /// </summary>
    public void CommitToModel()
    {
        Item.Name = EditName.Trim();
        Item.Icon.Mode = EditIconModeIndex switch { 1 => ItemIconMode.Image, 2 => ItemIconMode.Letter, _ => ItemIconMode.Auto };
        // The image path and colour are stored even when the mode does not use them, so they
        // survive switching modes.
        Item.Icon.ImagePath = string.IsNullOrWhiteSpace(EditIconImagePath) ? null : EditIconImagePath.Trim();
        Item.Icon.Text = EditIconText.Trim();
        Item.Icon.Color = Monogram.Palette[Math.Clamp(EditIconColorIndex, 0, Monogram.Palette.Length - 1)];
        Item.Span = Math.Clamp(EditSpanIndex + 1, 1, 4);

        if (Item.Kind == ItemKind.App)
        {
            Item.ExecutablePath = EditPath.Trim();
            Item.RunAsAdministrator = EditRunAsAdmin;
            return;
        }
        if (Item.Kind == ItemKind.Flow)
        {
            // Replaces the step list with new FlowStep objects. Blank arguments become null and
            // delays come from DelayValue.
            Item.Steps = EditSteps.Select(s => new FlowStep { Target = s.Target.Trim(), Arguments = string.IsNullOrWhiteSpace(s.Arguments) ? null : s.Arguments.Trim(), DelaySeconds = s.DelayValue }).ToList();
            return;
        }
        // Creates a config when the service has none.
        Item.Ping ??= new PingConfig();
        Item.Ping.HostOrUrl = EditHost.Trim();
        Item.Ping.Method = EditMethodIndex switch { 1 => CheckMethod.HttpGet, 2 => CheckMethod.TcpPort, _ => CheckMethod.IcmpPing };
        // The port is kept only for TCP and cleared to null otherwise.
        Item.Ping.Port = EditMethodIndex == 2 && int.TryParse(EditPort.Trim(), out var port) ? port : null;
        Item.Ping.IntervalSeconds = int.Parse(EditInterval.Trim());
        Item.Ping.TimeoutSeconds = int.Parse(EditTimeout.Trim());
        Item.Ping.ShowBadge = EditBadgeIndex == 1 ? BadgeDisplay.InListOnly : BadgeDisplay.OnIcon;
        Item.Ping.AuthHeader = string.IsNullOrWhiteSpace(EditAuthHeader) ? null : EditAuthHeader.Trim();
        Item.Ping.IgnoreCertificateErrors = EditIgnoreCert;
    }

    /// <summary>
    /// Call after CommitToModel. The cached icon is invalidated first so the raised Icon reads a
    /// fresh image.
    /// </summary>
    public void RefreshRow()
    {
        IconCache.Invalidate(Item.Id);
        Raise(nameof(Name)); Raise(nameof(Secondary)); Raise(nameof(Icon)); Raise(nameof(ImageVisibility));
        Raise(nameof(MonogramVisibility)); Raise(nameof(MonogramText)); Raise(nameof(MonogramBrush));
        Raise(nameof(EditorTitle));
    }
    /// <summary>Called on availability results — the dot and tooltip change, nothing else does.</summary>
    public void RefreshStatus()
    {
        // Only the status-bound properties are raised here.
        Raise(nameof(StatusBrush)); Raise(nameof(IsChecking)); Raise(nameof(StatusToolTip)); Raise(nameof(StatusName));
    }
    /// <summary>
    /// With no argument, CallerMemberName supplies the calling property's name.
    /// </summary>
    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
