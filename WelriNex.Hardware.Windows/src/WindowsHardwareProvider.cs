/*
 * Exposes live hardware through LibreHardwareMonitor's Computer, opened once in the constructor
 * with every listed component group enabled and closed in Dispose. Both public reads run under one
 * semaphore on a thread-pool thread. Each first refreshes all hardware and nested sub-hardware
 * through UpdateVisitor, then walks Computer.Hardware. IdentifyAsync turns each classified device
 * into a DetectedComponent and attaches WindowsFacts built from the CPU, GPU, VRAM and memory
 * totals it reads. ReadSensorsAsync flattens each sensor value into a SensorReading. Hardware
 * types without a ComponentKind and sensor types without a SensorKind are left out.
 */
using System.Runtime.Versioning;
using LibreHardwareMonitor.Hardware;
using WelriNex.Core.Hardware;
using WelriNex.Core.Model;

namespace WelriNex.Hardware.Windows;

/// <summary>
/// Provedor real no Windows, sobre LibreHardwareMonitorLib: temperatura, clock, carga, potência,
/// tensão, corrente e ventoinha por componente. Onde não houver leitura direta, o sensor
/// simplesmente não existe — nada é inventado.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsHardwareProvider : IHardwareProvider, IDisposable
{
    private readonly Computer _computer;
    private readonly UpdateVisitor _updater = new();
    /// <summary>
    /// Single-slot semaphore that serializes every use of _computer, which both reads mutate by
    /// updating hardware.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public WindowsHardwareProvider()
    {
        _computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = true,
            IsMotherboardEnabled = true,
            IsStorageEnabled = true,
            IsControllerEnabled = true,
            IsPsuEnabled = true,
        };
        // Must happen before any Accept call; Dispose closes it again.
        _computer.Open();
    }

    /// <summary>
    /// Host machine name, not a hardware name.
    /// </summary>
    public string Name => Environment.MachineName;
    /// <summary>
    /// Always false, so consumers treat these readings as real.
    /// </summary>
    public bool IsSimulated => false;

    public Task<MachineInventory> IdentifyAsync(CancellationToken ct = default) => Locked(() =>
    {
        _computer.Accept(_updater);
        var parts = new List<DetectedComponent>();
        foreach (var hw in _computer.Hardware)
        {
            // Hardware that Classify does not map is left out of the inventory.
            if (Classify(hw.HardwareType) is not { } kind) continue;
            parts.Add(new DetectedComponent(kind, NameOf(hw), DetailOf(hw)));

            // Ventoinhas da placa-mãe: só as que estão girando, nada inventado.
            if (hw.HardwareType == HardwareType.Motherboard)
            {
                // Counts fan sensors on the board and all nested sub-hardware whose value is above
                // zero; null readings are not counted.
                var fans = AllSensors(hw).Count(s => s.SensorType == SensorType.Fan && s.Value is > 0);
                if (fans > 0)
                    parts.Add(new DetectedComponent(ComponentKind.Cooling, $"{fans} ventoinha(s)", "lidas pela placa-mãe"));
            }
        }

        // Fonte sem sensor próprio: classe reconhecida, sem leitura direta.
        if (parts.All(p => p.Kind != ComponentKind.Power))
            parts.Add(new DetectedComponent(ComponentKind.Power, "Sem medição direta", "leitura via placa"));
        // The CPU is the first Cpu-typed hardware. An NVIDIA or AMD GPU is preferred over an Intel
        // one, taking the first found in each group.
        var cpu = _computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Cpu);
        var gpu = _computer.Hardware.FirstOrDefault(h => h.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd)
                  ?? _computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.GpuIntel);
        // Value in megabytes; null when there is no GPU or no sensor by that name, and the null
        // carries through the division into VramGb.
        var vramMb = gpu?.Sensors.FirstOrDefault(s => s.SensorType == SensorType.SmallData && s.Name == "GPU Memory Total")?.Value;
        var memory = _computer.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.Memory);
        // Sums every Data sensor named "Memory ..." on the memory hardware itself; 0 when no
        // memory hardware exists.
        var totalMemGb = memory is null ? 0f : memory.Sensors
            .Where(s => s.SensorType == SensorType.Data && s.Name.StartsWith("Memory ", StringComparison.Ordinal))
            .Sum(s => s.Value ?? 0f);

        // OrderBy is stable, so components of the same kind keep their discovery order.
        return new MachineInventory(DateTimeOffset.Now, parts.OrderBy(p => p.Kind).ToList())
        {
            Facts = WindowsFacts.Collect(cpu is null ? "" : NameOf(cpu), gpu is null ? "" : NameOf(gpu), vramMb / 1024.0, totalMemGb)
        };
    }, ct);

    public Task<SensorSnapshot> ReadSensorsAsync(CancellationToken ct = default) => Locked(() =>
    {
        _computer.Accept(_updater);
        var readings = new List<SensorReading>();
        foreach (var hw in _computer.Hardware)
        {
            var kind = Classify(hw.HardwareType);
            if (kind is null) continue;

            foreach (var s in AllSensors(hw))
            {
                // Sensors with no value or a NaN value produce no reading.
                if (s.Value is not { } raw || float.IsNaN(raw)) continue;
                var mapped = Map(s.SensorType);
                // Sensor types that Map does not list are dropped here.
                if (mapped == SensorKind.Other) continue;
                // Ventoinha lida pela placa-mãe vai para o bucket de ventoinhas.
                var reportKind = hw.HardwareType == HardwareType.Motherboard && mapped == SensorKind.Fan
                    ? ComponentKind.Cooling
                    : kind.Value;
                // The component name is that of the top-level hardware, even for sensors found in
                // sub-hardware.
                readings.Add(new SensorReading(reportKind, NameOf(hw), mapped, s.Name, raw));
            }
        }
        return new SensorSnapshot(DateTimeOffset.Now, readings);
    }, ct);

    /// <summary>
    /// If ct fires while waiting, WaitAsync throws before the semaphore is taken, so the finally
    /// only runs after a successful acquire. Task.Run observes ct only before work starts; once
    /// started, work runs to completion.
    /// </summary>
    private async Task<T> Locked<T>(Func<T> work, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            return await Task.Run(work, ct);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>SubHardware pode aninhar mais de um nível (ex.: SuperIO dentro do motherboard).</summary>
    private static IEnumerable<ISensor> AllSensors(IHardware hw) =>
        hw.Sensors.Concat(hw.SubHardware.SelectMany(AllSensors));

    private static string NameOf(IHardware hw) => hw.Name.Trim();

    /// <summary>
    /// Detalhe honesto por classe, sem inventar valor quando o sensor não expõe: CPU conta de
    /// núcleos; RAM, capacidade total; os demais ficam vazios em vez de exibir número falso.
    /// </summary>
    private static string DetailOf(IHardware hw) => hw.HardwareType switch
    {
        HardwareType.Cpu => $"{hw.Sensors.Count(s => s.SensorType == SensorType.Load && s.Name.StartsWith("CPU Core #", StringComparison.Ordinal))} threads",
        HardwareType.Memory => hw.Sensors.Where(s => s.SensorType == SensorType.Data && s.Name.StartsWith("Memory ", StringComparison.Ordinal))
            .Sum(s => s.Value ?? 0f) is > 0 and var gb ? $"{gb:0} GB" : "",
        _ => "",
    };

    private sealed class UpdateVisitor : IVisitor
    {
        /// <summary>
        /// Hands each hardware of the computer to this visitor.
        /// </summary>
        public void VisitComputer(IComputer computer) => computer.Traverse(this);
        public void VisitHardware(IHardware hardware)
        {
            // A parent is updated before its children. Sensor and parameter visits do nothing
            // because refreshing hardware is all that is needed.
            hardware.Update();
            // Recursion reaches sub-hardware at any depth, the same depth AllSensors reads.
            foreach (var sub in hardware.SubHardware) sub.Accept(this);
        }
        public void VisitSensor(ISensor sensor) { }
        public void VisitParameter(IParameter parameter) { }
    }

    /// <summary>
    /// Unlisted types give null and are skipped in both reads.
    /// </summary>
    private static ComponentKind? Classify(HardwareType type) => type switch
    {
        HardwareType.Cpu => ComponentKind.Processor,
        HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => ComponentKind.Graphics,
        HardwareType.Memory => ComponentKind.Memory,
        HardwareType.Storage => ComponentKind.Storage,
        HardwareType.Motherboard => ComponentKind.Motherboard,
        HardwareType.Psu => ComponentKind.Power,
        HardwareType.Cooler => ComponentKind.Cooling,
        _ => null,
    };

    /// <summary>
    /// Data sensors are reported as Data; any other unlisted type becomes Other and is dropped.
    /// </summary>
    private static SensorKind Map(SensorType type) => type switch
    {
        SensorType.Temperature => SensorKind.Temperature,
        SensorType.Clock => SensorKind.Clock,
        SensorType.Load => SensorKind.Load,
        SensorType.Fan => SensorKind.Fan,
        SensorType.Power => SensorKind.Power,
        SensorType.Voltage => SensorKind.Voltage,
        SensorType.Current => SensorKind.Current,
        SensorType.Data => SensorKind.Data,
        _ => SensorKind.Other,
    };

    /// <summary>
    /// Closes the Computer opened in the constructor and disposes the semaphore.
    /// </summary>
    public void Dispose()
    {
        _computer.Close();
        _lock.Dispose();
    }
}
