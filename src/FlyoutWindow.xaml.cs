using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TrayBar;

/// <summary>
/// The tray flyout: the visible sections, pinned first, then by order. It hides when it loses
/// focus, and follows the settings and the status checks live.
/// </summary>
public partial class FlyoutWindow : Window
{
    private readonly TrayBarSettingsService _settings;
    private DateTime _hiddenAtUtc;

    public ObservableCollection<FlyoutSectionViewModel> Sections { get; } = new();

    public FlyoutWindow(TrayBarSettingsService settings, StatusCheckService status)
    {
        InitializeComponent();
        DataContext = this;
        _settings = settings;
        Rebuild();
        settings.Changed += (_, _) => Rebuild();
        status.StatusChanged += OnStatusChanged;
    }

    /// <summary>A tray click: shows the flyout, or hides it when it is open.</summary>
    public void Toggle()
    {
        if (IsVisible) { Hide(); return; }
        // The press on the tray icon deactivates an open flyout, which hides it before the click
        // arrives; that click must not open it again.
        if ((DateTime.UtcNow - _hiddenAtUtc).TotalMilliseconds < 300) return;
        ShowFlyout();
    }

    public void ShowFlyout()
    {
        MaxHeight = SystemParameters.WorkArea.Height - 16;
        Show();
        UpdateLayout();
        Place();
        Activate();
    }

    /// <summary>Beside the taskbar, in the corner next to the tray.</summary>
    private void Place()
    {
        var work = SystemParameters.WorkArea;
        // The taskbar is on the edge where the work area stops short of the screen.
        var edge = work.Top > 0 ? TaskbarEdge.Top
                 : work.Left > 0 ? TaskbarEdge.Left
                 : work.Right < SystemParameters.PrimaryScreenWidth ? TaskbarEdge.Right
                 : TaskbarEdge.Bottom;
        const double gap = 8;
        Left = edge == TaskbarEdge.Left ? work.Left + gap : work.Right - ActualWidth - gap;
        Top = edge == TaskbarEdge.Top ? work.Top + gap : work.Bottom - ActualHeight - gap;
    }

    private void Rebuild()
    {
        var expanded = Sections.ToDictionary(s => s.Id, s => s.IsExpanded);
        var cfg = _settings.Current;
        Sections.Clear();
        foreach (var section in cfg.Sections.Where(s => s.VisibleInFlyout)
                     .OrderByDescending(s => s.PinnedToTop).ThenBy(s => s.Order))
        {
            var vm = new FlyoutSectionViewModel(section, _settings.IconCacheDirectory, cfg.FlyoutColumns,
                cfg.ShowItemNames, cfg.FlatIcons, cfg.IconSize, expanded.GetValueOrDefault(section.Id, true));
            vm.ApplyFilter("");
            Sections.Add(vm);
        }
    }

    private void OnStatusChanged(object? sender, Guid itemId) =>
        Dispatcher.BeginInvoke(() =>
        {
            foreach (var item in Sections.SelectMany(s => s.Items))
                if (item.Item.Id == itemId) item.RefreshStatus();
        });

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var query = ((TextBox)sender).Text;
        foreach (var section in Sections) section.ApplyFilter(query);
    }

    private void SectionHeader_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is FlyoutSectionViewModel vm) vm.IsExpanded = !vm.IsExpanded;
    }

    private void Item_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not FlyoutItemViewModel vm) return;
        _ = ItemLauncher.LaunchAsync(vm.Item, vm.LaunchTarget);
        Hide();
    }

    private void Item_MouseEnter(object sender, MouseEventArgs e) =>
        HintText.Text = ((sender as FrameworkElement)?.DataContext as FlyoutItemViewModel)?.LaunchTarget ?? "";

    private void Item_MouseLeave(object sender, MouseEventArgs e) => HintText.Text = "";

    private void Window_Deactivated(object? sender, EventArgs e)
    {
        _hiddenAtUtc = DateTime.UtcNow;
        Hide();
    }

    /// <summary>The content can grow or shrink while open; the flyout stays in its corner.</summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (IsVisible) Place();
    }

    /// <summary>Alt+F4 only hides it, since the tray opens this one window again.</summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
    }
}
