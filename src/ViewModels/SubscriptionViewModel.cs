using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Models;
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

    /// <summary>Доступные страны AmneziaWG: GET /api/v1/locations?protocol=awg.
    /// Названия стран переводятся через <see cref="ServerNames"/>.</summary>
    public async Task LoadCountriesAsync()
    {
        // The list is fetched once. A failed fetch leaves it empty, so the next call retries.
        if (Countries.Count > 0) return;
        try
        {
            var doc = await Main.Core.LocationsAsync("awg");
            Countries.Clear();
            foreach (var loc in doc.Arr("locations"))
                Countries.Add(new Country(
                    loc.Str("code"), loc.Str("flag"), ServerNames.Localize(loc.Str("name"))));
            // ??= keeps a choice the user already made. It falls back to the first country, or
            // null if the list is empty.
            BuyCountry ??= Countries.FirstOrDefault();
            SwitchCountry ??= Countries.FirstOrDefault();
        }
        catch (CoreException e) { Message = Loc.Error(e.Code, e.Message); }
    }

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
            // Картинки флага может не быть — тогда код страны перед названием,
            // как в списке (ServerRow.FlagOrCode).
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
    private async Task SwitchCountryAsync()
    {
        var sub = Main.ActiveSubscription;
        if (sub == null || SwitchCountry == null) return;
        // Id подписки в кабинете — по маскированной ссылке среди подписок Telegram.
        var id = TgSubscriptions.FirstOrDefault(s => s.MatchesMasked(sub.MaskedUrl))?.Id;
        // Without a matching cabinet id nothing is sent and Switching stays false.
        if (string.IsNullOrEmpty(id)) { SwitchMessage = Loc.T("awg.switch.need_link"); return; }
        // Captured before the switch because the reload below can change the connection state. A
        // connection still being set up also counts as connected.
        bool wasConnected = Main.IsConnected || Main.IsBusyState;
        try
        {
            Switching = true;
            SwitchMessage = Loc.T("awg.switch.working");
            await Main.Core.SwitchAwgLocationAsync(id!, SwitchCountry.Code);
            // The order matters. The location is switched on the server, the subscription is
            // refreshed so the local config matches the reissued one, and the view is reloaded.
            // Only then do we reconnect, so the new config is used.
            await Main.Core.RefreshAsync(sub.Id);   // конфиг перевыпущен — обновляем ссылку
            await Main.ReloadAsync();
            await LoadInfoAsync();
            SwitchMessage = string.Format(Loc.T("awg.switch.done"), SwitchCountry.Title);
            if (wasConnected) await Main.ConnectAsync();   // сервер перезапустил конфиг — переподключаем
        }
        catch (CoreException e) { SwitchMessage = Loc.Error(e.Code, e.Message); }
        finally { Switching = false; }
    }

    private static bool IsSubscriptionUrl(string text)
    {
        // BOM, NBSP и нулевой ширины пробелы — из буфера после скопированной
        // страницы — схлопнулись бы в импорт файла по невидимому префиксу.
        var url = new string(text.Where(ch => ch != '\uFEFF' && ch != '\u2060' && ch is < '\u200B' or > '\u200F').ToArray()).Trim();
        // Несколько строк — это список ключей, а не одна ссылка подписки.
        if (url.Contains('\n')) return false;
        foreach (var p in DeepLinkPrefixes)
            if (url.StartsWith(p, StringComparison.OrdinalIgnoreCase)) { url = url[p.Length..]; break; }
        return url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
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
    /// <summary>Кабинет показываем только для нашей подписки.</summary>
    public bool ShowCabinet => IsOurs && CabinetUrl.Length > 0;
    /// <summary>Сайт провайдера — только для сторонней подписки.</summary>
    public bool ShowSite => !IsOurs && SiteUrl.Length > 0;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCabinet), nameof(ShowSite), nameof(ShowSupport), nameof(ShowBot), nameof(LinksHint))]
    private string _supportUrl = "";
    public bool ShowSupport => SupportUrl.Length > 0;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCabinet), nameof(ShowSite), nameof(ShowSupport), nameof(ShowBot), nameof(LinksHint))]
    private string _botUrl = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCabinet), nameof(ShowSite), nameof(ShowSupport), nameof(ShowBot), nameof(LinksHint))]
    private string _siteUrl = "";
    /// <summary>Бот — только для нашей подписки.</summary>
    public bool ShowBot => IsOurs;
    public string LinksHint
    {
        get
        {
            var parts = new List<string>();
            if (ShowCabinet) parts.Add($"{Loc.T("sub.cabinet")} → {LinkHost(CabinetUrl)}");
            if (ShowSite) parts.Add($"{Loc.T("sub.site")} → {LinkHost(SiteUrl)}");
            if (ShowSupport) parts.Add($"{Loc.T("sub.support")} → {LinkHost(SupportUrl)}");
            if (ShowBot) parts.Add($"{Loc.T("sub.bot")} → Telegram");
            // With no links shown, the header is omitted too.
            return parts.Count == 0 ? "" : Loc.T("sub.links.where") + "\n" + string.Join("\n", parts);
        }
    }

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

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCabinet), nameof(ShowSite), nameof(ShowSupport), nameof(ShowBot), nameof(LinksHint))]
    private bool _isOurs = true;
    [ObservableProperty] private Avalonia.Media.Imaging.Bitmap? _qr;

    // === Покупка и продление ===
    [ObservableProperty] private Option? _tariff;
    [ObservableProperty] private Option? _provider;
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

    [ObservableProperty] private string _promo = "";
    [ObservableProperty] private string _promoMessage = "";
    [ObservableProperty] private string _discountText = "";
    [ObservableProperty] private bool _renewAvailable;
    [ObservableProperty] private string _paymentStatus = "";
    private string? _paymentId;
    [ObservableProperty] private string _buyEmail = "";
    [ObservableProperty] private string _buyMessage = "";

    /// <summary>Есть ли камера для сканирования QR.</summary>
    [ObservableProperty] private bool _hasCamera;
    private bool _cameraChecked;

    /// <summary>Открытое окно оплаты.</summary>
    private Views.PaymentWindow? _paymentWindow;
}
