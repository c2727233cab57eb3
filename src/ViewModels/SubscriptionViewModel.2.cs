using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Models;
using Velberel.UI.Services;
using Velberel.UI.Views;

namespace Velberel.UI.ViewModels
{
    public sealed partial class SubscriptionViewModel : ViewModelBase
    {
        [RelayCommand]
        public async Task PasteFromClipboardAsync()
        {
            string? text = null;
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                && desktop.MainWindow is { } win
                && TopLevel.GetTopLevel(win)?.Clipboard is { } cb)
            {
                text = await cb.TryGetTextAsync();
                if (string.IsNullOrWhiteSpace(text))
                {
                    try
                    {
                        if (await cb.TryGetBitmapAsync() is Avalonia.Media.Imaging.Bitmap bmp)
                        {
                            // The clipboard image is re-encoded to PNG in memory for the scanner.
                            // Decoding runs off the UI thread.
                            using var ms = new System.IO.MemoryStream();
                            bmp.Save(ms);
                            text = await System.Threading.Tasks.Task.Run(() => QrScanner.ScanPng(ms.ToArray()));
                        }
                    }
                    catch (Exception e) { Message = e.Message; }
                }
            }
            // Both the text and the image paths end here. Whitespace-only text counts as empty.
            if (string.IsNullOrWhiteSpace(text)) { Message = Loc.T("sub.paste.empty"); return; }
            await AddAsync(text.Trim());
        }

        [RelayCommand]
        public async Task ScanQrScreenAsync()
        {
            try
            {
                var screens = new List<(int X, int Y, int W, int H)>();
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                    && desktop.MainWindow is { } mainWin)
                {
                    // Screen bounds are read while the window is still shown, because they come
                    // from the main window's Screens.
                    foreach (var sc in mainWin.Screens.All)
                        screens.Add((sc.Bounds.X, sc.Bounds.Y, sc.Bounds.Width, sc.Bounds.Height));
                    mainWin.WindowState = WindowState.Minimized;
                    // The main window is minimized before the capture, and this pause gives it
                    // time to leave the screen. Without the pause the window can still be drawn
                    // over the QR code when the screens are grabbed.
                    await Task.Delay(400);
                }
                string? link;
                try { link = await Task.Run(() => QrScanner.ScanScreens(screens)); }
                finally
                {
                    if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d2
                        && d2.MainWindow is { } w)
                    { w.WindowState = WindowState.Normal; w.Activate(); }
                }
                if (string.IsNullOrEmpty(link)) { Fail(Loc.T("sub.qr.none")); return; }
                await AddAsync(link);
            }
            catch (Exception e) { Fail(e.Message); }
        }

        /// Shows the panel only when the system actually has a camera (checked once).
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
                Dispatcher.UIThread.Post(() => HasCamera = has);
            });
        }

        /// SCR-005 camera — scans live from the chosen camera; no file dialog. The found
        /// link is added immediately and the window also closes.
        [RelayCommand]
        public async Task ScanQrCameraAsync()
        {
            if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop
                || desktop.MainWindow is not { } owner) return;
            try
            {
                var dlg = new CameraQrWindow();
                // A dialog closed without a scan yields null, and nothing is added.
                var link = await dlg.ShowDialog<string?>(owner);
                if (string.IsNullOrEmpty(link)) return;
                await AddAsync(link);
            }
            catch (Exception e) { Fail(e.Message); }
        }

        private void Fail(string text)
        {
            Message = text;
            Main.ToastText = text;   // errors sit at the bottom of the add window — duplicate to toast
        }

        [RelayCommand]
        public async Task ImportQrFileAsync()
        {
            var path = await WindowsIntegration.PickFileAsync(Loc.T("sub.qr.file"), Loc.T("files.images"), "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.webp");
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                var link = await System.Threading.Tasks.Task.Run(() => QrScanner.ScanFile(path));
                if (string.IsNullOrEmpty(link)) { Fail(Loc.T("sub.qr.none")); return; }
                await AddAsync(link);
            }
            catch (Exception e) { Message = e.Message; }
        }

        [RelayCommand]
        public async Task ImportFileAsync()
        {
            var path = await WindowsIntegration.PickFileAsync(Loc.T("sub.import"), Loc.T("files.conf"), "*.conf", "*.txt", "*.*");
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // Any earlier message is cleared so a stale error doesn't stay next to a
                // successful import.
                Busy = true; Message = "";
                var text = await File.ReadAllTextAsync(path);
                var name = System.IO.Path.GetFileNameWithoutExtension(path);
                await Main.Core.ImportSubscriptionAsync(text, name);
                // The profile list is reloaded before the info, because LoadInfoAsync reads
                // Main.ActiveSubscription.
                await Main.ReloadAsync();
                await LoadInfoAsync();
            }
            catch (CoreException e) { Message = Loc.Error(e.Code, e.Message); }
            catch (IOException e) { Message = e.Message; }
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
                ClearInfo();
            }
            catch (CoreException e) { Message = Loc.Error(e.Code, e.Message); }
        }

        private void ClearInfo()
        {
            // Every link is cleared too, so buttons from the previous subscription can't open its
            // pages.
            StatusText = ExpiresText = DevicesText = TrafficText = ReferralLink = "";
            CabinetUrl = SupportUrl = BotUrl = ClaimUrl = SiteUrl = "";
            ClearDevices();
            _infoFor = null;   // forget which subscription the info was loaded for
            Tariffs.Clear(); Providers.Clear(); RenewAvailable = false; Qr = null;
        }

        [RelayCommand]
        public async Task LoadInfoAsync()
        {
            LoadTelegramAsync();
            LoadPendingCheckoutAsync();
            var sub = Main.ActiveSubscription;
            if (sub == null) { ClearInfo(); ShowAddPanel = true; await EnsurePurchaseModeAsync(); return; }
            IsLocal = sub.Local;
            // The card is cleared only when the active subscription changes. A refresh of the same
            // subscription keeps the old values on screen until the new ones arrive.
            if (_infoFor != sub.Id) ClearInfo();
            // This must come after ClearInfo, which resets _infoFor to null.
            _infoFor = sub.Id;
            // Local profiles have no account to query. The status text is all the card shows.
            if (sub.Local) { StatusText = Loc.T("sub.local"); await EnsurePurchaseModeAsync(); return; }
            IsOurs = sub.Ours;
            ApplyMeta(sub);   // profile metadata is enough for the card and buttons
            if (!sub.Ours) { await EnsurePurchaseModeAsync(); return; }   // "Другая": no account query

            try
            {
                Busy = true;
                // A blank promo is sent as null. Otherwise it is trimmed.
                var info = await Main.Core.InfoAsync(sub.Id, string.IsNullOrWhiteSpace(Promo) ? null : Promo.Trim());
                Apply(info);
            }
            // 404 is not an error for us: such a link is not from our account — which is what
            // "card unknown" normally means. Any other failure is shown as text.
            catch (CoreException e) { if (e.Code != "http_404" && e.Code != "subscription.not_found") Message = Loc.Error(e.Code, e.Message); }
            finally { Busy = false; }
            await EnsurePurchaseModeAsync();
        }

        private void ApplyMeta(SubscriptionView sub)
        {
            var m = sub.Meta;
            StatusText = Loc.T(sub.IsExpired ? "sub.status.expired" : "sub.status.active");
            if (m == null) return;
            if (m.Userinfo is { } u)
            {
                if (u.Expire is { } exp)
                {
                    // Floor rounds toward the past. 2.7 days left shows as 2, and -0.3 becomes -1,
                    // so the "days left" suffix disappears as soon as the expiry passes.
                    var d = exp - DateTimeOffset.Now;
                    var daysLeft = (long)Math.Floor(d.TotalDays);
                    var localExp = exp.ToLocalTime();
                    ExpiresText = localExp.ToString(Loc.Language == "en" ? "yyyy-MM-dd" : "dd.MM.yyyy")
                        + (daysLeft >= 0 ? $" ({Loc.T("connect.days_left")}: {daysLeft})" : "");
                }
                // Total==0 means unlimited: the bar omits the " / limit" part.
                TrafficText = "↑ " + MainViewModel.Human(u.Upload) + "  ↓ " + MainViewModel.Human(u.Download)
                    + (u.Total > 0 ? "  / " + MainViewModel.Human(u.Total) : "");
            }
            if (!sub.Ours)
            {
                // Site + optional support: web page wins; else sub_info.button_link;
                // support fills the second row only when distinct from the site.
                SiteUrl = !string.IsNullOrEmpty(m.WebPageUrl) ? m.WebPageUrl : (m.SubInfo?.ButtonLink ?? "");
                SupportUrl = m.SupportUrl is { Length: > 0 } sup && sup != SiteUrl ? sup : "";
                return;
            }
            // Our card: info page link when we have it; otherwise the documented fallback —
            // PROFILE_WEB_PAGE_URL / sub_info.button_link are usually the same account page.
            if (!string.IsNullOrEmpty(m.WebPageUrl)) CabinetUrl = m.WebPageUrl;
            if (!string.IsNullOrEmpty(m.SupportUrl)) SupportUrl = m.SupportUrl;
            if (m.SubInfo is { ButtonLink: { Length: > 0 } bl } && string.IsNullOrEmpty(CabinetUrl)) CabinetUrl = bl;
        }

        private void Apply(JsonElement info)
        {
            var status = info.Str("status", "");
            StatusText = Loc.T(status == "expired" ? "sub.status.expired" : "sub.status.active");
            // days_left is used only when it is a JSON number. Otherwise it is null and the suffix
            // is left out.
            long? days = info.TryGetProperty("days_left", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetInt64() : null;
            var exp = info.Str("expires_at", "");
            // A timestamp without an offset is read as UTC. Text that doesn't parse is shown as it
            // came.
            ExpiresText = (DateTimeOffset.TryParse(exp, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var ed)
                ? ed.ToLocalTime().ToString(Loc.Language == "en" ? "yyyy-MM-dd" : "dd.MM.yyyy") : exp)
                + (days == null ? "" : $" ({Loc.T("connect.days_left")}: {days})");
            DevicesText = info.Obj("devices") is { } dev ? dev.Num("used").ToString() : "";
            if (info.Obj("traffic") is { } tr)
                TrafficText = "↑ " + MainViewModel.Human(tr.Num("upload")) + "  ↓ " + MainViewModel.Human(tr.Num("download"));
            CabinetUrl = info.Str("subscription_url", "");
            SupportUrl = info.Str("support_url", "");
            BotUrl = info.Str("bot_url", "");
            ReferralLink = info.Obj("referral") is { } rf && rf.Bool("available") ? rf.Str("link", "") : "";
            ClaimUrl = info.Obj("claim") is { } cl && cl.Bool("available") ? cl.Str("url", "") : "";

            Tariffs.Clear();
            Providers.Clear();
            if (info.Obj("renew") is { } renew)
            {
                RenewAvailable = renew.Bool("available");
                foreach (var o in renew.Arr("options"))
                {
                    var code = o.Str("tariff_code", "");
                    Tariffs.Add(new Option(code, o.Str("title", code), PriceRub(o)));
                }
                foreach (var p in renew.Arr("providers"))
                {
                    // The commission defaults to 0 when absent or not a number.
                    double commission = p.TryGetProperty("commission_pct", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetDouble() : 0;
                    Providers.Add(new Option(p.Str("code", ""), p.Str("title", p.Str("code", "")), 0, commission));
                }
                // ??= keeps the user's current pick across refreshes. Only an empty selection
                // takes the first entry. An empty list leaves it null.
                Tariff ??= Tariffs.FirstOrDefault();
                Provider ??= Providers.FirstOrDefault();
                var dp = renew.Num("discount_percent");
                // For example, 10 with source "promo" shows "−10% (promo)". 0 or less hides the
                // text.
                DiscountText = dp > 0 ? $"−{dp}% ({renew.Str("discount_source", "")})" : "";
                PromoMessage = renew.Str("promo_message", "");
            }
        }

        // ---- promo code ----
        [RelayCommand]
        private async Task ApplyPromoAsync() => await LoadInfoAsync();

        // ---- renewal and purchase ----
        [RelayCommand]
        private async Task RenewAsync()
        {
            var sub = Main.ActiveSubscription;
            if (sub == null || Tariff == null || Provider == null) return;
            try
            {
                Busy = true;
                var res = await Main.Core.RenewStartAsync(sub.Id, Tariff.Code, Provider.Code, string.IsNullOrWhiteSpace(Promo) ? null : Promo.Trim());
                _paymentId = res.Str("payment_id", "");
                var url = res.Str("checkout_url", "");
                if (!string.IsNullOrEmpty(url)) OpenPayment(url, Loc.T("sub.renew"));
                PaymentStatus = Loc.T("sub.renew.waiting");
                // The call is not awaited. The command finishes and Busy resets while polling
                // continues in the background.
                PollPaymentAsync(sub.Id, _paymentId);
            }
            catch (CoreException e) { Message = Loc.Error(e.Code, e.Message); }
            finally { Busy = false; }
        }

        private void OpenPayment(string url, string title)
        {
            try
            {
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                    && desktop.MainWindow is { } owner)
                {
                    _paymentWindow = new PaymentWindow(url, title);
                    // The field is cleared when the user closes the window, so a later MarkPaid is
                    // skipped rather than sent to a closed window.
                    _paymentWindow.Closed += (_, _) => _paymentWindow = null;
                    _paymentWindow.Show(owner);
                    return;
                }
            }
            catch (Exception) { }
            // no in-app payment window: fall back to the system browser
            WindowsIntegration.OpenUrl(url);
        }

        private async Task PollPaymentAsync(string subId, string paymentId)
        {
            var ct = NewWait();
            Waiting = true;
            // The target and its expired state are captured before polling. After payment,
            // ReloadAsync and LoadInfoAsync refresh the subscription, and the auto-renew step
            // needs the state from before the payment.
            var targetId = RenewTargetId;
            bool wasExpired = WasExpiredMe(targetId);
            try
            {
                // 180 checks at 5 s each cap the wait at 15 minutes. Cancellation surfaces from
                // Task.Delay as OperationCanceledException.
                for (int i = 0; i < 180 && !ct.IsCancellationRequested; i++)
                {
                    await Task.Delay(5000, ct);
                    try
                    {
                        if ((await Main.Core.RenewStatusAsync(subId, paymentId)).Bool("paid"))
                        {
                            _paymentWindow?.MarkPaid();
                            PaymentStatus = Loc.T("sub.renew.paid");
                            await Main.ReloadAsync();
                            await LoadInfoAsync();
                            await EnableAutoRenewAfterManualRenewAsync(targetId, wasExpired);
                            return;
                        }
                    }
                    catch (CoreException) { }
                }
            }
            catch (OperationCanceledException) { }
            finally { Waiting = false; }
            // This line runs only on timeout or cancellation. The paid path returns early and
            // leaves the "paid" text in place.
            PaymentStatus = "";
        }

        [RelayCommand]
        private async Task BuyAsync()
        {
            if (Tariff == null || Provider == null) { BuyMessage = Loc.T("sub.buy.pick"); return; }
            // Without a linked Telegram account an email is required. It must contain '@' and be
            // at least 5 characters after trimming.
            if (!TgLinked && (!BuyEmail.Contains('@') || BuyEmail.Trim().Length < 5))
            {
                BuyMessage = Loc.T("sub.buy.email_required");
                return;
            }
            try
            {
                Busy = true;
                // A linked account buys through its own checkout. The protocol is awg or vless,
                // and a country is sent only for awg.
                var res = TgLinked
                    ? await Main.Core.MeCheckoutAsync(Tariff.Code, Provider.Code, string.IsNullOrWhiteSpace(Promo) ? null : Promo.Trim(), BuyAwg ? "awg" : "vless", BuyAwg ? BuyCountry?.Code : null)
                    : await Main.Core.CheckoutStartAsync(Tariff.Code, Provider.Code, BuyEmail.Trim(), string.IsNullOrWhiteSpace(Promo) ? null : Promo.Trim());
                var url = res.Str("checkout_url", "");
                if (!string.IsNullOrEmpty(url)) OpenPayment(url, Loc.T("sub.buy.title"));
                BuyMessage = Loc.T("sub.buy.waiting");
                CheckoutPending = true;
                // Busy is cleared before polling starts, so the screen stays usable during the
                // payment wait.
                Busy = false;
                PollCheckoutAsync(res.Str("order_id", ""));
            }
            catch (CoreException e) { BuyMessage = Loc.Error(e.Code, e.Message); }
            finally { Busy = false; }
        }

        [RelayCommand]
        private async Task LoadOfferAsync()
        {
            try
            {
                var offer = await Main.Core.CheckoutOfferAsync(string.IsNullOrWhiteSpace(Promo) ? null : Promo.Trim());
                Tariffs.Clear();
                Providers.Clear();
                // Both "options" and "tariffs" arrays are accepted. The code falls back from
                // tariff_code to code.
                foreach (var o in offer.Arr("options").Concat(offer.Arr("tariffs")))
                    Tariffs.Add(new Option(o.Str("tariff_code", o.Str("code", "")), o.Str("title", o.Str("tariff_code", "")), PriceRub(o)));
                foreach (var p in offer.Arr("providers"))
                {
                    double commission = p.TryGetProperty("commission_pct", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetDouble() : 0;
                    Providers.Add(new Option(p.Str("code", ""), p.Str("title", p.Str("code", "")), 0, commission));
                }
                var dp = offer.Num("discount_percent");
                DiscountText = dp > 0 ? $"−{dp}%" : "";
                PromoMessage = offer.Str("promo_message", "");
                // Unlike renewal, loading the offer always resets the selection to the first
                // tariff and provider.
                Tariff = Tariffs.FirstOrDefault();
                Provider = Providers.FirstOrDefault();
            }
            catch (CoreException e) { BuyMessage = Loc.Error(e.Code, e.Message); }
        }

        [RelayCommand]
        private async Task TempKeyAsync()
        {
            try
            {
                Busy = true;
                var res = await Main.Core.TrialStartAsync();
                await Main.ReloadAsync();
                if (res.Str("kind", "") == "hour")
                {
                    Message = Loc.T("sub.trial.hour");
                }
                else
                {
                    // days is used only when it is an integer. Otherwise the generic "added"
                    // message is shown.
                    int days = res.TryGetProperty("days", out var d) && d.TryGetInt32(out var n) ? n : 0;
                    Message = days > 0 ? string.Format(Loc.T("sub.trial.ok"), days) : Loc.T("sub.trial.added");
                }
                await LoadInfoAsync();
            }
            catch (CoreException e) { Message = e.Code == "rate_limited" ? Loc.T("err.tempkey.rate_limited") : Loc.Error(e.Code, e.Message); }
            finally { Busy = false; }
        }

        [RelayCommand]
        private async Task ShowQrAsync()
        {
            var sub = Main.ActiveSubscription;
            if (sub == null) return;
            try
            {
                var png = (await Main.Core.QrAsync(sub.Id)).Str("png_base64", "");
                if (string.IsNullOrEmpty(png)) return;
                using var ms = new MemoryStream(Convert.FromBase64String(png));
                Qr = new Bitmap(ms);
            }
            catch (CoreException e) { Message = Loc.Error(e.Code, e.Message); }
        }

        // ---- links ----
        [RelayCommand]
        private async Task OpenCabinetAsync()
        {
            // The info is reloaded when it was loaded for another subscription, so the cabinet
            // link matches the active one.
            if (_infoFor != Main.ActiveSubscription?.Id) await LoadInfoAsync();
            if (!string.IsNullOrEmpty(CabinetUrl)) WindowsIntegration.OpenUrl(CabinetUrl);
        }

        [RelayCommand]
        private void OpenSupport() => WindowsIntegration.OpenUrl(SupportUrl);

        [RelayCommand]
        private void OpenSite() => WindowsIntegration.OpenUrl(SiteUrl);

        /// <summary>
        /// An empty BotUrl falls back to a fixed bot link.
        /// </summary>
        [RelayCommand]
        private void OpenBot() => WindowsIntegration.OpenUrl(string.IsNullOrEmpty(BotUrl) ? "https://t.me/example_placeholder" : BotUrl);

        [RelayCommand]
        private void OpenClaim() => WindowsIntegration.OpenUrl(ClaimUrl);

        // ---- devices ----
        public ObservableCollection<DeviceRow> Devices { get; } = new();

        public string DevicesButtonText => Loc.T(ShowDevices ? "devices.hide" : "devices.title");

        public string DevicesHint => DevicesLimit <= 0
            ? Loc.T("devices.hint.nolimit")
            : string.Format(Loc.T("devices.hint"), DevicesLimit);

        public bool ShowDevicesEmpty => DevicesLoaded && Devices.Count == 0 && !DevicesBusy;

        [RelayCommand]
        private void ToggleDevices() => ShowDevices = !ShowDevices;

        private void ClearDevices()
        {
            Devices.Clear();
            DevicesLimit = 0;
            DevicesMessage = "";
            DevicesLoaded = false;
            ShowDevices = false;
        }

        public async Task LoadDevicesAsync()
        {
            var sub = Main.ActiveSubscription;
            if (sub == null || sub.Local) return;
            try
            {
                DevicesBusy = true;
                DevicesMessage = "";
                var res = await Main.Core.DevicesAsync(sub.Id);
                Devices.Clear();
                foreach (var o in res.Arr("devices"))
                    Devices.Add(new DeviceRow(this, o.Str("hwid", ""), o.Str("device_model", ""), o.Str("device_os", ""),
                        o.Str("device_os_ver", ""), FormatDate(o.Str("last_seen", "")), o.Bool("this_device")));
                // A limit of 0 or less means no limit. The count is then shown without " / limit",
                // for example "2" instead of "2 / 5".
                DevicesLimit = (int)res.Num("limit");
                DevicesText = res.Num("device_count").ToString() + (DevicesLimit > 0 ? $" / {DevicesLimit}" : "");
                DevicesLoaded = true;
                // ShowDevicesEmpty is computed from several values and Devices.Count, so its
                // change is raised by hand.
                OnPropertyChanged(nameof(ShowDevicesEmpty));
            }
            catch (CoreException e) { DevicesMessage = Loc.Error(e.Code, e.Message); }
            finally { DevicesBusy = false; }
        }

        // First press asks for confirmation, the second one unbinds.
        private async Task UnbindDeviceAsync(DeviceRow row)
        {
            if (!row.Confirming)
            {
                // Confirmation is reset on every other row, so only one row at a time awaits its
                // second press.
                foreach (var r in Devices) r.Confirming = false;
                row.Confirming = true;
                // Unbinding this very device gets its own warning text.
                DevicesMessage = row.ThisDevice ? Loc.T("devices.unbind.self") : string.Format(Loc.T("devices.unbind.confirm"), row.Title);
                return;
            }
            var sub = Main.ActiveSubscription;
            if (sub == null) return;
            try
            {
                DevicesBusy = true;
                DevicesMessage = "";
                await Main.Core.DeviceUnbindAsync(sub.Id, row.Hwid);
                DevicesMessage = string.Format(Loc.T("devices.unbound"), row.Title);
                // The list is reloaded so the unbound row disappears and the count and limit stay
                // current.
                await LoadDevicesAsync();
            }
            catch (CoreException e) { DevicesMessage = Loc.Error(e.Code, e.Message); }
            finally { DevicesBusy = false; }
        }
    }
}
