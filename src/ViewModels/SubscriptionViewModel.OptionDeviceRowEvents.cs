using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Services;

namespace Velberel.UI.ViewModels;

/// <summary>
/// The "Subscription" screen: buying/renewing a subscription, device management pill below.
/// </summary>
public sealed partial class SubscriptionViewModel : ViewModelBase
{
    /// <summary>Option: code + title (field Title), Price in rubles, Pct — discount vs. "monthly" (0 if none).</summary>
    public sealed record Option(string Code, string RawTitle, double Price = 0, double Pct = 0)
    {
        /// <summary>
        /// Localized on every read, so the text follows the current language.
        /// </summary>
        public string Title => ApiText.Localize(RawTitle);
    }

    /// <summary>Устройство. Отвязка с подтверждением прямо в карточке.</summary>
    public sealed partial class DeviceRow : ObservableObject
    {
        private readonly SubscriptionViewModel _owner;
        private readonly string _model;
        private readonly string _os;
        private readonly string _osVer;
        private readonly string _lastSeen;

        public DeviceRow(SubscriptionViewModel owner, string hwid, string model, string os,
                         string osVer, string lastSeen, bool thisDevice)
        {
            _owner = owner;
            _model = model;
            _os = os;
            _osVer = osVer;
            _lastSeen = lastSeen;
            Hwid = hwid;
            ThisDevice = thisDevice;
        }

        public string Hwid { get; }
        public bool ThisDevice { get; }

        /// <summary>Device brand+model (e.g. "Apple iPhone 13") + OS in parentheses; ideally not the raw HWID.</summary>
        public string Title
        {
            get
            {
                // Empty parts are dropped so no stray separators appear. For example, model "Pixel
                // 7", os "Android" and an empty version give "Pixel 7 · Android".
                // Empty parts are dropped so no stray separators appear, e.g. model "Apple iPhone
                // 13", OS "iOS", version "17" gives "Apple iPhone 13 · iOS 17".
                var detail = string.Join(" ", new[] { _os, _osVer }.Where(s => !string.IsNullOrEmpty(s)));
                var main = string.Join(" · ", new[] { _model, detail }.Where(s => !string.IsNullOrEmpty(s)));
                if (!string.IsNullOrEmpty(main)) return main;
                // When model and OS are both empty, the title falls back to the first eight Hwid
                // characters. Math.Min keeps a shorter Hwid from throwing, and an empty Hwid
                // yields an empty title.
                // With no model or OS, the first 8 characters of the HWID stand in; Math.Min keeps
                // HWIDs shorter than 8 whole, and an empty HWID gives "".
                return Hwid[..Math.Min(8, Hwid.Length)];
            }
        }

        /// <summary>Title + a "this device" marker next to the current one.</summary>
        public string TitleWithMark => ThisDevice ? $"{Title}  · {Loc.Instance.T("devices.this")}" : Title;

        /// <summary>Last activity time, if known ("" otherwise). Text "Last seen: …", widget shows only when set.</summary>
        public string LastSeenText => string.IsNullOrEmpty(_lastSeen)
            ? "" : $"{Loc.Instance.T("devices.last_seen")}: {_lastSeen}";

        /// <summary>One-step confirmation: first press switches the row to "Confirm", second one unbinds.</summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(ButtonText))]
        private bool _confirming;

        public string ButtonText =>
            /// <summary>Подпись одной кнопки: первое нажатие — «Отвязать», второе — «Подтвердить»</summary>
            Confirming ? Loc.Instance.T("devices.unbind.sure") : Loc.Instance.T("devices.unbind");

        [RelayCommand] private async Task UnbindAsync() => await _owner.UnbindDeviceAsync(this);
    }

    /// <summary>Cancel payment: stop payment polling, close the window and cancel the intent on Core.</summary>
    [RelayCommand]
    private async Task CancelCheckoutAsync()
    {
        // Payment polling is stopped first, then the UI state below is reset whatever the window
        // or Core do.
        _waitCts?.Cancel();
        Waiting = false;
        CheckoutPending = false;
        PaymentStatus = "";
        BuyMessage = "";
        TopupMessage = "";
        // A failure to close the window is swallowed so the Core-side cancel still runs.
        try { _paymentWindow?.Close(); } catch { }
        // Only CoreException is ignored; any other exception still reaches the caller after the UI
        // has already been reset.
        try { await Main.Core.CheckoutCancelAsync(); } catch (CoreException) { }
    }

    internal async Task OnEventAsync(string type, JsonElement? payload)
    {
        switch (type)
        {
            case "link.done":
                TgWaiting = false;
                TgCode = "";
                TgLinked = true;
                // Account data is reloaded before names are synced, so the sync runs on the
                // freshly linked account.
                await LoadMeAsync();
                TgMessage = Loc.T("tg.linked");
                await SyncNamesAsync();
                break;
            case "link.failed":
                TgWaiting = false;
                TgCode = "";
                // Any status other than "denied", including a missing payload or field, is
                // reported as expired.
                TgMessage = payload?.Str("status") == "denied" ? Loc.T("tg.denied") : Loc.T("tg.expired");
                break;
            case "link.required":
                TgLinked = false;
                // The account is no longer linked, so its messenger subscriptions are dropped
                // until it is linked again.
                TgSubscriptions.Clear();
                TgMessage = Loc.T("tg.relink");
                break;
        }
    }
}
