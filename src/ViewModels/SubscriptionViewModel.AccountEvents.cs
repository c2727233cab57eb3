using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Models;
using Velberel.UI.Services;

namespace Velberel.UI.ViewModels;

public sealed partial class SubscriptionViewModel : ViewModelBase
{
    /// <summary>
    /// Чья подписка — наша кабинетная или его своя.
    ///
    /// Это не одно и то же, и путать их опасно. Кабинетная подписка даёт панели
    /// управлять ключом, сменой страны и отзывом; для subscription_url панели
    /// мёртвая строка, а страною владеет хост из неё. В кабинет от такой подписки
    /// ведут ТОЛЬКО сайт и поддержка: страна и ключ принадлежат её владельцу, мы
    /// их сменить не можем.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCabinet))]
    [NotifyPropertyChangedFor(nameof(ShowSite))]
    [NotifyPropertyChangedFor(nameof(ShowSupport))]
    [NotifyPropertyChangedFor(nameof(ShowBot))]
    [NotifyPropertyChangedFor(nameof(LinksHint))]
    private bool _isOurs = true;

    [RelayCommand]
    private async Task ClaimAsync(SubscriptionView? sub)
    {
        if (sub == null) return;
        try
        {
            Busy = true;
            await Main.Core.MeClaimAsync(sub.Id);
            await LoadMeAsync();
            TgMessage = Loc.T("tg.claimed");
        }
        catch (CoreException e)
        {
            // HTTP 409 means the subscription is already claimed by an account.
            // A 409 gets its own message instead of the generic error text; every other code goes
            // through Loc.Error.
            TgMessage = e.Code == "http_409" ? Loc.T("tg.claim.already")
                : Loc.Error(e.Code, e.Message);
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task UnlinkAllAsync()
    {
        try
        {
            var r = await Main.Core.MeLogoutAllAsync();
            // The "0" format prints the revoked count with no decimals, e.g. 3 becomes "...: 3".
            TgMessage = $"{Loc.T("tg.unlinked.all")}: {r.Num("revoked"):0}";
        }
        catch (CoreException e) { TgMessage = Loc.Error(e.Code, e.Message); }
        // Local account data is cleared even when the logout-all request failed, so the panel
        // never keeps showing an account after this command.
        ForgetAccountData();
    }

    [RelayCommand]
    private void CopyTgReferral()
    {
        if (!string.IsNullOrEmpty(TgReferralLink))
        {
            // The copy is not awaited, so "copied" shows at once; CopyTextAsync catches every
            // exception, so the discarded task never faults.
            _ = CopyTextAsync(TgReferralLink);
            TgMessage = Loc.T("copied");
        }
    }

    [RelayCommand]
    private void CopyTgReferralWeb()
    {
        if (!string.IsNullOrEmpty(TgReferralWebLink))
        {
            _ = CopyTextAsync(TgReferralWebLink);
            TgMessage = Loc.T("copied");
        }
    }

    /// <summary>
    /// Имена подписок берём не с устройства, а с аккаунта.
    /// Тихо: нет сети или аккаунт не привязан — значит, останутся свои имена.
    /// </summary>
    public async Task SyncNamesAsync()
    {
        try
        {
            // Runs only when the sync succeeds. A failed sync leaves the loaded names as they
            // were.
            await Main.Core.SyncSubscriptionNamesAsync();
            await Main.ReloadAsync();       // список подписок уже открыт — перетянуть имена
        }
        catch (CoreException) { }
    }

    /// <summary>
    /// Switches auto-renew on the account's subscription.
    ///
    /// Silent is set while the value is being turned back: without it, falling back to the old
    /// value would send the same request back to the API.
    /// </summary>
    private async Task SetAutoRenewAsync(MeSubscription s, bool enabled)
    {
        try
        {
            await Main.Core.MeAutoRenewAsync(s.Id, enabled);
            TgMessage = Loc.T(enabled ? "tg.autorenew.on" : "tg.autorenew.off");
        }
        catch (CoreException e)
        {
            TgMessage = Loc.Error(e.Code, e.Message);
            // The failed request leaves the server on the old value, so the toggle is turned back
            // to !enabled; Silent must be false again afterwards, or later user toggles would not
            // reach the API either.
            s.Silent = true;
            // Restores the value held before the request, so the row matches the server again.
            s.AutoRenew = !enabled;
            s.Silent = false;
        }
    }

    /// <summary>
    /// Account event pushed from the engine and from the bot (tgLinkedChanged). Updates the
    /// account in the panel right away instead of waiting for the next poll.
    /// </summary>
    public async Task OnLinkEventAsync(string type, System.Text.Json.JsonElement? payload)
    {
        if (type == "subscriptionChanged")
        {
            // TG-bind event: engine reports a new shortId after linking.
            var shortId = payload?.Str("shortId");
            // The short id is applied only when the event carries one; the linked state is set
            // either way.
            if (!string.IsNullOrEmpty(shortId))
                await Main.Core.ApplyShortIdAsync(shortId);

            TgLinked = true;
            TgCode = "";
            await LoadMeAsync();
            TgMessage = Loc.T("tg.linked");
            return;
        }
        // Every other link event type is ignored.
        if (type == "tgLinkedChanged")
        {
            // The /link bot confirmed that this device is linked.
            if (payload?.Bool("linked") == true)
            {
                TgLinked = true;
                TgCode = "";
                await LoadMeAsync();
                TgMessage = Loc.T("tg.linked");
            }
            return;
        }

        // accessBlocked counts as a logout only with reason "logout"; any other accessBlocked
        // falls through to the plain reload at the end.
        var loggedOut = type == "accessBlocked" && payload?.Str("reason") == "logout";
        if (type == "tgUnlinked" || type == "accessRevoked" || loggedOut)
        {
            TgLinked = false;
            TgWaiting = false;
            TgCode = "";
            TgSubscriptions.Clear();
            TgReferral = "";
            TgReferralLink = "";
            TgReferralWebLink = "";
            TgBalance = "";
            TgTopupUrl = "";
            TgName = "";
            TgMessage = loggedOut ? Loc.T("tg.unlinked.all") : Loc.T("tg.unlinked");

            // The account is gone: drop its names and reload the device list.
            Main.AccountNames.Clear();
            // Bootstrap comes first so both refreshes read the updated account. TgLinked is read only
            // after they finish.
            await Main.ReloadAsync();
            return;
        }
        if (type == "accessApproved" || type == "claimApproved" || type == "expiryNotice"
            || type == "telegramExpiring")
        {
            var t = Loc.T(type == "accessApproved" ? "tg.request.approved"
                : type == "claimApproved" ? "tg.claim.queued"
                : type == "telegramExpiring" ? "tg.sub.expiring.soon"
                : "tg.request.expiring");
            // GetRawText keeps the JSON form: daysLeft 3 appends " (3)", while a string "3" would
            // keep its quotes.
            if (type == "expiryNotice" && payload is { } np
                && np.TryGetProperty("daysLeft", out var dl))
                t += $" ({dl.GetRawText()})";
            // Awaited, so the reload, which clears TgMessage, runs before the message is set.
            await LoadMeAsync();
            TgMessage = t;
            // When a claim is performed, recreate the device config immediately,
            // not waiting for the next tick.
            if (type == "claimApproved") _ = Main.Core.ReconcileConfigsAsync(force: true);
            return;
        }
        // Any other event type only reloads the account.
        await LoadMeAsync();
    }
}
