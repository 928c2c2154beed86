/*
 * Holds one scan's components, causes, measurements and stress samples, and FromInventory seeds it
 * from a detected inventory before any scoring. Overall and IsTested are recomputed on each read
 * from Components and are left out of JSON.
 */
using System.Text.Json.Serialization;
using WelriNex.Core.Grading;
using WelriNex.Core.Hardware;
using WelriNex.Core.Scanning;

namespace WelriNex.Core.Model;

public sealed record ScanResult
{
    public required DateTimeOffset StartedAt { get; init; }
    public TimeSpan Duration { get; init; }
    public required IReadOnlyList<ComponentResult> Components { get; init; }
    public IReadOnlyList<ProbableCause> Causes { get; init; } = Array.Empty<ProbableCause>();

    public ScanMode? Mode { get; init; }
    public string MachineName { get; init; } = "";

    public ScanMeasurements Measurements { get; init; }

    public IReadOnlyList<StressSample> Stress { get; init; } = Array.Empty<StressSample>();
    /// <summary>
    /// Recomputed from Components on every access, so it is never stored or serialized.
    /// </summary>
    [JsonIgnore]
    public OverallScore? Overall => OverallScorer.Compute(Components);
    /// <summary>
    /// True once at least one component has a Score; FromInventory sets no Score, so a freshly
    /// seeded result reads false.
    /// </summary>
    [JsonIgnore]
    public bool IsTested => Components.Any(c => c.Score.HasValue);

    /// <summary>
    /// Copies StartedAt from DetectedAt and leaves Duration, Causes, Mode and Measurements at their
    /// defaults. For example, a Power component with no Headline gets NotTested, label Indireto and
    /// headline —, while any component with a Headline gets Ok and label Leitura.
    /// </summary>
    public static ScanResult FromInventory(MachineInventory inventory) => new()
    {
        StartedAt = inventory.DetectedAt,
        Components = inventory.Components.Select(c =>
        {
            // Power without a headline reading starts as NotTested, and every other component
            // starts as Ok.
            return new ComponentResult
            {
                Kind = c.Kind,
                Model = c.Name,
                Detail = c.Detail,
                Status = c.Kind == ComponentKind.Power && c.Headline is null
                    ? HealthStatus.NotTested
                    : HealthStatus.Ok,
                StatusLabel = (c.Headline, c.Kind) switch
                {
                    (not null, _) => "Leitura",
                    (null, ComponentKind.Power) => "Indireto",
                    _ => null
                },
                Headline = c.Headline ?? "—",
                HeadlineCaption = c.HeadlineCaption ?? "",
                Note = c.Note ?? "Aguardando o scan completo"
            };
        }).ToList()
    };
}
