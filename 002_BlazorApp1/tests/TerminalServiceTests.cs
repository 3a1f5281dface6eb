/*
 * TerminalService rules: records, undo, configuration, label registration and repeated ids.
 */
using System.Text.Json;
using BlazorApp1.Services;

namespace BlazorApp1.Tests;

public class TerminalServiceTests
{
    /// <summary>
    /// Serializes Snapshot with default options, so property names keep their C# casing (Warehouse,
    /// Grams, Quantity) unlike the camelCase API replies; Single needs exactly one stock line for
    /// the depot.
    /// </summary>
    static JsonElement Stock(TerminalService terminal, string warehouse)
        => JsonSerializer.SerializeToElement(terminal.Snapshot()).GetProperty("stock").EnumerateArray().Single(s => s.GetProperty("Warehouse").GetString() == warehouse);

    [Fact]
    public void NewStoreHasARandomKeyThatSurvivesARestart()
    {
        var folder = Station.Folder();
        // A new folder creates a key; a second service on the same folder reads the same key back
        // and accepts it.
        var key = new TerminalService(folder).Key;
        Assert.Matches("^[0-9a-f]{32}$", key);
        Assert.Equal(key, new TerminalService(folder).Key);
        Assert.True(new TerminalService(folder).Authenticate(key));
        // Another folder gets a different key.
        Assert.NotEqual(key, new TerminalService(Station.Folder()).Key);
    }

    [Fact]
    public void RecordChecksStockBoxesDepotsAndRepeats()
    {
        var terminal = Station.Terminal(Station.Folder());
        // Two boxes of 300 g each: Merkez holds 2 boxes and 600 g.
        var first = Station.Movement("IN", "", "Merkez", boxes: 2, grams: "00300");
        var entry = terminal.Record(first);
        // Recording the same movement again returns the stored entry instead of adding to stock.
        Assert.Same(entry, terminal.Record(first));
        // The same id with different content is refused, not treated as a repeat.
        Assert.Throws<InvalidOperationException>(() => terminal.Record(first with { Quantity = 3 }));
        // 600 g in 2 boxes: 3 boxes of 100 g are refused though the grams would do.
        Assert.Throws<InvalidOperationException>(() => terminal.Record(Station.Movement("OUT", "Merkez", "Müşteri", boxes: 3, grams: "00100")));
        // A transfer needs two different depots, an IN takes no source, the weight must be above
        // zero and the product code must be known; each breach is an argument error.
        Assert.Throws<ArgumentException>(() => terminal.Record(Station.Movement("TRANSFER", "Merkez", "Merkez")));
        Assert.Throws<ArgumentException>(() => terminal.Record(Station.Movement("IN", "Şube", "Merkez")));
        Assert.Throws<ArgumentException>(() => terminal.Record(Station.Movement("IN", "", "Merkez", grams: "00000")));
        Assert.Throws<ArgumentException>(() => terminal.Record(Station.Movement("IN", "", "Merkez") with { Barcode = "999999999999901250" }));
        // One 300 g box moves on: Merkez keeps 1 box and 300 g, Şube gets 300 g.
        terminal.Record(Station.Movement("TRANSFER", "Merkez", "Şube", boxes: 1, grams: "00300"));
        Assert.Equal((300, 1), (Stock(terminal, "Merkez").GetProperty("Grams").GetInt32(), Stock(terminal, "Merkez").GetProperty("Quantity").GetInt32()));
        Assert.Equal(300, Stock(terminal, "Şube").GetProperty("Grams").GetInt32());
    }

    [Fact]
    public void UndoTakesOpenBoxesOnlyAndNeedsTheGoodsStillThere()
    {
        var terminal = Station.Terminal(Station.Folder());
        // Four boxes of 1250 g, 5000 g in all.
        var inbound = Station.Movement("IN", "", "Merkez", boxes: 4);
        terminal.Record(inbound);
        var partial = new TerminalService.UndoRequest(Guid.NewGuid(), inbound.Id, "T1", 1);
        // Undoing one box reports 1 box and 1250 g.
        var undone = terminal.Undo(partial);
        Assert.Equal((1, 1250), (undone.Request.Quantity, undone.Grams));
        // The same undo id is answered with the stored result whatever quantity it now carries,
        // but the same id from another device is refused.
        Assert.Same(undone, terminal.Undo(partial with { Quantity = 0 }));
        Assert.Throws<InvalidOperationException>(() => terminal.Undo(partial with { Device = "T2" }));
        // Only 3 boxes are still open after the partial undo, so asking for 4 is refused.
        Assert.Throws<InvalidOperationException>(() => terminal.Undo(new(Guid.NewGuid(), inbound.Id, "T1", 4)));
        // Three boxes left the depot, so the IN can't be undone any more.
        terminal.Record(Station.Movement("OUT", "Merkez", "Müşteri", boxes: 3));
        // 4 boxes in, 1 undone and 3 out leave none of them in Merkez.
        Assert.Throws<InvalidOperationException>(() => terminal.Undo(new(Guid.NewGuid(), inbound.Id, "T1")));
        // An undo can't itself be undone; its id is rejected as an argument.
        Assert.Throws<ArgumentException>(() => terminal.Undo(new(Guid.NewGuid(), undone.Request.Id, "T1")));
        // With no quantity the undo takes every open box: both 1250 g boxes, 2500 g.
        var all = terminal.Undo(new(Guid.NewGuid(), terminal.Record(Station.Movement("IN", "", "Şube", boxes: 2)).Request.Id, "T1"));
        Assert.Equal((2, 2500), (all.Request.Quantity, all.Grams));
    }

    [Fact]
    public void ConfigureKeepsHistoryConsistent()
    {
        var terminal = Station.Terminal(Station.Folder());
        // Şube now has history.
        terminal.Record(Station.Movement("IN", "", "Şube"));
        // Dropping a depot with history, changing the code of a product in history, and a blank
        // depot name are each refused.
        Assert.Throws<ArgumentException>(() => terminal.Configure(Station.Configuration(["Merkez"])));
        Assert.Throws<ArgumentException>(() => terminal.Configure(Station.Configuration(["Merkez", "Şube"], code: "1111111111111")));
        Assert.Throws<ArgumentException>(() => terminal.Configure(Station.Configuration(["Merkez", " "])));
        // Products of a config with the new depot Yeni; Merkez is left out, which the last
        // Configure accepts since nothing was recorded there.
        var products = Station.Configuration(["Şube", "Yeni"]).Products;
        // Leaving out the first product of the list, or giving ghpc-1 the code ncrn-10 already
        // has, is refused.
        Assert.Throws<ArgumentException>(() => terminal.Configure(new(["Şube"], [.. products.Skip(1)])));
        Assert.Throws<ArgumentException>(() => terminal.Configure(new(["Şube"], [.. products.Select(p => p.Id == "ghpc-1" ? p with { Code = Station.Code } : p)])));
        terminal.Configure(new(["Şube", "Yeni"], products));
        // The catalog then lists the new depot.
        Assert.Contains("Yeni", JsonSerializer.Serialize(terminal.Catalog()));
    }

    [Fact]
    public void RegisterLabelFillsTheCodeThenAddsAliasesThatCountAsTheProduct()
    {
        var terminal = new TerminalService(Station.Folder());
        // ncrn-10 starts with no code.
        terminal.Configure(Station.Configuration(["Merkez"], code: ""));
        // Registering the product's own id fills in its empty code.
        Assert.Equal("ncrn-10", terminal.RegisterLabel("ncrn-10", "NCRN 10 GR", Station.Code));
        // With no id, the name is matched ignoring letter case, and the new code becomes an alias
        // of ncrn-10.
        Assert.Equal("ncrn-10", terminal.RegisterLabel("", "ncrn 10 gr", "2000000000001"));
        Assert.Equal("ghpc-1", terminal.RegisterLabel("ghpc-1", "GHPC 1 GR", "0000000000001"));
        // A code already held by another product can't be registered for ghpc-1.
        Assert.Throws<ArgumentException>(() => terminal.RegisterLabel("ghpc-1", "GHPC 1 GR", Station.Code));
        // An unknown name with no id gets an id made of custom- and the code.
        Assert.Equal("custom-3000000000001", terminal.RegisterLabel("", " Yeni Ürün ", "3000000000001"));
        // Recoded, the product keeps its id; another product on its former code gets an id of its own.
        var products = Station.Configuration(["Merkez"]).Products.Append(new("custom-3000000000001", "Yeni Ürün", "3000000000002")).ToList();
        terminal.Configure(new(["Merkez"], products));
        // The former code is free again but its id is taken, so the new product gets the -2
        // suffix.
        Assert.Equal("custom-3000000000001-2", terminal.RegisterLabel("", "Başka Ürün", "3000000000001"));
        terminal.Configure(new(["Merkez"], [.. products, new("custom-3000000000001-2", "Başka Ürün", "3000000000001")]));
        // A barcode on the alias code, registered before two Configure calls, still counts as
        // ncrn-10 and is reported under its main code and name.
        terminal.Record(Station.Movement("IN", "", "Merkez") with { Barcode = "200000000000101250" });
        var stock = Stock(terminal, "Merkez");
        Assert.Equal((Station.Code, "NCRN 10 GR"), (stock.GetProperty("Code").GetString(), stock.GetProperty("Product").GetString()));
    }

    [Fact]
    public void ScansAreStoredOnceAndUnknownCodesKept()
    {
        var terminal = Station.Terminal(Station.Folder());
        // A 13-digit code then 00250: the unknown code is still stored, with 250 g and the
        // placeholder product name.
        var scan = new TerminalService.Scan(Guid.NewGuid(), "123456789012300250", "T1");
        var stored = terminal.RecordScan(scan);
        Assert.Equal(("Tanımsız ürün", 250), (stored.Product, stored.Grams));
        // A repeated scan id returns the stored object; the same id from another device is
        // refused.
        Assert.Same(stored, terminal.RecordScan(scan));
        Assert.Throws<InvalidOperationException>(() => terminal.RecordScan(scan with { Device = "T2" }));
        // A barcode too short to hold a code and a weight is an argument error.
        Assert.Throws<ArgumentException>(() => terminal.RecordScan(new(Guid.NewGuid(), "12345", "T1")));
    }
}
