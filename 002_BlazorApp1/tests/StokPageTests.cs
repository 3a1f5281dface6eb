/*
 * The barcode stock terminal page (/stok) on its real TerminalService: login, CSV template round
 * trip, IN, OUT and undo with the stock shown per depot.
 */
using BlazorApp1.Components.Pages;
using BlazorApp1.Services;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BlazorApp1.Tests;

/// <summary>
/// Renders the real Stok component on a real TerminalService, driving it through element ids and
/// reading stock from the rendered depot tables.
/// </summary>
public class StokPageTests
{
    /// <summary>
    /// Each call makes a fresh context and a terminal in a new temporary folder; loose JS interop
    /// lets calls that have no setup return defaults, and the caller must dispose the context.
    /// </summary>
    static (BunitContext Context, IRenderedComponent<Stok> Page, TerminalService Terminal) Open()
    {
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        var terminal = new TerminalService(Station.Folder());
        context.Services.AddSingleton(terminal);
        return (context, context.Render<Stok>(), terminal);
    }

    /// <summary>
    /// Uses the rendered form, so the page must still be showing #login-form.
    /// </summary>
    static void Login(IRenderedComponent<Stok> page, string key)
    {
        page.Find("#admin-key").Change(key);
        page.Find("#login-form button").Click();
    }

    /// <summary>
    /// Finds the one summary whose heading text equals the depot name; Single throws if there are
    /// none or several.
    /// </summary>
    static AngleSharp.Dom.IElement Summary(IRenderedComponent<Stok> page, string warehouse)
        => page.FindAll(".warehouse-summary").Single(d => d.QuerySelector("h3")!.TextContent == warehouse);

    /// <summary>
    /// Returns a product row's data cells in the depot's table, box count then grams, e.g. ["3",
    /// "3750"].
    /// </summary>
    static string[] StockRow(IRenderedComponent<Stok> page, string warehouse, string product)
        => Summary(page, warehouse).QuerySelectorAll("tbody tr").Single(r => r.QuerySelector("th")!.TextContent == product)
            .QuerySelectorAll("td").Select(c => c.TextContent).ToArray();

    /// <summary>
    /// The footer cells hold the depot's totals in the same order.
    /// </summary>
    static string[] Total(IRenderedComponent<Stok> page, string warehouse)
        => Summary(page, warehouse).QuerySelectorAll("tfoot td").Select(c => c.TextContent).ToArray();

    static void Submit(IRenderedComponent<Stok> page) => page.Find("form").Submit();

    /// <summary>
    /// Fills an OUT of the NCRN 10 GR barcode at 1250 g from Merkez to a customer; each test sets
    /// the box count itself.
    /// </summary>
    static void FillOut(IRenderedComponent<Stok> page)
    {
        page.Find("#barcode").Change(Station.Code + "01250");
        page.Find("#mode-out").Change("OUT");
        page.Find("#source").Change("Merkez");
        page.Find("#target").Change("Müşteri A");
    }

    [Fact]
    public void WrongKeyIsRefused()
    {
        var (context, page, _) = Open();
        using var _c = context;
        Login(page, "yanlis-anahtar");
        Assert.Contains("Terminal şifresi hatalı.", page.Markup);
        Assert.NotNull(page.Find("#login-form"));
    }

    [Fact]
    public void CsvImportThenInOutAndUndoShowTheStock()
    {
        var (context, page, terminal) = Open();
        using var _c = context;
        Login(page, terminal.Key);

        page.FindAll("button").Single(b => b.TextContent == "CSV şablonunu indir").Click();
        // The download goes through the saveTextFile JS call, whose second argument is the file
        // text.
        var template = (string)context.JSInterop.Invocations["saveTextFile"].Single().Arguments[1]!;
        // The template starts with a byte-order mark and a semicolon-separated header ending in
        // CRLF.
        Assert.StartsWith("\uFEFFTür;Kimlik;Ad;Kod\r\n", template);
        // Fills in ncrn-10's empty code and adds two depots; the second is quoted because its name
        // contains the separator, and the import must keep it as one name.
        var csv = template.Replace("Ürün;ncrn-10;NCRN 10 GR;\r\n", $"Ürün;ncrn-10;NCRN 10 GR;{Station.Code}\r\n") + "Depo;;Merkez;\r\nDepo;;\"Şube; Arka\";\r\n";
        // The file read is answered by readChosenFile for the catalog-file input, which the change
        // event below triggers.
        context.JSInterop.Setup<string>("readChosenFile", "catalog-file").SetResult(csv);
        page.Find("#catalog-file").Change("");
        Assert.Contains("CSV içe aktarıldı.", page.Markup);
        Assert.Equal(["Merkez", "Şube; Arka"], page.FindAll(".warehouse-summary h3").Select(h => h.TextContent));

        page.Find("#barcode").Change(Station.Code + "01250");
        // Entering the barcode shows its last five digits as the grams part.
        Assert.Contains("Son 5 hane <strong>01250</strong>", page.Markup);
        page.Find("#target").Change("Merkez");
        page.Find("#device").Change("T1");
        // Choosing rack-3 sets the box count to 3: 3 × 1250 g = 3750 g into Merkez.
        page.Find("#rack-3").Change("3");
        Submit(page);
        Assert.Contains("İşlem kaydedildi.", page.Markup);
        Assert.Equal(["3", "3750"], StockRow(page, "Merkez", "NCRN 10 GR"));

        page.Find("#barcode").Change(Station.Code + "01000");
        page.Find("#target").Change("Şube; Arka");
        page.Find("#rack-1").Change("1");
        Submit(page);
        // The second IN, 1 box of 1000 g, went to the other depot, so Merkez's totals stay 3 and
        // 3750.
        Assert.Equal(["3", "3750"], Total(page, "Merkez"));
        Assert.Equal(["1", "1000"], Total(page, "Şube; Arka"));

        FillOut(page);
        page.Find("#rack-1").Change("1");
        Submit(page);
        // An OUT of one 1250 g box: 3 − 1 = 2 boxes and 3750 − 1250 = 2500 g.
        Assert.Equal(["2", "2500"], StockRow(page, "Merkez", "NCRN 10 GR"));

        var rows = page.FindAll("tbody tr.undoable-row");
        Assert.Equal(3, rows.Count);
        // The first undoable row is the latest movement, the OUT, since undoing it brings Merkez
        // back to 3 and 3750.
        rows[0].QuerySelector("button")!.Click();
        // The undo only runs after the confirm button, and the row is then marked as undone.
        page.FindAll("button").Single(b => b.TextContent == "Onayla").Click();
        Assert.Contains("İşlem geri alındı.", page.Markup);
        Assert.Equal(["3", "3750"], StockRow(page, "Merkez", "NCRN 10 GR"));
        Assert.Contains("Geri alındı", page.Find("table tbody tr").TextContent);
    }

    [Fact]
    public void ServiceRefusalsAndBadCsvShowTheirMessage()
    {
        var (context, page, terminal) = Open();
        using var _c = context;
        // Only Merkez is configured, and nothing has been recorded in it.
        terminal.Configure(Station.Configuration(["Merkez"]));
        Login(page, terminal.Key);

        FillOut(page);
        page.Find("#device").Change("T1");
        Submit(page);
        // The OUT from an empty depot is refused by the service and its message shown on the page.
        Assert.Contains("Kaynak depoda yeterli koli veya kilogram yok.", page.Markup);

        // A box count of 0 is outside the accepted 1 to 10000 range.
        page.Find("#rack-count").Input("0");
        Submit(page);
        Assert.Contains("Koli miktarı 1 ile 10000 arasında olmalıdır.", page.Markup);

        // An unclosed quote makes the CSV unreadable.
        context.JSInterop.Setup<string>("readChosenFile", "catalog-file").SetResult("ad,kod\n\"açık");
        page.Find("#catalog-file").Change("");
        Assert.Contains("CSV dosyası okunamadı.", page.Markup);
        // A failed import leaves the configured depots as they were.
        Assert.Equal(["Merkez"], page.FindAll(".warehouse-summary h3").Select(h => h.TextContent));
    }
}
