using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Services;

namespace Velberel.UI.ViewModels;

// «Подписки» — полный порт SubscriptionsWindow.xaml.cs в ViewModel: список, добавление по ссылке/QR,
// продление, покупка/смена тарифа, промокод, встроенный платёж и инфо-панель о подписке.
public sealed partial class SubscriptionViewModel : ViewModelBase
{

    /// <summary>Свои служебные кнопки только когда мы знаем, что подписка наша — иначе нажатие уводило бы
    /// с чужого VPN-сервиса на сайт сервиса, которым пользуются люди, не покупавшие его у нас.</summary>
    public bool ShowCabinet => IsOurs && CabinetUrl.Length > 0;
    /// <summary>
    /// The site button is the counterpart of the cabinet button: it shows only for a subscription
    /// that is not ours.
    /// </summary>
    public bool ShowSite => !IsOurs && SiteUrl.Length > 0;

    /// <summary>Куда ведут кнопки ниже — чтобы видеть про перелинковку до нажатия (иначе уйдёшь
    /// не туда и потеряешь уже оплаченную подписку не понимая что случилось). Под кнопками, узнаваемо.</summary>
    // When none of them is available, this says which kind of subscription the user has and
    // why there is nowhere to go.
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

    /// <summary>
    /// The toolkit generates a public notifying property for each field, such as Tariff from
    /// _tariff, which is why the class is partial. Tariff and Provider start as a zero option with
    /// empty text rather than null.
    /// </summary>
    // === Покупка и продление ===
    [ObservableProperty] private Option? _tariff;
    [ObservableProperty] private Option? _provider;
    private string _paymentId = "";
    [ObservableProperty] private bool _devicesBusy;
    [ObservableProperty] private string _devicesMessage = "";
    [ObservableProperty] private string _protoMessage = "";
    [ObservableProperty] private string _purchaseMode = "new"; // new | renew
    [ObservableProperty] private string _balancePayMessage = "";
    [ObservableProperty] private Option? _topupProvider;
    /// <summary>
    /// TopupAmount is kept as text, so it may be empty or non-numeric when read.
    /// </summary>
    [ObservableProperty] private string _topupAmount = "500";
    [ObservableProperty] private string _topupMessage = "";
    private string _offersFor = "";
    private bool _userPickedMode;

    private bool _rowsHooked;
    private CancellationTokenSource? _waitCts;
    [ObservableProperty] private string _tgCode = "";
    [ObservableProperty] private string _tgDeepLink = "";
    [ObservableProperty] private string _tgName = "";
    [ObservableProperty] private string _tgBalance = "";
    [ObservableProperty] private string _tgReferral = "";
    [ObservableProperty] private string _tgTopupUrl = "";

    /// <summary>Доступные страны AmneziaWG: GET /api/v1/locations?protocol=awg.
    /// Названия стран переводятся через <see cref="ServerNames"/>.</summary>
    public async Task LoadCountriesAsync()
    {
        // The list is fetched once. A failed fetch leaves it empty, so the next call retries.
        // The catalogue is loaded once. A non-empty list means it is already here, so a failed
        // load, which leaves the list empty, is retried on the next call.
        if (Countries.Count > 0) return;
        try
        {
            var res = await Main.Core.LocationsAsync("awg");
            Countries.Clear();
            foreach (var loc in JsonExt.Arr(res, "locations"))
                Countries.Add(new Country(JsonExt.Str(loc, "code", ""), JsonExt.Str(loc, "flag", ""), ServerNames.Localize(JsonExt.Str(loc, "name", ""))));
            // ??= keeps a choice the user already made. It falls back to the first country, or
            // null if the list is empty.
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

    [RelayCommand]
    private async Task SwitchCountryAsync()
    {
        var sub = Main.ActiveSubscription;
        if (sub == null || SwitchCountry == null) return;
        // Id подписки в кабинете — по маскированной ссылке среди подписок Telegram.
        // The location switch is addressed by the service-side id, so the local subscription has
        // to be found among the Telegram-linked ones by its masked URL. Without that link there is
        // nothing to switch.
        var id = TgSubscriptions.FirstOrDefault(s => s.MatchesMasked(sub.MaskedUrl))?.Id;
        if (string.IsNullOrEmpty(id))
        {
            // Without a matching cabinet id nothing is sent and Switching stays false.
            SwitchMessage = Loc.T("awg.switch.need_link");
            return;
        }
        // Captured before the switch because the reload below can change the connection state. A
        // connection still being set up also counts as connected.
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
            // The order matters. The location is switched on the server, the subscription is
            // refreshed so the local config matches the reissued one, and the view is reloaded.
            // Only then do we reconnect, so the new config is used.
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

    private static bool IsSubscriptionUrl(string text)
    {
        // BOM, NBSP и нулевой ширины пробелы — из буфера после скопированной
        // страницы — схлопнулись бы в импорт файла по невидимому префиксу.
        // Strips the BOM, the word joiner and the zero-width characters U+200B–U+200F before any
        // check, since text copied from messengers can carry them and they would make the prefix
        // test below fail.
        var t = new string(text.Where(ch => ch != '\uFEFF' && ch != '\u2060' && (ch < '\u200B' || ch > '\u200F')).ToArray()).Trim();
        // Несколько строк — это список ключей, а не одна ссылка подписки.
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
                        // The clipboard image is re-encoded to PNG in memory for the scanner.
                        // Decoding runs off the UI thread.
                        using var ms = new System.IO.MemoryStream();
                        bmp.Save(ms);
                        text = await Task.Run(() => QrScanner.ScanPng(ms.ToArray()));
                    }
                }
                catch (Exception ex) { Message = ex.Message; }
            }
        }
        // Both the text and the image paths end here. Whitespace-only text counts as empty.
        if (string.IsNullOrWhiteSpace(text)) { Message = Loc.T("sub.paste.empty"); return; }
        // Goes through AddAsync, so the text is again sorted into a link or an import, just like
        // typed input.
        await AddAsync(text.Trim());
    }
}
