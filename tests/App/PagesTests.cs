using System.Net;
using System.Text;
using Avalonia.Headless.XUnit;
using WelriNex.App.ViewModels;
using WelriNex.Games;
using Xunit;
using static WelriNex.Tests.App.TestApp;

namespace WelriNex.Tests.App;

/// <summary>
/// Laudo, Biblioteca and Compatibilidade, each with a temporary home, the opener stand-in on PATH
/// and the store address pointed at this machine.
/// </summary>
[Collection("App")]
public sealed class PagesTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("welrinex-home-").FullName;
    private readonly Dictionary<string, string?> _saved = [];

    public PagesTests()
    {
        Set("HOME", _home);
        Set("XDG_CONFIG_HOME", null);
        Set("WELRINEX_OPEN_LOG", Path.Combine(_home, "opened.log"));
        Set("PATH", Path.Combine(RepoRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        // Nothing listens on port 9 here: the store answers nothing unless a test serves it.
        Set("WELRINEX_STEAM_STORE", "http://127.0.0.1:9");
    }

    private string Opened => File.Exists(Path.Combine(_home, "opened.log")) ? File.ReadAllText(Path.Combine(_home, "opened.log")) : "";

    [AvaloniaFact]
    public async Task ReportExportWritesThePdfAndOpensIt()
    {
        Directory.CreateDirectory(Path.Combine(_home, "Documents"));
        var (main, _) = await StartAsync();
        Go(main, "doc");
        var report = Assert.IsType<ReportViewModel>(main.CurrentPage);

        await report.ExportCommand.ExecuteAsync(null);

        var pdf = Assert.Single(Directory.GetFiles(Path.Combine(_home, "Documents", "Laudos WelriNex"), "*.pdf"));
        Assert.Equal("Salvo em " + pdf, report.Status);
        Assert.Equal("%PDF"u8.ToArray(), File.ReadAllBytes(pdf)[..4]);
        Assert.True(await WaitAsync(() => Opened.Contains(pdf)));
    }

    [AvaloniaFact]
    public async Task LibraryListsTheSteamGameButNotTheToolAndLaunchesIt()
    {
        var steamapps = Path.Combine(_home, ".steam", "steam", "steamapps");
        Directory.CreateDirectory(steamapps);
        File.WriteAllText(Path.Combine(steamapps, "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{Path.GetDirectoryName(steamapps)}\"\n\t}}\n}}\n");
        File.WriteAllText(Path.Combine(steamapps, "appmanifest_1091500.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"1091500\"\n\t\"name\"\t\t\"Cyberpunk 2077\"\n\t\"installdir\"\t\t\"Cyberpunk 2077\"\n}\n");
        File.WriteAllText(Path.Combine(steamapps, "appmanifest_228980.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"228980\"\n\t\"name\"\t\t\"Steamworks Common Redistributables\"\n}\n");
        var (main, window) = await StartAsync();

        Go(main, "lib");
        var library = Assert.IsType<LibraryViewModel>(main.CurrentPage);
        Assert.True(await WaitAsync(() => !library.IsLoading && library.Status is not "Avaliando o jogo…"));

        var game = Assert.Single(library.Games);
        Assert.Equal("Cyberpunk 2077", game.Name);
        Assert.Contains("Cyberpunk 2077", Texts(window));
        game.PlayCommand.Execute(null);
        Assert.True(await WaitAsync(() => Opened.Contains("steam://rungameid/1091500")));
    }

    [AvaloniaFact]
    public async Task CompatibilitySearchFindsTheTitleAndShowsItsEvaluation()
    {
        using var store = new HttpListener();
        var port = Random.Shared.Next(20000, 60000);
        store.Prefixes.Add($"http://127.0.0.1:{port}/");
        store.Start();
        Set("WELRINEX_STEAM_STORE", $"http://127.0.0.1:{port}");
        _ = ServeAsync(store);
        var (main, window) = await StartAsync();
        Go(main, "games");
        var page = Assert.IsType<CompatibilityViewModel>(main.CurrentPage);

        page.Query = "maré";
        await page.SearchCommand.ExecuteAsync(null);

        var row = Assert.Single(page.Results);
        Assert.Equal("Ilha das Marés", row.Name);
        Assert.True(await WaitAsync(() => page.Evaluation?.Name == "Ilha das Marés"));
        var evaluation = page.Evaluation!;
        Assert.Equal(WelriNex.Core.Grading.Grade.SS, evaluation.Grade);
        Assert.Contains(evaluation.Checks, c => c.Item == "RAM" && c.StatusLabel == "ACIMA");
        Assert.Contains("Ilha das Marés", Texts(window));
    }

    /// <summary>The store's two endpoints, for one small title that any PC of today runs.</summary>
    private static async Task ServeAsync(HttpListener store)
    {
        const string requirements = "<strong>Mínimos:</strong><br><ul class=\"bb_ul\"><li><strong>SO:</strong> Windows 10 64-bit</li>"
            + "<li><strong>Processador:</strong> Intel Core i3-2100</li><li><strong>Memória:</strong> 4 GB de RAM</li>"
            + "<li><strong>Placa de vídeo:</strong> GeForce GTX 650</li><li><strong>Armazenamento:</strong> 2 GB de espaço disponível</li></ul>";
        while (store.IsListening)
        {
            HttpListenerContext context;
            try { context = await store.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            var id = context.Request.QueryString["appids"] ?? "";
            object answer = context.Request.Url!.AbsolutePath.StartsWith("/api/storesearch")
                ? context.Request.QueryString["term"] == "maré"
                    ? new { total = 1, items = new[] { new { type = "app", id = 4242, name = "Ilha das Marés", tiny_image = "" } } }
                    : new { total = 0, items = Array.Empty<object>() }
                : new Dictionary<string, object>
                {
                    [id] = id != "4242" ? new { success = false } : new
                    {
                        success = true,
                        data = new
                        {
                            name = "Ilha das Marés",
                            header_image = "",
                            platforms = new { windows = true, mac = false },
                            pc_requirements = new { minimum = requirements, recommended = requirements.Replace("4 GB", "8 GB") },
                            mac_requirements = Array.Empty<object>(),
                        },
                    },
                };
            var json = System.Text.Json.JsonSerializer.Serialize(answer);
            var body = Encoding.UTF8.GetBytes(json);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    private void Set(string name, string? value)
    {
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(_home, recursive: true);
    }
}
