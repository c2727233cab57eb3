/*
 * Builds the desktop app once Avalonia has loaded its XAML. On a classic desktop lifetime it
 * creates one pipe-backed core client and main view model, puts that model behind the main window,
 * adds a tray icon, and starts the model without awaiting it. The tray menu's labels are read
 * again whenever the localizer or the model's State changes, so they follow both language and
 * connection state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Velberel.UI.Services;
using Velberel.UI.ViewModels;
using Velberel.UI.Views;

namespace Velberel.UI;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Joins the parts: the core client over its pipe, the main view model and its window, and the
    /// tray icon the window hides to.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var vm = new MainViewModel(new CoreClient(new PipeClient()));
            desktop.MainWindow = new MainWindow { DataContext = vm };
            SetUpTray(desktop, vm);
            // Not awaited, so framework startup is not held while the core is reached; StartAsync
            // catches CoreException itself and sets service_down.
            _ = vm.StartAsync();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private void SetUpTray(IClassicDesktopStyleApplicationLifetime desktop, MainViewModel vm)
    {
        var loc = Loc.Instance;
        var show = new NativeMenuItem();
        show.Click += (_, _) => { desktop.MainWindow?.Show(); desktop.MainWindow?.Activate(); };
        var toggle = new NativeMenuItem();
        toggle.Click += async (_, _) =>
        {
            // Any busy state counts as on, so the item disconnects then; every other state,
            // service_down included, tries to connect.
            if (vm.IsConnected || vm.IsBusyState) await vm.DisconnectAsync();
            else await vm.ConnectAsync();
        };
        var exit = new NativeMenuItem();
        exit.Click += (_, _) => desktop.Shutdown();
        var tray = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Velberel/Assets/velberel.ico"))),
            Menu = new NativeMenu { show, toggle, exit },
        };
        tray.Clicked += (_, _) => { desktop.MainWindow?.Show(); desktop.MainWindow?.Activate(); };
        void Texts()
        {
            show.Header = loc.T("tray.show");
            toggle.Header = loc.T(vm.IsConnected || vm.IsBusyState ? "tray.disconnect" : "tray.connect");
            exit.Header = loc.T("tray.exit");
            tray.ToolTipText = loc.T("app.title") + " · " + vm.StateText;
        }
        Texts();
        loc.PropertyChanged += (_, _) => Texts();
        // Only State is watched; IsConnected, IsBusyState and StateText are all raised with it, so
        // the toggle label and tooltip stay current.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.State)) Texts(); };
        TrayIcon.SetIcons(this, [tray]);
    }
}
