using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelriNex.Core.Grading;
using WelriNex.Core.Hardware;
using WelriNex.Core.Model;
using WelriNex.Core.Scanning;

namespace WelriNex.App.ViewModels;

/// <summary>
/// Página de um tipo de componente (Processador, Memória, Vídeo...): as peças desse tipo com nota,
/// classe e comparativo, as causas ligadas a ele, os sensores ao vivo e o histórico do estresse.
/// </summary>
public partial class ComponentDetailViewModel : ViewModelBase, IActivatablePage
{
    private readonly AppState _state;
    private readonly ComponentKind _kind;
    private readonly SensorsViewModel _live;

    public ComponentDetailViewModel(AppState state, ComponentKind kind)
    {
        _state = state;
        _kind = kind;
        Title = kind.DisplayName().ToUpperInvariant();
        _live = new SensorsViewModel(state.Provider);
        _live.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SensorsViewModel.Readings)) ShowSensors();
        };
        // Only a new Scan rebuilds the page; the live sensors have their own timer.
        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppState.Scan)) Rebuild();
        };
        Rebuild();
    }

    public string Title { get; }

    [ObservableProperty] public partial string Kicker { get; private set; } = "";
    [ObservableProperty] public partial string ScoreLabel { get; private set; } = "SEM NOTA";
    /// <summary>Classe da pior peça com nota deste tipo (como o ponto da navegação).</summary>
    [ObservableProperty] public partial Grade? Grade { get; private set; }
    /// <summary>Falso até um scan testado dar nota a alguma peça deste tipo.</summary>
    [ObservableProperty] public partial bool HasResult { get; private set; }

    [ObservableProperty] public partial IReadOnlyList<PartViewModel> Parts { get; private set; } = [];
    [ObservableProperty] public partial IReadOnlyList<CauseViewModel> Causes { get; private set; } = [];
    [ObservableProperty] public partial bool HasCauses { get; private set; }

    [ObservableProperty] public partial IReadOnlyList<SensorRowViewModel> Sensors { get; private set; } = [];
    [ObservableProperty] public partial bool HasSensors { get; private set; }

    [ObservableProperty] public partial string HistoryTitle { get; private set; } = "";
    /// <summary>Série principal do estresse (linha em ouro).</summary>
    [ObservableProperty] public partial IReadOnlyList<double>? History { get; private set; }
    /// <summary>Série de referência do estresse (linha em vermelho), na sua própria escala.</summary>
    [ObservableProperty] public partial IReadOnlyList<double>? ReferenceHistory { get; private set; }
    [ObservableProperty] public partial bool HasHistory { get; private set; }

    [RelayCommand]
    private void Retest() => _state.Navigate?.Invoke("test");

    public void Activate() => _live.Activate();

    public void Deactivate() => _live.Deactivate();

    private void ShowSensors()
    {
        var readings = _live.Readings.Where(r => r.Kind == _kind).ToList();
        // The part name is only shown when several parts of this kind report sensors (two disks).
        var several = readings.Select(r => r.Component).Distinct().Count() > 1;
        Sensors = readings.Select(r => new SensorRowViewModel(r, several)).ToList();
        HasSensors = Sensors.Count > 0;
    }

    private void Rebuild()
    {
        var scan = _state.Scan;
        var parts = scan?.Components.Where(c => c.Kind == _kind).ToList() ?? [];
        Parts = parts.Select(c => new PartViewModel(c)).ToList();

        var label = _kind.ShortLabel().ToUpperInvariant();
        Kicker = scan switch
        {
            null => $"> {label} · IDENTIFICANDO AS PEÇAS…",
            { IsTested: true } s => $"> {label} · SCAN {s.StartedAt:dd/MM/yyyy · HH:mm}",
            _ => $"> {label} · {parts.Count} PEÇA(S) IDENTIFICADA(S)",
        };

        // The worst graded part sets the page grade; its score goes next to the badge.
        var worst = parts.Where(c => c.Grade.HasValue).OrderBy(c => c.Grade).FirstOrDefault();
        HasResult = scan is { IsTested: true } && worst is not null;
        Grade = HasResult ? worst!.Grade : null;
        ScoreLabel = !HasResult ? "SEM NOTA"
            : worst!.Score is { } score ? $"NOTA {score:0} / 100"
            : "SEM NOTA";

        Causes = scan?.Causes.Where(c => c.Kind == _kind)
            .OrderByDescending(c => c.Confidence)
            .Select(c => new CauseViewModel(c))
            .ToList() ?? [];
        HasCauses = Causes.Count > 0;

        BuildHistory(scan?.Stress ?? []);
    }

    /// <summary>
    /// Escolhe as duas séries do estresse que dizem algo sobre este tipo de peça. Tipos sem série
    /// (memória, vídeo, disco) ficam sem gráfico.
    /// </summary>
    private void BuildHistory(IReadOnlyList<StressSample> stress)
    {
        (string Title, Func<StressSample, double?> Main, Func<StressSample, double?> Reference)? pick = _kind switch
        {
            ComponentKind.Processor => ("ESTRESSE · DESEMPENHO (OURO) × TEMPERATURA (VERMELHO)", s => s.Throughput, s => s.CpuTemp),
            ComponentKind.Cooling => ("ESTRESSE · TEMPERATURA DA CPU (OURO) × POTÊNCIA (VERMELHO)", s => s.CpuTemp, s => s.CpuPower),
            ComponentKind.Power or ComponentKind.Motherboard =>
                ("ESTRESSE · LINHA DE 12 V (OURO) × POTÊNCIA DA CPU (VERMELHO)", s => s.Volt12, s => s.CpuPower),
            _ => null,
        };

        var main = pick is { } p ? Series(stress, p.Main) : null;
        var reference = pick is { } q ? Series(stress, q.Reference) : null;
        // A line needs at least two points; without the main series the card is hidden.
        HasHistory = main is { Count: > 1 };
        History = HasHistory ? main : null;
        ReferenceHistory = HasHistory && reference is { Count: > 1 } ? reference : null;
        HistoryTitle = pick?.Title ?? "";
    }

    /// <summary>Samples without that reading are skipped.</summary>
    private static List<double> Series(IReadOnlyList<StressSample> stress, Func<StressSample, double?> select) =>
        stress.Select(select).Where(v => v.HasValue).Select(v => v!.Value).ToList();
}

/// <summary>Uma peça do tipo da página: status, nota, classe e o comparativo esperado × medido.</summary>
public sealed class PartViewModel
{
    public PartViewModel(ComponentResult c)
    {
        Name = c.Model;
        Subtitle = c.Detail;
        Summary = c.Note;
        // A null label becomes empty, and HasStatus reads the raw value, so the two agree.
        StatusLabel = (c.StatusLabel ?? "").ToUpperInvariant();
        HasStatus = !string.IsNullOrEmpty(c.StatusLabel);
        IsOk = c.Status == HealthStatus.Ok;
        IsWarn = c.Status == HealthStatus.Warning;
        IsCrit = c.Status == HealthStatus.Critical;
        Grade = c.Grade;

        // With a score, the big number is the score and the caption carries the main measurement
        // ("NOTA · 94% SUSTENTADO SOB CARGA"). Before the scan the main measurement is the number.
        var headline = c.Headline is "—" or "" ? "" : $"{c.Headline} {c.HeadlineCaption}".Trim();
        ScoreText = c.Score is { } s ? $"{s:0}" : c.Headline;
        ScoreCaption = (c.Score is null ? c.HeadlineCaption
            : headline.Length > 0 ? "NOTA · " + headline : "NOTA").ToUpperInvariant();

        Metrics = c.Metrics.Select(m => new MetricRowViewModel(m)).ToList();
        HasMetrics = Metrics.Count > 0;
    }

    public string Name { get; }
    public string Subtitle { get; }
    public string Summary { get; }
    public string StatusLabel { get; }
    public bool HasStatus { get; }
    public bool IsOk { get; }
    public bool IsWarn { get; }
    public bool IsCrit { get; }
    public string ScoreText { get; }
    public string ScoreCaption { get; }
    public Grade? Grade { get; }
    public IReadOnlyList<MetricRowViewModel> Metrics { get; }
    public bool HasMetrics { get; }
}

/// <summary>Linha do comparativo: como deveria estar × como está.</summary>
public sealed class MetricRowViewModel
{
    public MetricRowViewModel(Metric m)
    {
        Label = m.Name;
        Expected = m.Expected;
        Measured = m.Measured;
        IsOk = m.Status == HealthStatus.Ok;
        IsWarn = m.Status == HealthStatus.Warning;
        IsCrit = m.Status == HealthStatus.Critical;
    }

    public string Label { get; }
    public string Expected { get; }
    public string Measured { get; }
    public bool IsOk { get; }
    public bool IsWarn { get; }
    public bool IsCrit { get; }
}

/// <summary>Uma leitura ao vivo: tipo do sensor, rótulo e valor já formatado.</summary>
public sealed class SensorRowViewModel
{
    public SensorRowViewModel(SensorReading r, bool withComponent)
    {
        Kind = r.Sensor switch
        {
            SensorKind.Temperature => "TEMP",
            SensorKind.Load => "CARGA",
            SensorKind.Clock => "CLOCK",
            SensorKind.Power => "POT.",
            SensorKind.Voltage => "TENSÃO",
            SensorKind.Current => "CORR.",
            SensorKind.Fan => "FAN",
            SensorKind.Data => "DADOS",
            _ => "OUTRO",
        };
        Name = withComponent ? $"{r.Component} · {r.Name}" : r.Name;
        Value = r.Formatted;
    }

    public string Kind { get; }
    public string Name { get; }
    public string Value { get; }
}
