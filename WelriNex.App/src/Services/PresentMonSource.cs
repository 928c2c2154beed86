using System.ComponentModel;
using System.Diagnostics;

namespace WelriNex.App.Services;

/// <summary>
/// Frames do PresentMon (Intel), colocado na pasta tools do app: ele escreve um CSV na saída
/// padrão, uma linha por Present, e cada linha vira um <see cref="Frame"/> com o processo e os ms
/// desde o Present anterior.
/// </summary>
public sealed class PresentMonSource : IDisposable
{
    private static readonly string[] Arguments =
        ["--output_stdout", "--no_console_stats", "--v1_metrics", "--stop_existing_session"];

    private Process? _process;
    private int _applicationColumn = -1;
    private int _msBetweenPresentsColumn = -1;

    /// <summary>(processo, ms entre Presents), da thread de leitura da saída.</summary>
    public event Action<string, double>? Frame;

    private static string ToolsDirectory => Path.Combine(AppContext.BaseDirectory, "tools");

    /// <summary>O primeiro PresentMon* da pasta tools, se houver.</summary>
    private static string? Executable => Directory.Exists(ToolsDirectory)
        ? Directory.EnumerateFiles(ToolsDirectory, "PresentMon*").Order().FirstOrDefault()
        : null;

    public static bool IsAvailable => Executable is not null;

    /// <summary>Falso quando o PresentMon não está na pasta ou não pôde ser iniciado.</summary>
    public bool Start()
    {
        if (Executable is not { } executable) return false;
        var start = new ProcessStartInfo(executable)
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in Arguments) start.ArgumentList.Add(argument);
        try
        {
            _process = Process.Start(start);
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
        {
            return false;
        }
        if (_process is null) return false;
        _process.OutputDataReceived += (_, e) => OnLine(e.Data);
        _process.BeginOutputReadLine();
        return true;
    }

    /// <summary>A primeira linha é o cabeçalho, que diz em que coluna está cada campo.</summary>
    private void OnLine(string? line)
    {
        if (string.IsNullOrEmpty(line)) return;
        var fields = line.Split(',');
        if (_applicationColumn < 0)
        {
            _applicationColumn = Array.IndexOf(fields, "Application");
            _msBetweenPresentsColumn = Array.IndexOf(fields, "MsBetweenPresents");
            return;
        }
        if (_msBetweenPresentsColumn < 0 || fields.Length <= Math.Max(_applicationColumn, _msBetweenPresentsColumn)) return;
        if (double.TryParse(fields[_msBetweenPresentsColumn], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var ms))
        {
            Frame?.Invoke(fields[_applicationColumn], ms);
        }
    }

    public void Dispose()
    {
        if (_process is null) return;
        try
        {
            if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // Já tinha saído.
        }
        _process.Dispose();
        _process = null;
    }
}
