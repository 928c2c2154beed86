/*
 * Builds the view models for a game library page. It scans the installed games, shows them as
 * selectable items with cover art, and grades a selected Steam game against this machine's
 * hardware. GameServices holds one shared HttpClient, the Steam store client and an on-disk image
 * cache. LibraryViewModel scans on its first activation, lists games newest first, starts cover
 * loads and selects the first game. Selecting a game fetches its store details, runs
 * CompatibilityEvaluator and wraps the result in a GameEvaluationViewModel with check, FPS and
 * setting rows.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelriNex.Core.Grading;
using WelriNex.Games;

namespace WelriNex.App.ViewModels;

public static class GameServices
{
    /// <summary>
    /// Shared by the Steam client and image downloads. When the 15-second timeout expires, the
    /// request throws TaskCanceledException, which ImageAsync catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly string CacheRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LorraVan", "cache");
    public static SteamStoreClient Steam { get; } = new(Http, Path.Combine(CacheRoot, "steam"));

    /// <summary>
    /// Each image is cached under the hex SHA1 of its UTF-8 URL plus ".img", so a URL is downloaded
    /// only while its file is absent. Returns null for a null or empty URL and on HTTP, IO,
    /// cancellation or argument exceptions. Other exception types still propagate to the caller.
    /// </summary>
    public static async Task<Bitmap?> ImageAsync(string? url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        try
        {
            var dir = Path.Combine(CacheRoot, "images");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, Convert.ToHexString(
                System.Security.Cryptography.SHA1.HashData(
                    System.Text.Encoding.UTF8.GetBytes(url))) + ".img");
            if (!File.Exists(file))
                await File.WriteAllBytesAsync(file, await Http.GetByteArrayAsync(url));
            await using var stream = File.OpenRead(file);
            return new Bitmap(stream);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                       or TaskCanceledException or ArgumentException)
        { return null; }
    }

    /// <summary>
    /// Returns null until the inventory and its facts are available, and every evaluation depends
    /// on this. The core count comes from this process's Environment.ProcessorCount, not from the
    /// facts.
    /// </summary>
    public static MachineProfile? Profile(AppState state)
    {
        var facts = state.Inventory?.Facts;
        return facts is null ? null : new MachineProfile(
            facts.CpuName, Environment.ProcessorCount, facts.GpuName,
            facts.TotalMemoryGb, facts.VramGb, facts.IsMac);
    }
}

/// <summary>
/// Converts one CompatibilityResult into display text and row lists; every value is fixed at
/// construction.
/// </summary>
public sealed class GameEvaluationViewModel : ViewModelBase
{
    public string Name { get; }
    public Bitmap? Header { get; }
    public Grade Grade { get; }
    public string ScoreText { get; }
    public string Verdict { get; }
    public string? Blocker { get; }
    public bool HasBlocker => Blocker is not null;
    public string? Bottleneck { get; }
    public string Confidence { get; }
    public IReadOnlyList<CheckRowViewModel> Checks { get; }
    public IReadOnlyList<FpsRowViewModel> Fps { get; }
    public bool HasFps => Fps.Count > 0;
    public IReadOnlyList<SettingRowViewModel> Settings { get; }
    public bool HasSettings => Settings.Count > 0;
    public bool CanPlay { get; }
    public IRelayCommand Play { get; }

    public GameEvaluationViewModel(SteamAppDetails game, CompatibilityResult result,
        MachineProfile machine, Bitmap? header, Action? play)
    {
        Name = game.Name; Header = header;
        Grade = result.Grade;
        ScoreText = $"NOTA NESTE JOGO · {result.Score} / 100";
        Verdict = result.Verdict; Blocker = result.Blocker;
        Bottleneck = result.Bottleneck is { } b ? "Gargalo: " + b : null;
        Confidence = "Confiança: " + result.Confidence;
        Checks = result.Checks.Select(c => new CheckRowViewModel(c)).ToList();
        // Sets the shared scale for the FPS bars: the highest average FPS, but never below 60.
        // With averages 45 and 90 the scale is 90, giving bars of 50% and 100%. With a single
        // average of 30 the scale is 60, giving a 50% bar. With no estimates the scale is 60 and
        // there are no rows.
        var max = Math.Max(60, result.Fps.Select(f => f.AverageFps).DefaultIfEmpty(60).Max());
        Fps = result.Fps.Select(f => new FpsRowViewModel(f, max)).ToList();
        Settings = GraphicsAdvisor.Recommend(machine, result)
            .Select(s => new SettingRowViewModel(s)).ToList();
        CanPlay = play is not null;
        // The command is always created; when play is null it does nothing, and CanPlay lets the
        // view hide it.
        Play = new RelayCommand(() => play?.Invoke());
    }

    /// <summary>
    /// Returns null when there is no machine profile or the Steam details lookup gives null. A
    /// missing header image only leaves Header null.
    /// </summary>
    public static async Task<GameEvaluationViewModel?> LoadAsync(int appId, AppState state,
        Action? play = null)
    {
        var machine = GameServices.Profile(state);
        if (machine is null) return null;
        var details = await GameServices.Steam.GetDetailsAsync(appId);
        if (details is null) return null;
        var result = CompatibilityEvaluator.Evaluate(machine, details);
        var image = await GameServices.ImageAsync(details.HeaderImage);
        return new GameEvaluationViewModel(details, result, machine, image, play);
    }
}

public sealed class CheckRowViewModel
{
    public string Item { get; }
    public string Minimum { get; }
    public string Recommended { get; }
    public string Yours { get; }
    public string StatusLabel { get; }
    public bool IsOk { get; }
    public bool IsWarning { get; }
    public bool IsCritical { get; }

    public CheckRowViewModel(RequirementCheck c)
    {
        Item = c.Item; Minimum = c.Minimum; Recommended = c.Recommended; Yours = c.Yours;
        // Any other status shows a dash, and IsOk, IsWarning and IsCritical all stay false.
        StatusLabel = c.Status switch { CheckStatus.MeetsRecommended => "ACIMA", CheckStatus.BetweenMinimumAndRecommended => "ENTRE",
                                        CheckStatus.Below => "ABAIXO", _ => "—" };
        IsOk = c.Status == CheckStatus.MeetsRecommended; IsWarning = c.Status == CheckStatus.BetweenMinimumAndRecommended;
        IsCritical = c.Status == CheckStatus.Below;
    }
}

public sealed class FpsRowViewModel
{
    public string Preset { get; }
    /// <summary>Bar width as a percentage of the shared scale, not a frame rate.</summary>
    public double Percent { get; }
    public string Text { get; }
    /// <summary>
    /// Text shows "average / 1% low", for example "60 / 42".
    /// </summary>
    public FpsRowViewModel(FpsEstimate f, double max) { Preset = f.Preset; Percent = f.AverageFps / max * 100; Text = $"{f.AverageFps} / {f.OnePercentLowFps}"; }
}

public sealed class SettingRowViewModel
{
    public string Name { get; }
    public string Recommended { get; }
    public string Reason { get; }
    public SettingRowViewModel(GraphicsSetting s) { Name = s.Name; Recommended = s.Recommended; Reason = s.Reason; }
}

public partial class LibraryViewModel : ViewModelBase, IActivatablePage
{
    private AppState _state;
    public LibraryViewModel(AppState state) { _state = state; Games = []; }
    public ObservableCollection<InstalledGameViewModel> Games { get; }
    /// <summary>
    /// Set at the start of ScanAsync, so Activate starts at most one automatic scan; later scans
    /// come only from ScanCommand.
    /// </summary>
    private bool _loaded;
    [ObservableProperty] public partial GameEvaluationViewModel? Evaluation { get; private set; }
    [ObservableProperty] public partial InstalledGameViewModel? Selected { get; private set; }
    [ObservableProperty] public partial bool IsLoading { get; private set; }
    [ObservableProperty] public partial string? Status { get; private set; }

    /// <summary>
    /// Both are computed properties, so ScanAsync raises their change notifications by hand after
    /// the list is filled.
    /// </summary>
    public bool IsEmpty => !IsLoading && Games.Count == 0;
    public string Subtitle => $"> JOGOS / BIBLIOTECA · {Games.Count} INSTALADO(S)";

    /// <summary>
    /// The scan task is started without being awaited.
    /// </summary>
    public void Activate() { if (!_loaded) ScanAsync(); }
    public void Deactivate() { }

    [RelayCommand]
    private async Task ScanAsync()
    {
        // Clearing first leaves the list empty while a rescan is detecting.
        _loaded = true; IsLoading = true; Games.Clear();
        // Detection runs on the thread pool; the items are added after the await, back on the
        // calling context.
        var found = await Task.Run(GameLibrary.Detect);
        foreach (var game in found.OrderByDescending(g => g.LastUpdated))
            Games.Add(new InstalledGameViewModel(game, Select, Launch));
        IsLoading = false; OnPropertyChanged(nameof(IsEmpty)); OnPropertyChanged(nameof(Subtitle));
        // Cover loads are started without waiting; each one sets its own Cover when it finishes.
        foreach (var game in Games) game.LoadCoverAsync();
        var first = Games.FirstOrDefault();
        if (first is not null) Select(first);
    }

    [RelayCommand]
    private void GoToCompatibility() => _state.Navigate?.Invoke("games");

    /// <summary>
    /// Called by each item's SelectCommand and after a scan. It marks only this item as selected
    /// and clears the previous evaluation before starting the new lookup. Games without a Steam app
    /// id get a status message and no evaluation.
    /// </summary>
    private async void Select(InstalledGameViewModel game)
    {
        foreach (var item in Games) item.IsSelected = item == game;
        Selected = game;
        Evaluation = null;
        if (game.Game.SteamAppId is not { } appId) { Status = "Avaliação disponível para jogos da Steam."; return; }
        Status = "Avaliando o jogo…";
        var evaluation = await GameEvaluationViewModel.LoadAsync(appId, _state, () => Launch(game));
        // An evaluation that arrives after another game was selected only grades its own item.
        if (Selected == game) { Evaluation = evaluation; Status = evaluation is null ? "Não foi possível consultar a Steam agora." : null; }
        // The grade is stored on the item even if the selection has moved on, so list badges still
        // fill in.
        if (evaluation is not null) game.Grade = evaluation.Grade;
    }

    private void Launch(InstalledGameViewModel game)
    {
        // Any exception from the launcher is shown as status text instead of propagating.
        try { GameLauncher.Launch(game.Game); Status = "Abrindo " + game.Name + "…"; }
        catch (Exception ex) { Status = "Não foi possível abrir: " + ex.Message; }
    }
}

public sealed partial class InstalledGameViewModel : ObservableObject
{
    public InstalledGameViewModel(InstalledGame game,
        Action<InstalledGameViewModel> select, Action<InstalledGameViewModel> launch)
    {
        Game = game;
        // The lambdas capture this item, so LibraryViewModel's Select and Launch get the item that
        // was clicked.
        SelectCommand = new RelayCommand(() => select(this));
        PlayCommand = new RelayCommand(() => launch(this));
    }
    public InstalledGame Game { get; }
    public string Name => Game.Name;
    [ObservableProperty] public partial Bitmap? Cover { get; private set; }
    [ObservableProperty] public partial bool IsSelected { get; set; }
    [ObservableProperty] public partial Grade? Grade { get; set; }
    public string StoreLabel => Game.Store.ToString().ToUpperInvariant();
    /// <summary>
    /// Shows decimal gigabytes to one optional decimal, for example 12,345,678,901 bytes gives
    /// "12.3 GB". It is empty when the size is unknown.
    /// </summary>
    public string SizeText => Game.SizeBytes is { } s ? $"{s / 1e9:0.#} GB" : "";
    public IRelayCommand SelectCommand { get; } public IRelayCommand PlayCommand { get; }
    public async Task LoadCoverAsync()
    {
        // Only Steam games get a cover; other games keep a null Cover.
        if (Game.SteamAppId is { } appId)
            Cover = await GameServices.ImageAsync(SteamStoreClient.HeaderImageUrl(appId));
    }
}
