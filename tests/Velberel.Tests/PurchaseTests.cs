/*
 * Exercises paying through the app: renewing with a promo code, buying a new subscription with an
 * e-mail checkout, the one-time trial key, and the payment window that hands the page to the
 * browser. Payments go through a browser URL containing /pay/, whose last segment is the order id;
 * the test then pays it with rig.Call("standin.pay") and waits, with longer timeouts, for the
 * core's polling to notice. Core-side state such as a pending checkout is checked directly with
 * rig.Call, next to the view-model flags.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Velberel.UI.Services;
using Velberel.UI.Views;
using Xunit;

namespace Velberel.Tests;

public class PurchaseTests
{
    // Renewal with a promo code; the payment stays unpaid until it is paid, then the term grows.
    [AvaloniaFact]
    public async Task Renewal_waits_for_the_payment_and_extends_the_term()
    {
        await using var rig = await Rig.StartAsync();
        rig.Desktop();
        await rig.AddOursAsync();
        var sub = rig.Main.Subscription;
        // With a subscription of ours present, the card opens in renew mode.
        Assert.True(sub.IsRenewMode);
        sub.Promo = "spring10";
        await sub.ApplyPromoCommand.ExecuteAsync(null);
        Assert.Equal("−10% (promo)", sub.DiscountText);
        Assert.Equal("Pay in browser (269 ₽)", sub.PayBrowserText);

        await sub.RenewCommand.ExecuteAsync(null);
        var order = (await Rig.OpenedAsync(u => u.Contains("/pay/"))).Split('/').Last();   // the page opens in the browser
        await Task.Delay(5500);                       // one poll of the core: still unpaid
        Assert.Equal(sub.Loc.T("sub.renew.waiting"), sub.PaymentStatus);
        // Waiting stays set while the order is unpaid.
        Assert.True(sub.Waiting);

        await rig.Call("standin.pay", new { id = order });
        // After payment the expiry text must end with 48 or 49 days left; the 12-second timeout
        // allows for the core's polling interval.
        await Rig.Until(() => System.Text.RegularExpressions.Regex.IsMatch(sub.ExpiresText, @"\(Days left: 4[89]\)$"), 12000);
        Assert.Equal(sub.Loc.T("sub.renew.paid"), sub.PaymentStatus);
    }

    // A new subscription by e-mail checkout; a pending order is cancelled; the trial is given once.
    [AvaloniaFact]
    public async Task Purchase_by_email_adds_the_subscription_and_the_trial_is_given_once()
    {
        await using var rig = await Rig.StartAsync();
        var sub = rig.Main.Subscription;
        await sub.LoadInfoCommand.ExecuteAsync(null);
        Assert.True(sub.IsNewMode);
        Assert.Equal(3, sub.Tariffs.Count);
        await sub.BuyCommand.ExecuteAsync(null);
        // Without an e-mail address the purchase is refused with a message and no order is made.
        Assert.Equal(sub.Loc.T("sub.buy.email_required"), sub.BuyMessage);

        sub.BuyEmail = "me@example.org";
        await sub.BuyCommand.ExecuteAsync(null);
        Assert.True(sub.CheckoutPending);
        // The core reports the checkout as pending too, not only the view model.
        Assert.True((await rig.Call("checkout.pending")).GetProperty("pending").GetBoolean());
        var order = (await Rig.OpenedAsync(u => u.Contains("/pay/"))).Split('/').Last();
        await rig.Call("standin.pay", new { id = order });
        await Rig.Until(() => sub.BuyMessage == sub.Loc.T("checkout.paid"), 12000);
        // Once paid, the bought subscription is added to the app and becomes the active one.
        Assert.Single(rig.Main.Subscriptions);
        Assert.True(rig.Main.ActiveSubscription!.Ours);

        await sub.SetModeNewCommand.ExecuteAsync(null);
        // This order is left unpaid, so the cancel button appears; cancelling clears it in both
        // the view model and the core.
        await sub.BuyCommand.ExecuteAsync(null);
        Assert.True(sub.ShowCancelWaiting);
        await sub.CancelCheckoutCommand.ExecuteAsync(null);
        Assert.False(sub.ShowCancelWaiting);
        Assert.False((await rig.Call("checkout.pending")).GetProperty("pending").GetBoolean());

        await sub.TempKeyCommand.ExecuteAsync(null);
        // The first trial succeeds and adds a second subscription; the message template is filled
        // with 3.
        Assert.Equal(string.Format(sub.Loc.T("sub.trial.ok"), 3), sub.Message);
        Assert.Equal(2, rig.Main.Subscriptions.Count);
        await sub.TempKeyCommand.ExecuteAsync(null);
        // A second trial request is refused as rate-limited.
        Assert.Equal(sub.Loc.T("err.tempkey.rate_limited"), sub.Message);
    }

    // The payment page cannot be embedded here, so it opens in the browser and the window closes.
    [AvaloniaFact]
    public async Task Payment_window_falls_back_to_the_browser()
    {
        await using var rig = await Rig.StartAsync();
        // English is set because the status is compared with the English fallback text.
        Loc.Instance.Language = "en";
        // A random order suffix keeps the URL unique, so the URL the test waits for can only come
        // from this window.
        var url = "http://127.0.0.1:9/pay/ord-" + Guid.NewGuid().ToString("N")[..6];
        var window = new PaymentWindow(url, "Renewal");
        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Show();
        var status = window.FindControl<TextBlock>("StatusText")!;
        // Only the first 12 characters of the fallback text are compared, since the status text
        // begins with it and may go on.
        await Rig.Until(() => status.Text!.StartsWith(Loc.Instance.T("payment.fallback")[..12]));
        Assert.Equal("Renewal", window.FindControl<TextBlock>("TitleText")!.Text);
        await Rig.OpenedAsync(u => u == url);
        await Rig.Until(() => closed);
    }
}
