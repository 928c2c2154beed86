/*
 * Runs a full machine scan as one fixed sequence of stages on a background thread. It identifies
 * the parts and reads idle sensors, then scores the CPU on one thread and on all threads. It
 * stresses the CPU while sampling sensors, then measures memory bandwidth and runs a pattern test.
 * Next it times sequential disk writes and reads, and finally hands every measurement to Scoring.
 * Each stage reports ScanProgress with a 0 to 1 fraction and an optional message, and the token
 * reaches the provider reads, delays and benchmarks. Helpers reduce the stress samples to a
 * sustained ratio and take maxima from nullable readings.
 */
using WelriNex.Core.Hardware;
using WelriNex.Core.Model;

namespace WelriNex.Core.Scanning;

/// <summary>
/// Orquestra o scan: identifica as peças, mede CPU, memória e disco, monitora temperatura e
/// tensões sob carga e classifica.
/// </summary>
public sealed class ScanEngine(IHardwareProvider provider) {
    /// <summary>
    /// Built once from the enum, so it lists every ScanStep value in value order.
    /// </summary>
    public static readonly IReadOnlyList<ScanStep> Steps = Enum.GetValues<ScanStep>();

    /// <summary>Executa o scan numa thread de fundo.</summary>
    public Task<ScanResult> RunAsync(ScanOptions options, IProgress<ScanProgress>? progress = null,
        CancellationToken ct = default)
        => Task.Run(() => Run(options, progress, ct), ct);

    /// <summary>
    /// Task.Run's overload for async delegates unwraps the inner task, so the task from RunAsync
    /// completes when Run finishes, not at its first await.
    /// </summary>
    private async Task<ScanResult> Run(ScanOptions options, IProgress<ScanProgress>? progress,
        CancellationToken ct) {
        // Taken before identification, so Duration covers every stage, scoring included.
        DateTimeOffset started = DateTimeOffset.Now;

        // ── 1. Identificação das peças e sensores em repouso ─────────────────
        progress?.Report(new ScanProgress(ScanStep.Identify, 0));
        MachineInventory inventory = await provider.IdentifyAsync(ct);
        MachineFacts facts = inventory.Facts;
        progress?.Report(new ScanProgress(ScanStep.Identify, 1,
            $"{inventory.Components.Count} peças identificadas"));

        progress?.Report(new ScanProgress(ScanStep.IdleSensors, 0));
        // leituras em repouso: temperatura da CPU, 12 V e uso de memória
        SensorSnapshot idle = await provider.ReadSensorsAsync(ct);
        // Three reads about one second apart. Only the last one feeds the idle values, and
        // progress moves to 0.5 and then to 1.
        for (int i = 1; i <= 2; i++) {
            await Task.Delay(1000, ct);
            idle = await provider.ReadSensorsAsync(ct);
            progress?.Report(new ScanProgress(ScanStep.IdleSensors, i / 2.0));
        }
        double? idleTemp = Sensors.CpuTemp(idle);
        double? idleVolt = Sensors.Volt12(idle);
        double? idleMem = Sensors.MemoryUsedPercent(idle);
        progress?.Report(new ScanProgress(ScanStep.IdleSensors, 1,
            idleTemp is { } it ? $"CPU em repouso: {it:0} °C" : "Sem sensor de temperatura da CPU"));

        // ── 2. Benchmark de CPU ─────
        progress?.Report(new ScanProgress(ScanStep.CpuBenchmark, 0));
        double cpuSingle = CpuBenchmark.SingleThread(options.BenchmarkDuration, ct);
        progress?.Report(new ScanProgress(ScanStep.CpuBenchmark, 0.5, $"1 núcleo: {cpuSingle:0} pts"));
        double cpuMulti = CpuBenchmark.MultiThread(options.BenchmarkDuration, ct);
        progress?.Report(new ScanProgress(ScanStep.CpuBenchmark, 1,
            $"{Environment.ProcessorCount} threads: {cpuMulti:0} pts"));

        // ── 3. Estresse da CPU: throttling, temperatura e tensões sob carga ─────
        progress?.Report(new ScanProgress(ScanStep.CpuStress, 0));
        var samples = new List<StressSample>();
        double stressSeconds = options.StressDuration.TotalSeconds;
        // The callback blocks on each sensor read, and it is the only place that appends to
        // samples.
        CpuBenchmark.Stress(options.StressDuration, (seconds, throughput) => {
            // leitura síncrona dos sensores a cada amostra
            SensorSnapshot s = provider.ReadSensorsAsync(ct).GetAwaiter().GetResult();
            var sample = new StressSample(seconds, throughput, Sensors.CpuTemp(s), Sensors.CpuPower(s),
                Sensors.CpuClock(s), Sensors.CpuLoad(s), Sensors.Volt12(s));
            samples.Add(sample);
            // Clamped so that a sample taken past the configured duration, for example at second
            // 61 of 60, still reports 1.
            progress?.Report(new ScanProgress(ScanStep.CpuStress,
                Math.Min(1, seconds / stressSeconds), null, sample));
        }, ct);

        double? sustained = Sustained(samples);
        progress?.Report(new ScanProgress(ScanStep.CpuStress, 1,
            sustained is { } se ? $"Desempenho sustentado: {se:P0}" : null));

        // Read once the stress ends; its VRM and GPU temperatures are later compared with the
        // final reading.
        SensorSnapshot after = await provider.ReadSensorsAsync(ct);

        // ── 4. Memória: banda e teste de padrões ─────
        progress?.Report(new ScanProgress(ScanStep.Memory, 0));
        double bandwidth = MemoryBenchmark.Bandwidth(options.BenchmarkDuration, ct);
        progress?.Report(new ScanProgress(ScanStep.Memory, 0.3, $"Banda de memória: {bandwidth:0.0} GB/s"));

        // The test size is the smaller of the configured cap and 15% of RAM, with a floor of 128
        // MB. With 16 GB, 15% is 2457.6 MB, so a cap of 4096 gives 2457 after truncation, while a
        // cap of 1024 gives 1024. With 0.5 GB, 15% is 76.8 MB, so the floor raises it to 128.
        int testMb = (int)Math.Min(options.MemoryTestMb, Math.Max(128, facts.TotalMemoryGb * 1024 * 0.15));
        // Maps the pattern test's own 0 to 1 fraction into the 0.3 to 1 part of the memory step.
        long memErrors = MemoryBenchmark.PatternTest(testMb,
            new Progress<double>(f => progress?.Report(new ScanProgress(ScanStep.Memory, 0.3 + 0.7 * f))), ct);
        progress?.Report(new ScanProgress(ScanStep.Memory, 1,
            memErrors == 0 ? $"Teste de padrões: 0 erros em {testMb} MB" : $"Teste de padrões: {memErrors} ERROS"));

        // ── 5. Disco e SMART ───────────────────────────────────────────────────
        progress?.Report(new ScanProgress(ScanStep.Disk, 0));
        (double Write, double Read)? disk = null;
        // Only IO and access errors skip the disk test, and disk then stays null, so both disk
        // speeds are null. Cancellation and any other exception end the scan.
        try {
            disk = DiskBenchmark.Sequential(options.DiskTestMb,
                new Progress<double>(f => progress?.Report(new ScanProgress(ScanStep.Disk, f))), ct);
            progress?.Report(new ScanProgress(ScanStep.Disk, 1,
                $"Disco: leitura {disk.Value.Read:0} MB/s · escrita {disk.Value.Write:0} MB/s"));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            progress?.Report(new ScanProgress(ScanStep.Disk, 1, $"Disco não testado: {ex.Message}"));
        }

        progress?.Report(new ScanProgress(ScanStep.Health, 0));
        // This last reading supplies the disk temperature and the second VRM and GPU readings.
        SensorSnapshot final = await provider.ReadSensorsAsync(ct);
        progress?.Report(new ScanProgress(ScanStep.Health, 1,
            facts.SmartFailing ? "SMART: FALHA em um disco" : "SMART sem falhas"));

        // ── 6. Nota ───────────────────────────────────────────────────────
        var measurements = new ScanMeasurements {
            CpuSingleScore = cpuSingle,
            CpuMultiScore = cpuMulti,
            SustainedRatio = sustained,
            IdleCpuTemp = idleTemp,
            MaxCpuTemp = Max(samples.Select(s => s.CpuTemp)),
            MaxCpuPower = Max(samples.Select(s => s.CpuPower)),
            MemoryBandwidthGbs = bandwidth,
            ExpectedBandwidthGbs = Scoring.TheoreticalBandwidth(facts),
            MemoryErrors = memErrors,
            MemoryTestedMb = testMb,
            DiskWriteMbs = disk?.Write,
            DiskReadMbs = disk?.Read,
            MemoryUsedPercentIdle = idleMem,
            Volt12Idle = idleVolt,
            Volt12Min = -Max(samples.Select(s => s.Volt12 is { } v ? -v : (double?)null)),  // menor tensão de 12 V sob carga
            MaxVrmTemp = Max([Sensors.VrmTemp(after), Sensors.VrmTemp(final)]),
            MaxGpuTemp = Max([Sensors.GpuTemp(after), Sensors.GpuTemp(final)]),
            MaxDiskTemp = Max([Sensors.DiskTemp(final)])
        };
        var (components, causes) = Scoring.Build(inventory, measurements);

        // Duration is computed here, after scoring has finished.
        var result = new ScanResult {
            StartedAt = started,
            Duration = DateTimeOffset.Now - started,
            Components = components,
            Causes = causes,
            Mode = options.Mode,
            MachineName = provider.Name,
            Measurements = measurements,
            Stress = samples
        };
        // Overall can be null, and in that case the final report has no message.
        progress?.Report(new ScanProgress(ScanStep.Result, 1, result.Overall is { } o ? $"Nota {o.Score:0} · classe {o.Grade}" : null));
        return result;
    }

    // Razão entre o desempenho do fim e do início do estresse, ignorando os 2 primeiros segundos;
    // limitada a 1,05.
    private static double? Sustained(IReadOnlyList<StressSample> samples) {
        // Samples before second 2 are dropped, and at least 6 must remain. The early median uses
        // the first max(3, n/6) samples and the late median the last max(3, n/3). With n=30 that
        // is the first 5 and the last 10; with n=12 it is the first 3 and the last 4.
        List<StressSample> steady = samples.Where(s => s.Seconds >= 2).ToList();
        if (steady.Count < 6) return null;
        double early = Median(steady.Take(Math.Max(3, steady.Count / 6)).Select(s => s.Throughput));
        double late = Median(steady.Skip(steady.Count - Math.Max(3, steady.Count / 3))
            .Select(s => s.Throughput));
        // A non-positive early median gives null instead of dividing. The ratio is capped at 1.05,
        // so a late run faster than the early one counts as at most 5% better.
        return early <= 0 ? null : Math.Min(1.05, late / early);
    }

    private static double Median(IEnumerable<double> values) {
        // An odd count returns the middle value, and an even count returns the mean of the two
        // middle values; [1,3,5,7] gives 4. Callers always pass at least three values.
        List<double> ordered = values.Order().ToList();
        return ordered.Count % 2 == 1
            ? ordered[ordered.Count / 2]
            : (ordered[ordered.Count / 2 - 1] + ordered[ordered.Count / 2]) / 2;
    }

    /// <summary>
    /// Nulls are skipped, and an empty or all-null input gives null rather than throwing. Volt12Min
    /// gets a minimum from it by negating the inputs and then the result.
    /// </summary>
    private static double? Max(IEnumerable<double?> values) {
        List<double> concrete = values.Where(v => v is not null).Select(v => v!.Value).ToList();
        return concrete.Count == 0 ? null : concrete.Max();
    }
}
