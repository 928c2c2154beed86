using System.Diagnostics;
using WelriNex.Core.Hardware;
using WelriNex.Core.Model;
using WelriNex.Core.Scanning;

namespace WelriNex.Core.Simulation;

/// <summary>
/// Provedor simulado, usado nos sistemas que não têm provedor de hardware (Linux, por exemplo): um
/// desktop de médio porte fixo, com sensores que acompanham o uso real de CPU deste processo, para
/// a interface e o scan rodarem de ponta a ponta. <see cref="SampleScan"/> é o resultado de exemplo
/// determinístico mostrado ao abrir o app.
/// </summary>
public sealed class SimulatedHardwareProvider : IHardwareProvider
{
    private const string SimulatedName = "Simulado";
    private const string Cpu = "AMD Ryzen 5 5600X 6-Core Processor";
    private const string Gpu = "NVIDIA GeForce RTX 3060";
    private const string Board = "ASUS TUF GAMING B550M-PLUS";
    private const string SystemDisk = "Kingston NV2 1TB";
    private const string DataDisk = "Seagate BarraCuda ST2000DM008";
    private const double MemoryGb = 16;
    private const double Gb = 1024d * 1024 * 1024;

    /// <summary>
    /// Guards the load state below; the scan reads from its stress thread while the UI polls.
    /// </summary>
    private readonly object _gate = new();
    private long _lastAt = Stopwatch.GetTimestamp();
    private TimeSpan _lastCpu = ProcessCpuTime();
    /// <summary>
    /// Load of this process, 0..1: as last measured, smoothed over ~1.5 s (power, clock, 12 V) and
    /// over ~12 s (heat), so a stress run draws a curve instead of a step.
    /// </summary>
    private double _load, _fast, _heat;

    public string Name => SimulatedName;
    public bool IsSimulated => true;

    public Task<MachineInventory> IdentifyAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Inventory(DateTimeOffset.Now));
    }

    public Task<SensorSnapshot> ReadSensorsAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var (load, fast, heat) = Sample();
        double used = Math.Min(MemoryGb * 0.95, 5.4 + Environment.WorkingSet / Gb);
        double clock = 2950 + 1500 * fast - 60 * heat;

        var readings = new List<SensorReading>
        {
            new(ComponentKind.Processor, Cpu, SensorKind.Temperature, "Core (Tctl/Tdie)", 36 + 36 * heat),
            new(ComponentKind.Processor, Cpu, SensorKind.Power, "Package", 24 + 52 * fast),
            new(ComponentKind.Processor, Cpu, SensorKind.Load, "CPU Total", 100 * load),
            new(ComponentKind.Motherboard, Board, SensorKind.Voltage, "+12V", 12.096 - 0.084 * fast),
            new(ComponentKind.Motherboard, Board, SensorKind.Temperature, "VRM MOS", 38 + 30 * heat),
            new(ComponentKind.Graphics, Gpu, SensorKind.Load, "GPU Core", 3 + 4 * fast),
            new(ComponentKind.Graphics, Gpu, SensorKind.Temperature, "GPU Core", 40 + 6 * heat),
            new(ComponentKind.Storage, SystemDisk, SensorKind.Temperature, "Temperature", 38 + 7 * heat),
            new(ComponentKind.Storage, DataDisk, SensorKind.Temperature, "Temperature", 33 + 3 * heat),
            // Memory Used must stay the first Data reading: the FPS overlay shows the first one.
            new(ComponentKind.Memory, "Memória", SensorKind.Load, "Memory", used / MemoryGb * 100),
            new(ComponentKind.Memory, "Memória", SensorKind.Data, "Memory Used", used),
            new(ComponentKind.Cooling, Board, SensorKind.Fan, "CPU Fan", 620 + 900 * heat),
        };
        for (var core = 1; core <= 6; core++)
            readings.Add(new(ComponentKind.Processor, Cpu, SensorKind.Clock, $"Core #{core}", clock - 15 * core));
        return Task.FromResult(new SensorSnapshot(DateTimeOffset.Now, readings));
    }

    /// <summary>
    /// CPU time this process used since the previous call, over wall time and logical processors.
    /// Calls closer than 50 ms apart reuse the last values, which would otherwise be mostly noise.
    /// </summary>
    private (double Load, double Fast, double Heat) Sample()
    {
        lock (_gate)
        {
            long now = Stopwatch.GetTimestamp();
            double dt = Stopwatch.GetElapsedTime(_lastAt, now).TotalSeconds;
            if (dt >= 0.05)
            {
                TimeSpan cpu = ProcessCpuTime();
                _load = Math.Clamp((cpu - _lastCpu).TotalSeconds / dt / Environment.ProcessorCount, 0, 1);
                _fast += (_load - _fast) * (1 - Math.Exp(-dt / 1.5));
                _heat += (_load - _heat) * (1 - Math.Exp(-dt / 12));
                (_lastAt, _lastCpu) = (now, cpu);
            }
            return (_load, _fast, _heat);
        }
    }

    private static TimeSpan ProcessCpuTime()
    {
        using var self = Process.GetCurrentProcess();
        return self.TotalProcessorTime;
    }

    /// <summary>
    /// Desktop fixo: Ryzen 5 5600X, RTX 3060 12 GB, 2 × 8 GB DDR4-3200 em dual channel, NVMe de
    /// sistema e um HD de dados. O disco do sistema vem primeiro, porque a nota o escolhe pela ordem.
    /// </summary>
    private static MachineInventory Inventory(DateTimeOffset at) => new(at,
    [
        new(ComponentKind.Processor, Cpu, "6 núcleos · 12 threads · AM4"),
        new(ComponentKind.Memory, "16 GB DDR4", "2 × 8 GB · 3200 MT/s · dual channel"),
        new(ComponentKind.Motherboard, Board, "AMD B550 · BIOS 3607"),
        new(ComponentKind.Graphics, Gpu, "12 GB GDDR6"),
        new(ComponentKind.Storage, SystemDisk, "NVMe · 1 TB · disco do sistema", "OK", "SMART"),
        new(ComponentKind.Storage, DataDisk, "HD · 2 TB", "OK", "SMART"),
        new(ComponentKind.Power, "Fonte ATX 650 W", "leitura indireta pelo +12 V da placa"),
        new(ComponentKind.Cooling, "3 ventoinha(s)", "lidas pela placa-mãe"),
    ])
    {
        Facts = new MachineFacts
        {
            CpuName = Cpu,
            GpuName = Gpu,
            VramGb = 12,
            TotalMemoryGb = MemoryGb,
            MemoryModules = [new("DIMM_A2", 8, 3200), new("DIMM_B2", 8, 3200)],
            CpuMemoryChannels = Scoring.MemoryChannelsFor(Cpu),
            SystemDiskKind = DiskKind.Nvme,
            SystemDiskName = SystemDisk,
            TjMax = 90,
        },
    };

    /// <summary>
    /// Resultado de exemplo, sempre igual: o inventário acima graduado por <see cref="Scoring"/> a
    /// partir de medições fixas de um scan rápido. Máquina saudável, com um alerta leve — a CPU
    /// perde ~11% sob carga sem esquentar (limite de potência), o que gera uma causa provável.
    /// </summary>
    public static ScanResult SampleScan()
    {
        var started = new DateTimeOffset(2026, 1, 15, 10, 0, 0, TimeSpan.FromHours(-3));
        var inventory = Inventory(started);

        // 40 s of stress, one sample a second. Heat rises toward 74 °C; from 10 s to 25 s the
        // power limit ramps in and costs 11% of throughput, power and some clock.
        var stress = Enumerable.Range(1, 40).Select(s =>
        {
            double heat = 1 - Math.Exp(-s / 9.0);
            double limit = Math.Clamp((s - 10) / 15.0, 0, 1);
            return new StressSample(s, Math.Round(40800 * (1 - 0.11 * limit) + 150 * Math.Sin(s)),
                Math.Round(41 + 33 * heat, 1), Math.Round(84 - 14 * limit, 1), Math.Round(4450 - 250 * limit),
                100, Math.Round(12.096 - 0.084 * Math.Min(1, s / 2.0), 3));
        }).ToList();

        // Same windows as ScanEngine (first sixth vs last third of the samples after 2 s), averaged
        // rather than taking its medians; the smooth curve makes the two agree.
        var steady = stress.Where(x => x.Seconds >= 2).Select(x => x.Throughput).ToList();
        double sustained = steady.TakeLast(steady.Count / 3).Average() / steady.Take(steady.Count / 6).Average();

        var m = new ScanMeasurements
        {
            CpuSingleScore = 5650,
            CpuMultiScore = 40600,
            SustainedRatio = Math.Round(sustained, 3),
            IdleCpuTemp = 41,
            MaxCpuTemp = stress.Max(x => x.CpuTemp),
            MaxCpuPower = stress.Max(x => x.CpuPower),
            MemoryBandwidthGbs = 36.8,
            ExpectedBandwidthGbs = Scoring.TheoreticalBandwidth(inventory.Facts),
            MemoryErrors = 0,
            MemoryTestedMb = 384,
            DiskWriteMbs = 1650,
            DiskReadMbs = 2350,
            MemoryUsedPercentIdle = 38,
            Volt12Idle = 12.096,
            Volt12Min = stress.Min(x => x.Volt12),
            MaxVrmTemp = 71,
            MaxGpuTemp = 46,
            MaxDiskTemp = 45,
        };
        var (components, causes) = Scoring.Build(inventory, m);

        return new ScanResult
        {
            StartedAt = started,
            Duration = TimeSpan.FromSeconds(72),
            Components = components,
            Causes = causes,
            Mode = ScanMode.Quick,
            MachineName = SimulatedName,
            Measurements = m,
            Stress = stress,
        };
    }

    public void Dispose() { }
}
