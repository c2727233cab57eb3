using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Models;
using Velberel.UI.Services;

namespace Velberel.UI.ViewModels;

public sealed partial class SubscriptionViewModel : ViewModelBase
{

    /// <summary>New subscriptions can always be paid in the browser;
    /// renewals only when the active card is linked.</summary>
    public bool CanPayInBrowser => !IsNewMode
        ? RenewAvailable && Main.ActiveSubscription is { Local: false }
        : true;

    /// <summary>Пометка в блоке покупки: какая подписка продлевается (в TG или здесь).</summary>
    public string RenewTargetText
    {
        get
        {
            if (!IsRenewMode) return "";
            var name = RenewTarget?.Name ?? Main.ActiveSubscription?.DisplayName ?? "";
            var ends = RenewTarget?.EndsAt ?? "";
            var expired = RenewTarget is { IsActive: false };
            var text = string.Format(Loc.T("purchase.target"), name);
            if (!string.IsNullOrEmpty(ends)) text += " · " + Loc.T("connect.expires") + ": " + ends;
            if (expired) text += " · " + Loc.T("purchase.target.expired");
            return text;
        }
    }

    /// <summary>One click on a row makes it the active subscription,
    /// without reconnecting.</summary>
    [RelayCommand]
    private async Task PickAsync(SubscriptionView sub)
    {
        if (sub is null || Main.ActiveSubscription?.Id == sub.Id) return;
        Main.PickSubscriptionWithoutReconnect(sub);
        await LoadInfoAsync();
    }

    /// <summary>Opens the purchase panel already in the given mode, no
    /// matter what mode the panel was last left in.</summary>
    public async Task OpenPurchaseAsync(string mode)
    {
        PurchaseMode = mode;
        await EnsureOffersForModeAsync();
    }

    [RelayCommand]
    private async Task PayFromBalanceAsync()
    {
        if (Tariff is null) { BalancePayMessage = Loc.T("sub.buy.pick"); return; }
        Busy = true;
        BalancePayMessage = "";
        try
        {
            // The account subscription the user named with "Renew this" comes first while the card
            // still shows it as the target, then the linked active card, then a picked account
            // subscription; empty means no target.
            var named = RenewTarget?.Id is { } shown && shown == _namedRenewTarget?.Id ? shown : null;
            var targetId = named ?? RenewTargetId ?? RenewTarget?.Id ?? "";
            // Captured before paying, because the reloads below refresh TgSubscriptions and the
            // target would then read as active.
            var wasExpired = WasExpiredMe(targetId);
            // A new purchase sends a country only for AWG. VLESS always gets an empty country.
            var body = !IsRenewMode
                ? new
                {
                    tariff_code = Tariff.Code,
                    mode = "new",
                    promo_code = Promo.Trim(),
                    protocol = BuyAwg ? "awg" : "vless",
                    awg_country = BuyAwg ? (BuyCountry?.Code ?? "") : "",
                }
                : (object)new
                {
                    tariff_code = Tariff.Code,
                    mode = "renew",
                    subscription_id = targetId,
                    promo_code = Promo.Trim(),
                };
            var r = await Main.Core.MePayAsync(body);
            var name = r.Str("subscription_name");
            BalancePayMessage = Loc.T("purchase.paid.balance")
                + (string.IsNullOrEmpty(name) ? "" : ": " + ApiText.Localize(name))
                + (string.IsNullOrEmpty(r.Str("balance_display")) ? ""
                    : " · " + Loc.T("tg.balance") + ": " + r.Str("balance_display"));
            await Main.ReloadAsync();
            await LoadInfoAsync();
            // When no target id was sent, the id the server returned for the paid subscription is
            // used instead.
            if (IsRenewMode) await EnableAutoRenewAfterManualRenewAsync(
                string.IsNullOrEmpty(targetId) ? r.Str("subscription_id") : targetId,
                wasExpired);
        }
        catch (CoreException ex)
        {
            // HTTP 402 from the balance payment is shown as insufficient balance rather than a
            // generic error.
            BalancePayMessage = ex.Code == "http_402"
                ? Loc.T("purchase.insufficient")
                : Loc.Error(ex.Code, ex.Message);
        }
        finally { Busy = false; }
    }

    // --- topup ---

    public ObservableCollection<Option> TopupProviders { get; } = new();

    public void RebuildRows()
    {
        // The handler is attached once; rebuilding on every call would otherwise stack duplicate
        // handlers.
        if (!_rowsHooked)
        {
            _rowsHooked = true;
            Main.Subscriptions.CollectionChanged += (_, _) => RebuildRows();
        }
        var activeId = Main.ActiveSubscription?.Id;
        Rows.Clear();
        foreach (var sub in Main.RealSubscriptions)
        {
            Rows.Add(new SubscriptionRow(this, sub) { IsActive = sub.Id == activeId });
        }
    }

    /// <summary>
    /// The price ignores the promo code despite the name; any promo is applied only in the loaded
    /// tariff price.
    /// </summary>
    private double PriceWithPromo => Tariff?.Price ?? 0;

    /// <summary>The renew browser button shows only in renew mode, the buy
    /// browser button only in new mode.</summary>
    public bool ShowRenewBrowser => IsRenewMode && CanPayInBrowser;

    /// <summary>Refreshes the button texts that carry the price.</summary>
    private void RaisePriceTexts()
    {
        OnPropertyChanged(nameof(PayBrowserText));
        OnPropertyChanged(nameof(BuyBrowserText));
        OnPropertyChanged(nameof(PayFromBalanceText));
        OnPropertyChanged(nameof(ShowRenewBrowser));
        OnPropertyChanged(nameof(ShowBuyBrowser));
        OnPropertyChanged(nameof(CanPayFromBalance));
    }

    /// <summary>Raised to scroll the purchase panel into view after renew
    /// mode is entered.</summary>
    public event Action? ScrollToPurchaseRequested;

    [RelayCommand]
    private void OpenTgDeepLink()
    {
        if (!string.IsNullOrEmpty(TgDeepLink)) WindowsIntegration.OpenUrl(TgDeepLink);
    }

    [RelayCommand]
    private void OpenTopup()
    {
        if (!string.IsNullOrEmpty(TgTopupUrl)) WindowsIntegration.OpenUrl(TgTopupUrl);
    }
}
