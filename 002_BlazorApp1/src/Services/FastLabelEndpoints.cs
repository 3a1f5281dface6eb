/*
 * Lets listed shop websites, opened in a browser on this machine, read device state and print
 * weighed labels. Each request passes the same loopback check as the settings endpoint and must
 * carry an allow-listed Origin. It then gets CORS headers, and preflight ends there. Every other
 * request must name this machine's device id in the query. GET merges bridge and scale snapshots
 * and can look up one job. POST checks a label payload, prints it through the bridge, and confirms
 * the result by finding the job again in the local job list.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BlazorApp1.Services;

public static class FastLabelEndpoints
{
    /// <summary>
    /// Matching is on the whole Origin string, ignoring case, so an origin with a port or a
    /// different host is refused. A missing Origin becomes an empty string and is refused too.
    /// </summary>
    private static readonly HashSet<string> Origins = new(StringComparer.OrdinalIgnoreCase)
    {
        "https://shop.example",
        "https://www.shop.example",
        "https://shop-intl.example",
        "https://www.shop-intl.example",
    };

    public static void MapFastLabels(this WebApplication app)
    {
        app.MapMethods("/api/fast-label", ["GET", "POST", "OPTIONS"],
            async (HttpContext ctx, CloudStockService cloud, LabelBridgeService bridge) =>
            {
                if (ctx.Connection.RemoteIpAddress is not { } ip || !System.Net.IPAddress.IsLoopback(ip) ||
                    !new[] { "localhost", "127.0.0.1", "[::1]", "::1" }.Contains(ctx.Request.Host.Host))
                    return Results.Json(new { error = "Yalnızca bu bilgisayarda kullanılabilir." }, statusCode: 403);
                var origin = ctx.Request.Headers.Origin.ToString();
                if (!Origins.Contains(origin)) return Results.Json(new { error = "Site doğrulanamadı." }, statusCode: 403);
                // The matched origin is echoed rather than "*", and Vary: Origin keeps cached
                // replies separate per site. The private-network header answers browser preflights
                // that ask before a public page reaches a local address.
                ctx.Response.Headers["Access-Control-Allow-Origin"] = origin;
                ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
                ctx.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
                ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
                ctx.Response.Headers["Vary"] = "Origin";
                ctx.Response.Headers.CacheControl = "no-store";
                // Preflight returns 204 before the device check, so the headers above are all it
                // needs.
                if (ctx.Request.Method == "OPTIONS") return Results.NoContent();
                // A missing device parameter never equals the id and gets 409.
                if (ctx.Request.Query["device"] != cloud.DeviceId) return Results.Json(new { error = "Seçilen etiket bilgisayarı farklı." }, statusCode: 409);
                if (ctx.Request.Method == "GET")
                {
                    // Both snapshots go through JSON into dictionaries so their keys can be merged
                    // into one object. Scale keys overwrite any same-named state keys.
                    var state = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(bridge.Snapshot(cloud.DeviceId)))!;
                    foreach (var item in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(bridge.ScaleSnapshot()))!) state[item.Key] = item.Value;
                    var jobId = ctx.Request.Query["job"].ToString();
                    // FirstOrDefault on the JsonElement struct yields a default element whose
                    // ValueKind is Undefined. The reply turns that into a null job.
                    var job = bridge.LocalJobs().FirstOrDefault(j => j.GetProperty("id").GetString() == jobId);
                    return Results.Json(new { version = "3.8.2", serverNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                        device = state, job = job.ValueKind == JsonValueKind.Undefined ? null : (object)job });
                }
                if (ctx.Request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) != true ||
                    ctx.Request.ContentLength > 1_500_000)
                    return Results.Json(new { error = "Geçerli etiket isteği gerekli." }, statusCode: 400);
                try
                {
                    using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
                    var root = doc.RootElement;
                    var id = root.GetProperty("id").GetString() ?? "";
                    var payload = root.GetProperty("payload");
                    // The id must parse as a GUID, and the body's device must match as well as the
                    // query's.
                    if (!Guid.TryParse(id, out _) || root.GetProperty("device").GetString() != cloud.DeviceId)
                        return Results.Json(new { error = "Baskı kimliği geçersiz." }, statusCode: 400);
                    var code = payload.GetProperty("code").GetString() ?? "";
                    var grams = payload.GetProperty("grams").GetInt32();
                    var product = payload.GetProperty("product").GetString() ?? "";
                    var warehouse = payload.GetProperty("warehouse").GetString() ?? "";
                    // "manual" is optional and defaults to false. It raises the gram limit from
                    // 99,999 to 9,999,999, so 150000 grams passes only when manual is true.
                    var manual = payload.TryGetProperty("manual", out var manualProp) && manualProp.GetBoolean();
                    var cache = cloud.Cache;
                    // Product length counts UTF-8 bytes, so letters outside ASCII use up more than
                    // one of the 160. The warehouse must appear in the cached "warehouses" array,
                    // and if the cloud cache is not yet an object, every print is refused.
                    if (!Regex.IsMatch(code, "^[0-9]{1,64}$") || string.IsNullOrWhiteSpace(product) ||
                        System.Text.Encoding.UTF8.GetByteCount(product) > 160 || grams < 0 ||
                        grams > (manual ? 9_999_999 : 99_999) ||
                        cache.ValueKind != JsonValueKind.Object ||
                        !cache.GetProperty("warehouses").EnumerateArray().Any(w => w.GetString() == warehouse))
                        return Results.Json(new { error = "Ürün, depo ve kilogramı kontrol edin." }, statusCode: 400);
                    // The whole payload is handed over as received, including fields not checked
                    // above.
                    await bridge.PrintLocal(id, payload);
                    // Success is judged by finding the job afterwards, not by PrintLocal
                    // returning. If no job is found, the 409 asks staff to look at the physical
                    // label.
                    var job = bridge.LocalJobs().FirstOrDefault(j => j.GetProperty("id").GetString() == id);
                    if (job.ValueKind == JsonValueKind.Undefined)
                        return Results.Json(new { error = "Baskı sonucu doğrulanamadı; fiziksel etiketi kontrol edin." }, statusCode: 409);
                    return Results.Json(new { saved = true, job, barcode = job.GetProperty("barcode").GetString() });
                }
                catch (Exception ex) { return Results.Json(new { error = ex.Message }, statusCode: 409); }
            });
    }
}
