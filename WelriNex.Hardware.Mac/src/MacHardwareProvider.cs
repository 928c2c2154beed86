/*
 * Builds a one-time hardware inventory and repeated live sensor snapshots for a Mac by running
 * command-line tools and parsing their output. IdentifyAsync turns system_profiler JSON and sysctl
 * values into components and machine facts. It also stores the CPU name, GPU name, board name and
 * total memory in fields that ReadSensorsAsync later uses to label readings and compute memory
 * percentage, so it should run before sensor reads. ReadSensorsAsync combines CPU tick deltas
 * against the previous call, temperatures and used memory from Native, and GPU and battery
 * dictionaries that Plist parses from ioreg output. Both methods run their work on the thread pool
 * through Task.Run.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Text.Json;
using WelriNex.Core.Hardware;
using WelriNex.Core.Model;

namespace WelriNex.Hardware.Mac;

/// <summary>
/// Hardware provider for macOS, using system_profiler for inventory and
/// native APIs plus ioreg for live sensors.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacHardwareProvider : IHardwareProvider
{
    /// <summary>
    /// Bytes per gibibyte, used to turn byte counts into GB figures, e.g. 17179869184 / Gb = 16.
    /// </summary>
    private const double Gb = 1024d * 1024 * 1024;

    public string Name { get; } =
        Environment.MachineName.Replace(".local", "", StringComparison.OrdinalIgnoreCase);

    public bool IsSimulated => false;

    /// <summary>
    /// Baseline for CPU load, taken at construction so that the first ReadSensorsAsync already has
    /// an earlier sample to diff against.
    /// </summary>
    private (ulong Load, ulong Total)[] _lastTicks = Native.ReadCpuTicks();
    private string _cpuName = "Processador";
    private string _gpuName = "GPU";
    private string _boardName = "Mac";
    /// <summary>
    /// Stays zero until IdentifyAsync runs, and also when hw.memsize does not parse;
    /// ReadSensorsAsync skips memory readings while it is zero.
    /// </summary>
    private ulong _totalMemory;

    public Task<MachineInventory> IdentifyAsync(CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // A single system_profiler call returns all five data types as one JSON object keyed
            // by data type name.
            using var doc = JsonDocument.Parse(Run("system_profiler",
                "SPHardwareDataType SPDisplaysDataType SPNVMeDataType SPSerialATADataType SPPowerDataType -json"));
            var root = doc.RootElement;
            var comps = new List<DetectedComponent>();

            var hw = Items(root, "SPHardwareDataType").FirstOrDefault();
            // Prefers chip_type, then cpu_type, then the sysctl brand string, then the fixed
            // default.
            _cpuName = Str(hw, "chip_type") ?? Str(hw, "cpu_type") ?? Sysctl("machdep.cpu.brand_string") ?? "Processador";
            _boardName = Str(hw, "machine_name") ?? "Mac";
            _totalMemory = ulong.TryParse(Sysctl("hw.memsize"), out var mem) ? mem : 0;
            var cores = Sysctl("hw.physicalcpu");
            var p = Sysctl("hw.perflevel0.physicalcpu");
            var e = Sysctl("hw.perflevel1.physicalcpu");
            // With a perflevel1 count the text splits the total, e.g. cores 10, p 8, e 2 gives "10
            // núcleos (8P + 2E)"; otherwise only the total is shown.
            comps.Add(new(ComponentKind.Processor, _cpuName,
                e != null ? $"{cores} núcleos ({p}P + {e}E)" : $"{cores} núcleos"));
            // The "0" format rounds to whole GB; the Facts value below keeps the unrounded figure.
            comps.Add(new(ComponentKind.Memory, $"{_totalMemory / Gb:0} GB",
                Str(hw, "chip_type") != null ? "Memória unificada" : ""));
            comps.Add(new(ComponentKind.Motherboard, _boardName, Str(hw, "machine_model") ?? ""));

            foreach (var disp in Items(root, "SPDisplaysDataType"))
            {
                // Each display entry adds its own Graphics component, but _gpuName keeps the model
                // of the last one, which Facts and the GPU load reading use.
                _gpuName = Str(disp, "sppci_model") ?? "GPU";
                var gc = Str(disp, "sppci_cores");
                comps.Add(new(ComponentKind.Graphics, _gpuName, gc != null ? $"{gc} núcleos de GPU" : ""));
            }

            var smartFail = false;
            var diskModel = "";
            var diskKind = DiskKind.Unknown;
            // NVMe controllers come first in one combined sequence, each tagged with its origin,
            // so an NVMe disk takes precedence as the system disk.
            foreach (var (dev, nvme) in Items(root, "SPNVMeDataType").Select(x => (x, true))
                             .Concat(Items(root, "SPSerialATADataType").Select(x => (x, false))))
            {
                // Controllers without an _items array of disks are skipped.
                if (!dev.TryGetProperty("_items", out var arr)) continue;
                foreach (var disk in arr.EnumerateArray())
                {
                    var smart = Str(disk, "smart_status");
                    // Any disk whose SMART status is present but neither "Verified" nor "Not
                    // Supported" sets the machine-wide flag, and nothing clears it later in the
                    // call.
                    smartFail |= smart != null && smart != "Verified" && smart != "Not Supported";
                    // Until some disk supplies a non-empty model, each disk overwrites model and
                    // kind; a SATA disk counts as HDD only when its medium type is "Rotational".
                    if (diskModel.Length == 0)
                    {
                        diskModel = Str(disk, "device_model")?.Trim() ?? "";
                        diskKind = nvme ? DiskKind.Nvme
                            : Str(disk, "spsata_medium_type") == "Rotational" ? DiskKind.Hdd : DiskKind.SataSsd;
                    }
                    // The status shown is "OK" for "Verified", otherwise the raw SMART text, or
                    // null when the disk reports none.
                    comps.Add(new(ComponentKind.Storage, Str(disk, "device_model")?.Trim() ?? Str(disk, "_name") ?? "Disco",
                        Str(disk, "size") ?? "",
                        smart == "Verified" ? "OK" : smart, smart != null ? "SMART" : null, smart == "Verified" ? "SMART sem falhas" : smart != null ? $"SMART: {smart}" : null));
                }
            }

            double? batteryHealth = null;
            // When no power entry has battery health info this yields a default JsonElement, whose
            // kind is not Object, so the desktop branch is taken.
            var power = Items(root, "SPPowerDataType").FirstOrDefault(i => i.TryGetProperty("sppower_battery_health_info", out _));
            if (power.ValueKind == JsonValueKind.Object)
            {
                var h = power.GetProperty("sppower_battery_health_info");
                // ToString accepts the cycle count whether it is a JSON number or string; "?"
                // marks it missing.
                var cycles = h.TryGetProperty("sppower_battery_cycle_count", out var cyc) ? cyc.ToString() : "?";
                var cap = Str(h, "sppower_battery_health_maximum_capacity");
                // A value such as "87%" becomes 87; an absent or unparsable value leaves
                // batteryHealth null.
                if (double.TryParse(cap?.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var capDbl))
                    batteryHealth = capDbl;
                var healthState = Str(h, "sppower_battery_health");
                // Health states not listed pass through unchanged.
                var statePt = healthState switch { "Good" => "Condição normal", "Fair" => "Condição razoável",
                    "Poor" or "Check Battery" => "Recomendado trocar", _ => healthState };
                comps.Add(new(ComponentKind.Power, "Bateria", $"{cycles} ciclos", cap, "saúde da bateria", statePt));
            }
            else
            {
                comps.Add(new(ComponentKind.Power, "Fonte interna", "sem medição direta"));
            }

            // A board name containing "MacBook Air" selects the passive-cooling entry; any other
            // gets the fan entry.
            comps.Add(_boardName.Contains("MacBook Air", StringComparison.OrdinalIgnoreCase)
                ? new(ComponentKind.Cooling, "Sem ventoinha", "refrigeração passiva", null, null, "Nada a medir neste modelo")
                : new(ComponentKind.Cooling, "Ventoinhas", "leitura via SMC ainda não implementada"));

            // TjMax is 105 for CPU names starting with "Apple" and 100 otherwise.
            return new MachineInventory(DateTimeOffset.Now, comps)
            {
                Facts = new MachineFacts
                {
                    CpuName = _cpuName,
                    GpuName = _gpuName,
                    TotalMemoryGb = _totalMemory / Gb,
                    TheoreticalBandwidthGbs = AppleBandwidth(_cpuName),
                    IsLaptop = _boardName.Contains("MacBook", StringComparison.OrdinalIgnoreCase),
                    IsMac = true,
                    SystemDiskKind = diskKind,
                    SystemDiskName = diskModel,
                    SmartFailing = smartFail,
                    BatteryHealth = batteryHealth,
                    TjMax = _cpuName.StartsWith("Apple", StringComparison.Ordinal) ? 105 : 100,
                },
            };
        }, ct);

    /// <summary>
    /// Strips "Apple " and looks up a fixed bandwidth figure, e.g. "Apple M2 Pro" gives 200; any
    /// name not listed, including Intel brand strings, gives null.
    /// </summary>
    static double? AppleBandwidth(string chip) => chip.Replace("Apple ", "") switch
    {
        "M1" => 68.25, "M1 Pro" => 200, "M1 Max" => 400, "M1 Ultra" => 800,
        "M2" => 100, "M2 Pro" => 200, "M2 Max" => 400, "M2 Ultra" => 800,
        "M3" => 100, "M3 Pro" => 150, "M3 Max" => 400, "M3 Ultra" => 819,
        "M4" => 120, "M4 Pro" => 273, "M4 Max" => 546,
        _ => null,
    };

    public Task<SensorSnapshot> ReadSensorsAsync(CancellationToken ct = default) =>
        Task.Run(() =>
        {
            var readings = new List<SensorReading>();

            var ticks = Native.ReadCpuTicks();
            // Load is computed only when the core count matches the previous sample and is
            // non-zero; otherwise this call has no CPU load.
            if (ticks.Length == _lastTicks.Length && ticks.Length > 0)
            {
                double load = 0, total = 0;
                for (var i = 0; i < ticks.Length; i++)
                {
                    // Per-core percentage from tick differences, e.g. 30 load ticks out of 120
                    // total gives 25; cores with no elapsed ticks are skipped.
                    double dLoad = ticks[i].Load - _lastTicks[i].Load;
                    double dTot = ticks[i].Total - _lastTicks[i].Total;
                    load += dLoad;
                    total += dTot;
                    if (dTot > 0) readings.Add(new(ComponentKind.Processor, _cpuName, SensorKind.Load, $"Núcleo {i + 1}", dLoad / dTot * 100));
                }
                // The total divides summed deltas, so cores weigh by their elapsed ticks, e.g.
                // 30/120 and 90/120 give 120/240 = 50; inserting at index 0 puts it before the
                // per-core readings.
                if (total > 0) readings.Insert(0, new(ComponentKind.Processor, _cpuName, SensorKind.Load, "CPU Total", load / total * 100));
            }
            // Replaced even when lengths differed, so the next call diffs against this sample.
            _lastTicks = ticks;

            var temps = Native.ReadTemperatures();
            // Sensors whose names contain "tdie" count as CPU and are reported as one maximum and
            // one average.
            var cpuTemps = temps.Where(t => t.Name.Contains("tdie", StringComparison.OrdinalIgnoreCase))
                .Select(t => t.Celsius).ToList();
            if (cpuTemps.Count > 0)
            {
                readings.Add(new(ComponentKind.Processor, _cpuName, SensorKind.Temperature, "CPU (máxima)", cpuTemps.Max()));
                readings.Add(new(ComponentKind.Processor, _cpuName, SensorKind.Temperature, "CPU (média)", cpuTemps.Average()));
            }
            // Sensors with "NAND" in their name are each reported separately under storage.
            foreach (var t in temps.Where(t => t.Name.Contains("NAND", StringComparison.OrdinalIgnoreCase)))
                readings.Add(new(ComponentKind.Storage, "SSD", SensorKind.Temperature, t.Name, t.Celsius));

            var usedBytes = Native.ReadUsedMemory();
            // Needs both a used-bytes value and the total from IdentifyAsync to give a percentage.
            if (usedBytes is { } used && _totalMemory > 0)
            {
                readings.Add(new(ComponentKind.Memory, "Memória", SensorKind.Data, "Em uso", used / Gb));
                readings.Add(new(ComponentKind.Memory, "Memória", SensorKind.Load, "Uso", used * 100.0 / _totalMemory));
            }

            // Only the first IOAccelerator entry is read, and utilization only when it is an
            // integer, which Plist returns as long.
            var gpu = Plist.Parse(Run("ioreg", "-r -c IOAccelerator -a"))
                .OfType<Dictionary<string, object>>().FirstOrDefault();
            if (gpu?.GetValueOrDefault("PerformanceStatistics") is Dictionary<string, object> ps
                && ps.GetValueOrDefault("Device Utilization %") is long du)
                readings.Add(new(ComponentKind.Graphics, _gpuName, SensorKind.Load, "GPU", du));

            var batt = Plist.Parse(Run("ioreg", "-rn AppleSmartBattery -a"))
                .OfType<Dictionary<string, object>>().FirstOrDefault();
            // Every battery reading depends on Voltage being present.
            if (batt != null)
            {
                if (Num(batt, "Voltage") is { } v)
                {
                    // Millivolts to volts, e.g. 12500 becomes 12.5.
                    var volts = v / 1000.0;
                    readings.Add(new(ComponentKind.Power, "Bateria", SensorKind.Voltage, "Tensão", volts));
                    // Amperage's sign picks the label and its magnitude is shown in amps; power is
                    // e.g. 12.5 V × -1500 mA / 1000, reported as 18.75.
                    if (Num(batt, "Amperage") is { } a)
                    {
                        readings.Add(new(ComponentKind.Power, "Bateria", SensorKind.Current,
                            a < 0 ? "Descarregando" : a > 0 ? "Carregando" : "Na tomada", Math.Abs(a) / 1000.0));
                        // Consumo da bateria: P = V * I
                        readings.Add(new(ComponentKind.Power, "Bateria", SensorKind.Power,
                            "Consumo", Math.Abs(volts * a / 1000.0)));
                    }
                    // Divided by 100, e.g. 3050 becomes 30.5.
                    if (Num(batt, "Temperature") is { } bt)
                        readings.Add(new(ComponentKind.Power, "Bateria", SensorKind.Temperature, "Bateria", bt / 100.0));
                    // CurrentCapacity is reported unchanged as the charge load.
                    if (Num(batt, "CurrentCapacity") is { } cc)
                        readings.Add(new(ComponentKind.Power, "Bateria", SensorKind.Load, "Carga", cc));
                }
            }

            return new SensorSnapshot(DateTimeOffset.Now, readings);
        }, ct);

    /// <summary>
    /// Only long and double values convert; strings, booleans and missing keys give null.
    /// </summary>
    static double? Num(Dictionary<string, object> dict, string key) => dict.GetValueOrDefault(key) switch
    {
        long l => l,
        double d => d,
        _ => null
    };

    /// <summary>
    /// A missing data type gives an empty sequence instead of failing.
    /// </summary>
    static IEnumerable<JsonElement> Items(JsonElement root, string type) =>
        root.TryGetProperty(type, out var arr) ? arr.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// Checking for an object first lets a default JsonElement, such as an empty FirstOrDefault
    /// result, yield null, since TryGetProperty on a non-object throws.
    /// </summary>
    static string? Str(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static string? Sysctl(string name)
    {
        // -n prints just the value; empty output, as for an unknown key, becomes null.
        var output = Run("sysctl", "-n " + name).Trim();
        return output.Length > 0 ? output : null;
    }

    /// <summary>
    /// Blocks until the tool exits and returns only its standard output; standard error is
    /// discarded.
    /// </summary>
    static string Run(string file, string args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(file, args)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        using var p = System.Diagnostics.Process.Start(psi)!;
        // Standard error is drained in the background and standard output is read to the end
        // before WaitForExit, so neither full pipe can block the child.
        p.BeginErrorReadLine();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>
    /// No resources are held, so there is nothing to release.
    /// </summary>
    public void Dispose() { }
}
