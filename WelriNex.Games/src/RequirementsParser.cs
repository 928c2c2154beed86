using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace WelriNex.Games;

/// <summary>
/// <para>
/// Parses the HTML that Steam embeds in <c>pc_requirements</c>
/// (<c>{ "minimum": "&lt;ul class="bb_ul"&gt;&lt;li&gt;&lt;strong&gt;OS:&lt;/strong&gt;
/// Windows 10&lt;/li&gt;...", "recommended": "..." }</c>) into
/// <see cref="SystemRequirements"/>.
/// </para>
/// <para>
/// The format has no spec — it is HTML written by the publisher or by an
/// automated process — so the parser is deliberately defensive: it never
/// throws, it keeps the raw text (display always works) and pulls out just
/// what is reliable. Labels are matched in several languages (Steam serves
/// pt-BR text to a pt-BR client) and accents are folded out.
/// </para>
/// </summary>
public static partial class RequirementsParser
{
    // Label → field, in pt-BR/en/es. Matching is done after lower-casing and
    // accent removal, so "Memória" and "Memoria" both hit "memoria".
    private static readonly (string Label, Field Field)[] Labels =
    [
        ("so",                Field.Os),
        ("os",                Field.Os),
        ("sistema operacional", Field.Os),
        ("sistema operativo", Field.Os),
        ("sistema",           Field.Os),
        ("operating system",  Field.Os),

        ("processador",       Field.Processor),
        ("processor",         Field.Processor),
        ("cpu",               Field.Processor),

        ("memoria",           Field.Memory),
        ("memoria ram",       Field.Memory),
        ("memory",            Field.Memory),
        ("ram",               Field.Memory),

        ("placa de video",    Field.Graphics),
        ("placa grafica",     Field.Graphics),
        ("graficos",          Field.Graphics),
        ("graphics",          Field.Graphics),
        ("video card",        Field.Graphics),
        ("video",             Field.Graphics),
        ("gpu",               Field.Graphics),

        ("armazenamento",     Field.Storage),
        ("espaco em disco",   Field.Storage),
        ("espaco no disco",   Field.Storage),
        ("disco",             Field.Storage),
        ("disco rigido",      Field.Storage),
        ("storage",           Field.Storage),
        ("hard drive",        Field.Storage),
        ("hard disk space",   Field.Storage),
        ("disk space",        Field.Storage),

        ("directx",           Field.DirectX),
    ];

    /// <summary>
    /// Parse one of the two requirement strings Steam serves. Returns
    /// <c>null</c> when there is nothing to show — blank, or HTML that is
    /// all tags.
    /// </summary>
    public static SystemRequirements? Parse(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return null;

        var lines = HtmlToLines(html);
        if (lines.Count == 0)
            return null;

        string? os = null, processor = null, graphics = null, storage = null;
        string? memory = null, directX = null;

        foreach (var line in lines)
        {
            // "Label: value" — the colon is what Steam writes inside the
            // <strong> label and what separates it from the value after it.
            var colon = line.IndexOf(':');
            // A colon at index 0 leaves an empty label, so the line is skipped. Only the first
            // colon splits, so "OS: Windows 10: 64-bit" keeps "Windows 10: 64-bit" as the value.
            if (colon <= 0)
                continue;

            // The match is exact after normalising, so "Memory (RAM)" gives Field.None and the
            // switch ignores it.
            var field = Classify(line[..colon]);
            var value = line[(colon + 1)..].Trim();
            // A label with nothing after it is skipped, so a later line with the same label can
            // still fill the field.
            if (value.Length == 0)
                continue;

            switch (field)
            {
                // The first non-empty value for a field wins, so a repeated label later in the
                // text never overwrites it.
                case Field.Os:        os ??= value; break;
                case Field.Processor: processor ??= value; break;
                case Field.Memory:    memory ??= value; break;
                case Field.Graphics:  graphics ??= value; break;
                case Field.Storage:   storage ??= value; break;
                case Field.DirectX:   directX ??= value; break;
            }
        }

        // RawText keeps every cleaned line, including the ones no label matched.
        var rawText = string.Join('\n', lines);

        return new SystemRequirements(
            RawText: rawText,
            Os: os,
            Processor: processor,
            Graphics: graphics,
            MemoryGb: memory is null ? null : ParseSizeGb(memory),
            StorageGb: storage is null ? null : ParseSizeGb(storage),
            VramGb: graphics is null ? null : ParseVramGb(graphics),
            DirectX: directX is null ? null : NormalizeDirectX(directX));
    }

    /// <summary>
    /// HTML → plain lines. Block-level tags (<c>&lt;br&gt;</c>, list items,
    /// paragraphs) become line breaks, whatever is left over gets its tags
    /// stripped, entities are decoded, and
    /// whitespace inside a line is collapsed so a value never carries a
    /// stray run of spaces.
    /// </summary>
    public static IReadOnlyList<string> HtmlToLines(string html)
    {
        // Block tags must become newlines before the rest are stripped, or adjacent list items
        // would merge into one line.
        var withBreaks = BreakTags().Replace(html, "\n");
        var stripped = AnyTag().Replace(withBreaks, "");
        // Entities are decoded only after stripping, so an encoded "&lt;" in the text survives as
        // "<" instead of being removed as a tag. NBSP is mapped to a space because the Spaces
        // pattern does not match it.
        var decoded = WebUtility.HtmlDecode(stripped).Replace('\u00A0', ' ');

        return decoded
            .Split('\n')
            .Select(l => Spaces().Replace(l, " ").Trim())
            .Where(l => l.Length > 0)
            .ToList();
    }

    private static Field Classify(string label)
    {
        // Asterisks become spaces and runs collapse, so "OS *" normalises to "os".
        var normalized = Spaces().Replace(
            RemoveDiacritics(label).ToLowerInvariant().Replace("*", " "), " ").Trim();

        foreach (var (name, field) in Labels)
        {
            if (normalized == name)
                return field;
        }
        return Field.None;
    }

    private enum Field { None, Os, Processor, Memory, Graphics, Storage, DirectX }

    // ---------------------------------------------------------- quantities --

    /// <summary>
    /// Steam writes capacities as <c>"4 GB RAM"</c>, <c>"8G"</c>, often with
    /// Turkish/European decimal commas (<c>"3,5 GB"</c>). Pulls the first
    /// number and normalises the unit to gigabytes.
    /// </summary>
    internal static double? ParseSizeGb(string text)
    {
        var match = SizeRegex().Match(text);
        if (!match.Success || !TryNumber(match.Groups[1].Value, out var number))
            return null;

        return ToGb(number, match.Groups[2].Value);
    }

    /// <summary>
    /// The graphics value lists <em>every</em> supported card — NVIDIA's
    /// 2/3/4 GB lines, a GT 1010, an RTX 3060, the lot — and whichever
    /// number comes first is the one for the first card listed, which is
    /// not necessarily your card. Card names are not parsed; the smallest
    /// well-formed memory figure is used.
    /// </summary>
    internal static double? ParseVramGb(string text)
    {
        double? smallest = null;
        foreach (Match match in SizeRegex().Matches(text))
        {
            if (!TryNumber(match.Groups[1].Value, out var number))
                continue;

            var gb = ToGb(number, match.Groups[2].Value);
            // This keeps 0.25–48 GB. "512 MB" (0.5) stays, while "128 MB" (0.125) is dropped. For
            // "GTX 1050 2 GB / RTX 3060 12 GB" the result is 2.
            if (gb < 0.25 || gb > 48)
                continue; // not a memory size

            smallest = smallest is null ? gb : Math.Min(smallest.Value, gb);
        }
        return smallest;
    }

    private static string NormalizeDirectX(string value)
    {
        // Only the first number is kept, so "Version 11.1" gives "11.1". With no digits the raw
        // value is returned.
        var match = DxVersion().Match(value);
        return match.Success ? match.Value : value;
    }

    /// <summary>
    /// Units are binary. "512 MB" becomes 0.5 and "1 TB" becomes 1024. A bare "G" falls through as
    /// GB.
    /// </summary>
    private static double ToGb(double n, string unit) => unit.ToUpperInvariant() switch
    {
        "MB" => n / 1024.0,
        "TB" => n * 1024.0,
        _    => n
    };

    /// <summary>
    /// The comma is turned into a point, so "3,5" parses as 3.5 under the invariant culture.
    /// </summary>
    private static bool TryNumber(string s, out double n) =>
        double.TryParse(s.Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out n);

    internal static string RemoveDiacritics(string s)
    {
        // FormD splits "ó" into "o" plus a combining mark, which the loop then drops.
        var normalized = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    // --------------------------------------------------------------- regex --

    [GeneratedRegex(@"<\s*(br|/li|li|/p|p|/ul|ul|/div|div|/h\d)\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex BreakTags();

    [GeneratedRegex(@"<[^>]*>")]
    private static partial Regex AnyTag();

    [GeneratedRegex(@"[ \t\r]+")]
    private static partial Regex Spaces();

    /// <summary>
    /// GB is tried before the bare G. The lookahead means "8G" matches but "8Gbps" does not.
    /// </summary>
    [GeneratedRegex(@"(\d+(?:[.,]\d+)?)\s*(GB|MB|TB|G(?=\b))", RegexOptions.IgnoreCase)]
    private static partial Regex SizeRegex();

    [GeneratedRegex(@"\d+(\.\d+)?")]
    private static partial Regex DxVersion();
}
