/*
 * Gathers machine facts from WMI/CIM queries and packs them, with the names and sizes the caller
 * supplies, into one MachineFacts value. Every query goes through Query, so a failing namespace or
 * class yields an empty list. The fact that depends on it then falls back to an empty, false,
 * Unknown or null value instead of throwing. The system disk lookup is cached in two static
 * fields, so Collect's two calls to SystemDisk, and any later collection, run its queries once.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using WelriNex.Core.Hardware;
using WelriNex.Core.Scanning;

namespace WelriNex.Hardware.Windows;

/// <summary>
/// Facts auxiliares ao vivo para o motor de parecer: pentes de RAM, canais de memória, disco do
/// sistema (NVMe?), estado SMART, chassi portátil e saúde da bateria. WMI/CIM no Windows; falha
/// silenciosa e parcial (campo ausente = honesto), nunca derruba a leitura de sensores.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsFacts
{
    /// <summary>
    /// Cached result of SystemDisk; meaningful only once _systemDiskRead is true.
    /// </summary>
    private static (DiskKind Kind, string Name) _systemDisk;
    private static bool _systemDiskRead;

    public static MachineFacts Collect(string cpuName, string gpuName, double? vramGb, double totalMemoryGb) =>
        new()
        {
            CpuName = cpuName,
            GpuName = gpuName,
            VramGb = vramGb,
            TotalMemoryGb = totalMemoryGb,
            MemoryModules = MemoryModules(),
            CpuMemoryChannels = Scoring.MemoryChannelsFor(cpuName),
            IsLaptop = IsLaptop(),
            SystemDiskKind = SystemDisk().Kind,
            SystemDiskName = SystemDisk().Name,
            SmartFailing = AnyDiskUnhealthy(),
            BatteryHealth = BatteryHealth(),
        };

    /// <summary>
    /// One module per Win32_PhysicalMemory row; an empty list when the query fails.
    /// </summary>
    private static IReadOnlyList<MemoryModule> MemoryModules() =>
        Query("root\\cimv2", "SELECT DeviceLocator, Capacity, ConfiguredClockSpeed, Speed FROM Win32_PhysicalMemory", o =>
        {
            var locator = o["DeviceLocator"]?.ToString() ?? "?";
            // Capacity is in bytes and is converted to GiB: 8589934592 gives 8.0; a missing
            // capacity gives 0.
            var gb = Convert.ToDouble(o["Capacity"] ?? 0) / (1024.0 * 1024.0 * 1024.0);
            // Prefers ConfiguredClockSpeed when it is positive; otherwise falls back to Speed,
            // which may itself be null.
            var mhz = ToInt(o["ConfiguredClockSpeed"]) is > 0 and var c ? c : ToInt(o["Speed"]);
            return new MemoryModule(locator, gb, mhz);
        });

    /// <summary>
    /// True when any enclosure lists any of the chassis type codes below; a missing value, or one
    /// that is not a ushort[], counts as no codes.
    /// </summary>
    private static bool IsLaptop() =>
        Query("root\\cimv2", "SELECT ChassisTypes FROM Win32_SystemEnclosure", o => o["ChassisTypes"] as ushort[] ?? [])
            .SelectMany(t => t)
            .Any(t => t is 8 or 9 or 10 or 14 or 30 or 31 or 32);

    private static (DiskKind Kind, string Name) SystemDisk()
    {
        if (_systemDiskRead) return _systemDisk;
        // Set before querying, so a failed lookup is cached too and not retried on later calls.
        _systemDiskRead = true;
        // Boot disk number, defaulting to "0" when no disk reports IsBoot or the query fails; it
        // is matched below against MSFT_PhysicalDisk.DeviceId.
        var bootNumber = Query("root\\Microsoft\\Windows\\Storage", "SELECT Number FROM MSFT_Disk WHERE IsBoot = TRUE",
            o => o["Number"]?.ToString()).FirstOrDefault() ?? "0";
        var phys = Query("root\\Microsoft\\Windows\\Storage",
            "SELECT DeviceId, FriendlyName, BusType, MediaType FROM MSFT_PhysicalDisk",
            o => (Id: o["DeviceId"]?.ToString(), Name: o["FriendlyName"]?.ToString() ?? "",
                  Bus: ToInt(o["BusType"]), Media: ToInt(o["MediaType"]))).FirstOrDefault(d => d.Id == bootNumber);
        // Bus type 17 is checked first, so such a disk is Nvme whatever its MediaType. With no
        // matching disk both values are null and the kind is Unknown.
        DiskKind kind = phys.Bus == 17 ? DiskKind.Nvme :
                        phys.Media == 3 ? DiskKind.Hdd :
                        phys.Media == 4 ? DiskKind.SataSsd : DiskKind.Unknown;
        return _systemDisk = (kind, phys.Name);
    }

    /// <summary>
    /// True if any physical disk reports health status 1 or 2; no disks or a failed query gives
    /// false.
    /// </summary>
    private static bool AnyDiskUnhealthy() =>
        Query("root\\Microsoft\\Windows\\Storage", "SELECT HealthStatus FROM MSFT_PhysicalDisk",
            o => ToInt(o["HealthStatus"])).Any(h => h is 1 or 2);

    private static double? BatteryHealth()
    {
        var full = Query("root\\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity",
            o => ToInt(o["FullChargedCapacity"])).FirstOrDefault();
        var design = Query("root\\wmi", "SELECT DesignedCapacity FROM BatteryStaticData",
            o => ToInt(o["DesignedCapacity"])).FirstOrDefault();
        // Percentage of design capacity from the first instance of each class, capped at 100. For
        // example, 45000 of 50000 gives 90 and 52000 of 50000 gives 100. The result is null when
        // either value is missing or zero.
        return full > 0 && design > 0 ? Math.Min(100.0, full!.Value * 100.0 / design!.Value) : null;
    }

    /// <summary>Consulta WMI tolerante a falha: erro/indisponibilidade = lista vazia.</summary>
    private static List<T> Query<T>(string scope, string query, Func<ManagementBaseObject, T> map)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            using var results = searcher.Get();
            // ToList runs the enumeration and map while the searcher and result collection are
            // still undisposed.
            return results.Cast<ManagementBaseObject>().Select(map).ToList();
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException)
        {
            // Only these three exception types become an empty list; any other exception
            // propagates to the caller.
            return [];
        }
    }

    /// <summary>
    /// Null stays null, so callers can tell a missing property from a zero.
    /// </summary>
    private static int? ToInt(object? v) => v is null ? null : Convert.ToInt32(v);
}
