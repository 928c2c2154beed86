/*
 * Picks single CPU, board, GPU, disk and memory readings out of a SensorSnapshot by filtering on
 * component kind, sensor kind and name fragments. Each selector returns null when no reading fits.
 * The CPU temperature, power and load selectors go through Pick, which tries name fragments in
 * priority order and then falls back to any reading of that kind.
 */
namespace WelriNex.Core.Scanning;

using WelriNex.Core.Hardware;
using WelriNex.Core.Model;

/// <summary>Seletor de leituras — aceita rótulos alternativos de cada sensor.</summary>
public static class Sensors
{
    /// <summary>
    /// Fragment order sets priority: if any name contains "Package", "Tctl" is never consulted, and
    /// the highest value among the "Package" matches wins.
    /// </summary>
    public static double? CpuTemp(SensorSnapshot s) => Pick(s, ComponentKind.Processor, SensorKind.Temperature,
        new[] { "Package", "máxima", "Tctl", "Tdie", "Core Max" }, max: true);

    public static double? CpuPower(SensorSnapshot s) => Pick(s, ComponentKind.Processor, SensorKind.Power,
        new[] { "Package", "CPU" }, max: true);

    public static double? CpuClock(SensorSnapshot s)
    {
        // Readings named with "Bus" are left out so that only core clocks are averaged; cores at
        // 4000 and 4200 give 4100.
        var clocks = s.Readings.Where(r => r.Kind == ComponentKind.Processor && r.Sensor == SensorKind.Clock
                                           && !r.Name.Contains("Bus", StringComparison.OrdinalIgnoreCase))
                             .Select(r => r.Value).ToList();
        return clocks.Count > 0 ? clocks.Average() : null;
    }

    public static double? CpuLoad(SensorSnapshot s) => Pick(s, ComponentKind.Processor, SensorKind.Load,
        new[] { "Total" }, max: false);

    /// <summary>
    /// Takes the first reading whose name contains "12" and whose value lies strictly between 9 and
    /// 15, so a reading outside that band is skipped.
    /// </summary>
    public static double? Volt12(SensorSnapshot s) =>
        s.Readings.FirstOrDefault(r => r.Sensor == SensorKind.Voltage
                                       && r.Kind is ComponentKind.Motherboard or ComponentKind.Power
                                       && r.Name.Contains("12", StringComparison.Ordinal) && r.Value > 9 && r.Value < 15)?.Value;

    /// <summary>
    /// Casting to double? makes Max return null on an empty sequence instead of throwing.
    /// </summary>
    public static double? VrmTemp(SensorSnapshot s) =>
        s.Readings.Where(r => r.Kind == ComponentKind.Motherboard && r.Sensor == SensorKind.Temperature
                               && (r.Name.Contains("VRM", StringComparison.OrdinalIgnoreCase)
                                   || r.Name.Contains("MOS", StringComparison.OrdinalIgnoreCase)))
                 .Select(r => (double?)r.Value).Max();

    public static double? GpuTemp(SensorSnapshot s) =>
        s.Readings.Where(r => r.Kind == ComponentKind.Graphics && r.Sensor == SensorKind.Temperature)
                 .Select(r => (double?)r.Value).Max();

    public static double? DiskTemp(SensorSnapshot s) =>
        s.Readings.Where(r => r.Kind == ComponentKind.Storage && r.Sensor == SensorKind.Temperature)
                 .Select(r => (double?)r.Value).Max();

    public static double? MemoryUsedPercent(SensorSnapshot s) =>
        s.Readings.FirstOrDefault(r => r.Kind == ComponentKind.Memory && r.Sensor == SensorKind.Load)?.Value;

    private static double? Pick(SensorSnapshot s, ComponentKind kind, SensorKind sensor, string[] preferred, bool max)
    {
        var all = s.Readings.Where(r => r.Kind == kind && r.Sensor == sensor).ToList();
        if (all.Count == 0) return null;
        foreach (var name in preferred)
        {
            var match = all.Where(r => r.Name.Contains(name, StringComparison.OrdinalIgnoreCase)).ToList();
            // With max false, the first match in snapshot order is returned.
            if (match.Count > 0) return max ? match.Max(r => r.Value) : match[0].Value;
        }
        return max ? all.Max(r => r.Value) : all[0].Value;
    }
}
