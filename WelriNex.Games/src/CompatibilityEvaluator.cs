using WelriNex.Core.Grading;

namespace WelriNex.Games;

/// <summary>
/// Compara os requisitos da loja (SteamAppDetails) com o hardware local (MachineProfile)
/// e produz nota, veredito, tabela de requisitos, gargalo e estimativa de FPS.
/// 
/// Escopo (por design):
/// - Windows e macOS apenas.
/// - FPS é estimativa com faixa, por preset.
/// - No máximo 4 presets (Baixo/Médio/Alto/Ultra).
/// </summary>
public static class CompatibilityEvaluator
{
    private const double Tolerance = 0.97;

    // Quando a loja só informa um dos níveis de CPU/GPU, o outro é derivado por este fator.
    private const double RecommendedOverMinimum = 1.4;

    public const string ConfidenceLow = "Baixa — estimativa pelos requisitos";
    public const string ConfidenceMedium = "Média — estimativa pelos requisitos";

    /// <summary>
    /// 4 presets com multiplicadores de performance centrados em Alto (multiplicador = 1.0).
    /// O segundo multiplicador escala a estimativa limitada pelo processador.
    /// </summary>
    private static readonly (string Preset, double PerformanceMult, double CpuMult)[] Presets =
    [
        ("Baixo",  1.90, 1.12),
        ("Médio",  1.45, 1.06),
        ("Alto",   1.00, 1.00),
        ("Ultra",  0.75, 0.96),
    ];

    public static CompatibilityResult Evaluate(MachineProfile machine, SteamAppDetails game)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(game);

        // === Bloqueador absoluto: plataforma incompatível ===
        string? blocker = null;
        // A Windows user is blocked only when the game lists macOS and not Windows. A game that
        // flags neither platform is not blocked.
        if (machine.IsMac && !game.Mac)
            blocker = "Sem versão para macOS";
        else if (!machine.IsMac && !game.Windows && game.Mac)
            blocker = "Sem versão para Windows";

        // === Seleção de requisitos por plataforma do usuário ===
        // Usuário Mac tenta usar requisitos Mac; se faltarem, fallback para PC.
        bool useMac = machine.IsMac && game.Mac &&
            (game.MacMinimum is not null || game.MacRecommended is not null);
        // A Mac user is compared against the PC requirements when the store gives no Mac
        // requirements.
        var minReq = useMac ? game.MacMinimum : game.PcMinimum;
        var recReq = useMac ? game.MacRecommended : game.PcRecommended;
        bool hasRequirements = minReq is not null || recReq is not null;

        // === Scores do meu hardware ===
        double? myCpu = HardwareTiers.CpuScore(machine.CpuName);
        double? myGpu = HardwareTiers.GpuScore(machine.GpuName);

        // === Thresholds a partir dos requisitos da loja ===
        // CPU: campo "Processor".
        var (cpuMin, cpuRec) = Thresholds(Lowest(HardwareTiers.FindCpuScores(minReq?.Processor)),
                                          Lowest(HardwareTiers.FindCpuScores(recReq?.Processor)),
                                          RecommendedOverMinimum);

        // GPU: campo "Graphics"; em Mac, algumas lojas colocam a placa em Processor.
        var (gpuMin, gpuRec) = Thresholds(Lowest(GpuScores(minReq, useMac)),
                                          Lowest(GpuScores(recReq, useMac)),
                                          RecommendedOverMinimum);

        // RAM e VRAM: valor único da loja.
        var (ramMin, ramRec) = Thresholds(minReq?.MemoryGb, recReq?.MemoryGb, 1.0);
        var (vramMin, vramRec) = Thresholds(minReq?.VramGb, recReq?.VramGb, 1.0);

        // Zero or negative RAM counts as unknown, so that component abstains.
        double? myRam = machine.RamGb > 0 ? machine.RamGb : null;

        // === Componentes de hardware ===
        var cpuComp = Component.Create(myCpu, cpuMin, cpuRec);
        var gpuComp = Component.Create(myGpu, gpuMin, gpuRec);
        var ramComp = Component.Create(myRam, ramMin, ramRec);
        var vramComp = Component.Create(machine.VramGb, vramMin, vramRec);

        // === Score 0–100 (gargalo domina) ===
        // - CPU e GPU comparáveis: 70% do pior + 30% da média.
        // - Só um comparável: vale a nota dele.
        // - Nenhum comparável: 70 com requisitos, 50 sem.
        double score = gpuComp.Score(gate: false) is { } g && cpuComp.Score(gate: false) is { } c
            ? 0.7 * Math.Min(g, c) + 0.3 * (g + c) / 2
            : gpuComp.Score(gate: false) ?? cpuComp.Score(gate: false) ?? (hasRequirements ? 70 : 50);

        // For example, GPU 60 and CPU 90 blend to 0.7 × 60 + 0.3 × 75 = 64.5.
        if (cpuComp.Score(gate: false) is null && gpuComp.Score(gate: false) is null)
            score = Math.Min(score, 70); // incerteza: não atrapalha

        // RAM e VRAM limitam o score pela própria nota.
        if (ramComp.Score(gate: true) is { } r) score = Math.Min(score, r);
        // Gated scores reach 100 at the recommended value, so RAM and VRAM only lower the score
        // when they fall short. RAM midway between minimum and recommended caps the score at 72.5.
        if (vramComp.Score(gate: true) is { } v) score = Math.Min(score, v);

        // === Atende mínimo/recomendado: todos os componentes comparáveis precisam atender ===
        var comparable = new[] { cpuComp, gpuComp, ramComp, vramComp }.Where(x => x.Comparable).ToList();
        // With no comparable component this is false, so the grade also receives the failing flag.
        bool meetsMinimum = blocker is null && comparable.Count > 0 && comparable.All(x => x.MeetsMinimum);
        bool meetsRecommended = meetsMinimum && comparable.All(x => x.MeetsRecommended);

        // Bloqueador por plataforma: trava a nota em reprovado sem esconder o diagnóstico real.
        if (blocker is not null)
            score = Math.Min(score, 10);

        int finalScore = (int)Math.Round(Math.Clamp(score, 0, 100));

        // === Gargalo: componente com menos folga sobre o recomendado ===
        // Com folga de 1,2× ou mais em todos, gargalo é ruído.
        string? bottleneck = blocker != null ? null : Bottleneck(cpuComp, gpuComp, ramComp, vramComp);

        // === FPS por preset (apenas se rolar estimar) ===
        IReadOnlyList<FpsEstimate> fps = blocker != null ? [] : EstimateFps(cpuComp, gpuComp, ramComp, vramComp);

        // === Confiança: média só quando hardware e mínimo de CPU e GPU são conhecidos ===
        string confidence = myCpu is null || myGpu is null || cpuMin is null || gpuMin is null
            ? ConfidenceLow
            : ConfidenceMedium;

        // === Tabela pronta pra renderizar (VRAM só quando a loja informa) ===
        var rows = new List<RequirementCheck>
        {
            new("CPU",  Text(minReq?.Processor), Text(recReq?.Processor),
                machine.Cores > 0 ? $"{machine.CpuName} ({machine.Cores} núcleos)" : machine.CpuName, cpuComp.Status),
            new("GPU",  Text(minReq?.Graphics), Text(recReq?.Graphics), machine.GpuName, gpuComp.Status),
            new("RAM",  Gb(minReq?.MemoryGb),   Gb(recReq?.MemoryGb),   Gb(myRam),         ramComp.Status),
        };
        // vramMin is set whenever the store lists VRAM at either level.
        if (vramMin is not null)
            rows.Add(new RequirementCheck("VRAM", Gb(minReq?.VramGb), Gb(recReq?.VramGb), Gb(machine.VramGb), vramComp.Status));
        // Storage is shown but never checked.
        rows.Add(new RequirementCheck("Armazenamento", Gb(minReq?.StorageGb), Gb(recReq?.StorageGb), "—", CheckStatus.Unknown));
        // Restrição de plataforma apontada numa linha que o mesmo relatório já tem.
        rows.Add(new RequirementCheck("Sistema", Text(minReq?.Os), Text(recReq?.Os),
            machine.IsMac ? "macOS" : "Windows", blocker is null ? CheckStatus.MeetsMinimum : CheckStatus.Below));

        string verdict = Verdict(finalScore, blocker, hasRequirements, cpuComp.Score(false) is not null || gpuComp.Score(false) is not null);
        var grade = GradeScale.FromScore(finalScore, blocker is not null || !meetsMinimum);

        // Without requirements the confidence is always low.
        return new CompatibilityResult(Score: finalScore, Grade: grade, Verdict: verdict,
            MeetsMinimum: meetsMinimum,
            MeetsRecommended: meetsRecommended,
            Checks: rows, Fps: fps, Bottleneck: bottleneck,
            Confidence: hasRequirements ? confidence : ConfidenceLow, Blocker: blocker);
    }

    // ---------------- helpers internos ----------------

    private static string Verdict(int score, string? blocker, bool hasRequirements, bool compared)
    {
        // This must match the literal assigned to blocker above. Any other blocker text falls
        // through to the Windows message.
        if (blocker is not null)
            return blocker == "Sem versão para macOS"
                ? "Este jogo não tem versão para macOS."
                : "Este jogo não tem versão para Windows.";
        if (!hasRequirements) return "A loja não informa os requisitos deste jogo.";
        if (!compared)        return "Não deu para comparar processador e placa de vídeo com os requisitos.";

        // Arms run from highest to lowest and the first match wins, so 84 gives the Médio verdict.
        return score switch
        {
            >= 95 => "Roda com folga, até no Ultra.",
            >= 85 => "Atende o recomendado: roda bem no Alto.",
            >= 70 => "Roda bem no Médio, com alguns ajustes.",
            >= 60 => "Atende o mínimo: jogue no Baixo ou Médio.",
            >= 40 => "Abaixo do mínimo: pode rodar no Baixo, com travadas.",
            _     => "Muito abaixo do mínimo: não recomendado."
        };
    }

    private static string? Bottleneck(Component cpu, Component gpu, Component ram, Component vram)
    {
        var bottlenecks = new List<(string Name, double Ratio)>();
        if (cpu.Ratio is { } cr) bottlenecks.Add(("CPU", cr));
        if (gpu.Ratio is { } gr) bottlenecks.Add(("GPU", gr));
        if (ram.Ratio is { } rr) bottlenecks.Add(("Memória", rr));
        // A VRAM shortfall is reported as "GPU". MinBy keeps the first entry on a tie, so CPU wins
        // over GPU.
        if (vram.Ratio is { } vr) bottlenecks.Add(("GPU", vr));
        if (bottlenecks.Count == 0) return null;
        var min = bottlenecks.MinBy(x => x.Ratio);
        // Ratios are against the recommended value, so at 1.2× or more on every component no
        // bottleneck is named.
        return min.Ratio >= 1.2 ? null : min.Name;
    }

    /// <summary>
    /// Estima FPS por preset sempre que a GPU é comparável.
    /// Modelo: curva de potência entre o FPS de referência no "mínimo" e no "recomendado",
    /// para GPU e CPU; vale o menor dos dois, escalado pelo multiplicador do preset e pela RAM
    /// (e pela VRAM no Alto e no Ultra).
    /// </summary>
    private static IReadOnlyList<FpsEstimate> EstimateFps(Component cpu, Component gpu, Component ram, Component vram)
    {
        if (gpu.Ratio is null) return [];

        double memory = ram.Status switch { CheckStatus.Below => 0.7, CheckStatus.BetweenMinimumAndRecommended => 0.92, _ => 1.0 };

        var estimates = new List<FpsEstimate>(Presets.Length);
        foreach (var (name, fpsMult, cpuMult) in Presets)
        {
            double? gpuFps = Interpolate(gpu, 30, 60);
            // MaxValue keeps an unknown side from limiting the minimum. If both are unknown, the
            // clamp below caps the rate at 999.
            double gpuPerf = gpuFps is { } g ? g * fpsMult : double.MaxValue;
            double? cpuFps = Interpolate(cpu, 55, 90);
            double cpuPerf = cpuFps is { } c ? c * cpuMult : double.MaxValue;
            double baseFps = Math.Min(gpuPerf, cpuPerf) * memory;

            // VRAM only scales the heavier presets. Below the minimum it costs 25%.
            if (name is "Alto" or "Ultra")
            {
                double vramFactor = vram.Status switch { CheckStatus.Below => 0.75, CheckStatus.BetweenMinimumAndRecommended => 0.9, _ => 1.0 };
                baseFps *= vramFactor;
            }
            double ramPenalty = memory < 1 ? 0.05 : 0;
            // The second figure is the lower end of the range: 72% of the base rate, or 62% of the
            // CPU-bound rate, each 5 points lower when RAM is short. At Alto with GPU and CPU both
            // at recommended and enough RAM, the base is 60 and the second figure is min(43.2,
            // 55.8). The range is 60/43.
            double onePercentLow = Math.Min(baseFps * (0.72 - ramPenalty), cpuPerf * memory * (0.62 - ramPenalty));
            int average = (int)Math.Round(Math.Clamp(baseFps, 1, 999));
            // Clamping to [1, average] keeps the second figure from ever exceeding the first.
            estimates.Add(new FpsEstimate(name, average, (int)Math.Round(Math.Clamp(onePercentLow, 1, average))));
        }
        return estimates;
    }

    /// <summary>
    /// FPS = fpsAtRec × (mine / rec)^exp, com o expoente tirado dos dois pontos de referência
    /// e clampado em [0.5, 1.2]. Quando mínimo e recomendado quase coincidem, o expoente é 0.9.
    /// </summary>
    private static double? Interpolate(Component c, double fpsAtMin, double fpsAtRec)
    {
        if (c.Mine is not { } mine || c.Min is not { } min || c.Rec is not { } rec || min <= 0 || rec <= 0)
            return null;
        // The exponent comes from the two reference points. When rec was derived as 1.4 × min, the
        // GPU gives ln 2 / ln 1.4 ≈ 2.06, which is clamped to 1.2. At ratios of 1.05 or less the
        // logarithm is near zero, so a fixed 0.9 is used instead.
        double exp = rec / min > 1.05 ? Math.Clamp(Math.Log(fpsAtRec / fpsAtMin) / Math.Log(rec / min), 0.5, 1.2) : 0.9;
        return fpsAtRec * Math.Pow(mine / rec, exp);
    }

    /// <summary>
    /// GPU: primeiro tenta "Graphics"; em Mac, sem nada ali, tenta "Processor".
    /// </summary>
    private static IReadOnlyList<double> GpuScores(SystemRequirements? req, bool mac)
    {
        var gpu = HardwareTiers.FindGpuScores(req?.Graphics);
        // The Processor field is tried only when Graphics yields no match.
        return gpu.Count == 0 && mac ? HardwareTiers.FindGpuScores(req?.Processor) : gpu;
    }

    /// <summary>
    /// Quando a loja lista múltiplas opções para o mesmo campo (ex.: "Intel i5 ou AMD Ryzen 5"),
    /// vale a opção mais fraca.
    /// </summary>
    private static double? Lowest(IReadOnlyList<double> scores) =>
        scores.Count == 0 ? null : scores.Min();

    /// <summary>
    /// Devolve (mínimo, recomendado) a partir do que é listado. Se só um está disponível, deriva o outro
    /// pelo fator <paramref name="factor"/>; se nenhum, devolve null nos dois.
    /// </summary>
    private static (double? Min, double? Rec) Thresholds(double? min, double? rec, double factor)
    {
        // With RAM min 8 only, the result is (8, 8). With CPU rec 7 only, it is (5, 7). A rec
        // listed below min is raised to min, so rec ≥ min always holds.
        return (min, rec) switch
        {
            (null, null)    => (null, null),
            (double m, null) => (m, m * factor),
            (null, double r) => (r / factor, r),
            (double m, double r) => (m, Math.Max(m, r)),
        };
    }

    /// <summary>
    /// Um componente (meu valor, mínimo, recomendado): a linha da tabela, o gargalo
    /// e a nota usam os mesmos números.
    /// </summary>
    private readonly record struct Component(double? Mine, double? Min, double? Rec)
    {
        public static Component Create(double? mine, double? min, double? rec) => new(mine, min, rec);

        /// <summary>
        /// A null Mine or Min makes the lifted comparison false, so unknown values never meet a
        /// level.
        /// </summary>
        public bool MeetsMinimum     => Mine >= Min * Tolerance;
        public bool MeetsRecommended => Mine >= Rec * Tolerance;

        public double? Ratio => Mine is { } m && Rec is { } r && r > 0 ? m / r : null;

        /// <summary>Mine, Min and Rec known and Min positive: the condition under which Score stops abstaining.</summary>
        public bool Comparable => Mine is not null && Min is > 0 && Rec is not null;

        public CheckStatus Status =>
            !Comparable
                ? CheckStatus.Unknown
                : !MeetsRecommended
                    ? !MeetsMinimum ? CheckStatus.Below : CheckStatus.BetweenMinimumAndRecommended
                    : CheckStatus.MeetsRecommended;

        /// <summary>
        /// Traduz "meu hardware vs requisitos" em 0–100: abaixo do mínimo a nota cai abaixo de 60,
        /// entre mínimo e recomendado vai de 60 a 85, e acima do recomendado sobe até 100
        /// (com <paramref name="gate"/>, vai direto a 100).
        /// Sem valor comparável, abstém-se (null).
        /// </summary>
        public double? Score(bool gate)
        {
            if (Mine is not { } rawMine || Min is not { } min || Rec is not { } rec || min <= 0) return null;
            // Dividing by Tolerance keeps the score consistent with MeetsMinimum: a machine at 97%
            // of the minimum scores exactly 60.
            double mine = rawMine / Tolerance;
            // For example, half the minimum scores 60 × 0.5^1.2 ≈ 26.
            if (mine < min)                            return 60 * Math.Pow(mine / min, 1.2);
            // This line is reached only when min ≤ mine < rec, so rec − min is positive here.
            if (mine < rec)                            return 60 + 25 * (mine - min) / (rec - min);
            if (gate)                                  return 100;
            // Twice the recommended scores 100, and 1.5× scores about 93.8.
            return 85 + 15 * Math.Clamp(Math.Log2(mine / rec), 0, 1);
        }
    }

    /// <summary>Renderizador de célula vazia ("—"), em vez de null solto na tabela.</summary>
    private static string Text(string? s) => string.IsNullOrWhiteSpace(s) ? "—" : s;
    /// <summary>
    /// "0.#" keeps one decimal place: 7.5 renders as "7,5 GB" and 16 as "16 GB".
    /// </summary>
    private static string Gb(double? gb) => gb is { } v ? v.ToString("0.#", PtBr) + " GB" : "—";

    /// <summary>Cultura única — decimal é vírgula em pt-BR independente do locale do SO.</summary>
    private static readonly System.Globalization.CultureInfo PtBr = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
}
