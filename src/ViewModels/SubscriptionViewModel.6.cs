using CommunityToolkit.Mvvm.ComponentModel;

namespace Velberel.UI.ViewModels;

/// <summary>Управление подпиской, устройствами, оплатой и добавлением VLESS-драйвера.</summary>
public sealed partial class SubscriptionViewModel : ViewModelBase
{
    /// <summary>
    /// Empty strings rather than null keep the bindings valid before the links are known.
    /// </summary>
    [ObservableProperty] private string _tgReferralLink = "";
    [ObservableProperty] private string _tgReferralWebLink = "";
    [ObservableProperty] private string _tgTopupUrl = "";

    /// <summary>
    /// Known app import-link prefixes; each entry includes its scheme and trailing path segment.
    /// </summary>
    private static readonly string[] DeepLinkPrefixes =
    {
        "velberel://add/", "happ://add/", "v2raytun://import/",
        "hiddify://import/", "streisand://import/", "incy://import/",
    };

    /// <summary>
    /// The country load is started every time AWG mode turns on and is not awaited here.
    /// </summary>
    partial void OnBuyAwgChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowBuyCountry));
        if (value) LoadCountriesAsync();   // подгружаем список стран при входе в режим AWG
    }

    partial void OnClaimUrlChanged(string? value) => OnPropertyChanged(nameof(HasClaim));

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

    partial void OnShowDevicesChanged(bool value)
    {
        OnPropertyChanged(nameof(DevicesButtonText));
        if (value && !DevicesLoaded) LoadDevicesAsync();   // лениво: только пока список не загружен
    }

    partial void OnDevicesLimitChanged(int value) => OnPropertyChanged(nameof(DevicesHint));

    /// <summary>
    /// ShowDevicesEmpty depends on both DevicesBusy and DevicesLoaded, so each of their change
    /// handlers raises it.
    /// </summary>
    partial void OnDevicesBusyChanged(bool value) => OnPropertyChanged(nameof(ShowDevicesEmpty));

    partial void OnDevicesLoadedChanged(bool value) => OnPropertyChanged(nameof(ShowDevicesEmpty));

    partial void OnProtoCountryChanged(Country? value)
    {
        ProtoConfirming = false;   // смена страны сбрасывает ожидание подтверждения
        OnPropertyChanged(nameof(ProtoCanSwitch));
    }

    partial void OnProtoSwitchingChanged(bool value)
    {
        OnPropertyChanged(nameof(ProtoButtonText));
        OnPropertyChanged(nameof(ProtoCanSwitch));
    }

    partial void OnProtoConfirmingChanged(bool value) => OnPropertyChanged(nameof(ProtoButtonText));

    /// <summary>
    /// Every property whose getter reads PurchaseMode is raised here; a new one that depends on the
    /// mode must be added to this list too, or its binding stays stale.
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

    /// <summary>
    /// ShowCancelWaiting depends on both CheckoutPending and Waiting, so both handlers raise it.
    /// </summary>
    partial void OnCheckoutPendingChanged(bool value) => OnPropertyChanged(nameof(ShowCancelWaiting));

    partial void OnShowAddPanelChanged(bool value)
    {
        if (value) EnsureCameraChecked();   // камеру проверяем, когда панель открылась
    }

    partial void OnWaitingChanged(bool value) => OnPropertyChanged(nameof(ShowCancelWaiting));

    partial void OnRenewTargetChanged(MeSubscription? value)
    {
        OnPropertyChanged(nameof(CanPayFromBalance));
        OnPropertyChanged(nameof(RenewTargetText));
    }

    /// <summary>
    /// TgLinked affects both purchase and renewal bindings, so it raises the widest set after the
    /// purchase mode.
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

    partial void OnTgBalanceChanged(string? value) => OnPropertyChanged(nameof(PayFromBalanceText));

    public sealed partial record Country
    {
        private readonly string Code2;
        private readonly string Name2;
        private readonly string Flag2;
    }
}
