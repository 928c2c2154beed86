namespace WelriNex.Core.Scanning;

/// <summary>
/// The choice the user makes up front (docs/product-spec.md §7) — not a result of the scan.
/// This enum is the single canonical definition both sides (presentation, Windows console) share.
/// </summary>
public enum ScanMode
{
    /// <summary>Fast: identification, idle sensors, a short CPU benchmark, current readings. Under ~3-5 min.</summary>
    Quick,
    /// <summary>Complete: everything Quick does, plus full CPU stress, repeated memory checks, health read. Under ~10 min.</summary>
    Full,
}
