using CommunityToolkit.Mvvm.ComponentModel;
using Velberel.UI.Services;

namespace Velberel.UI.ViewModels;

public abstract partial class ViewModelBase : ObservableObject
{
    /// <summary>
    /// Lets bindings on any view model reach the shared localized-text instance.
    /// </summary>
    public Loc Loc => Loc.Instance;
}
