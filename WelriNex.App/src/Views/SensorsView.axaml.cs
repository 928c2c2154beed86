using Avalonia.Controls;

namespace WelriNex.App.Views;

/// <summary>Lista dos sensores ao vivo de <see cref="ViewModels.SensorsViewModel"/>.</summary>
public partial class SensorsView : UserControl
{
    public SensorsView() => InitializeComponent();
}
