// Stand-in for QuestPDF (not the real library): a small layout engine that draws through
// SkiaSharp. It holds only what WelriNex.App's ReportPdf and ReportViewModel call.

using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class RowDescriptor
{
    readonly List<Track> _tracks = [];
    readonly List<Element> _items = [];

    /// <summary>An item of a fixed width, in points.</summary>
    public IContainer ConstantItem(float width) => Add(new Track(true, width));

    /// <summary>An item sharing what the constant items leave equally with the other relative items.</summary>
    public IContainer RelativeItem() => Add(new Track(false, 1));

    IContainer Add(Track track)
    {
        var slot = new Container();
        _tracks.Add(track);
        _items.Add(slot);
        return slot;
    }

    internal Element Build() => new Row(_tracks, _items);
}

public sealed class ColumnDescriptor
{
    readonly List<Element> _items = [];
    float _spacing;

    /// <summary>Vertical gap between items, in points.</summary>
    public void Spacing(float value) => _spacing = value;

    public IContainer Item()
    {
        var slot = new Container();
        _items.Add(slot);
        return slot;
    }

    internal Element Build() => new Column(_items, _spacing);
}

public sealed class TableDescriptor
{
    readonly TableColumnsDefinitionDescriptor _columns = new();
    readonly TableCellDescriptor _header = new();
    readonly TableCellDescriptor _cells = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(_columns);

    /// <summary>Header cells, repeated at the top of every page the table reaches.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(_header);

    /// <summary>The next cell; cells fill the table row by row, one per column.</summary>
    public IContainer Cell() => _cells.Cell();

    internal Element Build()
    {
        var tracks = _columns.Tracks;
        if (tracks.Count == 0) throw new InvalidOperationException("A table needs at least one column.");
        return new Table(tracks, _header.Rows(tracks.Count), _cells.Rows(tracks.Count));
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal List<Track> Tracks { get; } = [];

    public void ConstantColumn(float width) => Tracks.Add(new Track(true, width));
    public void RelativeColumn(float size = 1) => Tracks.Add(new Track(false, size));
}

public sealed class TableCellDescriptor
{
    readonly List<Element> _cells = [];

    public IContainer Cell()
    {
        var slot = new Container();
        _cells.Add(slot);
        return slot;
    }

    internal List<Element[]> Rows(int columns) => _cells.Chunk(columns).ToList();
}

public sealed class TextDescriptor
{
    readonly TextBlock _block;

    internal TextDescriptor(TextBlock block) => _block = block;

    /// <summary>Style for every span of this text, under each span's own.</summary>
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _block.Style = handler(_block.Style);

    public TextSpanDescriptor Span(string? text) => Add(SpanKind.Text, text ?? "");
    public TextSpanDescriptor CurrentPageNumber() => Add(SpanKind.PageNumber, "");
    public TextSpanDescriptor TotalPages() => Add(SpanKind.TotalPages, "");

    TextSpanDescriptor Add(SpanKind kind, string text)
    {
        var span = new Span(kind, text);
        _block.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }
}

/// <summary>Styles one span of text; every call returns the same descriptor for chaining.</summary>
public sealed class TextSpanDescriptor
{
    readonly Span _span;

    internal TextSpanDescriptor(Span span) => _span = span;

    TextSpanDescriptor With(Func<TextStyle, TextStyle> change)
    {
        _span.Style = change(_span.Style);
        return this;
    }

    public TextSpanDescriptor FontFamily(string family) => With(s => s.FontFamily(family));
    public TextSpanDescriptor FontSize(float size) => With(s => s.FontSize(size));
    public TextSpanDescriptor FontColor(string color) => With(s => s.FontColor(color));
    /// <summary>Extra space after each character, as a fraction of the font size.</summary>
    public TextSpanDescriptor LetterSpacing(float spacing) => With(s => s.LetterSpacing(spacing));
    public TextSpanDescriptor SemiBold() => With(s => s.SemiBold());
    public TextSpanDescriptor Bold() => With(s => s.Bold());
    public TextSpanDescriptor Black() => With(s => s.Black());
}
