namespace WelriNex.Core.Model;

/// <summary>
/// Derived condition, kept apart from the score (docs/product-spec.md §4): a component can score
/// poorly without being defective, and a single number can't tell those apart. Never set directly —
/// computed by the grading slice from each attribute's status.
/// </summary>
public enum ComponentCondition
{
    /// <summary>The number the grade is based on is the verdict; nothing to flag separately.</summary>
    Normal,
    /// <summary>Reading back low or off-specification, but every value measured was real.</summary>
    Unstable,
    /// <summary>A hard failure was caught directly. This ends the scan on its own (product-spec.md §15).</summary>
    PhysicalDefect,
}
