/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace WelriNex.App.Views;

public partial class ScanView : UserControl
{
    public ScanView() => InitializeComponent();
}
