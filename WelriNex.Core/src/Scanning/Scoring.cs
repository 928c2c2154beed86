using System;
using System.Collections.Generic;
using System.Linq;
using WelriNex.Core.Hardware;
using WelriNex.Core.Grading;
using WelriNex.Core.Model;

namespace WelriNex.Core.Scanning;

/// <summary>
/// Transforms what the tests measured into a score per component, the evidence
/// shown on screen and a list of probable causes.
///
/// Everything here is a reference value, not an official specification: scores
/// are relative to the machine's own potential.
/// </summary>
public static class Scoring
{
    private const double DefaultTjMax = 100.0;

    public static (IReadOnlyList<ComponentResult> Components, IReadOnlyList<ProbableCause> Causes) Build(
        MachineInventory inventory, ScanMeasurements m)
    {
        var facts = inventory.Facts;
        var causes = new List<ProbableCause>();
        // The first Storage component in inventory order is scored as the system disk. The
        // assignment inside the switch arm flips this flag, so every later disk goes to OtherDisk.
        // This only holds because ToList enumerates the Select exactly once. Re-enumerating a lazy
        // query would send no disk to SystemDisk and append its causes twice.
        var systemDiskDone = false;
        var components = inventory.Components.Select(c => c.Kind switch
        {
            ComponentKind.Processor  => Processor(c, facts, m, causes),
            ComponentKind.Memory     => Memory(c, facts, m, causes),
            ComponentKind.Motherboard=> Motherboard(c, m, causes),
            ComponentKind.Graphics   => Graphics(c, m),
            ComponentKind.Storage    => !systemDiskDone && (systemDiskDone = true) ?SystemDisk(c, facts, m, causes)
                                                                                  : OtherDisk(c),
            ComponentKind.Power      => Power(c, facts, m, causes),
            ComponentKind.Cooling    => Cooling(c, facts, m, causes),
            _                        => Untested(c),
        }).ToList();

        // Impact = how many points the cause costs in the final grade.
        var impacted = causes.Select(cause =>
        {
            // When no scored component shares the cause's kind, the default of 100 yields zero
            // lost points, so the impact is 0.
            var worst = components.Where(c => c.Kind == cause.Kind && c.Score is not null)
                                  .Select(c => c.Score!.Value).DefaultIfEmpty(100.0).Min();
            // A cause without a Kind gets weight 0 and so impact 0. A kind missing from the weight
            // table falls back to 0.05.
            var weight = cause.Kind is { } kind ? OverallScorer.Weights.GetValueOrDefault(kind, 0.05) : 0;
            // Points lost by the worst component of that kind, scaled by weight and confidence.
            // Worst 62, weight 0.2, confidence 0.8 gives (100 − 62) × 0.2 × 0.8 = 6.08, rounded to
            // 6.1.
            return cause with { Impact = Math.Round((100.0 - worst) * weight * cause.Confidence, 1) };
        });

        // Causes are ranked by confidence, not by impact. OrderByDescending is stable, so ties
        // keep the order in which the components added them.
        return (components, impacted.OrderByDescending(c => c.Confidence).ToList());
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Bandwidth ceiling of the whole memory subsystem
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Theoretical bandwidth the memory installed could reach.
    /// channels × 8 bytes × MT/s (DDR transfers 8 bytes per channel per cycle).
    /// </summary>
    public static double? TheoreticalBandwidth(MachineFacts f)
    {
        // A bandwidth already known for the machine wins over the estimate from modules.
        if (f.TheoreticalBandwidthGbs is { } s)
            return s;

        // Modules with a null or zero speed are ignored. With none left there is no estimate.
        var speeds = f.MemoryModules.Where(m => m.SpeedMts is > 0).Select(m => m.SpeedMts!.Value).ToList();
        if (speeds.Count is 0)
            return null;

        // Channels are capped by the module count, with at least 1, and default to 2 when the
        // CPU's count is unknown. Modules without a speed still count here. The slowest speed is
        // used for all. Two modules at 3200 MT/s on dual channel give 2 × 8 × 3200 / 1000 = 51.2
        // GB/s.
        var channels = Math.Min(f.CpuMemoryChannels ?? 2, Math.Max(1, f.MemoryModules.Count));
        return channels * 8.0 * speeds.Min() / 1000.0;
    }

    /// <summary>
    /// Memory channels the CPU actually uses, inferred from the model.
    ///
    /// Consumer CPUs are dual channel no matter how many slots the board has:
    /// filling a third DIMM slot does not make a third channel. Only quad
    /// channel parts (X-series, Xeon E5/E7/W, Threadripper) get more.
    /// </summary>
    public static int MemoryChannelsFor(string cpuName)
    {
        var name = cpuName.ToUpperInvariant();

        // Xeon's Core i number is misleading: a Xeon E5 V4 has 4 channels.
        if (name.Contains("XEON") && (name.Contains("E5-") || name.Contains("E7-") || name.Contains("W-2") || name.Contains("GOLD") || name.Contains("SILVER")))
            return 4;

        // Matches "I7-" followed by 58, 59, 68, 69, 78 or 79, two more digits and K or X, or
        // "I9-79" / "I9-109" with two more digits and X.
        if (name.Contains("THREADRIPPER") || System.Text.RegularExpressions.Regex.IsMatch(name, @"I7-(58|59|68|69|78|79)\d\d[KX]|I9-(79|109)\d\dX"))
            return 4;

        // Every other name, including an empty one, gets 2 channels.
        return 2;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Processor
    // ─────────────────────────────────────────────────────────────────────────

    private static ComponentResult Processor(DetectedComponent c, MachineFacts f, ScanMeasurements m, List<ProbableCause> causes)
    {
        var tjMax = f.TjMax ?? DefaultTjMax;
        var score = 100.0;
        var metrics = new List<Metric>();
        var throttling = false;

        if (m.SustainedRatio is { } sustained)
        {
            // Each point of sustained ratio below 97% costs 2.5 points, capped at 40 from 81%
            // down. 90% sustained costs 17.5. At or above 97% nothing is lost.
            score -= Math.Clamp((0.97 - sustained) * 250, 0, 40);
            // Throttling starts below 90%, while the metric below grades at 95% and 88%. The three
            // thresholds are independent.
            throttling = sustained < 0.90;
            metrics.Add(new Metric("Desempenho sustentado", "≥ 97% do inicial", $"{sustained:P0}", Status(sustained >= 0.95, sustained >= 0.88)));
        }

        if (m.MaxCpuTemp is { } temp)
        {
            // Losing 15 points is the lower bound of the accepted range: past
            // that the grade already shows it is failing. temp_diferenca.md.
            if (temp >= tjMax - 5) score -= 15;
            else if (temp >= tjMax - 12) score -= 6;
            // Display thresholds differ from the penalty ones: Ok below TjMax − 15, Warning below
            // TjMax − 5. With TjMax 100, 87 °C shows Warning but costs 6 points.
            metrics.Add(new Metric("Temperatura máxima", $"< {tjMax - 15:0} °C", $"{temp:0} °C", Status(temp < tjMax - 15, temp < tjMax - 5)));
        }

        if (m.CpuSingleScore is { } single)
            metrics.Add(new Metric("Benchmark 1 núcleo", "—", $"{single:0} pts", HealthStatus.Ok));
        // The gain is only shown when the single-core score is positive, avoiding a division by
        // zero.
        if (m.CpuMultiScore is { } multi && m.CpuSingleScore is { } s1 && s1 > 0)
        {
            metrics.Add(new Metric("Benchmark todos os núcleos", "—", $"{multi:0} pts", HealthStatus.Ok));
            // The reference ceiling is the logical processor count of the machine running this
            // code.
            metrics.Add(new Metric("Ganho multi-núcleo", $"até {Environment.ProcessorCount}×", $"{multi / s1:0.0}×", HealthStatus.Ok));
        }
        if (m.MaxCpuPower is { } power)
            metrics.Add(new Metric("Potência máxima", "—", $"{power:0} W", HealthStatus.Ok));

        if (throttling)
        {
            // The thermal explanation needs a temperature within 12 °C of TjMax. A missing
            // temperature falls through to the power-limit explanation.
            if (m.MaxCpuTemp is { } hot && hot >= tjMax - 12)
                causes.Add(new ProbableCause("Superaquecimento da CPU (throttling térmico)", $"A CPU chegou a {m.MaxCpuTemp:0} °C e perdeu {1 - m.SustainedRatio:P0} de desempenho sob carga.", 0.8, HealthStatus.Warning) { Kind = ComponentKind.Processor, Fix = f.IsLaptop ? "Limpar as saídas de ar e usar sobre superfície firme." : "Trocar a pasta térmica e conferir o cooler." });
            else
                causes.Add(new ProbableCause(f.IsMac ? "Gerenciamento de energia reduzindo o clock" : "Limite de potência ou VRM segurando a CPU", $"O desempenho caiu {1 - m.SustainedRatio:P0} sem a CPU estar quente ({m.MaxCpuTemp:0} °C).", f.IsMac ? 0.5 : 0.6, HealthStatus.Warning) { Kind = ComponentKind.Processor, Fix = f.IsMac ? "Desativar o Modo de Pouca Energia e testar na tomada." : "Conferir os limites de potência (PL1/PL2) na BIOS e a ventilação do VRM." });
        }

        // Penalties total at most 55, so a tested CPU never scores below 45.
        return Tested(c, score, metrics,
            headline: m.SustainedRatio is { } sr ? $"{sr:P0}" : "—", caption: "sustentado sob carga",
            label: throttling ? "Throttling" : null,
            note: m.SustainedRatio is { } r ? r >= 0.95 ? "Mantém o desempenho sob carga" : $"Perde {1 - r:P0} sob carga" : "");
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Memory
    // ─────────────────────────────────────────────────────────────────────────

    private static ComponentResult Memory(DetectedComponent c, MachineFacts f, ScanMeasurements m, List<ProbableCause> causes)
    {
        var metrics = new List<Metric>();
        // Without an expected bandwidth the score stays null, so memory falls into NotTested
        // unless a condition overrides it.
        double? score = null;
        var condition = ComponentCondition.Normal;

        if (m.MemoryBandwidthGbs is { } bw)
        {
            // Score against what this machine's memory can theoretically reach.
            if (m.ExpectedBandwidthGbs is { } expected and > 0)
            {
                // Reaching 60% of the theoretical bandwidth already scores 100. With 51.2 GB/s
                // theoretical the floor is 30.72, and 20 GB/s measured scores about 65.
                var floor = expected * 0.60;
                score = Math.Min(100, bw / floor * 100);
                metrics.Add(new Metric("Banda de memória", $"≥ {floor:0.0} GB/s", $"{bw:0.0} GB/s", Status(bw >= floor, bw >= floor * 0.7)));
                metrics.Add(new Metric("Banda teórica", $"{expected:0.0} GB/s", $"{bw / expected:P0} atingido", HealthStatus.Ok));
            }
            else
            {
                metrics.Add(new Metric("Banda de memória", "—", $"{bw:0.0} GB/s", HealthStatus.Ok));
            }
        }

        if (f.CpuMemoryChannels is { } channels && f.MemoryModules.Count > 0)
        {
            // Only the module count is known, not which slots hold them. Extra modules beyond the
            // channel count do not raise it.
            var populated = Math.Min(channels, f.MemoryModules.Count);
            // channels / 2 is integer division: 4 channels accept 2 as Warning, and 2 channels
            // accept 1.
            metrics.Add(new Metric("Canais ocupados", $"{channels}", $"{populated}", Status(populated >= channels, populated >= channels / 2)));

            if (populated < channels)
                causes.Add(new ProbableCause($"Memória em {populated} de {channels} canais", $"A CPU suporta {channels} canais, mas só há {f.MemoryModules.Count} pente(s). A banda fica limitada.", 0.85, HealthStatus.Warning) { Kind = ComponentKind.Memory, Fix = $"Usar {channels} pentes iguais, um em cada canal (ver o manual da placa)." });
        }

        var speeds = f.MemoryModules.Where(x => x.SpeedMts is > 0).Select(x => x.SpeedMts!.Value).Distinct().ToList();
        if (speeds.Count > 0)
            metrics.Add(new Metric("Frequência", "—", string.Join(" / ", speeds.Select(sp => $"{sp} MT/s")), HealthStatus.Ok));

        // This cause is added only when no other memory cause exists yet, so the channel cause
        // above takes precedence. It must stay after the channel check and before the error and
        // idle-usage causes. A null score never matches "< 70".
        if (score is < 70 && causes.All(x => x.Kind != ComponentKind.Memory))
            causes.Add(new ProbableCause("Memória abaixo da banda esperada", $"Mediu {m.MemoryBandwidthGbs:0.0} GB/s para {m.ExpectedBandwidthGbs:0.0} GB/s teóricos. Pode haver canal desativado ou pente mal encaixado.", 0.65, HealthStatus.Warning) { Kind = ComponentKind.Memory, Fix = "Reencaixar os pentes nos slots indicados no manual e conferir a frequência na BIOS." });

        metrics.Add(new Metric("Teste de padrões", "0 erros", $"{m.MemoryErrors} erros em {m.MemoryTestedMb} MB",
            m.MemoryErrors == 0 ? HealthStatus.Ok : HealthStatus.Critical));
        // Any error marks the memory Unstable, which makes its band Critical regardless of
        // bandwidth.
        if (m.MemoryErrors > 0)
        {
            condition = ComponentCondition.Unstable;
            causes.Add(new ProbableCause("Erro de memória detectado", $"{m.MemoryErrors} palavras não conferiram no teste de padrões.", 0.9, HealthStatus.Critical) { Kind = ComponentKind.Memory, Fix = "Testar pente por pente com o MemTest86 e trocar o defeituoso." });
        }

        if (m.MemoryUsedPercentIdle is { } idle)
        {
            metrics.Add(new Metric("Uso antes do teste", "< 80%", $"{idle:0}%", Status(idle < 80, idle < 92)));
            // The cause needs 85% idle usage, while the metric already warns from 80%.
            if (idle >= 85)
                causes.Add(new ProbableCause("Pouca memória livre", $"{idle:0}% da RAM já estava em uso antes do teste. O sistema passa a usar o disco (swap) e trava.", 0.6, HealthStatus.Warning) { Kind = ComponentKind.Memory, Fix = "Fechar programas em segundo plano ou aumentar a memória." });
        }

        return Tested(c, score, metrics,
            headline: m.MemoryBandwidthGbs is { } b ? $"{b:0.0} GB/s" : "—", caption: "banda medida",
            label: condition == ComponentCondition.Unstable ? "Instável" : null,
            note: m.MemoryErrors > 0 ? "Erros no teste de padrões" : $"0 erros em {m.MemoryTestedMb} MB",
            condition: condition);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Motherboard
    // ─────────────────────────────────────────────────────────────────────────

    private static ComponentResult Motherboard(DetectedComponent c, ScanMeasurements m, List<ProbableCause> causes)
    {
        if (m.MaxVrmTemp is not { } vrm)
            return Untested(c, "Placa sem sensor de VRM", metrics: [new Metric("Temperatura do VRM", "< 90 °C", "sem sensor", HealthStatus.Indirect)]);

        // 80 °C at the VRM is normal under load; only above that does the
        // board stop having headroom to hold its clocks. motherboard_vrm.md.
        var score = vrm <= 80 ? 100.0 : Math.Max(30, 100 - (vrm - 80) * 2.5);

        // The cause appears at 95 °C, but the metric turns Critical only at 105 °C.
        if (vrm >= 95)
            causes.Add(new ProbableCause("VRM da placa muito quente", $"O VRM chegou a {vrm:0} °C sob carga. Isso derruba o clock da CPU.", 0.7, HealthStatus.Warning) { Kind = ComponentKind.Motherboard, Fix = "Colocar dissipador ou um fluxo de ar direto no VRM." });

        return Tested(c, score,
            metrics: [new Metric("Temperatura do VRM", "< 90 °C", $"{vrm:0} °C", Status(vrm < 90, vrm < 105))],
            headline: $"{vrm:0}°C", caption: "VRM sob carga", label: null, note: vrm < 90 ? "VRM dentro do limite" : "VRM quente sob carga");
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Graphics
    // ─────────────────────────────────────────────────────────────────────────

    private static ComponentResult Graphics(DetectedComponent c, ScanMeasurements m)
    {
        var metrics = new List<Metric>
        {
            // No real GPU benchmark yet: said in a line of its own instead of in
            // the verdict. A stand-in CPU loop measures nothing about the card
            // and belongs to a later version, not to this score. product_rules.md.
            new("Benchmark de GPU", "—", "ainda não disponível", HealthStatus.NotTested),
        };

        if (m.MaxGpuTemp is { } temp)
            metrics.Add(new Metric("Temperatura", "< 85 °C", $"{temp:0} °C", Status(temp < 85, temp < 95)));

        // Always reported as untested. The GPU temperature is shown but never scores.
        return Untested(c, "Benchmark de GPU nas próximas versões", metrics);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Storage
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>The system disk: the only one tested in Basic (product_rules.md §5).</summary>
    private static ComponentResult SystemDisk(DetectedComponent c, MachineFacts f, ScanMeasurements m, List<ProbableCause> causes)
    {
        // Expected sequential read per disk type. An unknown type is held to 400 MB/s.
        var (expected, kindName) = f.SystemDiskKind switch
        {
            DiskKind.Nvme    => (1500, "NVMe"),
            DiskKind.SataSsd => (450, "SSD SATA"),
            DiskKind.Hdd     => (120, "HD"),
            _                => (400, "tipo desconhecido"),
        };

        var metrics = new List<Metric> { new("Tipo", "—", kindName, HealthStatus.Ok) };
        double? score = null;

        if (m.DiskReadMbs is { } read)
        {
            // A SATA SSD reading 300 MB/s scores 300 / 450 × 100 ≈ 66.7.
            score = Math.Min(100, read / expected * 100);
            metrics.Add(new Metric("Leitura sequencial", $"≥ {expected} MB/s", $"{read:0} MB/s", Status(read >= expected, read >= expected * 0.6)));
        }
        if (m.DiskWriteMbs is { } write)
            metrics.Add(new Metric("Escrita sequencial", $"≥ {expected * 0.3:0} MB/s", $"{write:0} MB/s", Status(write >= expected * 0.3, write >= expected * 0.15)));
        if (m.MaxDiskTemp is { } temp)
            metrics.Add(new Metric("Temperatura", "< 70 °C", $"{temp:0} °C", Status(temp < 70, temp < 80)));
        metrics.Add(new Metric("SMART", "Sem falhas", f.SmartFailing ? "FALHA" : "Sem falhas", f.SmartFailing ? HealthStatus.Critical : HealthStatus.Ok));

        // Without a read measurement the score is null and this cause is skipped.
        if (score is < 60)
            causes.Add(new ProbableCause("Disco abaixo da velocidade do tipo", $"Leitura de {m.DiskReadMbs:0} MB/s, esperado ≥ {expected} MB/s para {kindName}.", 0.6, HealthStatus.Warning) { Kind = ComponentKind.Storage, Fix = f.SystemDiskKind == DiskKind.Nvme ? "Conferir se o NVMe está no slot M.2 ligado à CPU e em PCIe x4." : "Conferir o cabo SATA e se a porta é SATA III." });
        if (f.SmartFailing)
            causes.Add(new ProbableCause("Disco com falha no SMART", "O próprio disco está reportando falha. Risco de perder dados.", 0.95, HealthStatus.Critical) { Kind = ComponentKind.Storage, Fix = "Fazer backup imediatamente e trocar o disco." });

        // A SMART failure sets condition PhysicalDefect, so the band is Critical even with a fast read.
        return Tested(c, score, metrics,
            headline: m.DiskReadMbs is { } r ? $"{r:0} MB/s" : "—", caption: "leitura sequencial",
            label: f.SmartFailing ? "SMART" : null,
            note: kindName + " · disco do sistema",
            condition: f.SmartFailing ? ComponentCondition.PhysicalDefect : ComponentCondition.Normal);
    }

    /// <summary>Non-system disks are model + capacity + status in Basic; tested from Maniac.</summary>
    private static ComponentResult OtherDisk(DetectedComponent c) =>
        Untested(c, c.Note ?? "Só o disco do sistema é testado");

    // ─────────────────────────────────────────────────────────────────────────
    // Power
    // ─────────────────────────────────────────────────────────────────────────

    private static ComponentResult Power(DetectedComponent c, MachineFacts f, ScanMeasurements m, List<ProbableCause> causes)
    {
        // Laptop: the battery is the real power story.
        if (f.BatteryHealth is { } health)
        {
            if (health < 80)
                causes.Add(new ProbableCause("Bateria desgastada", $"A bateria guarda {health:0}% da carga original.", 0.9, health < 60 ? HealthStatus.Critical : HealthStatus.Warning) { Kind = ComponentKind.Power, Fix = "Trocar a bateria quando a autonomia atrapalhar o uso." });

            // 80% is the expected wear of a cell this old, not a fault: it
            // marks the bottom of the nominal band. power_voltage_rules.md.
            var battery = health >= 80 ? 85 + (health - 80) * 0.75 : health;
            // Health of 80 maps to 85 and 100 stays 100. Below 80 the raw value is used, so 80%
            // scores 85 (Ok) while 79% scores 79 (Warning).
            return Tested(c, battery,
                metrics: [new Metric("Saúde da bateria", "≥ 80%", $"{health:0}%", Status(health >= 80, health >= 60))],
                headline: $"{health:0}%", caption: "saúde da bateria", label: null, note: c.Detail);
        }

        // Desktop: an indirect reading from the motherboard's rail sensor. The
        // headline is the *minimum* recorded under load; the idle value is
        // shown beside it.
        if (m.Volt12Idle is { } idle && m.Volt12Min is { } loaded)
        {
            // Sag is a percentage of nominal 12 V, not of the idle reading. Idle 12.10 V and
            // loaded 11.70 V give 3.33%, which scores 100 − 2.33 × 12 ≈ 72.
            var drop = (idle - loaded) / 12 * 100;

            // 12 V is nominal: past 1% of sag under load the rail starts to
            // cost points.
            var score = Math.Clamp(100 - Math.Max(0, drop - 1) * 12, 20, 100);

            // Either a large sag or an absolute loaded voltage under 11.4 V raises the cause.
            // Critical applies only to the latter.
            if (drop > 4 || loaded < 11.4)
                causes.Add(new ProbableCause("Fonte com queda de tensão sob carga", $"O 12 V caiu {drop:0.0}% (até {loaded:0.00} V).", 0.65, loaded < 11.4 ? HealthStatus.Critical : HealthStatus.Warning) { Kind = ComponentKind.Power, Fix = "Testar com outra fonte ou medir com multímetro." });

            // The Indirect status replaces only the Ok band. Scores under 85 still show Warning or
            // Critical. The idle metric is never Critical, because its acceptable flag is always
            // true.
            return Tested(c, score,
                [
                    new Metric("+12 V em repouso", "11,40–12,60 V", $"{idle:0.00} V", Status(idle is >= 11.4 and <= 12.6, true)),
                    new Metric("+12 V sob carga", "≥ 11,40 V", $"{loaded:0.00} V", Status(loaded >= 11.6, loaded >= 11.4)),
                    new Metric("Queda sob carga", "≤ 3%", $"{drop:0.0}%", Status(drop <= 3, drop <= 5)),
                    new Metric("Ripple", "≤ 120 mV", "requer osciloscópio", HealthStatus.Indirect),
                ],
                headline: $"{loaded:0.00} V", caption: "12 V sob carga", label: "Indireto",
                note: "Leitura pelos sensores da placa",
                okStatus: HealthStatus.Indirect);
        }

        return Untested(c, "Sem sensor de tensão ou bateria", metrics: [new Metric("Medição", "—", "não disponível", HealthStatus.Indirect)]);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Cooling
    // ─────────────────────────────────────────────────────────────────────────

    private static ComponentResult Cooling(DetectedComponent c, MachineFacts f, ScanMeasurements m, List<ProbableCause> causes)
    {
        if (m.MaxCpuTemp is not { } hot)
            return Untested(c, "Sem sensor de temperatura");

        // 75 °C under load still leaves 20 °C of headroom before the 95 °C
        // throttling point: only above that does the cooler stop keeping its
        // margin and start losing points. cooling.md.
        var score = hot <= 75 ? 100.0 : Math.Max(20, 100 - (hot - 75) * 2);
        var metrics = new List<Metric>();
        // A missing idle temperature counts as Ok.
        metrics.Add(new Metric("CPU em repouso", "< 50 °C", m.IdleCpuTemp is { } idle ? $"{idle:0} °C" : "—", Status(m.IdleCpuTemp is null or < 50, m.IdleCpuTemp is null or < 60)));
        metrics.Add(new Metric("CPU sob carga", "< 85 °C", $"{hot:0} °C", Status(hot < 85, hot < 95)));

        if (m.IdleCpuTemp is >= 60)
            causes.Add(new ProbableCause("CPU quente mesmo em repouso", $"{m.IdleCpuTemp:0} °C sem carga indica pasta térmica seca ou cooler mal encaixado.", 0.6, HealthStatus.Warning) { Kind = ComponentKind.Cooling, Fix = f.IsLaptop ? "Limpeza interna e troca da pasta térmica." : "Trocar a pasta térmica e reapertar o cooler." });

        return Tested(c, score, metrics,
            headline: $"{hot:0}°C", caption: "CPU máx. sob carga", label: null, note: hot < 85 ? "Refrigeração dá conta da carga" : "Temperatura alta sob carga");
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Result builders
    // ─────────────────────────────────────────────────────────────────────────

    private static ComponentResult Tested(
        DetectedComponent c, double? score, IReadOnlyList<Metric> metrics,
        string? headline, string? caption, string? label, string? note,
        ComponentCondition condition = ComponentCondition.Normal, HealthStatus? okStatus = null)
    {
        // Bands: at least 85 is Ok, or the supplied okStatus; at least 60 is Warning; anything lower
        // is Critical. A null score is NotTested.
        var band = score is { } v ? v >= 85 ? okStatus ?? HealthStatus.Ok : v >= 60 ? HealthStatus.Warning : HealthStatus.Critical : HealthStatus.NotTested;
        // Any non-Normal condition forces Critical whatever the score. Memory errors or a SMART
        // failure therefore outrank a good measurement.
        if (condition != ComponentCondition.Normal)
            band = HealthStatus.Critical;

        return new()
        {
            Kind = c.Kind,
            Model = c.Name,
            Score = score is { } s ? Math.Round(s) : null,
            Status = band,
            Condition = condition,
            StatusLabel = label ?? band switch
            {
                HealthStatus.Ok       => "OK",
                HealthStatus.Warning  => "Alerta",
                HealthStatus.Critical => "Crítico",
                HealthStatus.Indirect => "Indireto",
                _                     => null,
            },
            Headline = headline,
            HeadlineCaption = caption,
            Detail = c.Detail,
            Note = note,
            Metrics = metrics,
        };
    }

    /// <summary>
    /// Headline and caption fall back to the detected component's own values.
    /// </summary>
    private static ComponentResult Untested(DetectedComponent c, string? note = null, IReadOnlyList<Metric>? metrics = null) => new()
    {
        Kind = c.Kind,
        Model = c.Name,
        Detail = c.Detail,
        Headline = c.Headline ?? "—",
        HeadlineCaption = c.HeadlineCaption ?? "",
        Note = note ?? c.Note ?? "",
        Metrics = metrics ?? Array.Empty<Metric>(),
        // Score and Status stay null/NotTested: this component is not counted.
    };

    /// <summary>
    /// The acceptable flag is only consulted when ok is false.
    /// </summary>
    private static HealthStatus Status(bool ok, bool acceptable) =>
        ok ? HealthStatus.Ok : acceptable ? HealthStatus.Warning : HealthStatus.Critical;
}
