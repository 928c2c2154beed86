/*
 * Builds the window shell: it creates the shared AppState, declares the sidebar entries and swaps
 * the current page when an item is chosen. Pages are created lazily on first visit and cached by
 * key, so going back to a page reuses the same instance and its state. Every switch deactivates
 * the old page before activating the new one. Changes to the scan in AppState are turned into
 * grades on the sidebar items. The constructor already selects the first item, so CurrentPage is
 * set before InitializeAsync loads the state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelriNex.Core.Hardware;
using WelriNex.Core.Model;
using WelriNex.Core.Scanning;

namespace WelriNex.App.ViewModels;

/// <summary>
/// Shell da janela: lateral de navegação + página corrente. As páginas são
/// cacheadas em memória, preservando o estado (a seleção, por exemplo).
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    private readonly AppState _state;
    private readonly string _warning;
    /// <summary>
    /// Keyed by NavItem.Key and never emptied, so each page is built at most once for the life of
    /// the shell.
    /// </summary>
    private readonly Dictionary<string, ViewModelBase> _pages = [];

    public MainViewModel(IHardwareProvider provider, string warning)
    {
        _state = new AppState(provider, ScanStore.Default);
        _warning = warning;
        _state.PropertyChanged += OnStateChanged;

        // Keys must be unique, because Navigate and PageFor look items up by key. Items with a
        // Kind but no case of their own in PageFor get a component detail page.
        Nav =
        [
            Item("home", "Visão geral"),
            new NavSection("Componentes"),
            Item("cpu", "Processador", ComponentKind.Processor),
            Item("ram", "Memória", ComponentKind.Memory),
            Item("board", "Placa-mãe", ComponentKind.Motherboard),
            Item("gpu", "Vídeo", ComponentKind.Graphics),
            Item("disk", "Armazenamento", ComponentKind.Storage),
            Item("psu", "Energia", ComponentKind.Power),
            Item("fan", "Refrigeração", ComponentKind.Cooling),
            new NavSection("Diagnóstico"),
            Item("test", "Testes"),
            Item("result", "Resultado"),
            Item("doc", "Laudo"),
            new NavSection("Jogos"),
            Item("lib", "Biblioteca"),
            Item("games", "Compatibilidade"),
            Item("overlay", "Monitor de FPS"),
        ];

        // As páginas pedem para a shell trocar de tela pela chave do item
        // ("test", "cpu", "fan").
        _state.Navigate = key => Select(Nav.OfType<NavItem>().First(n => n.Key == key));
        // The first NavItem is "home", so the overview page is created and activated during
        // construction.
        Select(Nav.OfType<NavItem>().First());
    }

    public IReadOnlyList<NavEntry> Nav { get; }

    public AppState State => _state;

    public string ProviderName => _state.Provider.Name;
    public bool IsSimulated => _state.Provider.IsSimulated;

    /// <summary>
    /// Assigned by the Select call in the constructor, which is why the null-forgiving initializer
    /// never shows.
    /// </summary>
    [ObservableProperty] private ViewModelBase _currentPage = null!;

    public Task InitializeAsync() => _state.LoadAsync();

    private NavItem Item(string key, string label, ComponentKind? kind = null) =>
        new(key, label, Select, kind);

    private void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other properties and a null scan are ignored, so the sidebar keeps the grades it already
        // had.
        if (e.PropertyName != nameof(AppState.Scan) || _state.Scan is not { } scan)
        {
            return;
        }
        // O ponto de cada item da lateral reflete a nota, para achar a
        // seção com problema sem abri-la.
        foreach (var item in Nav.OfType<NavItem>())
        {
            if (item.Key == "result")
            {
                item.Grade = scan.Overall?.Grade;
            }
            else if (item.Kind is { } kind)
            {
                // Each component item shows the lowest Grade value among the components of its
                // kind. When none has a grade, Min over the empty nullable sequence yields null
                // and clears the dot.
                item.Grade = scan.Components.Where(c => c.Kind == kind).Select(c => c.Grade)
                                  .Where(g => g.HasValue).Min();
            }
        }
    }

    private void Select(NavItem item)
    {
        foreach (var n in Nav.OfType<NavItem>())
        {
            n.IsActive = ReferenceEquals(n, item);
        }
        (CurrentPage as IActivatablePage)?.Deactivate();
        CurrentPage = PageFor(item);
        (CurrentPage as IActivatablePage)?.Activate();
    }

    private ViewModelBase PageFor(NavItem item)
    {
        if (_pages.TryGetValue(item.Key, out var page))
        {
            return page;
        }
        // A key with no case of its own and no Kind throws here instead of producing a blank page.
        page = item.Key switch
        {
            "home" => new OverviewViewModel(_state, _warning),
            "test" => new ScanViewModel(_state),
            "result" => new ResultViewModel(_state),
            "doc" => new ReportViewModel(_state),
            "lib" => new LibraryViewModel(_state),
            "games" => new CompatibilityViewModel(_state),
            "overlay" => new FpsMonitorViewModel(_state),
            _ => new ComponentDetailViewModel(_state, item.Kind ?? throw new ArgumentOutOfRangeException(nameof(item), item.Key, null)),
        };
        _pages[item.Key] = page;
        return page;
    }
}

/// <summary>Entrada da navegação lateral: título de grupo ou item clicável.</summary>
public abstract class NavEntry : ObservableObject
{
}

public sealed class NavSection(string title) : NavEntry
{
    /// <summary>
    /// Upper-cased once at construction, so group titles always display in capitals.
    /// </summary>
    public string Title { get; } = title.ToUpperInvariant();
}

public sealed partial class NavItem : NavEntry
{
    public NavItem(string key, string label, Action<NavItem> select, ComponentKind? kind = null)
    {
        Key = key;
        Label = label;
        Kind = kind;
        Icon = Controls.Icons.Get(key);
        // The command calls back into the shell's Select with this exact item, which the shell
        // compares by reference to set IsActive.
        SelectCommand = new RelayCommand(() => select(this));
    }

    public string Key { get; }
    public string Label { get; }
    public ComponentKind? Kind { get; }
    public Avalonia.Media.Geometry? Icon { get; }
    public IRelayCommand SelectCommand { get; }

    [ObservableProperty] private bool _isActive;
    /// <summary>
    /// Written by the shell when a scan arrives and drives the status dot beside the item.
    /// </summary>
    [ObservableProperty] private Core.Grading.Grade? _grade;
}
