// Stand-in for QuestPDF (not the real library): a small layout engine that draws through
// SkiaSharp. It holds only what WelriNex.App's ReportPdf and ReportViewModel call.

using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class Document
{
    readonly IReadOnlyList<PageDescriptor> _pages;

    Document(IReadOnlyList<PageDescriptor> pages) => _pages = pages;

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var container = new DocumentContainer();
        handler(container);
        return new Document(container.Pages);
    }

    /// <summary>Writes a PDF file, one PDF page per laid-out page.</summary>
    public void GeneratePdf(string filePath)
    {
        var plan = Layout();
        using var stream = File.Create(filePath);
        using (var pdf = SKDocument.CreatePdf(stream))
        {
            for (int i = 0; i < plan.Count; i++)
            {
                var size = plan[i].Page.PageSize;
                var canvas = pdf.BeginPage(size.Width, size.Height);
                plan[i].Page.Draw(canvas, plan[i].Content, i + 1, plan.Count);
                pdf.EndPage();
            }
            pdf.Close();
        }
    }

    /// <summary>One encoded image per page, produced as the sequence is read.</summary>
    public IEnumerable<byte[]> GenerateImages(ImageGenerationSettings settings)
    {
        var plan = Layout();
        float scale = settings.RasterDpi / 72f;
        for (int i = 0; i < plan.Count; i++)
        {
            var size = plan[i].Page.PageSize;
            var info = new SKImageInfo((int)Math.Ceiling(size.Width * scale), (int)Math.Ceiling(size.Height * scale));
            using var surface = SKSurface.Create(info)
                ?? throw new InvalidOperationException("SkiaSharp could not create a raster surface.");
            var canvas = surface.Canvas;
            canvas.Clear(SKColors.White);
            canvas.Scale(scale);
            plan[i].Page.Draw(canvas, plan[i].Content, i + 1, plan.Count);
            canvas.Flush();

            using var image = surface.Snapshot();
            // ImageFormat.Png is the only format there is.
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            yield return data.ToArray();
        }
    }

    /// <summary>
    /// First pass: flows every page descriptor's content over as many pages as it needs. The
    /// result is drawn as it is, once the total page count is known.
    /// </summary>
    List<(PageDescriptor Page, Element? Content)> Layout()
    {
        var plan = new List<(PageDescriptor, Element?)>();
        foreach (var page in _pages)
        {
            Element? remaining = page.ContentElement;
            do
            {
                var ctx = page.Context(null, plan.Count + 1, 0);
                var (width, height) = page.ContentArea(ctx);
                var parts = remaining?.Split(ctx, width, height, pageStart: true) ?? new Parts(null, null);
                // Content that cannot be placed even at the top of an empty page stops layout here
                // with InvalidOperationException, whereas QuestPDF itself throws its
                // DocumentLayoutException.
                if (parts.Head is null && parts.Tail is not null)
                    throw new InvalidOperationException($"Page {plan.Count + 1}: the content cannot be placed on a page.");
                plan.Add((page, parts.Head));
                remaining = parts.Tail;
            } while (remaining is not null);
        }
        return plan;
    }
}

internal sealed class DocumentContainer : IDocumentContainer
{
    public List<PageDescriptor> Pages { get; } = [];
}

public static class DocumentContainerExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)document).Pages.Add(page);
    }
}

public sealed class PageDescriptor
{
    Container _header = new(), _content = new(), _footer = new();
    float _margin;
    string? _color;
    TextStyle _style = TextStyle.Default;

    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal Element ContentElement => _content;

    public void Size(PageSize size) => PageSize = size;
    public void Margin(float value) => _margin = value;
    public void PageColor(string color) => _color = color;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _style = handler(_style);

    /// <summary>Drawn at the top of every page.</summary>
    public IContainer Header() => _header = new Container();
    public IContainer Content() => _content = new Container();
    /// <summary>Drawn at the bottom of every page.</summary>
    public IContainer Footer() => _footer = new Container();

    internal LayoutContext Context(SKCanvas? canvas, int page, int total) =>
        new() { Canvas = canvas, PageNumber = page, TotalPages = total, PageStyle = _style };

    float Width => PageSize.Width - 2 * _margin;

    internal (float Width, float Height) ContentArea(LayoutContext ctx) =>
        (Width, PageSize.Height - 2 * _margin - _header.Measure(ctx, Width).Height - _footer.Measure(ctx, Width).Height);

    internal void Draw(SKCanvas canvas, Element? content, int page, int total)
    {
        var ctx = Context(canvas, page, total);
        if (_color is not null)
        {
            using var paint = new SKPaint { Color = SKColor.Parse(_color) };
            canvas.DrawRect(SKRect.Create(0, 0, PageSize.Width, PageSize.Height), paint);
        }

        float header = _header.Measure(ctx, Width).Height;
        float footer = _footer.Measure(ctx, Width).Height;
        _header.Draw(ctx, _margin, _margin, Width, header);
        if (content is not null)
            content.Draw(ctx, _margin, _margin + header, Width, content.Measure(ctx, Width).Height);
        _footer.Draw(ctx, _margin, PageSize.Height - _margin - footer, Width, footer);
    }
}
