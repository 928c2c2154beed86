namespace WelriNex.App.Services;

/// <summary>Dados do laudo que o técnico preenche: cliente, OS, técnico e o que entra no PDF.</summary>
public sealed record ReportInfo(string Client, string Order, string Technician, bool IncludeMetrics, bool IncludeCauses);
