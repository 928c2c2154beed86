using Avalonia.Controls;
using Avalonia.Controls.Templates;
using WelriNex.App.ViewModels;

namespace WelriNex.App;

/// <summary>
/// Acha a view de um view model pelo nome: WelriNex.App.ViewModels.XViewModel mostra
/// WelriNex.App.Views.XView.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null) return null;
        var name = data.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        return Type.GetType(name) is { } type
            ? (Control)Activator.CreateInstance(type)!
            : new TextBlock { Text = "Tela não encontrada: " + name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
