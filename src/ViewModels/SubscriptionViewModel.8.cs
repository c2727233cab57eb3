using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Models;
using Velberel.UI.Services;
using Velberel.UI.Views;

namespace Velberel.UI.ViewModels;

// «Подписки» — полный порт SubscriptionsWindow.xaml.cs в ViewModel: список, добавление по ссылке/QR,
// продление, покупка/смена тарифа, промокод, встроенный платёж и инфо-панель о подписке.
public sealed partial class SubscriptionViewModel : ViewModelBase
{
    public SubscriptionViewModel(MainViewModel main)
    {
        Main = main;
    }

    public MainViewModel Main { get; }

    /// <summary>Свои служебные кнопки только когда мы знаем, что подписка наша — иначе нажатие уводило бы
    /// с чужого VPN-сервиса на сайт сервиса, которым пользуются люди, не покупавшие его у нас.</summary>
    public bool ShowCabinet => IsOurs && CabinetUrl.Length > 0;
    /// <summary>
    /// The site button is the counterpart of the cabinet button: it shows only for a subscription
    /// that is not ours.
    /// </summary>
    public bool ShowSite => !IsOurs && SiteUrl.Length > 0;
    public bool ShowSupport => SupportUrl.Length > 0;
    public bool ShowBot => IsOurs;

    /// <summary>Куда ведут кнопки ниже — чтобы видеть про перелинковку до нажатия (иначе уйдёшь
    /// не туда и потеряешь уже оплаченную подписку не понимая что случилось). Под кнопками, узнаваемо.</summary>
    public string LinksHint
    {
        get
        {
            var lines = new System.Collections.Generic.List<string>();
            if (ShowCabinet) lines.Add(Loc.T("sub.cabinet") + " → " + LinkHost(CabinetUrl));
            if (ShowSite) lines.Add(Loc.T("sub.site") + " → " + LinkHost(SiteUrl));
            if (ShowSupport) lines.Add(Loc.T("sub.support") + " → " + LinkHost(SupportUrl));
            if (ShowBot) lines.Add(Loc.T("sub.bot") + " → Telegram");
            // Empty when no button is shown, so the hint takes no space under the buttons.
            return lines.Count == 0 ? "" : Loc.T("sub.links.where") + "\n" + string.Join("\n", lines);
        }
    }

    private static string LinkHost(string url)
    {
        var h = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "";
        if (h.StartsWith("www.")) h = h.Substring(4);
        return h is "t.me" or "telegram.me" ? "Telegram" : (h.Length > 0 ? h : (url.Length > 40 ? url[..40] : url));
    }

    [ObservableProperty] private string _newUrl = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private bool _isLocal;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _expiresText = "";
    [ObservableProperty] private string _devicesText = "";
    [ObservableProperty] private string _trafficText = "";
    [ObservableProperty] private string _referralLink = "";
    [ObservableProperty] private string _claimUrl = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCabinet), nameof(ShowSite), nameof(ShowSupport), nameof(ShowBot), nameof(LinksHint))] private string _cabinetUrl = "";
    private string _infoFor;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCabinet), nameof(ShowSite), nameof(ShowSupport), nameof(ShowBot), nameof(LinksHint))] private string _supportUrl = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCabinet), nameof(ShowSite), nameof(ShowSupport), nameof(ShowBot), nameof(LinksHint))] private string _botUrl = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCabinet), nameof(ShowSite), nameof(ShowSupport), nameof(ShowBot), nameof(LinksHint))] private string _siteUrl = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCabinet), nameof(ShowSite), nameof(ShowSupport), nameof(ShowBot), nameof(LinksHint))] private bool _isOurs = true;
    [ObservableProperty] private Bitmap? _qr;

    public ObservableCollection<Option> Tariffs { get; } = new();
    public ObservableCollection<Option> Providers { get; } = new();

    [ObservableProperty] private Option? _tariff;
    [ObservableProperty] private Option? _provider;
    [ObservableProperty] private string _promo = "";
    [ObservableProperty] private string _promoMessage = "";
    [ObservableProperty] private string _discountText = "";
    [ObservableProperty] private bool _renewAvailable;
    [ObservableProperty] private string _paymentStatus = "";
    private string _paymentId = "";

    [ObservableProperty] private bool _buyAwg;
    [ObservableProperty] private Country? _buyCountry;
    [ObservableProperty] private Country? _switchCountry;
    [ObservableProperty] private string _buyEmail = "";
    [ObservableProperty] private string _buyMessage = "";
    [ObservableProperty] private bool _hasCamera;
    private bool _cameraChecked;
    private PaymentWindow? _paymentWindow;
    [ObservableProperty] private bool _switching;
    [ObservableProperty] private string _switchMessage = "";
    [ObservableProperty] private bool _showDevices;
    [ObservableProperty] private int _devicesLimit;
    [ObservableProperty] private bool _devicesBusy;
    [ObservableProperty] private string _devicesMessage = "";
    [ObservableProperty] private bool _devicesLoaded;

    public ObservableCollection<Country> Countries { get; } = new();
    [ObservableProperty] private Country? _protoCountry;
    [ObservableProperty] private string _protoMessage = "";
    [ObservableProperty] private bool _protoSwitching;
    [ObservableProperty] private bool _protoConfirming;
    [ObservableProperty] private string _purchaseMode = "new"; // new | renew
    [ObservableProperty] private bool _checkoutPending;        // балансный заказ создан, ждём зачисления
    [ObservableProperty] private string _balancePayMessage = "";

    [ObservableProperty] private bool _showAddPanel;
    [ObservableProperty] private Option? _topupProvider;
    [ObservableProperty] private string _topupAmount = "500";
    [ObservableProperty] private string _topupMessage = "";
    private string _offersFor = "";
    private bool _userPickedMode;

    private bool _rowsHooked;
    [ObservableProperty] private bool _waiting;
    private CancellationTokenSource? _waitCts;

    [ObservableProperty] private MeSubscription? _renewTarget;
    [ObservableProperty] private bool _tgLinked;
    [ObservableProperty] private bool _tgWaiting;
    [ObservableProperty] private string _tgCode = "";
    [ObservableProperty] private string _tgDeepLink = "";
    [ObservableProperty] private string _tgMessage = "";
    [ObservableProperty] private string _tgName = "";
    [ObservableProperty] private string _tgBalance = "";
    [ObservableProperty] private string _tgReferral = "";
    [ObservableProperty] private string _tgReferralLink = "";
    [ObservableProperty] private string _tgTopupUrl = "";

    public bool ShowBuyCountry => BuyAwg && IsNewMode;

    public async Task LoadCountriesAsync()
    {
        // The catalogue is loaded once. A non-empty list means it is already here, so a failed
        // load, which leaves the list empty, is retried on the next call.
        if (Countries.Count > 0) return;
        try
        {
            var res = await Main.Core.LocationsAsync("awg");
            Countries.Clear();
            foreach (var loc in JsonExt.Arr(res, "locations"))
                Countries.Add(new Country(JsonExt.Str(loc, "code", ""), JsonExt.Str(loc, "flag", ""), ServerNames.Localize(JsonExt.Str(loc, "name", ""))));
            // ??= keeps a country the user already picked and only fills an empty choice with the
            // first one.
            BuyCountry ??= Countries.FirstOrDefault();
            SwitchCountry ??= Countries.FirstOrDefault();
        }
        catch (CoreException ex)
        {
            Message = Loc.Error(ex.Code, ex.Message);
        }
    }

    public bool ShowCountrySwitch
    {
        get
        {
            var sub = Main.ActiveSubscription;
            // Country switching applies only to an AWG subscription that is not local.
            return sub != null && sub.IsAwg && !sub.Local;
        }
    }

    public string CurrentCountryText
    {
        get
        {
            var server = Main.ActiveSubscription?.Servers.FirstOrDefault();
            if (server == null) return "";
            var name = string.IsNullOrEmpty(server.Country) ? server.Label : ServerNames.Localize(server.Country);
            // The country code is written as text only when there is no flag image for it, so the
            // country is still recognisable.
            return !string.IsNullOrEmpty(server.CountryCode) && FlagImageConverter.Load(server.CountryCode) == null
                ? server.CountryCode + " · " + name
                : name;
        }
    }

    public string CurrentCountryCode => Main.ActiveSubscription?.Servers.FirstOrDefault()?.CountryCode ?? "";

    public void RaiseAwgTexts()
    {
        OnPropertyChanged(nameof(ShowCountrySwitch));
        OnPropertyChanged(nameof(CurrentCountryText));
        OnPropertyChanged(nameof(CurrentCountryCode));
        OnPropertyChanged(nameof(ShowBuyCountry));
        // The catalogue is fetched in the background only when the switch is visible, and is not
        // awaited.
        if (ShowCountrySwitch) _ = LoadCountriesAsync();
        RaiseProtocolTexts();
    }

    [RelayCommand]
    private async Task SwitchCountryAsync()
    {
        var sub = Main.ActiveSubscription;
        if (sub == null || SwitchCountry == null) return;
        // The location switch is addressed by the service-side id, so the local subscription has
        // to be found among the Telegram-linked ones by its masked URL. Without that link there is
        // nothing to switch.
        var id = TgSubscriptions.FirstOrDefault(s => s.MatchesMasked(sub.MaskedUrl))?.Id;
        if (string.IsNullOrEmpty(id))
        {
            SwitchMessage = Loc.T("awg.switch.need_link");
            return;
        }
        // The connection state is read before the switch, because the reload below can change it.
        // Counting the busy state as well means a connection still being set up is restored too.
        var wasConnected = Main.IsConnected || Main.IsBusyState;
        try
        {
            Switching = true;
            SwitchMessage = Loc.T("awg.switch.working");
            // The order matters: switch on the service, refresh this subscription's config, reload
            // the list, then update the info panel. Reconnecting only at the end makes it use the
            // new country's servers.
            await Main.Core.SwitchAwgLocationAsync(id, SwitchCountry.Code);
            await Main.Core.RefreshAsync(sub.Id);
            await Main.ReloadAsync();
            await LoadInfoAsync();
            SwitchMessage = string.Format(Loc.T("awg.switch.done"), SwitchCountry.Title);
            // Reconnect happens only after a successful switch. On a CoreException the old
            // connection is left as it is.
            if (wasConnected) await Main.ConnectAsync();
        }
        catch (CoreException ex)
        {
            SwitchMessage = Loc.Error(ex.Code, ex.Message);
        }
        finally
        {
            Switching = false;
        }
    }

    private static double PriceRub(JsonElement o)
    {
        // Kopecks are tried first, then rubles, then a bare price; for example, price_kopecks
        // 49900 gives 499.0. A missing or non-numeric field gives 0.
        if (o.TryGetProperty("price_kopecks", out var kopecks) && kopecks.ValueKind == JsonValueKind.Number) return kopecks.GetDouble() / 100;
        if (o.TryGetProperty("price_rub", out var rub) && rub.ValueKind == JsonValueKind.Number) return rub.GetDouble();
        if (o.TryGetProperty("price", out var price) && price.ValueKind == JsonValueKind.Number) return price.GetDouble();
        return 0;
    }

    public bool HasClaim => !string.IsNullOrEmpty(ClaimUrl);

    private static bool IsSubscriptionUrl(string text)
    {
        // Strips the BOM, the word joiner and the zero-width characters U+200B–U+200F before any
        // check, since text copied from messengers can carry them and they would make the prefix
        // test below fail.
        var t = new string(text.Where(ch => ch != '\uFEFF' && ch != '\u2060' && (ch < '\u200B' || ch > '\u200F')).ToArray()).Trim();
        // Several lines mean a pasted config or a list, not one link, so that text goes to the
        // import path instead.
        if (t.Contains('\n')) return false;
        foreach (var prefix in DeepLinkPrefixes)
        {
            if (t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                t = t.Substring(prefix.Length);
                break;
            }
        }
        return t.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || t.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
    }

    [RelayCommand]
    public Task AddAsync(string? url = null) => AddNamedAsync(url, null);

    public async Task AddNamedAsync(string? url, string? name)
    {
        var v = (url ?? NewUrl).Trim();
        if (string.IsNullOrEmpty(v)) return;
        try
        {
            Busy = true;
            Message = "";
            if (IsSubscriptionUrl(v)) await Main.Core.AddSubscriptionAsync(v, name);
            else await Main.Core.ImportSubscriptionAsync(v, name);
            NewUrl = "";
            await Main.ReloadAsync();
            // The added subscription becomes the active one, so its info is loaded after the
            // reload.
            await LoadInfoAsync(); // новая подписка становится активной — подтянуть её данные
            if (TgLinked) await LoadTelegramAsync();
        }
        catch (CoreException ex)
        {
            Fail(Loc.Error(ex.Code, ex.Message));
            // After a failure the list is still reloaded, since the core may have partly saved the
            // subscription. If that fails as well, the error is dropped so it does not hide the
            // first one.
            try { await Main.ReloadAsync(); await LoadInfoAsync(); } catch { /* сеть тоже лежит — покажем пустым как есть */ }
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    public async Task PasteFromClipboardAsync()
    {
        string? text = null;
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } win }
            && TopLevel.GetTopLevel(win) is { Clipboard: { } cb })
        {
            text = await cb.TryGetTextAsync();
            // The clipboard bitmap is checked only when there is no text. The image is saved to
            // PNG and scanned for a QR code off the UI thread.
            if (string.IsNullOrWhiteSpace(text))
            {
                try
                {
                    if (await cb.TryGetBitmapAsync() is { } bmp)
                    {
                        using var ms = new System.IO.MemoryStream();
                        bmp.Save(ms);
                        text = await Task.Run(() => QrScanner.ScanPng(ms.ToArray()));
                    }
                }
                catch (Exception ex) { Message = ex.Message; }
            }
        }
        if (string.IsNullOrWhiteSpace(text)) { Message = Loc.T("sub.paste.empty"); return; }
        // Goes through AddAsync, so the text is again sorted into a link or an import, just like
        // typed input.
        await AddAsync(text.Trim());
    }
}
