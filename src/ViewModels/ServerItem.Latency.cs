using CommunityToolkit.Mvvm.ComponentModel;

namespace Velberel.UI.ViewModels;

/// Server item: the model + the result of the latest probe.
public sealed partial class ServerItem
{
    /// "58 ms" or a localized status. The latency = the maximum of TCP and TLS.
    [ObservableProperty] private string _latency = "";
}
