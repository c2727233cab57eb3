/*
 * Hosts a checkout page in an embedded WebView2 control and waits until the window opens to create
 * it. Host events can arrive off the UI thread, so each handler posts its status or fallback
 * change back through the dispatcher. A construction error and a Failed event both lead to the
 * external-browser fallback.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Velberel.UI.Services;

namespace Velberel.UI.Views;

/// <summary>
/// Opens checkout inside the app via WebView2. If WebView2 isn't available, falls back to the
/// external browser plus an explanatory note.
/// </summary>
public partial class PaymentWindow : Window
{
    private readonly string _url;
    private WebView2Host? _host;
    private bool _fallback;

    public PaymentWindow() : this("about:blank", "") { }

    public PaymentWindow(string url, string title)
    {
        InitializeComponent();
        _url = url;
        var loc = Loc.Instance;
        Title = loc.T("payment.window_title");
        TitleText.Text = string.IsNullOrEmpty(title) ? loc.T("payment.title") : title;
        StatusText.Text = loc.T("payment.opening");
        BrowserButton.Content = loc.T("payment.open_browser");
        // The host is created only once the window has actually opened.
        Opened += (_, _) => Attach();
    }

    private void Attach()
    {
        try
        {
            _host = new WebView2Host();
            _host.Ready += () => Dispatcher.UIThread.Post(() =>
            {
                StatusText.Text = Loc.Instance.T("payment.provider_page");
            });
            _host.Failed += ex => Dispatcher.UIThread.Post(() =>
            {
                Fallback(string.Format(Loc.Instance.T("payment.fallback"), ex.Message));
            });
            _host.NavigationStarting += uri => Dispatcher.UIThread.Post(() =>
            {
                StatusText.Text = ShortHost(uri);
            });
            HostSlot.Content = _host;
            // Handlers and HostSlot placement come before Navigate so that events raised by this
            // navigation already have subscribers.
            _host.Navigate(_url);
        }
        catch (Exception e)
        {
            Fallback(string.Format(Loc.Instance.T("payment.fallback"), e.Message));
        }
    }

    private static string ShortHost(string uri)
    {
        // An absolute URI shows just its host name; a string that Uri cannot parse, such as a
        // relative path, is shown unchanged.
        try { return new Uri(uri).Host; } catch { return uri; }
    }

    private void OnOpenInBrowser(object? sender, RoutedEventArgs e)
    {
        WindowsIntegration.OpenUrl(_url);
    }

    /// <summary>Shows the paid status and closes the window shortly after.</summary>
    public void MarkPaid()
    {
        StatusText.Text = Loc.Instance.T("payment.done");
        // The Task.Delay continuation runs off the UI thread, so Close is posted back to the
        // dispatcher after the 800 ms pause.
        _ = System.Threading.Tasks.Task.Delay(800).ContinueWith(_ =>
            Dispatcher.UIThread.Post(Close));
    }
}
