// Stand-in for QuestPDF (not the real library): a small layout engine that draws through
// SkiaSharp. It holds only what WelriNex.App's ReportPdf and ReportViewModel call.
//
// Layout model: every element can Measure itself for a width, Split itself against the height left
// on a page (the part that goes on this page, and the part that flows onto the next), and Draw
// itself into a box. Split never mutates: it returns new elements, so a document can be laid out
// once to count pages and then drawn.

using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

internal sealed class LayoutContext
{
    /// <summary>Null while pages are only being counted.</summary>
    public SKCanvas? Canvas { get; init; }
    public int PageNumber { get; init; }
    public int TotalPages { get; init; }
    public TextStyle PageStyle { get; init; } = TextStyle.Default;
}

internal readonly record struct Size(float Width, float Height);

/// <summary>
/// Head goes on the current page (null: nothing fits). Tail flows onto the next page (null: done).
/// </summary>
internal readonly record struct Parts(Element? Head, Element? Tail);

internal abstract class Element
{
    protected const float Epsilon = 0.01f;

    public abstract Size Measure(LayoutContext ctx, float width);

    /// <summary>
    /// <paramref name="pageStart"/> means nothing is above this element on the page yet, so it
    /// must place something (overflowing if need be) or no page would ever take it.
    /// By default an element is kept whole.
    /// </summary>
    public virtual Parts Split(LayoutContext ctx, float width, float height, bool pageStart) =>
        pageStart || Measure(ctx, width).Height <= height + Epsilon ? new(this, null) : new(null, this);

    public abstract void Draw(LayoutContext ctx, float x, float y, float width, float height);
}

/// <summary>The slot behind IContainer: transparent, it lays out whatever was put in it.</summary>
internal sealed class Container : Element, IContainer
{
    public Element? Child { get; private set; }

    /// <summary>The decorator this slot sits inside, so BorderColor can find its Border.</summary>
    public Element? Owner { get; set; }

    public void Set(Element child)
    {
        if (Child is not null)
            throw new InvalidOperationException("This container already has content; a container holds one element.");
        Child = child;
    }

    public override Size Measure(LayoutContext ctx, float width) => Child?.Measure(ctx, width) ?? new(0, 0);

    public override Parts Split(LayoutContext ctx, float width, float height, bool pageStart) =>
        Child?.Split(ctx, width, height, pageStart) ?? new(null, null);

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height) =>
        Child?.Draw(ctx, x, y, width, height);
}

/// <summary>An element wrapping one child; when the child splits, both parts get wrapped.</summary>
internal abstract class Decorator(Element child) : Element
{
    public Element Child { get; } = child;

    protected abstract Decorator With(Element child);

    public override Size Measure(LayoutContext ctx, float width) => Child.Measure(ctx, width);

    public override Parts Split(LayoutContext ctx, float width, float height, bool pageStart)
    {
        var inner = Child.Split(ctx, width, height, pageStart);
        return new(inner.Head is null ? null : With(inner.Head), inner.Tail is null ? null : With(inner.Tail));
    }
}

internal sealed class Padding(Element child, float left, float top, float right, float bottom) : Decorator(child)
{
    protected override Decorator With(Element child) => new Padding(child, left, top, right, bottom);

    public override Size Measure(LayoutContext ctx, float width)
    {
        var inner = Child.Measure(ctx, Math.Max(0, width - left - right));
        return new(inner.Width + left + right, inner.Height + top + bottom);
    }

    public override Parts Split(LayoutContext ctx, float width, float height, bool pageStart)
    {
        if (!pageStart && height + Epsilon < top + bottom) return new(null, this);
        var inner = Child.Split(ctx, Math.Max(0, width - left - right), Math.Max(0, height - top - bottom), pageStart);
        return new(inner.Head is null ? null : With(inner.Head), inner.Tail is null ? null : With(inner.Tail));
    }

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height) =>
        Child.Draw(ctx, x + left, y + top, Math.Max(0, width - left - right), Math.Max(0, height - top - bottom));
}

internal sealed class Background(Element child, string color) : Decorator(child)
{
    protected override Decorator With(Element child) => new Background(child, color);

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        if (ctx.Canvas is { } canvas)
        {
            using var paint = new SKPaint { Color = SKColor.Parse(color), Style = SKPaintStyle.Fill };
            canvas.DrawRect(SKRect.Create(x, y, width, height), paint);
        }
        Child.Draw(ctx, x, y, width, height);
    }
}

/// <summary>Lines along the box edges, centred on them; they take no layout space.</summary>
internal sealed class Border(Element child, float left, float top, float right, float bottom) : Decorator(child)
{
    public string Color { get; set; } = "#000000";

    protected override Decorator With(Element child) => new Border(child, left, top, right, bottom) { Color = Color };

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        Child.Draw(ctx, x, y, width, height);
        if (ctx.Canvas is not { } canvas) return;

        using var paint = new SKPaint { Color = SKColor.Parse(Color), Style = SKPaintStyle.Fill, IsAntialias = true };
        float l = x - left / 2, r = x + width + right / 2, t = y - top / 2, b = y + height + bottom / 2;
        if (top > 0) canvas.DrawRect(new SKRect(l, y - top / 2, r, y + top / 2), paint);
        if (bottom > 0) canvas.DrawRect(new SKRect(l, y + height - bottom / 2, r, y + height + bottom / 2), paint);
        if (left > 0) canvas.DrawRect(new SKRect(x - left / 2, t, x + left / 2, b), paint);
        if (right > 0) canvas.DrawRect(new SKRect(x + width - right / 2, t, x + width + right / 2, b), paint);
    }
}

/// <summary>
/// Places the child at its measured size inside the box. Horizontal: 0 left, 0.5 centre, 1 right;
/// vertical: 0 top, 0.5 middle, 1 bottom. A null axis leaves the child the whole box on that axis.
/// </summary>
internal sealed class Alignment(Element child, float? horizontal, float? vertical) : Decorator(child)
{
    protected override Decorator With(Element child) => new Alignment(child, horizontal, vertical);

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        var size = Child.Measure(ctx, width);
        float w = horizontal is null ? width : Math.Min(size.Width, width);
        float h = vertical is null ? height : size.Height;
        Child.Draw(ctx, x + (width - w) * (horizontal ?? 0), y + (height - h) * (vertical ?? 0), w, h);
    }
}

/// <summary>Kept whole: moved to the next page when it does not fit what is left of this one.</summary>
internal sealed class ShowEntire(Element child) : Decorator(child)
{
    protected override Decorator With(Element child) => new ShowEntire(child);

    public override Parts Split(LayoutContext ctx, float width, float height, bool pageStart)
    {
        if (Child.Measure(ctx, width).Height <= height + Epsilon) return new(this, null);
        // Taller than a whole page: let it flow rather than never placing it.
        return pageStart ? base.Split(ctx, width, height, pageStart) : new(null, this);
    }

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height) =>
        Child.Draw(ctx, x, y, width, height);
}

/// <summary>An encoded image (PNG, JPEG…) scaled to the available width, keeping its aspect ratio.</summary>
internal sealed class ImageElement(SKImage image) : Element
{
    public override Size Measure(LayoutContext ctx, float width) =>
        new(width, image.Width == 0 ? 0 : width * image.Height / image.Width);

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        if (ctx.Canvas is not { } canvas) return;
        var size = Measure(ctx, width);
        canvas.DrawImage(image, SKRect.Create(x, y, size.Width, size.Height),
            new SKSamplingOptions(SKCubicResampler.Mitchell));
    }
}

/// <summary>Widths for constant and relative tracks (row items, table columns).</summary>
internal readonly record struct Track(bool Constant, float Size)
{
    public static float[] Widths(IReadOnlyList<Track> tracks, float width)
    {
        float fixedTotal = tracks.Where(t => t.Constant).Sum(t => t.Size);
        float relativeTotal = tracks.Where(t => !t.Constant).Sum(t => t.Size);
        float perUnit = relativeTotal > 0 ? Math.Max(0, width - fixedTotal) / relativeTotal : 0;
        return tracks.Select(t => t.Constant ? t.Size : t.Size * perUnit).ToArray();
    }
}

/// <summary>Items side by side, as tall as the tallest. Kept whole.</summary>
internal sealed class Row(IReadOnlyList<Track> tracks, IReadOnlyList<Element> items) : Element
{
    public override Size Measure(LayoutContext ctx, float width)
    {
        var widths = Track.Widths(tracks, width);
        float height = items.Select((item, i) => item.Measure(ctx, widths[i]).Height).DefaultIfEmpty(0).Max();
        return new(Math.Min(width, widths.Sum()), height);
    }

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        var widths = Track.Widths(tracks, width);
        for (int i = 0; i < items.Count; i++)
        {
            items[i].Draw(ctx, x, y, widths[i], height);
            x += widths[i];
        }
    }
}

/// <summary>Items stacked top to bottom; splits between items (and inside the one that straddles).</summary>
internal sealed class Column(IReadOnlyList<Element> items, float spacing) : Element
{
    public override Size Measure(LayoutContext ctx, float width)
    {
        var sizes = items.Select(i => i.Measure(ctx, width)).ToList();
        return new(sizes.Select(s => s.Width).DefaultIfEmpty(0).Max(),
            sizes.Sum(s => s.Height) + spacing * Math.Max(0, sizes.Count - 1));
    }

    public override Parts Split(LayoutContext ctx, float width, float height, bool pageStart)
    {
        var placed = new List<Element>();
        float used = 0;
        for (int i = 0; i < items.Count; i++)
        {
            float gap = placed.Count > 0 ? spacing : 0;
            float left = height - used - gap;
            var item = items[i];
            float itemHeight = item.Measure(ctx, width).Height;
            if (itemHeight <= left + Epsilon)
            {
                placed.Add(item);
                used += gap + itemHeight;
                continue;
            }

            var parts = item.Split(ctx, width, Math.Max(0, left), pageStart && placed.Count == 0);
            if (parts.Head is not null) placed.Add(parts.Head);
            var rest = items.Skip(i + 1).Prepend(parts.Tail).OfType<Element>().ToList();
            var tail = rest.Count > 0 ? new Column(rest, spacing) : null;
            return new(placed.Count > 0 ? new Column(placed, spacing) : null, tail);
        }
        return new(this, null);
    }

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        foreach (var item in items)
        {
            float h = item.Measure(ctx, width).Height;
            item.Draw(ctx, x, y, width, h);
            y += h + spacing;
        }
    }
}

/// <summary>
/// Cells laid out row by row over the column tracks. Splits between rows; the header rows are
/// drawn again on top of every page the table reaches.
/// </summary>
internal sealed class Table(IReadOnlyList<Track> columns, IReadOnlyList<Element[]> header, IReadOnlyList<Element[]> rows)
    : Element
{
    float RowHeight(LayoutContext ctx, Element[] row, float[] widths) =>
        row.Select((cell, i) => cell.Measure(ctx, widths[i]).Height).DefaultIfEmpty(0).Max();

    public override Size Measure(LayoutContext ctx, float width)
    {
        var widths = Track.Widths(columns, width);
        return new(width, header.Concat(rows).Sum(r => RowHeight(ctx, r, widths)));
    }

    public override Parts Split(LayoutContext ctx, float width, float height, bool pageStart)
    {
        var widths = Track.Widths(columns, width);
        float left = height - header.Sum(r => RowHeight(ctx, r, widths));
        int count = 0;
        while (count < rows.Count)
        {
            float h = RowHeight(ctx, rows[count], widths);
            if (h > left + Epsilon) break;
            left -= h;
            count++;
        }

        if (count == rows.Count) return new(this, null);
        if (count == 0) return new(null, this);
        return new(new Table(columns, header, rows.Take(count).ToList()),
            new Table(columns, header, rows.Skip(count).ToList()));
    }

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        var widths = Track.Widths(columns, width);
        foreach (var row in header.Concat(rows))
        {
            float h = RowHeight(ctx, row, widths), cx = x;
            for (int i = 0; i < row.Length; i++)
            {
                row[i].Draw(ctx, cx, y, widths[i], h);
                cx += widths[i];
            }
            y += h;
        }
    }
}
