namespace WelriNex.Core.Scanning;

using WelriNex.Core.Model;

/// <summary>Opções do exame · Quick ≈ 40 s de estresse, Full ≈ 4 min.</summary>
public sealed record ScanOptions(ScanMode Mode = ScanMode.Quick)
{
    /// <summary>
    /// Full mode scales every step up: stress runs 4 min instead of 40 s, the benchmark 6 s instead
    /// of 3 s, and the memory and disk tests 1024 MB instead of 384 MB.
    /// </summary>
    public TimeSpan StressDuration => Mode == ScanMode.Full ? TimeSpan.FromMinutes(4) : TimeSpan.FromSeconds(40);
    public TimeSpan BenchmarkDuration => Mode == ScanMode.Full ? TimeSpan.FromSeconds(6) : TimeSpan.FromSeconds(3);
    public int MemoryTestMb => Mode == ScanMode.Full ? 1024 : 384;
    public int DiskTestMb => Mode == ScanMode.Full ? 1024 : 384;
}

public static class ScanStepExtensions
{
    /// <summary>
    /// A step without a label here falls back to its enum name, so newly added steps still display.
    /// </summary>
    public static string DisplayName(this ScanStep step) => step switch
    {
        ScanStep.Identify => "Identificação das peças",
        ScanStep.IdleSensors => "Sensores em repouso",
        ScanStep.CpuBenchmark => "Benchmark da CPU",
        ScanStep.CpuStress => "Estresse da CPU",
        ScanStep.Memory => "Banda e teste de memória",
        ScanStep.Disk => "Velocidade do disco",
        ScanStep.Health => "SMART, bateria e energia",
        ScanStep.Result => "Resultado geral · E a SS",
        _ => step.ToString()
    };
}

/// <summary>Progresso do scan · StepFraction 0..1 da etapa; Log é linha para a interface; Sample é a
/// amostra viva de estresse.</summary>
public sealed record ScanProgress(ScanStep Step, double StepFraction, string? Log = null, StressSample? Sample = null);

/// <summary>Amostra viva do estresse · segundos, throughput,
/// temperatura/potência/clock/load instantâneos e tensão da linha de 12 V.</summary>
public sealed record StressSample(
    double Seconds,
    double Throughput,
    double? CpuTemp,
    double? CpuPower,
    double? CpuClock,
    double? CpuLoad,
    double? Volt12);

/// <summary>Métrica individual medida por um benchmark.</summary>
public sealed record Metric(string Name, string Expected, string Measured, HealthStatus Status = HealthStatus.Ok);
