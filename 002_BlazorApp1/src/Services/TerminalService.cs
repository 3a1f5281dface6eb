/*
 * Keeps the terminal's whole state in one JSON file and routes every read and write through a
 * single lock: the stored key, depots, products, extra product codes (aliases), raw scans and
 * stock movements. Each write checks the request against the current state, builds a shallow copy
 * holding the change, and hands it to Persist, so a failed check leaves nothing changed. Stock is
 * never stored. Stocks replays all entries whenever it is needed, and Record and Undo consult it
 * before goods leave a depot. Ids chosen by the caller let Record, RecordScan and Undo return the
 * earlier result when the same request arrives again.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace BlazorApp1.Services;

/// <summary>
/// Tracks warehouse movements exactly once using caller-generated operation IDs.
/// </summary>
public sealed class TerminalService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, and indenting keeps
    /// the saved file readable. RegisterLabel and RegisterLabels also use these options to compare
    /// product lists by their serialized text.
    /// </summary>
    static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
    readonly string path;
    /// <summary>
    /// Persist replaces this as a whole and never edits it in place. Readers take gate first, so
    /// they never see half of a change.
    /// </summary>
    State state;
    /// <summary>
    /// Every public read and write takes this lock. It is re-entrant for the same thread, which
    /// SetProductCode relies on when it calls Configure.
    /// </summary>
    readonly object gate = new();

    /// <summary>
    /// Creates the folder if needed, then loads terminal.json or starts from a fresh State with a
    /// new key. If the file deserializes to null, for example the JSON text null, it throws
    /// IOException instead of starting empty.
    /// </summary>
    public TerminalService(string directory)
    {
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, "terminal.json");
        state = File.Exists(path)
            ? JsonSerializer.Deserialize<State>(File.ReadAllText(path), json) ?? throw new IOException("Terminal kaydı okunamadı.")
            : new() { Key = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)) };
        // A fresh state gets a random 32-character key and is written at once, so the file
        // exists, and the operator can read the key there, from the first start.
        if (!File.Exists(path)) Persist(state);
    }

    /// <summary>
    /// Writes the full state to a sibling .tmp file, then moves it over terminal.json with
    /// overwrite, so the main file holds either the old or the new complete JSON. state is assigned
    /// only after the move succeeds. If writing throws, the in-memory state is unchanged.
    /// </summary>
    void Persist(State next)
    {
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(next, json));
        File.Move(temporary, path, true);
        state = next;
    }

    /// <summary>
    /// New lists hold the same immutable records, so adding to or replacing items in the copy's
    /// lists never alters state until Persist swaps it in.
    /// </summary>
    State Copy() => new() { Key = state.Key, Warehouses = [.. state.Warehouses], Products = [.. state.Products], Entries = [.. state.Entries], Scans = [.. state.Scans], Aliases = [.. state.Aliases] };

    public sealed record Product(string Id, string Name, string Code, bool Example = false);
    public sealed record ProductAlias(string ProductId, string Code);
    public sealed class State
    {
        public string Key { get; set; } = "";
        public List<string> Warehouses { get; set; } = [];
        /// <summary>
        /// Every default catalogue product starts with an empty code. FindProduct compares against
        /// 13-digit barcode prefixes, so these products stay unmatched until a code is set through
        /// Configure, SetProductCode or label registration.
        /// </summary>
        public List<Product> Products { get; set; } = [.. LabelProductCatalog.Defaults.Select(x => new Product(x.Id, x.Name, ""))];
        public List<Entry> Entries { get; set; } = [];
        public List<ScanEntry> Scans { get; set; } = [];
        public List<ProductAlias> Aliases { get; set; } = [];
    }

    /// <summary>
    /// Reverses is null for an original movement. An undo entry repeats the original's fields with
    /// a new Id, its own Device and Quantity, and Reverses set to the original Id. Quantity counts
    /// boxes.
    /// </summary>
    public sealed record Movement(Guid Id, string Barcode, string Mode, string Source, string Target, bool Example, string Device, int Quantity = 1, Guid? Reverses = null);
    public sealed record UndoRequest(Guid Id, Guid OriginalId, string Device, int Quantity = 0);
    /// <summary>
    /// Grams is the entry's total. Record stores grams per box times boxes, and Undo stores the
    /// share for the boxes it reverses.
    /// </summary>
    public sealed record Entry(Movement Request, string Product, int Grams, DateTimeOffset Received);
    public sealed record Scan(Guid Id, string Barcode, string Device);
    public sealed record ScanEntry(Scan Request, string Product, int Grams, bool Example, DateTimeOffset Received);
    /// <summary>
    /// Stocks produces one row per depot, product code and example flag, with totals replayed from
    /// entries.
    /// </summary>
    public sealed record Stock(string Warehouse, string Product, string Code, bool Example, long Grams, long Quantity);
    public sealed record Configuration(List<string> Warehouses, List<Product> Products);
    public sealed record LabelDefinition(string Id, string Name, string Code);

    public string Key { get { lock (gate) return state.Key; } }
    /// <summary>
    /// Returns false when the stored key is empty or the input is null. Otherwise it compares the
    /// UTF-8 bytes with FixedTimeEquals after checking that the lengths match.
    /// </summary>
    public bool Authenticate(string input)
    {
        string key = Key;
        if (string.IsNullOrEmpty(key) || input is null) return false;
        var a = Encoding.UTF8.GetBytes(input); var b = Encoding.UTF8.GetBytes(key);
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>
    /// Looks up a code among main product codes first, then among aliases, so a main code wins when
    /// both match. Returns null for an unknown code. Stocks, Record, Undo and Configure all resolve
    /// barcodes through this, so a barcode with an alias prefix counts under its product's main
    /// code.
    /// </summary>
    static Product? FindProduct(State s, string code) => s.Products.FirstOrDefault(p => p.Code == code) ??
        s.Products.FirstOrDefault(p => s.Aliases.Any(a => a.ProductId == p.Id && a.Code == code));

    /// <summary>
    /// Lists each product once with its main code, then once more per alias with the alias placed
    /// in Code, so a client can match any known prefix.
    /// </summary>
    public object Catalog() { lock (gate) return new {
        products = state.Products
            .Concat(state.Aliases.Select(a => state.Products.First(p => p.Id == a.ProductId) with { Code = a.Code }))
            .ToArray(),
        warehouses = state.Warehouses.ToArray() };
    }

    /// <summary>
    /// Scans are limited to the last 100 and, like entries, come newest first. Arrays are built
    /// inside the lock, so later writes do not change the result.
    /// </summary>
    public object Snapshot()
    {
        lock (gate) return new
        {
            products = state.Products.ToArray(),
            aliases = state.Aliases.ToArray(),
            warehouses = state.Warehouses.ToArray(),
            scans = state.Scans.TakeLast(100).Reverse().ToArray(),
            entries = state.Entries.AsEnumerable().Reverse().ToArray(),
            stock = Stocks(state).ToArray(),
        };
    }

    /// <summary>
    /// Records a raw scan without touching stock. An unknown prefix is stored as "Tanımsız ürün"
    /// rather than rejected. A repeated Id returns the stored entry only when the request record is
    /// equal by value; otherwise it throws a conflict.
    /// </summary>
    public ScanEntry RecordScan(Scan request)
    {
        lock (gate)
        {
            if (request.Id == Guid.Empty || !Regex.IsMatch(request.Barcode ?? "", @"\A[0-9]{18}\z") || string.IsNullOrWhiteSpace(request.Device) || request.Device.Length > 120)
                throw new ArgumentException("Okutma bilgisi geçersiz.");
            var existing = state.Scans.FirstOrDefault(x => x.Request.Id == request.Id);
            if (existing is not null) return existing.Request == request ? existing : throw new InvalidOperationException("Okutma kimliği farklı içerikle gönderildi.");
            // The first 13 digits are the product code and the last 5 are grams. For example,
            // 123456789012300250 gives code 1234567890123 and 250 g.
            int grams = int.Parse(request.Barcode[13..], CultureInfo.InvariantCulture);
            if (grams < 1) throw new ArgumentException("Ağırlık sıfır olamaz.");
            Product? product = FindProduct(state, request.Barcode[..13]);
            var scan = new ScanEntry(request, product?.Name ?? "Tanımsız ürün", grams, product?.Example ?? false, DateTimeOffset.UtcNow);
            var next = Copy(); next.Scans.Add(scan); Persist(next); return scan;
        }
    }

    /// <summary>
    /// Rebuilds stock by replaying every entry in order. An entry takes its grams and boxes from
    /// Source unless it is IN, and adds them to Target unless it is OUT. TRANSFER therefore does
    /// both, and the free-text destination of an OUT never gets stock. Undo entries flip the sign.
    /// Totals are keyed by the main code that FindProduct resolves, falling back to the raw prefix,
    /// and by the example flag.
    /// </summary>
    static List<Stock> Stocks(State s)
    {
        var totals = new Dictionary<(string Warehouse, string Code, bool Example), (long Grams, long Quantity)>();
        foreach (var entry in s.Entries)
        {
            int sign = entry.Request.Reverses is null ? 1 : -1;
            void Apply(string warehouse, int amount)
            {
                var key = (warehouse, FindProduct(s, entry.Request.Barcode[..13])?.Code ?? entry.Request.Barcode[..13], entry.Request.Example);
                // Boxes follow the sign of amount. Undoing a 3-box IN of 750 g gives sign -1 and
                // amount +750 at Target, which yields -750 g and -3 boxes there. checked makes an
                // overflow throw instead of wrapping.
                var total = totals.GetValueOrDefault(key); totals[key] = (checked(total.Grams + (long)sign * amount), checked(total.Quantity + sign * (amount > 0 ? entry.Request.Quantity : -entry.Request.Quantity)));
            }
            if (entry.Request.Mode != "IN") Apply(entry.Request.Source, -entry.Grams);
            if (entry.Request.Mode != "OUT") Apply(entry.Request.Target, entry.Grams);
        }
        // The name comes from the product whose main code matches. A prefix with no product shows
        // the code itself.
        return [.. totals.Select(x => new Stock(x.Key.Warehouse, s.Products.FirstOrDefault(p => p.Code == x.Key.Code)?.Name ?? x.Key.Code, x.Key.Code, x.Key.Example, x.Value.Grams, x.Value.Quantity))];
    }

    /// <summary>
    /// Checks run in order: id, no Reverses, box range, then the duplicate lookup. A repeated
    /// request with equal content is therefore answered before the barcode, product and stock
    /// checks, which might now fail because stock has since moved.
    /// </summary>
    public Entry Record(Movement request)
    {
        lock (gate)
        {
            if (request.Id == Guid.Empty) throw new ArgumentException("İşlem kimliği eksik.");
            if (request.Reverses is not null) throw new ArgumentException("Geri alma için geri alma işlemini kullanın.");
            if (request.Quantity is < 1 or > 10000) throw new ArgumentException("Koli miktarı 1 ile 10000 arasında olmalıdır.");
            var repeated = state.Entries.FirstOrDefault(x => x.Request.Id == request.Id);
            if (repeated is not null) return repeated.Request == request ? repeated : throw new InvalidOperationException("Aynı işlem kimliği farklı içerikle gönderildi.");
            if (!Regex.IsMatch(request.Barcode ?? "", @"\A[0-9]{18}\z")) throw new ArgumentException("Barkod 18 rakam olmalıdır.");
            int grams = int.Parse(request.Barcode[13..], CultureInfo.InvariantCulture);
            if (grams <= 0) throw new ArgumentException("Gram ağırlığı sıfır olamaz.");
            // Turns grams per box into the entry total, e.g. 250 g × 4 boxes = 1000 g. The largest
            // possible value, 99999 × 10000 = 999990000, fits in int.
            grams = checked(grams * request.Quantity);
            Product product = FindProduct(state, request.Barcode[..13]) ?? throw new ArgumentException($"Ürün kodu {request.Barcode[..13]} tanımlı değil. Etiket ürün şablonunu kaydedin. Son 5 hane yalnızca gram bilgisidir.");
            // Example products accept only requests flagged Example, and real products only
            // requests without the flag.
            if (product.Example != request.Example) throw new ArgumentException("Örnek barkod gerçek stok işleminde kullanılamaz.");
            if (request.Mode is not ("IN" or "OUT" or "TRANSFER")) throw new ArgumentException("İşlem türü geçersiz.");
            if (string.IsNullOrWhiteSpace(request.Device) || request.Device.Length > 120) throw new ArgumentException("Cihaz bilgisi geçersiz.");
            // IN needs a known target and an empty source. OUT needs a known source and a
            // free-text destination of up to 120 characters. TRANSFER needs two different known
            // depots.
            if (request.Mode != "IN" && !state.Warehouses.Contains(request.Source)) throw new ArgumentException("Kaynak depo seçilmelidir.");
            if (request.Mode != "OUT" && !state.Warehouses.Contains(request.Target)) throw new ArgumentException("Hedef depo seçilmelidir.");
            if (request.Mode == "IN" && request.Source != "") throw new ArgumentException("Giriş işleminde kaynak depo boş olmalıdır.");
            if (request.Mode == "OUT" && (string.IsNullOrWhiteSpace(request.Target) || request.Target.Length > 120)) throw new ArgumentException("Çıkışın gönderim yeri girilmelidir.");
            if (request.Mode == "TRANSFER" && request.Source == request.Target) throw new ArgumentException("Depolar farklı olmalıdır.");
            if (request.Mode != "IN")
            {
                // The source must hold at least the requested grams and boxes for this code and
                // example flag. With 600 g in 2 boxes, an OUT of 3 boxes is refused even when the
                // grams would suffice.
                var stock = Stocks(state).FirstOrDefault(x => x.Warehouse == request.Source && x.Code == product.Code && x.Example == request.Example);
                if (stock is null || stock.Grams < grams || stock.Quantity < request.Quantity) throw new InvalidOperationException("Kaynak depoda yeterli koli veya kilogram yok. Önce giriş kaydını kontrol edin.");
            }
            var entry = new Entry(request, product.Name, grams, DateTimeOffset.UtcNow);
            var next = Copy(); next.Entries.Add(entry); Persist(next); return entry;
        }
    }

    /// <summary>
    /// Appends an entry that reverses part or all of an original movement. A Quantity of 0 means
    /// every box not yet undone. Only originals can be targets, never undo entries.
    /// </summary>
    public Entry Undo(UndoRequest request)
    {
        lock (gate)
        {
            if (request.Id == Guid.Empty || request.OriginalId == Guid.Empty || string.IsNullOrWhiteSpace(request.Device) || request.Device.Length > 120 || request.Quantity < 0) throw new ArgumentException("Geri alma bilgisi geçersiz.");
            var original = state.Entries.FirstOrDefault(x => x.Request.Id == request.OriginalId && x.Request.Reverses is null) ?? throw new ArgumentException("Geri alınacak işlem bulunamadı.");
            var repeated = state.Entries.FirstOrDefault(x => x.Request.Id == request.Id);
            if (repeated is not null)
            {
                // A repeat matches when it reverses the same original from the same device. A zero
                // quantity matches any stored quantity.
                if (repeated.Request.Reverses != request.OriginalId || repeated.Request.Device != request.Device || request.Quantity != 0 && repeated.Request.Quantity != request.Quantity) throw new InvalidOperationException("Geri alma kimliği farklı içerikle gönderildi.");
                return repeated;
            }
            // Boxes still open are the original quantity minus all earlier undo quantities. For 5
            // boxes with 2 already undone, remaining is 3, and a request for 0 becomes 3.
            int remaining = original.Request.Quantity - state.Entries.Where(x => x.Request.Reverses == request.OriginalId).Sum(x => x.Request.Quantity);
            int quantity = request.Quantity == 0 ? remaining : request.Quantity;
            if (quantity is < 1 || quantity > remaining) throw new InvalidOperationException("Bu miktar zaten geri alındı veya işlem miktarından fazla.");
            // Record stores grams per box × boxes, so the division is exact. An original of 1000 g
            // over 4 boxes undoing 1 box gives 250 g.
            int grams = original.Grams / original.Request.Quantity * quantity;
            // Undoing IN or TRANSFER removes goods from Target, so Target must still hold them.
            // Undoing OUT only puts goods back into the source.
            if (original.Request.Mode != "OUT")
            {
                string code = FindProduct(state, original.Request.Barcode[..13])?.Code ?? original.Request.Barcode[..13];
                var stock = Stocks(state).FirstOrDefault(x => x.Warehouse == original.Request.Target && x.Code == code && x.Example == original.Request.Example);
                if (stock is null || stock.Grams < grams || stock.Quantity < quantity) throw new InvalidOperationException("Ürün hedef depodan çıkmış; bu giriş/transfer şimdi geri alınamaz.");
            }
            // Mode, barcode, depots and example flag are kept, so Stocks touches the same depots
            // with the sign flipped.
            var movement = original.Request with { Id = request.Id, Quantity = quantity, Device = request.Device, Reverses = original.Request.Id };
            var entry = new Entry(movement, original.Product, grams, DateTimeOffset.UtcNow);
            var next = Copy(); next.Entries.Add(entry); Persist(next); return entry;
        }
    }

    /// <summary>
    /// Replaces depots and product names and codes in one step while keeping history consistent.
    /// Aliases, entries, scans and the key are carried over unchanged.
    /// </summary>
    public void Configure(Configuration config)
    {
        lock (gate)
        {
        if (config.Warehouses == null || config.Products == null) throw new ArgumentException("Depolar ve ürünler eksik.");
        // Names are trimmed and null becomes empty, which the next check rejects. Duplicates are
        // compared ignoring case, so "Depo A" and "depo a" collide.
        var warehouses = config.Warehouses.Select(x => x?.Trim() ?? "").ToList();
        if (warehouses.Count is < 1 or > 100 || warehouses.Any(x => x.Length is < 1 or > 100) || warehouses.Distinct(StringComparer.OrdinalIgnoreCase).Count() != warehouses.Count) throw new ArgumentException("Depo adları boş veya tekrar eden değerler içeremez.");
        // Any depot used by an entry must remain, matched by exact ordinal name.
        if (state.Entries.Any(e => e.Request.Mode != "IN" && !warehouses.Contains(e.Request.Source) || e.Request.Mode != "OUT" && !warehouses.Contains(e.Request.Target))) throw new ArgumentException("İşlem görmüş depo silinemez veya yeniden adlandırılamaz.");
        // Same count, unique ids, and every id already present together mean the new list is a
        // reordering of the existing ids. Products can be renamed or recoded here, but not added
        // or removed.
        if (config.Products.Count != state.Products.Count || config.Products.Select(x => x.Id).Distinct().Count() != config.Products.Count || config.Products.Any(p => !state.Products.Any(x => x.Id == p.Id))) throw new ArgumentException("Ürün listesi geçersiz.");
        // A code is either empty or 1 to 64 digits.
        if (config.Products.Any(p => string.IsNullOrWhiteSpace(p.Name) || p.Name.Length > 100 || (p.Code != "" && !Regex.IsMatch(p.Code ?? "", @"\A[0-9]{1,64}\z")))) throw new ArgumentException("Ürün kodları boş veya 1–64 rakam olmalıdır.");
        var codes = config.Products.Where(p => p.Code != "").ToList();
        if (codes.Select(x => x.Code).Distinct().Count() != codes.Count) throw new ArgumentException("Ürün kodları birbirinden farklı olmalıdır.");
        // A main code may not equal another product's alias, but it may equal its own.
        if (codes.Any(p => state.Aliases.Any(a => a.Code == p.Code && a.ProductId != p.Id))) throw new ArgumentException("Bu kod başka ürünün ek barkodu olarak kayıtlı.");
        foreach (var p in config.Products)
        {
            var previous = state.Products.First(x => x.Id == p.Id);
            // Example products must come back equal by record value.
            if (p.Example != previous.Example || p.Example && p != previous) throw new ArgumentException("Örnek ürün değiştirilemez.");
            // FindProduct runs on the current state, so an entry counts when its prefix matches
            // the product's main code or one of its aliases.
            if (previous.Code != p.Code && state.Entries.Any(e => FindProduct(state, e.Request.Barcode[..13])?.Id == previous.Id)) throw new ArgumentException("İşlem görmüş ürünün ana kodu değiştirilemez. Yeni etiket kodu şablon kaydıyla ek kod olarak tanımlanabilir.");
        }

        var next = Copy(); next.Warehouses = warehouses; next.Products = [.. config.Products];
            Persist(next);
        }
    }

    public void SetProductCode(string id, string code)
    {
        // Bad input and unknown or example ids are ignored without an error.
        if (string.IsNullOrEmpty(id) || !Regex.IsMatch(code ?? "", @"\A[0-9]{1,64}\z") ) return;
        lock (gate)
        {
            var product = state.Products.FirstOrDefault(p => p.Id == id && !p.Example);
            if (product is null) return;
            var existing = FindProduct(state, code);
            // A code already on this product is a no-op; a code on another product throws.
            if (existing is not null) { if (existing.Id != id) throw new ArgumentException("Bu barkod başka bir ürüne kayıtlı."); return; }
            // A product without a main code gets it through Configure, which applies its checks.
            // Configure takes gate again on the same thread, which the re-entrant lock allows.
            if (product.Code == "") { Configure(new(state.Warehouses.ToList(), [.. state.Products.Select(p => p.Id == id ? p with { Code = code } : p)])); return; }
            var next = Copy(); next.Aliases.Add(new ProductAlias(id, code)); Persist(next);
        }
    }

    /// <summary>
    /// Returns the product id the label resolves to. When the code is not 1 to 64 digits, or is the
    /// one excluded value, it returns the given id and changes nothing.
    /// </summary>
    public string RegisterLabel(string id, string name, string code)
    {
        if (!Regex.IsMatch(code ?? "", @"\A[0-9]{1,64}\z")) return id;
        if (code == "0000000000001") return id;
        lock (gate)
        {
            var next = Copy();
            string result = RegisterLabelIn(next, new(id, name, code));
            // The product lists are compared by their serialized JSON, since replacing a record by
            // index leaves the list reference the same. Aliases are only ever appended, so a
            // change in count is enough to detect them.
            if (JsonSerializer.Serialize(next.Products, json) != JsonSerializer.Serialize(state.Products, json) || next.Aliases.Count != state.Aliases.Count) Persist(next);
            return result;
        }
    }
    /// <summary>
    /// Finds a non-example product by id, then by a case-insensitive name match, then looks up the
    /// code. A code already on that product returns its id, and a code on another product throws.
    /// Otherwise an empty main code is filled or an alias is added. Only the passed copy is
    /// changed.
    /// </summary>
    static string RegisterLabelIn(State next, LabelDefinition label)
    {
        if (!Regex.IsMatch(label.Code ?? "", @"\A[0-9]{1,64}\z") || label.Code == "0000000000001") return label.Id;
        var existingByIdOrName = next.Products.FirstOrDefault(p => p.Id == label.Id && !p.Example)
            ?? next.Products.FirstOrDefault(p => !p.Example && p.Name.Equals(label.Name, StringComparison.OrdinalIgnoreCase));
        var existingByCode = FindProduct(next, label.Code);
        if (existingByIdOrName is not null)
        {
            if (existingByCode is not null) { if (existingByCode.Id != existingByIdOrName.Id) throw new ArgumentException($"Şablon kodu {label.Code} başka ürüne kayıtlı."); return existingByIdOrName.Id; }
            if (existingByIdOrName.Code == "") next.Products[next.Products.IndexOf(existingByIdOrName)] = existingByIdOrName with { Code = label.Code };
            else next.Aliases.Add(new ProductAlias(existingByIdOrName.Id, label.Code));
            return existingByIdOrName.Id;
        }
        // When only the code matches, the label maps to that product whatever its name.
        if (existingByCode is not null) return existingByCode.Id;
        if (string.IsNullOrWhiteSpace(label.Name) || label.Name.Length > 100) throw new ArgumentException("Ürün adı boş veya çok uzun.");
        // The id is built from the code, so code 123 gives custom-123, or custom-123-2 and so on
        // when a product recoded since then still holds that id; the name is trimmed.
        var productId = $"custom-{label.Code}";
        for (var n = 2; next.Products.Any(p => p.Id == productId); n++) productId = $"custom-{label.Code}-{n}";
        var product = new Product(productId, label.Name.Trim(), label.Code); next.Products.Add(product); return product.Id;
    }

    /// <summary>
    /// Applies at most 1001 labels to one copy and saves once. If any label throws, the copy is
    /// discarded and nothing is saved.
    /// </summary>
    public void RegisterLabels(IEnumerable<LabelDefinition> labels)
    {
        lock (gate)
        {
            var next = Copy();
            foreach (var label in labels.Take(1001)) RegisterLabelIn(next, label);
            if (JsonSerializer.Serialize(next.Products, json) != JsonSerializer.Serialize(state.Products, json) || next.Aliases.Count != state.Aliases.Count) Persist(next);
        }
    }
}
