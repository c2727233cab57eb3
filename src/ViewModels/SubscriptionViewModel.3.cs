using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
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
        var local = d.ToLocalTime();
        return local.ToString(Loc.Language == "en" ? "yyyy-MM-dd" : "dd.MM.yyyy");
    }

    /// <summary>Перерисовать подписи устройств в выбранном языке (список — при открытии).</summary>
    public void RaiseDevicesTexts()
    {
        OnPropertyChanged(nameof(DevicesButtonText));
        OnPropertyChanged(nameof(DevicesHint));
    }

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

    /// <summary>Направление переключения: текущий AWG → переключаем на VLESS.</summary>
    public bool ProtoToVless => Main.ActiveSubscription?.IsAwg ?? false;

    /// <summary>Куда ведём — VLESS страны не выбирается, vless-all сам собирается
    /// из всех стран на сервере.</summary>
    public bool ProtoNeedsCountry => !ProtoToVless;

    public string ProtoCurrentText => Loc.T(ProtoToVless ? "proto.switch.awg" : "proto.switch.vless");

    public string ProtoHintText => Loc.T(
        ProtoToVless ? "proto.switch.to_vless.hint" : "proto.switch.to_awg.hint");

    public string ProtoButtonText => ProtoSwitching
        ? Loc.T("proto.switch.working")
        : (ProtoConfirming
            ? Loc.T("proto.switch.confirm.ok")
            : Loc.T(ProtoToVless ? "proto.switch.to_vless" : "proto.switch.to_awg"));

    /// <summary>
    /// Switching to VLESS needs no country, but switching to AWG does.
    /// </summary>
    public bool ProtoCanSwitch => !ProtoSwitching && (ProtoToVless || ProtoCountry != null);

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
            ProtoMessage = Loc.T("proto.switch.working");
            // Живой туннель отключаем на время смены и подключаем снова в конце.
            if (wasConnected)
                await Main.DisconnectAsync();
            var r = await Main.Core.SwitchProtocolAsync(
                sub.Id, toVless ? "vless" : "awg", country?.Code);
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
            ProtoSwitching = false;
            if (wasConnected)
                await Main.ConnectAsync();
        }
    }

    // ---- покупка с TG-баланса и в браузере ----

    public bool IsRenewMode => PurchaseMode == "renew";
    public bool IsNewMode => PurchaseMode == "new";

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

    /// <summary>Платёж в браузере возможен: покупка или продление своей подписки.</summary>
    public bool CanPayInBrowser => IsNewMode
        || (RenewAvailable && Main.ActiveSubscription is { Local: false });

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

    /// <summary>Пометка в блоке покупки: какая подписка продлевается (в TG или здесь).</summary>
    public string RenewTargetText => IsRenewMode
        ? string.Format(Loc.T("purchase.target"), RenewTarget?.Name ?? Main.ActiveSubscription?.DisplayName ?? "")
          + (string.IsNullOrEmpty(RenewTarget?.EndsAt ?? "") ? "" : " · " + Loc.T("connect.expires") + ": " + (RenewTarget?.EndsAt ?? ""))
          + (RenewTarget is { IsActive: false } ? " · " + Loc.T("purchase.target.expired") : "")
        : "";

    [RelayCommand]
    private async Task PickAsync(SubscriptionView? sub)
    {
        if (sub == null || Main.ActiveSubscription?.Id == sub.Id)
            return;
        Main.PickSubscriptionWithoutReconnect(sub);
        await LoadInfoAsync();    // тарифы и цены — для выбранной подписки
    }

    /// <summary>Открыть покупку в заданном режиме и подгрузить тарифы для него.</summary>
    public async Task OpenPurchaseAsync(string mode)
    {
        PurchaseMode = mode;
        await EnsureOffersForModeAsync();
    }

    private async Task EnsurePurchaseModeAsync()
    {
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

    /// <summary>
    /// _offersFor records where the current Tariffs came from: "new" for a purchase, "renew" for
    /// the active subscription's own link, and "offer" for renewing without such a link. Tariffs
    /// are reloaded only when that source has to change.
    /// </summary>
    private async Task EnsureOffersForModeAsync()
    {
        var byLink = RenewAvailable && Main.ActiveSubscription is { Local: false };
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
    private async Task PayFromBalanceAsync()
    {
        if (Tariff == null)
        {
            BalancePayMessage = Loc.T("sub.buy.pick");
            return;
        }
        try
        {
            Busy = true;
            BalancePayMessage = "";
            // A target matched by masked URL wins over the one the user picked. This is empty when
            // nothing matched and no target was picked.
            var targetId = RenewTargetId ?? RenewTarget?.Id ?? "";
            // Read before paying, because the reloads after payment refresh the subscription's
            // status.
            var wasExpired = WasExpiredMe(targetId);
            // A new purchase sends a country only for AWG. VLESS always gets an empty country.
            var request = IsRenewMode
                ? (object)new { tariff_code = Tariff.Code, mode = "renew", subscription_id = targetId, promo = Promo.Trim() }
                : new { tariff_code = Tariff.Code, mode = "new", promo = Promo.Trim(),
                    protocol = BuyAwg ? "awg" : "vless", country = BuyAwg ? BuyCountry?.Code ?? "" : "" };
            var res = await Main.Core.MePayAsync(request);
            var name = JsonExt.Str(res, "subscription_name");
            BalancePayMessage = Loc.T("purchase.paid.balance")
                + (string.IsNullOrEmpty(name) ? "" : ": " + ApiText.Localize(name))
                + (string.IsNullOrEmpty(JsonExt.Str(res, "balance_display", ""))
                    ? ""
                    : " · " + Loc.T("tg.balance") + ": " + JsonExt.Str(res, "balance_display", ""));
            await Main.ReloadAsync();
            await LoadInfoAsync();
            if (IsRenewMode)
            {
                // With no known target, the id returned by the server is used for the auto-renew
                // step.
                await EnableAutoRenewAfterManualRenewAsync(
                    string.IsNullOrEmpty(targetId) ? JsonExt.Str(res, "subscription_id") : targetId,
                    wasExpired);
            }
        }
        catch (CoreException e)
        {
            // http_402 is shown as an insufficient-balance message rather than a generic error.
            BalancePayMessage = e.Code == "http_402"
                ? Loc.T("purchase.insufficient")
                : Loc.Error(e.Code, e.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    public ObservableCollection<Option> TopupProviders { get; } = new();
    [RelayCommand]
    private void SetTopupAmount(string amount) => TopupAmount = amount;

    [RelayCommand]
    private async Task TopupAsync()
    {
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
    public ObservableCollection<SubscriptionRow> Rows { get; } = new();

    public void RebuildRows()
    {
        // Subscribes to collection changes only once. Later calls just rebuild the rows.
        if (!_rowsHooked)
        {
            _rowsHooked = true;
            Main.Subscriptions.CollectionChanged += (_, __) => RebuildRows();
        }
        var activeId = Main.ActiveSubscription?.Id;
        Rows.Clear();
        foreach (var sub in Main.RealSubscriptions)
            Rows.Add(new SubscriptionRow(this, sub) { IsActive = sub.Id == activeId });
    }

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
            // Same limit of 120 polls × 5 s. LoadMeAsync catches its own CoreException, so a
            // failed refresh does not end the loop.
            for (var i = 0; !ct.IsCancellationRequested && i < 120; i++)
            {
                await Task.Delay(5000, ct);
                await LoadMeAsync();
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

    /// <summary>Цена выбранного тарифа.</summary>
    private double PriceWithPromo => Tariff?.Price ?? 0;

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

    /// <summary>Два независимых пути оплаты: своя подписка в браузере и обычная покупка.</summary>
    public bool ShowRenewBrowser => IsRenewMode && CanPayInBrowser;
    public bool ShowBuyBrowser => IsNewMode;

    /// <summary>Идёт ожидание: фоновая проверка или незавершённый счёт.</summary>
    public bool ShowCancelWaiting => Waiting || CheckoutPending;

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
    /// True when renewing from the account and the active subscription matches none of its
    /// subscriptions, so the user has to choose one.
    /// </summary>
    public bool NeedsRenewTargetPick =>
        IsRenewMode && TgLinked && RenewTargetId == null && TgSubscriptions.Count > 0;

    /// <summary>Просьба к странице прокрутить к блоку покупки.</summary>
    public event Action? ScrollToPurchaseRequested;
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
            var masked = Main.RealSubscriptions.Select(s => s.MaskedUrl).ToList();
            Main.AccountNames.Clear();
            TgSubscriptions.Clear();
            foreach (var s in JsonExt.Arr(me, "subscriptions"))
            {
                var endsRaw = JsonExt.Str(s, "ends_at");
                var endsDate = DateTimeOffset.TryParse(endsRaw, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var endsAt)
                        ? endsAt.ToLocalTime().ToString(Loc.Language == "en" ? "yyyy-MM-dd" : "dd.MM.yyyy")
                        : endsRaw;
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
