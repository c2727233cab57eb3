using System;
using Avalonia.Controls;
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
}
