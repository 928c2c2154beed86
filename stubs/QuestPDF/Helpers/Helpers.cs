// Stand-in for QuestPDF (not the real library): a small layout engine that draws through
// SkiaSharp. It holds only what WelriNex.App's ReportPdf and ReportViewModel call.

namespace QuestPDF.Helpers;

/// <summary>Page size in points (1/72 inch).</summary>
public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    /// <summary>210 × 297 mm.</summary>
    public static PageSize A4 { get; } = new(595.4f, 842f);
}

public static class Colors
{
    public const string White = "#FFFFFF";
}
