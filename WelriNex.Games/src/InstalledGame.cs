namespace WelriNex.Games;

/// <summary>Which store owns the title; decides how it is launched.</summary>
public enum GameStore
{
    /// <summary>
    /// LaunchUri switches on these two values, and any other value makes it throw.
    /// </summary>
    Steam,
    Epic
}

/// <summary>One title installed through a store launcher: <paramref name="Id"/> is the
/// Steam appid (or the Epic app name), <paramref name="SizeBytes"/> the bytes the
/// manifest reports it taking up, <paramref name="LastUpdated"/> the last patch/touch as
/// recorded locally.</summary>
public sealed record InstalledGame(
    GameStore Store,
    string Id,
    string Name,
    string InstallDir,
    long? SizeBytes,
    DateTimeOffset? LastUpdated)
{
    /// <summary>The numeric appid behind a Steam entry, or null for an Epic one, whose
    /// ids are not Steam appids.</summary>
    public int? SteamAppId => Store == GameStore.Steam && int.TryParse(Id, out int v) ? v : null;
}
