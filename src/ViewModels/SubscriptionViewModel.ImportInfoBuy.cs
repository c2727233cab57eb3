using System;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Models;
using Velberel.UI.Services;
using System.Linq;

namespace Velberel.UI.ViewModels;

public sealed partial class SubscriptionViewModel : ViewModelBase
{
    /// <summary>
    /// Reads screen bounds and minimises the main window before capturing, so the client's own
    /// window does not cover a QR code. The window is restored and activated whatever the scan
    /// result, including when the scan throws.
    /// </summary>
    [RelayCommand]
    public async Task ScanQrScreenAsync()
    {
        try
        {
            var screens = new System.Collections.Generic.List<(int x, int y, int w, int h)>();
            if (Avalonia.Application.Current?.ApplicationLifetime
                is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desk
                && desk.MainWindow is { } hide)
            {
                // Screen bounds are read while the window is still shown, because they come
                // from the main window's Screens.
                foreach (Avalonia.Platform.Screen sc in hide.Screens.All)
                    screens.Add((sc.Bounds.X, sc.Bounds.Y, sc.Bounds.Width, sc.Bounds.Height));
                hide.WindowState = Avalonia.Controls.WindowState.Minimized;
                // The main window is minimized before the capture, and this pause gives it
                // time to leave the screen. Without the pause the window can still be drawn
                // over the QR code when the screens are grabbed.
                // Gives the window manager time to finish minimising before capture. Without this
                // pause the capture can still contain the window.
                await Task.Delay(400);
            }
            string? text = null;
            // The scan runs off the UI thread. If the main window was missing, the screen list is
            // empty and ScanScreens receives zero entries.
            try { text = await Task.Run(() => QrScanner.ScanScreens(screens)); }
            finally
            {
                // Looks the main window up again instead of reusing the earlier one, so restoring
                // still works when the first check found no window.
                if (Avalonia.Application.Current?.ApplicationLifetime
                    is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d2
                    && d2.MainWindow is { } show)
                { show.WindowState = Avalonia.Controls.WindowState.Normal; show.Activate(); }
            }
            if (string.IsNullOrEmpty(text)) { Fail(Loc.T("sub.qr.none")); return; }
            await AddAsync(text);
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    /// <summary>
    /// Shows the panel only when the system actually has a camera (checked once).
    /// Probes for a camera once per view-model lifetime. The flag is set before the probe starts,
    /// so repeated calls never start a second probe.
    /// </summary>
    public void EnsureCameraChecked()
    {
        if (_cameraChecked) return;
        // The flag is set before the probe starts, so repeated calls never launch a second
        // check.
        _cameraChecked = true;
        _ = Task.Run(async () =>
        {
            bool has = await CameraQrScanner.HasCameraAsync();
            // The result is posted to the UI thread because HasCamera is bound to the view.
            // HasCamera is a bound property, so the result is posted back to the UI thread from
            // the background task.
            Dispatcher.UIThread.Post(() => HasCamera = has);
        });
    }

    /// Scans live from the chosen camera; no file dialog. The found
    /// link is added immediately and the window also closes.
    [RelayCommand]
    public async Task ScanQrCameraAsync()
    {
        // The camera dialog needs an owner window. Without a desktop lifetime or main window the
        // command returns quietly and shows no message.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
            || desktop.MainWindow is not { } owner) return;
        try
        {
            var window = new Views.CameraQrWindow();
            // A dialog closed without a scan yields null, and nothing is added.
            var text = await window.ShowDialog<string?>(owner);
            // A null or empty result means the dialog was closed without a code, and that is not
            // treated as an error.
            if (string.IsNullOrEmpty(text)) return;
            await AddAsync(text);
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    /// <summary>
    /// Puts the text on the page and also shows it as a toast, so the user still sees it after the
    /// page has closed.
    /// </summary>
    private void Fail(string text)
    {
        Message = text;
        Main.ToastText = text;    // и тост тоже — страницу часто закрывает
    }

    [RelayCommand]
    public async Task ImportFileAsync()
    {
        string path = await WindowsIntegration.PickFileAsync(Loc.T("sub.import"), Loc.T("files.conf"), "*.conf", "*.txt", "*.*");
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            // Clears any previous message before the import starts. Busy is reset in finally on
            // every path.
            Busy = true; Message = "";
            string text = await System.IO.File.ReadAllTextAsync(path);
            // The file name without its extension becomes the subscription's display name, so
            // "work.conf" gives "work".
            string name = System.IO.Path.GetFileNameWithoutExtension(path);
            await Main.Core.ImportSubscriptionAsync(text, name);
            // The profile list is reloaded before the info, because LoadInfoAsync reads
            // Main.ActiveSubscription.
            await Main.ReloadAsync();
            // страницу могли пересоздать при обновлении списка — подтягиваем сохранённое
            await LoadInfoAsync();
        }
        catch (Services.CoreException ex) { Message = Loc.Error(ex.Code, ex.Message); }
        catch (System.IO.IOException ex) { Message = ex.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task RemoveAsync()
    {
        if (Main.ActiveSubscription == null) return;
        try
        {
            await Main.Core.RemoveAsync(Main.ActiveSubscription.Id);
            await Main.ReloadAsync();
            // Runs only after a successful remove and reload. If the core call fails, the shown
            // info stays as it was.
            ClearInfo();
            await LoadInfoAsync();
        }
        catch (Services.CoreException ex) { Message = Loc.Error(ex.Code, ex.Message); }
    }

    private void ClearInfo()
    {
        // Every link is cleared too, so buttons from the previous subscription can't open its
        // pages.
        // Resets every URL and text field to empty, not null, so bindings and IsNullOrEmpty checks
        // stay consistent.
        StatusText = ExpiresText = DevicesText = TrafficText = ReferralLink = ClaimUrl = CabinetUrl = SupportUrl = BotUrl = SiteUrl = "";
        ClearDevices();
        // Forgetting which subscription the info belongs to makes the next LoadInfoAsync and
        // OpenCabinetAsync fetch again.
        _infoFor = null;
        Tariffs.Clear(); Providers.Clear();
        RenewAvailable = false; Qr = null;
    }

    [RelayCommand]
    public async Task LoadInfoAsync()
    {
        // These two loads are started and not awaited. They run alongside the rest of this method.
        LoadTelegramAsync();
        LoadPendingCheckoutAsync();
        var sub = Main.ActiveSubscription;
        // With no active subscription the page goes straight to the add panel.
        if (sub == null) { ClearInfo(); ShowAddPanel = true; await EnsurePurchaseModeAsync(); return; }   // 0 подписок — сразу добавление
        IsLocal = sub.Local;
        // Old info is cleared only when the subscription changes. Reloading the same one keeps the
        // values shown so far, so the page does not blink.
        if (_infoFor != sub.Id) ClearInfo();
        // This must come after ClearInfo, which resets _infoFor to null.
        _infoFor = sub.Id;
        // Local profiles have no account to query. The status text is all the card shows.
        // Local subscriptions have no remote panel. Only a status line is shown and no request is
        // made.
        if (sub.Local) { StatusText = Loc.T("sub.local"); await EnsurePurchaseModeAsync(); return; }
        IsOurs = sub.Ours;
        // Saved metadata fills the page first, and Apply later overwrites it with live data for
        // the client's own subscriptions.
        ApplyMeta(sub);
        if (!sub.Ours) { await EnsurePurchaseModeAsync(); return; }
        try
        {
            Busy = true;
            // A blank promo is sent as null. Otherwise it is trimmed.
            var info = await Main.Core.InfoAsync(sub.Id, string.IsNullOrWhiteSpace(Promo) ? null : Promo.Trim());
            Apply(info);
        }
        catch (Services.CoreException ex)
        {
            // 404 is not an error for us: such a link is not from our account — which is what
            // "card unknown" normally means. Any other failure is shown as text.
            // A missing subscription on the server is not reported to the user. The saved metadata
            // stays on screen.
            if (ex.Code != "http_404" && ex.Code != "subscription.not_found")
                Message = Loc.Error(ex.Code, ex.Message);
        }
        finally { Busy = false; }
        // Runs on both success and failure, after Busy has been reset.
        await EnsurePurchaseModeAsync();
    }

    /// <summary>Статус/даты — уже из сохранённых метаданных подписки, без запросов в панель.</summary>
    private void ApplyMeta(SubscriptionView sub)
    {
        var meta = sub.Meta;
        StatusText = Loc.T(sub.IsExpired ? "sub.status.expired" : "sub.status.active");
        if (meta == null) return;
        var ui = meta.Userinfo;
        if (ui != null)
        {
            if (ui.Expire is { } exp)
            {
                // Floor rounds toward the past. 2.7 days left shows as 2, and -0.3 becomes -1,
                // so the "days left" suffix disappears as soon as the expiry passes.
                var left = exp - DateTimeOffset.Now;
                // Floor rounds toward the past, so 1.9 days left shows 1, and −0.1 days gives −1,
                // which hides the count.
                long days = (long)Math.Floor(left.TotalDays);
                ExpiresText = exp.ToLocalTime().ToString(Loc.Language == "en" ? "yyyy-MM-dd" : "dd.MM.yyyy")
                              + (days >= 0 ? $" ({Loc.T("connect.days_left")}: {days})" : "");
            }
            // Total==0 means unlimited: the bar omits the " / limit" part.
            TrafficText = "↑ " + MainViewModel.Human(ui.Upload) + "  ↓ " + MainViewModel.Human(ui.Download)
                          + (ui.Total > 0 ? "  / " + MainViewModel.Human(ui.Total) : "");
        }
        if (!sub.Ours)
        {
            // Site + optional support: web page wins; else sub_info.button_link;
            // support fills the second row only when distinct from the site.
            // Falls back to the subinfo button link when no web page URL is present.
            SiteUrl = string.IsNullOrEmpty(meta.WebPageUrl) ? meta.SubInfo?.ButtonLink ?? "" : meta.WebPageUrl;
            // The support link is dropped when it matches the site link, so the same URL never
            // appears twice.
            SupportUrl = meta.SupportUrl is { Length: > 0 } s && s != SiteUrl ? s : "";
            return;
        }
        // Our card: info page link when we have it; otherwise the documented fallback —
        // PROFILE_WEB_PAGE_URL / sub_info.button_link are usually the same account page.
        // Fields are only overwritten with non-empty values, so anything set earlier is kept when
        // the metadata lacks a key.
        if (!string.IsNullOrEmpty(meta.WebPageUrl)) CabinetUrl = meta.WebPageUrl;
        if (!string.IsNullOrEmpty(meta.SupportUrl)) SupportUrl = meta.SupportUrl;
        // The button link is used as the cabinet link only when no web page URL has filled it.
        if (meta.SubInfo?.ButtonLink is { Length: > 0 } link && string.IsNullOrEmpty(CabinetUrl))
            CabinetUrl = link;
    }

    private void Apply(JsonElement info)
    {
        string status = JsonExt.Str(info, "status");
        StatusText = Loc.T(status == "expired" ? "sub.status.expired" : "sub.status.active");

        // days_left is used only when it is a JSON number. Otherwise it is null and the suffix
        // is left out.
        // A non-number or missing days_left leaves days null, and then no count is added.
        long? days = info.TryGetProperty("days_left", out var dj) && dj.ValueKind == JsonValueKind.Number ? dj.GetInt64() : null;
        string expires = JsonExt.Str(info, "expires_at");
        // A timestamp without an offset is read as UTC. If it cannot be parsed, the raw string is
        // shown unchanged.
        ExpiresText = (DateTimeOffset.TryParse(expires, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var dto)
            ? dto.ToLocalTime().ToString(Loc.Language == "en" ? "yyyy-MM-dd" : "dd.MM.yyyy")
            : expires) + (days == null ? "" : $" ({Loc.T("connect.days_left")}: {days})");

        DevicesText = JsonExt.Obj(info, "devices") is { } dev
            ? JsonExt.Num(dev, "used").ToString()
            : "";
        // Traffic text is replaced only when the response has a traffic object. Otherwise the text
        // from the metadata stays.
        if (JsonExt.Obj(info, "traffic") is { } tr)
            TrafficText = "↑ " + MainViewModel.Human(JsonExt.Num(tr, "upload")) + "  ↓ " + MainViewModel.Human(JsonExt.Num(tr, "download"));

        CabinetUrl = JsonExt.Str(info, "subscription_url");
        SupportUrl = JsonExt.Str(info, "support_url");
        BotUrl = JsonExt.Str(info, "bot_url");
        ReferralLink = JsonExt.Obj(info, "referral") is { } refj && JsonExt.Bool(refj, "available")
            ? JsonExt.Str(refj, "link") : "";
        ClaimUrl = JsonExt.Obj(info, "claim") is { } claim && JsonExt.Bool(claim, "available")
            ? JsonExt.Str(claim, "url") : "";

        // Lists are rebuilt on every Apply, even when the response has no renew block, which
        // leaves them empty.
        Tariffs.Clear(); Providers.Clear();
        if (JsonExt.Obj(info, "renew") is { } renew)
        {
            RenewAvailable = JsonExt.Bool(renew, "available");
            foreach (var o in JsonExt.Arr(renew, "options"))
            {
                string id = JsonExt.Str(o, "tariff_code");
                Tariffs.Add(new Option(id, JsonExt.Str(o, "title", id), PriceRub(o), 0));
            }
            foreach (var pv in JsonExt.Arr(renew, "providers"))
            {
                // The commission defaults to 0 when absent or not a number.
                double comm = pv.TryGetProperty("commission_pct", out var cp) && cp.ValueKind == JsonValueKind.Number ? cp.GetDouble() : 0;
                Providers.Add(new Option(JsonExt.Str(pv, "code"), JsonExt.Str(pv, "title", JsonExt.Str(pv, "code")), 0, comm));
            }
            // ??= keeps the user's current pick across refreshes. Only an empty selection
            // takes the first entry. An empty list leaves it null.
            // Keeps the user's current choice. An existing selection is never replaced, only a
            // null one.
            Tariff ??= Tariffs.FirstOrDefault();
            Provider ??= Providers.FirstOrDefault();
            long disc = JsonExt.Num(renew, "discount_percent");
            // For example, 10 with source "promo" shows "−10% (promo)". 0 or less hides the
            // text.
            DiscountText = disc > 0 ? $"−{disc}% ({JsonExt.Str(renew, "discount_source")})" : "";
            PromoMessage = JsonExt.Str(renew, "promo_message");
        }
    }

    // ---- promo code ----
    [RelayCommand]
    private async Task ApplyPromoAsync()
    {
        await LoadInfoAsync();   // скидка пересчитывается по актуальному промо
    }

    [RelayCommand]
    private async Task BuyAsync()
    {
        if (Tariff == null || Provider == null) { BuyMessage = Loc.T("sub.buy.pick"); return; }
        // Without a linked Telegram account an email is required. Only a loose check is made: it
        // must contain "@" and be at least 5 characters after trimming.
        if (!TgLinked && (!BuyEmail.Contains('@') || BuyEmail.Trim().Length < 5))
        {
            BuyMessage = Loc.T("sub.buy.email_required");
            return;
        }
        try
        {
            Busy = true;
            JsonElement res;
            if (TgLinked)
            {
                // A linked account buys through its own checkout. The protocol is awg or vless,
                // and a country is sent only for awg.
                // Country is sent only for the AWG protocol.
                res = await Main.Core.MeCheckoutAsync(Tariff.Code, Provider.Code,
                    string.IsNullOrWhiteSpace(Promo) ? null : Promo.Trim(),
                    protocol: BuyAwg ? "awg" : "vless", locationCode: BuyAwg ? BuyCountry?.Code : null);
            }
            else
            {
                res = await Main.Core.CheckoutStartAsync(Tariff.Code, Provider.Code, BuyEmail.Trim(),
                    string.IsNullOrWhiteSpace(Promo) ? null : Promo.Trim());
            }
            string url = JsonExt.Str(res, "checkout_url");
            if (!string.IsNullOrEmpty(url)) OpenPayment(url, Loc.T("sub.buy.title"));

            BuyMessage = Loc.T("sub.buy.waiting");
            CheckoutPending = true;
            // Busy is cleared before polling starts, so the page stays usable while the checkout
            // is pending.
            Busy = false;
            string orderId = JsonExt.Str(res, "order_id");
            _ = PollCheckoutAsync(orderId);
        }
        catch (Services.CoreException ex) { BuyMessage = Loc.Error(ex.Code, ex.Message); }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task TempKeyAsync()
    {
        try
        {
            Busy = true;
            var res = await Main.Core.TrialStartAsync();
            await Main.ReloadAsync();
            // Ответ разный: «на сутки» (kind=day, days) или «на час» (kind=hour, без дней).
            if (JsonExt.Str(res, "kind") == "hour")
            {
                Message = Loc.T("sub.trial.hour");
            }
            else
            {
                // days is used only when it is an integer. Otherwise the generic "added"
                // message is shown.
                // A missing or non-integer "days" gives 0, and then a generic "added" message is
                // shown.
                int days = res.TryGetProperty("days", out var dj) && dj.TryGetInt32(out int d) ? d : 0;
                Message = days > 0 ? string.Format(Loc.T("sub.trial.ok"), days) : Loc.T("sub.trial.added");
            }
            await LoadInfoAsync();
        }
        catch (Services.CoreException ex)
        {
            Message = ex.Code == "rate_limited" ? Loc.T("err.tempkey.rate_limited") : Loc.Error(ex.Code, ex.Message);
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task ShowQrAsync()
    {
        var sub = Main.ActiveSubscription;
        if (sub == null) return;
        try
        {
            var res = await Main.Core.QrAsync(sub.Id);
            string b64 = JsonExt.Str(res, "png_base64");
            if (string.IsNullOrEmpty(b64)) return;
            // A malformed base64 string throws FormatException, and the CoreException catch here
            // does not catch it.
            using var ms = new System.IO.MemoryStream(Convert.FromBase64String(b64));
            Qr = new Bitmap(ms);
        }
        catch (Services.CoreException ex) { Message = Loc.Error(ex.Code, ex.Message); }
    }
    /// <summary>
    /// The empty-state note appears only after a successful load, so a failed or running load never
    /// shows "no devices".
    /// </summary>
    public bool ShowDevicesEmpty => DevicesLoaded && Devices.Count == 0 && !DevicesBusy;

    /// <summary>Список устройств активной подписки с её лимитом.</summary>
    public async Task LoadDevicesAsync()
    {
        var sub = Main.ActiveSubscription;
        if (sub == null || sub.Local) return;
        try
        {
            DevicesBusy = true;
            DevicesMessage = "";
            var info = await Main.Core.DevicesAsync(sub.Id);
            Devices.Clear();
            foreach (var d in JsonExt.Arr(info, "devices"))
                Devices.Add(new DeviceRow(this, JsonExt.Str(d, "hwid"),
                    JsonExt.Str(d, "device_model"), JsonExt.Str(d, "device_os"), JsonExt.Str(d, "device_os_ver"),
                    FormatDate(JsonExt.Str(d, "last_seen")), JsonExt.Bool(d, "this_device")));
            // A limit of 0 or less means no limit. The count is then shown without " / limit",
            // for example "2" instead of "2 / 5".
            DevicesLimit = (int)JsonExt.Num(info, "limit");
            DevicesText = JsonExt.Num(info, "device_count").ToString() + (DevicesLimit > 0 ? $" / {DevicesLimit}" : "");
            // Пустой список после успешной загрузки — скрыв таблицу, явно сказать «устройств нет»,
            // иначе кнопка просто исчезает и непонятно, работает ли вообще.
            DevicesLoaded = true;
            // ShowDevicesEmpty is computed from several values and Devices.Count, so its
            // change is raised by hand.
            // The flag change alone does not notify this computed property, so it is raised here.
            OnPropertyChanged(nameof(ShowDevicesEmpty));
        }
        catch (Services.CoreException ex) { DevicesMessage = Loc.Error(ex.Code, ex.Message); }
        finally { DevicesBusy = false; }
    }

    /// <summary>Перерисовать подписи устройств в выбранном языке (список — при открытии).</summary>
    /// <summary>
    /// Computed texts depend on the language and the limit, so callers raise them after either
    /// changes.
    /// </summary>
    public void RaiseDevicesTexts()
    {
        OnPropertyChanged(nameof(DevicesButtonText));
        OnPropertyChanged(nameof(DevicesHint));
    }

    /// <summary>Текущий протокол — что переключать.</summary>
    public bool ProtoToVless => Main.ActiveSubscription?.IsAwg == true;
    /// <summary>
    /// Switching to AWG asks for a country first. Switching to VLESS needs no country.
    /// </summary>
    public bool ProtoNeedsCountry => !ProtoToVless;   // уже vless → сразу подтверждение, без страны

    public string ProtoCurrentText => Loc.T(ProtoToVless ? "proto.switch.awg" : "proto.switch.vless");

    /// <summary>
    /// The switch to AWG stays disabled until a country is picked, and the whole switch is blocked
    /// while a switch is already running.
    /// </summary>
    public bool ProtoCanSwitch => !ProtoSwitching && (ProtoToVless || ProtoCountry != null);
}
