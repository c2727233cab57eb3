using System;
using System.Threading.Tasks;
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
        // Server errors are ignored on purpose: the device forgets the account locally whatever
        // the API answered.
        // Only CoreException is swallowed here; any other exception skips the local wipe below.
        try { await Main.Core.MeLogoutAsync(); }
        catch (CoreException) { }

        // Runs even when the logout call failed, so local account data is always dropped.
        ForgetAccountData();
        TgMessage = Loc.T("tg.unlinked");
    }

    /// <summary>
    /// Wipes every field backed by the linked session.
    /// </summary>
    // Сбрасывает всё про аккаунт: и в этом окне, и имена, видные в главном меню.
    private void ForgetAccountData()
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
        // Names are cleared first so the main menu stops showing account names, then resynced;
        // without a linked account the device keeps its own names.
        Main.AccountNames.Clear();
        // Not awaited, so the wipe returns before the sync finishes. SyncNamesAsync catches
        // CoreException itself.
        _ = SyncNamesAsync();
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
                // Nothing is copied when there is no desktop main window or no clipboard.
                await clipboard.SetTextAsync(text);
            }
        }
        catch
        {
            // No clipboard available.
        }
    }
}
