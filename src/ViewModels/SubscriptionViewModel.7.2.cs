using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Models;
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
                // Empty parts are dropped so no stray separators appear, e.g. model "Apple iPhone
                // 13", OS "iOS", version "17" gives "Apple iPhone 13 · iOS 17".
                var detail = string.Join(" ", new[] { _os, _osVer }.Where(s => !string.IsNullOrEmpty(s)));
                var main = string.Join(" · ", new[] { _model, detail }.Where(s => !string.IsNullOrEmpty(s)));
                if (!string.IsNullOrEmpty(main)) return main;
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
            Confirming ? Loc.Instance.T("devices.unbind.sure") : Loc.Instance.T("devices.unbind");

        [RelayCommand] private async Task UnbindAsync() => await _owner.UnbindDeviceAsync(this);
    }

    public sealed partial class SubscriptionRow : ObservableObject
    {
        private readonly SubscriptionViewModel _owner;

        public SubscriptionRow(SubscriptionViewModel owner, SubscriptionView view)
        {
            _owner = owner;
            View = view;
        }

        public SubscriptionView View { get; }

        public string Name => View.DisplayName;
        public string SubTitle => View.SubTitle;
        /// <summary>
        /// The localization key is built from the format code, e.g. "YA" gives "format.YA".
        /// </summary>
        public string FormatText => Loc.Instance.T($"format.{View.Format}");
        /// <summary>
        /// AWG subscriptions show no server count, so this is empty for them.
        /// </summary>
        public string ServersText => View.IsAwg ? "" : View.ServerCount.ToString();
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(Dot))]
        private bool _isActive;

        public string Dot => IsActive ? "●" : "○";

        [RelayCommand] private async Task PickAsync() => await _owner.PickAsync(View);
        [RelayCommand] private async Task RemoveAsync() => await _owner.RemoveRowAsync(View);
    }

    public sealed partial class MeSubscription : ObservableObject
    {
        /// <summary>
        /// Must be set true around programmatic writes to AutoRenew; otherwise every refresh would
        /// send the value back to the server.
        /// </summary>
        public bool Silent;
        private readonly SubscriptionViewModel _owner;

        public MeSubscription(SubscriptionViewModel owner, string id, string name,
                              string endsAt, bool available, string token, string format, string protocol,
                              string status)
        {
            _owner = owner;
            Id = id;
            Status = status;
            Name = name;
            EndsAt = endsAt;
            AutoRenewAvailable = available;
            Token = token;
            Format = format;
            Protocol = protocol;
        }

        public string Id { get; }
        /// <summary>Server-reported status: "active" | "banned" | "expired".</summary>
        public string Status { get; }
        /// <summary> Active (not expired, not banned).</summary>
        public bool IsActive => Status == "active";
        /// <summary>
        /// Expired or banned subscriptions can never toggle auto-renewal, even when the server
        /// offers it.
        /// </summary>
        public bool CanToggleAutoRenew => IsActive && AutoRenewAvailable;
        public string Name { get; }              // "1 month · YAVL"
        public string EndsAt { get; }            // ISO|""
        public bool AutoRenewAvailable { get; }
        public string Token { get; }       // to build a stable constructor link
        public string Format { get; }      // "YA" | "VL" | "AD"
        public string Protocol { get; }    // "awg" | "xray"

        /// <summary>Tunnel protocol, localized.</summary>
        public string ProtocolText => Loc.Instance.T(Protocol == "awg" ? "format.awg" : "format.vless");

        public override string ToString() => $"{Name} · {ProtocolText} · {EndsAt}";
        public string SubscriptionUrl => "https://api.velberel.example/api/v1/sub/" + Token;

        /// <summary>Does this subscription match a masked token "abcd…wxyz"? Tokens shorter than 8 never match.</summary>
        public bool MatchesMasked(string masked)
            => Token.Length >= 8
                && masked.EndsWith(Token[^4..])
                && masked.Contains(Token[..4] + "…");

        [ObservableProperty] private bool _autoRenew;
        [RelayCommand] private async Task AddToAppAsync() => await _owner.AddAsync(SubscriptionUrl);
        [RelayCommand] private async Task RenewThisAsync() => await _owner.RenewAccountSubscriptionAsync(this);

        partial void OnAutoRenewChanged(bool value)
        {
            // Silent = a visual update from refresh(); only a user change reaches the server.
            if (!Silent) _owner.SetAutoRenewAsync(this, value);
        }

        [ObservableProperty] private bool _inApp;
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

    private async Task OnEventAsync(string type, JsonElement? payload)
    {
        switch (type)
        {
            case "link.done":
                TgWaiting = false;
                TgCode = "";
                TgLinked = true;
                TgMessage = Loc.T("tg.linked");
                // Account data is reloaded before names are synced, so the sync runs on the
                // freshly linked account.
                await LoadMeAsync();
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
