
namespace Velberel.UI.ViewModels;

/// Server item: the model + the result of the latest probe.
public sealed partial class ServerItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{

    /// "58 ms" or a localized status. The latency = the maximum of TCP and TLS.
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _latency = "";
}
