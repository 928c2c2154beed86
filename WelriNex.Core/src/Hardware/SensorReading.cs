using WelriNex.Core.Model;

namespace WelriNex.Core.Hardware;

// Uma leitura de sensor ao vivo, já na unidade de exibição.
public sealed record SensorReading(
    ComponentKind Kind,    // qual componente o sensor pertence, para agrupar na interface
    string Component,
    SensorKind Sensor, // o que exatamente foi medido
    string Name, // rótulo da leitura
    double Value // já na unidade de exibição (°C, %, MHz, W, V, A, rpm, GB)
)
{
    public string Unit => Sensor switch
    {
        SensorKind.Temperature => "°C",
        SensorKind.Load => "%",
        SensorKind.Clock => "MHz",
        SensorKind.Power => "W",
        SensorKind.Voltage => "V",
        SensorKind.Current => "A",
        SensorKind.Fan => "rpm",
        SensorKind.Data => "GB",
        _ => ""
    };

    /// <summary>
    /// Voltage keeps three decimals, clock and fan none, the rest one: 1.2 V gives "1.200 V",
    /// 3600.4 MHz gives "3600 MHz", 45.27 °C gives "45.3 °C". The current culture picks the decimal
    /// separator.
    /// </summary>
    public string Formatted => Sensor switch
    {
        SensorKind.Voltage => $"{Value:0.000} {Unit}",
        SensorKind.Clock or SensorKind.Fan => $"{Value:0} {Unit}",
        _ => $"{Value:0.0} {Unit}"
    };
}
