using WelriNex.Core.Model;

namespace WelriNex.Core.Scanning;

/// <summary>
/// The flat numbers behind a scan: benchmark scores and ratios pre-aggregated for diagnosis,
/// plus the sensor (peak values) and load readings (idle vs loaded).
/// </summary>
public sealed record ScanMeasurements
{
    public double? CpuSingleScore { get; init; }
    public double? CpuMultiScore { get; init; }

    /// <summary>Ratio of the multi-core run to the single-core run. &lt;1 means cores lose
    /// ground as thermals kick in.</summary>
    public double? SustainedRatio { get; init; }

    public double? MaxCpuTemp { get; init; }

    /// <summary>Coolest CPU package temperature observed during the run — floor of the
    /// thermal curve, paired with <see cref="MaxCpuTemp"/> to read the swing.</summary>
    public double? IdleCpuTemp { get; init; }

    public double? MaxCpuPower { get; init; }

    /// <summary>Measured memory bandwidth in GB/s.</summary>
    public double? MemoryBandwidthGbs { get; init; }

    /// <summary>Expected memory bandwidth in GB/s, compared against
    /// <see cref="MemoryBandwidthGbs"/>.</summary>
    public double? ExpectedBandwidthGbs { get; init; }

    public long MemoryErrors { get; init; }
    public int MemoryTestedMb { get; init; }

    public double? DiskWriteMbs { get; init; }
    public double? DiskReadMbs { get; init; }

    public double? MemoryUsedPercentIdle { get; init; }

    public double? Volt12Idle { get; init; }
    public double? Volt12Min { get; init; }

    public double? MaxVrmTemp { get; init; }
    public double? MaxGpuTemp { get; init; }
    public double? MaxDiskTemp { get; init; }
}

/// <summary>
/// Persists and loads scan JSON under <c>%APPDATA%\WelriNexScanner\scans</c>.
/// </summary>
public sealed class ScanStore
{
    /// <summary>
    /// Enums are written by name, so renaming an enum member makes older files fail with
    /// JsonException, and LoadAll then skips them.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    private string dir;

    public ScanStore(string directory)
    {
        dir = directory;
    }

    /// <summary>The default store under the user's application data folder.</summary>
    public static ScanStore Default => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelriNexScanner", "scans"));

    /// <summary>Writes <paramref name="scan"/> to disk and returns the file path.</summary>
    public string Save(ScanResult scan)
    {
        Directory.CreateDirectory(dir);
        // The stamp has one-second resolution, so two scans started in the same second get one
        // path and the later save replaces the earlier file.
        string path = Path.Combine(dir, $"scan-{scan.StartedAt:yyyyMMdd-HHmmss}.json");
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(scan, Json));
        return path;
    }

    /// <summary>
    /// Every scan in the folder, newest first. Filenames embed a sortable timestamp
    /// (<c>scan-yyyyMMdd-HHmmss.json</c>) so a reverse sort is recency order. A file
    /// that fails to parse is skipped.
    /// </summary>
    public IReadOnlyList<ScanResult> LoadAll()
    {
        if (!Directory.Exists(dir))
        {
            // A missing folder gives an empty list rather than an error, so LoadLatest returns
            // null.
            return new List<ScanResult>();
        }

        // The zero-padded fixed-width stamp makes a descending sort on the path match
        // newest-first. OfType drops the nulls from TryLoad.
        return Directory.GetFiles(dir, "scan-*.json")
            .OrderByDescending(p => p)
            .Select(TryLoad)
            .OfType<ScanResult>()
            .ToList();
    }

    /// <summary>The most recent saved scan, or null when the folder holds none.</summary>
    public ScanResult? LoadLatest() => LoadAll().FirstOrDefault();

    private static ScanResult? TryLoad(string path)
    {
        // Only JSON and IO errors count as unreadable; any other exception still propagates. A
        // file holding just null also comes back null.
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<ScanResult>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException)
        {
            return null;
        }
    }
}
