// Stand-in for QuestPDF (not the real library): a small layout engine that draws through
// SkiaSharp. It holds only what WelriNex.App's ReportPdf and ReportViewModel call.

using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public static class ContainerExtensions
{
    static Container Slot(IContainer container) =>
        container as Container ?? throw new ArgumentException("Only containers made by this library can be filled.");

    /// <summary>Puts a decorator in the slot and returns the empty slot inside it.</summary>
    static IContainer Wrap(IContainer container, Func<Container, Element> make)
    {
        var inner = new Container();
        var element = make(inner);
        inner.Owner = element;
        Slot(container).Set(element);
        return inner;
    }

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) =>
        handler(container);

    // Padding: left, top, right, bottom.
    public static IContainer Padding(this IContainer container, float value) => Pad(container, value, value, value, value);
    public static IContainer PaddingVertical(this IContainer container, float value) => Pad(container, 0, value, 0, value);
    public static IContainer PaddingTop(this IContainer container, float value) => Pad(container, 0, value, 0, 0);
    public static IContainer PaddingBottom(this IContainer container, float value) => Pad(container, 0, 0, 0, value);
    public static IContainer PaddingLeft(this IContainer container, float value) => Pad(container, value, 0, 0, 0);
    public static IContainer PaddingRight(this IContainer container, float value) => Pad(container, 0, 0, value, 0);

    static IContainer Pad(IContainer container, float left, float top, float right, float bottom) =>
        Wrap(container, inner => new Padding(inner, left, top, right, bottom));

    public static IContainer Background(this IContainer container, string color) =>
        Wrap(container, inner => new Background(inner, color));

    // Border: thickness per side; colour black until BorderColor.
    public static IContainer Border(this IContainer container, float value) => Rule(container, value, value, value, value);
    public static IContainer BorderTop(this IContainer container, float value) => Rule(container, 0, value, 0, 0);
    public static IContainer BorderBottom(this IContainer container, float value) => Rule(container, 0, 0, 0, value);

    static IContainer Rule(IContainer container, float left, float top, float right, float bottom) =>
        Wrap(container, inner => new Border(inner, left, top, right, bottom));

    /// <summary>Colours the border this slot sits directly inside.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        ((Border)Slot(container).Owner!).Color = color;
        return container;
    }

    // Alignment: 0 start, 0.5 centre, 1 end.
    public static IContainer AlignMiddle(this IContainer container) => Wrap(container, inner => new Alignment(inner, null, 0.5f));
    public static IContainer AlignCenter(this IContainer container) => Wrap(container, inner => new Alignment(inner, 0.5f, null));
    public static IContainer AlignRight(this IContainer container) => Wrap(container, inner => new Alignment(inner, 1f, null));

    /// <summary>Keeps the content on one page: moved whole to the next page if it does not fit this one.</summary>
    public static IContainer ShowEntire(this IContainer container) => Wrap(container, inner => new ShowEntire(inner));

    /// <summary>An encoded image (PNG, JPEG…), scaled to the available width.</summary>
    public static void Image(this IContainer container, byte[] imageData)
    {
        var image = SKImage.FromEncodedData(imageData)
            ?? throw new ArgumentException("The image data cannot be decoded.", nameof(imageData));
        Slot(container).Set(new ImageElement(image));
    }

    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        var block = new TextBlock();
        var span = new Span(SpanKind.Text, text ?? "");
        block.Spans.Add(span);
        Slot(container).Set(block);
        return new TextSpanDescriptor(span);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> content)
    {
        var block = new TextBlock();
        content(new TextDescriptor(block));
        Slot(container).Set(block);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        Slot(container).Set(row.Build());
    }

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Slot(container).Set(column.Build());
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        Slot(container).Set(table.Build());
    }
}
