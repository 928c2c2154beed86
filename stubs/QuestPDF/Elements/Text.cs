// Stand-in for QuestPDF (not the real library): a small layout engine that draws through
// SkiaSharp. It holds only what WelriNex.App's ReportPdf and ReportViewModel call.

using System.Globalization;
using System.Text.RegularExpressions;
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

/// <summary>
/// Lays out styled text for the page layout engine and draws it with SkiaSharp. Each span's style
/// stacks over the page and block styles, and defaults to weight 400, size 12 and black. The text
/// is split into words, spaces and line breaks, and a word is cut wherever a character needs a
/// fallback face. A greedy wrap then builds lines of positioned runs, and a word wider than a line
/// is broken between characters. TextLines splits between lines at a page break, forcing at least
/// one line at the top of a page. TextBlock lays itself out again on every Measure, Split and Draw,
/// so page-number spans show the current context's numbers.
/// </summary>
internal enum SpanKind { Text, PageNumber, TotalPages }

internal sealed class Span(SpanKind kind, string text)
{
    public SpanKind Kind { get; } = kind;
    public string Text { get; } = text;
    public TextStyle Style { get; set; } = TextStyle.Default;
}

/// <summary>A style turned into what Skia draws with. Spacing is in points.</summary>
internal sealed record Resolved(SKFont Font, SKColor Color, float Spacing, int Weight)
{
    public static Resolved From(TextStyle style)
    {
        int weight = style.Weight ?? 400;
        float size = style.Size ?? 12;
        var typeface = FontManager.Resolve(style.Family, weight);
        return new(FontFor(typeface, size, weight), SKColor.Parse(style.Color ?? "#000000"),
            (style.Spacing ?? 0) * size, weight);
    }

    public Resolved WithTypeface(SKTypeface typeface) =>
        typeface == Font.Typeface ? this : this with { Font = FontFor(typeface, Font.Size, Weight) };

    // Fake bold when the closest face available is two weight classes too light.
    static SKFont FontFor(SKTypeface typeface, float size, int weight) => new(typeface, size)
    {
        Embolden = weight - typeface.FontWeight >= 200, Subpixel = true, Edging = SKFontEdging.Antialias,
        Hinting = SKFontHinting.None
    };
}

/// <summary>A piece of one line: text in one font, at an offset from the line start.</summary>
internal sealed record Run(string Text, Resolved Style, float X, float Width);

internal sealed record Line(IReadOnlyList<Run> Runs, float Width, float Ascent, float Descent)
{
    public float Height => Ascent + Descent;
}

/// <summary>Text already broken into lines: the parts a split text block leaves behind.</summary>
internal sealed class TextLines(IReadOnlyList<Line> lines) : Element
{
    public IReadOnlyList<Line> Lines { get; } = lines;

    public override Size Measure(LayoutContext ctx, float width) =>
        new(Lines.Select(l => l.Width).DefaultIfEmpty(0).Max(), Lines.Sum(l => l.Height));

    public override Parts Split(LayoutContext ctx, float width, float height, bool pageStart)
    {
        int count = 0;
        float used = 0;
        while (count < Lines.Count && used + Lines[count].Height <= height + Epsilon)
            used += Lines[count++].Height;
        if (count == 0 && pageStart && Lines.Count > 0) count = 1;

        if (count == Lines.Count) return new(this, null);
        if (count == 0) return new(null, this);
        return new(new TextLines(Lines.Take(count).ToList()), new TextLines(Lines.Skip(count).ToList()));
    }

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        if (ctx.Canvas is not { } canvas) return;
        using var paint = new SKPaint { IsAntialias = true };
        foreach (var line in Lines)
        {
            float baseline = y + line.Ascent;
            foreach (var run in line.Runs)
            {
                paint.Color = run.Style.Color;
                if (run.Style.Spacing == 0)
                {
                    canvas.DrawText(run.Text, x + run.X, baseline, run.Style.Font, paint);
                    continue;
                }
                float cx = x + run.X;
                foreach (var cluster in Clusters(run.Text))
                {
                    canvas.DrawText(cluster, cx, baseline, run.Style.Font, paint);
                    cx += run.Style.Font.MeasureText(cluster) + run.Style.Spacing;
                }
            }
            y += line.Height;
        }
    }

    internal static IEnumerable<string> Clusters(string text)
    {
        var e = StringInfo.GetTextElementEnumerator(text);
        while (e.MoveNext()) yield return e.GetTextElement();
    }
}

/// <summary>
/// Spans of styled text, word-wrapped to the width. Styles stack: page default, then the block's
/// default, then each span's own.
/// </summary>
internal sealed partial class TextBlock : Element
{
    public List<Span> Spans { get; } = [];
    public TextStyle Style { get; set; } = TextStyle.Default;

    public override Size Measure(LayoutContext ctx, float width) => Layout(ctx, width).Measure(ctx, width);

    public override Parts Split(LayoutContext ctx, float width, float height, bool pageStart)
    {
        var lines = Layout(ctx, width);
        var parts = lines.Split(ctx, width, height, pageStart);
        // Whole: keep the block itself, so page numbers are filled in again when drawn.
        return parts.Tail is null && parts.Head is not null ? new(this, null) : parts;
    }

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height) =>
        Layout(ctx, width).Draw(ctx, x, y, width, height);

    TextLines Layout(LayoutContext ctx, float width) => new(Break(Tokens(ctx), width));

    [GeneratedRegex(@"\r?\n|[ \t]+|[^ \t\r\n]+")]
    private static partial Regex TokenRegex();

    enum TokenKind { Word, Space, Newline }

    sealed record Token(TokenKind Kind, string Text, Resolved Style)
    {
        public float Width { get; } = Kind == TokenKind.Newline ? 0 : Measure(Text, Style);
    }

    static float Measure(string text, Resolved style) =>
        style.Font.MeasureText(text) + (style.Spacing == 0 ? 0 : style.Spacing * TextLines.Clusters(text).Count());

    /// <summary>Words, spaces and line breaks; a word is cut where its glyphs need another font.</summary>
    List<Token> Tokens(LayoutContext ctx)
    {
        var tokens = new List<Token>();
        var baseStyle = ctx.PageStyle.Override(Style);
        foreach (var span in Spans)
        {
            var style = Resolved.From(baseStyle.Override(span.Style));
            string text = span.Kind switch
            {
                SpanKind.PageNumber => ctx.PageNumber.ToString(CultureInfo.InvariantCulture),
                SpanKind.TotalPages => ctx.TotalPages.ToString(CultureInfo.InvariantCulture),
                _ => span.Text
            };

            foreach (Match m in TokenRegex().Matches(text))
            {
                if (m.Value[0] is '\r' or '\n') { tokens.Add(new(TokenKind.Newline, "", style)); continue; }
                var kind = m.Value[0] is ' ' or '\t' ? TokenKind.Space : TokenKind.Word;

                // Group the clusters by the face that has their glyphs.
                var current = new System.Text.StringBuilder();
                Resolved? currentStyle = null;
                foreach (var cluster in TextLines.Clusters(m.Value))
                {
                    var face = FontManager.ForCharacter(style.Font.Typeface, char.ConvertToUtf32(cluster, 0), style.Weight);
                    var clusterStyle = style.WithTypeface(face);
                    if (currentStyle is not null && clusterStyle != currentStyle)
                    {
                        tokens.Add(new(kind, current.ToString(), currentStyle));
                        current.Clear();
                    }
                    currentStyle = clusterStyle;
                    current.Append(cluster);
                }
                if (currentStyle is not null) tokens.Add(new(kind, current.ToString(), currentStyle));
            }
        }
        return tokens;
    }

    /// <summary>Greedy word wrap. Words longer than a whole line are cut between characters.</summary>
    static List<Line> Break(List<Token> tokens, float width)
    {
        var lines = new List<Line>();
        var runs = new List<Run>();
        var pendingSpaces = new List<Token>();
        float x = 0;
        Resolved? lastStyle = null;

        void Finish()
        {
            float ascent = 0, descent = 0;
            foreach (var style in runs.Count > 0 ? runs.Select(r => r.Style) : lastStyle is null ? [] : [lastStyle])
            {
                var metrics = style.Font.Metrics;
                ascent = Math.Max(ascent, -metrics.Ascent);
                descent = Math.Max(descent, metrics.Descent);
            }
            lines.Add(new Line(runs.ToList(), runs.Count > 0 ? runs[^1].X + runs[^1].Width : 0, ascent, descent));
            runs.Clear();
            pendingSpaces.Clear();
            x = 0;
        }

        void Place(Token token)
        {
            foreach (var space in pendingSpaces)
            {
                runs.Add(new Run(space.Text, space.Style, x, space.Width));
                x += space.Width;
            }
            pendingSpaces.Clear();
            runs.Add(new Run(token.Text, token.Style, x, token.Width));
            x += token.Width;
        }

        int i = 0;
        while (i < tokens.Count)
        {
            var token = tokens[i];
            lastStyle = token.Style;
            if (token.Kind == TokenKind.Newline) { Finish(); i++; continue; }
            if (token.Kind == TokenKind.Space)
            {
                if (runs.Count > 0) pendingSpaces.Add(token);
                i++;
                continue;
            }

            // A word may be several tokens (style or font changes inside it): place them together.
            int end = i;
            while (end < tokens.Count && tokens[end].Kind == TokenKind.Word) end++;
            var word = tokens.GetRange(i, end - i);
            float wordWidth = word.Sum(t => t.Width);
            float spaceWidth = pendingSpaces.Sum(t => t.Width);

            if (runs.Count > 0 && x + spaceWidth + wordWidth > width + Epsilon)
            {
                Finish();
                spaceWidth = 0;
            }

            if (runs.Count == 0 && wordWidth > width + Epsilon)
            {
                // Cut the word: place clusters while they fit, at least one per line.
                foreach (var part in word)
                foreach (var cluster in TextLines.Clusters(part.Text))
                {
                    float w = Measure(cluster, part.Style);
                    if (runs.Count > 0 && x + w > width + Epsilon) Finish();
                    Place(new Token(TokenKind.Word, cluster, part.Style));
                }
            }
            else
            {
                foreach (var part in word) Place(part);
            }
            i = end;
        }
        if (runs.Count > 0) Finish();
        return lines;
    }
}
