using WelriNex.Core.Grading;

namespace WelriNex.Core.Model;

/// <summary>
/// One component's evaluation within a scan. Score + Grade may be null when every attribute needed
/// to grade it came back <see cref="HealthStatus.NotTested"/> (docs/product-spec.md §19 — scored as
/// "nothing evaluated", not a defect). <see cref="Condition"/> is computed, never user-set.
/// </summary>
public sealed record ComponentResult(
    ComponentKind Kind,
    IReadOnlyList<AttributeResult> Attributes,
    double? Score,
    Grade? Grade,
    ComponentCondition Condition
)
{
    /// <summary>
    /// True for any condition other than Normal, or for any attribute at Warning. A Critical
    /// attribute on a component whose condition is Normal does not count here.
    /// </summary>
    public bool HasAlert =>
        Condition != ComponentCondition.Normal || Attributes.Any(a => a.Status == HealthStatus.Warning);
}
