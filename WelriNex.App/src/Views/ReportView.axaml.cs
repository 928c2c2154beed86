/*
 * User control code-behind; the constructor's only step is InitializeComponent, which loads the
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace WelriNex.App.Views;

public partial class ReportView : UserControl
{
    public ReportView() => InitializeComponent();
}
