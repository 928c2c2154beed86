namespace WelriNex.Games;

/// <summary>
/// Snapshot do hardware que a ferramenta comparará contra os requisitos publicados nas lojas.
/// </summary>
public sealed record MachineProfile(
    string CpuName,
    int Cores,
    string GpuName,
    double RamGb,
    double? VramGb,
    bool IsMac);
