/*
 * Drives the headless Avalonia app through its shell. Each test starts the app with StartAsync,
 * which returns the main view model and its window, and may navigate with Go by a nav key. It then
 * checks the visual tree and the view models against SimulatedHardwareProvider.SampleScan(). The
 * app opens on that sample scan, so every expected value is read from Sample rather than written
 * out.
 */
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using WelriNex.App.Controls;
using WelriNex.App.ViewModels;
using WelriNex.App.Views;
using WelriNex.Core.Model;
using WelriNex.Core.Simulation;
using Xunit;
using static WelriNex.Tests.App.TestApp;

namespace WelriNex.Tests.App;

/// <summary>
/// Tests in one xUnit collection never run in parallel with each other, so these UI tests run one
/// at a time with the rest of the App collection.
/// </summary>
[Collection("App")]
public class ShellTests
{
    private static readonly ScanResult Sample = SimulatedHardwareProvider.SampleScan();

    [AvaloniaFact]
    public async Task StartOpensNavigationAndOverviewWithTheSampleGrade()
    {
        var (main, window) = await StartAsync();

        Assert.Single(window.GetVisualDescendants().OfType<OverviewView>());
        // Single with this predicate proves the overall grade is the only badge drawn at Huge
        // size, which sets it apart from the per-part badges.
        var badge = window.GetVisualDescendants().OfType<GradeBadge>().Single(b => b.Size == GradeBadgeSize.Huge);
        Assert.Equal(Sample.Overall!.Grade, badge.Grade);
        // The nav dot of each kind is its worst graded part.
        Assert.Equal(Sample.Components.Where(c => c.Kind == ComponentKind.Processor).Min(c => c.Grade),
            main.Nav.OfType<NavItem>().First(n => n.Key == "cpu").Grade);
    }

    [AvaloniaFact]
    public async Task ComponentPageListsItsKindsPartsAndCauses()
    {
        var (main, window) = await StartAsync();
        Go(main, "cpu");

        Assert.Single(window.GetVisualDescendants().OfType<ComponentDetailView>());
        var texts = Texts(window);
        var cpu = Sample.Components.Single(c => c.Kind == ComponentKind.Processor);
        Assert.Contains(cpu.Model, texts);
        Assert.Contains(Sample.Causes.First(c => c.Kind == ComponentKind.Processor).Title, texts);
        // The page shows only its own kind, so a memory model must not appear on the processor
        // page.
        Assert.DoesNotContain(Sample.Components.First(c => c.Kind == ComponentKind.Memory).Model, texts);
    }

    [AvaloniaFact]
    public async Task ResultPageShowsMachineGradeAndPartScores()
    {
        var (main, window) = await StartAsync();
        Go(main, "result");

        var result = Assert.IsType<ResultViewModel>(main.CurrentPage);
        var texts = Texts(window);
        Assert.Contains(Sample.Overall!.Grade.ToString(), texts);
        // There is one part score per ComponentKind value, including kinds the sample left
        // unscored.
        Assert.Equal(Enum.GetValues<ComponentKind>().Length, result.PartScores.Count);
        var memory = Sample.Components.Single(c => c.Kind == ComponentKind.Memory);
        Assert.Contains(result.PartScores, p => p.Score == memory.Score && texts.Contains(p.ScoreText));
    }
}
