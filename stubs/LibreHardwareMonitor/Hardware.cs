// Stand-in for LibreHardwareMonitorLib (not served by any registry here). It holds only the types
// and members that WelriNex.Hardware.Windows calls. It reads no device: its Computer opens and closes
// and holds no hardware, so the Windows provider builds and runs with nothing detected.

namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Motherboard, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage, Cooler, Psu,
}

public enum SensorType
{
    Voltage, Current, Power, Clock, Temperature, Load, Fan, Data, SmallData,
}

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IElement
{
    void Accept(IVisitor visitor);
    void Traverse(IVisitor visitor);
}

public interface IComputer : IElement
{
    IList<IHardware> Hardware { get; }
}

public interface IHardware : IElement
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IParameter;

/// <summary>The machine's hardware tree; the stand-in finds none.</summary>
public class Computer : IComputer
{
    private readonly List<IHardware> _hardware = [];

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    public void Open() { }

    public void Close() => _hardware.Clear();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var hardware in _hardware) hardware.Accept(visitor);
    }
}
