/*
 * Sets up the web host on port 5121 across all interfaces, a single TerminalService over the data
 * folder, response headers added to every reply, and the Blazor pages plus a small JSON API. Every
 * API route except login needs a fixed X-App-Request value and the terminal key in X-Terminal-Key,
 * both checked by Authorized. Service errors become HTTP codes: ArgumentException gives 400 and
 * InvalidOperationException gives 409, each with the message as error.
 */
using BlazorApp1.Components;
using BlazorApp1.Services;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://0.0.0.0:5121");
// Add services to the container.
builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents();

// A singleton, so every request and circuit shares one lock and one in-memory state.
builder.Services.AddSingleton(_ => new TerminalService(Path.Combine(builder.Environment.ContentRootPath, "data")));
builder.Services.AddSingleton<ScaleService>();
builder.Services.AddSingleton<CloudStockService>();
builder.Services.AddSingleton<BarcodeService>();
// One bridge instance serves the pages and endpoints and runs as the background poll loop.
builder.Services.AddSingleton<LabelBridgeService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<LabelBridgeService>());

var app = builder.Build();

app.UseExceptionHandler("/Error", createScopeForErrors: true);
// Headers are added before later middleware runs, so pages and API results alike carry them;
// no-store keeps responses out of caches.
app.Use((context, next) =>
{
    var headers = context.Response.Headers;
    headers["Content-Security-Policy"] = "default-src 'self'; script-src 'self'; style-src 'self'; style-src-attr 'unsafe-inline'; img-src 'self' data:; font-src 'self'; connect-src 'self' ws: wss:; frame-ancestors 'none'; base-uri 'none'; form-action 'none'";
    headers["X-Content-Type-Options"] = "nosniff";
    headers["X-Frame-Options"] = "DENY";
    headers["Referrer-Policy"] = "strict-origin-when-cross-origin";
    headers["Cache-Control"] = "no-store";
    return next();
});

app.UseHttpsRedirection();

app.UseAntiforgery();

// The terminal guards run before every route below; catalog, scans and movements are
// MapTerminal's.
app.MapTerminal();
app.MapConnectionDiagnostics();
app.MapFastLabels();
app.MapLocalProduction();

app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode();

// Only a JSON object with a string key property is checked. Any other body shape gets 401, not
// 400.
app.MapPost("/api/terminal/login", (JsonElement body, TerminalService store) =>
    body.ValueKind == JsonValueKind.Object && body.TryGetProperty("key", out var key) && key.ValueKind == JsonValueKind.String && store.Authenticate(key.GetString()!)
        ? Results.Ok() : Results.Unauthorized());

app.MapGet("/api/terminal", (HttpRequest request, TerminalService store) => Authorized(request, store) ? Results.Ok(store.Snapshot()) : Results.Unauthorized());
app.MapPost("/api/terminal/movements/undo", (HttpRequest request, TerminalService.UndoRequest undo, TerminalService store) =>
{
    try { return Authorized(request, store) ? Results.Ok(store.Undo(undo)) : Results.Unauthorized(); }
    catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
});

app.MapPut("/api/terminal/configuration", (HttpRequest request, TerminalService.Configuration configuration, TerminalService store) =>
{
    // A successful change answers with the refreshed catalog, including alias rows.
    try { if (!Authorized(request, store)) return Results.Unauthorized(); store.Configure(configuration); return Results.Ok(store.Catalog()); }
    catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
    catch (InvalidOperationException ex) { return Results.Conflict(new { error = ex.Message }); }
});

// Both headers must match exactly. A missing key header becomes an empty string, which
// Authenticate rejects.
bool Authorized(HttpRequest request, TerminalService store) =>
    string.Equals(request.Headers["X-App-Request"], "barkod-terminal", StringComparison.Ordinal) &&
    store.Authenticate(request.Headers["X-Terminal-Key"].ToString());

app.Run();
