/*
 * Checks that ScanStore writes scan results to a folder and reads them back newest first, with
 * every field the app reads surviving the round trip. Each test instance gets its own uniquely
 * named temp folder, and Dispose deletes that folder with everything in it.
 */
using WelriNex.Core.Model;
using WelriNex.Core.Scanning;
using Xunit;

namespace WelriNex.Tests.Core;

public sealed class ScanStoreTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "welrinex-store-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(dir))
            Directory.Delete(dir, recursive: true);
    }

    /// <summary>
    /// Builds a result with one value of each nested kind: metric, cause, measurements and stress
    /// sample. This way the round trip covers them all, and only StartedAt and memoryScore vary
    /// between scans.
    /// </summary>
    private static ScanResult Scan(DateTimeOffset at, double memoryScore) => new()
    {
        StartedAt = at,
        Duration = TimeSpan.FromSeconds(75),
        Mode = ScanMode.Quick,
        MachineName = "Simulado",
        Components =
        [
            new() { Kind = ComponentKind.Processor, Model = "CPU", Score = 90, Status = HealthStatus.Ok,
                    Metrics = [new Metric("Temperatura máxima", "< 85 °C", "72 °C")] },
            new() { Kind = ComponentKind.Memory, Model = "RAM", Score = memoryScore, Status = HealthStatus.Critical,
                    Condition = ComponentCondition.Unstable, StatusLabel = "Instável" },
            new() { Kind = ComponentKind.Graphics, Model = "GPU" },
        ],
        Causes = [new ProbableCause("Erro de memória detectado", "3 palavras", 0.9, HealthStatus.Critical) { Kind = ComponentKind.Memory, Impact = 1.4 }],
        Measurements = new ScanMeasurements { MemoryErrors = 3, DiskReadMbs = 512.5 },
        Stress = [new StressSample(2, 1000, 70, null, 3.5, 100, 11.9)],
    };

    [Fact]
    public void LoadAllReturnsNewestFirstAndRoundTripsWhatTheAppReads()
    {
        var store = new ScanStore(dir);
        Assert.Empty(store.LoadAll()); // folder not created yet

        var older = Scan(new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.FromHours(-3)), 80);
        var newer = Scan(new DateTimeOffset(2025, 3, 2, 9, 30, 15, TimeSpan.FromHours(-3)), 95);
        // Saving the newer scan before the older one proves that the load order comes from
        // StartedAt, not from the order of the Save calls.
        store.Save(newer);
        store.Save(older);
        // Only two entries come back below, so this unreadable file adds nothing to the list and
        // does not make LoadAll throw.
        File.WriteAllText(Path.Combine(dir, "scan-20991231-235959.json"), "{ not json"); // skipped

        var loaded = store.LoadAll();

        Assert.Equal([newer.StartedAt, older.StartedAt], loaded.Select(s => s.StartedAt).ToList());
        var back = loaded[0];
        Assert.Equal((newer.Duration, newer.Mode, newer.MachineName), (back.Duration, back.Mode, back.MachineName));
        // Grade is compared as well, so the grade read back after loading must equal the one
        // before saving.
        Assert.Equal(newer.Components.Select(c => (c.Kind, c.Score, c.Status, c.Condition, c.StatusLabel, c.Grade)),
            back.Components.Select(c => (c.Kind, c.Score, c.Status, c.Condition, c.StatusLabel, c.Grade)));
        Assert.Equal(newer.Components[0].Metrics, back.Components[0].Metrics);
        Assert.Equal(newer.Causes, back.Causes);
        Assert.Equal(newer.Measurements, back.Measurements);
        Assert.Equal(newer.Stress, back.Stress);
        Assert.Equal(newer.Overall, back.Overall);
    }
}
