using WelriNex.Core.Model;

namespace WelriNex.Core.Hardware;

// Um componente detectado: uma linha por componente.
public sealed record DetectedComponent(
    ComponentKind Kind,
    string Name,
    string Detail = "",
    string? Headline = null,
    string? HeadlineCaption = null,
    string? Note = null
);

/// <summary>Inventário completo de hardware, com a data da detecção e os componentes encontrados.</summary>
public sealed record MachineInventory(
    DateTimeOffset DetectedAt,
    IReadOnlyList<DetectedComponent> Components
)
{
    /// <summary>
    /// Defaults to an empty MachineFacts, so Facts is never null unless a caller sets it to null.
    /// </summary>
    public MachineFacts Facts { get; init; } = new();
}

// Um módulo de memória RAM.
public sealed record MemoryModule(
    string Slot,
    double SizeGb,
    int? SpeedMts
);

// Fatos resumidos da máquina.
public sealed record MachineFacts
{
    public string CpuName { get; init; } = "";
    public string GpuName { get; init; } = "";
    /// <summary>
    /// Nullable facts stay null until set, which keeps "unknown" apart from a real zero;
    /// TotalMemoryGb instead defaults to 0.
    /// </summary>
    public double? VramGb { get; init; }
    public double TotalMemoryGb { get; init; }
    /// <summary>
    /// Starts as an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<MemoryModule> MemoryModules { get; init; } = [];
    public int? CpuMemoryChannels { get; init; }
    public double? TheoreticalBandwidthGbs { get; init; }
    public bool IsLaptop { get; init; }
    public bool IsMac { get; init; }
    public DiskKind SystemDiskKind { get; init; }
    public string SystemDiskName { get; init; } = "";
    public bool SmartFailing { get; init; }
    public double? BatteryHealth { get; init; }
    public double? TjMax { get; init; }
}
