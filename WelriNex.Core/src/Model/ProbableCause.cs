/*
 * Immutable record of a titled description with confidence and severity, plus optional Kind, Fix
 * and Impact.
 */
namespace WelriNex.Core.Model;

public sealed record ProbableCause(
    string Title,
    string Description,
    double Confidence,
    HealthStatus Severity)
{
    public ComponentKind? Kind { get; init; }

    public string? Fix { get; init; }

    public double? Impact { get; init; }
}
