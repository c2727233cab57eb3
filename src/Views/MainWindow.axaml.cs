using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Velberel.UI.Services;
using Velberel.UI.ViewModels;
using Velberel.UI.Views;

namespace Velberel.UI.Views;

public partial class MainWindow : Window
{
    private bool _rebinding;
    private const double BaseMinWidth = 960, BaseMinHeight = 660;

    /// <summary>
    /// Unknown sizes fall back to 1.0; "large" gives a minimum of 1200 × 825.
    /// </summary>
    private static double ScaleOf(string size) => size switch
    {
        "medium" => 1.12, "large" => 1.25, _ => 1.0
    };

    private void ApplyFontSize(string size)
    {
        var scale = ScaleOf(size);
        var zoom = this.FindControl<LayoutTransformControl>("Zoom");
        if (zoom != null) zoom.LayoutTransform = scale == 1.0 ? null : new ScaleTransform(scale, scale);
        MinWidth  = BaseMinWidth  * scale;
        MinHeight = BaseMinHeight * scale;
        // Grows the window when the raised minimum exceeds its current size.
        if (Width  < MinWidth)  Width  = MinWidth;
        if (Height < MinHeight) Height = MinHeight;
    }

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not MainViewModel vm || _rebinding) return;
            ApplyFontSize(vm.FontSize);
            vm.PropertyChanged += (_, o) =>
            {
                if (o.PropertyName == nameof(MainViewModel.FontSize)) ApplyFontSize(vm.FontSize);
            };
        };
        Closing += (_, e) =>
        {
            // Only a user-initiated close is turned into hiding to the tray; other close reasons,
            // such as application shutdown, still close the window.
            if (e.CloseReason == WindowCloseReason.WindowClosing
                && DataContext is MainViewModel vm && vm.Settings.MinimizeToTray)
            {
                e.Cancel = true;
                Hide();
            }
        };
        Opened += (_, _) =>
        {
            // Page changes are only seen after subscribing, so a window that opens already on the
            // subscription page loads its details here.
            if (DataContext is MainViewModel vm && vm.Page == "subscription")
                _ = vm.Subscription.LoadInfoAsync();
        };
        Loc.Instance.PropertyChanged += (_, e) =>
        {
            // Resetting DataContext to null and back makes every binding re-read its localized
            // text; the flag stops the DataContextChanged handlers from subscribing
            // PropertyChanged again on each language switch.
            if (e.PropertyName != nameof(Loc.Language) || _rebinding) return;
            _rebinding = true;
            try { var dc = DataContext; DataContext = null; DataContext = dc; }
            finally { _rebinding = false; }
        };
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainViewModel vm && !_rebinding)
            {
                vm.PropertyChanged += (_, o) =>
                {
                    if (o.PropertyName == nameof(MainViewModel.Page) && vm.Page == "subscription")
                        _ = vm.Subscription.LoadInfoAsync();
                    if (o.PropertyName == nameof(MainViewModel.Page) && vm.Page == "diag")
                        _ = vm.Diagnostics.LoadLogCommand.ExecuteAsync(null);
                };
            }
        };
    }

    private void OnServerParamsClick(object sender, RoutedEventArgs e)
    {
        // Marks the click handled so it does not bubble to parent controls.
        e.Handled = true;
        if (sender is Button { DataContext: ServerItem si })
            ServerParamsWindow.Show(this, si.Server);
    }

    private void OnSingleServerParamsClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm && vm.SingleServer is { } s)
            ServerParamsWindow.Show(this, s);
    }

    private async void OnServerSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (sender is ListBox lb && lb.SelectedItem is ServerItem si)
            await vm.SelectServerCommand.ExecuteAsync(si);
    }

}
