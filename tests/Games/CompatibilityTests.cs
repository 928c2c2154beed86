/*
 * Exercises CompatibilityEvaluator.Evaluate, which rates a MachineProfile against a store game's
 * minimum and recommended SystemRequirements. The result carries a score, grade, checks, verdict,
 * confidence, FPS estimates and any platform blocker. Min and Rec fix one requirement pair, whose
 * hardware tiers are given in the comment below. The Game and Pc helpers fill every other field
 * with fixed values, so each test varies only what it checks.
 */
using WelriNex.Core.Grading;
using WelriNex.Games;
using Xunit;

namespace WelriNex.Tests.Games;

public class CompatibilityTests
{
    // CPU: i3-8100 (rule: 125 × 0.86 ≈ 108) → i7-8700K (150). GPU: GTX 960 (52) → GTX 1070 (133). RAM 8 → 16 GB.
    private static readonly SystemRequirements Min = new("", "Windows 10", "Intel Core i3-8100", "NVIDIA GeForce GTX 960", 8, 50, null, null);
    private static readonly SystemRequirements Rec = new("", "Windows 10", "Intel Core i7-8700K", "NVIDIA GeForce GTX 1070", 16, 50, null, null);

    private static SteamAppDetails Game(bool windows = true, bool mac = false, SystemRequirements? min = null, SystemRequirements? rec = null) =>
        new(1, "Jogo", "", windows, mac, min, rec, null, null);

    private static MachineProfile Pc(string cpu, string gpu, double ram, bool isMac = false) => new(cpu, 6, gpu, ram, null, isMac);

    [Theory]
    [InlineData(true, true, false, "Sem versão para macOS")]
    [InlineData(false, false, true, "Sem versão para Windows")]
    [InlineData(false, false, false, null)] // store flags no platform: not blocked
    public void PlatformBlockerCapsScoreAndDropsFps(bool machineIsMac, bool gameWindows, bool gameMac, string? blocker)
    {
        var machine = Pc("Intel Core i7-12700K", "NVIDIA GeForce RTX 3080", 32, machineIsMac);
        var result = CompatibilityEvaluator.Evaluate(machine, Game(gameWindows, gameMac, Min, Rec));

        // A Mac facing a Windows-only game, or the reverse, gets the blocker text. A game that
        // flags no platform at all is not blocked.
        Assert.Equal(blocker, result.Blocker);
        if (blocker is null)
        {
            Assert.True(result.MeetsRecommended);
            Assert.NotEmpty(result.Fps);
        }
        else
        {
            // A blocker overrides the hardware: even this high-end machine drops to E, with no FPS
            // estimates and no bottleneck.
            Assert.True(result.Score <= 10);
            Assert.Equal(Grade.E, result.Grade);
            Assert.False(result.MeetsMinimum);
            Assert.Empty(result.Fps);
            Assert.Null(result.Bottleneck);
        }
    }

    [Theory]
    [InlineData("Intel Core 2 Duo", "NVIDIA GeForce GT 710", 4, CheckStatus.Below, 8, Grade.E)]
    [InlineData("Intel Core i5-8400", "NVIDIA GeForce GTX 1060", 14, CheckStatus.BetweenMinimumAndRecommended, 73, Grade.C)]
    [InlineData("Intel Core i7-12700K", "NVIDIA GeForce RTX 3080", 32, CheckStatus.MeetsRecommended, 94, Grade.S)]
    public void MachineIsRatedAgainstMinimumAndRecommended(string cpu, string gpu, double ram, CheckStatus expected, int score, Grade grade)
    {
        var result = CompatibilityEvaluator.Evaluate(Pc(cpu, gpu, ram), Game(min: Min, rec: Rec));

        // Each row puts CPU, GPU and RAM in the same band. The two Meets flags are then checked
        // against that band.
        Assert.Equal([expected, expected, expected], result.Checks.Where(c => c.Item is "CPU" or "GPU" or "RAM").Select(c => c.Status));
        Assert.Equal(expected != CheckStatus.Below, result.MeetsMinimum);
        Assert.Equal(expected == CheckStatus.MeetsRecommended, result.MeetsRecommended);
        // The scores 8, 73 and 94 fall in the E, C and S bands that the overall scoring tests also
        // pin.
        Assert.Equal((score, grade), (result.Score, result.Grade));
        Assert.Equal(CompatibilityEvaluator.ConfidenceMedium, result.Confidence);
    }

    [Fact]
    public void MissingOrUncomparableRequirementsGiveNeutralScores()
    {
        var machine = Pc("Intel Core i5-8400", "NVIDIA GeForce GTX 1060", 16);

        // With no requirement blocks, the result is a neutral 50, MeetsMinimum is false and
        // confidence is low.
        var none = CompatibilityEvaluator.Evaluate(machine, Game());
        Assert.Equal((50, "A loja não informa os requisitos deste jogo.", false, CompatibilityEvaluator.ConfidenceLow),
            (none.Score, none.Verdict, none.MeetsMinimum, none.Confidence));

        var vague = new SystemRequirements("", null, "Qualquer processador moderno", "Placa compatível com DirectX 11", null, null, null, null);
        // A minimum block that names no recognisable hardware scores 70 rather than the 50 given
        // when there are no requirements.
        var uncomparable = CompatibilityEvaluator.Evaluate(machine, Game(min: vague));
        Assert.Equal((70, "Não deu para comparar processador e placa de vídeo com os requisitos."),
            (uncomparable.Score, uncomparable.Verdict));
    }
}
