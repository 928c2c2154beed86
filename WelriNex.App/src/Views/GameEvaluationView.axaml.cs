/*
 * Code-behind for an Avalonia user control; its constructor only loads the control's XAML layout.
 */
namespace WelriNex.App.Views;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

public partial class GameEvaluationView : UserControl
{
    public GameEvaluationView() => InitializeComponent();
}
