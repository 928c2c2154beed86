/*
 * Pins the grading rules in three layers. GradeScale.FromScore maps a 0–100 score to a letter, and
 * ComponentResult.Grade applies a part's condition on top of that. OverallScorer.Compute combines
 * parts into one weighted score, capped for unstable or defective parts. The Part helper builds a
 * minimal ComponentResult whose model is the kind name and which defaults to a normal, Ok part.
 */
using WelriNex.Core.Grading;
using WelriNex.Core.Model;
using Xunit;

namespace WelriNex.Tests.Core;

public class OverallScoringTests
{
    private static ComponentResult Part(ComponentKind kind, double? score,
        ComponentCondition condition = ComponentCondition.Normal, HealthStatus status = HealthStatus.Ok) =>
        new() { Kind = kind, Model = kind.ToString(), Score = score, Condition = condition, Status = status };

    [Fact]
    public void FromScore_EachThresholdIsInclusiveAndFractionsFallToTheLowerGrade()
    {
        (double Score, Grade Expected)[] cases =
        [
            (98, Grade.SS), (97.5, Grade.S), (92, Grade.S), (91.9, Grade.A), (85, Grade.A), (84.9, Grade.B),
            (75, Grade.B), (74.9, Grade.C), (60, Grade.C), (59.9, Grade.D), (40, Grade.D), (39.9, Grade.E),
        ];
        // The cases put the floors at SS 98, S 92, A 85, B 75, C 60 and D 40, with E below. 97.5
        // landing on S shows that no rounding up happens first.
        foreach (var (score, expected) in cases)
            Assert.True(expected == GradeScale.FromScore(score), $"{score} → {GradeScale.FromScore(score)}, expected {expected}");
    }

    [Fact]
    public void ComponentGrade_DefectIsE_UnstableIsAtMostDEvenUntested_UntestedHasNone()
    {
        Assert.Equal(Grade.E, Part(ComponentKind.Storage, null, ComponentCondition.PhysicalDefect).Grade);
        // An unstable part gets the lower of D and its score's own grade. A score of 100 would be
        // SS but is held to D, while 30 is already E.
        Assert.Equal(Grade.D, Part(ComponentKind.Memory, 100, ComponentCondition.Unstable).Grade);
        Assert.Equal(Grade.E, Part(ComponentKind.Memory, 30, ComponentCondition.Unstable).Grade);
        Assert.Equal(Grade.D, Part(ComponentKind.Memory, null, ComponentCondition.Unstable).Grade);
        Assert.Null(Part(ComponentKind.Graphics, null).Grade);
    }

    [Fact]
    public void Compute_IsNullWhenNothingWasScored()
    {
        Assert.Null(OverallScorer.Compute([Part(ComponentKind.Graphics, null), Part(ComponentKind.Power, null)]));
    }

    [Fact]
    public void Compute_AveragesEachKindThenWeightsOnlyScoredKinds()
    {
        // Processor 80 × 0.22 + Memory 60 × 0.16 + Storage avg(90, 70) × 0.12 = 36.8 over weight 0.50 → 73.6.
        var overall = OverallScorer.Compute(
        [
            Part(ComponentKind.Processor, 80), Part(ComponentKind.Memory, 60),
            Part(ComponentKind.Storage, 90), Part(ComponentKind.Storage, 70),
            Part(ComponentKind.Graphics, null),
        ]);

        Assert.NotNull(overall);
        // 73.6 rounds to 74, which sits in the C band from 60 up to 75. The ungraded GPU adds
        // nothing to either the sum or the weight.
        Assert.Equal(74, overall.Score);
        Assert.Equal(Grade.C, overall.Grade);
        Assert.Null(overall.CapReason);
    }

    [Fact]
    public void Compute_DefectCapsAt39EvenUnscoredAndWinsOverUnstable_UnstableCapsAt59_LowScoreKeepsItsValue()
    {
        var unstable = OverallScorer.Compute(
            [Part(ComponentKind.Processor, 100), Part(ComponentKind.Memory, 100, ComponentCondition.Unstable)]);
        // Both parts score 100, so the weighted mean is 100. The unstable memory pulls it down to
        // 59 and names itself as the cap reason.
        Assert.Equal(new OverallScore(59, Grade.D, "Memória RAM instável"), unstable);

        var both = OverallScorer.Compute(
        [
            Part(ComponentKind.Memory, 100, ComponentCondition.Unstable),
            Part(ComponentKind.Storage, null, ComponentCondition.PhysicalDefect),
        ]);
        // Storage has no score, so memory's 100 is the whole mean. The defect still caps it at 39,
        // and its reason replaces the unstable one.
        Assert.Equal(new OverallScore(39, Grade.E, "Armazenamento com defeito físico"), both);

        var alreadyLow = OverallScorer.Compute([Part(ComponentKind.Memory, 50, ComponentCondition.Unstable)]);
        // A mean of 50 is already under the 59 cap, so the score is kept and no cap reason is
        // given.
        Assert.Equal(new OverallScore(50, Grade.D, null), alreadyLow);
    }

    [Fact]
    public void Compute_AnyAlertTurnsPerfectScoreIntoS()
    {
        var overall = OverallScorer.Compute(
            [Part(ComponentKind.Processor, 100), Part(ComponentKind.Cooling, 100, status: HealthStatus.Warning)]);

        // The score stays 100, but a Warning on any part keeps the grade off SS.
        Assert.Equal(new OverallScore(100, Grade.S, null), overall);
    }
}
