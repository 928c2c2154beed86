/*
 * Tests SteamStoreClient against a stub HttpMessageHandler that returns canned app-details JSON,
 * so no real network is reached. The client builds the request, reads the success/data envelope
 * keyed by the app id and runs the HTML requirement blocks through the parser. It writes a cache
 * file per app id into the folder it is given, and each test gets its own temp cache folder, which
 * Dispose removes.
 */
using System.Net;
using System.Text;
using WelriNex.Games;
using Xunit;

namespace WelriNex.Tests.Games;

public sealed class SteamStoreClientTests : IDisposable
{
    private const int AppId = 4242;

    // The store's shape: requirements as pt-BR HTML, and [] where a title has none (mac).
    private const string Answer = """
        {"4242": {"success": true, "data": {
          "name": "Jogo de Teste", "header_image": "http://stand-in/apps/4242/header.jpg",
          "platforms": {"windows": true, "mac": false, "linux": false},
          "pc_requirements": {
            "minimum": "<strong>Mínimos:</strong><br><ul class=\"bb_ul\"><li><strong>SO:</strong> Windows 10 64-bit<br></li><li><strong>Processador:</strong> Intel Core i5-8400<br></li><li><strong>Memória:</strong> 8 GB de RAM<br></li><li><strong>Placa de vídeo:</strong> GeForce GTX 1060 6GB<br></li><li><strong>Armazenamento:</strong> 50 GB de espaço disponível</li></ul>",
            "recommended": "<strong>Recomendados:</strong><br><ul class=\"bb_ul\"><li><strong>SO:</strong> Windows 11 64-bit<br></li><li><strong>Processador:</strong> Intel Core i7-8700K<br></li><li><strong>Memória:</strong> 16 GB de RAM<br></li><li><strong>Placa de vídeo:</strong> GeForce RTX 2070 8GB<br></li><li><strong>Armazenamento:</strong> 50 GB de espaço disponível</li></ul>"},
          "mac_requirements": []}}}
        """;

    private readonly string _cache = Path.Combine(Path.GetTempPath(), "welrinex-steam-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_cache))
            Directory.Delete(_cache, recursive: true);
    }

    [Fact]
    public async Task GetDetails_AsksInPortugueseAndReadsPlatformsAndBothRequirementBlocks()
    {
        var handler = new StoreHandler(_ => Answer);
        var client = new SteamStoreClient(new HttpClient(handler), _cache);

        var game = await client.GetDetailsAsync(AppId);

        Assert.NotNull(game);
        // The query asks for Portuguese text and country BR, which matches the pt-BR labels in the
        // canned blocks.
        Assert.Equal("/api/appdetails?appids=4242&l=portuguese&cc=BR", handler.LastPathAndQuery);
        Assert.Equal(("Jogo de Teste", true, false), (game.Name, game.Windows, game.Mac));
        Assert.Equal("Intel Core i5-8400", game.PcMinimum?.Processor);
        Assert.Equal(16, game.PcRecommended?.MemoryGb);
        // An empty array where a requirements object would be gives null, not an error.
        Assert.Null(game.MacMinimum);
    }

    [Fact]
    public async Task GetDetails_SecondCallComesFromTheCache_WhenTheNetworkFails()
    {
        var handler = new StoreHandler(calls => calls == 1 ? Answer : throw new HttpRequestException("offline"));
        var client = new SteamStoreClient(new HttpClient(handler), _cache);

        var first = await client.GetDetailsAsync(AppId);
        var second = await client.GetDetailsAsync(AppId);

        Assert.NotNull(first);
        Assert.Equal(first, second);
        // Calls stays at 1, so the second answer came from the cache file without reaching the
        // handler. Had it reached the network, the count would be 2, because the handler counts
        // before throwing.
        Assert.Equal(1, handler.Calls);
        Assert.True(File.Exists(Path.Combine(_cache, $"appdetails-{AppId}.json")));
        // Without a cached copy the failing network gives null, not an exception.
        Assert.Null(await client.GetDetailsAsync(AppId + 1));
    }

    /// <summary>Answers every request with <paramref name="answer"/>(call number) as JSON.</summary>
    private sealed class StoreHandler(Func<int, string> answer) : HttpMessageHandler
    {
        public int Calls { get; private set; }
        public string? LastPathAndQuery { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            LastPathAndQuery = request.RequestUri?.PathAndQuery;
            // Calls is bumped before the answer function runs, so the first request passes 1 and
            // every later request hits the throwing branch.
            var json = answer(++Calls);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            });
        }
    }
}
