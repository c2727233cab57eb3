/*
 * View model for a collapsible account-deletion panel, bound to the main view model's active
 * subscription. Toggling the panel refreshes its header and subscription-derived properties.
 * Sending posts a deletion request through Main.Core for that subscription and reports the outcome
 * in Message. A separate command opens the web deletion page instead.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Velberel.UI.Services;

namespace Velberel.UI.ViewModels;

/// <summary>Účet a GDPR žádost o smazání (#270): stav předplatného, důvod,
/// webová zadní vrátka (/privacy#delete-account). Jen VPN účet (aktivní předplatné).</summary>
public sealed partial class AccountDeletionViewModel : ViewModelBase
{
    public const string WebUrl = "https://vpn-service.example/privacy#delete-account";

    public AccountDeletionViewModel(MainViewModel main) { Main = main; _reason = ""; _message = ""; }

    public MainViewModel Main { get; }
    public string HeaderText => (Expanded ? "▾ " : "▸ ") + Loc.T("settings.delete_account");

    [ObservableProperty] private string _reason;
    [ObservableProperty] private bool _sending;
    [ObservableProperty] private string _message;
    [ObservableProperty] private bool _expanded;

    /// <summary>
    /// Only an active subscription with Ours set counts; any other is treated as no subscription.
    /// </summary>
    private Models.SubscriptionView? Sub => Main.ActiveSubscription is { Ours: true } s ? s : null;

    public bool HasSubscription => Sub is not null;
    public bool NoSubscription => Sub is null;

    public string SubscriptionText => Sub is { } s
        ? Loc.T("delete_account.subscription") + ": " + s.DisplayName
        : "";

    /// <summary>
    /// The subscription-derived properties raise no change events of their own, so each expand or
    /// collapse re-reads Main.ActiveSubscription for the panel.
    /// </summary>
    partial void OnExpandedChanged(bool value)
    {
        OnPropertyChanged(nameof(HeaderText));
        OnPropertyChanged(nameof(HasSubscription));
        OnPropertyChanged(nameof(NoSubscription));
        OnPropertyChanged(nameof(SubscriptionText));
    }

    [RelayCommand]
    private void ToggleExpanded()
    {
        Expanded = !Expanded;
        // Opening clears the last result and reason; collapsing keeps them.
        if (Expanded) { Message = ""; Reason = ""; }
    }

    [RelayCommand]
    private static void OpenWeb() => WindowsIntegration.OpenUrl(WebUrl);

    [RelayCommand]
    public async Task SendAsync()
    {
        if (Sub is not { } s) { Message = Loc.T("delete_account.no_subscription"); return; }
        try
        {
            Sending = true;
            Message = Loc.T("delete_account.sending");
            // The reason is trimmed first; a true result marks a duplicate request.
            var duplicate = await Main.Core.AccountDeleteRequestAsync(s.Id, Reason.Trim());
            Expanded = false;
            Message = Loc.T(duplicate ? "delete_account.duplicate" : "delete_account.sent");
        }
        catch (CoreException ex) { Message = Loc.Error(ex.Code, ex.Message); }
        finally { Sending = false; }
    }
}
