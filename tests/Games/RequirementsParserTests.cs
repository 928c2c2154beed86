/*
 * Checks that RequirementsParser.Parse turns one store requirements HTML block, labelled in
 * English or Brazilian Portuguese, into a SystemRequirements with text fields and sizes in GB. It
 * returns null when the block holds no text.
 */
using WelriNex.Games;
using Xunit;

namespace WelriNex.Tests.Games;

public class RequirementsParserTests
{
    [Fact]
    public void ParsesSteamEnglishBlock()
    {
        const string html = "<strong>Minimum:</strong><br><ul class=\"bb_ul\">" +
            "<li><strong>OS:</strong> Windows&nbsp;10 64-bit<br></li>" +
            "<li><strong>Processor:</strong> Intel Core i5-4460 / AMD FX-6300<br></li>" +
            "<li><strong>Memory:</strong> 4096 MB RAM<br></li>" +
            "<li><strong>Graphics:</strong> Intel HD 4000 (128 MB) / GTX 760 2 GB / R9 280X 3GB<br></li>" +
            "<li><strong>DirectX:</strong> Version 11<br></li>" +
            "<li><strong>Storage:</strong> 50 GB available space</li></ul>";

        var r = RequirementsParser.Parse(html);

        Assert.NotNull(r);
        Assert.Equal("Windows 10 64-bit", r.Os);
        Assert.Equal("Intel Core i5-4460 / AMD FX-6300", r.Processor);
        Assert.Equal("Intel HD 4000 (128 MB) / GTX 760 2 GB / R9 280X 3GB", r.Graphics);
        // 4096 MB becomes 4 GB, and the non-breaking space entity in the OS line becomes a plain
        // space.
        Assert.Equal(4, r.MemoryGb);
        Assert.Equal(50, r.StorageGb);
        Assert.Equal(2, r.VramGb); // smallest plausible size; 128 MB is not VRAM
        // Only the number is kept from the DirectX line.
        Assert.Equal("11", r.DirectX);
        // RawText keeps the heading and puts each item on its own line.
        Assert.StartsWith("Minimum:\nOS: Windows 10 64-bit\n", r.RawText);
    }

    [Fact]
    public void ParsesPtBrLabelsWithAccentsAsterisksAndDecimalCommas()
    {
        const string html = "<ul><li><strong>SO *:</strong> Windows 10</li>" +
            "<li><strong>Processador:</strong> Ryzen 5 3600</li>" +
            "<li><strong>Memória:</strong> 16 GB de RAM</li>" +
            "<li><strong>Placa de vídeo:</strong> RTX 2060 (6 GB)</li>" +
            "<li><strong>Armazenamento:</strong> 1,5 TB disponíveis</li></ul>";

        var r = RequirementsParser.Parse(html);

        Assert.NotNull(r);
        Assert.Equal(("Windows 10", "Ryzen 5 3600", "RTX 2060 (6 GB)"), (r.Os, r.Processor, r.Graphics));
        // The decimal comma is read as a point and TB is converted at 1024 GB, so 1,5 TB gives
        // 1536.
        Assert.Equal((16.0, 1536.0, 6.0), (r.MemoryGb!.Value, r.StorageGb!.Value, r.VramGb!.Value));
    }

    [Fact]
    public void BlankOrTagOnlyHtmlGivesNull()
    {
        Assert.Null(RequirementsParser.Parse("  "));
        Assert.Null(RequirementsParser.Parse("<ul class=\"bb_ul\"><li></li></ul><br>"));
    }
}
