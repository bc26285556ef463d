/*
 * Loads the global options (flyout columns, start with Windows, analytics, item names, flat icons
 * and icon size) into their controls in one pass, and writes each user change back to the shared
 * config. Each handler returns early while _loadingUi is set, so the load pass does not write
 * values straight back. Every config change ends with _svc.NotifyChanged. The startup toggle
 * writes through StartupManager and then re-reads the real state.
 */
using System.Windows;
using System.Windows.Controls;

namespace TrayBar;

public partial class SettingsWindow
{
    // Global settings: button flyout, startup, analytics.

    private static readonly int[] IconSizes = { 16, 20, 32, 40 };

    // Load all global-settings controls from config in one pass (sets _loadingUi).
    private void LoadGlobalSettings()
    {
        _loadingUi = true;
        // The index is the column count minus 3, so 5 columns selects index 2. The clamp keeps the
        // index within 0..7 even if the stored value is out of range.
        ColumnsBox.SelectedIndex = Math.Clamp(Cfg.FlyoutColumns, 3, 10) - 3;
        StartWithWindowsCheck.IsChecked = StartupManager.IsEnabled();
        AnalyticsCheck.IsChecked = Cfg.AnalyticsEnabled;
        ShowAppNamesCheck.IsChecked = Cfg.ShowItemNames;
        FlatIconsCheck.IsChecked = Cfg.FlatIcons;
        // An icon size missing from IconSizes, such as 24, makes IndexOf return -1. Math.Max turns
        // that into index 0, so the box shows 16 while the config keeps 24 until the user picks a
        // size.
        IconSizeBox.SelectedIndex = Math.Max(0, Array.IndexOf(IconSizes, Cfg.IconSize));
        _loadingUi = false;
    }

    private void ColumnsBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingUi) { return; }
        // With no selection the index is -1. The clamp turns -1 + 3 = 2 into 3 columns.
        Cfg.FlyoutColumns = Math.Clamp(ColumnsBox.SelectedIndex + 3, 3, 10);
        _svc.NotifyChanged();
    }

    private void StartWithWindows_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingUi) { return; }
        StartupManager.SetEnabled(StartWithWindowsCheck.IsChecked == true);
        _loadingUi = true;   // the write can fail → snap back to the real state
        StartWithWindowsCheck.IsChecked = StartupManager.IsEnabled();
        _loadingUi = false;
    }

    private void Analytics_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingUi) { return; }
        Cfg.AnalyticsEnabled = AnalyticsCheck.IsChecked == true;
        _svc.NotifyChanged();
    }

    private void ShowAppNames_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingUi) { return; }
        Cfg.ShowItemNames = ShowAppNamesCheck.IsChecked == true;
        _svc.NotifyChanged();
    }

    private void FlatIcons_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingUi) { return; }
        Cfg.FlatIcons = FlatIconsCheck.IsChecked == true;
        _svc.NotifyChanged();
    }

    private void IconSizeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingUi) { return; }
        // Index -1 (no selection) clamps to 0 and stores 16.
        Cfg.IconSize = IconSizes[Math.Clamp(IconSizeBox.SelectedIndex, 0, IconSizes.Length - 1)];
        _svc.NotifyChanged();
    }
}
