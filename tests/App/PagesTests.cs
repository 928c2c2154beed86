/*
 * Each test starts the app with TestApp.StartAsync, navigates by sidebar key with Go, and polls
 * view-model state with WaitAsync. The constructor redirects HOME, the opener log, PATH and the
 * store address through Set, which records each variable's first value. Dispose then restores
 * every variable and deletes the temporary home. What the app opens is observed only through the
 * opened.log file that WELRINEX_OPEN_LOG names.
 */
using System.Diagnostics;
using System.Net;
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
    /// <summary>
    /// Holds the value each variable had before this test first changed it. TryAdd keeps that
    /// original even when Set runs again for the same name, as the store address does.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = [];

    public PagesTests()
    {
        Set("HOME", _home);
        // A null value removes the variable for the test's duration.
        Set("XDG_CONFIG_HOME", null);
        Set("WELRINEX_OPEN_LOG", Path.Combine(_home, "opened.log"));
        // ':' is the Unix PATH separator; the python3 call and the ~/.steam layout below also
        // assume a Unix-like host.
        Set("PATH", Path.Combine(RepoRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        // Nothing listens on port 9 here: the store answers nothing unless a test starts its stand-in.
        Set("WELRINEX_STEAM_STORE", "http://127.0.0.1:9");
    }

    /// <summary>
    /// Empty until the opener has run at least once. Tests poll this with WaitAsync instead of
    /// reading it once.
    /// </summary>
    private string Opened => File.Exists(Path.Combine(_home, "opened.log")) ? File.ReadAllText(Path.Combine(_home, "opened.log")) : "";

    [AvaloniaFact]
    public async Task ReportExportWritesThePdfAndOpensIt()
    {
        // The Documents folder must exist beforehand; the export is expected under
        // Documents/Laudos WelriNex in the temporary home.
        Directory.CreateDirectory(Path.Combine(_home, "Documents"));
        var (main, _) = await StartAsync();
        Go(main, "doc");
        var report = Assert.IsType<ReportViewModel>(main.CurrentPage);

        await report.ExportCommand.ExecuteAsync(null);

        // Single also asserts that exactly one PDF was written.
        var pdf = Assert.Single(Directory.GetFiles(Path.Combine(_home, "Documents", "Laudos WelriNex"), "*.pdf"));
        Assert.Equal("Salvo em " + pdf, report.Status);
        // Compares the first four bytes with the "%PDF" header that every PDF file starts with.
        Assert.Equal("%PDF"u8.ToArray(), File.ReadAllBytes(pdf)[..4]);
        // The exported path must show up in the opener log, meaning the PDF was handed to the
        // opener.
        Assert.True(await WaitAsync(() => Opened.Contains(pdf)));
    }

    [AvaloniaFact]
    public async Task LibraryListsTheSteamGameAndLaunchesIt()
    {
        var steamapps = SteamApps();
        File.WriteAllText(Path.Combine(steamapps, "appmanifest_1091500.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"1091500\"\n\t\"name\"\t\t\"Cyberpunk 2077\"\n\t\"installdir\"\t\t\"Cyberpunk 2077\"\n}\n");
        var (main, window) = await StartAsync();

        Go(main, "lib");
        var library = Assert.IsType<LibraryViewModel>(main.CurrentPage);
        // Waits for loading to end and for the status to leave its "evaluating" text; with nothing
        // on port 9, the evaluation has no store to reach.
        Assert.True(await WaitAsync(() => !library.IsLoading && library.Status is not "Avaliando o jogo…"));

        var game = Assert.Single(library.Games);
        Assert.Equal("Cyberpunk 2077", game.Name);
        // The name must actually appear in the rendered window, not only in the view model.
        Assert.Contains("Cyberpunk 2077", Texts(window));
        game.PlayCommand.Execute(null);
        Assert.True(await WaitAsync(() => Opened.Contains("steam://rungameid/1091500")));
    }

    [AvaloniaFact]
    public async Task CompatibilitySearchFindsTheTitleAndShowsItsEvaluation()
    {
        var port = FreePort();
        // The using statement disposes the Process object but does not stop python, so the finally
        // block kills it.
        using var store = Process.Start(new ProcessStartInfo("python3", [Path.Combine(RepoRoot, "stubs", "steam-store", "server.py"), $"{port}"])
            { RedirectStandardOutput = true })!;
        try
        {
            await store.StandardOutput.ReadLineAsync(); // printed once it listens
            // The address is changed before StartAsync, so the app started below sees this port.
            // Dispose still restores the original value, because Set keeps the first one.
            Set("WELRINEX_STEAM_STORE", $"http://127.0.0.1:{port}");
            var (main, window) = await StartAsync();
            Go(main, "games");
            var page = Assert.IsType<CompatibilityViewModel>(main.CurrentPage);

            page.Query = "dota";
            await page.SearchCommand.ExecuteAsync(null);

            // Single fails if the search returned any title other than Dota 2.
            Assert.Equal("Dota 2", Assert.Single(page.Results).Name);
            Assert.True(await WaitAsync(() => page.Evaluation?.Name == "Dota 2"));
            // The verdict text must be visible in the window as well.
            Assert.Contains(page.Evaluation!.Verdict, Texts(window));
        }
        finally
        {
            store.Kill();
        }
    }

    [AvaloniaFact]
    public async Task AnEvaluationThatArrivesLateNeverReplacesTheLaterChoice()
    {
        var steamapps = SteamApps();
        // Two installed games; 4000003 has the larger LastUpdated value.
        foreach (var (id, updated) in new[] { (4000003, 1700000000), (4000004, 1600000000) })
            File.WriteAllText(Path.Combine(steamapps, $"appmanifest_{id}.acf"),
                $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{id}\"\n\t\"name\"\t\t\"Jogo {id}\"\n\t\"LastUpdated\"\t\t\"{updated}\"\n}}\n");
        // A store on this machine that holds the details of 4000001 and 4000003 until released.
        var release = new TaskCompletionSource();
        var port = FreePort();
        // An in-process HttpListener is used here so that answers can be held back per app id.
        using var store = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        store.Start();
        // Accept loop: each request is handled on its own task, so a held request does not block
        // the others. The loop ends through the exception GetContextAsync raises once the listener
        // is disposed at the end of the test.
        _ = Task.Run(async () =>
        {
            while (store.IsListening)
            {
                var context = await store.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    var id = context.Request.QueryString["appids"];
                    // The search path always returns titles 4000001 and 4000002. Any other path
                    // with an appids query gets a one-entry details body named after that id, and
                    // a request with neither gets 404.
                    string? body = context.Request.Url!.AbsolutePath == "/api/storesearch/"
                        ? "{\"items\":[{\"type\":\"app\",\"id\":4000001,\"name\":\"Jogo 4000001\"},{\"type\":\"app\",\"id\":4000002,\"name\":\"Jogo 4000002\"}]}"
                        : id is null ? null : $"{{\"{id}\":{{\"success\":true,\"data\":{{\"name\":\"Jogo {id}\"}}}}}}";
                    // Requests for these two ids wait here until release.SetResult is called
                    // below.
                    if (id is "4000001" or "4000003") await release.Task;
                    context.Response.StatusCode = body is null ? 404 : 200;
                    if (body is not null) await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
                    context.Response.Close();
                });
            }
        });
        Set("WELRINEX_STEAM_STORE", $"http://127.0.0.1:{port}");
        var (main, _) = await StartAsync();

        Go(main, "games");
        var games = Assert.IsType<CompatibilityViewModel>(main.CurrentPage);
        // Waits for the page's first evaluation, so the search and the choice that follow come
        // after it.
        Assert.True(await WaitAsync(() => games.Evaluation is not null));
        games.Query = "jogo";
        await games.SearchCommand.ExecuteAsync(null);
        games.Results[1].ChooseCommand.Execute(null);
        // Results[1] is 4000002, whose details are answered at once, so its evaluation appears
        // while any request for 4000001 is still held.
        Assert.True(await WaitAsync(() => games.Evaluation?.Name == "Jogo 4000002"));

        Go(main, "lib");
        var library = Assert.IsType<LibraryViewModel>(main.CurrentPage);
        // The library lists both manifests and starts with the first game selected.
        Assert.True(await WaitAsync(() => library.Games.Count == 2 && library.Selected == library.Games[0]));
        library.Games[1].SelectCommand.Execute(null);
        // The second game's details are not held, so it is shown before the held answers arrive.
        Assert.True(await WaitAsync(() => library.Evaluation?.Name == "Jogo 4000004"));

        release.SetResult();
        // The first library game gets its own grade once its evaluation is in; the shown one stays.
        Assert.True(await WaitAsync(() => library.Games[0].Grade is not null));
        Assert.Equal("Jogo 4000004", library.Evaluation?.Name);
        // Expects WaitAsync to return false: the compatibility page must keep showing Jogo 4000002
        // even after the held answers arrive.
        Assert.False(await WaitAsync(() => games.Evaluation?.Name != "Jogo 4000002", 2));
    }

    /// <summary>A Steam library in the temporary home, its manifests left to the test.</summary>
    private string SteamApps()
    {
        var steamapps = Path.Combine(_home, ".steam", "steam", "steamapps");
        Directory.CreateDirectory(steamapps);
        // Points library 0 at the parent folder of steamapps, so manifests written into steamapps
        // belong to that library.
        File.WriteAllText(Path.Combine(steamapps, "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{Path.GetDirectoryName(steamapps)}\"\n\t}}\n}}\n");
        return steamapps;
    }

    private static int FreePort()
    {
        // Binding port 0 makes the OS pick an unused loopback port, which is read and then freed
        // so the server can bind it.
        var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        return port;
    }

    private void Set(string name, string? value)
    {
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        // Restores each variable to its value before the first Set; variables that were unset go
        // back to null, which removes them again.
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        // Deletes the temporary home, along with the Documents, Steam files and opened.log that
        // the tests wrote.
        Directory.Delete(_home, recursive: true);
    }
}
