using Avalonia.Controls;

namespace WelriNex.App.Views;

/// <summary>O painel do overlay: jogo, FPS, frametime e sensores, conforme o que o monitor mostra.</summary>
public partial class OverlayPanel : UserControl
{
    public OverlayPanel() => InitializeComponent();
}
