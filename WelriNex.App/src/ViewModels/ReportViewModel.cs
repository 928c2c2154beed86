/*
 * Builds the technical report for the current scan in two forms: a PNG preview of the first page,
 * rendered off the UI thread, and a PDF export saved under the user's Documents folder and then
 * opened. Both forms build the document through ReportPdf.Create from the AppState scan and the
 * form fields, and both do nothing until the scan is tested. A preview render starts when the scan
 * changes, when the page is activated, when either include option is toggled, or on the refresh
 * command.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using WelriNex.App.Services;
using WelriNex.Core.Model;

namespace WelriNex.App.ViewModels;

public partial class ReportViewModel : ViewModelBase, IActivatablePage
{
    readonly AppState _state;
    /// <summary>
    /// Each preview render increments this counter. A render only publishes its result if the
    /// counter still holds its own value when it finishes.
    /// </summary>
    int _render;

    public ReportViewModel(AppState state)
    {
        _state = state;
        // The render is started without awaiting it, because rendering failures are caught inside
        // RenderPreviewAsync and shown in Status.
        state.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AppState.Scan)) _ = RenderPreviewAsync(); };
    }

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Laudos WelriNex");

    [ObservableProperty] public partial string Client { get; set; } = "";
    [ObservableProperty] public partial string Order { get; set; } = "";
    [ObservableProperty] public partial string Technician { get; set; } = "";
    [ObservableProperty] public partial bool IncludeCauses { get; set; } = true;
    [ObservableProperty] public partial bool IncludeMetrics { get; set; } = true;
    [ObservableProperty] public partial Bitmap? Preview { get; private set; }
    [ObservableProperty] public partial string? Status { get; private set; }

    public bool CanExport => _state.Scan?.IsTested ?? false;

    public void Activate() => _ = RenderPreviewAsync();
    public void Deactivate() { }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only these two toggles re-render the preview. Edits to Client, Order or Technician
        // appear only after a refresh or another trigger.
        if (e.PropertyName is nameof(IncludeCauses) or nameof(IncludeMetrics))
            _ = RenderPreviewAsync();
    }

    [RelayCommand]
    Task RefreshPreview() => RenderPreviewAsync();

    [RelayCommand]
    async Task ExportAsync()
    {
        ScanResult? scan = _state.Scan;
        if (scan is null || !scan.IsTested) return;
        try
        {
            Directory.CreateDirectory(Folder);
            // Blank parts are dropped. For example, Order "OS 12" with an empty Client gives
            // "Laudo-OS-12-" followed by the scan's start stamp.
            string name = string.Join("-", new[] { "Laudo", Safe(Order), Safe(Client), scan.StartedAt.ToString("yyyyMMdd-HHmm") }
                .Where(p => !string.IsNullOrWhiteSpace(p)));
            string path = Path.Combine(Folder, name + ".pdf");
            Document document = ReportPdf.Create(scan, Info());
            await Task.Run(() => document.GeneratePdf(path));
            Status = "Salvo em " + path;
            Open(path);
        }
        catch (Exception ex)
        {
            Status = "Não foi possível gerar o PDF: " + ex.Message;
        }
    }

    [RelayCommand]
    void OpenFolder()
    {
        Directory.CreateDirectory(Folder);
        Open(Folder);
    }

    [RelayCommand]
    void GoToTests() => _state.Navigate?.Invoke("test");

    ReportInfo Info() => new(Client.Trim(), Order.Trim(), Technician.Trim(), IncludeMetrics, IncludeCauses);

    async Task RenderPreviewAsync()
    {
        // Raised first so the export button updates even when the render below returns early.
        OnPropertyChanged(nameof(CanExport));
        // Only the newest render may set the preview; an older one that finishes later is dropped.
        int render = ++_render;
        ScanResult? scan = _state.Scan;
        if (scan is null || !scan.IsTested) { Preview = null; return; }
        try
        {
            ReportInfo info = Info();
            byte[] png = await Task.Run(() => ReportPdf.Create(scan, info)
                .GenerateImages(new ImageGenerationSettings { RasterDpi = 110, ImageFormat = ImageFormat.Png })
                .First());
            if (render != _render) return;
            using var stream = new MemoryStream(png);
            // The replaced preview is released once the view has the new one.
            Bitmap? old = Preview;
            Preview = new Bitmap(stream);
            old?.Dispose();
        }
        catch (Exception ex)
        {
            Status = "Prévia indisponível: " + ex.Message;
        }
    }

    /// <summary>
    /// Each invalid file-name character and each space becomes a hyphen, so "A B/C" turns into
    /// "A-B-C".
    /// </summary>
    static string Safe(string text) => new(text.Trim().Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == ' '
        ? '-' : ch).ToArray());

    static void Open(string path)
    {
        // On macOS the open command receives the path as a separate argument. Elsewhere the shell
        // opens the file or folder with its associated application.
        if (OperatingSystem.IsMacOS())
        {
            var info = new ProcessStartInfo("open");
            info.ArgumentList.Add(path);
            Process.Start(info);
        }
        else
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
