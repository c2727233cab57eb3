using CommunityToolkit.Mvvm.ComponentModel;

namespace Velberel.UI.ViewModels;

public sealed partial class SubscriptionViewModel : ViewModelBase
{
    /// <summary>
    /// The toolkit generates a public notifying property for each field, such as Tariff from
    /// _tariff, which is why the class is partial. Tariff and Provider start as a zero option with
    /// empty text rather than null.
    /// </summary>
    [ObservableProperty] private Option _tariff   = new(0, "", "");
    [ObservableProperty] private Option _provider = new(0, "", "");

    [ObservableProperty]
    private string _promo = "";

    [ObservableProperty] private string _promoMessage  = "";
    [ObservableProperty] private string _discountText  = "";
    [ObservableProperty] private bool _renewAvailable    = false;
    [ObservableProperty]
    private string _paymentStatus = "";
    [ObservableProperty] private string _buyEmail       = "";
    [ObservableProperty] private string _buyMessage     = "";
    [ObservableProperty] private bool _hasCamera         = false;
    [ObservableProperty] private bool _showDevices       = false;
    /// <summary>
    /// With no initializer, DevicesLimit starts at zero.
    /// </summary>
    [ObservableProperty] private int  _devicesLimit;
    [ObservableProperty] private bool _devicesBusy;
    [ObservableProperty] private string _devicesMessage = "";
    [ObservableProperty] private bool _devicesLoaded     = false;
    /// <summary>
    /// ProtoCountry has no initializer, so it starts at its type's default.
    /// </summary>
    [ObservableProperty] private Country _protoCountry;
    [ObservableProperty] private string _protoMessage   = "";
    [ObservableProperty] private bool _protoSwitching    = false;
    [ObservableProperty] private bool _protoConfirming   = false;
    [ObservableProperty] private string _purchaseMode   = "";
    [ObservableProperty] private bool _checkoutPending   = false;
    [ObservableProperty] private string _balancePayMessage = "";
    [ObservableProperty] private bool _showAddPanel      = false;
    [ObservableProperty] private Option _topupProvider   = new(0, "", "");
    /// <summary>
    /// TopupAmount is kept as text, so it may be empty or non-numeric when read.
    /// </summary>
    [ObservableProperty] private string _topupAmount    = "";
    [ObservableProperty] private string _topupMessage   = "";
    [ObservableProperty]
    private bool _waiting = false;
    /// <summary>
    /// RenewTarget starts null and may be null at any time.
    /// </summary>
    [ObservableProperty] private MeSubscription? _renewTarget;
    [ObservableProperty]
    private bool _tgLinked = false;
    [ObservableProperty] private bool _tgWaiting = false;
    [ObservableProperty] private string _tgCode = "";
    [ObservableProperty] private string _tgDeepLink = "";
    [ObservableProperty]
    private string _tgMessage = "";
    [ObservableProperty] private string _tgName = "";
    [ObservableProperty] private string _tgBalance = "";
    [ObservableProperty] private string _tgReferral = "";
}
