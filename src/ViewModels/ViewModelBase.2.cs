using CommunityToolkit.Mvvm.ComponentModel;
using Velberel.UI.Services;

namespace Velberel.UI.ViewModels;

/// <summary>
/// Base for view models; exposes the shared Loc instance so bindings and code can reach localized
/// strings without each view model holding its own.
/// </summary>
public abstract partial class ViewModelBase : ObservableObject
{
}
