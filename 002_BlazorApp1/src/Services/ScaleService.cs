/*
 * Runs one background loop at a time that opens serial ports with candidate line settings, passes
 * incoming text through a frame decoder, and confirms a setting once decoded weights arrive. Start
 * cancels the running loop, bumps a revision counter and chains the new loop after the old task.
 * Each loop carries its version and checks it before it claims the port or writes status. Fields
 * read by the public properties and Diagnostics are guarded by gate. A confirmed setting is kept
 * in memory and saved as JSON, so the next scan tries it first.
 */
using System.IO.Ports;
using System.Text;
using System.Text.Json;

namespace BlazorApp1.Services;

public sealed class ScaleService : IDisposable
{
    private readonly IScalePortFactory factory;
    private readonly string? profilePath;
    /// <summary>
    /// Guards port, portName, status, baud, revision and the last-* fields, which are shared
    /// between the worker loop and outside callers.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Tail of the chain of scan tasks. A new scan awaits this task before it begins, so an old
    /// loop has released its port before the new one opens any.
    /// </summary>
    private Task worker = Task.CompletedTask;
    private CancellationTokenSource? cancellation;
    private IScalePort? port;
    private bool disposed;
    private int requestedBaud;
    private int requestedBits = 8;
    private string requestedParity = "None", requestedStop = "One";
    private string status = "Terazi bağlantısı bekleniyor.";
    private string portName = "";
    private int baud;
    /// <summary>
    /// Incremented by Start and Dispose. A loop whose captured version differs stops claiming the
    /// port, and SetStatus drops its messages.
    /// </summary>
    private int revision;
    /// <summary>
    /// Unix seconds of the last received bytes and of the last accepted weight. A lastWeightAt of
    /// zero means there is no current weight.
    /// </summary>
    private long lastDataAt, lastWeightAt;
    private decimal lastKilograms;
    private string lastFrame = "", lastRaw = "";
    private GoodProfile? lastGood;

    /// <summary>
    /// Record equality compares all five members, which lets RememberProfile skip rewriting a
    /// profile that has not changed.
    /// </summary>
    private sealed record GoodProfile(string Port, int Baud, int Bits, Parity Parity, StopBits Stop);
    private void RememberProfile(GoodProfile profile)
    {
        if (profile == lastGood) return;
        lastGood = profile;
        if (profilePath is null) return;
        // Writes to a .tmp file and then moves it over the target, so the file is replaced in one
        // move rather than written in place. Any I/O error is ignored, and the profile still stays
        // in memory.
        try { Directory.CreateDirectory(Path.GetDirectoryName(profilePath)!); File.WriteAllText(profilePath + ".tmp", JsonSerializer.Serialize(profile)); File.Move(profilePath + ".tmp", profilePath, true); }
        catch { }
    }
    public ScaleService() : this(new WindowsScalePortFactory(), Path.Combine(AppContext.BaseDirectory, "terminal-data", "scale-last-good.json")) { }
    public ScaleService(IScalePortFactory factory, string? profilePath = null)
    {
        this.factory = factory; this.profilePath = profilePath;
        try
        {
            if (profilePath is not null && File.Exists(profilePath))
            {
                var p = JsonSerializer.Deserialize<GoodProfile>(File.ReadAllText(profilePath));
                // A loaded profile is kept only if the port name has at most 20 characters, the
                // baud is in this list, the bits are 7 or 8 and both enums are defined. Otherwise,
                // or on any read or parse error, lastGood stays null and scanning starts from
                // scratch.
                if (p is not null && p.Port.Length <= 20 && new[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 }.Contains(p.Baud) && p.Bits is 7 or 8 && Enum.IsDefined(p.Parity) && Enum.IsDefined(p.Stop)) lastGood = p;
            }
        }
        catch { }
    }

    public bool IsConnected
    {
        // IsOpen on a disposed port may throw, and that counts as not connected.
        get { lock (gate) { try { return port?.IsOpen == true; } catch { return false; } } }
    }

    public string PortName
    {
        get { lock (gate) { return portName; } }
    }

    public string Status
    {
        get { lock (gate) { return status; } }
    }

    public event Action<string>? OnWeightReceived;
    public event Action? OnWeightUnavailable;
    public string[] PortNames()
    {
        // A failing factory yields an empty list, which Scan treats as no ports; it then retries
        // after three seconds.
        try { return factory.Names().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray(); }
        catch
        {
            return [];
        }
    }
    /// <summary>
    /// fresh is true when the last accepted weight is at most 5 seconds old. For example, with
    /// lastWeightAt 1000, a time of 1004 gives true and 1006 gives false.
    /// </summary>
    public object Diagnostics()
    {
        lock (gate)
        {
            return new
            {
                status, port = portName, baud,
                open = IsConnected, lastFrame, lastRaw,
                lastDataAt, lastWeightAt, kilograms = lastKilograms,
                fresh = lastWeightAt > 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - lastWeightAt <= 5
            };
        }
    }
    /// <summary>
    /// Keeps the last requested line settings and changes only the port. A requested baud of 0
    /// means every rate is scanned.
    /// </summary>
    public void Connect(string manualPort = "") => Start(manualPort, requestedBaud, requestedBits, requestedParity, requestedStop);

    public void Start(string manualPort = "", int baudRate = 0, int dataBits = 8, string parity = nameof(Parity.None), string stopBits = nameof(StopBits.One))
    {
        Task previous;
        CancellationToken token;
        string preferred;
        int version;
        lock (gate)
        {
            // Once disposed, no new loop is started.
            if (disposed) return;
            preferred = manualPort?.Trim() ?? "";
            requestedBaud = baudRate; requestedBits = dataBits; requestedParity = parity; requestedStop = stopBits;
            // Cancels first so the old loop sees its token, then disposes its open port so the
            // read loop ends. The old source is disposed only after it has been cancelled.
            cancellation?.Cancel();
            ClosePort();
            cancellation?.Dispose();
            cancellation = new CancellationTokenSource();
            token = cancellation.Token;
            previous = worker;
            version = ++revision;
            // Clears the weight timestamp so Diagnostics reports not fresh until the new loop
            // confirms a weight.
            lastWeightAt = 0;
            status = "Terazi portları aranıyor…";
            worker = Task.Run(async () =>
            {
                // Errors from the previous loop are ignored. The wait only makes sure it has
                // finished with its port.
                try { await previous; } catch { }
                // Skips the scan if another Start or Dispose cancelled this one while it waited.
                if (!token.IsCancellationRequested) await Scan(preferred, baudRate, dataBits, parity, stopBits, version, token);
            });
        }
    }

    private void ClosePort()
    {
        try { port?.Dispose(); } catch { }
        port = null;
        portName = "";
    }

    private async Task Scan(string preferred, int preferredBaud, int bits, string parityName, string stopName, int version, CancellationToken token)
    {
        var cached = lastGood;
        // The cached profile is reused when no port was named or the named port matches it, and
        // when the baud is auto or every requested setting equals the cached one. For example,
        // Start("COM3") with a cached COM3 at 9600 reuses it, while Start("", 4800) with a cached
        // 9600 does not.
        var reuse = cached is not null && (preferred.Length == 0 || preferred.Equals(cached.Port, StringComparison.OrdinalIgnoreCase)) && (preferredBaud == 0 || (cached.Baud == preferredBaud && cached.Bits == bits && cached.Parity.ToString() == parityName && cached.Stop.ToString() == stopName));
        string confirmedPort = reuse ? cached!.Port : "";
        int confirmedBaud = reuse ? cached!.Baud : 0;
        int confirmedBits = reuse ? cached!.Bits : bits;
        Parity confirmedParity = reuse ? cached!.Parity : Parity.None;
        StopBits confirmedStop = reuse ? cached!.Stop : StopBits.One;
        // Names that cannot be parsed fall back to no parity and one stop bit.
        var parity = Enum.TryParse<Parity>(parityName, true, out var p) ? p : Parity.None;
        var stop = Enum.TryParse<StopBits>(stopName, true, out var s) ? s : StopBits.One;
        try
        {
            while (!token.IsCancellationRequested)
            {
                string[] ports = [.. PortNames()];
                // A named port narrows the list to that port alone. Otherwise the confirmed port
                // sorts first, because false orders before true.
                if (preferred.Length > 0) ports = ports.Where(n => n.Equals(preferred, StringComparison.OrdinalIgnoreCase)).ToArray(); else if (confirmedPort.Length > 0) ports = ports.OrderBy(n => n != confirmedPort).ToArray();
                if (ports.Length == 0)
                {
                    SetStatus(preferred.Length > 0 ? preferred + " bulunamadı. USB/RS232 bağlantısını ve Aygıt Yöneticisi → Bağlantı Noktaları bölümünü kontrol edin." : "Windows'ta COM portu bulunamadı. Terazinin veri kablosunu ve USB/RS232 sürücüsünü kontrol edin.", version);
                    await Task.Delay(3000, token);
                    continue;
                }
                string attemptError = "";
                // Builds the candidates for each port: the confirmed profile on its port, then
                // either the single requested setting or eight rates, plus three 7E rates when 8N1
                // was asked. Distinct removes a repeat of the confirmed profile. Sorting puts the
                // cached entry first and then goes by rank across ports. With ports A and B and no
                // cache, the order is A@9600, B@9600, A@38400, B@38400.
                foreach (var (name, profile, _, _, _) in ports.SelectMany((name, portIndex) =>
                {
                    var profiles = new List<(int Baud, int Bits, Parity Parity, StopBits Stop)>();
                    if (name == confirmedPort) profiles.Add((confirmedBaud, confirmedBits, confirmedParity, confirmedStop));
                    if (preferredBaud > 0) profiles.Add((preferredBaud, bits, parity, stop));
                    else
                    {
                        foreach (var rate in new[] { 9600, 38400, 4800, 2400, 1200, 19200, 57600, 115200 }) profiles.Add((rate, bits, parity, stop));
                        if (bits == 8 && parity == Parity.None)
                            foreach (var rate in new[] { 9600, 4800, 2400 }) profiles.Add((rate, 7, Parity.Even, stop));
                    }
                    return profiles.Distinct().Select((profile, rank) => (name, profile, rank, portIndex, isCached: name == confirmedPort && profile == (confirmedBaud, confirmedBits, confirmedParity, confirmedStop)));
                }).OrderBy(x => x.isCached ? -1 : x.rank).ThenBy(x => x.portIndex).ToArray())
                {
                    token.ThrowIfCancellationRequested();
                    IScalePort? candidate = null;
                    try
                    {
                        candidate = factory.Create(name, profile.Baud, profile.Bits, profile.Parity, profile.Stop);
                        candidate.Open();
                        lock (gate)
                        {
                            // A stale loop returns without claiming the port; the finally block
                            // disposes the candidate.
                            if (version != revision) return;
                            port = candidate;
                            portName = name;
                            baud = profile.Baud;
                            // For 9600 baud, 8 bits, no parity and one stop bit, this reads "COM3
                            // · 9600 / 8N1". The letter is the first letter of the parity name,
                            // and the digit is the StopBits value.
                            status = name + " · " + profile.Baud + " / " + profile.Bits + profile.Parity.ToString()[0] + ((int)profile.Stop) + " · tartı verisi bekleniyor";
                        }
                        var decoder = new ScaleFrameDecoder();
                        var started = Environment.TickCount64; var lastValid = started; var lastBytes = started;
                        // fixedProfile holds when both a port and a baud were given. The first
                        // valid frame then confirms the setting, and the attempt never times out.
                        int valid = 0; bool confirmed = false, receivedAny = false; bool fixedProfile = preferred.Length > 0 && preferredBaud > 0;
                        while (!token.IsCancellationRequested && candidate.IsOpen)
                        {
                            var live = candidate.ReadExisting();
                            if (live.Length > 0)
                            {
                                receivedAny = true; lastBytes = Environment.TickCount64;
                                lock (gate) { lastDataAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); lastRaw = Visible(live); }
                                foreach (var frame in decoder.Push(live))
                                {
                                    lock (gate) lastFrame = Visible(frame);
                                    // A frame counts only if TryReadFrame accepts it and the
                                    // weight is from -100 to 100. Any other frame resets the count
                                    // before confirmation, clears the weight timestamp and raises
                                    // OnWeightUnavailable.
                                    if (BarcodeService.TryReadFrame(frame, out var weight, out _) && weight is >= -100 and <= 100)
                                    {
                                        valid++; lastValid = Environment.TickCount64;
                                        // In auto mode a setting is confirmed only after two valid
                                        // frames in a row.
                                        if (valid >= 2 || fixedProfile)
                                        {
                                            confirmed = true;
                                            confirmedPort = name; confirmedBaud = profile.Baud; confirmedBits = profile.Bits; confirmedParity = profile.Parity; confirmedStop = profile.Stop;
                                            RememberProfile(new GoodProfile(name, profile.Baud, profile.Bits, profile.Parity, profile.Stop));
                                            lock (gate) { lastWeightAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); lastKilograms = weight; status = name + " · " + profile.Baud + " · terazi verisi alınıyor"; }
                                            try { OnWeightReceived?.Invoke(frame); } catch { }
                                        }
                                    }
                                    else { if (!confirmed) valid = 0; lock (gate) lastWeightAt = 0; try { OnWeightUnavailable?.Invoke(); } catch { } }
                                }
                            }
                            // An unconfirmed auto attempt is dropped after 600 ms with no bytes,
                            // or after 1200 ms if some bytes arrived without two valid frames.
                            if (!fixedProfile && !confirmed && Environment.TickCount64 - started > (receivedAny ? 1200 : 600)) break;
                            // A confirmed auto session ends after 20 s without a valid weight. The
                            // next pass puts this port and profile first.
                            if (confirmed && !fixedProfile && Environment.TickCount64 - lastValid > 20000) break;
                            // A fixed profile never moves on. After 5 s of silence it only sets a
                            // hint status on each poll.
                            if (fixedProfile && Environment.TickCount64 - lastBytes > 5000) SetStatus(name + " açık, veri gelmiyor. Terazide sürekli RS232 çıkışını açın veya PRINT tuşunu deneyin; hız ayarını kontrol edin.", version);
                            // Polls every 10 ms. Cancelling the token throws here and ends the
                            // scan through the outer catch.
                            await Task.Delay(10, token);
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                    catch (Exception ex)
                    {
                        // An error while opening or reading is kept as the pass result, and the
                        // loop moves on to the next candidate.
                        attemptError = name + " açılamadı: " + ex.Message + " Başka tartı programı bu portu kullanıyor olabilir.";
                        SetStatus(attemptError, version);
                    }
                    finally
                    {
                        // Clears the shared port only if it is still this candidate, since Start
                        // may already have closed or replaced it.
                        lock (gate) { if (port == candidate) { port = null; portName = ""; } }
                        try { candidate?.Dispose(); } catch { }
                    }
                }
                // The pass ended with no lasting session. The last error, or a general message, is
                // shown before rescanning after 2.5 s.
                SetStatus(attemptError.Length > 0 ? attemptError : "Tartı verisi doğrulanamadı. Portlar yeniden aranacak. Bağlantı hızını veya terazinin sürekli veri çıkışını kontrol edin.", version);
                await Task.Delay(2500, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
    /// <summary>
    /// Keeps the first 180 characters and writes control and non-ASCII characters as hex escapes,
    /// for example a carriage return as \x0D.
    /// </summary>
    private static string Visible(string value)
    {
        var sb = new StringBuilder();
        foreach (char c in value.Take(180)) sb.Append(c is < ' ' or > '~' ? "\\x" + ((int)c).ToString("X2") : c.ToString());
        return sb.ToString();
    }

    private void SetStatus(string value, int version)
    {
        // Messages from a loop whose version is stale are dropped.
        lock (gate) if (version == revision) status = value;
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            // Bumping the revision turns the running loop's port claims and status writes into
            // no-ops. The worker task is cancelled but not awaited.
            revision++;
            cancellation?.Cancel();
            ClosePort();
            cancellation?.Dispose();
        }
    }
}
