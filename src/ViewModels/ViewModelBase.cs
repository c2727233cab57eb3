/*
 * Gives view models change notification and the shared Loc instance for bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Velberel.UI.Services;

namespace Velberel.UI.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    public Loc Loc => Loc.Instance;
}
