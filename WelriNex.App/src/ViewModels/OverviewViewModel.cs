using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelriNex.Core.Grading;
using WelriNex.Core.Model;

namespace WelriNex.App.ViewModels;

/// <summary>
/// Tela inicial. Mostra o que já foi identificado (CPU/GPU/memória/armazenamento)
/// mesmo antes de qualquer teste rodar — o inventário de
/// hardware não depende dos benchmarks. A nota/PONTUAÇÃO só aparece depois do scan.
/// </summary>
public partial class OverviewViewModel : ViewModelBase
{
    readonly AppState _state;

    public OverviewViewModel(AppState state, string warning)
    {
        _state = state;
        Warning = warning;
        // Only a change of Scan rebuilds the cards and causes. The handler holds this view model,
        // so it lives as long as the state does.
        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.Scan)) Rebuild();
        };
        // Builds once at construction, so a scan that already exists shows at once.
        Rebuild();
    }

    /// <summary>Nota/peças do scan só aparecem depois de um teste completo; até lá, so o inventario de hardware.</summary>
    public ScanResult? Scan => _state.Scan;

    /// <summary>Aviso mostrado na tela; recebe a falha ao identificar as peças.</summary>
    [ObservableProperty] public partial string? Warning { get; private set; }

    [ObservableProperty] public partial IReadOnlyList<ComponentCardViewModel> Cards { get; private set; } = [];
    [ObservableProperty] public partial IReadOnlyList<CauseViewModel> Causes { get; private set; } = [];

    /// <summary>
    /// A null scan means identification is still running. A tested scan shows its date and duration
    /// (90 seconds gives "1.5 MIN"). Otherwise only the part count and provider are shown.
    /// </summary>
    public string Subtitle => Scan switch
    {
        null => "> IDENTIFICANDO AS PEÇAS…",
        { IsTested: true } c => $"> SCAN · {c.StartedAt:dd/MM/yyyy · HH:mm} · {c.Duration.TotalMinutes:0.#} MIN",
        { } c => $"> {c.Components.Count} PEÇAS IDENTIFICADAS · {_state.Provider.Name.ToUpperInvariant()}",
    };

    /// <summary>Nota geral do scan. Null antes de qualquer teste: aí so o inventário faz sentido.</summary>
    public OverallScore? Overall => Scan?.Overall;
    public bool HasScore => Overall is not null;

    public bool IsTested => Scan?.IsTested ?? false;
    public string ScoreText => Overall is { } o ? $"{o.Score:0}" : "—";
    public string ScoreUnit => HasScore ? "%" : "";
    /// <summary>Graus do arco (0..360) conforme a nota cresce até 100.</summary>
    public double ScoreSweep => (Overall?.Score ?? 0) * 3.6;
    public Grade? OverallGrade => Overall?.Grade;
    public string ScoreCaption => Overall is { } o
        ? (o.CapReason is { } cap ? "Limitada: " + cap : "Nota geral da máquina")
        : "Peças identificadas. Rode o scan para ver a nota de cada uma.";

    /// <summary>
    /// All three counts are 0 without a scan. Any other status is not counted.
    /// </summary>
    public int CriticalCount => Scan?.Components.Count(c => c.Status == HealthStatus.Critical) ?? 0;
    public int WarningCount => Scan?.Components.Count(c => c.Status == HealthStatus.Warning) ?? 0;
    public int OkCount => Scan?.Components.Count(c => c.Status == HealthStatus.Ok) ?? 0;

    /// <summary>"Causas do problema" só aparece quando há causas no scan.</summary>
    public bool HasCauses => Causes.Count > 0;
    public string CausesFooter => HasCauses
        ? "A confiança vem de regras com pesos, comparando o medido com o que a peça deveria entregar."
        : IsTested ? "Nenhum problema encontrado no último scan." : "As causas aparecem depois do scan.";

    [RelayCommand]
    async Task RefreshAsync()
    {
        try
        {
            // A failure is shown in Warning rather than escaping the command.
            await _state.RefreshInventoryAsync();
        }
        catch (Exception ex)
        {
            Warning = "Falha ao identificar as peças: " + ex.Message;
        }
    }

    [RelayCommand]
    void GoTo(string page) => _state.Navigate?.Invoke(page);

    void Rebuild()
    {
        Cards = Scan?.Components.Select(c => new ComponentCardViewModel(c)).ToList() ?? [];
        // Causes are listed from highest to lowest confidence.
        Causes = Scan is { } s
            ? s.Causes.OrderByDescending(c => c.Confidence).Select(c => new CauseViewModel(c)).ToList()
            : [];
        // An empty name tells bindings that every property changed. The computed properties
        // (subtitle, score, counts, captions) raise no events of their own and would stay stale
        // otherwise.
        OnPropertyChanged(string.Empty); // hardware/IsTested dependem do scan
    }
}

/// <summary>Card de um componente. Barra de saúde, classe (E–SS) e nota reais quando ha medicao.</summary>
public sealed class ComponentCardViewModel
{
    public ComponentCardViewModel(ComponentResult c)
    {
        Label = c.Kind.ShortLabel().ToUpperInvariant();
        Model = c.Model;
        Detail = c.Detail;
        // A null label becomes empty, and HasStatus reads the raw value, so the two agree.
        StatusLabel = (c.StatusLabel ?? "").ToUpperInvariant();
        HasStatus = !string.IsNullOrEmpty(c.StatusLabel);
        Headline = c.Headline;
        HeadlineCaption = c.HeadlineCaption.ToUpperInvariant();
        Note = c.Note;
        Grade = c.Grade;
        // Only values above 100 are cut (112 gives 100). Null gives 0, and HasScore tells that
        // apart from a real 0.
        Score = Math.Min(c.Score ?? 0, 100);
        HasScore = c.Score is not null;
        IsOk = c.Status == HealthStatus.Ok;
        IsWarning = c.Status == HealthStatus.Warning;
        IsCritical = c.Status == HealthStatus.Critical;
    }

    public string Label { get; }
    public string Model { get; }
    public string Detail { get; }
    public string StatusLabel { get; }
    public bool HasStatus { get; }

    /// <summary>Métrica principal da peça.</summary>
    public string Headline { get; }
    public string HeadlineCaption { get; }
    public string? Note { get; }
    public Grade? Grade { get; }
    /// <summary>Nota da peça, limitada a 100; 0 quando não há medição.</summary>
    public double Score { get; }
    public bool HasScore { get; }
    public bool IsOk { get; }
    public bool IsWarning { get; }
    public bool IsCritical { get; }
}

public sealed class CauseViewModel
{
    public CauseViewModel(ProbableCause cause)
    {
        Title = cause.Title;
        Description = cause.Description;
        // Confidence is a 0..1 fraction, and P0 scales it: 0.85 gives "85%". Ordinary spaces that
        // some cultures put before the sign are removed.
        ConfidenceText = $"{cause.Confidence:P0}".Replace(" ", "");
        // Converted to the 0..100 range the bar uses: 0.85 gives 85.
        Confidence = cause.Confidence * 100;
        IsCritical = cause.Severity == HealthStatus.Critical;
        Fix = cause.Fix;
        HasFix = !string.IsNullOrEmpty(cause.Fix);
        // Null or non-positive impact gives an empty string. A positive one gets a U+2212 minus:
        // 23 gives "−23".
        ImpactText = cause.Impact is > 0 ? $"−{cause.Impact:0.#}" : "";
    }

    public string Title { get; }
    public string Description { get; }
    public string ConfidenceText { get; }
    /// <summary>Confiança em 0..100.</summary>
    public double Confidence { get; }
    public bool IsCritical { get; }
    public string? Fix { get; }
    public bool HasFix { get; }
    /// <summary>"−23" do impacto na nota, quando a causa penaliza alguma peça; string vazia caso contrário.</summary>
    public string ImpactText { get; }
}
