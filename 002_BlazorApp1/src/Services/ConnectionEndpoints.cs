/*
 * Maps one loopback-only endpoint that both reports workstation state and changes connection
 * settings. Every request must come from a loopback address with a local Host name. A POST must
 * also be JSON from a page on this same scheme and host, and its "action" field picks reconnect,
 * tare or new connection settings on the bridge service. A GET returns one snapshot built from the
 * cloud, bridge and scale services.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BlazorApp1.Services;

public static class ConnectionEndpoints
{
    public static void MapConnectionDiagnostics(this WebApplication app)
    {
        app.MapMethods("/api/connection", ["GET", "POST"], async (HttpContext ctx, CloudStockService cloud, LabelBridgeService bridge, ScaleService scale ) =>
        {
            // Both tests must pass: a loopback remote address alone is not enough when the Host
            // header names anything other than the four local spellings.
            if (ctx.Connection.RemoteIpAddress is not { } ip || !IPAddress.IsLoopback(ip) ||
                !new[] { "localhost", "127.0.0.1", "[::1]", "::1" }.Contains(ctx.Request.Host.Host))
                return Results.Json(new { error = "Bu ayarlar yalnızca bağlı bilgisayarda açılabilir." }, statusCode: 403);

            ctx.Response.Headers.CacheControl = "no-store";
            if (ctx.Request.Method == "POST")
            {
                if (ctx.Request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) != true ||
                    !Uri.TryCreate(ctx.Request.Headers.Origin, UriKind.Absolute, out var origin) ||
                    origin.Scheme != ctx.Request.Scheme || origin.Authority != ctx.Request.Host.Value)
                    return Results.Json(new { error = "Yerel bağlantı doğrulanamadı." }, statusCode: 403);
                // A missing property, a wrong JSON type or malformed JSON throws inside this block
                // and comes back as 400 carrying the exception message.
                try
                {
                    using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
                    var root = doc.RootElement;
                    var action = root.GetProperty("action").GetString() ?? "";
                    if (action == "retry") bridge.Reconnect();
                    else if (action == "tare") bridge.SetTare(root.GetProperty("kilograms").GetDouble());
                    else if (action == "connect")
                    {
                        // Settings are read first so the stored tare passes through unchanged;
                        // "connect" never alters tare.
                        var current = bridge.CurrentSettings();
                        var port = root.GetProperty("port").GetString()?.Trim() ?? "";
                        var printer = root.GetProperty("printer").GetString()?.Trim() ?? "";
                        var bits = root.GetProperty("bits").GetInt32();
                        var parity = root.GetProperty("parity").GetString() ?? "None";
                        var stop = root.GetProperty("stop").GetString() ?? "One";
                        // Because && binds tighter than ||, the COM pattern is checked only for a
                        // non-empty port, and an empty port is accepted. Parity and stop names are
                        // case-sensitive, and printer is measured after trimming. For example,
                        // "com12" passes and is saved as "COM12".
                        bool Invalid() => port.Length > 0 && !Regex.IsMatch(port, "^COM[1-9][0-9]{0,3}$", RegexOptions.IgnoreCase) ||
                            !new[] { 0, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 }.Contains(root.GetProperty("baud").GetInt32()) ||
                            bits is not (7 or 8) || !new[] { "None", "Even", "Odd" }.Contains(parity) ||
                            !new[] { "One", "Two" }.Contains(stop) || string.IsNullOrWhiteSpace(printer) || printer.Length > 500;
                        if (Invalid()) return Results.Json(new { error = "Port, hız veya yazıcı ayarını kontrol edin." }, statusCode: 400);
                        bridge.UpdateConnection(printer, port.ToUpperInvariant(), current.Tare, root.GetProperty("baud").GetInt32(),
                            bits, parity, stop);
                    }
                    else return Results.Json(new { error = "Geçersiz işlem." }, statusCode: 400);
                    // All three actions give the same reply; the caller must GET again to see the
                    // effect.
                    return Results.Json(new { saved = true });
                }
                catch (Exception ex) { return Results.Json(new { error = ex.Message }, statusCode: 400); }
            }
            // Only GET reaches this point, because every POST branch returns. The settings keys
            // match the names a "connect" POST expects, except tare, which is set only through the
            // "tare" action.
            var s = bridge.CurrentSettings();
            return Results.Json(new
            {
                version = "3.8.2",
                directory = AppContext.BaseDirectory,
                machine = Environment.MachineName,
                device = cloud.DeviceId,
                cloudEnabled = cloud.Enabled,
                cloud = bridge.ConnectionStatus(),
                retryAt = cloud.RetryAt,
                syncError = cloud.LastError,
                batch = cloud.BatchSnapshot(),
                ports = scale.PortNames(),
                scale = scale.Diagnostics(),
                weight = bridge.ScaleSnapshot(),
                settings = new { printer = s.Printer, port = s.Port, baud = s.BaudRate, bits = s.DataBits, parity = s.Parity, stop = s.StopBits, tare = s.Tare }
            });
        });
    }
}
