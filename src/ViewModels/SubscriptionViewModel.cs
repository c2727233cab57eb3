using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Converters;
using Velberel.UI.Services;

namespace Velberel.UI.ViewModels;

/// <summary>Подписки: список, добавление по ссылке или файлу и обновление.
/// Подписка — это ссылка velberel:// или https://, по которой программа качает
/// список серверов и следит за тем, чтобы он не устаревал.</summary>
public sealed partial class SubscriptionViewModel(MainViewModel main) : ViewModelBase
{
    public MainViewModel Main { get; } = main;

    [ObservableProperty] private bool _buyAwg;
    [ObservableProperty] private Country? _buyCountry;
    public ObservableCollection<Country> Countries { get; } = new();

    public bool ShowBuyCountry => BuyAwg && IsNewMode;

    // === Протокол AWG: переключение страны =====

    // Страну меняем без переимпорта ссылки: конфиг перевыпускается, при
    // активном VPN — с его перезапуском.
    [ObservableProperty] private Country? _switchCountry;
    [ObservableProperty] private string _switchMessage = "";
    [ObservableProperty] private bool _switching;

    public bool ShowCountrySwitch
    {
        get
        {
            var sub = Main.ActiveSubscription;
            // Country switching applies only to AWG subscriptions that are not local.
            return sub is { IsAwg: true, Local: false };
        }
    }

    /// <summary>Текущая страна AWG-подписки — по первому серверу активной
    /// подписки.</summary>
    public string CurrentCountryText
    {
        get
        {
            var sub = Main.ActiveSubscription;
            var srv = sub?.Servers.FirstOrDefault();
            // No active subscription or no servers gives an empty text.
            if (srv == null) return "";
            var name = string.IsNullOrEmpty(srv.Country) ? srv.Label : ServerNames.Localize(srv.Country);
            // The country code is written as text only when there is no flag image for it, so the
            // country is still recognisable.
            // Картинки флага может не быть — тогда код страны перед названием,
            // как в списке серверов.
            if (!string.IsNullOrEmpty(srv.CountryCode) && FlagImageConverter.Load(srv.CountryCode) == null)
                return srv.CountryCode + " · " + name;
            return name;
        }
    }

    /// <summary>Код страны текущего AWG-маршрута — по нему рисуется флаг.</summary>
    public string CurrentCountryCode =>
        Main.ActiveSubscription?.Servers.FirstOrDefault()?.CountryCode ?? "";

    /// <summary>Обновляет тексты AWG после смены активной подписки.</summary>
    public void RaiseAwgTexts()
    {
        // These properties are computed from Main.ActiveSubscription and raise no change events of
        // their own, so every change of the active subscription must go through here.
        OnPropertyChanged(nameof(ShowCountrySwitch));
        OnPropertyChanged(nameof(CurrentCountryText));
        OnPropertyChanged(nameof(CurrentCountryCode));
        OnPropertyChanged(nameof(ShowBuyCountry));
        // Fire-and-forget. LoadCountriesAsync catches CoreException itself.
        if (ShowCountrySwitch) _ = LoadCountriesAsync();
        RaiseProtocolTexts();
    }

    [RelayCommand]
    public Task AddAsync(string? url = null) => AddNamedAsync(url, null);

    /// <summary>Добавляет подписку по ссылке или импортирует ключ под заданным
    /// именем.</summary>
    public async Task AddNamedAsync(string? url, string? name)
    {
        // An explicit argument takes precedence over NewUrl. Whitespace-only input does nothing.
        var value = (url ?? NewUrl).Trim();
        if (string.IsNullOrEmpty(value)) return;
        try
        {
            Busy = true;
            Message = "";
            if (IsSubscriptionUrl(value))
                await Main.Core.AddSubscriptionAsync(value, name);
            else
                // Один сервер по ключу. Готовый файл WireGuard делает то же самое,
                // но без похода в сеть.
                await Main.Core.ImportSubscriptionAsync(value, name);
            // The input is cleared only on success, so a failed entry can be corrected.
            NewUrl = "";
            await Main.ReloadAsync();
            await LoadInfoAsync();   // сведения о подписке — сразу
            if (TgLinked) await LoadTelegramAsync();
        }
        catch (CoreException e)
        {
            Fail(Loc.Error(e.Code, e.Message));
            // у импортированного файла нет ссылки — показываем, что получилось
            try { await Main.ReloadAsync(); await LoadInfoAsync(); } catch { }
        }
        finally { Busy = false; }
    }

    [ObservableProperty] private string _newUrl = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private bool _busy;

    // === Свои ссылки: что показать ===

    [ObservableProperty] private bool _isLocal;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _expiresText = "";
    [ObservableProperty] private string _devicesText = "";
    [ObservableProperty] private string _trafficText = "";
    [ObservableProperty] private string _referralLink = "";
    /// <summary>Публичная ссылка подключения.</summary>
    [ObservableProperty] private string _claimUrl = "";
    public bool HasClaim => !string.IsNullOrEmpty(ClaimUrl);

    /// <summary>
    /// Each link field and IsOurs notify all the derived Show* flags and LinksHint, so the hint
    /// never lags the buttons.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCabinet), nameof(ShowSite), nameof(ShowSupport), nameof(ShowBot), nameof(LinksHint))]
    private string _cabinetUrl = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCabinet), nameof(ShowSite), nameof(ShowSupport), nameof(ShowBot), nameof(LinksHint))]
    private string _supportUrl = "";
    // For THEIR subscription there is no cabinet; the row links to the site. See ShowCabinet.
    public bool ShowSupport => SupportUrl.Length > 0;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCabinet), nameof(ShowSite), nameof(ShowSupport), nameof(ShowBot), nameof(LinksHint))]
    private string _botUrl = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCabinet), nameof(ShowSite), nameof(ShowSupport), nameof(ShowBot), nameof(LinksHint))]
    private string _siteUrl = "";
    /// <summary>Бот — только для нашей подписки.</summary>
    public bool ShowBot => IsOurs;

    /// <summary>Куда ведёт ссылка: домен без www., для t.me — «Telegram»,
    /// без домена — начало самой ссылки.</summary>
    private static string LinkHost(string url)
    {
        // A string that is not an absolute URI has no host. In that case up to its first 40
        // characters are shown, so a 50-character string is cut to 40.
        var host = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : "";
        if (host.StartsWith("www.")) host = host[4..];
        if (host is "t.me" or "telegram.me") return "Telegram";
        return host.Length > 0 ? host : (url.Length > 40 ? url[..40] : url);
    }
    private string? _infoFor;
    [ObservableProperty] private Avalonia.Media.Imaging.Bitmap? _qr;
    public ObservableCollection<Option> Tariffs { get; } = new();
    public ObservableCollection<Option> Providers { get; } = new();

    /// <summary>Цена в рублях: из копеек, из рублей или из поля price.</summary>
    private static double PriceRub(JsonElement o)
    {
        // The first numeric field wins: kopecks, then roubles, then price. For example,
        // price_kopecks 19900 gives 199.0. Non-numeric fields are skipped, and with none of the
        // three the price is 0.
        if (o.TryGetProperty("price_kopecks", out var kopecks) && kopecks.ValueKind == JsonValueKind.Number)
            return kopecks.GetDouble() / 100d;
        if (o.TryGetProperty("price_rub", out var rub) && rub.ValueKind == JsonValueKind.Number)
            return rub.GetDouble();
        if (o.TryGetProperty("price", out var price) && price.ValueKind == JsonValueKind.Number)
            return price.GetDouble();
        return 0d;
    }
    /// <summary>
    /// These string and reference fields start out null even though their types say non-nullable,
    /// because the CS8618 warning is turned off for this file.
    /// </summary>
    [ObservableProperty] private string _promoMessage = "";
    [ObservableProperty] private string _discountText = "";
    [ObservableProperty] private string _buyEmail = "";
    [ObservableProperty] private string _buyMessage = "";
    private bool _cameraChecked;

    /// <summary>Открытое окно оплаты.</summary>
    private Views.PaymentWindow? _paymentWindow;
}
