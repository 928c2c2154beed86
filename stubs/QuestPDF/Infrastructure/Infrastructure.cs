// Stand-in for QuestPDF (not the real library): a small layout engine that draws through
// SkiaSharp. It holds only what WelriNex.App's ReportPdf and ReportViewModel call.

namespace QuestPDF.Infrastructure;

public enum LicenseType
{
    Community
}

public enum ImageFormat
{
    Png
}

public sealed class ImageGenerationSettings
{
    /// <summary>Pixels per inch. A page of W points becomes W * RasterDpi / 72 pixels wide.</summary>
    public int RasterDpi { get; set; } = 288;
    public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
}

/// <summary>A slot that holds at most one element. The fluent extensions fill it.</summary>
public interface IContainer
{
}

public interface IDocumentContainer
{
}

/// <summary>
/// Immutable text style. Unset values fall through to the enclosing default style.
/// </summary>
public sealed record TextStyle
{
    public static TextStyle Default { get; } = new();

    internal string? Family { get; init; }
    internal float? Size { get; init; }
    internal string? Color { get; init; }
    internal int? Weight { get; init; }
    /// <summary>Extra space after each character, as a fraction of the font size.</summary>
    internal float? Spacing { get; init; }

    public TextStyle FontFamily(string family) => this with { Family = family };
    public TextStyle FontSize(float size) => this with { Size = size };
    public TextStyle FontColor(string color) => this with { Color = color };
    public TextStyle LetterSpacing(float spacing) => this with { Spacing = spacing };
    public TextStyle SemiBold() => this with { Weight = 600 };
    public TextStyle Bold() => this with { Weight = 700 };
    public TextStyle Black() => this with { Weight = 900 };

    /// <summary>This style with every value <paramref name="over"/> sets taking precedence.</summary>
    internal TextStyle Override(TextStyle over) => new()
    {
        Family = over.Family ?? Family,
        Size = over.Size ?? Size,
        Color = over.Color ?? Color,
        Weight = over.Weight ?? Weight,
        Spacing = over.Spacing ?? Spacing
    };
}
