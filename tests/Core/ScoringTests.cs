/*
 * Covers Scoring.Build, which turns a MachineInventory and its ScanMeasurements into graded
 * ComponentResults and a ranked list of ProbableCauses. The Build helper makes one detected
 * component per requested kind, names each model by kind and index and attaches the given
 * MachineFacts. It returns the causes through an out parameter. Each test then checks the scores,
 * statuses, conditions and causes for a kind.
 */
using WelriNex.Core.Grading;
using WelriNex.Core.Hardware;
using WelriNex.Core.Model;
using WelriNex.Core.Scanning;
using Xunit;

namespace WelriNex.Tests.Core;

public class ScoringTests
{
    private static IReadOnlyList<ComponentResult> Build(MachineFacts facts, ScanMeasurements m, out IReadOnlyList<ProbableCause> causes,
        params ComponentKind[] kinds)
    {
        var inventory = new MachineInventory(DateTimeOffset.Now,
            kinds.Select((k, i) => new DetectedComponent(k, $"{k} {i}")).ToList()) { Facts = facts };
        (var components, causes) = Scoring.Build(inventory, m);
        return components;
    }

    [Fact]
    public void OnlyTheFirstDiskIsScoredAsSystemDisk()
    {
        // SATA SSD expected at 450 MB/s: 300 MB/s → 66.7 → 67, Warning band.
        var parts = Build(new MachineFacts { SystemDiskKind = DiskKind.SataSsd }, new ScanMeasurements { DiskReadMbs = 300 },
            out var causes, ComponentKind.Storage, ComponentKind.Storage);

        Assert.Equal(67, parts[0].Score);
        Assert.Equal(HealthStatus.Warning, parts[0].Status);
        Assert.Null(parts[1].Score);
        Assert.Equal(HealthStatus.NotTested, parts[1].Status);
        // A Warning-band score of 67 raises no cause on its own.
        Assert.Empty(causes);
    }

    [Fact]
    public void SmartFailureIsPhysicalDefect_CausesRankedByConfidenceWithImpact()
    {
        // NVMe expected at 1500 MB/s: 600 MB/s scores 40 → slow-disk cause too.
        var parts = Build(new MachineFacts { SystemDiskKind = DiskKind.Nvme, SmartFailing = true },
            new ScanMeasurements { DiskReadMbs = 600 }, out var causes, ComponentKind.Storage);

        Assert.Equal(40, parts[0].Score);
        Assert.Equal(ComponentCondition.PhysicalDefect, parts[0].Condition);
        Assert.Equal(HealthStatus.Critical, parts[0].Status);
        // The score alone would grade D, since 40 is the D floor, but the physical defect forces
        // E.
        Assert.Equal(Grade.E, parts[0].Grade);
        // Impact = (100 − 40) × 0.12 × confidence.
        Assert.Equal([("Disco com falha no SMART", 6.8), ("Disco abaixo da velocidade do tipo", 4.3)],
            causes.Select(c => (c.Title, c.Impact!.Value)).ToList());
    }

    [Theory]
    [InlineData(88.0, 12.1, 11.0, 91.0, false)]   // laptop: battery wins over the rail, 85 + 8 × 0.75
    [InlineData(70.0, null, null, 70.0, true)]    // worn battery: raw value + cause
    [InlineData(null, 12.1, 11.7, 72.0, false)]   // desktop: 3.33% sag → 100 − 2.33 × 12
    [InlineData(null, 12.0, 11.0, 20.0, true)]    // 8.3% sag, under 11.4 V: floor 20 + cause
    [InlineData(null, null, null, null, false)]   // neither: untested
    public void PowerUsesBatteryOnLaptopAndTheTwelveVoltRailOnDesktop(double? battery, double? idle, double? loaded,
        double? expectedScore, bool expectCause)
    {
        var parts = Build(new MachineFacts { BatteryHealth = battery },
            new ScanMeasurements { Volt12Idle = idle, Volt12Min = loaded }, out var causes, ComponentKind.Power);

        // In the laptop row the battery value decides the score although rail values are present.
        // In the sag rows a 0.4 V drop is 3.33% of 12 V, and the formula in the comment takes 12
        // points for each percent past the first.
        Assert.Equal(expectedScore, parts[0].Score);
        Assert.Equal(expectCause, causes.Any(c => c.Kind == ComponentKind.Power));
    }

    [Fact]
    public void MemoryErrorsMarkUnstableEvenWithFullBandwidth()
    {
        // 60% of the 51.2 GB/s theoretical (30.7) already scores 100.
        var measured = new ScanMeasurements { MemoryBandwidthGbs = 40, ExpectedBandwidthGbs = 51.2, MemoryTestedMb = 384 };
        var clean = Build(new MachineFacts(), measured, out var cleanCauses, ComponentKind.Memory)[0];
        // The with expression copies the same measurements and changes only the error count, so
        // any difference between the two parts comes from the errors.
        var faulty = Build(new MachineFacts(), measured with { MemoryErrors = 3 }, out var causes, ComponentKind.Memory)[0];

        Assert.Equal((100.0, ComponentCondition.Normal, Grade.SS), (clean.Score!.Value, clean.Condition, clean.Grade!.Value));
        Assert.Empty(cleanCauses);
        // Bandwidth still scores 100, but the errors mark the part unstable and Critical, and its
        // grade is held to D.
        Assert.Equal((100.0, ComponentCondition.Unstable, HealthStatus.Critical, "Instável", Grade.D),
            (faulty.Score!.Value, faulty.Condition, faulty.Status, faulty.StatusLabel, faulty.Grade!.Value));
        Assert.Equal("Erro de memória detectado", Assert.Single(causes).Title);
    }

    [Theory]
    [InlineData("Intel Core i9-10900K", 2)]
    [InlineData("Intel Core i9-10980XE", 4)]
    [InlineData("Intel Core i7-6820HQ", 2)]
    [InlineData("Intel Core i7-5820K", 4)]
    public void MemoryChannelsCountOnlyQuadChannelParts(string cpu, int expected) =>
        Assert.Equal(expected, Scoring.MemoryChannelsFor(cpu));
}
