using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WelriNex.App;
using WelriNex.App.ViewModels;
using WelriNex.App.Views;
using WelriNex.Tests.App;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace WelriNex.Tests.App;

/// <summary>The program's own App, on Avalonia's headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<WelriNex.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Starts the program as App does on this OS, and opens its window.</summary>
    public static async Task<(MainViewModel Main, MainWindow Window)> StartAsync()
    {
        var (provider, warning) = WelriNex.App.App.CreateProvider();
        var main = new MainViewModel(provider, warning);
        var window = new MainWindow { DataContext = main };
        window.Show();
        await main.InitializeAsync();
        Dispatcher.UIThread.RunJobs();
        return (main, window);
    }

    public static void Go(MainViewModel main, string key)
    {
        main.Nav.OfType<NavItem>().First(n => n.Key == key).SelectCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Every text the window shows, runs included.</summary>
    public static List<string> Texts(Window window) => window.GetVisualDescendants().OfType<TextBlock>()
        .Select(t => t.Inlines is { Count: > 0 } inlines ? string.Concat(inlines.OfType<Avalonia.Controls.Documents.Run>().Select(r => r.Text)) : t.Text ?? "")
        .ToList();

    /// <summary>Pumps the UI thread until the condition holds or the time runs out.</summary>
    public static async Task<bool> WaitAsync(Func<bool> condition, double seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < until)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
        return condition();
    }

    /// <summary>The checkout's root, found from the test's output folder.</summary>
    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "WelriNex.sln"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }
}
