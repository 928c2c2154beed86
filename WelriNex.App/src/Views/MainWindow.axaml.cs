using Avalonia.Controls;

namespace WelriNex.App.Views;

/// <summary>A janela do app: navegação lateral e a página corrente.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
