namespace WelriNex.Core.Grading;

/// <summary>
/// The machine's overall score and grade. <see cref="CapReason"/> names the component that held the
/// score down, or is null when no cap applied.
/// </summary>
public sealed record OverallScore(
    double Score,
    Grade Grade,
    string? CapReason
);
