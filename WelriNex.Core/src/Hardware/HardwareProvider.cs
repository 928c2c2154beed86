using WelriNex.Core.Model;

namespace WelriNex.Core.Hardware;

/// <summary>Kind of hardware behind a disk — maps to the same NVMe/SSD/HD badges the components card shows.</summary>
public enum DiskKind
{
    /// <summary>
    /// Declared first, so it is the zero value. A DiskKind left unset reads as Unknown rather than
    /// as a drive type the hardware never reported.
    /// </summary>
    Unknown,
    /// <summary>
    /// Hard disk drive, shown with the HD badge on the components card.
    /// </summary>
    Hdd,
    /// <summary>
    /// Solid-state drive on a SATA link, shown with the SSD badge. It is kept separate from Nvme so
    /// each kind of solid-state drive gets its own badge.
    /// </summary>
    SataSsd,
    /// <summary>
    /// New kinds belong after this one. Inserting one earlier would shift the numeric value of
    /// every kind after it.
    /// </summary>
    Nvme,
}

/// <summary>
/// Abstracts everything that reads the physical machine, so the rest of the app — grading, report,
/// tray, UI — stays hardware-agnostic. The Windows implementation (<see cref="WindowsHardwareProvider"/>)
/// wraps LibreHardwareMonitor and existing WMI/CIM and is isolated in the Windows console slice;
/// other implementations can be added later behind this same contract.
///
/// Lifecycle: construct, then call the Async methods, then <see cref="IDisposable.Dispose"/>.
/// Implementations must open their own resources lazily on use, not at construction, so a failure to
/// set a provider up becomes a per-item null result (the rest of the machine still gets identified)
/// rather than a crash at startup.
/// </summary>
public interface IHardwareProvider : IDisposable
{
    /// <summary>Human-readable provider name, for logs and "data origin" lines in the report.</summary>
    string Name { get; }

    /// <summary>True if the values come from simulated data (useful for previews and tests).</summary>
    bool IsSimulated { get; }

    /// <summary>
    /// Identifies the machine: model/brand, serial numbers, CPU, motherboard, BIOS, RAM modules (each
    /// with its real capacity/frequency/DDR generation), GPU, storage, battery, OS.
    /// Implementations must report HARDWARE-DERIVED identity facts with <see cref="ReadConfidence.Certain"/>
    /// where the source is unambiguous — the TRUTH gate (from
    /// <c>docs/product-resilience-implementation-guide.md</c>) treats high-confidence unknown-board
    /// evidence as a STOP, and fabricating identity fields artificially triggers it.
    /// </summary>
    Task<MachineInventory> IdentifyAsync(CancellationToken ct = default);

    /// <summary>
    /// A single snapshot of current sensor readings: CPU count/core/load/clock, memory in use,
    /// per-disk temperature/load/data-written/link-speed, NVMe percentage-used/spare/power-on-hours,
    /// GPU utilization/clock/temperature, motherboard health-chipset sensors, and fan RPM.
    /// Callers sample this periodically to record idle draw, CPU stress temperature/frequency, and
    /// storage writes — the same readings the existing .bat/.ps1 tools produce.
    /// </summary>
    Task<SensorSnapshot> ReadSensorsAsync(CancellationToken ct = default);
}

/// <summary>
/// One sample of the whole machine's sensors at a single moment.
/// <see cref="Readings"/> contains one <see cref="SensorReading"/> per individual value (so three
/// disks produce three <see cref="SensorKind.Data"/> readings, each tagged with its own
/// <see cref="SensorReading.Component"/>), rather than one coarse row per hardware sensor — this
/// keeps the grading and report logic simple, since each reading maps to exactly one attribute's
/// <see cref="AttributeReading.Value"/>.
/// </summary>
public sealed record SensorSnapshot(
    DateTimeOffset ReadAt,
    IReadOnlyList<SensorReading> Readings
);
