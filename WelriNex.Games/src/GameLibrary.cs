using WelriNex.Core;

namespace WelriNex.Games;

/// <summary>
/// The installed-games catalogue: Steam libraries found by parsing the local VDF files,
/// Epic titles by reading the launcher's own install manifests. Detection is best-effort.
/// </summary>
public static class GameLibrary
{
    /// <summary>Installed titles across all detected stores, sorted by name. One store's
    /// failure cannot hide the others.</summary>
    public static IReadOnlyList<InstalledGame> Detect()
    {
        List<InstalledGame> result = new();
        try
        {
            // Each store has its own try, so one scanner throwing still leaves the other store's
            // games in the result.
            result.AddRange(SteamLibraryScanner.Scan());
        }
        catch (Exception)
        {
            // no Steam / unreadable VDF — not an error for this feature
        }

        try
        {
            result.AddRange(EpicLibraryScanner.Scan());
        }
        catch (Exception)
        {
            // no Epic Games Launcher / unreadable manifests — not an error for this feature
        }

        // Sorted by display name alone, ignoring case under the current culture. A title installed
        // through both stores appears once per store.
        return result.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
}
