/*
 * Turns the current and previous scan in shared app state into display data for the result screen:
 * overall class, headline, summary, per-part scores, ordered attention points and a comparison
 * with the prior scan. ResultViewModel subscribes to the state and recomputes every displayed
 * value in Rebuild whenever the scan or previous scan changes. Rebuild builds ScaleCellViewModel
 * and PartScoreViewModel items, and each computes its own display values once in its constructor.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelriNex.App.Controls;
using WelriNex.Core.Grading;
using WelriNex.Core.Model;
using WelriNex.Core.Scanning;

namespace WelriNex.App.ViewModels;

/// <summary>Resultado do scan: a classe (E–SS) da máquina e os pontos de atenção.</summary>
public partial class ResultViewModel : ViewModelBase
{
    private readonly AppState _state;

    /// <summary>
    /// Subscribes before the first Rebuild, so a scan already in the state shows at once and later
    /// ones replace it.
    /// </summary>
    public ResultViewModel(AppState state)
    {
        _state = state;
        state.PropertyChanged += OnStateChanged;
        Rebuild();
    }

    [ObservableProperty] public partial bool IsTested { get; private set; }
    [ObservableProperty] public partial Grade? Grade { get; private set; }
    [ObservableProperty] public partial string GradeText { get; private set; } = "—";
    [ObservableProperty] public partial string Headline { get; private set; } = "";
    [ObservableProperty] public partial string Summary { get; private set; } = "";
    [ObservableProperty] public partial string Subtitle { get; private set; } = "";
    [ObservableProperty] public partial IBrush GradeBrush { get; private set; } = Brushes.White;

    [ObservableProperty] public partial IReadOnlyList<ScaleCellViewModel> Scale { get; private set; } = [];
    [ObservableProperty] public partial IReadOnlyList<PartScoreViewModel> PartScores { get; private set; } = [];
    [ObservableProperty] public partial IReadOnlyList<CauseViewModel> Losses { get; private set; } = [];
    [ObservableProperty] public partial string? Comparison { get; private set; }

    public bool HasLosses => Losses.Count > 0;

    /// <summary>
    /// Does nothing when no navigation handler has been set on the state.
    /// </summary>
    [RelayCommand] private void GoTo(string page) => _state.Navigate?.Invoke(page);

    private void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any other state property change is ignored, since only these two feed the displayed
        // values.
        if (e.PropertyName is nameof(AppState.Scan) or nameof(AppState.PreviousScan)) Rebuild();
    }

    /// <summary>
    /// Replaces every displayed value from scratch instead of patching, so a null scan resets the
    /// screen to its "no scan" texts.
    /// </summary>
    private void Rebuild()
    {
        var result = _state.Scan;
        var overall = result?.Overall;

        IsTested = overall is not null;
        Grade = overall?.Grade;
        GradeText = overall?.Grade.ToString() ?? "—";
        GradeBrush = overall is null
            ? Brushes.Gray
            : new SolidColorBrush(GradeBadge.ColorOf(overall.Grade));

        Headline = overall is null ? "Sem scan" : GradeScale.Label(overall.Grade);
        // Any mode other than Full is labelled as a quick scan.
        Subtitle = result is { IsTested: true } r
            ? $"> {r.StartedAt:dd/MM/yyyy · HH:mm} · {(r.Mode == ScanMode.Full ? "SCAN COMPLETO" : "SCAN RÁPIDO")} · {r.Duration.TotalMinutes:0.#} MIN"
            : "> NENHUM SCAN AINDA";

        // Branch order sets precedence: a cap reason wins over a physical defect, which wins over
        // the cause count, so a capped score never reports "no problem found" even with zero
        // causes.
        Summary = overall?.CapReason is { } cap
            ? $"Nota {overall.Score:0} / 100. Limitada pela regra de segurança: {cap}."
            : overall is not null && result is not null && result.Components.Any(c => c.Condition == ComponentCondition.PhysicalDefect)
                ? $"Nota {overall.Score:0} / 100. Há peça com defeito físico."
                : overall is not null && result is not null && result.Causes.Count == 0
                    ? $"Nota {overall.Score:0} / 100. Nenhum problema encontrado."
                    : overall is not null && result is not null
                        ? $"Nota {overall.Score:0} / 100. {result.Causes.Count} ponto(s) de atenção, detalhados abaixo."
                        : "Rode o scan em Testes para ver a classe da máquina.";

        // Faixas de nota
        Scale = Enum.GetValues<Grade>()
            .Select(g => new ScaleCellViewModel(g, overall?.Grade == g))
            .ToList();

        // One entry per component kind, ordered by the kind's enum value, each fed all components
        // of that kind.
        PartScores = result is null ? new List<PartScoreViewModel>()
            : result.Components.GroupBy(c => c.Kind)
                .OrderBy(g => g.Key)
                .Select(g => new PartScoreViewModel(g.Key, g.ToList()))
                .ToList();

        // Causes without an impact sort as 0, so impacts 5, null, 12 list as 12, 5, null.
        Losses = result is null ? new List<CauseViewModel>()
            : result.Causes.OrderByDescending(c => c.Impact ?? 0).Select(c => new CauseViewModel(c)).ToList();
        // HasLosses is computed from Losses and is not generated, so bindings to it only refresh
        // through this explicit notification.
        OnPropertyChanged(nameof(HasLosses));

        var prev = _state.PreviousScan?.Overall;
        // The "+" is added only for non-negative deltas because the "0" format already prints the
        // minus sign: 70 → 82 shows "+12", 80 → 75 shows "-5", and equal scores show "+0".
        Comparison = prev is not null && overall is not null
            ? $"Scan anterior ({_state.PreviousScan!.StartedAt:dd/MM HH:mm}): {prev.Score:0} ({prev.Grade}) → agora {overall.Score:0} ({overall.Grade}) · {(overall.Score - prev.Score >= 0 ? "+" : "")}{overall.Score - prev.Score:0}"
            : null;
    }
}

/// <summary>Uma faixa na escala E–SS.</summary>
public sealed class ScaleCellViewModel
{
    public ScaleCellViewModel(Grade grade, bool isCurrent)
    {
        Grade = grade;
        Letter = grade.ToString();
        Range = GradeScale.Range(grade);
        IsCurrent = isCurrent;
        // Only the cell for the current grade takes its grade color and tinted background; without
        // a scan every cell uses the fixed color.
        Brush = isCurrent
            ? new SolidColorBrush(GradeBadge.ColorOf(grade))
            : new SolidColorBrush(Color.Parse("#6D6961"));
        Background = isCurrent ? new SolidColorBrush(GradeBadge.ColorOf(grade), 0.08) : Brushes.Transparent;
    }

    public Grade Grade { get; }
    public string Letter { get; }
    public string Range { get; }
    public bool IsCurrent { get; }
    public IBrush Brush { get; }
    public IBrush Background { get; }
}

/// <summary>Nota de uma peça (CPU, memória, disco...) — piora até o pior componente.</summary>
public sealed class PartScoreViewModel
{
    /// <summary>
    /// Takes the lowest numeric score and the lowest grade among the parts of one kind, so parts
    /// scoring 88 and 61 show 61.
    /// </summary>
    public PartScoreViewModel(ComponentKind kind, IReadOnlyList<ComponentResult> parts)
    {
        Name = kind.DisplayName();
        var scored = parts.Where(p => p.Score.HasValue).ToList();
        // Unscored parts are skipped; with none scored, Score falls to 0 and HasScore/ScoreText
        // mark it as missing rather than a real zero.
        Score = scored.Count > 0 ? scored.Min(p => p.Score!.Value) : 0;
        HasScore = scored.Count > 0;
        ScoreText = HasScore ? $"{Score:0}" : "—";

        // DefaultIfEmpty yields a single null and Min on nullable values ignores nulls, so Grade
        // is null when no part has a grade.
        Grade = parts.Select(p => p.Grade).Where(g => g.HasValue).DefaultIfEmpty().Min();
        // Lifted comparisons with a null Grade are false, so a kind without any grade is neither
        // OK nor critical.
        IsOk = Grade >= WelriNex.Core.Grading.Grade.C;
        IsCritical = Grade <= WelriNex.Core.Grading.Grade.E;
    }

    public string Name { get; }
    public double Score { get; }
    public bool HasScore { get; }
    public string ScoreText { get; }
    public Grade? Grade { get; }
    public bool IsOk { get; }
    public bool IsCritical { get; }
}
