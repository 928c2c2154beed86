using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using WelriNex.App.Services;
using WelriNex.App.Views;
using WelriNex.Core.Hardware;
using WelriNex.Core.Model;
using WelriNex.Core.Scanning;

namespace WelriNex.App.ViewModels;

/// <summary>
/// FPS e sensores por cima dos jogos, num overlay. O FPS vem do PresentMon (junto do
/// app, no Windows); os sensores pelo mesmo provedor do resto do app.
/// </summary>
public partial class FpsMonitorViewModel : ViewModelBase
{
    private readonly AppState _state;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private PresentMonSource? _source;
    private OverlayWindow? _overlay;
    private readonly object _lock = new();
    private readonly Dictionary<string, List<double>> _lastSecond = [];
    private bool _reading;

    // A sessão: tudo o que a gente mediu desde que ligou, com médias e percentis no fim.
    private readonly List<double> _session = [];
    private readonly List<double> _recentFrameTimes = [];
    private readonly Stopwatch _clock = new();

    public FpsMonitorViewModel(AppState state)
    {
        _state = state;
        _timer.Tick += (_, _) => Tick();
    }

    // O FPS depende do PresentMon, que só existe no Windows.
    public bool FpsAvailable => PresentMonSource.IsAvailable;
    public bool FpsUnavailable => !FpsAvailable;
    /// <summary>Mostra o botão de baixar só no Windows, onde faz sentido.</summary>
    public bool CanDownload => FpsUnavailable && OperatingSystem.IsWindows();

    // No Mac o overlay funciona igual — só não traz o FPS. Em vez de
    // mandar 'instalar programa para gamers' para uma plataforma que não
    // conta com ele, a gente conta o que o overlay faz lá.
    public string FpsHelp => OperatingSystem.IsWindows()
        ? "Para ler o FPS, coloque o PresentMon (gratuito, da Intel) na pasta tools do app. "
          + "Sem ele, o overlay mostra só os sensores."
        : "A leitura de FPS usa o PresentMon, que só existe no Windows. No Mac, o overlay "
          + "mostra os sensores; para FPS em jogos Metal, use o Metal HUD do macOS.";

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsStopped))] public partial bool IsRunning { get; private set; }
    public bool IsStopped => !IsRunning;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsTopLeft), nameof(IsTopRight), nameof(IsBottomLeft), nameof(IsBottomRight))] private int _corner;
    public bool IsTopLeft => Corner == 0;
    public bool IsTopRight => Corner == 1;
    public bool IsBottomLeft => Corner == 2;
    public bool IsBottomRight => Corner == 3;

    // O que aparece na barra — e, sem cada um desses, a barra não tem o que mostrar.
    [ObservableProperty] private bool _showFrameTime = true;
    [ObservableProperty] private bool _showCpuGpu = true;
    [ObservableProperty] private bool _showMemory = true;

    /// <summary>
    /// Takes "0" to "3" from the view. Any other text throws.
    /// </summary>
    [RelayCommand] private void SetCorner(string corner) => Corner = int.Parse(corner);

    [ObservableProperty] public partial string Game { get; private set; } = "aguardando o jogo";
    [ObservableProperty] public partial string Fps { get; private set; } = "—";
    [ObservableProperty] public partial string Low1 { get; private set; } = "—";
    [ObservableProperty] public partial string FrameTime { get; private set; } = "—";
    [ObservableProperty] public partial string Cpu { get; private set; } = "—";
    [ObservableProperty] public partial string Gpu { get; private set; } = "—";
    [ObservableProperty] public partial string Memory { get; private set; } = "—";
    [ObservableProperty] public partial IReadOnlyList<double> FrameTimeSeries { get; private set; }
    [ObservableProperty] public partial string SessionDuration { get; private set; } = "0:00";
    [ObservableProperty] public partial string SessionAverage { get; private set; } = "—";
    [ObservableProperty] public partial string SessionLow1 { get; private set; } = "—";
    [ObservableProperty] public partial string SessionLow01 { get; private set; } = "—";
    [ObservableProperty] public partial string SessionStutters { get; private set; } = "—";

    [RelayCommand]
    private void Start()
    {
        // Under the lock because OnFrame may add to these lists at the same time.
        lock (_lock) { _session.Clear(); _recentFrameTimes.Clear(); _lastSecond.Clear(); }
        Game = "aguardando o jogo";

        _source = new PresentMonSource();
        _source.Frame += OnFrame;
        // If PresentMon does not start, the overlay still opens and shows only the sensors.
        if (!_source.Start()) { _source.Dispose(); _source = null; }

        _clock.Restart();
        _timer.Start();
        _overlay = new OverlayWindow { DataContext = this };
        _overlay.Show();
        IsRunning = true;
        // Fills the overlay at once instead of a second later.
        Tick();
    }

    [RelayCommand]
    private void Stop()
    {
        _timer.Stop();
        _clock.Stop();
        _source?.Dispose();
        _source = null;
        _overlay?.Close();
        _overlay = null;
        IsRunning = false;
    }

    [RelayCommand]
    private void OpenDownloadPage() => Process.Start(new ProcessStartInfo(
        "https://github.com/GameTechDev/PresentMon/releases") { UseShellExecute = true });

    partial void OnCornerChanged(int value) => _overlay?.PlaceAtCorner(value);

    // Cada Present vem com o processo que desenhou. Fica com o que mais apresentou
    // no último segundo — o jogo, e não o app nem o Windows redesenhando a área de trabalho.
    private void OnFrame(string process, double ms)
    {
        // The desktop compositor and this app's own processes must never win as the game.
        if (process.Equals("dwm.exe", StringComparison.OrdinalIgnoreCase)
            || process.StartsWith("WelriNex", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        lock (_lock)
        {
            if (!_lastSecond.TryGetValue(process, out var frames)) _lastSecond[process] = frames = [];
            frames.Add(ms);
        }
    }

    private async void Tick()
    {
        // Minutes keep counting past the hour, so 1 h 2 min 5 s shows 62:05.
        var elapsed = _clock.Elapsed;
        SessionDuration = $"{(int)elapsed.TotalMinutes}:{elapsed:ss}";

        lock (_lock)
        {
            // Only the process with the most frames this tick counts. The frames of every other
            // process are dropped by the Clear below.
            var busiest = _lastSecond.OrderByDescending(p => p.Value.Count).FirstOrDefault();
            if (busiest.Value is { Count: > 0 } frames)
            {
                // Mostrar o nome do jogo confirma que está pegando o jogo certo, não
                // outro processo que também apresenta frames.
                Game = busiest.Key.Replace(".exe", "", StringComparison.OrdinalIgnoreCase);
                // Uses the mean frame time, not the frame count, so a tick that was not exactly
                // one second still gives a rate. A 16.7 ms mean gives 60.
                var fpsNow = 1000.0 / frames.Average();
                Fps = $"{fpsNow:0}";
                FrameTime = $"{frames.Average():0.0} ms";
                _session.AddRange(frames);
                _recentFrameTimes.AddRange(frames);
                // Keeps only the last 240 frame times, for the graph and the live 1% low.
                if (_recentFrameTimes.Count > 240)
                    _recentFrameTimes.RemoveRange(0, _recentFrameTimes.Count - 240);
                // A fresh copy, so the overlay gets a new reference and a change notice, never the
                // list that keeps changing.
                FrameTimeSeries = _recentFrameTimes.ToList();
                var low1 = Percentile(_recentFrameTimes, 0.99);
                // Percentile returns 0 only for an empty list, so this check keeps 1000/0 off the
                // screen.
                Low1 = low1 > 0 ? $"{1000.0 / low1:0}" : "—";
                UpdateSession();
            }
            // Each tick sees only the frames that arrived since the previous one.
            _lastSecond.Clear();
        }

        // Tick fires every second and the sensor read can take longer. This flag makes a tick skip
        // the read while the previous one is still running.
        if (_reading) return;
        _reading = true;
        try
        {
            var snap = await _state.Provider.ReadSensorsAsync();
            Cpu = Format(Sensors.CpuLoad(snap), Sensors.CpuTemp(snap));
            var gpuLoad = snap.Readings.FirstOrDefault(r => r.Kind == ComponentKind.Graphics && r.Sensor == SensorKind.Load)?.Value;
            Gpu = Format(gpuLoad, Sensors.GpuTemp(snap));
            var used = snap.Readings.FirstOrDefault(r => r.Kind == ComponentKind.Memory && r.Sensor == SensorKind.Data);
            Memory = used is null ? "—" : $"{used.Value:0.0} GB";
        }
        catch { /* um sensor que falha não derruba o monitor */ }
        finally { _reading = false; }
    }

    private void UpdateSession()
    {
        if (_session.Count == 0) return;
        // Frame times add up to real seconds of play, so the average is frames per second of play
        // time. For example, 3000 frames summing to 50000 ms give 50 s and 60 FPS.
        var seconds = _session.Sum() / 1000;
        SessionAverage = $"{_session.Count / seconds:0}";
        SessionLow1 = $"{1000.0 / Percentile(_session, 0.99):0}";
        SessionLow01 = $"{1000.0 / Percentile(_session, 0.999):0}";
        // A stutter is any single frame longer than 50 ms, which is under 20 FPS for that frame.
        SessionStutters = $"{_session.Count(ms => ms > 50)}";
    }

    private static string Format(double? load, double? temp) => (load, temp) switch
    {
        (not null, not null) => $"{load:0}% · {temp:0}°",
        (not null, _) => $"{load:0}%",
        (_, not null) => $"{temp:0}°",
        _ => "—",
    };

    /// <summary>
    /// Sorts ascending, so a high p picks one of the slowest frames. With 240 frames and p = 0.99
    /// the index is (int)237.6 = 237; Math.Min keeps p = 1 inside the list. An empty list gives 0.
    /// </summary>
    private static double Percentile(List<double> values, double p)
    {
        var sorted = values.Order().ToList();
        return sorted.Count == 0 ? 0 : sorted[Math.Min(sorted.Count - 1, (int)(sorted.Count * p))];
    }
}
