/*
 * Holds the subscription screen's bindable state as private fields; the CommunityToolkit source
 * generator turns each [ObservableProperty] field into a public property that raises change
 * notifications, which is why the class must stay partial.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Velberel.UI.ViewModels;

public sealed partial class SubscriptionViewModel : ViewModelBase
{

    /// <summary>
    /// String fields start empty rather than null, so bound text always has a value.
    /// </summary>
    [ObservableProperty]
    private string _promo = "";
    [ObservableProperty] private bool _renewAvailable    = false;
    [ObservableProperty]
    private string _paymentStatus = "";
    /// <summary>Есть ли камера для сканирования QR.</summary>
    [ObservableProperty] private bool _hasCamera         = false;
    [ObservableProperty] private bool _showDevices       = false;
    /// <summary>
    /// No initializer, so the limit reads 0 until assigned.
    /// </summary>
    [ObservableProperty] private int  _devicesLimit;
    [ObservableProperty] private bool _devicesLoaded     = false;
    [ObservableProperty] private Country _protoCountry;
    [ObservableProperty] private bool _protoSwitching    = false;
    [ObservableProperty] private bool _protoConfirming   = false;
    [ObservableProperty] private bool _checkoutPending   = false;
    [ObservableProperty] private bool _showAddPanel      = false;
    [ObservableProperty]
    private bool _waiting = false;
    /// <summary>
    /// Nullable, and null until a subscription is assigned.
    /// </summary>
    [ObservableProperty] private MeSubscription? _renewTarget;
    [ObservableProperty]
    private bool _tgLinked = false;
    [ObservableProperty] private bool _tgWaiting = false;
    [ObservableProperty]
    private string _tgMessage = "";
}
