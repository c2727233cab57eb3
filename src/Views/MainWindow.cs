namespace Velberel.UI.Views;

public partial class MainWindow : Avalonia.Controls.Window
{
    bool _rebinding;
    const double BaseMinWidth = 960, BaseMinHeight = 660;

    /// <summary>
    /// Unknown or missing size names fall back to the normal scale of 1.0.
    /// </summary>
    static double ScaleOf(string size) => size switch
    {
        "medium" => 1.12,
        "large" => 1.25,
        _ => 1.0
    };

    void ApplyFontSize(string size)
    {
        var scale = ScaleOf(size);
        var zoom = this.FindControl<Avalonia.Controls.LayoutTransformControl>("Zoom");
        if (zoom != null)
            zoom.LayoutTransform = scale == 1.0 ? null : new Avalonia.Media.ScaleTransform(scale, scale);
        MinWidth = BaseMinWidth * scale;
        MinHeight = BaseMinHeight * scale;
        // Raising the minimum does not grow an already open window, so it is enlarged here; at
        // "large" (1.25) the minimum becomes 1200 x 825.
        if (Width < MinWidth) Width = MinWidth;
        if (Height < MinHeight) Height = MinHeight;
    }

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is Velberel.UI.ViewModels.MainViewModel vm)
            {
                ApplyFontSize(vm.FontSize);
                vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == "FontSize") ApplyFontSize(vm.FontSize);
                };
            }
        };
        Closing += (_, e) =>
        {
            // Only a user close is hidden to the tray; app shutdown, OS shutdown and other close
            // reasons still close the window.
            if (e.CloseReason == Avalonia.Controls.WindowCloseReason.WindowClosing &&
                DataContext is Velberel.UI.ViewModels.MainViewModel m && m.Settings.MinimizeToTray)
            {
                e.Cancel = true;
                Hide();
            }
        };
        Opened += (_, _) =>
        {
            if (DataContext is Velberel.UI.ViewModels.MainViewModel m && m.Page == "subscription")
                m.Subscription.LoadInfoAsync();
        };
        Velberel.UI.Services.Loc.Instance.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(Velberel.UI.Services.Loc.Language) || _rebinding) return;
            _rebinding = true;
            // Setting DataContext to null and back forces every binding to re-read, so localized
            // text refreshes; the flag stops the resulting property events from re-entering this
            // handler.
            try { var vm = DataContext; DataContext = null; DataContext = vm; }
            finally { _rebinding = false; }
        };
        // Each new view model gets its own handlers, but handlers on a replaced view model are
        // never removed.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is Velberel.UI.ViewModels.MainViewModel vm)
                vm.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == "Page" && vm.Page == "subscription")
                        vm.Subscription.LoadInfoAsync();
                    if (e.PropertyName == "Page" && vm.Page == "diag")
                        vm.Diagnostics.LoadLogCommand.ExecuteAsync(null);
                };
        };
    }

    private async void OnServerSelectionChanged(
        object? sender,
        Avalonia.Controls.SelectionChangedEventArgs e)
    {
        if (DataContext is not Velberel.UI.ViewModels.MainViewModel vm)
        {
            return;
        }

        if (sender is not Avalonia.Controls.ListBox list)
        {
            return;
        }

        if (list.SelectedItem is not Velberel.UI.ViewModels.ServerItem selected)
        {
            return;
        }

        // Selection changes caused by code also trigger a server switch.
        await vm.SelectServerCommand.ExecuteAsync(selected);
    }
}
