using System.Text.Json;

namespace WelriNex.Games;

/// <summary>
/// Reads the Epic Games Launcher's install manifests under the launcher's data folder:
/// one <c>&lt;guid&gt;.item</c> json per installed title, holding the friendly
/// <c>DisplayName</c> (unlike the protocol's opaque catalog ids). Pure and needs no
/// process spawn, so nothing here can hang on the launcher binary.
/// </summary>
internal static class EpicLibraryScanner
{
    public static IReadOnlyList<InstalledGame> Scan()
    {
        // Null on systems other than Windows and macOS. A missing folder just means Epic is not
        // installed, so both cases give an empty list rather than an error.
        string? dir = ManifestsDirectory();
        if (dir is null || !Directory.Exists(dir))
        {
            return Array.Empty<InstalledGame>();
        }

        List<InstalledGame> games = new();
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        IEnumerable<string> files;
        try
        {
            // ToList forces the listing here, so a folder that vanishes or denies access fails
            // inside this try instead of partway through the foreach below.
            files = Directory.EnumerateFiles(dir, "*.item").ToList();
        }
        catch (Exception)
        {
            return Array.Empty<InstalledGame>();
        }

        foreach (string file in files)
        {
            try
            {
                InstalledGame? parsed = ParseItem(File.ReadAllText(file),
                    File.GetLastWriteTimeUtc(file));
                // The first manifest read for an app name wins. App names compare
                // case-insensitively, so a second file for the same title is dropped.
                if (parsed is not null && seen.Add(parsed.Id))
                {
                    games.Add(parsed);
                }
            }
            catch (Exception)
            {
                // one unreadable manifest must not sink the rest of the list
            }
        }

        return games;
    }

    /// <summary>
    /// Parses one launcher item json; a null result means a corrupt manifest or an entry
    /// the player would not list as a game: an incomplete install
    /// (<c>bIsIncompleteInstall</c>), or an add-on whose <c>MainGameAppName</c> points at
    /// another app.
    /// </summary>
    public static InstalledGame? ParseItem(string json, DateTime? lastWriteUtc = null)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            string? appName = Str(root, "AppName");
            string? displayName = Str(root, "DisplayName");
            string? installLocation = Str(root, "InstallLocation");
            if (string.IsNullOrWhiteSpace(appName) || string.IsNullOrWhiteSpace(displayName))
            {
                return null;
            }

            // Only a JSON true excludes the entry; a missing flag or false keeps it.
            if (root.TryGetProperty("bIsIncompleteInstall", out JsonElement incomplete) &&
                incomplete.ValueKind == JsonValueKind.True)
            {
                return null;
            }

            string? mainGame = Str(root, "MainGameAppName");
            // An add-on names its base game here. A base game either omits the field or names its
            // own app, and only those entries pass.
            if (!string.IsNullOrEmpty(mainGame) &&
                !string.Equals(mainGame, appName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Zero, negative, non-numeric or out-of-range sizes all become null rather than a
            // made-up size.
            long? sizeBytes = root.TryGetProperty("InstallSize", out JsonElement size) &&
                              size.ValueKind == JsonValueKind.Number &&
                              size.TryGetInt64(out long n) && n > 0
                ? n
                : null;
            // The manifest's write time stands in for the last update. SpecifyKind stamps it UTC
            // so the offset is zero rather than the local one.
            DateTimeOffset? updated = lastWriteUtc is DateTime utc
                ? new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc))
                : null;

            return new InstalledGame(GameStore.Epic, appName, displayName.Trim(),
                installLocation ?? "", sizeBytes, updated);
        }
        catch (JsonException)
        {
            return null; // half-written or corrupt manifest
        }
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary><c>&lt;ProgramData&gt;\Epic\EpicGamesLauncher\Data\Manifests</c> on
    /// Windows; macOS keeps the same layout under Application Support. Null on other
    /// systems.</summary>
    private static string? ManifestsDirectory()
    {
        if (OperatingSystem.IsWindows())
        {
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (string.IsNullOrEmpty(programData))
            {
                // Fallback for when the known-folder lookup comes back empty.
                programData = "C:\\ProgramData";
            }

            return Path.Combine(programData, "Epic", "EpicGamesLauncher", "Data", "Manifests");
        }

        if (OperatingSystem.IsMacOS())
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, "Library", "Application Support", "Epic",
                "EpicGamesLauncher", "Data", "Manifests");
        }

        return null;
    }
}
