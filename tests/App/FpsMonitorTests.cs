/*
 * Runs a headless Avalonia test of the FPS overlay page. It copies the PresentMon file from the
 * repository's stubs folder into a tools folder next to the test binaries and sets
 * WELRINEX_PRESENTMON_FPS to 50. It then starts monitoring, checks that an OverlayWindow opened
 * and that the readings fall in range, and checks that stopping closes the window. Dispose clears
 * the variable and deletes the tools folder.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using WelriNex.App.ViewModels;
using WelriNex.App.Views;
using Xunit;
using static WelriNex.Tests.App.TestApp;

namespace WelriNex.Tests.App;

[Collection("App")]
public sealed class FpsMonitorTests : IDisposable
{
    private readonly string _tools = Path.Combine(AppContext.BaseDirectory, "tools");

    [AvaloniaFact]
    public async Task OverlayShowsTheStandInGameAndItsFpsThenCloses()
    {
        Directory.CreateDirectory(_tools);
        File.Copy(Path.Combine(RepoRoot, "stubs", "presentmon", "PresentMon"), Path.Combine(_tools, "PresentMon"), overwrite: true);
        Environment.SetEnvironmentVariable("WELRINEX_PRESENTMON_FPS", "50");
        OverlayWindow? overlay = null;
        // The class handler records the overlay window when it opens. Disposing watch at the end
        // of the test removes the handler, so it does not fire during other tests.
        using var watch = Window.WindowOpenedEvent.AddClassHandler<OverlayWindow>((window, _) => overlay = window);
        var (main, _) = await StartAsync();
        Go(main, "overlay");
        var monitor = Assert.IsType<FpsMonitorViewModel>(main.CurrentPage);
        Assert.True(monitor.FpsAvailable);

        monitor.StartCommand.Execute(null);
        // Waits until the game is detected and the session clock has moved past its first second,
        // so the session averages below have samples.
        Assert.True(await WaitAsync(() => monitor.Game == "Jogo" && monitor.SessionDuration is not ("0:00" or "0:01")));

        Assert.NotNull(overlay);
        // The test accepts a range around the configured 50 rather than exactly 50.
        Assert.InRange(double.Parse(monitor.Fps), 35, 60);
        Assert.InRange(double.Parse(monitor.SessionAverage), 35, 60);
        Assert.NotEqual("—", monitor.SessionLow1);
        Assert.NotEqual("—", monitor.Cpu);
        var closed = false;
        overlay!.Closed += (_, _) => closed = true;
        monitor.StopCommand.Execute(null);
        // Closed is checked right after StopCommand with no wait, so stopping must close the
        // overlay before Execute returns.
        Assert.True(closed);
        Assert.True(monitor.IsStopped);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WELRINEX_PRESENTMON_FPS", null);
        if (Directory.Exists(_tools)) Directory.Delete(_tools, recursive: true);
    }
}
