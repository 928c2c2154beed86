namespace WelriNex.Games;

/// <summary>
/// One hit from a Steam store search.
/// </summary>
public sealed record SteamSearchResult(
    int AppId,
    string Name,
    string TinyImage = "");
