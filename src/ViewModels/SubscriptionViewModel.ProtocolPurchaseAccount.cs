using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Models;
using Velberel.UI.Services;

namespace Velberel.UI.ViewModels;

public sealed partial class SubscriptionViewModel : ViewModelBase
{
    private string FormatDate(string iso)
    {
        // Timestamps without an offset are read as UTC. Unparseable input is returned unchanged.
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var d))
            return iso;
        return d.ToLocalTime().ToString(Loc.Language == "en" ? "yyyy-MM-dd" : "dd.MM.yyyy");
    }

    /// <summary>
    /// Переключение протокола (VLESS↔AmneziaWG) доступно для своей действующей подписки (не local, не temp).
    /// </summary>
    // ---- смена протокола уже выпущенной подписки ----

    public bool ShowProtocolSwitch
    {
        // Shown only for an own, non-local, non-temporary, unexpired subscription that is AWG or
        // VLESS.
        get
        {
            var s = Main.ActiveSubscription;
            if (s == null || !s.Ours || s.Local || s.Temp || s.IsExpired)
                return false;
            return s.IsAwg || s.Format == "vless";
        }
    }

    public string ProtoHintText => Loc.T(
        ProtoToVless ? "proto.switch.to_vless.hint" : "proto.switch.to_awg.hint");

    public string ProtoButtonText => ProtoSwitching
        ? Loc.T("proto.switch.working")
        : (ProtoConfirming
            ? Loc.T("proto.switch.confirm.ok")
            : Loc.T(ProtoToVless ? "proto.switch.to_vless" : "proto.switch.to_awg"));

    /// <summary>Перерисовать переключатель протокола: язык и выбранная подписка.
    /// Вопрос подтверждения при этом сбрасывается.</summary>
    public void RaiseProtocolTexts()
    {
        // Clears any pending confirmation, so a later click cannot confirm a switch that was asked
        // for another subscription or in another language.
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
        // The country list is loaded in the background, and only when the switch needs a country.
        if (ShowProtocolSwitch && ProtoNeedsCountry)
            _ = LoadProtoCountriesAsync();
    }

    /// <summary>Список стран для переключения; если страна не выбрана — берём первую.</summary>
    private async Task LoadProtoCountriesAsync()
    {
        await LoadCountriesAsync();
        // Keeps an earlier choice. The value stays null if the country list is empty.
        ProtoCountry ??= Countries.FirstOrDefault();
    }

    [RelayCommand]
    private async Task SwitchProtocolAsync()
    {
        var sub = Main.ActiveSubscription;
        if (sub == null || ProtoSwitching)
            return;
        // The switch is a toggle: an AWG subscription goes to VLESS, anything else goes to AWG,
        // which needs a country.
        var toVless = sub.IsAwg;
        if (!toVless && ProtoCountry == null)
            return;
        // Two-step action: the first click only asks for confirmation, and the second click
        // performs the switch.
        if (!ProtoConfirming)
        {
            ProtoConfirming = true;
            ProtoMessage = string.Format(Loc.T("proto.switch.confirm"), sub.DisplayName);
            return;
        }
        ProtoConfirming = false;

        // VLESS не выбирается — сервера сами из всех стран на сервере.
        var country = toVless ? null : ProtoCountry;
        // Counts a tunnel that is still connecting as connected too. The finally reconnects
        // whenever this was true, even if the switch failed.
        var wasConnected = Main.IsConnected || Main.IsBusyState;
        try
        {
            ProtoSwitching = true;
            // A response without "changed" set means the switch has not taken effect yet, shown as
            // a slow-switch message instead of success.
            ProtoMessage = Loc.T("proto.switch.working");
            // Живой туннель отключаем на время смены и подключаем снова в конце.
            if (wasConnected)
                // Disconnect first, switch and re-import, then connect again.
                // If the user was offline, the switch is all that happens.
                await Main.DisconnectAsync();
            var r = await Main.Core.SwitchProtocolAsync(
                sub.Id, toVless ? "vless" : "awg", country?.Code);
            // The old server selection may not exist in the re-imported config, so it is cleared
            // before reloading.
            Main.SelectedServer = null;                       // AWG и VLESS — разные серверы
            await Main.ReloadAsync();
            await LoadInfoAsync();
            // If the server reports "changed" as false, the slow message is shown instead of a
            // result. The VLESS result shows the server count; the AWG result shows the country
            // title.
            ProtoMessage = !JsonExt.Bool(r, "changed")
                ? Loc.T("proto.switch.slow")
                : toVless
                    ? string.Format(Loc.T("proto.switch.done.vless"), JsonExt.Num(r, "servers"))
                    : string.Format(Loc.T("proto.switch.done.awg"), country?.Title ?? "");
        }
        catch (CoreException e)
        {
            ProtoMessage = Loc.Error(e.Code, e.Message);
        }
        finally
        {
            // Cleared before reconnecting so the switch controls are not held while ConnectAsync
            // runs.
            ProtoSwitching = false;
            if (wasConnected)
                // Back online either way: after a successful switch the account
                // has a fresh config, after a failed one the old one still works.
                await Main.ConnectAsync();
        }
    }

    // ---- покупка с TG-баланса и в браузере ----

    public bool IsRenewMode => PurchaseMode == "renew";
    public bool IsNewMode => PurchaseMode == "new";

    /// <summary>Renewal is possible for the active card when it is linked,
    /// or, with a linked account, for one of the account's subscriptions.</summary>
    /// <summary>Есть что продлевать: своя не локальная подписка в приложении
    /// или подписки привязанного TG-аккаунта.</summary>
    public bool CanRenewHere
    {
        get
        {
            var sub = Main.ActiveSubscription;
            if (RenewAvailable && sub is { Local: false })
                return true;
            return TgLinked && TgSubscriptions.Count > 0;
        }
    }

    public string PurchaseHint => IsRenewMode
        ? string.Format(Loc.T("purchase.renew.hint"),
            Main.ActiveSubscription?.DisplayName ?? "")
        : Loc.T(TgLinked ? "purchase.new.hint.linked" : "purchase.new.hint");

    /// <summary>Новой покупке нужен e-mail для кассы, а с TG-балансом — нет.</summary>
    public bool NeedsBuyEmail => IsNewMode && !TgLinked;

    /// <summary>Оплата с баланса: нужен привязанный TG-аккаунт, выбранный тариф
    /// и, при продлении, известная цель.</summary>
    public bool CanPayFromBalance =>
        TgLinked && Tariff != null
        && (IsNewMode || RenewTargetId != null || RenewTarget != null);

    /// <summary>
    /// No tariff or a zero price shows the label without an amount. The price is rounded to whole
    /// rubles, so 199.6 shows as 200.
    /// </summary>
    public string PayFromBalanceText => (Tariff?.Price ?? 0) > 0
        ? $"{Loc.T("purchase.pay.balance")} ({Tariff!.Price:0} ₽)"
        : Loc.T("purchase.pay.balance");

    /// <summary>The account subscription named with "Renew this": the one a balance payment renews while the card shows it.</summary>
    private MeSubscription? _namedRenewTarget;

    /// <summary>
    /// Backend id of the account subscription whose masked URL matches the active one. It is null
    /// for no active subscription, a local one, or no match.
    /// </summary>
    private string? RenewTargetId
    {
        get
        {
            var sub = Main.ActiveSubscription;
            if (sub == null || sub.Local)
                return null;
            return TgSubscriptions.FirstOrDefault(s =>
                s.MatchesMasked(sub.MaskedUrl))?.Id;
        }
    }

    [RelayCommand]
    private async Task SetModeRenewAsync()
    {
        // Marks the mode as the user's choice, so EnsurePurchaseModeAsync will not switch it back
        // to renew.
        _userPickedMode = true;
        PurchaseMode = "renew";
        await EnsureOffersForModeAsync();
    }

    [RelayCommand]
    private async Task SetModeNewAsync()
    {
        _userPickedMode = true;
        PurchaseMode = "new";
        await EnsureOffersForModeAsync();
    }

    [RelayCommand]
    private void ToggleAddPanel() => ShowAddPanel = !ShowAddPanel;

    /// <summary>Вернуть панель добавления над списком (напр. по кнопке «+»).</summary>
    public void OpenAddPanel() => ShowAddPanel = true;

    private async Task EnsurePurchaseModeAsync()
    {
        // Only switch INTO renewal while the user hasn't picked a mode by
        // hand, so a mode choice is left alone on every later screen open.
        // Falls back to "new" when there is nothing to renew. It switches to "renew" only if the
        // user has not picked a mode.
        if (!CanRenewHere && PurchaseMode == "renew")
            PurchaseMode = "new";
        else if (CanRenewHere && Main.ActiveSubscription != null
                 && PurchaseMode == "new" && !_userPickedMode)
            PurchaseMode = "renew";      // продлевать — чаще; выбор пользователя не трогаем
        await EnsureOffersForModeAsync();
        OnPropertyChanged(nameof(PurchaseHint));
    }

    /// <summary>The mode decides WHICH offers the panel lists: new
    /// subscriptions, renewal of the linked active card, or renewal of an
    /// account subscription. A renewal target the user didn't pick yet
    /// defaults to the first one that came back.</summary>
    /// <summary>
    /// _offersFor records where the current Tariffs came from: "new" for a purchase, "renew" for
    /// the active subscription's own link, and "offer" for renewing without such a link. Tariffs
    /// are reloaded only when that source has to change.
    /// </summary>
    private async Task EnsureOffersForModeAsync()
    {
        var byLink = RenewAvailable && Main.ActiveSubscription is { Local: false };
        // Offers are refetched when the list is empty or was loaded for another mode;
        // _offersFor records which mode the list belongs to.
        if (IsNewMode && (Tariffs.Count == 0 || _offersFor != "new"))
        {
            await LoadOfferAsync();
            _offersFor = "new";
        }
        else if (IsRenewMode && byLink && _offersFor != "renew")
        {
            // Set before the await, so a second call made while loading does not start another
            // reload.
            _offersFor = "renew";
            await ReloadRenewOffersAsync();
        }
        else if (IsRenewMode && !byLink && (Tariffs.Count == 0 || _offersFor != "offer"))
        {
            await LoadOfferAsync();
            _offersFor = "offer";
        }
        // Renewing without a link needs a target, so the first account subscription is used by
        // default. This stays null if the account has none.
        if (IsRenewMode && !byLink && RenewTarget == null)
            // Only renewal through the account needs a target; ??= keeps a target the user already
            // picked.
            RenewTarget = TgSubscriptions.FirstOrDefault();
        OnPropertyChanged(nameof(NeedsRenewTargetPick));
        OnPropertyChanged(nameof(CanPayInBrowser));
        RaisePriceTexts();
    }

    /// <summary>Продление текущей подписки — по её ссылке (тариф, промо, цены).</summary>
    private async Task ReloadRenewOffersAsync()
    {
        try
        {
            // A blank promo is sent as null rather than as whitespace.
            // The ! is backed by the byLink check in the caller, which requires an active
            // non-local subscription. A blank promo is sent as null.
            var offer = await Main.Core.InfoAsync(Main.ActiveSubscription!.Id,
                string.IsNullOrWhiteSpace(Promo) ? null : Promo.Trim());
            Apply(offer);
        }
        catch (CoreException)
        {
        }
    }
    [RelayCommand]
    private void SetTopupAmount(string amount) => TopupAmount = amount;

    [RelayCommand]
    private async Task TopupAsync()
    {
        // Amounts under 50, non-integers and a missing provider are all rejected with the same
        // message.
        // The amount must be a whole number of at least 50. For example, "49" and "50.5" are both
        // rejected.
        if (TopupProvider == null || !int.TryParse(TopupAmount.Trim(), out var amount) || amount < 50)
        {
            TopupMessage = Loc.T("tg.topup.amount");
            return;
        }
        try
        {
            Busy = true;
            var res = await Main.Core.MeTopupAsync(TopupProvider.Code, amount);
            var url = JsonExt.Str(res, "checkout_url");
            if (!string.IsNullOrEmpty(url))
                OpenPayment(url, Loc.T("tg.topup.title"));
            TopupMessage = Loc.T("tg.topup.waiting");
            // Busy is cleared before the poll starts so the screen is not locked during the
            // up-to-10-minute wait. The finally clears it again on every path.
            Busy = false;
            // Passes the balance as shown now; the poll treats any different value as the top-up
            // having arrived.
            // Passes the balance text as it was before the top-up, which is the baseline the poll
            // compares against.
            _ = PollTopupAsync(TgBalance);
        }
        catch (CoreException e)
        {
            TopupMessage = Loc.Error(e.Code, e.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    // --- pending checkout ---
    private async Task LoadPendingCheckoutAsync()
    {
        try
        {
            var r = await Main.Core.CheckoutPendingAsync();
            CheckoutPending = JsonExt.Bool(r, "pending");
            // An existing message is not overwritten by the pending notice.
            if (CheckoutPending && string.IsNullOrEmpty(BuyMessage))
                BuyMessage = Loc.T("sub.buy.pending");
        }
        catch (CoreException)
        {
        }
    }

    /// <summary>Оплата завершилась (успех или отмена): показать итог.</summary>
    public void OnCheckoutFinished(bool paid)
    {
        CheckoutPending = false;
        BuyMessage = paid ? Loc.T("checkout.paid") : Loc.T("sub.buy.expired");
        if (paid)
            _paymentWindow?.MarkPaid();
    }

    /// <summary>Карточки подписок с пометкой активной.</summary>
    // --- subscription rows ---
    public ObservableCollection<SubscriptionRow> Rows { get; } = new();

    private async Task RemoveRowAsync(SubscriptionView view)
    {
        try
        {
            Busy = true;
            await Main.Core.RemoveAsync(view.Id);
            await Main.ReloadAsync();
            await LoadInfoAsync();
        }
        catch (CoreException e)
        {
            Message = Loc.Error(e.Code, e.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Новой проверке — свой токен отмены; предыдущая проверка отменяется.</summary>
    /// Cancels any earlier checkout or top-up poll, so at most one wait loop runs at a time.
    private CancellationToken NewWait()
    {
        // Only one background wait runs at a time. Starting a checkout or top-up wait cancels
        // whichever wait was running before.
        _waitCts?.Cancel();
        _waitCts = new CancellationTokenSource();
        return _waitCts.Token;
    }

    private async Task PollCheckoutAsync(string orderId)
    {
        if (string.IsNullOrEmpty(orderId))
            return;
        var ct = NewWait();
        Waiting = true;
        try
        {
            // Polls at most 120 times, 5 s apart, so about 10 minutes. It stops early when
            // CheckoutPending turns false (for example after OnCheckoutFinished) or when a newer
            // wait cancels this one.
            for (var i = 0; i < 120 && CheckoutPending && !ct.IsCancellationRequested; i++)
            {
                // On cancellation the delay throws OperationCanceledException. The outer catch
                // swallows it, and the finally still clears Waiting.
                await Task.Delay(5000, ct);
                try
                {
                    // A failed status call ends only this attempt, so a transient error does not
                    // stop the wait.
                    var status = await Main.Core.CheckoutStatusAsync(orderId);
                    var url = JsonExt.Str(status, "subscription_url", "");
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
                catch (CoreException)
                {
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            Waiting = false;
        }
    }

    private async Task PollTopupAsync(string before)
    {
        var ct = NewWait();
        Waiting = true;
        try
        {
            // Polls the account until the balance reads differently from
            // what was on screen.
            // Same limit of 120 polls × 5 s. LoadMeAsync catches its own CoreException, so a
            // failed refresh does not end the loop.
            for (var i = 0; !ct.IsCancellationRequested && i < 120; i++)
            {
                await Task.Delay(5000, ct);
                await LoadMeAsync();
                // Compares display strings, so any change, including a decrease from a payment
                // elsewhere, ends the wait.
                // Compares the balance_display strings. Any change counts as the top-up landing,
                // including a drop caused by another spend.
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
            // Timed out without seeing a change, so the waiting text is removed rather than left
            // up.
            TopupMessage = "";
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            Waiting = false;
        }
    }

    /// <summary>Подпись кнопки оплаты в браузере: цена и комиссия провайдера.</summary>
    public string PayBrowserText
    {
        get
        {
            var price = PriceWithPromo;
            if (price <= 0)
                return Loc.T("sub.renew.pay");
            // The provider fee is shown next to the price, not added to it. For example, 300 and 3
            // give "(300 ₽ + 3%)".
            var pct = Provider?.Pct ?? 0;
            return pct > 0
                ? $"{Loc.T("sub.renew.pay")} ({price:0} ₽ + {pct:0}%)"
                : $"{Loc.T("sub.renew.pay")} ({price:0} ₽)";
        }
    }

    public string BuyBrowserText
    {
        get
        {
            var price = PriceWithPromo;
            if (price <= 0)
                return Loc.T("sub.buy.button");
            var pct = Provider?.Pct ?? 0;
            return pct > 0
                ? $"{Loc.T("sub.buy.button")} ({price:0} ₽ + {pct:0}%)"
                : $"{Loc.T("sub.buy.button")} ({price:0} ₽)";
        }
    }
    public bool ShowBuyBrowser => IsNewMode;

    /// <summary>Идёт ожидание: фоновая проверка или незавершённый счёт.</summary>
    public bool ShowCancelWaiting => Waiting || CheckoutPending;

    /// <summary>
    /// A pick is needed only when the active card does not match any account subscription and there
    /// is one to choose.
    /// True when renewing from the account and the active subscription matches none of its
    /// subscriptions, so the user has to choose one.
    /// </summary>
    public bool NeedsRenewTargetPick =>
        IsRenewMode && TgLinked && RenewTargetId == null && TgSubscriptions.Count > 0;
    public void RequestScrollToPurchase() => ScrollToPurchaseRequested?.Invoke();

    // ---- Telegram-аккаунт: привязка, баланс, подписки пакетом ----

    public ObservableCollection<MeSubscription> TgSubscriptions { get; } = new();

    /// <summary>Статус привязки Telegram и, если аккаунт привязан, его данные.</summary>
    public async Task LoadTelegramAsync()
    {
        try
        {
            var status = await Main.Core.LinkStatusAsync();
            TgLinked = JsonExt.Bool(status, "linked");
            if (TgLinked)
                await LoadMeAsync();
        }
        catch (CoreException)
        {
            TgLinked = false;
        }
    }

    private async Task LoadMeAsync()
    {
        try
        {
            var me = await Main.Core.MeAsync();
            var user = JsonExt.Obj(me, "user");
            var firstName = user.HasValue ? JsonExt.Str(user.Value, "first_name") : "";
            var username = user.HasValue ? JsonExt.Str(user.Value, "username") : "";
            // With no username, only the first name is shown. With no first name, Trim leaves
            // "@username".
            TgName = string.IsNullOrEmpty(username) ? firstName : (firstName + " @" + username).Trim();
            TgBalance = JsonExt.Str(me, "balance_display", "");
            var referral = JsonExt.Obj(me, "referral");
            TgReferralLink = referral.HasValue ? JsonExt.Str(referral.Value, "link") : "";
            TgReferralWebLink = referral.HasValue ? JsonExt.Str(referral.Value, "web_link") : "";
            TgReferral = referral == null
                ? ""
                : $"{Loc.T("tg.referral.invited")}: {JsonExt.Num(referral.Value, "invited_count")} · "
                  + $"{Loc.T("tg.referral.paid")}: {JsonExt.Num(referral.Value, "activated_count")}";
            var links = JsonExt.Obj(me, "links");
            TgTopupUrl = links.HasValue ? JsonExt.Str(links.Value, "topup") : "";
            // Имена своих подписок — из аккаунта, сопоставление по маскированному URL.
            // Masked URLs are snapshot before the loop so each account item can be marked as
            // present in the app.
            var masked = Main.RealSubscriptions.Select(s => s.MaskedUrl).ToList();
            // AccountNames and the account list are rebuilt from scratch, so subscriptions removed
            // on the account lose their names.
            Main.AccountNames.Clear();
            TgSubscriptions.Clear();
            foreach (var s in JsonExt.Arr(me, "subscriptions"))
            {
                var endsRaw = JsonExt.Str(s, "ends_at");
                // A date without an offset is taken as UTC; unparseable text is shown as it came.
                var endsDate = DateTimeOffset.TryParse(endsRaw, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var endsAt)
                        ? endsAt.ToLocalTime().ToString(Loc.Language == "en" ? "yyyy-MM-dd" : "dd.MM.yyyy")
                        : endsRaw;
                // Silent is set while AutoRenew is first assigned so that loading the value is
                // not treated as a user toggle.
                // AutoRenew is assigned while Silent is still true. Silent is cleared only after
                // the initializer has run.
                var item = new MeSubscription(this,
                    JsonExt.Str(s, "id"),
                    ApiText.Localize(JsonExt.Str(s, "name")),
                    endsDate,
                    JsonExt.Bool(s, "auto_renew_available"),
                    JsonExt.Str(s, "token"),
                    JsonExt.Str(s, "tariff_code"),
                    JsonExt.Str(s, "protocol", "vless"),
                    JsonExt.Str(s, "status", "active")) { Silent = true, AutoRenew = JsonExt.Bool(s, "auto_renew") };
                item.Silent = false;
                item.InApp = masked.Any(item.MatchesMasked);
                // Every local card matching this account item takes its name and is marked linked,
                // which UnlinkedSubscriptions relies on.
                foreach (var sub in Main.RealSubscriptions.Where(x => item.MatchesMasked(x.MaskedUrl)))
                {
                    Main.AccountNames[sub.MaskedUrl] = item.Name;
                    sub.AccountName = item.Name;
                    sub.LinkedToAccount = true;
                }
                TgSubscriptions.Add(item);
            }
            if (JsonExt.Obj(me, "topup") is { } topup)
            {
                // The chosen provider is kept across reloads when its code is still offered.
                // Keeps the previously chosen provider if it is still offered, otherwise takes the
                // first one. The result is null when the list is empty.
                var keep = TopupProvider?.Code;
                TopupProviders.Clear();
                foreach (var p in JsonExt.Arr(topup, "providers"))
                    TopupProviders.Add(new Option(JsonExt.Str(p, "code"), JsonExt.Str(p, "title"), 0, 0));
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
        catch (CoreException e)
        {
            // These codes mean the link is gone, so the screen drops back to the unlinked state
            // and asks to relink.
            if (e.Code is "session.invalid" or "session.required")
            {
                // An invalid or missing session shows the account as unlinked and asks the user to
                // link again.
                TgLinked = false;
                TgMessage = Loc.T("tg.relink");
            }
            else
            {
                TgMessage = Loc.Error(e.Code, e.Message);
            }
        }
    }

    /// <summary>Подписка аккаунта с этим backend-id истекла; сопоставление только по id.</summary>
    private bool WasExpiredMe(string backendSubscriptionId)
    {
        // An empty id always gives false. Otherwise it is true only when a subscription with
        // exactly this id exists and is inactive.
        if (!string.IsNullOrEmpty(backendSubscriptionId))
            return TgSubscriptions
                .FirstOrDefault(s => s.Id == backendSubscriptionId) is { IsActive: false };
        return false;
    }

    private async Task EnableAutoRenewAfterManualRenewAsync(
        string backendSubscriptionId, bool wasExpired)
    {
        // Auto-renew is switched on only for a target that had expired before this renewal.
        // Auto-renew is switched on only when the renewed account subscription had expired and the
        // account is still linked.
        if (!TgLinked || !wasExpired || string.IsNullOrEmpty(backendSubscriptionId))
            return;
        try
        {
            await Main.Core.MeAutoRenewAsync(backendSubscriptionId, true);
            await LoadMeAsync();
            TgMessage = Loc.T("tg.autorenew.on");
        }
        catch (CoreException)
        {
        }
    }

    private async Task RenewAccountSubscriptionAsync(MeSubscription s)
    {
        // If the account subscription exists in the app, it is made active first so renewal offers
        // match it.
        // Finds the in-app subscription that matches this account subscription, if there is one.
        var own = Main.RealSubscriptions.FirstOrDefault(x => s.MatchesMasked(x.MaskedUrl));
        if (own != null && Main.ActiveSubscription?.Id != own.Id)
        {
            // Выбрать подписку без переподключения туннеля.
            Main.PickSubscriptionWithoutReconnect(own);
            await LoadInfoAsync();
        }
        // Продлеваем именно эту подписку аккаунта.
        RenewTarget = s;
        _namedRenewTarget = s;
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
            TgCode = JsonExt.Str(r, "code", "");
            TgDeepLink = JsonExt.Str(r, "deep_link", "");
            TgWaiting = true;
            WindowsIntegration.OpenUrl(TgDeepLink);
        }
        catch (CoreException e)
        {
            TgMessage = Loc.Error(e.Code, e.Message);
        }
    }

    /// <summary>Подписки в приложении, которые ещё не привязаны к аккаунту.</summary>
    public System.Collections.Generic.IEnumerable<SubscriptionView> UnlinkedSubscriptions =>
        TgLinked
            ? Main.RealSubscriptions.Where(s => !s.LinkedToAccount && !s.Local)
            : Array.Empty<SubscriptionView>();

    public bool HasUnlinkedSubscriptions => UnlinkedSubscriptions.Any();
}
