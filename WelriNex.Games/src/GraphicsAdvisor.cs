/*
 * Turns a compatibility result and a machine profile into an ordered list of graphics settings,
 * each with a plain-language reason. Recommend reads the score, bottleneck, blocker and FPS
 * estimates from the result, and the GPU name, Mac flag, RAM and VRAM from the machine. The preset
 * it derives from the score is reused for the shadows choice and to pick the FPS estimate behind
 * the frame cap. Texture advice is delegated to Textures.
 */
namespace WelriNex.Games;

/// <summary>Uma recomendação de configuração gráfica com o motivo em linguagem simples.</summary>
public sealed record GraphicsSetting(string Name, string Recommended, string Reason);

/// <summary>
/// Recomenda configurações gráficas a partir do resultado de compatibilidade, explicando o porquê de
/// cada item. A meta padrão é <b>60 fps estáveis e sem engasgos</b>: quando o processador é o gargalo,
/// o caminho é baixar a distância de visão e as sombras e travar o FPS, não baixar a resolução.
/// </summary>
public static class GraphicsAdvisor
{
    /// <summary>
    /// Both arguments must be non-null. The returned list's order is the display order: six fixed
    /// entries, an optional CPU entry, and the frame cap last.
    /// </summary>
    public static IReadOnlyList<GraphicsSetting> Recommend(MachineProfile machine, CompatibilityResult result)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(result);

        // Any blocker means the game cannot run at all, so no settings are suggested and an empty
        // list comes back.
        if (result.Blocker is not null)
        {
            return [];
        }

        var score = result.Score;
        // Bottleneck is matched by exact string, so null or any other value leaves both flags
        // false and takes the neutral branches below.
        var cpuBound = result.Bottleneck == "CPU";
        var gpuBound = result.Bottleneck == "GPU";
        var gpu = machine.GpuName.ToLowerInvariant();
        // RTX detection is a substring test on the lowercased name. It chooses DLSS over FSR and
        // is one of the name checks that allow ray tracing.
        var hasRt = gpu.Contains("rtx");

        // Score thresholds run top-down, so 88 gives "Alto", 70 gives "Médio" and 69 gives
        // "Baixo".
        var preset = score >= 95 ? "Ultra" : score >= 85 ? "Alto" : score >= 70 ? "Médio" : "Baixo";

        // The Mac check comes first, so MetalFX wins even if the name contains "rtx". Otherwise a
        // score of 85 or more picks the Quality mode and anything lower picks Balanced.
        var upscaler = machine.IsMac ? "MetalFX (se o jogo oferecer)" : hasRt ? (score >= 85 ? "DLSS Qualidade" : "DLSS Equilíbrio") : (score >= 85 ? "FSR Qualidade" : "FSR Equilíbrio");
        var textures = Textures(machine);

        // Shadows go to Low when GPU-bound or below 70, then Medium when CPU-bound, and High only
        // for Ultra. Ray tracing is switched on only for a non-Mac card named rtx, rx 7, rx 9 or
        // arc, with a score of at least 90 and not GPU-bound.
        var settings = new List<GraphicsSetting>
        {
            new("Predefinição", preset,
                score >= 95 ? "Sua máquina passa com folga do recomendado."
                : score >= 85 ? "Você atende o recomendado, que costuma mirar 60 fps no Alto."
                : score >= 70 ? "Você fica entre o mínimo e o recomendado; o Médio equilibra visual e fluidez."
                : "Sua máquina está perto ou abaixo do mínimo; comece pelo Baixo e suba aos poucos."),

            // Resolução mira 1080p; se a lentidão é do processador, baixar resolução não alivia nada.
            score >= 70 || cpuBound
                ? new GraphicsSetting("Resolução", "1080p nativo",
                    cpuBound ? "Baixar a resolução não alivia o processador, que é o seu gargalo." : "Em 1080p a imagem fica nítida sem pesar demais.")
                : new GraphicsSetting("Resolução", "1080p com escala de 67–77% (ou 900p)", "Renderizar menos pixels é o jeito mais eficaz de ganhar FPS na placa de vídeo."),

            new GraphicsSetting("Upscaler",
                cpuBound ? upscaler + " (opcional)" : upscaler,
                cpuBound
                    ? "Com o processador limitando, o upscaler ajuda pouco; use só se a placa de vídeo estiver no limite."
                    : machine.IsMac ? "O MetalFX reconstrói a imagem a partir de uma resolução menor, aliviando a GPU do Mac."
                    : hasRt ? "O DLSS das RTX dá bastante FPS com perda mínima de qualidade."
                    : "O FSR funciona em qualquer placa e ganha FPS renderizando em resolução menor."),

            new GraphicsSetting("Texturas", textures.Value, textures.Reason),

            new GraphicsSetting("Sombras", gpuBound || score < 70 ? "Baixo" : (cpuBound ? "Médio" : preset == "Ultra" ? "Alto" : "Médio"),
                cpuBound ? "Sombras de alcance longo também pesam no processador; o Médio alivia sem estragar o visual."
                : "Sombras estão entre os ajustes mais pesados e mudam pouco a imagem durante o jogo."),

            machine.IsMac is false && (hasRt || gpu.Contains("rx 7") || gpu.Contains("rx 9") || gpu.Contains("arc")) && score >= 90 && !gpuBound
                ? new GraphicsSetting("Ray tracing", "Ligado (Médio) com upscaler", "Sua placa tem folga para ray tracing, desde que use o upscaler.")
                : new GraphicsSetting("Ray tracing", "Desligado",
                    machine.IsMac is false && (hasRt || gpu.Contains("rx 7") || gpu.Contains("rx 9") || gpu.Contains("arc"))
                        ? "Ray tracing custa 30–50% do FPS; só vale com bastante folga."
                        : "Sua placa não tem aceleração dedicada para ray tracing."),
        };

        // View distance and crowd density load the CPU, so this extra row appears only for a CPU
        // bottleneck.
        if (cpuBound)
        {
            settings.Add(new GraphicsSetting("Distância de visão / multidão", "Médio",
                "São os ajustes que mais pesam no processador, o seu gargalo."));
        }

        // Limite de FPS: sempre uma meta de FPS estável, que é o que deixa o jogo confortável.
        var target = result.Fps.FirstOrDefault(f => f.Preset == preset)?.AverageFps;
        // Target is null when no estimate matches the preset name, and then every pattern fails
        // and the last branch is used. For example, 40 fps gives a 30 cap, 52 gives 60, and 95
        // gives the monitor rate.
        settings.Add(target is < 45
            ? new GraphicsSetting("Limite de FPS", "30 fps", "Um limite estável é mais agradável que FPS oscilando abaixo de 45.")
            : target is < 90
                ? new GraphicsSetting("Limite de FPS", "60 fps", cpuBound ? "Travar em 60 deixa o processador com folga e melhora o 1% low (menos engasgos)." : "Travar em 60 deixa o tempo de quadro uniforme e evita engasgos.")
                : target is >= 90
                    ? new GraphicsSetting("Limite de FPS", "Taxa do monitor (com G-Sync/FreeSync)", "Você tem FPS de sobra; limite pouco abaixo da taxa do monitor.")
                    : new GraphicsSetting("Limite de FPS", "Taxa do monitor", "Evita que a placa trabalhe à toa e reduz o calor."));

        return settings;
    }

    /// <summary>
    /// On a Mac with unknown VRAM, RAM stands in because memory is shared, and 16 GB or more gives
    /// "Alto". A Mac with known VRAM falls through to the VRAM table.
    /// </summary>
    private static (string Value, string Reason) Textures(MachineProfile machine)
    {
        if (machine.IsMac)
        {
            if (machine.VramGb is null)
            {
                return machine.RamGb >= 16
                    ? ("Alto", "No Mac a memória é compartilhada com a GPU; com 16 GB ou mais dá para usar texturas altas.")
                    : ("Médio", "No Mac a memória é compartilhada com a GPU; com pouca RAM, texturas médias evitam travadas.");
            }
        }

        // Arms are tried in order, so 10 GB gives "Alto", 5 gives "Baixo/Médio" and 3 reaches the
        // final "Baixo". Numeric patterns never match null, so unknown VRAM lands on the null arm.
        return machine.VramGb switch
        {
            >= 12 => ("Ultra", "Com 12 GB ou mais de VRAM, texturas no máximo não pesam."),
            >= 8 => ("Alto", "8 GB de VRAM seguram texturas altas na maioria dos jogos atuais."),
            >= 6 => ("Médio", "Com 6 GB de VRAM, texturas acima do Médio podem causar engasgos."),
            >= 4 => ("Baixo/Médio", "4 GB de VRAM enchem rápido em jogos recentes; prefira texturas baixas ou médias."),
            null => ("Médio", "Não deu para saber a memória da placa de vídeo; comece no Médio."),
            _ => ("Baixo", "Pouca VRAM: texturas baixas evitam engasgos e quedas bruscas de FPS."),
        };
    }
}
