/*
 * Names the seven hardware component kinds and gives each a Portuguese full name and a short
 * label, falling back to the enum's own name for any value outside the switch. OverallScorer
 * weighs scores by these kinds.
 */
using WelriNex.Core.Hardware;

namespace WelriNex.Core.Model;

public enum ComponentKind
{
    Processor,
    Memory,
    Motherboard,
    Graphics,
    Storage,
    Power,
    Cooling,
}

/// <summary>User-facing name per component — matches docs/ui-spec.md §17, not the C# enum name.</summary>
public static class ComponentKindExtensions
{
    /// <summary>
    /// OverallScorer builds its cap reason from this name, e.g. a defective Motherboard yields
    /// "Placa-mãe com defeito físico".
    /// </summary>
    public static string DisplayName(this ComponentKind kind) => kind switch
    {
        ComponentKind.Processor => "Processador",
        ComponentKind.Memory => "Memória RAM",
        ComponentKind.Motherboard => "Placa-mãe",
        ComponentKind.Graphics => "Placa de vídeo",
        ComponentKind.Storage => "Armazenamento",
        ComponentKind.Power => "Fonte",
        ComponentKind.Cooling => "Resfriamento",
        _ => kind.ToString(),
    };

    /// <summary>
    /// For Power, this label is the same "Fonte" that DisplayName returns.
    /// </summary>
    public static string ShortLabel(this ComponentKind kind) => kind switch
    {
        ComponentKind.Processor => "CPU",
        ComponentKind.Memory => "Memória",
        ComponentKind.Motherboard => "Placa",
        ComponentKind.Graphics => "GPU",
        ComponentKind.Storage => "Disco",
        ComponentKind.Power => "Fonte",
        ComponentKind.Cooling => "Ventoinhas",
        _ => kind.ToString()
    };
}
