namespace WelriNex.Core.Hardware;

/// <summary>
/// What kind of thing a sensor reading is measuring — mirrors LibreHardwareMonitor's own sensor
/// type names so the Windows provider can translate them directly without guessing.
/// </summary>
public enum SensorKind
{
    /// <summary>
    /// Names mirror LibreHardwareMonitor's sensor types, so renaming a member breaks the direct
    /// translation the Windows provider makes.
    /// </summary>
    Temperature,
    Load,
    Clock,
    Power,
    Voltage,
    Current,
    Fan,
    /// <summary>
    /// Cumulative counters, mostly storage — total data written (LibreHardwareMonitor reports this
    /// as "Data Written"), among others. Kept apart from <see cref="Other"/> so the storage grader
    /// can find the write-volume signal by kind rather than by guessing report-row index.
    /// </summary>
    Data,
    Other,
}
