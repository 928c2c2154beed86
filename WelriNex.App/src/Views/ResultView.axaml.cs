using Avalonia.Controls;

namespace WelriNex.App.Views;

public partial class ResultView : UserControl
{
    /// <summary>
    /// Loads the markup, whose compiled bindings expect a ResultViewModel DataContext.
    /// </summary>
    public ResultView() { InitializeComponent(); }
}
