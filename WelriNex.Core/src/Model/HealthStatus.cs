namespace WelriNex.Core.Model;

/// <summary>
/// Per-attribute health. <see cref="NotTested"/> is distinct from every other value on purpose —
/// it means "not verified", not "bad", and the grading scale scores it neutrally instead of as a
/// fault (docs/product-spec.md §19).
/// </summary>
public enum HealthStatus
{
    /// <summary>
    /// First member, so a default HealthStatus is NotTested. An attribute left unset reads as
    /// unverified, never as Ok.
    /// </summary>
    NotTested,
    Ok,
    Warning,
    Critical,
    /// <summary>
    /// Measured fine, but against a unit whose own numbers already looked wrong — not taken at face
    /// value (docs/product-spec.md §6). Neutral for grading.
    /// </summary>
    Indirect,
}
