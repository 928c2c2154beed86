/*
 * User control code-behind whose parameterless constructor just builds the control from its
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace WelriNex.App.Views;

public partial class LibraryView : UserControl
{
    public LibraryView() => InitializeComponent();
}
