/*
 * The terminal API through the real host: Program.cs's login, state, undo and configuration
 * routes and MapTerminal's catalog and movements, all behind the X-Cybevan-Key guard.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BlazorApp1.Services;

namespace BlazorApp1.Tests;

public class TerminalApiTests
{
    /// <summary>
    /// Always adds X-Cybevan-Key; with app true it also adds X-App-Request and X-Terminal-Key,
    /// which the tests send for state, undo and configuration, while login, catalog and movements
    /// go with the key header alone.
    /// </summary>
    static HttpRequestMessage Request(HttpMethod method, string url, string key, object? body = null, bool app = true)
    {
        var request = new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Add("X-Cybevan-Key", key);
        if (app) { request.Headers.Add("X-App-Request", "barkod-terminal"); request.Headers.Add("X-Terminal-Key", key); }
        return request;
    }

    [Fact]
    public async Task TerminalRoutesRecordConfigureAndUndo()
    {
        using var host = new StationHost();
        var client = host.CreateClient();
        var key = host.Terminal.Key;

        // Login checks the key in the body: the same key passes and any other gets 401, though the
        // header key is valid both times.
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Request(HttpMethod.Post, "/api/terminal/login", key, new { key }, app: false))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Request(HttpMethod.Post, "/api/terminal/login", key, new { key = "x" }, app: false))).StatusCode);

        // The host's starting depots, sent again by PUT; the reply includes the configuration.
        var configured = await client.SendAsync(Request(HttpMethod.Put, "/api/terminal/configuration", key, Station.Configuration(["Merkez", "Şube"])));
        Assert.Equal(HttpStatusCode.OK, configured.StatusCode);
        Assert.Contains("Şube", await configured.Content.ReadAsStringAsync());

        var catalog = await client.SendAsync(Request(HttpMethod.Get, "/api/terminal/catalog", key, app: false));
        Assert.Equal(HttpStatusCode.OK, catalog.StatusCode);
        // The catalog lists the code the configuration gave ncrn-10.
        Assert.Contains(Station.Code, await catalog.Content.ReadAsStringAsync());

        // Two boxes of the 1250 g barcode into Merkez: the entry reports 2 × 1250 = 2500 g.
        var movement = Station.Movement("IN", "", "Merkez", boxes: 2);
        var recorded = await client.SendAsync(Request(HttpMethod.Post, "/api/terminal/movements", key, movement, app: false));
        Assert.Equal(HttpStatusCode.OK, recorded.StatusCode);
        Assert.Equal(2500, (await recorded.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("entry").GetProperty("grams").GetInt32());
        // Şube holds nothing, so the OUT is refused with 409.
        var refused = await client.SendAsync(Request(HttpMethod.Post, "/api/terminal/movements", key, Station.Movement("OUT", "Şube", "Müşteri"), app: false));
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);

        // Undoes one of the two boxes, leaving Merkez with 1 box and 2500 − 1250 = 1250 g, the
        // single stock line checked below.
        var undo = new TerminalService.UndoRequest(Guid.NewGuid(), movement.Id, "T1", 1);
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Request(HttpMethod.Post, "/api/terminal/movements/undo", key, undo))).StatusCode);
        var state = await (await client.SendAsync(Request(HttpMethod.Get, "/api/terminal", key))).Content.ReadFromJsonAsync<JsonElement>();
        var stock = state.GetProperty("stock").EnumerateArray().Single();
        Assert.Equal(("Merkez", 1250, 1), (stock.GetProperty("warehouse").GetString(), stock.GetProperty("grams").GetInt32(), stock.GetProperty("quantity").GetInt32()));
    }

    [Fact]
    public async Task KeysAreCheckedOnEveryTerminalCall()
    {
        using var host = new StationHost();
        var client = host.CreateClient();
        var key = host.Terminal.Key;

        // A request with no headers gets 401 with the invalid-key message.
        var missing = await client.GetAsync("/api/terminal/catalog");
        Assert.Equal(HttpStatusCode.Unauthorized, missing.StatusCode);
        Assert.Contains("Bağlantı anahtarı geçersiz.", await missing.Content.ReadAsStringAsync());
        // Program.cs's own routes also need both app headers.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Request(HttpMethod.Get, "/api/terminal", key, app: false))).StatusCode);
        // Depot names that differ only in letter case are refused with 400.
        var bad = await client.SendAsync(Request(HttpMethod.Put, "/api/terminal/configuration", key, Station.Configuration(["Merkez", "merkez"])));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }
}
