using CommunityToolkit.Mvvm.ComponentModel;

namespace EvneVio.ViewModels;

/// <summary>
/// Base class of every view model.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
