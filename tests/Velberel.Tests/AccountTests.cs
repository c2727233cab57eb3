/*
 * Drives the app's account features end to end through a Rig, pressing view-model commands and
 * then polling with Rig.Until or Rig.UntilAsync, because results arrive asynchronously from the
 * core and backend. Each test builds its own Rig with await using, so it is torn down even when an
 * assertion fails. Changes that cannot be undone, such as unbinding a device or switching
 * protocol, are tested as two presses: the first only sets a confirming flag, the second acts.
 * Backend behaviour is driven by rig.Call with named calls, for example to confirm a link, pay an
 * order or push an account event.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Xunit;

namespace Velberel.Tests;

public class AccountTests
{
    // The device list, and unbinding with a second press to confirm.
    [AvaloniaFact]
    public async Task Devices_are_listed_and_unbound_after_confirmation()
    {
        await using var rig = await Rig.StartAsync();
        await rig.AddOursAsync();
        var sub = rig.Main.Subscription;
        sub.ToggleDevicesCommand.Execute(null);
        // The device list loads asynchronously after the toggle, so the counts are only checked
        // once DevicesLoaded is set.
        await Rig.Until(() => sub.DevicesLoaded);
        Assert.Equal(3, sub.Devices.Count);   // two in the backend, and this one
        Assert.Equal("3 / 3", sub.DevicesText);
        Assert.Equal("Apple iPhone 13 · iOS 17.4", sub.Devices[0].Title);
        // Exactly one row carries the ThisDevice flag, the row for the machine running the test.
        Assert.Single(sub.Devices, d => d.ThisDevice);

        var phone = sub.Devices[0];
        await phone.UnbindCommand.ExecuteAsync(null);
        // The first press only arms the confirmation; the list still has all three rows.
        Assert.True(phone.Confirming);
        Assert.Equal(3, sub.Devices.Count);
        await phone.UnbindCommand.ExecuteAsync(null);
        Assert.Equal(2, sub.Devices.Count);
        // The message is the localized template filled with the removed row's title; the phone
        // object is kept after removal, so its Title and Hwid are still readable.
        Assert.Equal(string.Format(sub.Loc.T("devices.unbound"), phone.Title), sub.DevicesMessage);
        Assert.DoesNotContain(sub.Devices, d => d.Hwid == phone.Hwid);
    }

    // VLESS → AWG with a country, then the AWG country is changed.
    [AvaloniaFact]
    public async Task Protocol_and_awg_country_are_switched()
    {
        await using var rig = await Rig.StartAsync();
        await rig.AddOursAsync();
        var sub = rig.Main.Subscription;
        Assert.True(sub.ShowProtocolSwitch);
        // ProtoToVless is false because the active subscription is VLESS, so the switch on offer
        // goes the other way, to AWG.
        Assert.False(sub.ProtoToVless);
        // The country list is filled asynchronously; picking NL before it arrives would find
        // nothing.
        await Rig.Until(() => sub.ProtoCountry != null);
        sub.ProtoCountry = sub.Countries.Single(c => c.Code == "NL");

        await sub.SwitchProtocolCommand.ExecuteAsync(null);   // first press asks
        Assert.True(sub.ProtoConfirming);
        // Until the second press the active subscription stays in the VLESS format.
        Assert.True(rig.Main.ActiveSubscription!.Format == "vless");
        await sub.SwitchProtocolCommand.ExecuteAsync(null);
        Assert.True(rig.Main.ActiveSubscription!.IsAwg);
        // After the switch there is a single server, in the country chosen before the press.
        Assert.Equal("NL", rig.Main.Servers.Single().Server.CountryCode);

        Assert.True(sub.ShowCountrySwitch);
        await sub.SwitchCountryCommand.ExecuteAsync(null);
        Assert.Equal(sub.Loc.T("awg.switch.need_link"), sub.SwitchMessage);   // the switch goes through the account
        await rig.LinkTelegramAsync();
        // With Telegram linked, the same command now goes through; the chosen country replaces NL
        // on the single server.
        sub.SwitchCountry = sub.Countries.Single(c => c.Code == "FI");
        await sub.SwitchCountryCommand.ExecuteAsync(null);
        Assert.Equal("FI", rig.Main.Servers.Single().Server.CountryCode);
        Assert.Equal("FI · Finland", sub.CurrentCountryText);   // no flag picture: the code stands in
    }

    // Link Telegram, the account panel, claim, auto-renew, an account event, log out everywhere.
    [AvaloniaFact]
    public async Task Telegram_account_is_linked_used_and_unlinked()
    {
        await using var rig = await Rig.StartAsync();
        // The desktop window is needed later, to reach the clipboard through its TopLevel.
        var window = rig.Desktop();
        await rig.AddOursAsync();
        // A second subscription, given by token, is not on the Telegram account yet, so after
        // linking it shows up in UnlinkedSubscriptions.
        await rig.AddOursAsync("Zp4nW8cYe2Hs6uJd");
        var sub = rig.Main.Subscription;

        await sub.LinkTelegramCommand.ExecuteAsync(null);
        Assert.True(sub.TgWaiting);
        // Linking opens a browser page whose URL ends with the code the view model displays; the
        // backend call that follows confirms it.
        await Rig.OpenedAsync(u => u.EndsWith("/link/" + sub.TgCode));
        await rig.Call("standin.link", new { answer = "confirm" });
        // TgName fills only after the account is reloaded, so waiting on it also waits for the
        // balance and subscription list.
        await Rig.Until(() => sub.TgName != "");
        Assert.True(sub.TgLinked);
        Assert.Equal(sub.Loc.T("tg.linked"), sub.TgMessage);   // still shown after the account reload
        Assert.Equal("Анна @anna_v", sub.TgName);
        Assert.Equal("150 ₽", sub.TgBalance);
        Assert.Equal("1 month · VL", Assert.Single(sub.TgSubscriptions).Name);   // API text in English
        Assert.True(sub.TgSubscriptions[0].InApp);

        sub.CopyTgReferralCommand.Execute(null);
        // The clipboard is written asynchronously, so its text is polled rather than read once.
        await Rig.UntilAsync(async () => await TopLevel.GetTopLevel(window)!.Clipboard!.TryGetTextAsync() == "https://t.me/example_placeholder?start=ref_anna_v");

        sub.TgSubscriptions[0].AutoRenew = true;
        // Setting AutoRenew on the row is enough to send the change; the message appears when it
        // is accepted.
        await Rig.Until(() => sub.TgMessage == sub.Loc.T("tg.autorenew.on"));

        var awg = Assert.Single(sub.UnlinkedSubscriptions);
        // Claiming moves the unlinked subscription onto the account: its list grows from one to
        // two and no unlinked subscription remains.
        await sub.ClaimCommand.ExecuteAsync(awg);
        Assert.Equal(sub.Loc.T("tg.claimed"), sub.TgMessage);
        Assert.Equal(2, sub.TgSubscriptions.Count);
        Assert.False(sub.HasUnlinkedSubscriptions);

        await sub.UnlinkAllCommand.ExecuteAsync(null);
        Assert.Equal(sub.Loc.T("tg.unlinked.all") + ": 4", sub.TgMessage);
        Assert.False(sub.TgLinked);
        Assert.Empty(sub.TgSubscriptions);

        // The backend tells of a log-out made elsewhere.
        await rig.LinkTelegramAsync();
        // An accessBlocked event with reason logout, pushed by the backend, unlinks the app
        // without any press; unlike the manual log-out, the message has no count and the stored
        // account names are cleared.
        await rig.Call("standin.push", new { @event = "accessBlocked", payload = new { reason = "logout" } });
        await Rig.Until(() => !sub.TgLinked);
        Assert.Equal(sub.Loc.T("tg.unlinked.all"), sub.TgMessage);
        Assert.Empty(rig.Main.AccountNames);
    }

    // Top up the balance, then pay a tariff from it; too little balance is refused.
    [AvaloniaFact]
    public async Task Balance_is_topped_up_and_spent()
    {
        await using var rig = await Rig.StartAsync();
        await rig.AddOursAsync();
        await rig.LinkTelegramAsync();
        var sub = rig.Main.Subscription;
        // New mode, so paying from the balance buys a further subscription instead of renewing.
        await sub.SetModeNewCommand.ExecuteAsync(null);
        sub.Tariff = sub.Tariffs.Single(t => t.Code == "m1");
        await sub.PayFromBalanceCommand.ExecuteAsync(null);
        // The balance is 150 ₽ and the m1 tariff costs 299 ₽, so the payment is refused.
        Assert.Equal(sub.Loc.T("purchase.insufficient"), sub.BalancePayMessage);   // 150 ₽ < 299 ₽

        sub.TopupProvider = sub.TopupProviders[0];
        sub.SetTopupAmountCommand.Execute("1000");
        await sub.TopupCommand.ExecuteAsync(null);
        // The order id is the last path segment of the payment URL the app opened in the browser.
        var order = (await Rig.OpenedAsync(u => u.Contains("/pay/"))).Split('/').Last();
        await rig.Call("standin.pay", new { id = order });
        // 150 ₽ plus the 1000 ₽ top-up gives 1150 ₽.
        await Rig.Until(() => sub.TgBalance == "1150 ₽");
        Assert.Equal(sub.Loc.T("tg.topup.done"), sub.TopupMessage);

        await sub.PayFromBalanceCommand.ExecuteAsync(null);
        Assert.StartsWith(sub.Loc.T("purchase.paid.balance") + ": 1 month · VL", sub.BalancePayMessage);
        // 1150 ₽ minus 299 ₽ leaves 851 ₽, and the new subscription makes two on the account.
        await Rig.Until(() => sub.TgBalance == "851 ₽" && sub.TgSubscriptions.Count == 2);
        var bought = sub.TgSubscriptions[1];
        Assert.Contains(rig.Main.Subscriptions, s => bought.MatchesMasked(s.MaskedUrl));   // in the app as well

        // Taken out of the app, it stays on the account; "Renew this" renews that one, not the active card's.
        await sub.Rows.Single(r => bought.MatchesMasked(r.View.MaskedUrl)).RemoveCommand.ExecuteAsync(null);
        // Removing it from the app keeps it on the account with InApp turned off; it is then
        // looked up again by Id so the test reads the current row.
        await Rig.Until(() => !sub.TgSubscriptions.Single(s => s.Id == bought.Id).InApp);
        bought = sub.TgSubscriptions.Single(s => s.Id == bought.Id);
        var (boughtEnds, activeEnds) = (bought.EndsAt, sub.TgSubscriptions[0].EndsAt);
        await bought.RenewThisCommand.ExecuteAsync(null);
        // The tariff is picked again after RenewThis, before paying.
        sub.Tariff = sub.Tariffs.Single(t => t.Code == "m1");
        await sub.PayFromBalanceCommand.ExecuteAsync(null);
        // 851 ₽ minus 299 ₽ leaves 552 ₽; only the removed subscription's end date moves, the
        // active one's stays.
        await Rig.Until(() => sub.TgBalance == "552 ₽");
        Assert.NotEqual(boughtEnds, sub.TgSubscriptions.Single(s => s.Id == bought.Id).EndsAt);
        Assert.Equal(activeEnds, sub.TgSubscriptions[0].EndsAt);
        // The reloaded card no longer shows it as the target: the next payment renews the active card's.
        boughtEnds = sub.TgSubscriptions.Single(s => s.Id == bought.Id).EndsAt;
        sub.Tariff = sub.Tariffs.Single(t => t.Code == "m1");
        await sub.PayFromBalanceCommand.ExecuteAsync(null);
        // 552 ₽ minus 299 ₽ leaves 253 ₽, and this time the active subscription is the one
        // extended.
        await Rig.Until(() => sub.TgBalance == "253 ₽");
        Assert.NotEqual(activeEnds, sub.TgSubscriptions[0].EndsAt);
        Assert.Equal(boughtEnds, sub.TgSubscriptions.Single(s => s.Id == bought.Id).EndsAt);
        bought = sub.TgSubscriptions.Single(s => s.Id == bought.Id);
        await bought.AddToAppCommand.ExecuteAsync(null);
        // Added back to the app, it becomes the active subscription and is marked as ours.
        Assert.True(rig.Main.ActiveSubscription!.Ours);
    }

    // The deletion request goes once; a second one is reported as already on file.
    [AvaloniaFact]
    public async Task Account_deletion_is_requested_once()
    {
        await using var rig = await Rig.StartAsync();
        var deletion = rig.Main.AccountDeletion;
        await deletion.SendCommand.ExecuteAsync(null);
        // With no subscription in the app the request is refused before anything is sent.
        Assert.Equal(deletion.Loc.T("delete_account.no_subscription"), deletion.Message);

        await rig.AddOursAsync();
        deletion.ToggleExpandedCommand.Execute(null);
        Assert.True(deletion.HasSubscription);
        // The reason carries surrounding spaces on purpose; the request still goes through.
        deletion.Reason = " moving away ";
        await deletion.SendCommand.ExecuteAsync(null);
        Assert.Equal(deletion.Loc.T("delete_account.sent"), deletion.Message);
        // A successful send collapses the panel.
        Assert.False(deletion.Expanded);
        await deletion.SendCommand.ExecuteAsync(null);
        Assert.Equal(deletion.Loc.T("delete_account.duplicate"), deletion.Message);
    }
}
