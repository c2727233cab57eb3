using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Models;
using Velberel.UI.Services;

namespace Velberel.UI.ViewModels;

public sealed partial class SubscriptionViewModel : ViewModelBase
{
    public void RaiseProtocolTexts()
    {
        // Any pending confirmation is dropped whenever the protocol texts refresh, so a stale
        // confirm cannot be acted on after the active subscription changes.
        ProtoConfirming = false;
        ProtoMessage = "";
        OnPropertyChanged(nameof(ShowProtocolSwitch));
        OnPropertyChanged(nameof(ProtoToVless));
        OnPropertyChanged(nameof(ProtoNeedsCountry));
        OnPropertyChanged(nameof(ProtoCurrentText));
        OnPropertyChanged(nameof(ProtoHintText));
        OnPropertyChanged(nameof(ProtoButtonText));
        OnPropertyChanged(nameof(ProtoCanSwitch));
        // Fire-and-forget; country loading failures do not block the texts above.
        if (ShowProtocolSwitch && ProtoNeedsCountry) _ = LoadProtoCountriesAsync();
    }

    private async Task LoadProtoCountriesAsync()
    {
        await LoadCountriesAsync();
        // Keeps a country the user already chose; only an empty choice falls back to the first
        // listed one.
        ProtoCountry ??= Countries.FirstOrDefault();
    }

    [RelayCommand]
    private async Task SwitchProtocolAsync()
    {
        var sub = Main.ActiveSubscription;
        if (sub is null || ProtoSwitching) return;
        // The switch is a toggle: an AWG subscription goes to VLESS, anything else goes to AWG,
        // which needs a country.
        var toVless = sub.IsAwg;
        if (!toVless && ProtoCountry is null) return;

        // The first click only arms a confirmation; a second click while ProtoConfirming is set
        // does the switch.
        if (!ProtoConfirming)
        {
            ProtoConfirming = true;
            ProtoMessage = string.Format(Loc.T("proto.switch.confirm"), sub.DisplayName);
            return;
        }

        ProtoConfirming = false;
        var country = toVless ? null : ProtoCountry;
        // Read before any disconnect, so a connection that is only half up (busy) is also restored
        // in the finally block.
        var wasConnected = Main.IsConnected || Main.IsBusyState;
        ProtoSwitching = true;
        ProtoMessage = Loc.T("proto.switch.working");
        try
        {
            // Disconnect first, switch and re-import, then connect again.
            // If the user was offline, the switch is all that happens.
            if (wasConnected) await Main.DisconnectAsync();
            var r = await Main.Core.SwitchProtocolAsync(sub.Id, toVless ? "vless" : "awg", country?.Code);
            // The old server selection may not exist in the re-imported config, so it is cleared
            // before reloading.
            Main.SelectedServer = null;
            await Main.ReloadAsync();
            await LoadInfoAsync();
            // A response without "changed" set means the switch has not taken effect yet, shown as
            // a slow-switch message instead of success.
            ProtoMessage = !r.Bool("changed") ? Loc.T("proto.switch.slow")
                : toVless ? string.Format(Loc.T("proto.switch.done.vless"), r.Num("servers"))
                : string.Format(Loc.T("proto.switch.done.awg"), country?.Title ?? "");
        }
        catch (CoreException ex) { ProtoMessage = Loc.Error(ex.Code, ex.Message); }
        finally
        {
            // Cleared before reconnecting so the switch controls are not held while ConnectAsync
            // runs.
            ProtoSwitching = false;
            // Back online either way: after a successful switch the account
            // has a fresh config, after a failed one the old one still works.
            if (wasConnected) await Main.ConnectAsync();
        }
    }

    // --- purchase ---

    public bool IsRenewMode => PurchaseMode == "renew";
    public bool IsNewMode => PurchaseMode == "new";

    /// <summary>Renewal is possible for the active card when it is linked,
    /// or, with a linked account, for one of the account's subscriptions.</summary>
    public bool CanRenewHere =>
        (RenewAvailable && Main.ActiveSubscription is { Local: false }) ||
        (TgLinked && TgSubscriptions.Count > 0);

    /// <summary>New subscriptions can always be paid in the browser;
    /// renewals only when the active card is linked.</summary>
    public bool CanPayInBrowser => !IsNewMode
        ? RenewAvailable && Main.ActiveSubscription is { Local: false }
        : true;

    public string PurchaseHint =>
        IsRenewMode ? string.Format(Loc.T("purchase.renew.hint"), Main.ActiveSubscription?.DisplayName ?? "")
        : Loc.T(TgLinked ? "purchase.new.hint.linked" : "purchase.new.hint");

    public bool NeedsBuyEmail => IsNewMode && !TgLinked;

    public bool CanPayFromBalance =>
        TgLinked && Tariff is not null &&
        (IsNewMode || RenewTargetId is not null || RenewTarget is not null);

    public string PayFromBalanceText => (Tariff?.Price ?? 0) > 0
        ? Loc.T("purchase.pay.balance") + $" ({Tariff!.Price:0} ₽)"
        : Loc.T("purchase.pay.balance");

    private string? RenewTargetId
    {
        get
        {
            var sub = Main.ActiveSubscription;
            if (sub is null || sub.Local) return null;
            return TgSubscriptions.FirstOrDefault(s => s.MatchesMasked(sub.MaskedUrl))?.Id;
        }
    }

    [RelayCommand]
    private async Task SetModeRenewAsync() { _userPickedMode = true; PurchaseMode = "renew"; await EnsureOffersForModeAsync(); }

    [RelayCommand]
    private async Task SetModeNewAsync() { _userPickedMode = true; PurchaseMode = "new"; await EnsureOffersForModeAsync(); }
    [RelayCommand]
    private void ToggleAddPanel() => ShowAddPanel = !ShowAddPanel;
    public void OpenAddPanel() => ShowAddPanel = true;

    public string RenewTargetText
    {
        get
        {
            if (!IsRenewMode) return "";
            var name = RenewTarget?.Name ?? Main.ActiveSubscription?.DisplayName ?? "";
            var ends = RenewTarget?.EndsAt ?? "";
            var expired = RenewTarget is { IsActive: false };
            var text = string.Format(Loc.T("purchase.target"), name);
            if (!string.IsNullOrEmpty(ends)) text += " · " + Loc.T("connect.expires") + ": " + ends;
            if (expired) text += " · " + Loc.T("purchase.target.expired");
            return text;
        }
    }

    /// <summary>One click on a row makes it the active subscription,
    /// without reconnecting.</summary>
    [RelayCommand]
    private async Task PickAsync(SubscriptionView sub)
    {
        if (sub is null || Main.ActiveSubscription?.Id == sub.Id) return;
        Main.PickSubscriptionWithoutReconnect(sub);
        await LoadInfoAsync();
    }

    /// <summary>Opens the purchase panel already in the given mode, no
    /// matter what mode the panel was last left in.</summary>
    public async Task OpenPurchaseAsync(string mode)
    {
        PurchaseMode = mode;
        await EnsureOffersForModeAsync();
    }

    private async Task EnsurePurchaseModeAsync()
    {
        // Only switch INTO renewal while the user hasn't picked a mode by
        // hand, so a mode choice is left alone on every later screen open.
        if (!CanRenewHere && PurchaseMode == "renew") PurchaseMode = "new";
        else if (CanRenewHere && Main.ActiveSubscription is not null
                 && PurchaseMode == "new" && !_userPickedMode) PurchaseMode = "renew";
        await EnsureOffersForModeAsync();
        OnPropertyChanged(nameof(PurchaseHint));
    }

    /// <summary>The mode decides WHICH offers the panel lists: new
    /// subscriptions, renewal of the linked active card, or renewal of an
    /// account subscription. A renewal target the user didn't pick yet
    /// defaults to the first one that came back.</summary>
    private async Task EnsureOffersForModeAsync()
    {
        var byLink = RenewAvailable && Main.ActiveSubscription is { Local: false };
        if (IsNewMode)
        {
            // Offers are refetched when the list is empty or was loaded for another mode;
            // _offersFor records which mode the list belongs to.
            if (Tariffs.Count == 0 || _offersFor != "new") { await LoadOfferAsync(); _offersFor = "new"; }
        }
        else if (IsRenewMode && byLink)
        {
            // Renewal offers for a linked card come from InfoAsync for that card, so only a change
            // of mode reloads them, not an empty list.
            if (_offersFor != "renew") { _offersFor = "renew"; await ReloadRenewOffersAsync(); }
        }
        else if (IsRenewMode)
        {
            if (Tariffs.Count == 0 || _offersFor != "offer") { await LoadOfferAsync(); _offersFor = "offer"; }
        }

        // Only renewal through the account needs a target; ??= keeps a target the user already
        // picked.
        if (IsRenewMode && !byLink) RenewTarget ??= TgSubscriptions.FirstOrDefault();
        OnPropertyChanged(nameof(NeedsRenewTargetPick));
        OnPropertyChanged(nameof(CanPayInBrowser));
        RaisePriceTexts();
    }

    private async Task ReloadRenewOffersAsync()
    {
        try
        {
            // A blank promo is sent as null rather than as whitespace.
            var r = await Main.Core.InfoAsync(Main.ActiveSubscription!.Id,
                string.IsNullOrWhiteSpace(Promo) ? null : Promo.Trim());
            Apply(r);
        }
        catch (CoreException) { }
    }

    [RelayCommand]
    private async Task PayFromBalanceAsync()
    {
        if (Tariff is null) { BalancePayMessage = Loc.T("sub.buy.pick"); return; }
        Busy = true;
        BalancePayMessage = "";
        try
        {
            // The linked active card takes precedence over a picked account subscription; empty
            // means no target.
            var targetId = RenewTargetId ?? RenewTarget?.Id ?? "";
            // Captured before paying, because the reloads below refresh TgSubscriptions and the
            // target would then read as active.
            var wasExpired = WasExpiredMe(targetId);
            var body = !IsRenewMode
                ? new
                {
                    tariff_code = Tariff.Code,
                    mode = "new",
                    promo_code = Promo.Trim(),
                    protocol = BuyAwg ? "awg" : "vless",
                    awg_country = BuyAwg ? (BuyCountry?.Code ?? "") : "",
                }
                : (object)new
                {
                    tariff_code = Tariff.Code,
                    mode = "renew",
                    subscription_id = targetId,
                    promo_code = Promo.Trim(),
                };
            var r = await Main.Core.MePayAsync(body);
            var name = r.Str("subscription_name");
            BalancePayMessage = Loc.T("purchase.paid.balance")
                + (string.IsNullOrEmpty(name) ? "" : ": " + ApiText.Localize(name))
                + (string.IsNullOrEmpty(r.Str("balance_display")) ? ""
                    : " · " + Loc.T("tg.balance") + ": " + r.Str("balance_display"));
            await Main.ReloadAsync();
            await LoadInfoAsync();
            // When no target id was sent, the id the server returned for the paid subscription is
            // used instead.
            if (IsRenewMode) await EnableAutoRenewAfterManualRenewAsync(
                string.IsNullOrEmpty(targetId) ? r.Str("subscription_id") : targetId,
                wasExpired);
        }
        catch (CoreException ex)
        {
            // HTTP 402 from the balance payment is shown as insufficient balance rather than a
            // generic error.
            BalancePayMessage = ex.Code == "http_402"
                ? Loc.T("purchase.insufficient")
                : Loc.Error(ex.Code, ex.Message);
        }
        finally { Busy = false; }
    }

    // --- topup ---

    public ObservableCollection<Option> TopupProviders { get; } = new();

    [RelayCommand]
    private void SetTopupAmount(string amount) => TopupAmount = amount;

    [RelayCommand]
    private async Task TopupAsync()
    {
        // Amounts under 50, non-integers and a missing provider are all rejected with the same
        // message.
        if (TopupProvider is null || !int.TryParse(TopupAmount.Trim(), out var amount) || amount < 50)
        {
            TopupMessage = Loc.T("tg.topup.amount");
            return;
        }
        try
        {
            Busy = true;
            var r = await Main.Core.MeTopupAsync(TopupProvider.Code, amount);
            var url = r.Str("checkout_url");
            if (!string.IsNullOrEmpty(url)) OpenPayment(url, Loc.T("tg.topup.title"));
            TopupMessage = Loc.T("tg.topup.waiting");
            // Cleared here so the UI is free while polling; the finally would only clear it after
            // the poll was merely started.
            Busy = false;
            // Passes the balance as shown now; the poll treats any different value as the top-up
            // having arrived.
            _ = PollTopupAsync(TgBalance);
        }
        catch (CoreException ex) { TopupMessage = Loc.Error(ex.Code, ex.Message); }
        finally { Busy = false; }
    }

    // --- pending checkout ---

    private async Task LoadPendingCheckoutAsync()
    {
        try
        {
            var r = await Main.Core.CheckoutPendingAsync();
            CheckoutPending = r.Bool("pending");
            // An existing buy message is not overwritten by the pending notice.
            if (CheckoutPending && string.IsNullOrEmpty(BuyMessage)) BuyMessage = Loc.T("sub.buy.pending");
        }
        catch (CoreException) { }
    }

    public void OnCheckoutFinished(bool paid)
    {
        CheckoutPending = false;
        BuyMessage = paid ? Loc.T("checkout.paid") : Loc.T("sub.buy.expired");
        if (paid) _paymentWindow?.MarkPaid();
    }

    // --- subscription rows ---

    public ObservableCollection<SubscriptionRow> Rows { get; } = new();

    public void RebuildRows()
    {
        // The handler is attached once; rebuilding on every call would otherwise stack duplicate
        // handlers.
        if (!_rowsHooked)
        {
            _rowsHooked = true;
            Main.Subscriptions.CollectionChanged += (_, _) => RebuildRows();
        }
        var activeId = Main.ActiveSubscription?.Id;
        Rows.Clear();
        foreach (var sub in Main.RealSubscriptions)
        {
            Rows.Add(new SubscriptionRow(this, sub) { IsActive = sub.Id == activeId });
        }
    }

    private async Task RemoveRowAsync(SubscriptionView view)
    {
        Busy = true;
        try
        {
            await Main.Core.RemoveAsync(view.Id);
            await Main.ReloadAsync();
            await LoadInfoAsync();
        }
        catch (CoreException ex) { Message = Loc.Error(ex.Code, ex.Message); }
        finally { Busy = false; }
    }

    /// <summary>
    /// Cancels any earlier checkout or top-up poll, so at most one wait loop runs at a time.
    /// </summary>
    private CancellationToken NewWait()
    {
        _waitCts?.Cancel();
        _waitCts = new CancellationTokenSource();
        return _waitCts.Token;
    }

    private async Task PollCheckoutAsync(string orderId)
    {
        if (string.IsNullOrEmpty(orderId)) return;
        var ct = NewWait();
        Waiting = true;
        try
        {
            // At most 120 polls 5 seconds apart, about 10 minutes; the loop also stops when the
            // checkout is no longer pending.
            for (var i = 0; i < 120 && CheckoutPending && !ct.IsCancellationRequested; i++)
            {
                await Task.Delay(5000, ct);
                try
                {
                    var r = await Main.Core.CheckoutStatusAsync(orderId);
                    var url = r.Str("subscription_url");
                    // An empty URL means not yet paid; status errors are ignored and polling goes
                    // on.
                    if (!string.IsNullOrEmpty(url))
                    {
                        _paymentWindow?.MarkPaid();
                        await AddAsync(url);
                        OnCheckoutFinished(true);
                        return;
                    }
                }
                catch (CoreException) { }
            }
        }
        catch (OperationCanceledException) { }
        finally { Waiting = false; }
    }

    private async Task PollTopupAsync(string before)
    {
        var ct = NewWait();
        Waiting = true;
        try
        {
            // Polls the account until the balance reads differently from
            // what was on screen.
            for (var i = 0; i < 120 && !ct.IsCancellationRequested; i++)
            {
                await Task.Delay(5000, ct);
                await LoadMeAsync();
                // Compares display strings, so any change, including a decrease from a payment
                // elsewhere, ends the wait.
                if (TgBalance != before)
                {
                    _paymentWindow?.MarkPaid();
                    TopupMessage = Loc.T("tg.topup.done");
                    RaisePriceTexts();
                    return;
                }
            }
            // After about 10 minutes without a change the waiting notice is cleared without
            // reporting failure.
            TopupMessage = "";
        }
        catch (OperationCanceledException) { }
        finally { Waiting = false; }
    }

    public string PayBrowserText => (PriceWithPromo > 0)
            ? Loc.T("sub.renew.pay") + $" ({PriceWithPromo:0} ₽" + ((Provider?.Pct ?? 0) > 0 ? $" + {Provider!.Pct:0}%" : "") + ")"
            : Loc.T("sub.renew.pay");

    public string BuyBrowserText => (PriceWithPromo > 0)
            ? Loc.T("sub.buy.button") + $" ({PriceWithPromo:0} ₽" + ((Provider?.Pct ?? 0) > 0 ? $" + {Provider!.Pct:0}%" : "") + ")"
            : Loc.T("sub.buy.button");

    /// <summary>
    /// The price ignores the promo code despite the name; any promo is applied only in the loaded
    /// tariff price.
    /// </summary>
    private double PriceWithPromo => Tariff?.Price ?? 0;

    /// <summary>The renew browser button shows only in renew mode, the buy
    /// browser button only in new mode.</summary>
    public bool ShowRenewBrowser => IsRenewMode && CanPayInBrowser;
    public bool ShowBuyBrowser => IsNewMode;

    public bool ShowCancelWaiting => Waiting || CheckoutPending;

    /// <summary>Refreshes the button texts that carry the price.</summary>
    private void RaisePriceTexts()
    {
        OnPropertyChanged(nameof(PayBrowserText));
        OnPropertyChanged(nameof(BuyBrowserText));
        OnPropertyChanged(nameof(PayFromBalanceText));
        OnPropertyChanged(nameof(ShowRenewBrowser));
        OnPropertyChanged(nameof(ShowBuyBrowser));
        OnPropertyChanged(nameof(CanPayFromBalance));
    }

    /// <summary>
    /// A pick is needed only when the active card does not match any account subscription and there
    /// is one to choose.
    /// </summary>
    public bool NeedsRenewTargetPick => IsRenewMode && TgLinked && RenewTargetId is null && TgSubscriptions.Count > 0;

    /// <summary>Raised to scroll the purchase panel into view after renew
    /// mode is entered.</summary>
    public event Action? ScrollToPurchaseRequested;

    public void RequestScrollToPurchase() => ScrollToPurchaseRequested?.Invoke();

    // --- Telegram account ---

    public ObservableCollection<MeSubscription> TgSubscriptions { get; } = new();

    public async Task LoadTelegramAsync()
    {
        try
        {
            var r = await Main.Core.LinkStatusAsync();
            TgLinked = r.Bool("linked");
            if (TgLinked) await LoadMeAsync();
        }
        catch (CoreException) { TgLinked = false; }
    }

    private async Task LoadMeAsync()
    {
        try
        {
            var me = await Main.Core.MeAsync();
            var user = me.Obj("user");
            var firstName = user?.Str("first_name") ?? "";
            var username = user?.Str("username") ?? "";
            // With a username the result is "first @user"; Trim drops the leading space when the
            // first name is empty.
            TgName = string.IsNullOrEmpty(username) ? firstName : (firstName + " @" + username).Trim();
            TgBalance = me.Str("balance_display");

            var referral = me.Obj("referral");
            TgReferralLink = referral?.Str("link") ?? "";
            TgReferral = referral is { } rf
                ? $"{Loc.T("tg.referral.invited")}: {rf.Num("invited_count")} · {Loc.T("tg.referral.paid")}: {rf.Num("activated_count")}"
                : "";

            var links = me.Obj("links");
            TgTopupUrl = links?.Str("topup") ?? "";

            // Masked URLs are snapshot before the loop so each account item can be marked as
            // present in the app.
            var inApp = Main.RealSubscriptions.Select(s => s.MaskedUrl).ToList();
            // AccountNames and the account list are rebuilt from scratch, so subscriptions removed
            // on the account lose their names.
            Main.AccountNames.Clear();
            TgSubscriptions.Clear();
            foreach (var el in me.Arr("subscriptions"))
            {
                var endsRaw = el.Str("ends_at");
                // A date without an offset is taken as UTC; unparseable text is shown as it came.
                var ends = DateTimeOffset.TryParse(endsRaw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var endsAt)
                    ? endsAt.ToLocalTime().ToString(Loc.Language == "en" ? "yyyy-MM-dd" : "dd.MM.yyyy")
                    : endsRaw;
                var item = new MeSubscription(this, el.Str("id"), ApiText.Localize(el.Str("name")), ends,
                    el.Bool("auto_renew_available"), el.Str("token"), el.Str("tariff_code"),
                    el.Str("protocol", "vless"), el.Str("status", "active"))
                {
                    // Silent is set while AutoRenew is first assigned so that loading the value is
                    // not treated as a user toggle.
                    Silent = true,
                    AutoRenew = el.Bool("auto_renew"),
                };
                item.Silent = false;
                item.InApp = inApp.Any(item.MatchesMasked);
                // Every local card matching this account item takes its name and is marked linked,
                // which UnlinkedSubscriptions relies on.
                foreach (var local in Main.RealSubscriptions.Where(x => item.MatchesMasked(x.MaskedUrl)))
                {
                    Main.AccountNames[local.MaskedUrl] = item.Name;
                    local.AccountName = item.Name;
                    local.LinkedToAccount = true;
                }
                TgSubscriptions.Add(item);
            }

            if (me.Obj("topup") is { } topup)
            {
                // The chosen provider is kept across reloads when its code is still offered.
                var keep = TopupProvider?.Code;
                TopupProviders.Clear();
                foreach (var p in topup.Arr("providers"))
                    TopupProviders.Add(new Option(p.Str("code"), p.Str("title"), 0d, 0d));
                TopupProvider = TopupProviders.FirstOrDefault(p => p.Code == keep) ?? TopupProviders.FirstOrDefault();
            }

            OnPropertyChanged(nameof(CanPayFromBalance));
            OnPropertyChanged(nameof(CanRenewHere));
            OnPropertyChanged(nameof(NeedsRenewTargetPick));
            RebuildRows();
            RaiseAwgTexts();
            RaiseDevicesTexts();
            OnPropertyChanged(nameof(UnlinkedSubscriptions));
            OnPropertyChanged(nameof(HasUnlinkedSubscriptions));
            TgMessage = "";
        }
        catch (CoreException ex) when (ex.Code is "session.invalid" or "session.required")
        {
            // An invalid or missing session shows the account as unlinked and asks the user to
            // link again.
            TgLinked = false;
            TgMessage = Loc.T("tg.relink");
        }
        catch (CoreException ex) { TgMessage = Loc.Error(ex.Code, ex.Message); }
    }

    private bool WasExpiredMe(string backendSubscriptionId)
    {
        if (string.IsNullOrEmpty(backendSubscriptionId)) return false;
        var sub = TgSubscriptions.FirstOrDefault(s => s.Id == backendSubscriptionId);
        return sub is { IsActive: false };
    }

    private async Task EnableAutoRenewAfterManualRenewAsync(string backendSubscriptionId, bool wasExpired)
    {
        // Auto-renew is switched on only for a target that had expired before this renewal.
        if (!TgLinked || !wasExpired || string.IsNullOrEmpty(backendSubscriptionId)) return;
        try
        {
            await Main.Core.MeAutoRenewAsync(backendSubscriptionId, true);
            await LoadMeAsync();
            TgMessage = Loc.T("tg.autorenew.on");
        }
        catch (CoreException) { }
    }

    private async Task RenewAccountSubscriptionAsync(MeSubscription item)
    {
        // If the account subscription exists in the app, it is made active first so renewal offers
        // match it.
        var local = Main.RealSubscriptions.FirstOrDefault(x => item.MatchesMasked(x.MaskedUrl));
        if (local is not null && Main.ActiveSubscription?.Id != local.Id)
        {
            Main.PickSubscriptionWithoutReconnect(local);
            await LoadInfoAsync();
        }
        RenewTarget = item;
        // Marked as a hand choice so EnsurePurchaseModeAsync does not change the mode later.
        _userPickedMode = true;
        await OpenPurchaseAsync("renew");
        RequestScrollToPurchase();
    }

    [RelayCommand]
    private async Task LinkTelegramAsync()
    {
        try
        {
            TgMessage = "";
            var r = await Main.Core.LinkStartAsync();
            TgCode = r.Str("code");
            TgDeepLink = r.Str("deep_link");
            TgWaiting = true;
            WindowsIntegration.OpenUrl(TgDeepLink);
        }
        catch (CoreException ex) { TgMessage = Loc.Error(ex.Code, ex.Message); }
    }

    public IEnumerable<SubscriptionView> UnlinkedSubscriptions => TgLinked
        ? Main.RealSubscriptions.Where(s => !s.LinkedToAccount && !s.Local)
        : Array.Empty<SubscriptionView>();

    public bool HasUnlinkedSubscriptions => UnlinkedSubscriptions.Any();

    [RelayCommand]
    private async Task ClaimAsync(SubscriptionView sub)
    {
        if (sub is null) return;
        Busy = true;
        try
        {
            await Main.Core.MeClaimAsync(sub.Id);
            await LoadMeAsync();
            TgMessage = Loc.T("tg.claimed");
        }
        catch (CoreException ex)
        {
            // HTTP 409 means the subscription is already claimed by an account.
            TgMessage = ex.Code == "http_409"
                ? Loc.T("tg.claim.already")
                : Loc.Error(ex.Code, ex.Message);
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task UnlinkAllAsync()
    {
        try
        {
            var r = await Main.Core.MeLogoutAllAsync();
            TgMessage = $"{Loc.T("tg.unlinked.all")}: {r.Num("revoked"):0}";
        }
        catch (CoreException ex) { TgMessage = Loc.Error(ex.Code, ex.Message); }
        // Runs even when the logout call failed, so local account data is always dropped.
        ForgetAccountData();
    }

    [RelayCommand]
    private void OpenTgDeepLink()
    {
        if (!string.IsNullOrEmpty(TgDeepLink)) WindowsIntegration.OpenUrl(TgDeepLink);
    }

    [RelayCommand]
    private void OpenTopup()
    {
        if (!string.IsNullOrEmpty(TgTopupUrl)) WindowsIntegration.OpenUrl(TgTopupUrl);
    }

    [RelayCommand]
    private void CopyTgReferral()
    {
        if (string.IsNullOrEmpty(TgReferralLink)) return;
        CopyTextAsync(TgReferralLink);
        TgMessage = Loc.T("copied");
    }
}
