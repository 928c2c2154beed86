using System.Globalization;
using System.Text.Json;

namespace WelriNex.Games;

/// <summary>
/// <para>
/// Talks to the Steam store's public web API: <c>/api/storesearch/</c> for the
/// search box and <c>/api/appdetails</c> for one title's platforms and
/// requirements, both in pt-BR (<c>l=portuguese&amp;cc=BR</c>).
/// </para>
/// <para>
/// Never throws for network trouble: a timeout, an HTTP error status or an
/// answer that is not the expected JSON gives an empty list or <c>null</c>.
/// A successful details answer is kept on disk per app id and read before
/// the network, so an evaluation seen once opens again offline.
/// </para>
/// <para>
/// The store's address comes from <c>WELRINEX_STEAM_STORE</c> when set, else
/// the public store. It is read on every call, so it can change while the
/// program runs.
/// </para>
/// </summary>
public sealed class SteamStoreClient(HttpClient http, string cacheDirectory)
{
    private const string StoreVariable = "WELRINEX_STEAM_STORE";

    private const string PublicStore = "https://store.steampowered.com";
    private const string PublicImages = "https://shared.akamai.steamstatic.com/store_item_assets/steam/apps";
    private const string Locale = "l=portuguese&cc=BR";

    /// <summary>The stand-in's base address without a trailing slash, or null for the public store.</summary>
    private static string? Override =>
        Environment.GetEnvironmentVariable(StoreVariable) is { } v && !string.IsNullOrWhiteSpace(v)
            ? v.Trim().TrimEnd('/')
            : null;

    /// <summary>Address of the title's header image (460×215 on the public store).</summary>
    public static string HeaderImageUrl(int appId) => Override is { } store
        ? $"{store}/apps/{appId}/header.jpg"
        : $"{PublicImages}/{appId}/header.jpg";

    /// <summary>Store search; only hits of type "app" are kept, in the store's order.</summary>
    public async Task<IReadOnlyList<SteamSearchResult>> SearchAsync(string term)
    {
        if (string.IsNullOrWhiteSpace(term))
            return [];

        var json = await GetAsync($"/api/storesearch/?term={Uri.EscapeDataString(term.Trim())}&{Locale}");
        if (json is null)
            return [];

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (Property(doc.RootElement, "items") is not { ValueKind: JsonValueKind.Array } items)
                return [];

            List<SteamSearchResult> results = [];
            foreach (var item in items.EnumerateArray())
            {
                // "id" is a number on the store; anything else (bundles, odd rows) is skipped.
                if (Text(item, "type") != "app"
                    || Property(item, "id") is not { ValueKind: JsonValueKind.Number } id
                    || !id.TryGetInt32(out var appId))
                    continue;
                results.Add(new SteamSearchResult(appId, Text(item, "name") ?? "", Text(item, "tiny_image") ?? ""));
            }
            return results;
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// One title's details, from the disk cache when present, else from the store.
    /// <c>null</c> when the store says <c>success: false</c> or cannot be reached.
    /// </summary>
    public async Task<SteamAppDetails?> GetDetailsAsync(int appId)
    {
        var cacheFile = Path.Combine(cacheDirectory, $"appdetails-{appId}.json");
        // A cache file that cannot be read or parsed is ignored and overwritten below.
        if (ParseDetails(appId, TryRead(cacheFile)) is { } cached)
            return cached;

        var json = await GetAsync($"/api/appdetails?appids={appId}&{Locale}");
        var details = ParseDetails(appId, json);
        if (details is not null)
            TryWrite(cacheFile, json!);
        return details;
    }

    /// <summary>
    /// Reads <c>{"&lt;id&gt;": {"success": true, "data": {...}}}</c>. Requirement blocks
    /// the store sends as <c>[]</c> (title without requirements) count as absent.
    /// </summary>
    private static SteamAppDetails? ParseDetails(int appId, string? json)
    {
        if (json is null)
            return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var entry = Property(doc.RootElement, appId.ToString(CultureInfo.InvariantCulture));
            if (entry is null || Property(entry.Value, "success")?.ValueKind != JsonValueKind.True
                || Property(entry.Value, "data") is not { ValueKind: JsonValueKind.Object } data)
                return null;

            var platforms = Property(data, "platforms");
            var pc = Property(data, "pc_requirements");
            var mac = Property(data, "mac_requirements");
            return new SteamAppDetails(
                AppId: appId,
                Name: Text(data, "name") ?? "",
                HeaderImage: Text(data, "header_image") ?? HeaderImageUrl(appId),
                Windows: platforms is { } pw && Property(pw, "windows")?.ValueKind == JsonValueKind.True,
                Mac: platforms is { } pm && Property(pm, "mac")?.ValueKind == JsonValueKind.True,
                PcMinimum: RequirementsParser.Parse(pc is { } p1 ? Text(p1, "minimum") : null),
                PcRecommended: RequirementsParser.Parse(pc is { } p2 ? Text(p2, "recommended") : null),
                MacMinimum: RequirementsParser.Parse(mac is { } m1 ? Text(m1, "minimum") : null),
                MacRecommended: RequirementsParser.Parse(mac is { } m2 ? Text(m2, "recommended") : null));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>GET on the store; null for any network failure, timeout or non-2xx status.</summary>
    private async Task<string?> GetAsync(string pathAndQuery)
    {
        try
        {
            using var response = await http.GetAsync((Override ?? PublicStore) + pathAndQuery);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>A property of an object; null when the element is not an object (e.g. the store's <c>[]</c>).</summary>
    private static JsonElement? Property(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : null;

    private static string? Text(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    private static string? TryRead(string file)
    {
        try
        {
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>A failed write only costs the offline copy.</summary>
    private void TryWrite(string file, string json)
    {
        try
        {
            Directory.CreateDirectory(cacheDirectory);
            File.WriteAllText(file, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
