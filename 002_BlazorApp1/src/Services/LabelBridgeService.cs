/*
 * Runs the station's weighing-to-label loop. Scale frames arrive through events into Weight, which
 * applies the tare, tracks stability and counts load cycles. ExecuteAsync polls the central
 * server: it sends the pending print results and the scale state, applies tare commands, and
 * prints any job it gets back. Local and remote prints both go through Print, which is serialized
 * by localPrintGate. Print checks the weight and the label, sets the per-load latch, writes the
 * command stream to the printer path and records the outcome. Shared state, the settings and the
 * JSON files are all guarded by gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace BlazorApp1.Services;

/// <summary>
/// Hosted background service. It owns the settings file, the latch file and the result files under
/// the application directory.
/// </summary>
public sealed class LabelBridgeService : BackgroundService
{
    /// <summary>
    /// Persisted station settings. Tare is in kilograms, and Parity and StopBits are passed to
    /// scale.Start as strings.
    /// </summary>
    public sealed class Settings
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Printer { get; set; } = @"\\127.0.0.1\Argox";
        public string Port { get; set; } = "";
        public double Tare { get; set; }
        public int BaudRate { get; set; }
        public int DataBits { get; set; } = 8;
        public string Parity { get; set; } = "None";
        public string StopBits { get; set; } = "One";
        public string TareCommandId { get; set; } = "";
    }

    readonly CloudStockService cloud;
    readonly ScaleService scale;
    readonly TerminalService terminal;
    /// <summary>
    /// Settings file. Every save writes a .tmp file first and then moves it over this one, so a
    /// crash leaves either the old file or the new one.
    /// </summary>
    readonly string path = Path.Combine(AppContext.BaseDirectory, "label-bridge.json");
    /// <summary>
    /// Guards settings, the stability and load fields, and every read-modify-write of the result,
    /// job and latch files.
    /// </summary>
    readonly object gate = new();
    readonly string resultsPath = Path.Combine(AppContext.BaseDirectory, "terminal-data", "print-results.json");
    /// <summary>
    /// Allows one print at a time. Local prints fail at once if it is taken; remote prints wait for
    /// it.
    /// </summary>
    readonly SemaphoreSlim localPrintGate = new(1, 1);
    Settings settings;
    /// <summary>
    /// Net grams after tare, clamped to ±100 kg. Written with Interlocked so that poll and snapshot
    /// code can read it without gate.
    /// </summary>
    int grams;
    /// <summary>
    /// Unix seconds of the last parsed frame. Zero means no current weight, set after an
    /// unavailable event or a connection change.
    /// </summary>
    long weightAt;
    string lastRawLine = "";
    readonly string latchPath = Path.Combine(AppContext.BaseDirectory, "terminal-data", "auto-load-latch.txt");
    /// <summary>
    /// Per-load latch, mirrored to latchPath so it survives a restart. While it is true, no
    /// automatic print is allowed until the net weight drops below 50 g.
    /// </summary>
    bool localLoadPrinted;
    bool loadPresent;
    bool frameStable;
    int grossGrams;
    /// <summary>
    /// Counts how many times a load was taken off. A payload that carries an older loadCycle is
    /// refused in Print.
    /// </summary>
    long loadCycle;
    long lastWeightMs;
    /// <summary>
    /// Environment.TickCount64 milliseconds at which the current stable run began.
    /// </summary>
    long stableSince = Environment.TickCount64;
    readonly string localJobsPath = Path.Combine(AppContext.BaseDirectory, "terminal-data", "local-print-jobs.json");
    /// <summary>
    /// A frame must stay stable this many milliseconds before an automatic print is allowed.
    /// </summary>
    const int AutoStableMs = 250;
    int stableGrams;
    long lastPollAt;
    string pollError = "";
    long nextPollAt;
    /// <summary>
    /// Set to 1 by Reconnect and cleared by PollDelay, which ends the current wait early.
    /// </summary>
    int reconnectRequested;

    /// <summary>
    /// Returns a copy under gate, so callers never hold the live object. TareCommandId is left at
    /// its default in the copy.
    /// </summary>
    public Settings CurrentSettings()
    {
        lock (gate) return new()
        {
            Id = settings.Id, Printer = settings.Printer, Port = settings.Port, Tare = settings.Tare,
            BaudRate = settings.BaudRate, DataBits = settings.DataBits, Parity = settings.Parity,
            StopBits = settings.StopBits
        };
    }

    /// <summary>
    /// Online means a poll finished within the last 45 seconds.
    /// </summary>
    public object ConnectionStatus() => new
    {
        lastPollAt = Interlocked.Read(ref lastPollAt),
        nextPollAt = Interlocked.Read(ref nextPollAt),
        online = Interlocked.Read(ref lastPollAt) > DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 45,
        error = pollError,
    };

    public void Reconnect()
    {
        cloud.RequestReconnect();
        Interlocked.Exchange(ref reconnectRequested, 1);
    }

    /// <summary>
    /// Clamps tare to 0–100 kg and saves. It clears the net weight, timestamp and stability so
    /// readings from the old port are not used. The scale is restarted outside gate.
    /// </summary>
    public void UpdateConnection(string printer, string port, double tare, int baud, int bits, string parity, string stop)
    {
        lock (gate)
        {
            settings.Printer = printer; settings.Port = port;
            settings.Tare = Math.Clamp(tare, 0, 100);
            settings.BaudRate = baud; settings.DataBits = bits; settings.Parity = parity; settings.StopBits = stop;
            Save();
            Interlocked.Exchange(ref grams, 0); Interlocked.Exchange(ref weightAt, 0);
            frameStable = false; stableGrams = 0; stableSince = Environment.TickCount64;
        }
        scale.Start(port, baud, bits, parity, stop);
        Reconnect();
    }

    List<JsonElement> Results()
    {
        if (!File.Exists(resultsPath)) return [];
        return ReadResultsFile(resultsPath);
    }

    /// <summary>
    /// Reads a results file. If it does not parse, it tries the .tmp file left by an interrupted
    /// save. If neither parses, it throws IOException and leaves both files untouched.
    /// </summary>
    internal static List<JsonElement> ReadResultsFile(string file)
    {
        try
        {
            return JsonSerializer.Deserialize<List<JsonElement>>(CloudStockService.CleanJson(File.ReadAllText(file)))
                ?? throw new JsonException("Baskı sonuç listesi null olamaz.");
        }
        catch (JsonException parseEx)
        {
            // Elektrik kesintisi/çift süreçte yarım dosya kalırsa son geçerli snapshot denenir.
            if (File.Exists(file + ".tmp"))
            {
                try
                {
                    var backup = JsonSerializer.Deserialize<List<JsonElement>>(CloudStockService.CleanJson(File.ReadAllText(file + ".tmp")));
                    if (backup is not null) return backup;
                }
                catch (JsonException) { }
            }
            throw new IOException("Baskı sonuç dosyası okunamadı: " + Path.GetFileName(file) + ". Kayıtlar silinmedi; dosyanın incelenmesi gerekiyor. " + parseEx.Message, parseEx);
        }
    }

    /// <summary>
    /// Temp-then-move write. Callers hold gate, so no concurrent update is lost.
    /// </summary>
    void SaveResults(List<JsonElement> rows)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(resultsPath)!);
        File.WriteAllText(resultsPath + ".tmp", JsonSerializer.Serialize(rows));
        File.Move(resultsPath + ".tmp", resultsPath, true);
    }

    /// <summary>
    /// Updates the in-memory flag and its file together, so a restart restores the same latch
    /// state.
    /// </summary>
    void SetLatch(bool value)
    {
        localLoadPrinted = value;
        Directory.CreateDirectory(Path.GetDirectoryName(latchPath)!);
        File.WriteAllText(latchPath + ".tmp", value.ToString());
        File.Move(latchPath + ".tmp", latchPath, true);
    }

    public LabelBridgeService(CloudStockService cloud, ScaleService scale, TerminalService terminal)
    {
        this.cloud = cloud; this.scale = scale; this.terminal = terminal;
        // Missing or null settings fall back to defaults. Saving right away writes any generated
        // Id back to disk.
        settings = File.Exists(path) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new() : new();
        Save();
        // Restores the latch. Unreadable text leaves it false.
        if (File.Exists(latchPath) && bool.TryParse(File.ReadAllText(latchPath), out var saved)) localLoadPrinted = saved;
        scale.OnWeightReceived += Weight;
        scale.OnWeightUnavailable += InvalidateWeight;
    }

    /// <summary>
    /// Clears the weight timestamp, so ScaleSnapshot reports disconnected and Print refuses
    /// automatic labels. The stability timer also restarts.
    /// </summary>
    void InvalidateWeight()
    {
        Interlocked.Exchange(ref weightAt, 0);
        lock (gate) stableSince = Environment.TickCount64;
    }

    /// <summary>
    /// Handles one raw frame. Frames that TryReadFrame rejects are ignored.
    /// </summary>
    void Weight(string value)
    {
        if (!BarcodeService.TryReadFrame(value, out var kg, out var stable)) return;
        lock (gate)
        {
            lastRawLine = value;
            frameStable = stable;
            grossGrams = (int)Math.Round(kg * 1000, MidpointRounding.AwayFromZero);
            // Example: kg 12.345 with tare 0.5 gives 11.845, so net is 11845 g. The difference is
            // clamped to ±100 kg before it is converted to grams.
            var net = (int)Math.Round(Math.Clamp(kg - (decimal)settings.Tare, -100m, 100m) * 1000,
                MidpointRounding.AwayFromZero);
            Interlocked.Exchange(ref grams, net);
            Interlocked.Exchange(ref weightAt, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            lastWeightMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Elle sıfır/kalkma, bir sonraki konan yükte etiketi otomatik açar.
            if (net < 50)
            {
                if (localLoadPrinted) SetLatch(false);
                if (loadPresent) { loadCycle++; loadPresent = false; }
            }
            else loadPresent = true;
            // Any unstable frame, or a drift of more than 2 g from stableGrams, restarts the
            // timer. For example, 1000 then 1002 keeps the run going, but 1003 restarts it.
            if (!stable || Math.Abs(net - stableGrams) > 2) { stableSince = Environment.TickCount64; stableGrams = net; }
        }
    }

    /// <summary>
    /// Snapshot sent with every poll. Connected means a frame arrived within 2.5 s and weightAt is
    /// set. Stable also needs AutoStableMs of uninterrupted stability. autoReady further needs an
    /// open latch and at least 50 g net.
    /// </summary>
    public object ScaleSnapshot()
    {
        lock (gate)
        {
        var age = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - lastWeightMs;
        var connected = age < 2500 && Interlocked.Read(ref weightAt) > 0;
        var stable = connected && frameStable && Environment.TickCount64 - stableSince >= AutoStableMs;
        return new
        {
            singleEan13 = true,
            autoStableMs = AutoStableMs,
            grossGrams,
            tareGrams = (int)Math.Round(settings.Tare * 1000),
            loadCycle,
            stable,
            autoReady = stable && !localLoadPrinted && Volatile.Read(ref grams) >= 50,
            weightAtMs = lastWeightMs,
        };
        }
    }

    /// <summary>
    /// Rejects NaN, infinity and values outside 0–100 kg.
    /// </summary>
    public void SetTare(double value)
    {
        if (!double.IsFinite(value) || value < 0 || value > 100)
            throw new ArgumentException("Dara 0–100 kg olmalı.");
        lock (gate)
        {
            settings.Tare = value; Save(); stableSince = Environment.TickCount64;
            // Aynı teraziden son satırı yeniden uygula; ikinci okumaya gerek kalmaz. The line keeps
            // its own time, so a scale that went quiet or was invalidated does not look current.
            if (lastRawLine != "")
            {
                var (at, atMs) = (Interlocked.Read(ref weightAt), lastWeightMs);
                Weight(lastRawLine);
                Interlocked.Exchange(ref weightAt, at); lastWeightMs = atMs;
            }
        }
    }

    void Save()
    {
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(settings));
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>
    /// Unlike UpdateConnection, this only floors tare at zero and does not restart the scale.
    /// </summary>
    public void Configure(string printer, string port, double tare = 0)
    {
        lock (gate) { settings.Printer = printer; settings.Port = port; settings.Tare = Math.Max(0, tare); Save(); }
    }

    /// <summary>
    /// Starts the scale with the saved settings, then polls until cancelled. After a successful
    /// pass it waits 0.2 s; after a failure it backs off.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken token)
    {
        scale.Start(settings.Port, settings.BaudRate, settings.DataBits, settings.Parity, settings.StopBits);
        int failures = 0;
        while (!token.IsCancellationRequested)
        {
            try
            {
                if (cloud.Enabled)
                {
                    List<JsonElement> pending;
                    // Results are snapshotted under gate. Only these ids are removed after the
                    // call succeeds.
                    lock (gate) pending = Results();
                    var reply = await cloud.LabelCall("printer-poll", new
                    {
                        device = cloud.DeviceId,
                        name = Environment.MachineName,
                        grams = Volatile.Read(ref grams),
                        connected = scale.IsConnected,
                        weightAt = Interlocked.Read(ref weightAt),
                        results = pending,
                        wait = false,
                        batch = cloud.BatchSnapshot(),
                        scaleState = ScaleSnapshot()
                    });
                    Interlocked.Exchange(ref lastPollAt, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    pollError = "";
                    // İşlenmiş tara komutu kimliği bir daha uygulanmaz.
                    if (reply.TryGetProperty("tareCommand", out var tareCommand) && tareCommand.ValueKind == JsonValueKind.Object)
                    {
                        lock (gate)
                        {
                            // Compares the command id with the stored one, so a command repeated
                            // by the server changes tare only once. The server sends tare in
                            // grams.
                            var id = tareCommand.GetProperty("id").GetString();
                            if (id != settings.TareCommandId)
                            {
                                SetTare(tareCommand.GetProperty("tare").GetInt32() / 1000.0);
                                settings.TareCommandId = id!;
                                Save();
                            }
                        }
                    }
                    lock (gate)
                    {
                        // Re-reads the file and removes only the ids that were sent, so results
                        // added during the await are kept.
                        var sent = pending.Select(r => r.GetProperty("id").GetString()).ToHashSet();
                        SaveResults(Results().Where(r => !sent.Contains(r.GetProperty("id").GetString())).ToList());
                    }
                    if (reply.TryGetProperty("job", out var job) && job.ValueKind == JsonValueKind.Object)
                        await PrintRemote(job);
                    // Sends the printed packages when due; Sync keeps its own error and backoff.
                    try { await cloud.Sync(); } catch (Exception) { }
                }
                if (cloud.Enabled)
                {
                    Interlocked.Exchange(ref lastPollAt, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    pollError = "";
                }
                else pollError = "Merkez bağlantı ayarı eksik. cloud-connection.json adresini ve anahtarını kontrol edin.";
                failures = 0;
                await PollDelay(0.2, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                pollError = ex.Message;
                // Backoff: failures 0, 1, 2 and 3+ give 2, 4, 8 and 12 seconds.
                var delay = Math.Min(12, 2 * Math.Pow(2, Math.Min(failures++, 3)));
                await PollDelay(delay, token);
            }
        }
    }

    /// <summary>
    /// Waits in 50 ms steps so that Reconnect or cancellation can cut it short. For example, 0.2 s
    /// gives 4 steps, and nextPollAt is set 1 s ahead because of Math.Ceiling.
    /// </summary>
    async Task PollDelay(double seconds, CancellationToken token)
    {
        Interlocked.Exchange(ref nextPollAt, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (long)Math.Ceiling(seconds));
        for (var i = 0; i < Math.Ceiling(seconds * 20) && !token.IsCancellationRequested; i++)
        {
            if (Interlocked.Exchange(ref reconnectRequested, 0) == 1) break;
            try { await Task.Delay(50, token); } catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
        }
    }

    public object Snapshot(string device) => new
    {
        id = device, name = Environment.MachineName,
        seen = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), grams = Volatile.Read(ref grams), connected = scale.IsConnected,
        weightAt = Interlocked.Read(ref weightAt)
    };

    /// <summary>
    /// Local job history, newest first. A missing file gives an empty list.
    /// </summary>
    public List<JsonElement> LocalJobs()
    {
        lock (gate)
            return File.Exists(localJobsPath)
                ? JsonSerializer.Deserialize<List<JsonElement>>(File.ReadAllText(localJobsPath)) ?? []
                : [];
    }

    /// <summary>
    /// Prints a job started on this station. A job id already in the history returns saved without
    /// printing again. Ids known to cloud are refused. Non-manual jobs must pass the same latch and
    /// stability check as remote ones.
    /// </summary>
    public async Task<object> PrintLocal(string id, JsonElement payload)
    {
        if (!await localPrintGate.WaitAsync(0))
            throw new IOException("Bu yazıcıda bir baskı sürüyor.");
        try
        {
        if (LocalJobs().Any(j => j.GetProperty("id").GetString()==id))
            return new { saved=true };
        if (cloud.HasPrintId(id)) throw new IOException("Bu baskı daha önce işleme alınmış. Sonucu kontrol edin; otomatik tekrar yapılmaz.");
        if (!payload.TryGetProperty("manual", out var manual) || !manual.GetBoolean())
        {
            lock (gate) if (localLoadPrinted || !frameStable || Environment.TickCount64 - stableSince < AutoStableMs)
                throw new IOException("Aynı koli tekrar basılmaz. Teraziyi boşaltıp yeni koliyi koyun.");
        }
        // Wraps the payload as raw text with an empty barcode, so Print reserves a package and
        // passes this id to cloud.Reserve.
        var verified = JsonSerializer.SerializeToElement(new { id, barcode = "", payload = payload.GetRawText() });
        await Print(verified, true);
        return new { saved=true };
        }
        finally { localPrintGate.Release(); }
    }

    public async Task PrintRemote(JsonElement job)
    {
        await localPrintGate.WaitAsync();
        try { await PrintRemoteLocked(job); }
        finally { localPrintGate.Release(); }
    }

    /// <summary>
    /// Skips printing if a result with this id is already recorded, so a job sent again by the
    /// server does not print twice.
    /// </summary>
    async Task PrintRemoteLocked(JsonElement job)
    {
        var id = job.GetProperty("id").GetString()!;
        // Sonucu kayıtlı olan aynı id yeni fiziksel çıktı üretmez.
        lock (gate) if (Results().Any(r=>r.GetProperty("id").GetString()==id)) return;
        await Print(job);
    }

    /// <summary>
    /// Validates the job, gets or reserves a package, builds the printer command stream, sets the
    /// latch and writes to the printer path. The outcome is recorded in local history or in the
    /// results file. Status is "failed" before any bytes are sent and "uncertain" after sending
    /// starts.
    /// </summary>
    async Task Print(JsonElement job, bool local = false)
    {
        var status = "failed";
        var barcode = job.TryGetProperty("barcode", out var sentBarcode) ? sentBarcode.GetString()??"" : "";
        var message = "";
        var id = job.GetProperty("id").GetString()!;
        var sending = false;
        CloudStockService.Package? prepared = null;
        try
        {
        if (cloud.HasPrintId(id)) throw new IOException("Bu baskı zaten işlendi; tekrar basılmadı. Fiziksel etiketi kontrol edin.");
        var payload = JsonDocument.Parse(job.GetProperty("payload").GetString()!).RootElement;
        // A payload made for an earlier load is refused once the load has been lifted.
        if (payload.TryGetProperty("loadCycle", out var cycle) && cycle.GetInt64() != loadCycle)
            throw new IOException("Koli değişti; eski yükün baskısı iptal edildi.");
        if (!local && (!payload.TryGetProperty("manual", out var manual) || !manual.GetBoolean()))
        {
            lock (gate) if (localLoadPrinted || !frameStable || Environment.TickCount64 - stableSince < AutoStableMs)
                throw new IOException("Teraziyi boşaltıp yeni koliyi koyun; aynı yük tekrar basılmaz.");
        }
        var grams = payload.GetProperty("grams").GetInt32();
        var width = payload.GetProperty("widthBytes").GetInt32();
        var height = payload.GetProperty("height").GetInt32();
        var bitmap = Convert.FromBase64String(payload.GetProperty("bitmap").GetString()!);
        // The bitmap must have exactly widthBytes × height bytes. For example, 100 × 400 needs
        // 40000 bytes.
        if (width < 13 || width > 250 || height < 100 || height > 2000 || bitmap.Length != width * height)
            throw new IOException("Etiket görüntüsü geçersiz.");
        var q = payload.GetProperty("q").GetInt32();
        var gap = payload.GetProperty("gap").GetInt32();
        var offset = payload.GetProperty("offset").GetInt32();
        var barcodeX = payload.GetProperty("barcodeX").GetInt32();
        var barcodeY = payload.GetProperty("barcodeY").GetInt32();
        if (q < 100 || q > 2000 || gap < 0 || gap > 200 || offset < -100 || offset > 100 || barcodeX < 0 || barcodeX > 2000 || barcodeY < 0 || barcodeY > 2000)
            throw new IOException("Etiket ölçülerini kontrol edin.");
        var example = payload.GetProperty("example").GetBoolean();
        // Automatic real labels need a connected scale, a frame less than 5 s old, and payload
        // grams within 2 g of the current net weight.
        if (!example && (!payload.TryGetProperty("manual", out var weightManual) || !weightManual.GetBoolean()) &&
            (!scale.IsConnected || DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Interlocked.Read(ref weightAt) > 5
             || Math.Abs(grams - Volatile.Read(ref this.grams)) > 2))
            throw new IOException("Terazi ağırlığı değişti; koli için tekrar basın.");
        // A job that carries a barcode reuses it. Otherwise a package is reserved through cloud and
        // kept in prepared, so a refusal below still marks the reserved number failed.
        var package = job.TryGetProperty("barcode", out var sent) && !string.IsNullOrEmpty(sent.GetString())
            ? new CloudStockService.Package(id, sent.GetString()!, grams)
            : prepared = await cloud.Reserve(payload.GetProperty("code").GetString()!, payload.GetProperty("product").GetString()!, grams, example, payload.GetProperty("warehouse").GetString()!, terminal, local ? id : null);
        // EAN-13 verilmezse CODE128 barkodu basılır.
        var printedEan = payload.TryGetProperty("printedEan", out var ean) ? ean.GetString() ?? "" : "";
        if (printedEan != "")
        {
            // Thirteen digits starting with 28. Digits at even positions weigh 1 and odd positions
            // weigh 3. For example, a sum of 87 gives check (10 − 7) % 10 = 3. Digits 8–12 must
            // equal grams, so 1250 g needs 01250.
            if (printedEan.Length != 13 || !printedEan.StartsWith("28") || printedEan.Any(ch => ch < '0' || ch > '9')) throw new IOException("EAN-13 geçersiz.");
            int sum = 0;
            for (int idx = 0; idx < 12; idx++) sum += (printedEan[idx] - '0') * ((idx % 2 == 0) ? 1 : 3);
            int check = (10 - sum % 10) % 10;
            if (check != printedEan[12] - '0' || int.Parse(printedEan.Substring(7, 5)) != grams)
                throw new IOException("EAN kontrol rakamı veya net gram uyuşmuyor.");
            package = package with { PrintedEan = printedEan };
        }
        barcode = package.Barcode;
        using var commands = new MemoryStream();
        // Command header with label length q and gap. The graphic is placed at offset with
        // widthBytes and height, then the raw bitmap bytes follow and a newline ends them.
        commands.Write(Encoding.ASCII.GetBytes($"N\nZB\nI8,E,001\nQ{q},{gap}\nGW{offset},0,{width},{height},"));
        commands.Write(bitmap);
        commands.WriteByte(10);
        if (printedEan == "")
        {
            // Only printable ASCII is allowed. Backslashes and quotes are escaped before the
            // barcode is placed at barcodeX + offset, barcodeY.
            if (barcode.Any(ch => ch < ' ' || ch > '~')) throw new IOException("Barkod geçersiz.");
            var barcodeData = barcode.Replace("\\", "\\\\").Replace("\"", "\\\"");
            commands.Write(Encoding.ASCII.GetBytes($"B{barcodeX + offset},{barcodeY},0,1,2,2,70,B,\"{barcodeData}\"\n"));
        }
        commands.Write(Encoding.ASCII.GetBytes("P1\n"));
        string printer;
        lock (gate) printer = settings.Printer;
        // Gönderimden önce mandal kurulur; gönderim başarısız olsa da aynı yüke
        // ikinci otomatik baskı açılmaz, yükü kaldırmak gerekir.
        lock (gate)
        {
            // Automatic prints always set the latch. Manual prints set it only when a live weight
            // of at least 50 g is on the scale.
            if (!payload.TryGetProperty("manual", out var latchManual) || !latchManual.GetBoolean() || scale.IsConnected && Interlocked.Read(ref weightAt)>0 && grams>=50) SetLatch(true);
        }
        prepared = package;
        // Prepare runs before the printer write, so the catch block can mark this package failed
        // or uncertain.
        cloud.Prepare(package);
        using (var fs = new FileStream(printer, FileMode.Create, FileAccess.Write))
        {
            // Veri gönderilmeye başlandıysa hata belirsiz sayılır.
            sending = true;
            fs.Write(commands.ToArray());
            fs.Flush();
        }
        cloud.Printed(package);
        status = "sent"; message = "Etiket yazıcıya gönderildi; stok toplu gönderim bekliyor.";
        }
        catch (Exception ex) { if (prepared is not null) cloud.Mark(prepared, sending ? "uncertain":"failed"); status = sending ? "uncertain" : "failed"; message = sending ? "Baskı sonucu belirsiz. Fiziksel etiketi kontrol edin; otomatik tekrar yapılmaz." : ex.Message; }
        if (local)
        {
            message = status == "sent" ? "Etiket gönderildi · Merkez stok kaydı toplu gönderim bekliyor." : message;
            lock (gate)
            {
                var list = LocalJobs();
                // Newest entry goes first, and only 100 entries are kept on save.
                list.Insert(0, JsonSerializer.SerializeToElement(new { id, device = cloud.DeviceId, status, barcode, message, created = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }));
                Directory.CreateDirectory(Path.GetDirectoryName(localJobsPath)!);
                File.WriteAllText(localJobsPath + ".tmp", JsonSerializer.Serialize(list.Take(100)));
                File.Move(localJobsPath + ".tmp", localJobsPath, true);
            }
            return;
        }
        lock (gate)
        {
            var list = Results();
            // Queued for the next poll, which reports it to the server and then removes it.
            list.Add(JsonSerializer.SerializeToElement(new { id, device = cloud.DeviceId, status, barcode, message }));
            SaveResults(list);
        }
    }

    /// <summary>
    /// Unsubscribes from the scale events so the scale no longer calls into this instance.
    /// </summary>
    public override void Dispose()
    {
        scale.OnWeightReceived -= Weight; scale.OnWeightUnavailable -= InvalidateWeight; base.Dispose();
    }
}
