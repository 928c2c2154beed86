using WelriNex.Core.Grading;

namespace WelriNex.Games;

/// <summary>Veredito de uma linha de requisito: abaixo do mínimo, entre mínimo e recomendado, ou acima.</summary>
public enum CheckStatus
{
    Unknown,
    Below,
    BetweenMinimumAndRecommended,
    MeetsMinimum,
    MeetsRecommended
}

/// <summary>
/// Uma linha da tabela comparativa (item · mínimo · recomendado · sua máquina · veredito).
/// </summary>
public sealed record RequirementCheck(string Item, string Minimum, string Recommended, string Yours, CheckStatus Status);

/// <summary>FPS estimado em um preset gráfico.</summary>
public sealed record FpsEstimate(string Preset, int AverageFps, int OnePercentLowFps);

/// <summary>
/// Veredito completo de compatibilidade de um jogo contra uma máquina — o que o relatório exibe.
/// </summary>
public sealed record CompatibilityResult(
    int Score,
    Grade Grade,
    string Verdict,
    bool MeetsMinimum,
    bool MeetsRecommended,
    IReadOnlyList<RequirementCheck> Checks,
    IReadOnlyList<FpsEstimate> Fps,
    string? Bottleneck,
    string Confidence,
    string? Blocker);
