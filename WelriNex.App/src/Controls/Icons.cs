/*
 * Turns a sidebar item key into an Avalonia Geometry parsed from SVG-style path data whose
 * coordinates lie between 1 and 15, so every icon fits a 16-unit box. Get parses a new Geometry on
 * every call instead of caching one.
 */
using Avalonia.Media;

namespace WelriNex.App.Controls;

/// <summary>
/// Ícones da navegação lateral, pela chave do item: cada chave tem uma geometria simples.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Each string uses the SVG path syntax that Geometry.Parse reads (M move, L line, A arc, Z
    /// close). The dictionary uses the default case-sensitive comparer, so "Home" gets the fallback
    /// square, and a null key throws from TryGetValue.
    /// </summary>
    private static readonly Dictionary<string, string> Paths = new()
    {
        ["home"] = "M2,8 L8,2 L14,8 L14,14 L2,14 Z",
        ["cpu"] = "M3,3 L13,3 L13,13 L3,13 Z M6,6 L10,6 L10,10 L6,10 Z",
        ["ram"] = "M1,5 L15,5 L15,11 L1,11 Z",
        ["board"] = "M2,2 L14,2 L14,14 L2,14 Z M4,4 L8,4 L8,8 L4,8 Z",
        ["gpu"] = "M1,4 L15,4 L15,12 L1,12 Z M9,6 A2,2 0 1 1 9,10 A2,2 0 1 1 9,6 Z",
        ["disk"] = "M2,3 L14,3 L14,13 L2,13 Z M4,10 L12,10",
        ["psu"] = "M9,1 L3,9 L8,9 L7,15 L13,7 L8,7 Z",
        ["fan"] = "M8,2 A6,6 0 1 1 8,14 A6,6 0 1 1 8,2 Z",
        ["test"] = "M4,2 L14,8 L4,14 Z",
        ["result"] = "M2,14 L2,8 L5,8 L5,14 Z M7,14 L7,4 L10,4 L10,14 Z M12,14 L12,2 L15,2 L15,14 Z",
        ["doc"] = "M3,1 L10,1 L13,4 L13,15 L3,15 Z",
        ["lib"] = "M2,2 L6,2 L6,14 L2,14 Z M7,2 L11,2 L11,14 L7,14 Z M12,3 L15,3 L15,14 L12,14 Z",
        ["games"] = "M1,6 L15,6 L15,12 L1,12 Z",
        ["overlay"] = "M1,2 L15,2 L15,12 L1,12 Z M9,4 L13,4 L13,7 L9,7 Z",
    };

    /// <summary>Uma chave sem ícone dá um quadrado.</summary>
    public static Geometry Get(string key) =>
        Geometry.Parse(Paths.TryGetValue(key, out var path) ? path : "M2,2 L14,2 L14,14 L2,14 Z");
}
