/*
 * Avalonia user control whose constructor builds its interface from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace WelriNex.App.Views;

public partial class FpsMonitorView : UserControl
{
    public FpsMonitorView()
    {
        InitializeComponent();
    }
}
