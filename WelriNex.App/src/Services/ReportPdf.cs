/*
 * Builds a PDF hardware report from a scan result and report options using QuestPDF, with assets
 * loaded through Avalonia's asset loader. Create first calls EnsureInitialized to set the license
 * and register the embedded fonts, then composes one A4 page layout: a dark header, a metadata
 * strip, an optional verdict box, the component table, optional cause blocks and optional
 * per-component metric tables. A footer shows page numbering. The private builders each fill one
 * container and share the color constants, the grade-to-color mapping in Hex and the two cell
 * style helpers.
 */
using Avalonia.Platform;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using WelriNex.Core.Grading;
using WelriNex.Core.Model;

namespace WelriNex.App.Services;

/// <summary>
/// Laudo em PDF. Mesma linguagem do app: carvão, ouro, classe em letra,
/// diagnóstico em linguagem de oficina.
/// </summary>
public static class ReportPdf
{
    private const string Gold = "#E0A100";
    private const string Ink = "#111111";
    private const string Muted = "#6D6961";
    private const string Line = "#E6E2DA";
    /// <summary>
    /// Process-wide flag; it is set only after the license and all six fonts are in place, so the
    /// registration work runs once per process.
    /// </summary>
    private static bool _initialized;

    /// <summary>
    /// Opens the embedded logo asset and copies it into a new byte array on every read, because
    /// nothing here caches the bytes.
    /// </summary>
    private static byte[] Logo
    {
        get
        {
            using var stream = AssetLoader.Open(
                new Uri("avares://LorraVan/Assets/Logo/logo-256.png"));
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }
    }

    /// <summary>Chama duas vezes não faz mal, mas as fontes só precisam entrar uma vez.</summary>
    public static void EnsureInitialized()
    {
        // Later calls return here, so fonts are not registered a second time.
        if (_initialized) return;
        QuestPDF.Settings.License = LicenseType.Community;

        // Mesma família do app: Orbitron nos números e na classe, JetBrains Mono no
        // resto, Inter no corpo de texto.
        foreach (var file in new[]
                 {
                     "Orbitron-Black.ttf", "Orbitron-Bold.ttf",
                     "JetBrainsMono-Regular.ttf", "JetBrainsMono-Medium.ttf",
                     "Inter-Regular.ttf", "Inter-SemiBold.ttf"
                 })
        {
            using var stream = AssetLoader.Open(
                new Uri("avares://LorraVan/Assets/Fonts/" + file));
            FontManager.RegisterFont(stream);
        }

        // Set last: if opening any font asset throws, the flag stays false and the next call
        // retries the whole registration.
        _initialized = true;
    }

    /// <summary>
    /// Returns the QuestPDF document description built from the scan and the report options; the
    /// caller decides how to generate or save it.
    /// </summary>
    public static Document Create(ScanResult scan, ReportInfo info)
    {
        // Must run before any layout that names Orbitron, JetBrains Mono or Inter, since those
        // families exist only after registration.
        EnsureInitialized();
        var overall = scan.Overall;

        return Document.Create(doc =>
        {
            doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(36);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(t => t.FontFamily("Inter").FontSize(9.5f).FontColor(Ink));

                page.Header().Element(h => Header(h, scan, info));

                page.Content().PaddingTop(16).Column(col =>
                {
                    col.Spacing(14);

                    col.Item().Element(c => Meta(c, scan, info));

                    // A scan without an overall score gets no verdict box; the component table
                    // still follows.
                    if (overall is not null)
                        col.Item().Element(c => Verdict(c, scan, overall));

                    col.Item().Element(c => Components(c, scan));

                    // The cause section is skipped when it is turned off or when there are no
                    // causes, so no empty heading is printed.
                    if (info.IncludeCauses && scan.Causes.Count > 0)
                        col.Item().Element(c => Causes(c, scan));

                    if (info.IncludeMetrics)
                    {
                        // Números usados, com o que cada peça deveria fazer.
                        foreach (var part in scan.Components.Where(p => p.Metrics.Count > 0))
                            col.Item().Element(c => Metrics(c, part));
                    }
                });

                page.Footer().Element(Footer);
            });
        });
    }

    private static void Header(IContainer c, ScanResult scan, ReportInfo info)
    {
        c.Background(Ink).Padding(16).Row(row =>
        {
            // Fixed 52-point slot keeps the logo size independent of the title width.
            row.ConstantItem(52).PaddingRight(12).AlignMiddle().Image(Logo);

            row.RelativeItem().AlignMiddle().Column(col =>
            {
                col.Item().Text(t =>
                {
                    t.Span("REI DO ").FontFamily("Orbitron").FontSize(20).Black().FontColor("#F4F1EA");
                    t.Span("XEON").FontFamily("Orbitron").FontSize(20).Black().FontColor("#FFB800");
                });
                col.Item().PaddingTop(4).Text("LAUDO TÉCNICO DE HARDWARE")
                    .FontFamily("JetBrains Mono").FontSize(8).LetterSpacing(0.15f)
                    .FontColor("#9B968C");
            });

            row.ConstantItem(170).AlignMiddle().AlignRight().Column(col =>
            {
                // The order line appears only when the order text is non-blank; the timestamp
                // below is always printed.
                if (!string.IsNullOrWhiteSpace(info.Order))
                {
                    col.Item().AlignRight().Text($"OS #{info.Order}")
                        .FontFamily("JetBrains Mono").FontSize(11).FontColor("#FFB800");
                }

                col.Item().AlignRight().Text($"{scan.StartedAt:dd/MM/yyyy · HH:mm}")
                    .FontFamily("JetBrains Mono").FontSize(8).FontColor("#9B968C");
            });
        });
    }

    /// <summary>Cliente, máquina e técnico antes de tudo, ainda acima do diagnóstico.</summary>
    private static void Meta(IContainer c, ScanResult scan, ReportInfo info)
    {
        // Uses the model of the first Processor component, or an em dash when there is none or its
        // model is null.
        var model = scan.Components.FirstOrDefault(p => p.Kind is ComponentKind.Processor)?.Model ?? "—";

        var fields = new (string Label, string Value)[]
        {
            ("CLIENTE", string.IsNullOrWhiteSpace(info.Client) ? "—" : info.Client),
            ("MÁQUINA", string.IsNullOrWhiteSpace(scan.MachineName)
                ? model
                : $"{scan.MachineName} · {model}"),
            ("TÉCNICO", string.IsNullOrWhiteSpace(info.Technician) ? "—" : info.Technician),
            ("TESTE", scan.Mode == Core.Scanning.ScanMode.Full ? "Scan completo" : "Scan rápido")
        };

        c.BorderBottom(1).BorderColor(Line).PaddingBottom(10).Row(row =>
        {
            // Each label/value pair becomes an equal-width column, so four fields split the row
            // into quarters.
            foreach (var (label, value) in fields)
            {
                row.RelativeItem().Column(col =>
                {
                    col.Item().Text(label).FontFamily("JetBrains Mono")
                        .FontSize(7).LetterSpacing(0.12f).FontColor(Muted);
                    col.Item().PaddingTop(2).Text(value).SemiBold();
                });
            }
        });
    }

    /// <summary>
    /// Veredito: a classe em destaque, a nota, o rótulo da classe e a conclusão.
    /// </summary>
    private static void Verdict(IContainer c, ScanResult scan, OverallScore overall)
    {
        // The big letter and the component grade cells share this mapping, so the same grade
        // always has the same color.
        var color = Hex(overall.Grade);

        c.Background("#FFF8E6").Border(1).BorderColor("#F3D88A").Padding(14).Row(row =>
        {
            row.ConstantItem(90).AlignMiddle().AlignCenter().Text(overall.Grade.ToString())
                .FontFamily("Orbitron").FontSize(54).Black().FontColor(color);

            row.RelativeItem().AlignMiddle().PaddingLeft(10).Column(col =>
            {
                // The score is rounded to a whole number by the "0" format, so 87.6 prints as 88.
                col.Item().Text($"CLASSE {overall.Grade} · NOTA {overall.Score:0} / 100")
                    .FontFamily("JetBrains Mono").FontSize(8).LetterSpacing(0.12f)
                    .FontColor(Muted);
                col.Item().PaddingTop(3).Text(GradeScale.Label(overall.Grade))
                    .FontFamily("Orbitron").Bold().FontSize(14);
                col.Item().PaddingTop(4)
                    .Text(Conclusion(scan, overall)).FontColor("#3A3833");
            });
        });
    }

    /// <summary>
    /// Checks run in priority order and the first match wins: a physical defect beats a score cap,
    /// which beats listed causes. For example, no defect, no cap and two causes gives the sentence
    /// with "2 ponto(s) de atenção".
    /// </summary>
    private static string Conclusion(ScanResult scan, OverallScore overall)
    {
        if (scan.Components.Any(p => p.Condition == ComponentCondition.PhysicalDefect))
            return "Há peça com defeito físico. Ver o diagnóstico abaixo.";

        if (overall.CapReason is not null)
            return $"Nota limitada por segurança: {overall.CapReason}.";

        if (scan.Causes.Count > 0)
            return $"Nenhuma peça com defeito físico. {scan.Causes.Count} ponto(s) de atenção, " +
                   "com a correção indicada abaixo.";

        return "Nenhum problema encontrado. As peças entregam o desempenho esperado.";
    }

    /// <summary>
    /// Five columns: two fixed widths for the part kind and the grade, and three relative widths
    /// sharing the remaining space.
    /// </summary>
    private static void Components(IContainer c, ScanResult scan)
    {
        c.Table(table =>
        {
            table.ColumnsDefinition(cols =>
            {
                cols.ConstantColumn(78);
                cols.RelativeColumn(2.2f);
                cols.RelativeColumn(1.3f);
                cols.RelativeColumn(2.4f);
                cols.ConstantColumn(34);
            });

            table.Header(h =>
            {
                foreach (var title in new[] { "PEÇA", "MODELO", "RESULTADO", "SITUAÇÃO", "CLASSE" })
                {
                    h.Cell().BorderBottom(1).BorderColor(Ink).PaddingBottom(4)
                        .Text(title).FontFamily("JetBrains Mono").FontSize(7)
                        .LetterSpacing(0.12f).FontColor(Muted);
                }
            });

            // Each component adds exactly five cells in column order; the table wraps rows by
            // count, so adding or removing a cell here needs a matching column change.
            foreach (var part in scan.Components)
            {
                table.Cell().Element(CellStyle).Text(part.Kind.DisplayName().ToUpperInvariant())
                    .FontFamily("JetBrains Mono").FontSize(7.5f).FontColor(Muted);

                table.Cell().Element(CellStyle).Column(col =>
                {
                    col.Item().Text(part.Model).SemiBold();
                    // The detail line is added only when present, so rows without detail stay one
                    // line tall.
                    if (!string.IsNullOrEmpty(part.Detail))
                        col.Item().Text(part.Detail).FontSize(8).FontColor(Muted);
                });

                table.Cell().Element(CellStyle).Text($"{part.Headline} {part.HeadlineCaption}")
                    .FontFamily("JetBrains Mono").FontSize(8);

                table.Cell().Element(CellStyle).Text(part.Note).FontSize(8.5f).FontColor("#3A3833");

                // A component without a grade shows a dash in the muted color instead of a grade
                // color.
                table.Cell().Element(CellStyle).AlignCenter()
                    .Text(part.Grade?.ToString() ?? "—")
                    .FontFamily("Orbitron").Black().FontSize(11)
                    .FontColor(part.Grade is { } g ? Hex(g) : Muted);
            }
        });
    }

    /// <summary>
    /// Um bloco por causa: a confiança, o título, a descrição e a correção.
    /// </summary>
    private static void Causes(IContainer c, ScanResult scan)
    {
        c.Column(col =>
        {
            col.Item().PaddingBottom(4).Text("DIAGNÓSTICO E O QUE FAZER")
                .FontFamily("JetBrains Mono").FontSize(7.5f).LetterSpacing(0.12f)
                .FontColor(Muted);

            foreach (var cause in scan.Causes)
            {
                col.Item().BorderBottom(1).BorderColor(Line).PaddingVertical(6).Row(row =>
                {
                    // Confidence is formatted as a whole percentage and spaces are stripped, so
                    // 0.85 becomes "85%" even where the culture inserts a space before the sign.
                    row.ConstantItem(40).Text($"{cause.Confidence:P0}".Replace(" ", ""))
                        .FontFamily("Orbitron").Bold().FontSize(10)
                        .FontColor(cause.Severity == HealthStatus.Critical ? "#D93A2F" : Gold);

                    row.RelativeItem().Column(inner =>
                    {
                        inner.Item().Text(cause.Title).SemiBold();
                        inner.Item().Text(cause.Description).FontSize(8.5f).FontColor("#3A3833");
                        // The fix line with its arrow is added only when the cause carries one.
                        if (cause.Fix is { } fix)
                            inner.Item().PaddingTop(2).Text($"→ {fix}").FontSize(8.5f);
                    });
                });
            }
        });
    }

    /// <summary>Os números que embasaram a nota da peça, com o que ela deveria fazer.</summary>
    private static void Metrics(IContainer c, ComponentResult part)
    {
        // ShowEntire keeps the heading and the whole metric table on one page, moving the block to
        // the next page rather than splitting it.
        c.ShowEntire().Column(col =>
        {
            col.Item().PaddingBottom(4).Text($"{part.Kind.DisplayName().ToUpperInvariant()} · {part.Model}")
                .FontFamily("JetBrains Mono").FontSize(7.5f).LetterSpacing(0.12f)
                .FontColor(Muted);

            col.Item().Table(table =>
            {
                table.ColumnsDefinition(cols =>
                {
                    cols.RelativeColumn(2);
                    cols.RelativeColumn(1.5f);
                    cols.RelativeColumn(1.5f);
                });

                // Three cells per metric in name, expected, measured order, matching the three
                // column definitions.
                foreach (var metric in part.Metrics)
                {
                    table.Cell().Element(MetricCellStyle).Text(metric.Name).FontSize(8.5f);
                    table.Cell().Element(MetricCellStyle).Text(metric.Expected)
                        .FontFamily("JetBrains Mono").FontSize(8).FontColor(Muted);
                    table.Cell().Element(MetricCellStyle).Text(metric.Measured)
                        .FontFamily("JetBrains Mono").FontSize(8)
                        .FontColor(metric.Status switch
                        {
                            HealthStatus.Critical => "#D93A2F",
                            HealthStatus.Warning => "#B57F00",
                            HealthStatus.Ok => "#2E8B47",
                            _ => Muted
                        });
                }
            });
        });
    }

    private static void Footer(IContainer c)
    {
        c.PaddingTop(8).BorderTop(1).BorderColor(Line).Row(row =>
        {
            row.RelativeItem().Text(
                "Gerado pelo LorraVan · welrinex.example. As notas comparam o medido " +
                "com o que cada peça deveria entregar; não substituem a inspeção física.")
               .FontSize(7).FontColor(Muted);

            // Page number and total are filled in by QuestPDF at render time, giving text such as
            // "2 / 3".
            row.ConstantItem(60).AlignRight().Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(7).FontColor(Muted).FontFamily("JetBrains Mono"));
                t.CurrentPageNumber();
                t.Span(" / ");
                t.TotalPages();
            });
        });
    }

    /// <summary>
    /// SS, S and A share the same gold. Anything else falls through to red.
    /// </summary>
    private static string Hex(Grade grade) => grade switch
    {
        Grade.SS or Grade.S or Grade.A => "#D99A00",
        Grade.B => "#2E8B47",
        Grade.C => "#7E9A1E",
        Grade.D => "#D97A12",
        Grade.E => "#E0522B",
        _ => "#D93A2F"
    };

    /// <summary>
    /// Shared by every component table cell so row borders and spacing line up across columns.
    /// </summary>
    internal static IContainer CellStyle(IContainer x) =>
        x.BorderBottom(1).BorderColor(Line).PaddingVertical(6).PaddingRight(6);

    /// <summary>
    /// Tighter vertical padding than CellStyle keeps the metric tables more compact than the
    /// component table.
    /// </summary>
    internal static IContainer MetricCellStyle(IContainer x) =>
        x.BorderBottom(1).BorderColor(Line).PaddingVertical(3);
}
