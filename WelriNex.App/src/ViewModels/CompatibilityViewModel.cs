/*
 * Lists Steam games and shows how well this machine should run the chosen one. The list starts as
 * a fixed set of popular titles and is replaced by each non-blank search. Every row loads its own
 * cover and short verdict in the background. Choosing a row marks it as the only selected one,
 * loads a full evaluation, and publishes it only if that row is still selected and still listed.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelriNex.Games;

namespace WelriNex.App.ViewModels;

/// <summary>
/// "Jogos": escolhe um jogo da Steam e mostra se a máquina aguenta.
/// </summary>
public partial class CompatibilityViewModel(AppState state) : ViewModelBase, IActivatablePage
{
    private AppState _state = state;

    /// <summary>Mais jogados - o ponto de partida antes de qualquer busca.</summary>
    private static readonly (int AppId, string Name)[] Popular =
    [
        (1091500, "Cyberpunk 2077"),
        (730, "Counter-Strike 2"),
        (1245620, "ELDEN RING"),
        (1086940, "Baldur's Gate 3"),
        (2358720, "Black Myth: Wukong"),
        (1172470, "Apex Legends"),
        (271590, "Grand Theft Auto V"),
        (570, "Dota 2"),
        (578080, "PUBG: BATTLEGROUNDS"),
        (252490, "Rust"),
    ];

    /// <summary>
    /// Set on the first activation so the popular list is filled only once; later activations keep
    /// whatever list and selection the page already has, including search results.
    /// </summary>
    private bool _loaded;
    [ObservableProperty] private string _query = "";
    [ObservableProperty] public partial string ListTitle { get; private set; } = "MAIS JOGADOS";
    [ObservableProperty] public partial GameEvaluationViewModel? Evaluation { get; private set; }
    [ObservableProperty] public partial string? Status { get; private set; }

    public ObservableCollection<GameResultViewModel> Results { get; } = [];

    /// <summary>
    /// Computed and not observable by itself, so Activate raises its change each time the page is
    /// shown to pick up inventory facts that arrived later.
    /// </summary>
    public string Subtitle => _state.Inventory is { Facts: { } f }
        ? $"> {f.CpuName.ToUpperInvariant()} · {f.GpuName.ToUpperInvariant()} · {f.TotalMemoryGb:0} GB"
        : "> JOGOS DA STEAM";

    public void Activate()
    {
        OnPropertyChanged(nameof(Subtitle));
        if (_loaded)
        {
            return;
        }
        _loaded = true;
        // Selecting the first row right away means the page opens with an evaluation already
        // loading instead of an empty panel.
        Fill(Popular.Select(p => new SteamSearchResult(p.AppId, p.Name)));
        if (Results.FirstOrDefault() is { } first)
        {
            Select(first);
        }
    }

    public void Deactivate()
    {
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // A blank or whitespace query returns early and leaves the list, title and status as they
        // were.
        if (string.IsNullOrWhiteSpace(Query))
        {
            return;
        }
        Status = "Buscando na Steam…";
        var found = await GameServices.Steam.SearchAsync(Query.Trim());
        ListTitle = $"RESULTADOS · {found.Count}";
        Fill(found);
        // With zero results the list is empty, so no row is selected below and only this message
        // changes.
        Status = found.Count == 0 ? "Nenhum jogo encontrado." : null;
        if (Results.FirstOrDefault() is { } first)
        {
            Select(first);
        }
    }

    private void Fill(IEnumerable<SteamSearchResult> items)
    {
        Results.Clear();
        foreach (var item in items)
        {
            // Passing Select as the callback routes each row's Choose command back to this view
            // model.
            var row = new GameResultViewModel(item, Select);
            Results.Add(row);
            // Not awaited: rows load side by side and fill in their cover and verdict as each
            // finishes, while Fill returns at once.
            row.LoadAsync(_state);
        }
    }

    /// <summary>
    /// async void because it is used as an Action callback from rows and cannot be awaited by them.
    /// </summary>
    private async void Select(GameResultViewModel game)
    {
        foreach (var result in Results)
        {
            result.IsSelected = ReferenceEquals(result, game);
        }
        Status = "Avaliando…";
        var evaluation = await GameEvaluationViewModel.LoadAsync(game.AppId, _state);
        // An evaluation that arrives after another row was chosen is dropped: the later choice wins.
        if (!game.IsSelected || !Results.Contains(game))
        {
            return;
        }
        Evaluation = evaluation;
        // A null evaluation means the Steam lookup gave nothing, which is reported here instead of
        // showing an empty panel.
        Status = Evaluation is null ? "Não foi possível consultar a Steam agora." : null;
    }
}

/// <summary>Uma linha da busca, com a capa e o veredito preenchidos depois.</summary>
public sealed partial class GameResultViewModel(SteamSearchResult result, Action<GameResultViewModel> select) : ObservableObject
{
    public int AppId { get; } = result.AppId;
    public string Name { get; } = result.Name;

    [ObservableProperty] public partial Bitmap? Cover { get; private set; }
    [ObservableProperty] public partial Core.Grading.Grade? Grade { get; private set; }
    [ObservableProperty] public partial string Line { get; private set; } = "";
    [ObservableProperty] private bool _isSelected;

    [RelayCommand]
    private void Choose() => select(this);

    /// <summary>
    /// The cover loads first. The verdict needs both a machine profile and the Steam details, and
    /// if either is missing the method stops with Grade null and Line empty.
    /// </summary>
    public async Task LoadAsync(AppState state)
    {
        Cover = await GameServices.ImageAsync(SteamStoreClient.HeaderImageUrl(AppId));
        var machine = GameServices.Profile(state);
        if (machine is null)
        {
            return;
        }
        var details = await GameServices.Steam.GetDetailsAsync(AppId);
        if (details is null)
        {
            return;
        }
        var result = CompatibilityEvaluator.Evaluate(machine, details);
        Grade = result.Grade;
        // Line prefers the blocker text, then the average FPS of the "Alto" preset (for example
        // "60 FPS · Alto"), and finally the general verdict.
        Line = result.Blocker ?? (result.Fps.FirstOrDefault(f => f.Preset == "Alto") is { } fps
            ? $"{fps.AverageFps} FPS · Alto"
            : result.Verdict);
    }
}
