using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using WelriNex.Core.Hardware;

namespace WelriNex.App.ViewModels;

/// <summary>
/// Sensores ao vivo: enquanto a tela está ativa, lê o provedor cerca de uma vez por segundo.
/// </summary>
public partial class SensorsViewModel : ViewModelBase, IActivatablePage
{
    private readonly IHardwareProvider _provider;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool _reading;

    public SensorsViewModel(IHardwareProvider provider)
    {
        _provider = provider;
        _timer.Tick += async (_, _) => await ReadAsync();
    }

    /// <summary>Falso quando a lista vai dentro de outra tela, que já tem o seu título.</summary>
    public bool ShowHeader { get; init; }

    [ObservableProperty] public partial IReadOnlyList<SensorReading> Readings { get; private set; } = [];

    public bool IsEmpty => Readings.Count == 0;

    public void Activate()
    {
        _timer.Start();
        _ = ReadAsync();
    }

    public void Deactivate() => _timer.Stop();

    private async Task ReadAsync()
    {
        // A read slower than the interval makes the next tick skip instead of piling up.
        if (_reading) return;
        _reading = true;
        try
        {
            Readings = (await _provider.ReadSensorsAsync()).Readings;
            OnPropertyChanged(nameof(IsEmpty));
        }
        catch (Exception)
        {
            // Um sensor que falha não derruba a tela; a próxima leitura tenta de novo.
        }
        finally { _reading = false; }
    }
}
