/*
 * Serves a single endpoint, /api/local-label, for the station screen and picks the work from the
 * action query value. Every request must come from a loopback address and name a local Host. A
 * POST must also send JSON with an Origin that matches the request's own host. Read actions answer
 * from CloudStockService's cached shared state, while print-queue checks a job and hands it to
 * LabelBridgeService. Any exception thrown inside the actions is returned as a 409 with its
 * message.
 */
using System.Text.Json;

namespace BlazorApp1.Services;

public static class LocalProductionEndpoints
{
    // Sadece üretim bilgisayarındaki yerel ekran için loopback bağlantı denetimi yapılır.
    public static void MapLocalProduction(this WebApplication app)
    {
        app.MapMethods("/api/local-label", new[] { "GET", "POST" }, async (HttpContext ctx, CloudStockService cloud, LabelBridgeService bridge) =>
        {
            // Both the socket address and the Host header are checked, so a loopback connection
            // that names another host still gets 403. The list covers both the bracketed and the
            // bare IPv6 loopback forms.
            var ip = ctx.Connection.RemoteIpAddress; if (ip is null || !System.Net.IPAddress.IsLoopback(ip) || !new[] { "localhost", "127.0.0.1", "[::1]", "::1" }.Contains(ctx.Request.Host.Host)) return Results.Json(new { error = "Bu ekran yalnızca üretim bilgisayarında açılabilir." }, statusCode: 403);
            if (ctx.Request.Method == "POST")
            {
                var origin = ctx.Request.Headers.Origin.ToString();
                if (ctx.Request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) != true) return Results.Json(new { error = "JSON gerekli." }, statusCode: 415);
                // A missing or relative Origin fails TryCreate and is refused. Authority compares
                // host and port, so a page served from another local port is rejected.
                if (!Uri.TryCreate(origin, UriKind.Absolute, out var originUri) || !Uri.TryCreate($"{ctx.Request.Scheme}://{ctx.Request.Host}", UriKind.Absolute, out var hostUri) || originUri.Authority != hostUri.Authority) return Results.Json(new { error = "Yerel ekran doğrulanamadı." }, statusCode: 403);
            }
            var action = ctx.Request.Query["action"].ToString();
            try
            {
                if (action == "me") return Results.Json(new { role = "production", username = "Yerel üretim istasyonu", csrf = "local-only" });
                if (action == "label-state") {
                    // The cache must already hold a JSON object. Until it does, the screen gets a
                    // 503 with the last sync error appended.
                    var state = cloud.Cache; if (state.ValueKind != JsonValueKind.Object) return Results.Json(new { error = "Ortak şablonlar hazırlanıyor. İlk açılışta sunucu bağlantısı gerekir. " + cloud.LastError }, statusCode: 503);
                    var templates = state.GetProperty("templates"); if (!templates.EnumerateArray().Any()) return Results.Json(new { error = "Üretime başlamadan önce admin panelinde etiket şablonlarını kaydedin." }, statusCode: 503);
                    var localJobs = bridge.LocalJobs().Select(j => {
                        string id = j.GetProperty("id").GetString()!, device = j.GetProperty("device").GetString()!, status = j.GetProperty("status").GetString()!, barcode = j.GetProperty("barcode").GetString()!;
                        long created = j.GetProperty("created").GetInt64();
                        // A sent job's message is replaced only once the cloud no longer lists its
                        // id as pending. Otherwise the bridge's own message is kept.
                        string message = status == "sent" && !cloud.IsPending(id) ? "Etiket gönderildi · Merkez stok kaydedildi." : j.GetProperty("message").GetString()!;
                        return new { id, device, status, barcode, created, message };
                    });
                    return Results.Json(new { templates, warehouses = state.GetProperty("warehouses"), products = state.GetProperty("products"), devices = new object[] { bridge.Snapshot(cloud.DeviceId) }, jobs = localJobs, csrf = "local-only", pending = cloud.PendingCount, error = cloud.LastError });
                }
                // Unlike label-state, this action does not check the cache kind, so reading a
                // non-object ends in the 409 handler.
                if (action == "catalog") { var state = cloud.Cache; return Results.Json(new { products = state.GetProperty("products"), warehouses = state.GetProperty("warehouses") }); }
                if (action == "print-queue" && ctx.Request.Method == "POST") {
                    // The id must parse as a GUID and the device must equal this station's
                    // DeviceId before the payload is read.
                    using var body = await JsonDocument.ParseAsync(ctx.Request.Body); var job = body.RootElement; if (!Guid.TryParse(job.GetProperty("id").GetString(), out _) || job.GetProperty("device").GetString() != cloud.DeviceId) return Results.Json(new { error = "Baskı bilgisayarı/kimliği geçersiz." }, statusCode: 400);
                    var payload = job.GetProperty("payload"); var code = payload.GetProperty("code").GetString() ?? ""; var product = payload.GetProperty("product").GetString() ?? ""; var warehouse = payload.GetProperty("warehouse").GetString() ?? ""; var grams = payload.GetProperty("grams").GetInt32();
                    // The code must be 1 to 64 ASCII digits and the product non-blank and at most
                    // 160 UTF-8 bytes. Grams must be 0 to 99999, or up to 9999999 when
                    // payload.manual is true. The warehouse must equal one cached warehouse
                    // string. Example: grams 150000 passes only when manual is true.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(code, "^[0-9]{1,64}$") || string.IsNullOrWhiteSpace(product) || System.Text.Encoding.UTF8.GetByteCount(product) > 160 || grams < 0 || grams > (payload.TryGetProperty("manual", out var manual) && manual.GetBoolean() ? 9999999 : 99999) || !cloud.Cache.GetProperty("warehouses").EnumerateArray().Any(w => w.GetString() == warehouse)) return Results.Json(new { error = "Ürün, ana barkod, kilo veya depo geçersiz." }, statusCode: 400);
                    return Results.Json(await bridge.PrintLocal(job.GetProperty("id").GetString(), payload));
                }
                // Any other action, including print-queue sent as GET, is refused.
                return Results.Json(new { error = "Şablon düzenleme merkezdeki admin panelinden yapılır." }, statusCode: 403);
            }
            catch (Exception ex) { return Results.Json(new { error = ex.Message }, statusCode: 409); }
        });
    }
}
