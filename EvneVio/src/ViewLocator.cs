/*
 * Data template that creates a view for any ViewModelBase by deriving the view's type name from
 * the view model's.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using EvneVio.ViewModels;

namespace EvneVio;

/// <summary>
/// Finds the view of a view model by name: EvneVio.ViewModels.XViewModel → EvneVio.Views.XView.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        // Every 'ViewModel' in the full name is replaced, namespace included, e.g.
        // EvneVio.ViewModels.MainWindowViewModel → EvneVio.Views.MainWindowView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);

        if (type != null)
            return (Control)Activator.CreateInstance(type)!;

        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
