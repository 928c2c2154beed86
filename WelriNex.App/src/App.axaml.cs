using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using WelriNex.App.ViewModels;
using WelriNex.App.Views;
using WelriNex.Core.Hardware;
using WelriNex.Core.Simulation;
using WelriNex.Hardware.Mac;
using WelriNex.Hardware.Windows;

namespace WelriNex.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var (provider, warning) = CreateProvider();
            var main = new MainViewModel(provider, warning);
            desktop.MainWindow = new MainWindow { DataContext = main };
            desktop.Exit += (_, _) => provider.Dispose();
            _ = main.InitializeAsync();
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// O provedor vem do sistema: Windows e macOS leem o hardware; qualquer outro usa o simulado.
    /// Um provedor real que falha ao nascer cai no simulado, e a falha vira o aviso da visão geral.
    /// </summary>
    internal static (IHardwareProvider Provider, string Warning) CreateProvider()
    {
        try
        {
            if (OperatingSystem.IsWindows()) return (new WindowsHardwareProvider(), "");
            if (OperatingSystem.IsMacOS()) return (new MacHardwareProvider(), "");
        }
        catch (Exception ex)
        {
            return (new SimulatedHardwareProvider(), "Sensores indisponíveis, usando dados simulados: " + ex.Message);
        }
        return (new SimulatedHardwareProvider(), "");
    }
}
