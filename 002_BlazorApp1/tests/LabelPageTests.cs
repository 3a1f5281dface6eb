/*
 * The label workshop page (/) as the program joins it: real BarcodeService, ScaleService on a test
 * scale, LabelBridgeService settings, TerminalService, and a test browser answering the page's
 * JavaScript calls with its own localStorage.
 */
using BlazorApp1.Components.Pages;
using BlazorApp1.Services;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System.IO.Ports;

namespace BlazorApp1.Tests;

/// <summary>A scale on COM9 that sends Frame on every read.</summary>
public sealed class TestScale : IScalePortFactory, IScalePort
{
    /// <summary>
    /// Frame is volatile so that a change made by a test is seen by whichever thread reads the
    /// port.
    /// </summary>
    public volatile string Frame = "ST,GS,+  0.000kg";
    public string[] Names() => ["COM9"];
    /// <summary>
    /// Every port the service creates is this same instance, whatever the settings, so tests
    /// control the port it reads.
    /// </summary>
    public IScalePort Create(string name, int baud, int bits, Parity parity, StopBits stop) => this;
    public bool IsOpen { get; private set; }
    public void Open() => IsOpen = true;
    /// <summary>
    /// Each read returns the current frame ended with CRLF.
    /// </summary>
    public string ReadExisting() => Frame + "\r\n";
    public void Dispose() => IsOpen = false;
}

/// <summary>Answers the page's JavaScript: localStorage, item positions and rasters.</summary>
public sealed class TestBrowser : IJSRuntime
{
    public Dictionary<string, string> Storage { get; } = [];
    public List<(string Name, object?[] Args)> Calls { get; } = [];
    /// <summary>
    /// SavedTemplateLoadsBackAfterAReload changes the item-parti entry in this string between the
    /// two page instances.
    /// </summary>
    public string Positions = """{"item-logo":{"top":20,"left":120},"item-title":{"top":100,"left":50},"item-urt":{"top":160,"left":20},"item-stt":{"top":190,"left":20},"item-parti":{"top":220,"left":20},"item-weight":{"top":160,"left":260},"item-barcode1":{"top":250,"left":50}}""";

    public ValueTask<T> InvokeAsync<T>(string identifier, object?[]? args) => InvokeAsync<T>(identifier, CancellationToken.None, args);
    public ValueTask<T> InvokeAsync<T>(string identifier, CancellationToken cancellationToken, object?[]? args)
    {
        // Every call is recorded before it is answered. Identifiers not listed here get a null
        // result.
        args ??= [];
        Calls.Add((identifier, args));
        object? result = null;
        if (identifier == "localStorage.getItem") result = Storage.GetValueOrDefault((string)args[0]!);
        else if (identifier == "localStorage.setItem") Storage[(string)args[0]!] = (string)args[1]!;
        else if (identifier == "localStorage.removeItem") Storage.Remove((string)args[0]!);
        else if (identifier == "getPositions") result = Positions;
        else if (identifier == "companyPrintRaster") result = new Home.FirmaRaster { Data = Convert.ToBase64String([0x0F, 0xF0, 0x00, 0xFF, 0xAA, 0x55]), Left = 120, Top = 20, WidthBytes = 2, Height = 3 };
        return ValueTask.FromResult((T)result!);
    }
}

/// <summary>
/// Renders Home with real services registered as singletons. The CloudStockService is built with no
/// handler, and printing goes to a file in a fresh folder.
/// </summary>
public sealed class LabelPage : IDisposable
{
    public BunitContext Context { get; } = new();
    public TestScale Scale { get; } = new();
    public TestBrowser Browser { get; }
    public LabelBridgeService Bridge { get; }
    public string PrinterFile { get; }
    public IRenderedComponent<Home> Page { get; private set; } = null!;

    public LabelPage(TestBrowser? browser = null)
    {
        var folder = Station.Folder();
        PrinterFile = Path.Combine(folder, "etiket.prn");
        Browser = browser ?? new TestBrowser();
        var scale = new ScaleService(Scale);
        var cloud = new CloudStockService(null, folder);
        var terminal = Station.Terminal(folder);
        Bridge = new LabelBridgeService(cloud, scale, terminal);
        Bridge.Configure(PrinterFile, "", 0);
        Context.Services.AddSingleton(scale).AddSingleton(cloud).AddSingleton(terminal).AddSingleton(Bridge)
            .AddSingleton(new BarcodeService()).AddSingleton<IJSRuntime>(Browser);
        Page = Context.Render<Home>();
    }

    // The scale's weight events share the renderer, so each action waits for its handler.
    public void Click(string text) => Page.FindAll("button, .menu-title").First(b => b.TextContent.Contains(text)).ClickAsync(new()).GetAwaiter().GetResult();
    /// <summary>
    /// Finds the input by its aria-label and waits for the change handler to finish.
    /// </summary>
    public void Field(string label, string value) => Page.Find($"[aria-label='{label}']").ChangeAsync(new() { Value = value }).GetAwaiter().GetResult();
    public string Notice => string.Join(" ", Page.FindAll(".notice").Select(n => n.TextContent));
    public string Metric(int index) => Page.FindAll(".metrics strong")[index].TextContent;
    /// <summary>
    /// Counts history rows that have no class and are not the empty-state placeholder.
    /// </summary>
    public int Printed => Page.FindAll(".history-panel tbody tr").Count(r => r.ClassList.Length == 0 && r.QuerySelector(".empty-state") is null);

    public void ConnectScale()
    {
        Click("Teraziye bağlan");
        // Waits up to five seconds for the connection pill to report the scale as connected.
        Page.WaitForAssertion(() => Assert.Contains("Terazi bağlı", Page.Find(".connection-pill").TextContent), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// The bridge service is disposed before the rendering context.
    /// </summary>
    public void Dispose() { Bridge.Dispose(); Context.Dispose(); }
}

public class LabelPageTests
{
    [Fact]
    public void ManualWeightPrintWritesTheEplStreamAndHistory()
    {
        using var station = new LabelPage();
        station.Click("Ağırlığı elle gir");
        // The page accepts "1,250" even though BarcodeService refuses a comma. The printed barcode
        // "868154670005401250" is the same as the BarcodeService example for 1.250 kg.
        station.Field("Net ağırlık (kg)", "1,250");
        station.Click("ETİKETİ BAS");

        var stream = File.ReadAllBytes(station.PrinterFile);
        var text = System.Text.Encoding.Latin1.GetString(stream);
        Assert.StartsWith("N\nZB\nI8,E,001\nQ400,24\nA50,100,0,4,1,2,N,\"FROZEN CHICKEN BUTTERFLY\"\nA260,160,0,5,2,2,N,\"1.250 KG\"\n", text);
        Assert.Contains("A20,220,0,2,1,1,N,\"1024\"\nB50,250,0,1,2,2,70,B,\"868154670005401250\"\nGW120,20,2,3,", text);
        // The company raster bytes come last in the stream, just before P1.
        Assert.EndsWith(",\x0F\xF0\x00\xFF\xAA\x55\nP1\n", text);
        Assert.Equal(1, station.Printed);
        Assert.Contains("1.250 kg", station.Page.Find(".history-panel tbody").TextContent);
        Assert.Contains("Etiket yazıcıya gönderildi.", station.Notice);

        // The export goes through a downloadProductionCsv browser call, whose first argument holds
        // the CSV text.
        station.Click("CSV dışa aktar");
        var export = station.Browser.Calls.Single(c => c.Name == "downloadProductionCsv");
        Assert.Contains("868154670005401250", (string)export.Args[0]!);
    }

    [Fact]
    public void AutomaticModePrintsOncePerStableLoad()
    {
        using var station = new LabelPage();
        station.ConnectScale();
        station.Click("Otomatik baskıyı aç");
        station.Scale.Frame = "ST,GS,+  2.000kg";
        station.Page.WaitForAssertion(() => Assert.Equal(1, station.Printed), TimeSpan.FromSeconds(5));
        Assert.Contains("\"2.000 KG\"", File.ReadAllText(station.PrinterFile));
        // Holding the same stable load for half a second must not print a second label.
        Thread.Sleep(500);
        Assert.Equal(1, station.Printed);

        // The net weight has to return to zero before the new load of 2.010 kg prints the second
        // label.
        station.Scale.Frame = "ST,GS,+  0.000kg";
        station.Page.WaitForAssertion(() => Assert.StartsWith("0.000", station.Metric(1)), TimeSpan.FromSeconds(5));
        station.Scale.Frame = "ST,GS,+  2.010kg";
        station.Page.WaitForAssertion(() => Assert.Equal(2, station.Printed), TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void SavedTemplateLoadsBackAfterAReload()
    {
        var browser = new TestBrowser();
        using (var station = new LabelPage(browser))
        {
            station.Click("İÇERİK DÜZENLE");
            station.Field("Ürün adı", "TAVUK KANAT");
            station.Field("Parti numarası", "77");
            station.Click("ŞABLONLAR");
            station.Field("Şablon adı", "KANAT");
            station.Click("KAYDET");
            Assert.Contains("Şablon kaydedildi.", station.Notice);
            station.Click("İÇERİK DÜZENLE");
            station.Field("Ürün adı", "BAŞKA");
            station.Click("ŞABLONLAR");
            station.Page.FindAll(".btn-link").Single(b => b.TextContent == "KANAT").Click();
            Assert.Equal("TAVUK KANAT", station.Page.Find("#item-title").TextContent.Trim());
        }
        // Storage is shared with the new page through the same browser, while the positions it
        // reports are changed for item-parti.
        browser.Positions = browser.Positions.Replace("\"top\":220,\"left\":20", "\"top\":230,\"left\":40");
        using var reloaded = new LabelPage(browser);
        reloaded.Page.WaitForAssertion(() => Assert.Equal("TAVUK KANAT", reloaded.Page.Find("#item-title").TextContent.Trim()));
        Assert.Equal("77", reloaded.Page.Find("#item-parti").TextContent.Trim());
        // The last setPositions call still holds the template's 220,20 for item-parti, not the
        // browser's changed 230,40.
        Assert.Contains("\"item-parti\":{\"top\":220,\"left\":20}", (string)browser.Calls.Last(c => c.Name == "setPositions").Args[0]!);
    }

    [Theory]
    [InlineData("İÇERİK DÜZENLE", "Üretim tarihi (gg.aa.yyyy)", "2026-01-01", "Tarihleri gg.aa.yyyy biçiminde girin")]
    [InlineData("İÇERİK DÜZENLE", "Son tüketim tarihi (gg.aa.yyyy)", "01.01.2000", "son tüketim üretimden önce olamaz")]
    [InlineData("İÇERİK DÜZENLE", "Ürün adı", "TAVUK \"KANAT\"", "çift tırnak ve satır sonu kullanmayın")]
    [InlineData("İÇERİK DÜZENLE", "Ana barkod", "86815A", "Ana barkod 1 ile 64 rakam")]
    [InlineData("KÂĞIT & TUVAL", "Tuval", "80", "Etiket ölçülerini kontrol edin.")]
    public void InvalidLabelsAreNotPrinted(string menu, string field, string value, string message)
    {
        using var station = new LabelPage();
        station.Click("Ağırlığı elle gir");
        station.Field("Net ağırlık (kg)", "1.000");
        station.Click(menu);
        // The third number input of that menu is the one set to 80.
        if (field == "Tuval") station.Page.FindAll("input[type=number]")[2].Change(value);
        else station.Field(field, value);
        station.Click("ETİKETİ BAS");
        Assert.Contains(message, station.Notice);
        Assert.False(File.Exists(station.PrinterFile));
    }

    [Fact]
    public void NonAsciiSecondBarcodeIsNotPrinted()
    {
        using var station = new LabelPage();
        station.Click("İÇERİK DÜZENLE");
        // Ticking the checkbox turns on the second barcode field, which is then filled with
        // non-ASCII text.
        station.Page.Find("input.form-check-input").Change(true);
        station.Field("İkinci barkod", "ÇİFT");
        station.Click("Ağırlığı elle gir");
        station.Click("ETİKETİ BAS");
        Assert.Contains("Barkod için geçerli ASCII karakterleri girin.", station.Notice);
        Assert.False(File.Exists(station.PrinterFile));
    }

    [Fact]
    public void TareIsTakenFromTheScaleAndSubtracted()
    {
        using var station = new LabelPage();
        station.Click("Boş koliyi dara al");
        // Taking a tare is refused until the scale is connected.
        Assert.Contains("Dara almak için teraziyi bağlayın.", station.Notice);

        station.ConnectScale();
        station.Scale.Frame = "ST,GS,+  0.500kg";
        // Metric(1) shows the net weight and Metric(2) the tare. After the 0.500 kg load is taken
        // as tare, net reads 0.000, and a gross of 1.750 then reads 1.250.
        station.Page.WaitForAssertion(() => Assert.StartsWith("0.500", station.Metric(1)), TimeSpan.FromSeconds(5));
        station.Click("Boş koliyi dara al");
        Assert.StartsWith("0.500", station.Metric(2));
        Assert.Equal(0.5, station.Bridge.CurrentSettings().Tare);
        station.Page.WaitForAssertion(() => Assert.StartsWith("0.000", station.Metric(1)), TimeSpan.FromSeconds(5));
        station.Scale.Frame = "ST,GS,+  1.750kg";
        station.Page.WaitForAssertion(() => Assert.StartsWith("1.250", station.Metric(1)), TimeSpan.FromSeconds(5));

        // Resetting the tare brings net back to the full 1.750. SetTare rejects negative values
        // and NaN with ArgumentException.
        station.Click("Darayı sıfırla");
        Assert.Equal(0, station.Bridge.CurrentSettings().Tare);
        station.Page.WaitForAssertion(() => Assert.StartsWith("1.750", station.Metric(1)), TimeSpan.FromSeconds(5));
        Assert.Throws<ArgumentException>(() => station.Bridge.SetTare(-0.1));
        Assert.Throws<ArgumentException>(() => station.Bridge.SetTare(double.NaN));
    }
}
