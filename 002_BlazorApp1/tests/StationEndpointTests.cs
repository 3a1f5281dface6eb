/*
 * The station's local endpoints through the real host with a test central server: fast labels
 * for shop pages, the local production screen, connection diagnostics, the terminal pairing page
 * and the forwarding of terminal calls.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BlazorApp1.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BlazorApp1.Tests;

/// <summary>
/// Each test builds its own host, so stores, keys and printer files never carry over between tests;
/// most go through Linked, which adds a test central server, while the pairing and remote-access
/// tests use a bare StationHost with no central link.
/// </summary>
public class StationEndpointTests
{
    /// <summary>
    /// Owns one linked host for a test: a StationHost with a Central handler, a client on it, and a
    /// printer file inside the host's temporary root, all released when the host is disposed.
    /// </summary>
    sealed class Linked : IDisposable
    {
        /// <summary>
        /// Kept on the instance so a test can read the calls it received or replace its answers
        /// while the host runs.
        /// </summary>
        public Central Central { get; } = new();
        public StationHost Host { get; }
        public HttpClient Client { get; }
        public string PrinterFile { get; }
        /// <summary>
        /// Read from the running host's CloudStockService rather than fixed, so requests name
        /// whatever device id that host holds.
        /// </summary>
        public string Device => Host.Services.GetRequiredService<CloudStockService>().DeviceId;

        public Linked()
        {
            // Central is init-only and must be set here, before CreateClient builds the host,
            // because ConfigureWebHost reads it to write the connection file and to hand the
            // handler to CloudStockService.
            Host = new StationHost { Central = Central };
            Client = Host.CreateClient();
            PrinterFile = Path.Combine(Host.Root, "etiket.prn");
            // Points the label bridge at a file, so a test can tell a print happened by the file
            // existing and read the printed commands from it; the other two arguments are left
            // empty and zero.
            Host.Services.GetRequiredService<LabelBridgeService>().Configure(PrinterFile, "", 0);
            // The hosted poll loop fills the cache with its first batch.
            Bridge.Until(() => Host.Services.GetRequiredService<CloudStockService>().Cache.ValueKind == JsonValueKind.Object);
        }

        /// <summary>
        /// Each optional header is added only when given: origin as Origin, remote as X-Test-Remote
        /// (which StationHost turns into the caller's address) and key as X-Cybevan-Key; with none,
        /// the request comes from loopback with no Origin.
        /// </summary>
        public Task<HttpResponseMessage> Send(HttpMethod method, string url, object? body = null, string? origin = null, string? remote = null, string? key = null)
        {
            var request = new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) };
            if (origin is not null) request.Headers.Add("Origin", origin);
            if (remote is not null) request.Headers.Add("X-Test-Remote", remote);
            if (key is not null) request.Headers.Add("X-Cybevan-Key", key);
            return Client.SendAsync(request);
        }

        public void Dispose() => Host.Dispose();
    }

    /// <summary>
    /// Reads any response body as a JsonElement, error bodies included, so a status and its error
    /// property can be checked together.
    /// </summary>
    static async Task<JsonElement> Json(HttpResponseMessage response) => await response.Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public async Task FastLabelFromAShopPagePrintsAPoolNumber()
    {
        using var station = new Linked();
        var id = Guid.NewGuid().ToString();
        // The device id goes both in the query string and in the body; the next test shows that a
        // different query device is answered with 409.
        var print = await station.Send(HttpMethod.Post, $"/api/fast-label?device={station.Device}", new { id, device = station.Device, payload = Central.Payload() }, origin: "https://shop.example");
        var reply = await Json(print);
        Assert.Equal(HttpStatusCode.OK, print.StatusCode);
        Assert.Equal("2900000000001", reply.GetProperty("barcode").GetString());
        // The accepted origin is echoed back exactly, not as a wildcard.
        Assert.Equal("https://shop.example", print.Headers.GetValues("Access-Control-Allow-Origin").Single());
        // The printer file is read as Latin-1, and its barcode line must carry the same number the
        // reply returned.
        Assert.Contains("B50,250,0,1,2,2,70,B,\"2900000000001\"", File.ReadAllText(station.PrinterFile, System.Text.Encoding.Latin1));

        // The status query comes from the www subdomain of the shop origin and is still answered.
        var state = await Json(await station.Send(HttpMethod.Get, $"/api/fast-label?device={station.Device}&job={id}", origin: "https://www.shop.example"));
        Assert.Equal("sent", state.GetProperty("job").GetProperty("status").GetString());
        // The same id is answered from the job list, not printed again.
        File.Delete(station.PrinterFile);
        // Posting the same job id again succeeds, but the printer file deleted just before is not
        // recreated, so nothing was sent to the printer a second time.
        Assert.Equal(HttpStatusCode.OK, (await station.Send(HttpMethod.Post, $"/api/fast-label?device={station.Device}", new { id, device = station.Device, payload = Central.Payload() }, origin: "https://shop.example")).StatusCode);
        Assert.False(File.Exists(station.PrinterFile));
    }

    [Fact]
    public async Task FastLabelRefusesOtherSitesDevicesAndWarehouses()
    {
        using var station = new Linked();
        var body = new { id = Guid.NewGuid().ToString(), device = station.Device, payload = Central.Payload() };
        // The same host on another port counts as a different site.
        var wrongSite = await station.Send(HttpMethod.Post, $"/api/fast-label?device={station.Device}", body, origin: "https://shop.example:8443");
        Assert.Equal((HttpStatusCode.Forbidden, "Site doğrulanamadı."), (wrongSite.StatusCode, (await Json(wrongSite)).GetProperty("error").GetString()));
        var wrongDevice = await station.Send(HttpMethod.Post, "/api/fast-label?device=baska", body, origin: "https://shop.example");
        Assert.Equal((HttpStatusCode.Conflict, "Seçilen etiket bilgisayarı farklı."), (wrongDevice.StatusCode, (await Json(wrongDevice)).GetProperty("error").GetString()));
        // A valid origin and device still get 403 when the caller is not on loopback.
        var remote = await station.Send(HttpMethod.Post, $"/api/fast-label?device={station.Device}", body, origin: "https://shop.example", remote: "192.0.2.7");
        Assert.Equal(HttpStatusCode.Forbidden, remote.StatusCode);
        // The preflight is answered with 204 even for an origin that differs from the one the
        // POSTs use; only the status is checked here.
        var preflight = await station.Send(HttpMethod.Options, "/api/fast-label", origin: "https://shop-intl.example");
        Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
        // Serialized to a JsonNode so one field of the standard payload can be replaced while the
        // rest stays valid.
        var payload = JsonSerializer.SerializeToNode(Central.Payload())!;
        payload["warehouse"] = "Başka Depo";
        var unknown = await station.Send(HttpMethod.Post, $"/api/fast-label?device={station.Device}", new { body.id, body.device, payload }, origin: "https://shop.example");
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        // None of the refused requests reached the printer, since the file was never created.
        Assert.False(File.Exists(station.PrinterFile));
    }

    [Fact]
    public async Task LocalProductionScreenListsTemplatesAndQueuesPrints()
    {
        using var station = new Linked();
        var state = await Json(await station.Send(HttpMethod.Get, "/api/local-label?action=label-state"));
        // Only the first template's id and the first device's id are checked, so their order
        // matters.
        Assert.Equal("standart", state.GetProperty("templates")[0].GetProperty("id").GetString());
        Assert.Equal(station.Device, state.GetProperty("devices")[0].GetProperty("id").GetString());

        var id = Guid.NewGuid().ToString();
        var job = new { id, device = station.Device, payload = Central.Payload() };
        // A localhost origin that carries a port gets 403 for queueing; the plain localhost origin
        // below is accepted.
        Assert.Equal(HttpStatusCode.Forbidden, (await station.Send(HttpMethod.Post, "/api/local-label?action=print-queue", job, origin: "http://localhost:5190")).StatusCode);
        var queued = await station.Send(HttpMethod.Post, "/api/local-label?action=print-queue", job, origin: "http://localhost");
        Assert.True((await Json(queued)).GetProperty("saved").GetBoolean());
        var jobs = (await Json(await station.Send(HttpMethod.Get, "/api/local-label?action=label-state"))).GetProperty("jobs");
        // Right after the queue call returns, the job is listed first with status "sent".
        Assert.Equal((id, "sent"), (jobs[0].GetProperty("id").GetString(), jobs[0].GetProperty("status").GetString()));
        // print-queue does not answer a GET; it gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await station.Send(HttpMethod.Get, "/api/local-label?action=print-queue")).StatusCode);
    }

    [Fact]
    public async Task ConnectionSettingsChangeTareAndPortFromThisComputerOnly()
    {
        using var station = new Linked();
        // Settings are changed by posts with an action field and a localhost Origin.
        Assert.Equal(HttpStatusCode.OK, (await station.Send(HttpMethod.Post, "/api/connection", new { action = "tare", kilograms = 0.5 }, origin: "http://localhost")).StatusCode);
        var connect = new { action = "connect", port = "com3", printer = station.PrinterFile, baud = 9600, bits = 8, parity = "None", stop = "One" };
        // The port is sent in lower case; the diagnostics below report it as COM3.
        Assert.Equal(HttpStatusCode.OK, (await station.Send(HttpMethod.Post, "/api/connection", connect, origin: "http://localhost")).StatusCode);
        // Only the baud rate changes in this copy, so the 400 and its message come from the rate
        // of 1000 alone.
        var bad = await station.Send(HttpMethod.Post, "/api/connection", connect with { baud = 1000 }, origin: "http://localhost");
        Assert.Equal((HttpStatusCode.BadRequest, "Port, hız veya yazıcı ayarını kontrol edin."), (bad.StatusCode, (await Json(bad)).GetProperty("error").GetString()));
        // A non-local origin gets 403 even for a plain retry action.
        Assert.Equal(HttpStatusCode.Forbidden, (await station.Send(HttpMethod.Post, "/api/connection", new { action = "retry" }, origin: "http://evil.example")).StatusCode);
        // Reading diagnostics as another address gets 403; the GET below, from loopback with no
        // Origin, is answered.
        Assert.Equal(HttpStatusCode.Forbidden, (await station.Send(HttpMethod.Get, "/api/connection", remote: "192.0.2.7")).StatusCode);

        var diagnostics = await Json(await station.Send(HttpMethod.Get, "/api/connection"));
        var settings = diagnostics.GetProperty("settings");
        // Tare comes back as the 0.5 kg sent and the baud as the accepted 9600, so the rejected
        // 1000 did not replace the earlier connect.
        Assert.Equal(("COM3", 0.5, 9600), (settings.GetProperty("port").GetString(), settings.GetProperty("tare").GetDouble(), settings.GetProperty("baud").GetInt32()));
        // Cloud use is on because the Linked host was given a Central handler and so a connection
        // file.
        Assert.True(diagnostics.GetProperty("cloudEnabled").GetBoolean());
        Assert.True(diagnostics.GetProperty("cloud").GetProperty("online").GetBoolean());
    }

    [Fact]
    public async Task TerminalPairingPageShowsTheKeyAndTheListeningPort()
    {
        // Built without Central, so no connection file is written for this host.
        using var host = new StationHost();
        var client = host.CreateClient();
        var page = await client.GetStringAsync("/terminal");
        Assert.Contains($"\"key\":\"{host.Terminal.Key}\"", page);
        // Neither the boot placeholder nor a :5190 port may appear in the served page.
        Assert.DoesNotContain("/*BOOT*/", page);
        Assert.DoesNotContain(":5190", page);
        Assert.Equal("image/png", (await client.GetAsync("/terminal-pairing.png")).Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task NonLocalCallersReachOnlyTheTerminalApiAndTheApp()
    {
        using var host = new StationHost();
        var client = host.CreateClient();
        // Sends a GET as a non-loopback caller, with the terminal key unless key is false, and
        // returns only the status.
        async Task<HttpStatusCode> Remote(string url, bool key = true)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("X-Test-Remote", "192.0.2.7");
            if (key) request.Headers.Add("X-Cybevan-Key", host.Terminal.Key);
            return (await client.SendAsync(request)).StatusCode;
        }
        // A remote caller holding a valid key still can't open the stock page or the pairing page.
        Assert.Equal(HttpStatusCode.Forbidden, await Remote("/stok"));
        Assert.Equal(HttpStatusCode.Forbidden, await Remote("/terminal"));
        // The APK download is served to a remote caller with no key.
        Assert.Equal(HttpStatusCode.OK, await Remote("/terminal.apk", key: false));
        Assert.Equal(HttpStatusCode.OK, await Remote("/api/terminal/catalog"));
        // The catalog is open to remote callers only with the key; without it they get 401.
        Assert.Equal(HttpStatusCode.Unauthorized, await Remote("/api/terminal/catalog", key: false));
        // The state route gets 403 for a remote caller even with the key.
        Assert.Equal(HttpStatusCode.Forbidden, await Remote("/api/terminal/state"));
    }

    [Fact]
    public async Task TerminalCallsAreForwardedWhileTheLinkIsSet()
    {
        using var station = new Linked();
        var key = station.Host.Terminal.Key;
        // With the link set, the catalog answer comes from the test central server, which marks it
        // as forwarded.
        var catalog = await Json(await station.Send(HttpMethod.Get, "/api/terminal/catalog", key: key));
        Assert.Equal("catalog", catalog.GetProperty("forwarded").GetString());
        var scan = new TerminalService.Scan(Guid.NewGuid(), Station.Code + "01250", "T1");
        // The scan is forwarded and the central answer echoes the barcode it received.
        var forwarded = await Json(await station.Send(HttpMethod.Post, "/api/terminal/scans", scan, key: key));
        Assert.Equal(scan.Barcode, forwarded.GetProperty("received").GetProperty("barcode").GetString());
        // Forwarding does not widen access: state still gets 403 for a remote caller.
        Assert.Equal(HttpStatusCode.Forbidden, (await station.Send(HttpMethod.Get, "/api/terminal/state", key: key, remote: "192.0.2.7")).StatusCode);
        // Configuration stays local.
        Assert.Equal(HttpStatusCode.OK, (await station.Send(HttpMethod.Post, "/api/terminal/config", Station.Configuration(["Merkez", "Şube", "Yeni"]), key: key)).StatusCode);
        // The config call succeeded locally and no call with the config action reached the central
        // server.
        Assert.DoesNotContain(station.Central.Calls, c => c.Action == "config");

        // Replacing Answer makes only catalog calls fail with a network error; every other action
        // gets null from the handler.
        station.Central.Answer = (action, _) => action == "catalog" ? throw new HttpRequestException("kapalı") : null;
        var down = await station.Send(HttpMethod.Get, "/api/terminal/catalog", key: key);
        // The failed forward is reported as 503 with the unreachable-server message.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, down.StatusCode);
        Assert.Contains("Merkez sunucuya bağlanılamadı.", (await Json(down)).GetProperty("error").GetString());
    }
}
