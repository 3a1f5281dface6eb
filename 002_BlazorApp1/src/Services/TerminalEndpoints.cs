/*
 * Guards and serves the terminal web endpoints through two middleware steps that run in order
 * before the mapped routes. The first refuses non-local callers everywhere except the terminal API
 * and the app download, and requires a valid pairing key header for the terminal API. The second,
 * when the cloud service is enabled, passes most terminal actions to the central server and skips
 * the local handlers. Otherwise the local handlers call TerminalService and turn its exceptions
 * into HTTP status codes.
 */
using System.Net;
using System.Text.Json;

namespace BlazorApp1.Services;

public static class TerminalEndpoints
{
    /// <summary>
    /// A connection with no remote address counts as local, just like a loopback address.
    /// </summary>
    public static bool IsLocal(HttpContext ctx)
        => ctx.Connection.RemoteIpAddress == null || IPAddress.IsLoopback(ctx.Connection.RemoteIpAddress);

    public static void MapTerminal(this WebApplication app)
    {
        app.Use(async (ctx, next) =>
        {
            if (!IsLocal(ctx) && !ctx.Request.Path.StartsWithSegments("/api/terminal") && ctx.Request.Path != "/terminal.apk")
            {
                ctx.Response.StatusCode = 403;
                return;
            }
            if (ctx.Request.Path.StartsWithSegments("/api/terminal"))
            {
                var auth = ctx.RequestServices.GetRequiredService<TerminalService>();
                // Every terminal API call needs the key header, including state and config, which
                // are later refused to non-local callers anyway.
                if (!auth.Authenticate(ctx.Request.Headers["X-Cybevan-Key"].ToString()))
                {
                    ctx.Response.StatusCode = 401;
                    await ctx.Response.WriteAsJsonAsync(new { error = "Bağlantı anahtarı geçersiz." });
                    return;
                }
            }
            await next();
        });

        app.Use(async (ctx, next) =>
        {
            var cloud = ctx.RequestServices.GetRequiredService<CloudStockService>();
            // Takes the path after the prefix, e.g. "/api/terminal/resolve" gives "resolve";
            // config is not in the forwarded list, so it is always handled locally.
            var action = ctx.Request.Path.Value?.Replace("/api/terminal/", "");
            if (cloud.Enabled && ctx.Request.Path.StartsWithSegments("/api/terminal") && action is "catalog" or "resolve" or "state" or "movements" or "scans" or "undo")
            {
                // State stays local-only even when forwarding, which matches the check in the
                // local handler.
                if (action == "state" && !IsLocal(ctx)) { ctx.Response.StatusCode = 403; return; }
                try
                {
                    // A failed sync with the server is ignored, so forwarding is still tried.
                    try { await cloud.Sync(); } catch (IOException) { }
                    var body = ctx.Request.Method == "POST" ? await new StreamReader(ctx.Request.Body).ReadToEndAsync() : null;
                    // For a barcode "A B", the forwarded action becomes "resolve&barcode=A%20B";
                    // other actions carry no query.
                    var query = action == "resolve" ? "&barcode=" + Uri.EscapeDataString(ctx.Request.Query["barcode"].ToString()) : "";
                    using var response = await cloud.Forward(action + query, body);
                    // The server's status and body are passed through unchanged, and the content
                    // type is always set to JSON.
                    ctx.Response.StatusCode = (int)response.StatusCode;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    await response.Content.CopyToAsync(ctx.Response.Body);
                }
                catch (Exception)
                {
                    ctx.Response.StatusCode = 503;
                    await ctx.Response.WriteAsJsonAsync(new { error = "Merkez sunucuya bağlanılamadı. İşlem cihazda bekleyecek." });
                }
                return;
            }
            await next();
        });

        app.MapGet("/api/terminal/catalog", (TerminalService svc) => svc.Catalog());
        app.MapPost("/api/terminal/undo", (TerminalService.UndoRequest request, TerminalService svc) =>
        {
            try { return Results.Ok(new { entry = svc.Undo(request) }); }
            catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
            catch (InvalidOperationException e) { return Results.Conflict(new { error = e.Message }); }
            catch (IOException) { return Results.Json(new { error = "Geri alma kaydedilemedi. Yeniden gönderilebilir." }, statusCode: 503); }
        });
        app.MapPost("/api/terminal/scans", (TerminalService.Scan request, TerminalService svc) =>
        {
            try { return Results.Ok(new { scan = svc.RecordScan(request) }); }
            catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
            catch (InvalidOperationException e) { return Results.Conflict(new { error = e.Message }); }
            catch (IOException) { return Results.Json(new { error = "Okutma diske kaydedilemedi. Yeniden gönderilebilir." }, statusCode: 503); }
        });
        app.MapGet("/api/terminal/state", (HttpContext ctx, TerminalService svc) =>
            IsLocal(ctx) ? Results.Ok(svc.Snapshot()) : Results.StatusCode(403));
        app.MapPost("/api/terminal/movements", (TerminalService.Movement request, TerminalService svc) =>
        {
            try { return Results.Ok(new { entry = svc.Record(request) }); }
            catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
            catch (InvalidOperationException e) { return Results.Conflict(new { error = e.Message }); }
            catch (IOException) { return Results.Json(new { error = "İşlem diske kaydedilemedi. Yeniden gönderilebilir." }, statusCode: 503); }
        });
        app.MapPost("/api/terminal/config", (HttpContext ctx, TerminalService.Configuration request, TerminalService svc) =>
        {
            if (!IsLocal(ctx)) return Results.StatusCode(403);
            try { svc.Configure(request); return Results.Ok(new { saved = true }); }
            catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        });

        app.MapGet("/terminal", (HttpContext ctx, TerminalService svc) =>
        {
            if (!IsLocal(ctx)) return Results.StatusCode(403);
            var path = Path.Combine(AppContext.BaseDirectory, "terminal-dashboard.html");
            // Lists this host's non-loopback IPv4 addresses as URLs on port 5121, the port the
            // program listens on.
            var urls = Dns.GetHostAddresses(Dns.GetHostName()).Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)).Select(a => $"http://{a}:5121").ToArray();
            var addressFile = Path.Combine(AppContext.BaseDirectory, "terminal-address.txt");
            // An address from the file is put first, and Distinct drops it from the list if it is
            // also detected.
            if (File.Exists(addressFile)) urls = new[] { File.ReadAllText(addressFile).Trim() }.Concat(urls).Distinct().ToArray();
            var boot = JsonSerializer.Serialize(new { key = svc.Key, addresses = urls });
            // The JSON with the key and the addresses replaces the placeholder in the page, so the
            // dashboard needs no further request to get them.
            return Results.Content(File.ReadAllText(path).Replace("/*BOOT*/{}", boot), "text/html; charset=utf-8");
        });
        app.MapGet("/terminal-pairing.png", (HttpContext ctx) => IsLocal(ctx) ? Results.File(Path.Combine(AppContext.BaseDirectory, "terminal-pairing.png"), "image/png") : Results.StatusCode(403));
        // This download needs no key, because the first middleware lets it through for any caller.
        app.MapGet("/terminal.apk", () => Results.File(Path.Combine(AppContext.BaseDirectory, "Cybevan-Terminal.apk"), "application/vnd.android.package-archive", "Cybevan-Terminal.apk"));
    }
}
