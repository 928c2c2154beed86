// Stand-in for QuestPDF (not the real library): a small layout engine that draws through
// SkiaSharp. It holds only what WelriNex.App's ReportPdf and ReportViewModel call.

using SkiaSharp;

namespace QuestPDF.Drawing;

public static class FontManager
{
    static readonly List<SKTypeface> Registered = [];
    static readonly Lock Gate = new();

    /// <summary>
    /// Reads the whole stream now (the caller may dispose it right after) and keeps the typeface
    /// under the family name stored inside the font.
    /// </summary>
    public static void RegisterFont(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        using var data = SKData.CreateCopy(copy.ToArray());
        var typeface = SKTypeface.FromData(data)
            ?? throw new ArgumentException("The stream does not hold a font SkiaSharp can read.", nameof(stream));
        lock (Gate) Registered.Add(typeface);
    }

    /// <summary>
    /// The registered face of <paramref name="family"/> whose weight is closest to
    /// <paramref name="weight"/>; otherwise whatever the system matches; otherwise Skia's default.
    /// </summary>
    internal static SKTypeface Resolve(string? family, int weight)
    {
        lock (Gate) return Match(family, weight);
    }

    /// <summary>A face that has a glyph for <paramref name="codepoint"/>, preferring <paramref name="primary"/>.</summary>
    internal static SKTypeface ForCharacter(SKTypeface primary, int codepoint, int weight)
    {
        if (codepoint < 0x20 || primary.ContainsGlyph(codepoint)) return primary;
        lock (Gate) return Fallback(primary, codepoint, weight);
    }

    static SKFontStyle Style(int weight) =>
        new(weight, (int)SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);

    static SKTypeface Match(string? family, int weight)
    {
        var registered = Registered
            .Where(t => string.Equals(t.FamilyName, family, StringComparison.OrdinalIgnoreCase))
            .OrderBy(t => Math.Abs(t.FontWeight - weight))
            .ThenByDescending(t => t.FontWeight)
            .FirstOrDefault();

        return registered
               ?? (family is null ? null : SKFontManager.Default.MatchFamily(family, Style(weight)))
               ?? SKFontManager.Default.MatchFamily(null, Style(weight))
               ?? SKTypeface.Default;
    }

    static SKTypeface Fallback(SKTypeface primary, int codepoint, int weight) =>
        Registered.Where(t => t.ContainsGlyph(codepoint))
            .OrderBy(t => Math.Abs(t.FontWeight - weight))
            .FirstOrDefault()
        ?? SKFontManager.Default.MatchCharacter(primary.FamilyName, Style(weight), null, codepoint)
        ?? primary;
}
