using Avalonia;

namespace WelriNex.App;

internal static class Program
{
    /// <summary>Entrada do app: nada de Avalonia pode ser usado antes de AppBuilder.</summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect();
}
