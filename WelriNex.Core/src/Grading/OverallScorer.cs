using WelriNex.Core.Model;

namespace WelriNex.Core.Grading;

/// <summary>
/// The machine's one overall 0–100 score (docs/ui-spec.md §16).
///
/// Weighted, not a flat average of the 7 components: CPU, memory, and storage together can't be
/// beaten by a perfect power supply — a machine that can't complete a CPU benchmark is unusable
/// regardless of everything else (product-spec.md §15 still applies underneath). Weights here are
/// deliberate product decisions, same as the attribute weights.
///
/// Components with no score at all (no attribute could be tested) drop out of the average — the
/// weight redistributes to the rest instead of counting the unknown as zero.
/// </summary>
public static class OverallScorer
{
    /// <summary>
    /// Relative importance of each component to the overall score. Sums to 1 — not enforced again
    /// here. A component kind missing from this list weighs 0.05.
    /// </summary>
    public static readonly IReadOnlyDictionary<ComponentKind, double> Weights =
        new Dictionary<ComponentKind, double>
        {
            [ComponentKind.Processor] = 0.22,
            [ComponentKind.Graphics] = 0.22,
            [ComponentKind.Memory] = 0.16,
            [ComponentKind.Motherboard] = 0.12,
            [ComponentKind.Storage] = 0.12,
            [ComponentKind.Power] = 0.10,
            [ComponentKind.Cooling] = 0.06,
        };

    // The overall score can't read better than the worst condition found allows: an unstable
    // component keeps it at D or below, a physical defect at E.
    private const double UnstableCap = 59.0;
    /// <summary>
    /// Each cap sits one below a grade threshold, so a capped score lands in E (39 &lt; 40) or D
    /// (59 &lt; 60).
    /// </summary>
    private const double DefectCap = 39.0;

    /// <summary>
    /// Returns null when no component produced anything gradable — an honest "não analisado" rather
    /// than a fabricated 0. Several results of the same kind are averaged before weighting.
    /// </summary>
    public static OverallScore? Compute(IEnumerable<ComponentResult> components)
    {
        // Unscored components add nothing to weightedSum or totalWeight, but their Condition still
        // counts for the caps below.
        var all = components.ToList();
        var scored = all.Where(c => c.Score.HasValue).ToList();
        if (scored.Count == 0)
        {
            return null;
        }

        double weightedSum = 0;
        double totalWeight = 0;
        foreach (var group in scored.GroupBy(c => c.Kind))
        {
            var weight = Weights.GetValueOrDefault(group.Key, 0.05);
            // Averaging per kind first means two disks at 90 and 70 count once as Storage 80 at
            // weight 0.12, not twice.
            weightedSum += group.Average(c => c.Score!.Value) * weight;
            totalWeight += weight;
        }

        // Dividing by totalWeight rather than by 1 hands the weight of missing kinds to the rest.
        // Example: only Processor 80 (0.22) and Memory 60 (0.16) gives (17.6 + 9.6) / 0.38 =
        // 71.58, which rounds to 72.
        var score = Math.Round(weightedSum / totalWeight);
        string? capReason = null;
        var defective = all.FirstOrDefault(c => c.Condition == ComponentCondition.PhysicalDefect);
        var unstable = all.FirstOrDefault(c => c.Condition == ComponentCondition.Unstable);
        // The defect check runs first, so it wins over instability. A score already at or under
        // the cap keeps its value and leaves capReason null. Only the first matching component is
        // named.
        if (defective is not null && score > DefectCap)
        {
            score = DefectCap;
            capReason = defective.Kind.DisplayName() + " com defeito físico";
        }
        else if (unstable is not null && score > UnstableCap)
        {
            score = UnstableCap;
            capReason = unstable.Kind.DisplayName() + " instável";
        }

        // Alerts only turn SS into S, so they have no effect on a capped score.
        var hasAlerts = scored.Any(c => c.HasAlert);
        return new OverallScore(score, GradeScale.FromScore(score, hasAlerts), capReason);
    }
}
