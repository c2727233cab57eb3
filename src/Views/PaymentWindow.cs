using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Velberel.UI.Services;

namespace Velberel.UI.Views;

/// <summary>
/// In-app browser for payment pages. The site runs inside a WebView2 host placed
/// below the title bar. On failure we fall back to the default browser.
/// MarkPaid shows the done message and closes this window.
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
        var l = Loc.Instance;
        Title = l.T("payment.window_title");
        TitleText.Text = string.IsNullOrEmpty(title) ? l.T("payment.title") : title;
        StatusText.Text = l.T("payment.opening");
        BrowserButton.Content = l.T("payment.open_browser");
        // Attach waits for Opened so the host is created only once the window exists.
        Opened += (_, _) => Attach();
    }

    private void Attach()
    {
        try
        {
            _host = new WebView2Host();
            // Host events may be raised off the UI thread, so each handler posts its text update
            // to the dispatcher.
            _host.Ready += () => Dispatcher.UIThread.Post(
                () => StatusText.Text = Loc.Instance.T("payment.provider_page"));
            _host.Failed += ex => Dispatcher.UIThread.Post(
                () => Fallback(string.Format(Loc.Instance.T("payment.fallback"), ex.Message)));
            _host.NavigationStarting += uri => Dispatcher.UIThread.Post(
                () => StatusText.Text = ShortHost(uri));
            HostSlot.Content = _host;
            _host.Navigate(_url);
        }
        catch (Exception ex)
        {
            Fallback(string.Format(Loc.Instance.T("payment.fallback"), ex.Message));
        }
    }

    private static string ShortHost(string uri)
    {
        // An unparsable string is shown as is rather than throwing into the status line.
        try { return new Uri(uri).Host; } catch { return uri; }
    }

    /// <summary>
    /// WebView2 could not embed: open the default browser and close this window
    /// shortly.
    /// </summary>
    private void Fallback(string why)
    {
        // Handlers from the host and the catch in Attach can all reach here; the flag makes the
        // browser open and the close get scheduled only once.
        if (_fallback) return;
        _fallback = true;
        StatusText.Text = why;
        WindowsIntegration.OpenUrl(_url);
        // The delayed close runs off the UI thread, so Close is posted back to the dispatcher; the
        // 1500 ms leaves the reason readable.
        System.Threading.Tasks.Task.Delay(1500).ContinueWith(
            _ => Dispatcher.UIThread.Post(Close));
    }

    private void OnOpenInBrowser(object? sender, RoutedEventArgs e)
    {
        WindowsIntegration.OpenUrl(_url);
    }

    /// <summary>Shows the done message and closes the window shortly.</summary>
    public void MarkPaid()
    {
        StatusText.Text = Loc.Instance.T("payment.done");
        // Same posting rule as Fallback; the shorter 800 ms only needs to show the done message.
        System.Threading.Tasks.Task.Delay(800).ContinueWith(
            _ => Dispatcher.UIThread.Post(Close));
    }
}
