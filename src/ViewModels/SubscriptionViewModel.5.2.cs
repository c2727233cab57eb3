#pragma warning disable CS8618
using CommunityToolkit.Mvvm.ComponentModel;
using Velberel.UI.Core;
using Velberel.UI.Services;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace Velberel.UI.ViewModels;

public sealed partial class SubscriptionViewModel : ViewModelBase
{
    /// <summary>
    /// These string and reference fields start out null even though their types say non-nullable,
    /// because the CS8618 warning is turned off for this file.
    /// </summary>
    [ObservableProperty]
    private string _promoMessage;

    [ObservableProperty]
    private string _discountText;

    [ObservableProperty]
    private bool _renewAvailable;

    [ObservableProperty]
    private string _paymentStatus;

    [ObservableProperty]
    private string _buyEmail;

    [ObservableProperty]
    private string _buyMessage;

    /// <summary>
    /// Generated property hook that runs after BuyAwg changes.
    /// </summary>
    partial void OnBuyAwgChanged(bool value)
    {
        // ShowBuyCountry depends on BuyAwg, so bound views must be told to read it again.
        OnPropertyChanged(nameof(ShowBuyCountry));
        if (value)
        {
            // The task is not awaited, so the handler returns at once and the country list fills
            // in later. Nothing is reloaded or cleared when the option is turned off.
            _ = LoadCountriesAsync();
        }
    }

    [ObservableProperty]
    private bool _hasCamera;

    [ObservableProperty]
    private bool _showDevices;

    [ObservableProperty]
    private int _devicesLimit;

    [ObservableProperty]
    private bool _devicesBusy;

    [ObservableProperty]
    private string _devicesMessage;

    [ObservableProperty]
    private bool _devicesLoaded;

    [ObservableProperty]
    private Country _protoCountry;

    [ObservableProperty]
    private string _protoMessage;

    [ObservableProperty]
    private bool _protoSwitching;

    [ObservableProperty]
    private bool _protoConfirming;

    [ObservableProperty]
    private string _purchaseMode;

    [ObservableProperty]
    private bool _checkoutPending;

    [ObservableProperty]
    private string _balancePayMessage;

    [ObservableProperty]
    private bool _showAddPanel;

    [ObservableProperty]
    private Option _topupProvider;

    [ObservableProperty]
    private string _topupAmount;

    [ObservableProperty]
    private string _topupMessage;

    [ObservableProperty]
    private bool _waiting;

    [ObservableProperty]
    private MeSubscription? _renewTarget;

    [ObservableProperty]
    private bool _tgLinked;

    [ObservableProperty]
    private bool _tgWaiting;

    [ObservableProperty]
    private string _tgCode;

    [ObservableProperty]
    private string _tgDeepLink;

    [ObservableProperty]
    private string _tgMessage;

    [ObservableProperty]
    private string _tgName;

    [ObservableProperty]
    private string _tgBalance;

    [ObservableProperty]
    private string _tgReferral;

    [ObservableProperty]
    private string _tgReferralLink;

    [ObservableProperty]
    private string _tgTopupUrl;

    partial void OnClaimUrlChanged(string? value)
    {
        // HasClaim depends on ClaimUrl, so its bindings must refresh whenever the URL changes.
        OnPropertyChanged(nameof(HasClaim));
    }
}
