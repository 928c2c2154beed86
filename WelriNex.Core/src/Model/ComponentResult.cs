using System.Text.Json.Serialization;
using WelriNex.Core.Grading;
using WelriNex.Core.Scanning;

namespace WelriNex.Core.Model;

/// <summary>
/// One component's evaluation within a scan. Score + Grade may be null when every attribute needed
/// to grade it came back <see cref="HealthStatus.NotTested"/> (docs/product-spec.md §19 — scored as
/// "nothing evaluated", not a defect). <see cref="Condition"/> is computed, never user-set.
/// </summary>
public sealed record ComponentResult
{
    public required ComponentKind Kind { get; init; }
    public required string Model { get; init; }
    public string Detail { get; init; } = "";

    public double? Score { get; init; }
    public HealthStatus Status { get; init; }

    public ComponentCondition Condition { get; init; }
    public string? StatusLabel { get; init; }
    public string Headline { get; init; } = "—";
    public string HeadlineCaption { get; init; } = "";
    public string Note { get; init; } = "";
    public IReadOnlyList<Metric> Metrics { get; init; } = Array.Empty<Metric>();

    /// <summary>
    /// Only Warning and Critical count; the flag is also passed to GradeScale when Grade is
    /// derived.
    /// </summary>
    public bool HasAlert => Status is HealthStatus.Warning or HealthStatus.Critical;

    /// <summary>
    /// Nota sintética do componente, ou <c>null</c> quando ele não foi testado.
    /// </summary>
    [JsonIgnore]
    public Grade? Grade => Condition switch
    {
        ComponentCondition.PhysicalDefect => Grading.Grade.E,
        ComponentCondition.Unstable => Score is double u ? Min(GradeScale.FromScore(u, HasAlert), Grading.Grade.D) : Grading.Grade.D,
        _ when Score is double s => GradeScale.FromScore(s, HasAlert),
        _ => null
    };

    /// <summary>
    /// Returns whichever grade has the lower enum value. Grade uses it to cap an Unstable component
    /// against D. An Unstable component with no Score gets D, as PhysicalDefect gets E even when
    /// untested.
    /// </summary>
    private static Grade Min(Grade a, Grade b) => a >= b ? b : a;
}
