/*
 * Keeps per-product barcode number pools, a durable queue of printed packages and a list of used
 * print ids in files under a terminal-data folder, and exchanges them with a cloud server over
 * HTTPS. Reserve hands out the next number from a pool. Prepare records a package as printing
 * before its label goes out, and Mark or Printed settles its status afterwards. Sync sends settled
 * rows in batches, drops the ones the server accepted, stores the reply as the cache and then tops
 * up one low pool through Refill. Forward pauses every server call after a 403 or 429.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BlazorApp1.Services;

/// <summary>Numara havuzlarını ve basılan paketlerin bekleme kuyruğunu yerel dosyalarda tutar ve bulut sunucusuyla toplu olarak eşitler.</summary>
public sealed class CloudStockService : IDisposable
{
    public sealed class Connection { public string Url { get; set; } = ""; public string Key { get; set; } = ""; }
    /// <summary>
    /// One queued print. PrintStatus starts as uncertain and becomes printing, sent or any status
    /// passed to Mark, while PrintedAt is fixed when the record is created.
    /// </summary>
    public sealed record Package(string Id, string Barcode, int Grams) { public string Code { get; init; } = ""; public string PrintedEan { get; init; } = ""; public string Product { get; init; } = ""; public string Warehouse { get; init; } = ""; public string PrintStatus { get; init; } = "uncertain"; public string PrintedAt { get; init; } = DateTimeOffset.UtcNow.ToString("O"); }
    /// <summary>
    /// Numbers are handed out in order from index Used. Request is the id sent to the server for
    /// this set of numbers and NextRequest the id for a top-up, and both are kept on disk so a
    /// retried request reuses the same id.
    /// </summary>
    public sealed class Pool { public List<string> Numbers { get; set; } = []; public int Used { get; set; } public string Request { get; set; } = Guid.NewGuid().ToString(); public string NextRequest { get; set; } = ""; }
    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// gate guards the pending queue, the print ids, the cache and the batch fields. requestGate
    /// lets only one Sync run at a time, and poolGate serialises every change to pools.
    /// </summary>
    private readonly object gate = new();
    private readonly SemaphoreSlim requestGate = new(1, 1), poolGate = new(1, 1);
    private readonly Connection connection;
    private readonly HttpClient client;
    private readonly string dir;
    /// <summary>
    /// Counts consecutive failed syncs and sets the backoff in Sync.
    /// </summary>
    private int failures;
    public string LastError { get; private set; } = "";
    private bool syncInProgress;
    private long lastBatchAt;
    private int lastBatchCount;
    private JsonElement cache;
    /// <summary>
    /// nextSync is the earliest time Sync will run again. pausedUntil is set by Forward after a 403
    /// or 429 and blocks every call until it passes.
    /// </summary>
    private DateTimeOffset nextSync = DateTimeOffset.MinValue, pausedUntil = DateTimeOffset.MinValue;
    private readonly Dictionary<string, Pool> pools;
    private readonly string device;
    /// <summary>
    /// pendingIds mirrors the ids in cloud-pending.json and is rebuilt by every Save. printIds
    /// holds every id ever passed to Prepare, loaded from print-ids.txt.
    /// </summary>
    private readonly HashSet<string> pendingIds = [], printIds = [];
    /// <summary>
    /// Held open with no sharing for the service's lifetime, so a second instance on the same
    /// folder fails in the constructor when it opens this file.
    /// </summary>
    private readonly FileStream instanceLock;
    /// <summary>
    /// Unix seconds at which the server pause ends, or 0 when there is no pause.
    /// </summary>
    public long RetryAt => pausedUntil > DateTimeOffset.UtcNow ? pausedUntil.ToUnixTimeSeconds() : 0;
    /// <summary>
    /// The next Sync can then run at once, though an active server pause still holds it back.
    /// </summary>
    public void RequestReconnect() { lock (gate) nextSync = DateTimeOffset.MinValue; }
    public bool Enabled => connection.Url.StartsWith("https://", StringComparison.Ordinal) && connection.Key.Length >= 32;
    private static bool UsableConnection(Connection? value) => value is not null && value.Url.StartsWith("https://", StringComparison.Ordinal) && value.Key.Length >= 32;
    public string DeviceId => device;
    public int PendingCount { get { lock (gate) return pendingIds.Count; } }
    public JsonElement Cache { get { lock (gate) return cache; } }
    public bool IsPending(string id) { lock (gate) return pendingIds.Contains(id); }
    public bool HasPrintId(string id) { lock (gate) return printIds.Contains(id); }
    /// <summary>
    /// Rows still printing are not counted because Sync does not send them. The wait runs to the
    /// later of nextSync and pausedUntil, is rounded up and clamped to 0..86400, so a resume 42.3 s
    /// away shows 43, and it shows 0 when nothing is waiting.
    /// </summary>
    public object BatchSnapshot()
    {
        lock (gate)
        {
            var waitingCount = Pending().Count(p => p.PrintStatus != "printing");
            var resumeAt = nextSync > pausedUntil ? nextSync : pausedUntil;
            return new
            {
                pending = waitingCount,
                seconds = waitingCount == 0 ? 0 : (int)Math.Clamp(Math.Ceiling((resumeAt - DateTimeOffset.UtcNow).TotalSeconds), 0, 86400),
                sending = Volatile.Read(ref syncInProgress),
                error = LastError,
                lastAt = lastBatchAt,
                lastCount = lastBatchCount
            };
        }
    }
    public CloudStockService() : this(null, null) { }
    /// <summary>
    /// The folder and the instance lock come first. Then the connection is read from
    /// cloud-connection.json, falling back to merkez-baglantisi.json when the first is not usable,
    /// followed by the device id, pools, cache, print ids and queue.
    /// </summary>
    public CloudStockService(HttpMessageHandler? handler, string? rootDirectory)
    {
        var root = rootDirectory ?? AppContext.BaseDirectory;
        dir = Path.Combine(root, "terminal-data");
        client = handler is null ? new() : new(handler);
        client.Timeout = TimeSpan.FromSeconds(12);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Cybevan-Connection/3.6");
        Directory.CreateDirectory(dir);
        instanceLock = new FileStream(Path.Combine(dir, "production-instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // A store that fails to load releases the lock and the client before the error goes on, so
        // a later attempt in the same process can open the folder.
        try
        {
            var current = Path.Combine(root, "cloud-connection.json");
            var currentValue = Read<Connection>(current);
            var active = UsableConnection(currentValue) ? currentValue : Read<Connection>(Path.Combine(root, "merkez-baglantisi.json"));
            // When neither file is usable, the first one that exists is kept, so Enabled is false and
            // the service still starts. With neither file a blank Connection is used.
            connection = UsableConnection(active) ? active! : currentValue ?? active ?? new();
            var bridge = Read<JsonElement>(Path.Combine(root, "label-bridge.json"));
            var identity = Read<JsonElement>(Path.Combine(dir, "production-device.json"));
            // The device id comes from production-device.json, else from the Id field of
            // label-bridge.json, else from a new GUID, and it is written back at once so it stays the
            // same on later starts.
            device = identity.ValueKind == JsonValueKind.Object ? identity.GetProperty("device").GetString()! : bridge.ValueKind == JsonValueKind.Object && bridge.TryGetProperty("Id", out var id) ? id.GetString()! : Guid.NewGuid().ToString();
            Write(Path.Combine(dir, "production-device.json"), new { device });
            pools = Read<Dictionary<string, Pool>>(Path.Combine(dir, "number-pools.json")) ?? [];
            cache = Read<JsonElement>(Path.Combine(dir, "production-cache.json"));
            var idFile = Path.Combine(dir, "print-ids.txt");
            if (File.Exists(idFile)) foreach (var line in File.ReadLines(idFile)) printIds.Add(line);
            foreach (var p in Pending()) pendingIds.Add(p.Id);
            var loadedPending = Pending();
            // A row still marked printing means the process stopped between Prepare and Mark. It
            // becomes uncertain so that Sync sends it instead of holding it back for good.
            if (loadedPending.Any(p => p.PrintStatus == "printing")) Save(loadedPending.Select(p => p.PrintStatus == "printing" ? p with { PrintStatus = "uncertain" } : p).ToList());
        }
        catch { instanceLock.Dispose(); client.Dispose(); throw; }
    }
    /// <summary>
    /// A missing file gives default, which is null or an undefined JsonElement. A file that fails
    /// to parse throws IOException and is left as it is, so startup stops instead of overwriting
    /// the store with empty data.
    /// </summary>
    private static T? Read<T>(string file)
    {
        if (!File.Exists(file)) return default;
        try { return JsonSerializer.Deserialize<T>(CleanJson(File.ReadAllText(file)), json); }
        catch (JsonException ex) { throw new IOException("Yerel kayıt okunamadı: " + Path.GetFileName(file) + ". Dosya korunuyor. " + ex.Message, ex); }
    }
    /// <summary>
    /// Strips NUL characters, a byte order mark and whitespace from both ends before parsing.
    /// </summary>
    internal static string CleanJson(string text) => text.Trim('\0', '\uFEFF', ' ', '\t', '\r', '\n');
    /// <summary>
    /// Writes to a .tmp file with write-through, flushes it to disk and then replaces the target in
    /// a single move, so an interrupted write leaves the old or the new file whole.
    /// </summary>
    private static void Write<T>(string file, T value)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, json));
        using (var stream = new FileStream(file + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        { stream.Write(bytes); stream.Flush(true); }
        File.Move(file + ".tmp", file, true);
    }
    /// <summary>
    /// Reads the queue from disk on every call, so the file is the source of truth. Callers hold
    /// gate.
    /// </summary>
    private List<Package> Pending() => Read<List<Package>>(Path.Combine(dir, "cloud-pending.json")) ?? [];

    /// <summary>
    /// Callers must hold gate so that the file and pendingIds change together.
    /// </summary>
    private void Save(List<Package> rows) { Write(Path.Combine(dir, "cloud-pending.json"), rows); pendingIds.Clear(); foreach (var row in rows) pendingIds.Add(row.Id); }
    /// <summary>
    /// Refuses with IOException while paused. On a 403 or 429 it sets the pause from Retry-After,
    /// given as seconds or a date, else 60 s for 429 and 900 s for 403, never less than 5 s. A
    /// Retry-After of 2 therefore waits 5 s. The response is still returned for the caller to
    /// judge.
    /// </summary>
    public async Task<HttpResponseMessage> Forward(string action, string? content = null)
    {
        if (DateTimeOffset.UtcNow < pausedUntil)
            throw new IOException("Sunucu engeli/bağlantı hatası nedeniyle bekleniyor: " + pausedUntil.ToLocalTime());
        // The action goes in the query string. A body makes the request a POST and no body makes
        // it a GET.
        using var request = new HttpRequestMessage(content == null ? HttpMethod.Get : HttpMethod.Post, connection.Url + "?action=" + action);
        request.Headers.Add("X-Cybevan-Key", connection.Key);
        if (content != null) request.Content = new StringContent(content, Encoding.UTF8, "application/json");
        var response = await client.SendAsync(request);
        var code = (int)response.StatusCode;
        if (code == 403 || code == 429)
        {
            var retry = response.Headers.RetryAfter;
            var wait = retry?.Delta ?? (retry?.Date is { } when ? (TimeSpan?)(when - DateTimeOffset.UtcNow) : null) ?? TimeSpan.FromSeconds(code == 429 ? 60 : 900);
            if (wait < TimeSpan.FromSeconds(5)) wait = TimeSpan.FromSeconds(5);
            pausedUntil = DateTimeOffset.UtcNow.Add(wait);
            LastError = "Sunucu erişimi sınırladı (HTTP " + code + "). Yeniden deneme: " + pausedUntil.ToLocalTime().ToString("HH:mm:ss");
        }
        return response;
    }
    /// <summary>
    /// Every unusable reply becomes an IOException: a failing status with up to 300 characters of
    /// the body, an empty or HTML body, or a JSON object with a string error field. The root is
    /// cloned because the document is disposed on return. Failures set LastError, except for
    /// printer-poll.
    /// </summary>
    private async Task<JsonElement> Call(string action, object body)
    {
        try
        {
            using var response = await Forward(action, JsonSerializer.Serialize(body, json));
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) throw new IOException("Sunucu yanıtı " + (int)response.StatusCode + ": " + text[..Math.Min(text.Length, 300)]);
            if (string.IsNullOrWhiteSpace(text) || text.TrimStart().StartsWith("<")) throw new IOException("Sunucu JSON yerine boş yanıt veya HTML sayfası döndürdü. Sunucu adresini ve erişimi kontrol edin.");
            using var document = JsonDocument.Parse(CleanJson(text));
            if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
                throw new IOException("Sunucu: " + error.GetString());
            return document.RootElement.Clone();
        }
        catch (Exception ex) { if (action != "printer-poll") LastError = ex.Message; throw; }
    }

    /// <summary>
    /// Always posts, with an empty object when no body is given.
    /// </summary>
    public Task<JsonElement> LabelCall(string action, object? body = null) => Call(action, body ?? new { });
    /// <summary>
    /// Takes the next number for a product code under poolGate and writes the pools file after
    /// every step, so a number that was handed out is never handed out again after a restart.
    /// </summary>
    public async Task<Package> Reserve(string code, string product, int grams, bool example, string warehouse, TerminalService terminal, string? id = null)
    {
        if (example) throw new IOException("Toplu üretimde örnek barkod basılmaz.");
        await poolGate.WaitAsync();
        try
        {
            if (!pools.TryGetValue(code, out var pool))
            {
                pool = new(); pools[code] = pool;
                Write(Path.Combine(dir, "number-pools.json"), pools);
            }
            // A used-up pool is replaced by a new Pool that takes over any pending top-up id. A
            // freshly created empty pool is not replaced, so after a failed call the retry asks
            // again with the same Request id.
            if (pool.Used >= pool.Numbers.Count)
            {
                if (pool.Numbers.Count > 0)
                {
                    pool = new Pool { Request = pool.NextRequest != "" ? pool.NextRequest : Guid.NewGuid().ToString() };
                    pools[code] = pool;
                    Write(Path.Combine(dir, "number-pools.json"), pools);
                }
                var assigned = await Call("number-pool", new { id = pool.Request, device, code });
                pool.Numbers = assigned.GetProperty("numbers").EnumerateArray().Select(e => e.GetString()!).ToList();
                pool.Used = 0;
                Write(Path.Combine(dir, "number-pools.json"), pools);
            }
            // Used is raised and saved before the package is returned. With Used at 3 it returns
            // Numbers[3] and stores 4.
            var ean = pool.Numbers[pool.Used++];
            Write(Path.Combine(dir, "number-pools.json"), pools);
            return new Package(id ?? Guid.NewGuid().ToString(), ean, grams) { Code = code, Product = product, Warehouse = warehouse };
        }
        finally { poolGate.Release(); }
    }
    /// <summary>
    /// Must run before printing. It rejects an id already in print-ids.txt or in the queue, appends
    /// the id to print-ids.txt with write-through and then queues the package as printing. The id
    /// file is written first, so a stop right after it still blocks a reprint with the same id.
    /// </summary>
    public void Prepare(Package p)
    {
        lock (gate)
        {
            var rows = Pending();
            if (printIds.Contains(p.Id) || rows.Any(r => r.Id == p.Id)) throw new IOException("Bu baskı kimliği zaten kullanıldı.");
            var idFile = Path.Combine(dir, "print-ids.txt");
            using (var stream = new FileStream(idFile, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
            { var bytes = Encoding.UTF8.GetBytes(p.Id + "\n"); stream.Write(bytes); stream.Flush(true); }
            printIds.Add(p.Id);
            rows.Add(p with { PrintStatus = "printing" });
            Save(rows);
        }
    }
    /// <summary>
    /// Adds the package if it is absent from the queue, and brings the next sync forward to at most
    /// 60 seconds away.
    /// </summary>
    public void Mark(Package p, string status)
    {
        lock (gate)
        {
            var rows = Pending();
            var index = rows.FindIndex(r => r.Id == p.Id);
            if (index < 0) rows.Add(p with { PrintStatus = status });
            else rows[index] = rows[index] with { PrintStatus = status };
            Save(rows);
            if (nextSync > DateTimeOffset.UtcNow.AddSeconds(60)) nextSync = DateTimeOffset.UtcNow.AddSeconds(60);
        }
    }
    public void Printed(Package p) => Mark(p, "sent");
    /// <summary>
    /// Returns at once when the connection is disabled, the sync is not yet due, the server has
    /// paused calls, or another sync holds requestGate. Sends up to 100 rows that are not printing,
    /// with rows that have a product code as rows and those without as legacy.
    /// </summary>
    public async Task Sync()
    {
        if (!Enabled || DateTimeOffset.UtcNow < nextSync || DateTimeOffset.UtcNow < pausedUntil || !await requestGate.WaitAsync(0)) return;
        syncInProgress = true;
        try
        {
            // Set before the call, so a success leaves a 60 second gap. An empty queue stretches
            // it to 5 minutes, but the batch call still goes out and refreshes the cache.
            nextSync = DateTimeOffset.UtcNow.AddSeconds(60);
            List<Package> rows;
            lock (gate) { rows = Pending().Where(r => r.PrintStatus != "printing").Take(100).ToList(); }
            if (rows.Count == 0) nextSync = DateTimeOffset.UtcNow.AddMinutes(5);
            var legacy = rows.Where(r => r.Code == "").ToList();
            var coded = rows.Where(r => r.Code != "").ToList();
            var response = await Call("production-batch", new { device, name = Environment.MachineName, rows = coded, legacy });
            var accepted = response.GetProperty("accepted").EnumerateArray().Select(e => e.GetString()!).ToHashSet();
            lock (gate)
            {
                var current = Pending();
                // A row is removed only when the server accepted its id and its status is
                // unchanged since it was read. A row marked again during the call stays in the
                // queue and goes out in a later batch.
                current.RemoveAll(r => accepted.Contains(r.Id) && rows.Any(sent => sent.Id == r.Id && sent.PrintStatus == r.PrintStatus));
                Save(current);
                if (accepted.Count > 0) { lastBatchAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); lastBatchCount = accepted.Count; }
                cache = response.Clone(); Write(Path.Combine(dir, "production-cache.json"), cache);
            }
            await Refill();
            LastError = ""; failures = 0;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            // The backoff is 60 × 2^min(failures, 4) seconds capped at 900: 60, 120, 240, 480,
            // then 900 from the fifth failure on.
            nextSync = DateTimeOffset.UtcNow.AddSeconds(Math.Min(900, 60 * Math.Pow(2, Math.Min(failures++, 4))));
            throw;
        }
        finally { syncInProgress = false; requestGate.Release(); }
    }
    /// <summary>
    /// Tops up the first pool with 100 or fewer numbers left. poolGate is held only for the
    /// bookkeeping and not during the network call, and the method gives up at once when Reserve
    /// holds the gate.
    /// </summary>
    private async Task Refill()
    {
        string code = "", request = "";
        if (!await poolGate.WaitAsync(0)) return;
        KeyValuePair<string, Pool> entry;
        try
        {
            entry = pools.FirstOrDefault(p => p.Value.Numbers.Count > 0 && p.Value.Numbers.Count - p.Value.Used <= 100);
            if (entry.Value is null) return;
            code = entry.Key; var pool = entry.Value;
            // NextRequest is saved before the call, so a retry after a failure asks with the same
            // id.
            if (pool.NextRequest == "") pool.NextRequest = Guid.NewGuid().ToString();
            request = pool.NextRequest; Write(Path.Combine(dir, "number-pools.json"), pools);
        }
        finally { poolGate.Release(); }
        var assigned = await Call("number-pool", new { id = request, device, code });
        var numbers = assigned.GetProperty("numbers").EnumerateArray().Select(e => e.GetString()!).ToList();
        await poolGate.WaitAsync();
        try
        {
            // Numbers are added only when Reserve has not replaced the pool and the request id
            // still matches. Otherwise the reply is dropped, because Reserve's replacement pool
            // took that id as its own Request.
            if (pools.TryGetValue(code, out var current) && ReferenceEquals(current, entry.Value) && current.NextRequest == request)
            { current.Numbers.AddRange(numbers); current.NextRequest = ""; Write(Path.Combine(dir, "number-pools.json"), pools); }
        }
        finally { poolGate.Release(); }
    }
    /// <summary>
    /// Releasing the instance lock lets another instance open the same folder.
    /// </summary>
    public void Dispose() { instanceLock.Dispose(); client.Dispose(); requestGate.Dispose(); poolGate.Dispose(); }
}
