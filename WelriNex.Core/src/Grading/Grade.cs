namespace WelriNex.Core.Grading;

/// <summary>
/// The seven grades, worst first.
/// Thresholds are the ones in docs/ui-spec.md §16.
/// </summary>
public enum Grade
{
    /// <summary>
    /// Worst first, so comparing grades as enum values ranks E lowest and SS highest.
    /// </summary>
    E,
    D,
    C,
    B,
    A,
    S,
    SS,
}
