/*
 * Runs the settings window: a list of sections, an editor for the selected section, and that
 * section's items, each with an inline editor. SectionRows and ItemRows are built in the same
 * order as Cfg.Sections and the selected section's Items, and the move, delete and duplicate
 * handlers keep both lists aligned by index and renumber Order after each change. The _loadingUi
 * flag stops handlers from writing back while controls are filled. At most one item editor is
 * open, held in _openEditor; edits go to the row's edit fields and reach the model only on save,
 * and new items stay out of the section until saved. Every model change is announced through
 * _svc.NotifyChanged, and placement is saved and flushed on close.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace TrayBar;

public partial class SettingsWindow : Window
{
    private const string DialogTitle = "TrayBar settings";

    /// <summary>
    /// Source of the live config (Current), change notification, saving and the icon cache
    /// directory.
    /// </summary>
    private readonly TrayBarSettingsService _svc;
    private readonly StatusCheckService _status;
    private readonly AnalyticsService? _analytics;
    private readonly UpdateWatcher? _updateWatcher;

    /// <summary>Suppresses editor change-tracking while values are loaded into controls.</summary>
    private bool _loadingUi;
    /// <summary>
    /// The one row whose inline editor is open, or null. While it is set, drag reordering and
    /// Alt+arrow moves of items are blocked.
    /// </summary>
    private ItemRowViewModel? _openEditor;

    public ObservableCollection<SectionRowViewModel> SectionRows { get; } = new();
    public ObservableCollection<ItemRowViewModel> ItemRows { get; } = new();

    /// <summary>
    /// Read through the service on every use, so each access sees its current config object.
    /// </summary>
    private TrayBarConfig Cfg => _svc.Current;

    private SectionRowViewModel? SelectedSection =>
        SectionsList.SelectedItem as SectionRowViewModel;

    public SettingsWindow(TrayBarSettingsService settingsService, StatusCheckService statusService,
        AnalyticsService? analytics = null, UpdateWatcher? updateWatcher = null)
    {
        InitializeComponent();
        // Lets the XAML bind to SectionRows and ItemRows on this window.
        DataContext = this;
        _svc = settingsService;
        _status = statusService;
        _analytics = analytics;
        _updateWatcher = updateWatcher;
        VersionText.Text = $"TrayBar {AnalyticsService.AppVersion} (build {BuildInfo.Number})";
        _status.StatusChanged += OnStatusChanged;
        // Unsubscribes on close, so later status events no longer reach this window's handler.
        Closed += (_, _) => _status.StatusChanged -= OnStatusChanged;
        if (updateWatcher is not null)
        {
            // Shows the link at once if an update was already found before the window opened.
            UpdateLinkText.Visibility = updateWatcher.Available is null
                ? Visibility.Collapsed : Visibility.Visible;
            updateWatcher.UpdateAvailable += OnUpdateAvailable;
            Closed += (_, _) => updateWatcher.UpdateAvailable -= OnUpdateAvailable;
        }

        new ListReorder(SectionsList, () => true, MoveSection);
        // Items can be dragged only while no editor is open; both lists report moves through the
        // same MoveSection and MoveItem used by Alt+arrow.
        new ListReorder(ItemsList, () => _openEditor is null, MoveItem);

        // The icon buttons must exist before a section is loaded. ReloadSections runs last, so
        // selecting the first section fills the right pane through SelectionChanged.
        BuildIconPicker();
        RestorePlacement();
        LoadGlobalSettings();
        ReloadSections(Cfg.Sections.FirstOrDefault()?.Id);
    }

    /// <summary>
    /// The event may be raised off the UI thread, so the visibility change is marshalled to the
    /// dispatcher.
    /// </summary>
    private void OnUpdateAvailable(object? sender, EventArgs e) =>
        Dispatcher.BeginInvoke(() => UpdateLinkText.Visibility = Visibility.Visible);

    private void UpdateLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Uses a fixed fallback address when there is no watcher or no target. Any failure to
            // launch the shell is ignored.
            Process.Start(new ProcessStartInfo(_updateWatcher?.TargetUrl ?? "https://downloads.example")
            {
                UseShellExecute = true,
            });
        }
        catch { }
    }

    private void About_Click(object sender, RoutedEventArgs e) =>
        AppDialogs.ShowAbout(_analytics?.InstallId ?? "n/a");

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        _analytics?.Track("update_check", null);
        await AppDialogs.CheckForUpdates(Cfg.ServerBaseUrl);
    }

    // ---------------------------------------------------------------------
    // Window placement
    // ---------------------------------------------------------------------

    private void RestorePlacement()
    {
        var placement = Cfg.SettingsWindowPlacement;
        // With no saved placement, the window keeps the startup location and size from its XAML.
        if (placement is null) { return; }
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The saved size is kept between the minimum window size and the virtual screen size.
        Width = Math.Clamp(placement.Width, MinWidth, SystemParameters.VirtualScreenWidth);
        Height = Math.Clamp(placement.Height, MinHeight, SystemParameters.VirtualScreenHeight);
        // Keep at least part of the window on the virtual screen.
        Left = Math.Clamp(placement.Left, SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 200);
        Top = Math.Clamp(placement.Top, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 100);
        // The left column width is restored within 180..320.
        LeftColumn.Width = new GridLength(Math.Clamp(placement.SplitterWidth, 180, 320));
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // When maximized or minimized, RestoreBounds supplies the normal-state rectangle, so the
        // next launch reopens at normal size.
        var bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;
        Cfg.SettingsWindowPlacement = new WindowPlacement
        {
            Left = bounds.Left,
            Top = bounds.Top,
            Width = bounds.Width,
            Height = bounds.Height,
            SplitterWidth = LeftColumn.ActualWidth,
        };
        // Flush follows the save request so the placement is written before the window goes away.
        _svc.RequestSave();
        _svc.Flush();
    }

    // ---------------------------------------------------------------------
    // Sections
    // ---------------------------------------------------------------------

    private void ReloadSections(Guid? selectId)
    {
        // Guards the Clear and Add calls, so intermediate selection changes do not reload the
        // editor and items repeatedly.
        _loadingUi = true;
        SectionRows.Clear();
        foreach (var section in Cfg.Sections)
        {
            SectionRows.Add(new SectionRowViewModel(section));
        }
        _loadingUi = false;

        // Falls back to the first row when selectId is null or no longer exists.
        var row = SectionRows.FirstOrDefault(r => r.Section.Id == selectId) ?? SectionRows.FirstOrDefault();
        // After Clear there is no selection, so assigning a row raises SelectionChanged, which
        // loads the editor and items.
        SectionsList.SelectedItem = row;
        if (row is null)
        {
            // No selection, so SelectionChanged won't refresh the right pane.
            LoadSectionEditor();
            ReloadItems();
        }
    }

    private void SectionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingUi) { return; }
        // Switching sections drops any open item editor without asking, including an unsaved new
        // item.
        CollapseEditorSilently();
        LoadSectionEditor();
        ReloadItems();
    }

    private void LoadSectionEditor()
    {
        _loadingUi = true;
        var section = SelectedSection?.Section;
        SectionNameBox.Text = section?.Name ?? string.Empty;
        // Values used when no section is selected: the "folder" icon, visible, not pinned, title
        // and names shown.
        IconPickerGlyph.Text = IconGlyphs.GlyphFor(section?.IconKey ?? "folder");
        VisibleCheck.IsChecked = section?.VisibleInFlyout ?? true;
        PinnedCheck.IsChecked = section?.PinnedToTop ?? false;
        ShowTitleCheck.IsChecked = section?.ShowTitle ?? true;
        ShowNamesCheck.IsChecked = section?.ShowItemNames ?? true;
        // Index 1 means List and index 0 means Grid, the same mapping
        // SectionLayoutBox_SelectionChanged uses when writing back.
        SectionLayoutBox.SelectedIndex = section?.Layout == SectionLayout.List ? 1 : 0;
        SectionNameError.Visibility = Visibility.Collapsed;
        _loadingUi = false;

        var hasSection = section is not null;
        RightPane.Visibility = hasSection ? Visibility.Visible : Visibility.Collapsed;
        EmptyStateText.Visibility = hasSection ? Visibility.Collapsed : Visibility.Visible;

        // A search section has no items, names or layout of its own.
        var isSearch = section?.Kind == SectionKind.Search;
        ShowNamesCheck.Visibility = isSearch ? Visibility.Collapsed : Visibility.Visible;
        LayoutChoicePanel.Visibility = isSearch ? Visibility.Collapsed : Visibility.Visible;
        ItemsRegion.Visibility = isSearch ? Visibility.Collapsed : Visibility.Visible;
        SearchHintText.Visibility = isSearch ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddSection_Click(object sender, RoutedEventArgs e)
    {
        // Only one search section is allowed.
        AddSearchMenuItem.IsEnabled = !Cfg.Sections.Any(s => s.Kind == SectionKind.Search);
        var menu = AddSectionButton.ContextMenu;
        menu.PlacementTarget = AddSectionButton;
        menu.Placement = PlacementMode.Top;
        menu.IsOpen = true;
    }

    private void AddWidgetsSection_Click(object sender, RoutedEventArgs e) =>
        AppendSection(new Section { Name = UniqueSectionName("New section") });

    private void AddSearchSection_Click(object sender, RoutedEventArgs e) =>
        AppendSection(new Section
        {
            Name = UniqueSectionName("Search"),
            Kind = SectionKind.Search,
            IconKey = "search",
            ShowTitle = false,
        });

    private void AppendSection(Section section)
    {
        // The new section goes last, with Order equal to its index.
        section.Order = Cfg.Sections.Count;
        Cfg.Sections.Add(section);
        SectionRows.Add(new SectionRowViewModel(section));
        // Selecting the new row raises SelectionChanged, which loads its editor before the name
        // box is focused for renaming.
        SectionsList.SelectedItem = SectionRows[SectionRows.Count - 1];
        _svc.NotifyChanged();
        EnterRename();
    }

    private string UniqueSectionName(string baseName)
    {
        var name = baseName;
        var n = 2;
        // The comparison ignores case and also counts the base name itself. With "Search" and
        // "search (2)" taken, the result is "Search (3)".
        while (Cfg.Sections.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            name = $"{baseName} ({n++})";
        }
        return name;
    }

    private void EnterRename()
    {
        SectionNameBox.Focus();
        SectionNameBox.SelectAll();
    }

    private void SectionsList_KeyDown(object sender, KeyEventArgs e)
    {
        var row = SelectedSection;
        if (row is null) { return; }
        if (e.Key == Key.F2)
        {
            EnterRename();
            e.Handled = true;
        }
        else if (e.Key == Key.Delete)
        {
            DeleteSection(row);
            e.Handled = true;
        }
    }

    // Alt+Up / Alt+Down moves the selected section.
    private void SectionsList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt combined with an arrow arrives as Key.System, and the arrow itself is in SystemKey.
        if (e.Key != Key.System || !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) || SelectedSection is null) { return; }
        var index = SectionRows.IndexOf(SelectedSection);
        if (e.SystemKey == Key.Up && index > 0)
        {
            MoveSection(index, index - 1);
            e.Handled = true;
        }
        else if (e.SystemKey == Key.Down && index >= 0 && index < SectionRows.Count - 1)
        {
            MoveSection(index, index + 1);
            e.Handled = true;
        }
    }

    private void MoveSection(int from, int to)
    {
        // Out-of-range and no-op moves are ignored, so any caller can pass raw indices.
        if (from < 0 || to < 0 || from >= SectionRows.Count || to >= SectionRows.Count || from == to) { return; }
        var row = SectionRows[from];
        // The view list and Cfg.Sections are moved the same way and then renumbered. Moving 0 to 2
        // in A,B,C gives B,C,A with Order 0,1,2.
        SectionRows.Move(from, to);
        Cfg.Sections.Remove(row.Section);
        Cfg.Sections.Insert(to, row.Section);
        for (var i = 0; i < Cfg.Sections.Count; i++)
        {
            Cfg.Sections[i].Order = i;
        }
        SectionsList.SelectedItem = row;
        SectionsList.ScrollIntoView(row);
        _svc.NotifyChanged();
    }

    /// <summary>
    /// A context-menu entry's DataContext is the section row it was opened for.
    /// </summary>
    private static SectionRowViewModel? RowFromMenu(object sender) =>
        (sender as FrameworkElement)?.DataContext as SectionRowViewModel;

    private void SectionRename_Click(object sender, RoutedEventArgs e)
    {
        if (RowFromMenu(sender) is not { } row) { return; }
        SectionsList.SelectedItem = row;
        EnterRename();
    }

    private void SectionDuplicate_Click(object sender, RoutedEventArgs e)
    {
        if (RowFromMenu(sender) is not { } row) { return; }
        var source = row.Section;
        // Search sections cannot be duplicated, since only one may exist.
        if (source.Kind == SectionKind.Search) { return; }

        // Builds new item, step, icon and ping objects, so editing the copy never changes the
        // source section. The name gets a suffix, for example "Work" becomes "Work (2)".
        var copy = new Section
        {
            Name = UniqueSectionName(source.Name),
            IconKey = source.IconKey,
            VisibleInFlyout = source.VisibleInFlyout,
            PinnedToTop = source.PinnedToTop,
            ShowTitle = source.ShowTitle,
            ShowItemNames = source.ShowItemNames,
            Layout = source.Layout,
            Items = source.Items.Select(i => new SectionItem
            {
                Name = i.Name,
                Order = i.Order,
                Kind = i.Kind,
                ExecutablePath = i.ExecutablePath,
                RunAsAdministrator = i.RunAsAdministrator,
                Span = i.Span,
                Steps = i.Steps.Select(s => new FlowStep
                {
                    Target = s.Target,
                    Arguments = s.Arguments,
                    DelaySeconds = s.DelaySeconds,
                }).ToList(),
                Icon = new ItemIcon
                {
                    Mode = i.Icon.Mode,
                    ImagePath = i.Icon.ImagePath,
                    Text = i.Icon.Text,
                    Color = i.Icon.Color,
                },
                Ping = i.Ping is null ? null : new PingConfig
                {
                    HostOrUrl = i.Ping.HostOrUrl,
                    Method = i.Ping.Method,
                    Port = i.Ping.Port,
                    IntervalSeconds = i.Ping.IntervalSeconds,
                    TimeoutSeconds = i.Ping.TimeoutSeconds,
                    ShowBadge = i.Ping.ShowBadge,
                    AuthHeader = i.Ping.AuthHeader,
                    IgnoreCertificateErrors = i.Ping.IgnoreCertificateErrors,
                },
            }).ToList(),
        };

        // Puts the copy directly after its source, then renumbers all sections.
        Cfg.Sections.Insert(Cfg.Sections.IndexOf(source) + 1, copy);
        for (var i = 0; i < Cfg.Sections.Count; i++)
        {
            Cfg.Sections[i].Order = i;
        }
        _svc.NotifyChanged();
        // Rebuilds every row, because the copy is inserted mid-list, and selects the copy.
        ReloadSections(copy.Id);
    }

    private void SectionChangeIcon_Click(object sender, RoutedEventArgs e)
    {
        if (RowFromMenu(sender) is not { } row) { return; }
        SectionsList.SelectedItem = row;
        IconPopup.IsOpen = true;
    }

    private void SectionDelete_Click(object sender, RoutedEventArgs e)
    {
        if (RowFromMenu(sender) is { } row) { DeleteSection(row); }
    }

    private void DeleteSection(SectionRowViewModel row)
    {
        var section = row.Section;
        // Asks for confirmation only when the section has items; an empty section is deleted
        // without asking.
        if (section.Items.Count > 0
            && MessageBox.Show(this, $"Delete section '{section.Name}' and its {section.Items.Count} item(s)?",
                DialogTitle, MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        foreach (var item in section.Items)
        {
            // Drops the cached icon of each item being removed.
            IconCache.Remove(item.Id, _svc.IconCacheDirectory);
        }
        var index = Cfg.Sections.IndexOf(section);
        Cfg.Sections.Remove(section);
        for (var i = 0; i < Cfg.Sections.Count; i++)
        {
            Cfg.Sections[i].Order = i;
        }
        _svc.NotifyChanged();
        // Selects the section now at the deleted index, or the last one. Deleting index 2 of 3
        // selects index 1. Deleting the only section gives index -1, which yields null, and
        // ReloadSections then shows the empty state.
        ReloadSections(Cfg.Sections.ElementAtOrDefault(Math.Min(index, Cfg.Sections.Count - 1))?.Id);
    }

    private void SectionNameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Validates on every keystroke. An invalid name only shows the error and leaves the model
        // with its last valid name.
        if (_loadingUi || SelectedSection is not { } row) { return; }
        var name = SectionNameBox.Text.Trim();
        if (name.Length == 0)
        {
            ShowNameError("Name is required.");
            return;
        }
        // The section itself is excluded, so changing only the case of its own name is allowed.
        if (Cfg.Sections.Any(s => !ReferenceEquals(s, row.Section)
                && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            ShowNameError("A section with this name already exists.");
            return;
        }
        SectionNameError.Visibility = Visibility.Collapsed;
        // The model and row are updated only when the trimmed name actually differs.
        if (row.Section.Name != name)
        {
            row.Section.Name = name;
            row.Refresh();
            _svc.NotifyChanged();
        }
    }

    private void ShowNameError(string message)
    {
        SectionNameError.Text = message;
        SectionNameError.Visibility = Visibility.Visible;
    }

    // Leaving the box with an invalid name restores the last valid one.
    private void SectionNameBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loadingUi || SelectedSection is not { } row) { return; }
        if (SectionNameError.Visibility != Visibility.Visible) { return; }
        // Stops the restored text from going through TextChanged validation again.
        _loadingUi = true;
        SectionNameBox.Text = row.Section.Name;
        _loadingUi = false;
        SectionNameError.Visibility = Visibility.Collapsed;
    }

    private void SectionNameBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) { return; }
        // Moving focus to the list ends editing and runs LostFocus, which reverts an invalid name.
        SectionsList.Focus();
        e.Handled = true;
    }

    private void BuildIconPicker()
    {
        // Adds one button per icon. Tag carries the key that IconChoice_Click reads back.
        foreach (var (key, glyph, label) in IconGlyphs.All)
        {
            var button = new Button
            {
                Style = (Style)FindResource("IconButton"),
                Width = 32,
                Height = 32,
                FontSize = 15,
                Content = glyph,
                Tag = key,
                ToolTip = label,
                Margin = new Thickness(2),
            };
            // Gives each glyph-only button its label as the accessible name.
            AutomationProperties.SetName(button, label);
            button.Click += IconChoice_Click;
            IconPickerPanel.Children.Add(button);
        }
    }

    private void IconPickerButton_Click(object sender, RoutedEventArgs e) => IconPopup.IsOpen = true;

    private void IconChoice_Click(object sender, RoutedEventArgs e)
    {
        // The popup closes on any click, even when there is nothing to apply.
        IconPopup.IsOpen = false;
        if (SelectedSection is not { } row || sender is not Button { Tag: string key }) { return; }
        row.Section.IconKey = key;
        IconPickerGlyph.Text = IconGlyphs.GlyphFor(key);
        row.Refresh();
        _svc.NotifyChanged();
    }

    private void SectionFlags_Changed(object sender, RoutedEventArgs e)
    {
        // Every checkbox shares this handler, so all four flags are rewritten from their
        // checkboxes whichever one changed.
        if (_loadingUi || SelectedSection is not { } row) { return; }
        row.Section.VisibleInFlyout = VisibleCheck.IsChecked == true;
        row.Section.PinnedToTop = PinnedCheck.IsChecked == true;
        row.Section.ShowTitle = ShowTitleCheck.IsChecked == true;
        row.Section.ShowItemNames = ShowNamesCheck.IsChecked == true;
        _svc.NotifyChanged();
    }

    private void SectionLayoutBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingUi || SelectedSection is not { } row) { return; }
        // Any index other than 1, including -1, stores Grid.
        row.Section.Layout = SectionLayoutBox.SelectedIndex == 1 ? SectionLayout.List : SectionLayout.Grid;
        _svc.NotifyChanged();
    }

    // ---------------------------------------------------------------------
    // Items
    // ---------------------------------------------------------------------

    private void ReloadItems()
    {
        // Forgets the open editor without prompting, since all rows are rebuilt from the model.
        _openEditor = null;
        ItemRows.Clear();
        if (SelectedSection is { } row)
        {
            foreach (var item in row.Section.Items)
            {
                ItemRows.Add(new ItemRowViewModel(item, _svc.IconCacheDirectory));
            }
        }
        UpdateNoItemsText();
    }

    private void UpdateNoItemsText() =>
        NoItemsText.Visibility = ItemRows.Count == 0 && SelectedSection is not null
            ? Visibility.Visible : Visibility.Collapsed;

    private void AddApp_Click(object sender, RoutedEventArgs e)
    {
        // Stops if the user keeps unsaved edits in the open editor.
        if (SelectedSection is null || !TryCollapseOpenEditor()) { return; }
        var dialog = new OpenFileDialog
        {
            Title = "Select application",
            Filter = "Applications and shortcuts (*.exe;*.lnk)|*.exe;*.lnk|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true) { return; }
        var (path, name) = ResolveAppSource(dialog.FileName);
        AppendNewItemInEditMode(new SectionItem { Kind = ItemKind.App, Name = name, ExecutablePath = path });
    }

    private static string SuggestAppName(string path) =>
        TryGetVersionName(path) ?? Path.GetFileNameWithoutExtension(path);

    // File description, else product name, from the file's version resource.
    private static string? TryGetVersionName(string path)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            // Prefers the file description, then the product name. A blank value counts as
            // missing. Reading the version resource of a missing or unreadable file falls into the
            // catch and returns null.
            var name = !string.IsNullOrWhiteSpace(info.FileDescription) ? info.FileDescription
                : !string.IsNullOrWhiteSpace(info.ProductName) ? info.ProductName
                : null;
            return name?.Trim();
        }
        catch
        {
            return null;
        }
    }

    private static (string Path, string Name) ResolveAppSource(string path)
    {
        // A shortcut is replaced by its target only when it has no arguments and the target
        // exists. Otherwise the .lnk path itself is kept, so its arguments are not lost.
        if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
            && ShortcutResolver.Resolve(path) is (var target, var arguments)
            && string.IsNullOrWhiteSpace(arguments)
            && !string.IsNullOrWhiteSpace(target)
            && File.Exists(target))
        {
            // The name comes from the target's version resource, else from the shortcut's file
            // name.
            return (target, TryGetVersionName(target) ?? Path.GetFileNameWithoutExtension(path));
        }
        return (path, SuggestAppName(path));
    }

    private void AddService_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSection is null || !TryCollapseOpenEditor()) { return; }
        // New services default to span 2 with a fresh ping config.
        AppendNewItemInEditMode(new SectionItem
        {
            Kind = ItemKind.Service,
            Name = "New service",
            Span = 2,
            Ping = new PingConfig(),
        });
    }

    private void AddFlow_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedSection is null || !TryCollapseOpenEditor()) { return; }
        // A new flow starts with one empty step to edit.
        AppendNewItemInEditMode(new SectionItem
        {
            Kind = ItemKind.Flow,
            Name = "New flow",
            Steps = new List<FlowStep> { new() },
        });
    }

    // New items live only in the list until their editor is saved.
    private void AppendNewItemInEditMode(SectionItem item)
    {
        // IsNew keeps the item out of section.Items. Saving adds it there, and collapsing removes
        // the row.
        var vm = new ItemRowViewModel(item, _svc.IconCacheDirectory) { IsNew = true };
        ItemRows.Add(vm);
        UpdateNoItemsText();
        OpenEditor(vm);
    }

    private void OpenEditor(ItemRowViewModel vm)
    {
        // Opening the editor that is already open does nothing.
        if (_openEditor == vm) { return; }
        // If the user refuses to discard the current editor's changes, the other editor stays
        // closed.
        if (!TryCollapseOpenEditor()) { return; }
        vm.BeginEdit();
        _openEditor = vm;
        ItemsList.SelectedItem = vm;
        ItemsList.ScrollIntoView(vm);
    }

    private bool TryCollapseOpenEditor()
    {
        var editor = _openEditor;
        if (editor is null) { return true; }
        // Asks only when the open editor holds unsaved changes.
        if (editor.IsDirty()
            && MessageBox.Show(this, "Discard unsaved changes to '" + editor.Name + "'?",
                DialogTitle, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return false;
        }
        CollapseEditorSilently();
        return true;
    }

    private void CollapseEditorSilently()
    {
        var editor = _openEditor;
        if (editor is null) { return; }
        _openEditor = null;
        // For an existing item the model is left as it was, because edits reach it only through
        // CommitToModel in SaveEditor.
        editor.IsEditing = false;
        if (editor.IsNew)
        {
            ItemRows.Remove(editor);
            UpdateNoItemsText();
        }
    }

    private static ItemRowViewModel? RowFromControl(object sender) =>
        (sender as FrameworkElement)?.DataContext as ItemRowViewModel;

    private void EditItem_Click(object sender, RoutedEventArgs e)
    {
        if (RowFromControl(sender) is { } vm) { OpenEditor(vm); }
    }

    private void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking a row that is already being edited is ignored, so clicks inside the
        // editor do not reopen it.
        if (e.OriginalSource is DependencyObject source
            && FindRowFromSource(source) is { IsEditing: false } vm)
        {
            OpenEditor(vm);
        }
    }

    private ItemRowViewModel? FindRowFromSource(DependencyObject source)
    {
        // Walks up from the clicked element to its ListBoxItem. Non-Visual nodes, such as text
        // runs, have only a logical parent. The walk stops at the list, so clicks outside rows
        // return null.
        for (var node = source;
             node is not null && node != ItemsList;
             node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
        {
            if (node is ListBoxItem container)
            {
                return container.DataContext as ItemRowViewModel;
            }
        }
        return null;
    }

    private void DeleteItem_Click(object sender, RoutedEventArgs e)
    {
        if (RowFromControl(sender) is { } vm) { DeleteItem(vm); }
    }

    private void DeleteItem(ItemRowViewModel vm)
    {
        // An unsaved new item is discarded without confirmation.
        if (vm.IsNew)
        {
            CollapseEditorSilently();
            return;
        }
        if (MessageBox.Show(this, "Remove '" + vm.Name + "' from this section?",
                DialogTitle, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }
        // The row is removed below, so the editor is cleared without collapsing it.
        if (_openEditor == vm) { _openEditor = null; }

        // Item rows always belong to the selected section.
        var section = SelectedSection!.Section;
        section.Items.Remove(vm.Item);
        // Renumbers the remaining items so Order stays equal to their index.
        for (var i = 0; i < section.Items.Count; i++)
        {
            section.Items[i].Order = i;
        }
        IconCache.Remove(vm.Item.Id, _svc.IconCacheDirectory);
        ItemRows.Remove(vm);
        SelectedSection.Refresh();
        UpdateNoItemsText();
        _svc.NotifyChanged();
    }

    private void ItemsList_KeyDown(object sender, KeyEventArgs e)
    {
        // Acts only when focus is on the row container, so Delete typed in an editor text box does
        // not remove the item.
        if (e.Key != Key.Delete || e.OriginalSource is not ListBoxItem) { return; }
        if (ItemsList.SelectedItem is ItemRowViewModel { IsEditing: false } vm)
        {
            DeleteItem(vm);
            e.Handled = true;
        }
    }

    // Alt+Up / Alt+Down moves the selected item while no editor is open.
    private void ItemsList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.System || !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) || _openEditor is not null) { return; }
        if (ItemsList.SelectedItem is not ItemRowViewModel vm) { return; }
        var index = ItemRows.IndexOf(vm);
        if (e.SystemKey == Key.Up && index > 0)
        {
            MoveItem(index, index - 1);
            e.Handled = true;
        }
        else if (e.SystemKey == Key.Down && index >= 0 && index < ItemRows.Count - 1)
        {
            MoveItem(index, index + 1);
            e.Handled = true;
        }
    }

    private void MoveItem(int from, int to)
    {
        var row = SelectedSection;
        // Index parity between ItemRows and Items holds here because moves are refused while an
        // editor, and so any unsaved new row, is open.
        if (row is null || from < 0 || to < 0 || from >= ItemRows.Count || to >= ItemRows.Count || from == to) { return; }
        var vm = ItemRows[from];
        ItemRows.Move(from, to);
        row.Section.Items.Remove(vm.Item);
        row.Section.Items.Insert(to, vm.Item);
        for (var i = 0; i < row.Section.Items.Count; i++)
        {
            row.Section.Items[i].Order = i;
        }
        ItemsList.SelectedItem = vm;
        ItemsList.ScrollIntoView(vm);
        _svc.NotifyChanged();
    }

    private void BrowseAppPath_Click(object sender, RoutedEventArgs e)
    {
        if (RowFromControl(sender) is not { } vm) { return; }
        var dialog = new OpenFileDialog
        {
            Title = "Select application",
            Filter = "Applications and shortcuts (*.exe;*.lnk)|*.exe;*.lnk|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true) { return; }
        var (path, name) = ResolveAppSource(dialog.FileName);
        vm.EditPath = path;
        // A blank name is filled in, but a name the user typed is kept.
        if (string.IsNullOrWhiteSpace(vm.EditName)) { vm.EditName = name; }
    }

    private void BrowseIconImage_Click(object sender, RoutedEventArgs e)
    {
        if (RowFromControl(sender) is not { } vm) { return; }
        var dialog = new OpenFileDialog
        {
            Title = "Select icon image",
            Filter = "Images (*.png;*.jpg;*.jpeg;*.ico;*.bmp)|*.png;*.jpg;*.jpeg;*.ico;*.bmp|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) == true) { vm.EditIconImagePath = dialog.FileName; }
    }

    private static FlowStepEditViewModel? StepFromControl(object sender) =>
        (sender as FrameworkElement)?.DataContext as FlowStepEditViewModel;

    private void AddFlowStep_Click(object sender, RoutedEventArgs e)
    {
        // Steps are added to the row's edit copy and reach the model only on save.
        RowFromControl(sender)?.EditSteps.Add(new FlowStepEditViewModel());
    }

    private void FlowStepUp_Click(object sender, RoutedEventArgs e)
    {
        // Step moves act on the open editor's steps.
        if (_openEditor is not { } vm || StepFromControl(sender) is not { } step) { return; }
        var index = vm.EditSteps.IndexOf(step);
        if (index > 0) { vm.EditSteps.Move(index, index - 1); }
    }

    private void FlowStepDown_Click(object sender, RoutedEventArgs e)
    {
        if (_openEditor is not { } vm || StepFromControl(sender) is not { } step) { return; }
        var index = vm.EditSteps.IndexOf(step);
        if (index >= 0 && index < vm.EditSteps.Count - 1) { vm.EditSteps.Move(index, index + 1); }
    }

    private void FlowStepDelete_Click(object sender, RoutedEventArgs e)
    {
        if (_openEditor is not { } vm || StepFromControl(sender) is not { } step) { return; }
        vm.EditSteps.Remove(step);
    }

    private void BrowseFlowStepTarget_Click(object sender, RoutedEventArgs e)
    {
        if (StepFromControl(sender) is not { } step) { return; }
        var dialog = new OpenFileDialog
        {
            Title = "Select step target",
            Filter = "Programs, shortcuts and files (*.exe;*.lnk;*.bat;*.cmd)|*.exe;*.lnk;*.bat;*.cmd|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) == true) { step.Target = dialog.FileName; }
    }

    // Enter saves, Escape cancels.
    private void EditorPanel_KeyDown(object sender, KeyEventArgs e)
    {
        if (RowFromControl(sender) is not { } vm) { return; }
        if (e.Key == Key.Enter)
        {
            // Enter saves and Escape cancels.
            SaveEditor(vm);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CancelEditor(vm);
            e.Handled = true;
        }
    }

    private void ItemEditorSave_Click(object sender, RoutedEventArgs e)
    {
        if (RowFromControl(sender) is { } vm) { SaveEditor(vm); }
    }

    private void ItemEditorCancel_Click(object sender, RoutedEventArgs e)
    {
        if (RowFromControl(sender) is { } vm) { CancelEditor(vm); }
    }

    private void CancelEditor(ItemRowViewModel vm)
    {
        // Cancelling a row that is not the open editor does nothing.
        if (_openEditor == vm) { CollapseEditorSilently(); }
    }

    private void SaveEditor(ItemRowViewModel vm)
    {
        // If validation fails, the editor stays open and nothing is committed.
        if (!vm.Validate()) { return; }

        // A new launch target makes the cached icon stale.
        var targetChanged = vm.Item.Kind switch
        {
            ItemKind.App => !string.Equals(vm.Item.ExecutablePath, vm.EditPath.Trim(),
                StringComparison.OrdinalIgnoreCase),
            ItemKind.Flow => !string.Equals(
                vm.Item.Steps.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Target))?.Target,
                vm.EditSteps.Select(s => s.Target.Trim()).FirstOrDefault(t => t.Length > 0),
                StringComparison.OrdinalIgnoreCase),
            _ => false,
        };

        vm.CommitToModel();
        if (vm.IsNew)
        {
            var section = SelectedSection!.Section;
            // A new item is appended with Order equal to its index and stops being new.
            vm.Item.Order = section.Items.Count;
            section.Items.Add(vm.Item);
            vm.IsNew = false;
            SelectedSection.Refresh();
        }
        if (targetChanged) { IconCache.Remove(vm.Item.Id, _svc.IconCacheDirectory); }
        // Runs on every save, not only when the image path changed.
        IconCache.InvalidateCustomImage(vm.Item.Icon.ImagePath);
        vm.IsEditing = false;
        if (_openEditor == vm) { _openEditor = null; }
        vm.RefreshRow();
        _svc.NotifyChanged();
        // Service items get a status check right away, so the new settings show without waiting.
        if (vm.Item.Kind == ItemKind.Service) { _status.CheckNow(vm.Item.Id); }
    }

    // ---------------------------------------------------------------------
    // Drag and drop of files
    // ---------------------------------------------------------------------

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        var hasFiles = e.Data.GetDataPresent(DataFormats.FileDrop);
        // Only file drops are accepted, as copies.
        e.Effects = hasFiles ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
        if (!hasFiles) { return; }
        // The hint names the section the drop would go to, without creating one while dragging.
        var target = ResolveDropSection(create: false);
        DropHintText.Text = target is null
            ? "Drop to add apps to a new section"
            : "Drop to add apps to \"" + target.Section.Name + "\"";
        DropHintOverlay.Visibility = Visibility.Visible;
    }

    private void Window_DragLeave(object sender, DragEventArgs e) =>
        DropHintOverlay.Visibility = Visibility.Collapsed;

    private void Window_Drop(object sender, DragEventArgs e)
    {
        DropHintOverlay.Visibility = Visibility.Collapsed;
        e.Handled = true;
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped) { return; }
        // Paths that no longer exist are dropped. Folders are kept and become app items too.
        var paths = dropped.Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
        // Nothing is added if the user keeps unsaved editor changes.
        if (paths.Count == 0 || !TryCollapseOpenEditor()) { return; }

        // May create an "Apps" section and select it. Selecting it reloads ItemRows for that
        // section before the new rows are appended below.
        var target = ResolveDropSection(create: true);
        if (target is null) { return; }

        ItemRowViewModel? last = null;
        foreach (var dropPath in paths)
        {
            var (path, name) = ResolveAppSource(dropPath);
            var item = new SectionItem
            {
                Kind = ItemKind.App,
                Name = name,
                ExecutablePath = path,
                Order = target.Section.Items.Count,
            };
            target.Section.Items.Add(item);
            last = new ItemRowViewModel(item, _svc.IconCacheDirectory);
            ItemRows.Add(last);
        }
        target.Refresh();
        UpdateNoItemsText();
        _svc.NotifyChanged();
        if (last is not null)
        {
            ItemsList.SelectedItem = last;
            ItemsList.ScrollIntoView(last);
        }
    }

    // The selected widgets section, else the first one; creates an "Apps"
    // section when asked and none exists.
    private SectionRowViewModel? ResolveDropSection(bool create)
    {
        var selected = SelectedSection;
        // Search sections hold no items, so a selected search section falls back to the first
        // widgets section.
        var row = selected is not null && selected.Section.Kind == SectionKind.Widgets
            ? selected
            : SectionRows.FirstOrDefault(r => r.Section.Kind == SectionKind.Widgets);
        if (row is null && create)
        {
            var section = new Section { Name = UniqueSectionName("Apps"), Order = Cfg.Sections.Count };
            Cfg.Sections.Add(section);
            row = new SectionRowViewModel(section);
            SectionRows.Add(row);
        }
        // Selecting happens only for a real drop, never while merely hovering.
        if (create && row is not null && SectionsList.SelectedItem != row)
        {
            SectionsList.SelectedItem = row;
        }
        return row;
    }

    /// <summary>
    /// Status events may come from a background thread, so matching rows are refreshed on the
    /// dispatcher.
    /// </summary>
    private void OnStatusChanged(object? sender, Guid itemId) =>
        Dispatcher.BeginInvoke(() =>
        {
            foreach (var row in ItemRows)
            {
                if (row.Item.Id == itemId) { row.RefreshStatus(); }
            }
        });
}
