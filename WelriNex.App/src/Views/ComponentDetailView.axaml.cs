using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace WelriNex.App.Views;

/// <summary>Exibe o detalhe de um componente a partir do DataContext (<see cref="ViewModels.ComponentDetailViewModel"/>).</summary>
public partial class ComponentDetailView : UserControl
{
    public ComponentDetailView() => InitializeComponent();

    /// <summary>
    /// Loads the paired XAML markup; without this call the view stays empty.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
