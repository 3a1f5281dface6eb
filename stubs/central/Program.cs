/*
 * Stand-in central server, for running the station on a machine without the real one. It is a
 * plain stand-in, not a rebuild: it serves the actions the station calls over HTTPS on loopback,
 * with a self-signed certificate made at every start, and checks the X-Cybevan-Key header.
 *   number-pool       numbers in sequence; the same request id gets the same numbers again
 *   production-batch  accepts every row id and answers the shared state from shared-state.json
 *   printer-poll      hands out, once each, the job or tare command files dropped into inbox/
 *                     ({"id":…,"payload":{…}} or {"id":…,"tare":500} in grams) and keeps the
 *                     results the station reports
 *   catalog, resolve, state, movements, scans, undo
 *                     answered with what the stand-in received
 * Every call is appended to received.jsonl. Its folder (default: central-stub in the temp folder,
 * else the first argument) also gets central-cert.pem, to trust for the station's run, and a
 * ready cloud-connection.json for the station.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

var folder = Path.GetFullPath(args.FirstOrDefault(a => !a.StartsWith("--")) ?? Path.Combine(Path.GetTempPath(), "central-stub"));
var port = int.TryParse(Environment.GetEnvironmentVariable("CENTRAL_STUB_PORT"), out var p) ? p : 5443;
var inbox = Directory.CreateDirectory(Path.Combine(folder, "inbox")).FullName;
var handedOut = Directory.CreateDirectory(Path.Combine(folder, "handed-out")).FullName;
var statePath = Path.Combine(folder, "pools.json");
var sharedPath = Path.Combine(AppContext.BaseDirectory, "shared-state.json");

// The key stays across restarts, so the station's connection file keeps working.
var connectionPath = Path.Combine(folder, "cloud-connection.json");
var key = File.Exists(connectionPath)
    ? JsonNode.Parse(File.ReadAllText(connectionPath))!["key"]!.GetValue<string>()
    : Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
File.WriteAllText(connectionPath, JsonSerializer.Serialize(new { url = $"https://127.0.0.1:{port}/api", key }));

using var rsa = RSA.Create(2048);
var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost"); names.AddIpAddress(IPAddress.Loopback);
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
File.WriteAllText(Path.Combine(folder, "central-cert.pem"), certificate.ExportCertificatePem());
var serving = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(serving)));
var app = builder.Build();
var gate = new object();

app.MapMethods("/api", ["GET", "POST"], async (HttpContext ctx) =>
{
    var action = ctx.Request.Query["action"].ToString();
    var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    var body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    lock (gate) File.AppendAllText(Path.Combine(folder, "received.jsonl"),
        JsonSerializer.Serialize(new { at = DateTimeOffset.UtcNow, action, query = ctx.Request.QueryString.Value, body }) + "\n");
    if (ctx.Request.Headers["X-Cybevan-Key"] != key) return Results.Json(new { error = "Anahtar geçersiz." }, statusCode: 401);

    switch (action)
    {
        case "number-pool":
            lock (gate)
            {
                var pools = File.Exists(statePath) ? JsonNode.Parse(File.ReadAllText(statePath))!.AsObject() : new JsonObject { ["next"] = 1L };
                var id = body?["id"]?.GetValue<string>() ?? "";
                if (pools[id] is null)
                {
                    var next = pools["next"]!.GetValue<long>();
                    pools[id] = new JsonArray([.. Enumerable.Range(0, 120).Select(i => JsonValue.Create(Ean13(next + i)))]);
                    pools["next"] = next + 120;
                    File.WriteAllText(statePath, pools.ToJsonString());
                }
                return Results.Json(new { numbers = pools[id] });
            }
        case "production-batch":
            var shared = JsonNode.Parse(File.ReadAllText(sharedPath))!.AsObject();
            shared["accepted"] = new JsonArray([.. new[] { "rows", "legacy" }
                .SelectMany(list => body?[list]?.AsArray() ?? [])
                .Select(row => JsonValue.Create(row!["id"]!.GetValue<string>()))]);
            return Results.Json(shared);
        case "printer-poll":
            lock (gate)
            {
                var file = Directory.GetFiles(inbox, "*.json").Order().FirstOrDefault();
                if (file is null) return Results.Json(new { });
                var item = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
                File.Move(file, Path.Combine(handedOut, Path.GetFileName(file)), true);
                if (item["tare"] is not null) return Results.Json(new { tareCommand = item });
                // The station reads the payload as a JSON string.
                if (item["payload"] is JsonObject payload) item["payload"] = payload.ToJsonString();
                return Results.Json(new { job = item });
            }
        case "catalog" or "resolve" or "state" or "movements" or "scans" or "undo":
            return Results.Json(new { action, query = ctx.Request.QueryString.Value, received = body });
        default:
            return Results.Json(new { error = "Bilinmeyen işlem: " + action }, statusCode: 400);
    }
});

Console.WriteLine($"Merkez stand-in https://127.0.0.1:{port}/api · klasör {folder}");
app.Run();

// A 13-digit number starting 29 with its EAN-13 check digit.
static string Ean13(long serial)
{
    var digits = "29" + serial.ToString("D10");
    var sum = digits.Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
    return digits + (10 - sum % 10) % 10;
}
