/*
 * Turns the XML plist text printed by ioreg into plain .NET values: dictionaries, lists, long,
 * double, string and bool. Parse unwraps the first child of the root element, Value recurses on
 * element names, and Dict pairs each key with the element after it.
 */
using System.Globalization;
using System.Xml.Linq;

namespace WelriNex.Hardware.Mac;

/// <summary>
/// Minimal reader for the XML plist dialect produced by <c>ioreg -a</c>.
/// Only the subset used below: dict, array, integer, real, string, true/false.
/// </summary>
internal static class Plist
{
    public static List<object?> Parse(string xml)
    {
        // Empty output gives an empty list, so callers' FirstOrDefault yields null.
        if (string.IsNullOrWhiteSpace(xml)) return new();
        var root = XDocument.Parse(xml).Root?.Elements().FirstOrDefault();
        if (root == null) return new();
        // A top-level array is returned as is; any other value is wrapped in a one-element list.
        return Value(root) is List<object?> l ? l : new() { Value(root) };
    }

    static object? Value(XElement e) => e.Name.LocalName switch
    {
        "dict" => Dict(e),
        "array" => e.Elements().Select(Value).ToList<object?>(),
        "integer" => ParseInteger(e.Value),
        "real" => double.Parse(e.Value, CultureInfo.InvariantCulture),
        "string" => e.Value,
        "true" => true,
        "false" => false,
        _ => null,
    };

    static Dictionary<string, object?> Dict(XElement e)
    {
        var d = new Dictionary<string, object?>();
        var kids = e.Elements().ToList();
        // Elements are read as key/value pairs; a trailing unpaired element is ignored and a
        // repeated key keeps the later value.
        for (var i = 0; i + 1 < kids.Count; i += 2)
            d[kids[i].Value] = Value(kids[i + 1]);
        return d;
    }

    /// <summary>
    /// Values above long.MaxValue parse as ulong and wrap when cast, e.g. 18446744073709551615
    /// becomes -1; unparsable text gives 0.
    /// </summary>
    static long ParseInteger(string s) =>
        long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l
            : ulong.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var u) ? (long)u : 0;
}
