/*
 * Writes fake Steam and Epic install data into a per-test temp folder and checks how
 * SteamLibraryScanner and EpicLibraryScanner turn it into InstalledGame records. For Steam,
 * ScanRoot reads the library list in steamapps/libraryfolders.vdf, then the app manifests in each
 * listed library. For Epic, ParseItem reads one JSON item manifest together with the file's write
 * time.
 */
using WelriNex.Games;
using Xunit;

namespace WelriNex.Tests.Games;

public sealed class LibraryScannerTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "welrinex-libs-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(root))
            Directory.Delete(root, recursive: true);
    }

    /// <summary>
    /// Backslashes are doubled because VDF strings escape them, so the scanner has to undo this to
    /// get the real path back.
    /// </summary>
    private static string Escape(string path) => path.Replace("\\", "\\\\");

    private static string Manifest(string appId, string name, string installDir = "", string extra = "") =>
        $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{appId}\"\n\t\"name\"\t\t\"{name}\"\n" +
        (installDir.Length > 0 ? $"\t\"installdir\"\t\t\"{installDir}\"\n" : "") + extra + "}\n";

    private void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public void Steam_ScanRootReadsListedLibrariesAndSkipsToolsDuplicatesAndBadIds()
    {
        var steam = Path.Combine(root, "Steam");
        var second = Path.Combine(root, "Jogos");
        Write(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{Escape(steam)}\"\n\t}}\n" +
            $"\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{Escape(second)}\"\n\t\t\"apps\" {{ \"730\" \"123\" }}\n\t}}\n}}\n");
        Write(Path.Combine(steam, "steamapps", "appmanifest_620.acf"),
            Manifest("620", "Portal 2 ", "Portal 2", "\t\"SizeOnDisk\"\t\t\"12345\"\n\t\"LastUpdated\"\t\t\"86400\"\n"));
        Write(Path.Combine(steam, "steamapps", "appmanifest_228980.acf"), Manifest("228980", "Steamworks Common Redistributables"));
        Write(Path.Combine(second, "steamapps", "appmanifest_620.acf"), Manifest("620", "Portal 2 (copy)"));
        Write(Path.Combine(second, "steamapps", "appmanifest_730.acf"),
            Manifest("730", "Counter-Strike 2", extra: "\t// comment\n\t\"SizeOnDisk\" \"0\" [$WIN64]\n"));
        Write(Path.Combine(second, "steamapps", "appmanifest_999.acf"), Manifest("abc", "Sem appid numérico"));

        var games = SteamLibraryScanner.ScanRoot(steam).OrderBy(g => g.Name).ToList();

        // Of the five manifests only two survive. The 228980 tool entry, the second copy of app
        // 620 and the manifest with a non-numeric appid are all dropped.
        Assert.Equal(2, games.Count);
        // With no installdir, the folder under steamapps/common falls back to the name, and a
        // SizeOnDisk of 0 comes back as a null size. The // comment and the [$WIN64] suffix must
        // not break parsing.
        Assert.Equal(new InstalledGame(GameStore.Steam, "730", "Counter-Strike 2",
            Path.Combine(second, "steamapps", "common", "Counter-Strike 2"), null, null), games[0]);
        // The first library's copy of 620 wins and its name's trailing space is trimmed. A
        // LastUpdated of 86400 seconds becomes one day past the Unix epoch.
        Assert.Equal(new InstalledGame(GameStore.Steam, "620", "Portal 2",
            Path.Combine(steam, "steamapps", "common", "Portal 2"), 12345, DateTimeOffset.UnixEpoch.AddDays(1)), games[1]);
    }

    [Fact]
    public void Steam_LegacyLibraryFoldersUsePathAsValue()
    {
        const string vdf = "\"LibraryFolders\"\n{\n\t\"TimeNextStatsReport\"\t\"1690000000\"\n\t\"ContentStatsID\"\t\"-4\"\n\t\"1\"\t\"D:\\\\SteamLibrary\"\n}\n";

        // Only the numeric key holds a library path. The other keys are ignored, and the doubled
        // backslash is unescaped.
        Assert.Equal([@"D:\SteamLibrary"], SteamLibraryScanner.ParseLibraryFolders(vdf));
    }

    [Fact]
    public void Epic_ItemManifestKeepsInstalledBaseGamesOnly()
    {
        var written = new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var game = EpicLibraryScanner.ParseItem(
            """{ "AppName": "Fortnite", "DisplayName": " Fortnite ", "InstallLocation": "C:\\Epic\\Fortnite", "InstallSize": 1024, "MainGameAppName": "Fortnite" }""",
            written);

        // The display name is trimmed, and the file's write time becomes the last-updated value.
        Assert.Equal(new InstalledGame(GameStore.Epic, "Fortnite", "Fortnite", @"C:\Epic\Fortnite", 1024,
            new DateTimeOffset(written)), game);
        Assert.Null(EpicLibraryScanner.ParseItem("""{ "AppName": "A", "DisplayName": "A", "bIsIncompleteInstall": true }"""));
        Assert.Null(EpicLibraryScanner.ParseItem("""{ "AppName": "DLC1", "DisplayName": "Pacote", "MainGameAppName": "Fortnite" }"""));
        // Truncated JSON gives null rather than an exception.
        Assert.Null(EpicLibraryScanner.ParseItem("""{ "AppName": "Half""")); // half-written file
    }
}
