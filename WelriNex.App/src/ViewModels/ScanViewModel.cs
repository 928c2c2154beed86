/*
 * Drives one scan from the UI. StartAsync resets the step states, log and chart buffers, builds
 * ScanOptions from the selected mode and awaits ScanEngine.RunAsync with a Progress callback. That
 * callback recomputes step states, the weighted percentage, elapsed time, log lines and live
 * sensor readouts. Cancel signals a token source that exists only while a run is in progress. On
 * success the result goes to AppState.Complete and navigation moves to "result"; on failure Error
 * is set, and IsRunning and _state.IsScanning are cleared in every case.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelriNex.Core.Scanning;

namespace WelriNex.App.ViewModels;

/// <summary>
/// O scan: o modo, as etapas e os sensores ao vivo enquanto a máquina é estressada.
/// Quando termina, o resultado é entregue a <see cref="AppState.Complete"/> e a
/// navegação segue para a tela de resultado.
/// </summary>
public partial class ScanViewModel : ViewModelBase, IActivatablePage
{
    private readonly AppState _state;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Hold every sample from the current run so the chart series can be rebuilt after each one;
    /// StartAsync clears them.
    /// </summary>
    private readonly List<double> _throughput = [];
    private readonly List<double> _temps = [];

    public ScanViewModel(AppState state)
    {
        _state = state;
        Sensors = new SensorsViewModel(state.Provider) { ShowHeader = false };
        Steps = ScanEngine.Steps.Select(s => new ScanStepViewModel(s)).ToList();
    }

    public SensorsViewModel Sensors { get; }
    public IReadOnlyList<ScanStepViewModel> Steps { get; }
    public ObservableCollection<string> Log { get; } = [];

    /// <summary>
    /// Also refreshes StartCommand's CanExecute, so Start is disabled while a run is active.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle)), NotifyCanExecuteChangedFor(nameof(StartCommand))]
    public partial bool IsRunning { get; private set; }

    public bool IsIdle => !IsRunning;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ModeDescription), nameof(IsQuickMode))]
    public partial bool IsFullMode { get; set; }

    public bool IsQuickMode => !IsFullMode;

    [RelayCommand]
    private void SetMode(string? mode) => IsFullMode = mode == "full";

    public string ModeDescription => IsFullMode
        ? "Completo · cerca de 6 minutos. Estresse longo: pega throttling por temperatura e VRM."
        : "Rápido · cerca de 1 minuto. Bom para uma conferência na bancada.";

    // --- progresso ---

    [ObservableProperty] public partial double Progress { get; private set; }
    /// <summary>
    /// The "000" format pads to three digits, so 7.4 is shown as "007%".
    /// </summary>
    [ObservableProperty] public partial string ProgressText { get; private set; } = "000%";
    [ObservableProperty] public partial string CurrentStep { get; private set; } = "";

    // --- sensores ---

    [ObservableProperty] public partial string CpuTemp { get; private set; } = "—";
    [ObservableProperty] public partial string CpuPower { get; private set; } = "—";
    [ObservableProperty] public partial string CpuClock { get; private set; } = "—";
    [ObservableProperty] public partial string Throughput { get; private set; } = "—";
    [ObservableProperty] public partial string Elapsed { get; private set; } = "";

    [ObservableProperty] public partial IReadOnlyList<double>? ThroughputSeries { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<double>? TempSeries { get; private set; }

    [ObservableProperty] public partial string? Error { get; private set; }

    public void Activate()
    {
        // While a scan runs this leaves sensor polling paused, because StartAsync turned it off.
        if (!IsRunning) Sensors.Activate();
    }

    public void Deactivate() => Sensors.Deactivate();

    private bool CanStart() => !IsRunning;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        // Polling stops before the run, and StartAsync does not restart it, so it resumes only on
        // a later Activate.
        Sensors.Deactivate();
        IsRunning = true;
        _state.IsScanning = true;
        Error = null;
        Log.Clear();
        _throughput.Clear();
        _temps.Clear();
        // Nulling the series clears the charts until the first sample of the new run arrives.
        ThroughputSeries = TempSeries = null;
        foreach (ScanStepViewModel step in Steps) step.State = StepState.Pending;

        ScanOptions options = new(IsFullMode ? ScanMode.Full : ScanMode.Quick);
        Dictionary<ScanStep, double> weights = Weights(options);
        DateTime started = DateTime.Now;

        _cts = new CancellationTokenSource();
        // Progress<T> captures the synchronization context current at construction, so when
        // StartAsync starts on the UI thread these property updates run there.
        Progress<ScanProgress> progress = new(p =>
        {
            foreach (ScanStepViewModel step in Steps)
                step.State = step.Step < p.Step ? StepState.Done
                    : step.Step == p.Step ? StepState.Running : StepState.Pending;

            CurrentStep = p.Step.DisplayName();
            // Step order comes from comparing ScanStep values, so the enum order must match the
            // run order, and every reported step needs a weight here. For example, with weights
            // totalling 20, IdleSensors at half done gives (3 + 2 × 0.5) / 20 × 100 = 20%.
            double done = weights.Where(w => w.Key < p.Step).Sum(w => w.Value) + weights[p.Step] * p.StepFraction;
            Progress = done / weights.Values.Sum() * 100;
            ProgressText = $"{Progress:000}%";
            // The wall-clock difference is formatted as minutes and padded seconds, so 83 seconds
            // shows as "1:23".
            Elapsed = $"{DateTime.Now - started:m\\:ss}";

            if (p.Log is not null) Log.Add("> " + p.Log);
            if (p.Sample is { } s) OnSample(s);
        });

        try
        {
            ScanEngine engine = new(_state.Provider);
            WelriNex.Core.Model.ScanResult result = await engine.RunAsync(options, progress, _cts.Token);
            // Every step is marked Done after RunAsync returns, because the last report can leave
            // the final step in Running.
            foreach (ScanStepViewModel step in Steps) step.State = StepState.Done;
            _state.Complete(result);
            _state.Navigate?.Invoke("result");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged but does not set Error.
            Log.Add("> Scan cancelado");
        }
        catch (Exception ex)
        {
            Error = $"O scan falhou: {ex.Message}";
            Log.Add($"> ERRO: {ex.Message}");
        }
        finally
        {
            IsRunning = false;
            _state.IsScanning = false;
            // Clearing _cts turns a later Cancel into a no-op instead of a call on a disposed
            // source.
            _cts.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    private void OnSample(StressSample s)
    {
        CpuTemp = s.CpuTemp is { } t ? $"{t:0.0}" : "—";
        CpuPower = s.CpuPower is { } w ? $"{w:0.0}" : "—";
        // The clock is in MHz and is shown in GHz, so 3450 becomes "3.45".
        CpuClock = s.CpuClock is { } mhz ? $"{mhz / 1000:0.00}" : "—";
        Throughput = $"{s.Throughput:0}";

        _throughput.Add(s.Throughput);
        // Samples without a CPU temperature add nothing here, so TempSeries can be shorter than
        // ThroughputSeries.
        if (s.CpuTemp is { } temp) _temps.Add(temp);
        // Each assignment is a new copy, so the reference changes and the property raises a change
        // notification for the charts.
        ThroughputSeries = [.._throughput];
        TempSeries = [.._temps];
    }

    /// <summary>
    /// Timed steps weigh their duration in seconds, and sized tests add one unit per 100 MB. For
    /// example, a 10 s benchmark with MemoryTestMb 512 weighs Memory at 10 + 5.12 = 15.12.
    /// </summary>
    private static Dictionary<ScanStep, double> Weights(ScanOptions o) => new()
    {
        [ScanStep.Identify] = 3,
        [ScanStep.IdleSensors] = 2,
        [ScanStep.CpuBenchmark] = o.BenchmarkDuration.TotalSeconds * 2,
        [ScanStep.CpuStress] = o.StressDuration.TotalSeconds,
        [ScanStep.Memory] = o.BenchmarkDuration.TotalSeconds + o.MemoryTestMb / 100.0,
        [ScanStep.Disk] = o.DiskTestMb / 100.0,
        [ScanStep.Health] = 1,
        [ScanStep.Result] = 0.5,
    };
}

public sealed partial class ScanStepViewModel : ObservableObject
{
    public ScanStepViewModel(ScanStep step)
    {
        Step = step;
        Name = step.DisplayName();
    }

    public ScanStep Step { get; }
    public string Name { get; }

    /// <summary>
    /// A change to State also notifies IsDone, IsRunning and IsPending for bindings.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDone), nameof(IsRunning), nameof(IsPending))]
    public partial StepState State { get; set; }

    public bool IsDone => State == StepState.Done;
    public bool IsRunning => State == StepState.Running;
    public bool IsPending => State == StepState.Pending;
}
