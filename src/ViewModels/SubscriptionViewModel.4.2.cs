using System;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Services;

namespace Velberel.UI.ViewModels;

public sealed partial class SubscriptionViewModel : ViewModelBase
{
    /// <summary>
    /// Forgets the Telegram account locally even when the remote logout fails.
    /// </summary>
    [RelayCommand]
    private async Task UnlinkTelegramAsync()
    {
        // Only CoreException is swallowed here; any other exception skips the local wipe below.
        try { await Main.Core.MeLogoutAsync(); }
        catch (CoreException) { }

        ForgetAccountData();
        TgMessage = Loc.T("tg.unlinked");
    }

    /// <summary>
    /// Wipes every field backed by the linked session.
    /// </summary>
    void ForgetAccountData()
    {
        TgLinked = false;
        TgWaiting = false;
        TgCode = "";
        TgSubscriptions.Clear();
        TgReferral = "";
        TgReferralLink = "";
        TgBalance = "";
        TgTopupUrl = "";
        TgName = "";
        Main.AccountNames.Clear();
        // Not awaited, so the wipe returns before the sync finishes. SyncNamesAsync catches
        // CoreException itself.
        SyncNamesAsync();
    }

    public async Task SyncNamesAsync()
    {
        try
        {
            await Main.Core.SyncSubscriptionNamesAsync();
            // Runs only when the sync succeeds. A failed sync leaves the loaded names as they
            // were.
            await Main.ReloadAsync();
        }
        catch (CoreException)
        {
        }
    }

    async Task SetAutoRenewAsync(MeSubscription s, bool enabled)
    {
        try
        {
            await Main.Core.MeAutoRenewAsync(s.Id, enabled);
            TgMessage = Loc.T(enabled ? "tg.autorenew.on" : "tg.autorenew.off");
        }
        catch (CoreException e)
        {
            TgMessage = Loc.Error(e.Code, e.Message);
            // Bound list re-binds to the server's truth without echoing the change back.
            s.Silent = true;
            // Restores the value held before the request, so the row matches the server again.
            s.AutoRenew = !enabled;
            s.Silent = false;
        }
    }

    public async Task OnLinkEventAsync(string type, System.Text.Json.JsonElement? payload)
    {
        // Every other link event type is ignored.
        if (type != "me.changed") return;
        // Bootstrap comes first so both refreshes read the updated account. TgLinked is read only
        // after they finish.
        await Main.Core.MeBootstrapIfChangedAsync();
        await RefreshLoginAsync();
        await RefreshPlanAsync();
        TgMessage = Loc.T(TgLinked ? "tg.linked" : "tg.signed_out");
    }

    /// <summary>Best-effort copy through Avalonia's clipboard abstraction.</summary>
    static async Task CopyTextAsync(string text)
    {
        try
        {
            // Copies only under the classic desktop lifetime with a main window. Otherwise nothing
            // is copied and no error is shown.
            if (Avalonia.Application.Current?.ApplicationLifetime
                is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime { MainWindow: { } window }
                && Avalonia.Controls.TopLevel.GetTopLevel(window)?.Clipboard is { } clipboard)
            {
                await clipboard.SetTextAsync(text);
            }
        }
        catch
        {
            // No clipboard available.
        }
    }

    [ObservableProperty]
    private bool _buyAwg;

    [ObservableProperty]
    private Country? _buyCountry;

    [ObservableProperty]
    private Country? _switchCountry;

    [ObservableProperty]
    private string _switchMessage;

    [ObservableProperty]
    private bool _switching;

    [ObservableProperty]
    private string _newUrl;

    [ObservableProperty]
    private string _message;

    [ObservableProperty]
    private bool _busy;

    [ObservableProperty]
    private bool _isLocal;

    [ObservableProperty]
    private string _statusText;

    [ObservableProperty]
    private string _expiresText;

    [ObservableProperty]
    private string _devicesText;

    [ObservableProperty]
    private string _trafficText;

    [ObservableProperty]
    private string _referralLink;

    [ObservableProperty]
    private string _claimUrl;

    /// <summary>
    /// Each of the five URL and ownership fields feeds ShowCabinet, ShowSite, ShowSupport, ShowBot
    /// and LinksHint, so any change re-notifies all of them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCabinet), nameof(ShowSite), nameof(ShowSupport), nameof(ShowBot), nameof(LinksHint))]
    private string _cabinetUrl;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCabinet), nameof(ShowSite), nameof(ShowSupport), nameof(ShowBot), nameof(LinksHint))]
    private string _supportUrl;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCabinet), nameof(ShowSite), nameof(ShowSupport), nameof(ShowBot), nameof(LinksHint))]
    private string _botUrl;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCabinet), nameof(ShowSite), nameof(ShowSupport), nameof(ShowBot), nameof(LinksHint))]
    private string _siteUrl;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCabinet), nameof(ShowSite), nameof(ShowSupport), nameof(ShowBot), nameof(LinksHint))]
    private bool _isOurs;

    [ObservableProperty]
    private Bitmap? _qr;

    [ObservableProperty]
    private Option? _tariff;

    [ObservableProperty]
    private Option? _provider;

    [ObservableProperty]
    private string _promo;
}
