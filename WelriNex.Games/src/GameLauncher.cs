using System.Diagnostics;

namespace WelriNex.Games;

/// <summary>
/// Spawns a game through its store so the player keeps their store's overlay/achievements
/// and (for servers) its own server list. The game process is not ours to manage:
/// we just ask the store and move on. Detached — no pipe to the child.
/// </summary>
public static class GameLauncher
{
    /// <summary>The <c>steam://</c> / <c>com.epicgames.launcher://</c> URI the store
    /// resolves to a running title.</summary>
    public static string LaunchUri(InstalledGame game) => game.Store switch
    {
        GameStore.Steam => "steam://rungameid/" + game.Id,
        GameStore.Epic => "com.epicgames.launcher://apps/" +
                          Uri.EscapeDataString(game.Id) + "?action=launch&silent=true",
        _ => throw new ArgumentOutOfRangeException(nameof(game))
    };

    /// <summary>Hands the matching store URI/scheme to the OS. Windows uses the default
    /// handler directly; macOS and Linux use <c>open</c> / <c>xdg-open</c>.</summary>
    public static void Launch(InstalledGame game)
    {
        ArgumentNullException.ThrowIfNull(game);
        string uri = LaunchUri(game);
        ProcessStartInfo psi;
        if (OperatingSystem.IsWindows())
        {
            // UseShellExecute hands the URI to whatever handler is registered for its scheme.
            // Without it, the URI would be started as a program path.
            psi = new ProcessStartInfo(uri) { UseShellExecute = true };
        }
        else
        {
            // ArgumentList passes the URI as a single argument with no shell quoting, so the ? and
            // & in the Epic URI reach the opener intact.
            psi = new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open")
            {
                UseShellExecute = false
            };
            psi.ArgumentList.Add(uri);
        }

        using Process? unused = Process.Start(psi);
    }
}
