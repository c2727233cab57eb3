/*
 * Wires the main window's view-model to window behaviour: font size, hiding to the tray on close,
 * and per-page loading that starts when the page changes or the window opens on the subscription
 * page. A language change resets the DataContext to refresh bindings, and the _rebinding flag
 * keeps that reset from adding duplicate subscriptions.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Velberel.UI.Services;
using Velberel.UI.ViewModels;

namespace Velberel.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only while the DataContext is being reset after a language change; both
    /// DataContextChanged handlers skip subscribing while it is true.
    /// </summary>
    private bool _rebinding;
    private const double BaseMinWidth = 960, BaseMinHeight = 660;

    public MainWindow()
    {
        InitializeComponent();
        // Each ServerItem row gets a freshly built layout, given this window through a
        // RootProvider.
        ServerList.ItemTemplate = new FuncDataTemplate<ServerItem>((_, _) => (Control)MainWindowLayout.BuildLayout(new RootProvider(this)));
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
            // Only a user-initiated close is cancelled; other close reasons still close the
            // window.
            if (e.CloseReason == WindowCloseReason.WindowClosing
                && DataContext is MainViewModel vm && vm.Settings.MinimizeToTray)
            {
                e.Cancel = true;
                Hide();
            }
        };
        Opened += (_, _) =>
        {
            // The page handler reacts only to changes, so a window that opens already on the
            // subscription page needs this load.
            if (DataContext is MainViewModel vm && vm.Page == "subscription")
                _ = vm.Subscription.LoadInfoAsync();
        };
        Loc.Instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(Loc.Language) || _rebinding) return;
            _rebinding = true;
            // Clearing and restoring the same DataContext makes bindings re-read their localized
            // strings.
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
                    if (o.PropertyName == nameof(MainViewModel.Page) && vm.Page == "settings")
                        _ = vm.SettingsPage.CheckUpdateQuietlyAsync();
                };
            }
        };
    }

    private void OnServerParamsClick(object sender, RoutedEventArgs e)
    {
        // Marked handled so the click stops bubbling to ancestor elements.
        e.Handled = true;
        if (sender is Button { DataContext: ServerItem si })
            ServerParamsWindow.Show(this, si.Server);
    }

    private void OnSingleServerParamsClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm && vm.SingleServer is { } s)
            ServerParamsWindow.Show(this, s);
    }

}
