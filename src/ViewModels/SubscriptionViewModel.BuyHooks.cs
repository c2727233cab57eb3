/*
 * Partial hooks re-raise change notifications for dependent properties, and start loading
 * countries when buying is turned on.
 */
#pragma warning disable CS8618

namespace Velberel.UI.ViewModels;

public sealed partial class SubscriptionViewModel : ViewModelBase
{

    partial void OnBuyAwgChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowBuyCountry));
        if (value)
        {
            // The task is discarded, so this hook returns before the countries finish loading.
            _ = LoadCountriesAsync();
        }
    }

    partial void OnClaimUrlChanged(string? value)
    {
        OnPropertyChanged(nameof(HasClaim));
    }
}
