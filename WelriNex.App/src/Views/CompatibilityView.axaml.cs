/*
 * User control code-behind; its parameterless constructor only loads the markup through
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace WelriNex.App.Views;

public partial class CompatibilityView : UserControl
{
    public CompatibilityView() => InitializeComponent();
}
