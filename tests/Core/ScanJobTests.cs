/*
 * Runs a quick scan end to end on the simulated provider. It checks that the result keeps the
 * identified inventory's kinds in the same order and count, grades every tested part and yields an
 * overall score.
 */
using WelriNex.Core.Model;
using WelriNex.Core.Scanning;
using WelriNex.Core.Simulation;
using Xunit;

namespace WelriNex.Tests.Core;

public class ScanJobTests
{
    [Fact]
    public async Task QuickScanGradesEveryTestedPartAndTheMachine()
    {
        // The provider is disposable, so the using declaration disposes it when the test ends.
        using var provider = new SimulatedHardwareProvider();
        var inventory = await provider.IdentifyAsync(TestContext.Current.CancellationToken);

        var result = await new ScanEngine(provider).RunAsync(new ScanOptions(ScanMode.Quick), ct: TestContext.Current.CancellationToken);

        Assert.Equal(inventory.Components.Select(c => c.Kind), result.Components.Select(c => c.Kind));
        // By design the GPU (no GPU benchmark yet) and non-system disks are listed but not tested.
        Assert.Equal([ComponentKind.Graphics, ComponentKind.Storage],
            result.Components.Where(c => c.Grade is null).Select(c => c.Kind));
        Assert.NotNull(result.Overall);
    }
}
