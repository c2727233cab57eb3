/*
 * Implements the subscription screen's actions: adding a subscription from a QR image, starting
 * and tracking a renewal payment, loading the checkout offer, opening external links, and
 * unbinding devices. LoadOfferAsync fills Tariffs and Providers and selects the first of each, and
 * RenewAsync needs both selections. RenewAsync sends the start request, shows the checkout page,
 * then hands the payment id to PollPaymentAsync. PollPaymentAsync checks the status every five
 * seconds until the payment is paid, times out or is cancelled. Unbinding a device takes two
 * presses: the first asks for confirmation and the second calls the core.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Services;
using Velberel.UI.Views;

namespace Velberel.UI.ViewModels
{
    public sealed partial class SubscriptionViewModel : ViewModelBase
    {

        [RelayCommand]
        public async Task ImportQrFileAsync()
        {
            // An empty path from the picker returns without any change.
            var path = await WindowsIntegration.PickFileAsync(Loc.T("sub.qr.file"), Loc.T("files.images"), "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.webp");
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // Scanning runs on the thread pool so the UI thread stays free; errors from
                // scanning or adding end up in Message.
                var link = await System.Threading.Tasks.Task.Run(() => QrScanner.ScanFile(path));
                if (string.IsNullOrEmpty(link)) { Fail(Loc.T("sub.qr.none")); return; }
                await AddAsync(link);
            }
            catch (Exception e) { Message = e.Message; }
        }

        // ---- renewal and purchase ----
        [RelayCommand]
        private async Task RenewAsync()
        {
            var sub = Main.ActiveSubscription;
            // Tariff and Provider are normally set by LoadOfferAsync, so renewal does nothing
            // until an offer has been loaded.
            if (sub == null || Tariff == null || Provider == null) return;
            try
            {
                Busy = true;
                // A blank promo code is sent as null; any other code is trimmed first.
                var res = await Main.Core.RenewStartAsync(sub.Id, Tariff.Code, Provider.Code, string.IsNullOrWhiteSpace(Promo) ? null : Promo.Trim());
                _paymentId = res.Str("payment_id", "");
                var url = res.Str("checkout_url", "");
                if (!string.IsNullOrEmpty(url)) OpenPayment(url, Loc.T("sub.renew"));
                PaymentStatus = Loc.T("sub.renew.waiting");
                // This call is not awaited, so Busy returns to false once the start request
                // completes, while polling continues under Waiting.
                PollPaymentAsync(sub.Id, _paymentId);
            }
            catch (CoreException e) { Message = Loc.Error(e.Code, e.Message); }
            finally { Busy = false; }
        }

        private void OpenPayment(string url, string title)
        {
            try
            {
                // The in-app window is used only under a classic desktop lifetime that has a main
                // window; in any other case, or on any exception, the URL opens in the browser.
                if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                    && desktop.MainWindow is { } owner)
                {
                    _paymentWindow = new PaymentWindow(url, title);
                    // Clearing the field when the window closes makes the poll's MarkPaid call
                    // skip a window that is already closed.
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
            // The target and its expired state are read before polling, so the auto-renew decision
            // uses the state from before the payment.
            var targetId = RenewTargetId;
            bool wasExpired = WasExpiredMe(targetId);
            try
            {
                // At most 180 checks at 5000 ms each, so polling stops after about 15 minutes.
                for (int i = 0; i < 180 && !ct.IsCancellationRequested; i++)
                {
                    await Task.Delay(5000, ct);
                    try
                    {
                        // A CoreException from one status check is ignored, and polling goes on to
                        // the next attempt.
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
            // This line runs only after a timeout or cancellation, because the paid path returns
            // earlier and keeps the paid status text.
            PaymentStatus = "";
        }

        [RelayCommand]
        private async Task LoadOfferAsync()
        {
            try
            {
                var offer = await Main.Core.CheckoutOfferAsync(string.IsNullOrWhiteSpace(Promo) ? null : Promo.Trim());
                Tariffs.Clear();
                Providers.Clear();
                // The options and tariffs arrays are merged. The code falls back from tariff_code
                // to code to an empty string, and the title falls back to tariff_code.
                foreach (var o in offer.Arr("options").Concat(offer.Arr("tariffs")))
                    Tariffs.Add(new Option(o.Str("tariff_code", o.Str("code", "")), o.Str("title", o.Str("tariff_code", "")), PriceRub(o)));
                foreach (var p in offer.Arr("providers"))
                {
                    // A missing or non-numeric commission_pct counts as 0.
                    double commission = p.TryGetProperty("commission_pct", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetDouble() : 0;
                    Providers.Add(new Option(p.Str("code", ""), p.Str("title", p.Str("code", "")), 0, commission));
                }
                var dp = offer.Num("discount_percent");
                // For example, a discount_percent of 15 shows "−15%", while zero shows nothing.
                DiscountText = dp > 0 ? $"−{dp}%" : "";
                PromoMessage = offer.Str("promo_message", "");
                Tariff = Tariffs.FirstOrDefault();
                Provider = Providers.FirstOrDefault();
            }
            catch (CoreException e) { BuyMessage = Loc.Error(e.Code, e.Message); }
        }

        // ---- links ----
        [RelayCommand]
        private async Task OpenCabinetAsync()
        {
            // Info is reloaded only when the cached info belongs to a different subscription than
            // the active one.
            if (_infoFor != Main.ActiveSubscription?.Id) await LoadInfoAsync();
            if (!string.IsNullOrEmpty(CabinetUrl)) WindowsIntegration.OpenUrl(CabinetUrl);
        }

        [RelayCommand]
        private void OpenSupport() => WindowsIntegration.OpenUrl(SupportUrl);

        [RelayCommand]
        private void OpenSite() => WindowsIntegration.OpenUrl(SiteUrl);

        /// <summary>
        /// An empty BotUrl falls back to a fixed address.
        /// </summary>
        [RelayCommand]
        private void OpenBot() => WindowsIntegration.OpenUrl(string.IsNullOrEmpty(BotUrl) ? "https://t.me/example_placeholder" : BotUrl);

        [RelayCommand]
        private void OpenClaim() => WindowsIntegration.OpenUrl(ClaimUrl);

        // ---- devices ----
        public ObservableCollection<DeviceRow> Devices { get; } = new();

        public string DevicesButtonText => Loc.T(ShowDevices ? "devices.hide" : "devices.title");

        /// <summary>
        /// A limit of zero or less shows the no-limit hint; for example, a limit of 3 is formatted
        /// into the devices.hint text.
        /// </summary>
        public string DevicesHint => DevicesLimit <= 0
            ? Loc.T("devices.hint.nolimit")
            : string.Format(Loc.T("devices.hint"), DevicesLimit);

        [RelayCommand]
        private void ToggleDevices() => ShowDevices = !ShowDevices;

        /// <summary>
        /// Resets all device state and hides the panel, so the next display has to load the list
        /// again.
        /// </summary>
        private void ClearDevices()
        {
            Devices.Clear();
            DevicesLimit = 0;
            DevicesMessage = "";
            DevicesLoaded = false;
            ShowDevices = false;
        }

        // First press asks for confirmation, the second one unbinds.
        private async Task UnbindDeviceAsync(DeviceRow row)
        {
            if (!row.Confirming)
            {
                // Only one row can be awaiting confirmation at a time.
                foreach (var r in Devices) r.Confirming = false;
                row.Confirming = true;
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
                // The list is reloaded after the unbind. The success message uses the title from
                // the row that was pressed, which may no longer be in the list.
                await LoadDevicesAsync();
                DevicesMessage = string.Format(Loc.T("devices.unbound"), row.Title);
            }
            catch (CoreException e) { DevicesMessage = Loc.Error(e.Code, e.Message); }
            finally { DevicesBusy = false; }
        }
    }
}
