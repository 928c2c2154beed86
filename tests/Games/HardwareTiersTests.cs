/*
 * Checks how HardwareTiers turns a name into a score. A table of known models is tried first,
 * rules with multipliers cover models outside it, laptop GPUs are scaled down, and unknown or
 * vague names give null or an empty list.
 */
using WelriNex.Games;
using Xunit;

namespace WelriNex.Tests.Games;

public class HardwareTiersTests
{
    [Fact]
    public void CpuScore_TableRowWinsAndRulesCoverUnlistedModels()
    {
        Assert.Equal(150, HardwareTiers.CpuScore("Intel(R) Core(TM) i7-8700K CPU @ 3.70GHz")); // table, rule would say 146
        Assert.Equal(117, HardwareTiers.CpuScore("11th Gen Intel(R) Core(TM) i5-1135G7 @ 2.40GHz")); // 150 × 0.78
        Assert.Equal(171, HardwareTiers.CpuScore("AMD Ryzen 7 5800X 8-Core Processor")); // 160 × 1.04 × 1.03
    }

    [Fact]
    public void GpuScore_LongestNameWinsAndLaptopPartsScoreLess()
    {
        // Matching takes the longest table name found, so the Ti suffix is not lost to the shorter
        // entry.
        Assert.Equal(200, HardwareTiers.GpuScore("NVIDIA GeForce RTX 3060 Ti")); // not the 160 of "rtx 3060"
        Assert.Equal(148, HardwareTiers.GpuScore("NVIDIA GeForce RTX 4060 Laptop GPU")); // 185 × 0.8
    }

    [Fact]
    public void UnknownNamesGiveNothing()
    {
        Assert.Null(HardwareTiers.CpuScore("Qualcomm Snapdragon X Elite"));
        Assert.Null(HardwareTiers.GpuScore("Apple M12")); // "m1" must not match inside "m12"
        Assert.Null(HardwareTiers.GpuScore(""));
        Assert.Empty(HardwareTiers.FindGpuScores("Placa compatível com DirectX 11"));
    }

    [Fact]
    public void FindCpuScores_ReturnsOneScorePerListedOption()
    {
        // Each option split by a slash gets its own score, in the order written.
        Assert.Equal([100.0, 72.0], HardwareTiers.FindCpuScores("Intel Core i5-4460 / AMD FX-6300"));
    }
}
