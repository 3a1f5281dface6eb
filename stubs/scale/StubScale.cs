/*
 * Stand-in for the serial weighing scale, compiled into the station only when it is built with
 * -p:Stubs=true. It lists one port, COM1, and sends about ten frames a second in the form
 * BarcodeService.TryReadFrame reads ("ST,GS,+  1.234kg"). The weight comes from a small text file
 * (STATION_SCALE_FILE, else station-scale.txt in the temp folder): a number of kilograms, stable
 * unless the file also holds the word US, e.g. "2.000" or "2.000 US". A missing or unreadable
 * file weighs 0.000.
 */
using System.Globalization;
using System.IO.Ports;
using BlazorApp1.Services;

[assembly: HostingStartup(typeof(BlazorApp1.Stubs.StubScaleStartup))]

namespace BlazorApp1.Stubs;

/// <summary>Registers the stand-in scale, so ScaleService is built on it.</summary>
public sealed class StubScaleStartup : IHostingStartup
{
    public void Configure(IWebHostBuilder builder) => builder.ConfigureServices(services =>
        services.AddSingleton<IScalePortFactory>(new StubScalePortFactory(
            Environment.GetEnvironmentVariable("STATION_SCALE_FILE") is { Length: > 0 } file ? file : Path.Combine(Path.GetTempPath(), "station-scale.txt"))));
}

public sealed class StubScalePortFactory(string weightFile) : IScalePortFactory
{
    public string[] Names() => ["COM1"];
    public IScalePort Create(string name, int baud, int bits, Parity parity, StopBits stop)
        => name == "COM1" ? new StubScalePort(weightFile) : throw new IOException(name + " yok.");
}

public sealed class StubScalePort(string weightFile) : IScalePort
{
    long lastFrameAt;
    public bool IsOpen { get; private set; }
    public void Open() => IsOpen = true;
    public void Dispose() => IsOpen = false;

    public string ReadExisting()
    {
        if (!IsOpen) throw new InvalidOperationException("Port kapalı.");
        if (Environment.TickCount64 - lastFrameAt < 100) return "";
        lastFrameAt = Environment.TickCount64;
        string text;
        try { text = File.Exists(weightFile) ? File.ReadAllText(weightFile) : ""; } catch (IOException) { text = ""; }
        var parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var kilograms = parts.Length > 0 && decimal.TryParse(parts[0].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var k) ? k : 0m;
        var status = parts.Any(p => p.Equals("US", StringComparison.OrdinalIgnoreCase)) ? "US" : "ST";
        return $"{status},GS,{(kilograms < 0 ? '-' : '+')}{Math.Abs(kilograms).ToString("0.000", CultureInfo.InvariantCulture),7}kg\r\n";
    }
}
