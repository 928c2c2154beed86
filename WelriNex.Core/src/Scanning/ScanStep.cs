namespace WelriNex.Core.Scanning;

/// <summary>
/// The sequence a scan runs through, in order — identical across both modes, just with optional
/// steps included or skipped (docs/product-spec.md §8). Defines which step the user-facing
/// scanning screen (docs/ui-spec.md §14) tells them it's on; AppState says nothing about this,
/// since the same phase (<see cref="AppStatus.Scanning"/>) covers every one of these steps.
/// </summary>
public enum ScanStep
{
    /// <summary>Hardware and operating system identification. Always runs.</summary>
    Identify,
    /// <summary>Sensors read at the desktop, no stress — baseline temperature, load, fan speed. Always runs.</summary>
    IdleSensors,
    /// <summary>Short CPU run — speed, clocks, load-driven heat. Always runs (both modes).</summary>
    CpuBenchmark,
    /// <summary>Full CPU stress run — heat, throttling, stability under sustained load. Full mode only.</summary>
    CpuStress,
    /// <summary>Memory consistency check — 3 passes (Quick) or 5 (Full). Both modes, different depth.</summary>
    Memory,
    /// <summary>Storage data, where the hardware exposes it (S.M.A.R.T./NVMe). Always runs.</summary>
    Disk,
    /// <summary>Deeper health read — S.M.A.R.T. detail, NVMe health used by the storage grader. Full mode only.</summary>
    Health,
    /// <summary>Assembling and displaying the result. Always runs, once every other step has finished or been skipped.</summary>
    Result,
}
