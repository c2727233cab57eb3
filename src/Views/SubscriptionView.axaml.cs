/*
 * Scrolls the PurchaseCard border into view when the bound SubscriptionViewModel raises
 * ScrollToPurchaseRequested, moving that subscription whenever the DataContext changes.
 */
using Avalonia.Controls;
using Velberel.UI.ViewModels;

namespace Velberel.UI.Views;

public partial class SubscriptionView : UserControl
{
    private SubscriptionViewModel? _vm;

    public SubscriptionView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Unsubscribe from the previous model first, so a replaced view model can no longer
            // scroll this view.
            if (_vm != null)
                _vm.ScrollToPurchaseRequested -= ScrollToPurchase;
            _vm = DataContext as SubscriptionViewModel;
            if (_vm != null)
                _vm.ScrollToPurchaseRequested += ScrollToPurchase;
        };
    }

    private void ScrollToPurchase()
    {
        var card = this.FindControl<Border>("PurchaseCard");
        card?.BringIntoView();
    }
}
