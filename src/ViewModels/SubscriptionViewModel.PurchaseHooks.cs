/*
 * Keeps computed view properties current as purchase-related inputs change. Each partial hook runs
 * after its generated observable property takes a new value and raises PropertyChanged for the
 * derived properties that must be re-read, so bindings refresh; setting an equal value skips the
 * hook.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Velberel.UI.ViewModels;

/// <summary>Управление подпиской, устройствами, оплатой и добавлением VLESS-драйвера.</summary>
public sealed partial class SubscriptionViewModel : ViewModelBase
{
    /// <summary>
    /// The toolkit generates TgReferralLink and TgReferralWebLink properties from these fields;
    /// both start empty, never null.
    /// </summary>
    [ObservableProperty] private string _tgReferralLink = "";
    [ObservableProperty] private string _tgReferralWebLink = "";

    /// <summary>
    /// Raises CanPayFromBalance first, then RaisePriceTexts refreshes the price strings for the new
    /// tariff.
    /// </summary>
    partial void OnTariffChanged(Option? value)
    {
        OnPropertyChanged(nameof(CanPayFromBalance));
        RaisePriceTexts();
    }

    partial void OnProviderChanged(Option? value)
    {
        OnPropertyChanged(nameof(PayBrowserText));
        OnPropertyChanged(nameof(BuyBrowserText));
    }

    partial void OnRenewAvailableChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRenewHere));
        OnPropertyChanged(nameof(CanPayInBrowser));
    }

    partial void OnProtoSwitchingChanged(bool value)
    {
        OnPropertyChanged(nameof(ProtoButtonText));
        OnPropertyChanged(nameof(ProtoCanSwitch));
    }

    /// <summary>
    /// Purchase mode feeds eight derived properties; any left out here would keep its previous
    /// value on screen.
    /// </summary>
    partial void OnPurchaseModeChanged(string? value)
    {
        OnPropertyChanged(nameof(RenewTargetText));
        OnPropertyChanged(nameof(NeedsBuyEmail));
        OnPropertyChanged(nameof(IsRenewMode));
        OnPropertyChanged(nameof(IsNewMode));
        OnPropertyChanged(nameof(PurchaseHint));
        OnPropertyChanged(nameof(CanPayFromBalance));
        OnPropertyChanged(nameof(CanPayInBrowser));
        OnPropertyChanged(nameof(NeedsRenewTargetPick));
    }

    partial void OnCheckoutPendingChanged(bool value) => OnPropertyChanged(nameof(ShowCancelWaiting));

    partial void OnRenewTargetChanged(MeSubscription? value)
    {
        OnPropertyChanged(nameof(CanPayFromBalance));
        OnPropertyChanged(nameof(RenewTargetText));
    }

    /// <summary>
    /// Telegram linking touches the hint, email and balance properties, plus the balance button
    /// text and CanRenewHere.
    /// </summary>
    partial void OnTgLinkedChanged(bool value)
    {
        OnPropertyChanged(nameof(PurchaseHint));
        OnPropertyChanged(nameof(NeedsBuyEmail));
        OnPropertyChanged(nameof(CanPayFromBalance));
        OnPropertyChanged(nameof(PayFromBalanceText));
        OnPropertyChanged(nameof(CanRenewHere));
        OnPropertyChanged(nameof(NeedsRenewTargetPick));
    }
}
