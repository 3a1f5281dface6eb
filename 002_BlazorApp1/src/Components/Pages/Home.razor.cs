/*
 * Drives a label-printing page: it reads scale weights, lays out a label from dragged element
 * positions, and sends printer command text plus raster images to a printer path. Weight readings
 * arrive through a scale service event, are marshalled onto the component, and can trigger
 * automatic printing once the weight holds steady. Templates, tare, connection settings, the daily
 * counter and print history are kept in browser localStorage through JS interop.
 * OnAfterRenderAsync restores this state on first render and sets Hazir, and weight events are
 * ignored until then. BaskiMesgul and SablonDegisiyor act as guards so prints and template
 * switches do not overlap.
 */
using BlazorApp1.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Text.Json;

namespace BlazorApp1.Components.Pages;

public partial class Home : ComponentBase, IDisposable
{
    [Inject] private NavigationManager NavManager { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ScaleService TartiServisi { get; set; } = null!;
    [Inject] private TerminalService TerminalServisi { get; set; } = null!;
    [Inject] private LabelBridgeService EtiketBaglanti { get; set; } = null!;
    [Inject] private CloudStockService CloudStok { get; set; } = null!;
    [Inject] private BarcodeService BarkodServisi { get; set; } = null!;

    /// <summary>
    /// ActiveMenu starts at 5, so that menu is open on load. A LogoPiksel of 0 means the logo size
    /// comes from YaziBoyutlari instead of a pixel value.
    /// </summary>
    private int LogoPiksel = 0; private int ActiveMenu = 5; private bool FirmaAktif;
    private string FirmaAdi = "ÖRNEK PİLİÇ SANAYİ A.Ş.";
    private string FirmaAdres = "Örnek Mah. 100. Sk. No: 1", FirmaIl = "Merkez / ÖRNEKKENT"; private int FirmaBoyutu = 1;
    private int FirmaSatirGenisligi = 60; private int FirmaTop = 350; private int FirmaAlanGenisligi = 420;
    private string SelectedId = ""; private int GunlukSayac = 0;
    private double KayitliDara = 0;
    private bool DaraAlindi = false;
    private bool OtomatikModAktif = false;
    private bool BaskiYapildi = false;
    private double SonOkunanAgirlik = 0;
    private int SabitlikSayaci = 0;
    private double EsikDegeri = 0.100;
    private string UrunAdi = "FROZEN CHICKEN BUTTERFLY";
    private string UretimMetni = DateTime.Now.ToString("dd.MM.yyyy");
    private string STTMetni = DateTime.Now.AddYears(1).ToString("dd.MM.yyyy");
    private string PartiNo = "1024";
    private string UrunKodu = "8681546700054";
    private string SeciliUrunId = "";
    private string SonKoliBarkodu = "";
    /// <summary>
    /// Holds positions from a just-loaded template until the next render, when the DOM elements
    /// exist and OnAfterRenderAsync can apply them.
    /// </summary>
    private Dictionary<string, PosModel> BekleyenKonumlar = null;
    private bool SablonDegisiyor = false;
    private bool OrnekTartim = false;
    private string OrnekKilo = "0.000";

    private string Barkod2 = "8681546700055";
    private string CanliAgirlik = "0.000"; private bool IkinciBarkodOlsun = false;
    private int EtiketGenislik = 600;
    private int EtiketYukseklik = 350;
    private int EtiketUzunlugu = 400;
    private int GapBoyu = 24;
    private int SagSolKaydirma = 0;
    private string SeciliSablonAdi = "YENI_SABLON";
    /// <summary>
    /// Font size codes are kept as strings and go straight into the printer text commands. The
    /// preview helpers below parse them as integers.
    /// </summary>
    private Dictionary<string, string> YaziBoyutlari = new() { { "Logo", "4" }, { "UrunAdi", "4" }, { "Agirlik", "5" }, { "Uretim", "2" }, { "STT", "2" }, { "Parti", "2" } };
    private List<SablonVerisi> KayitliSablonlar = new();
    /// <summary>
    /// Preview pixel size from the size code, for example Agirlik "5" gives 18 + 5*4 = 38 and
    /// UrunAdi "4" gives 10 + 4*3 = 22.
    /// </summary>
    private int PreviewFont(string key) => key == "Agirlik" ? 18 + int.Parse(YaziBoyutlari[key]) * 4 : 10 + int.Parse(YaziBoyutlari[key]) * 3;
    /// <summary>
    /// An explicit LogoPiksel is clamped to 12..72, so 100 becomes 72. With 0, the Logo code "4"
    /// gives 15 + 4*5 = 35.
    /// </summary>
    private int LogoFontPixel { get => LogoPiksel > 0 ? Math.Clamp(LogoPiksel, 12, 72) : 15 + int.Parse(YaziBoyutlari["Logo"]) * 5; }
    /// <summary>
    /// Picking a logo size code clears any explicit pixel size, so the code takes effect again.
    /// </summary>
    private void LogoBoyutSec(string key, string value) { YaziBoyutlari[key] = value ?? "1"; if (key == "Logo") LogoPiksel = 0; }
    /// <summary>
    /// FirmaBoyutu is clamped to 1..6 and used as an index, so index 0 is never read. Size 3 gives
    /// 20 px, and FirmaSatirAraligi then adds 3 for a 23 px line step.
    /// </summary>
    private int FirmaFontPixel => new[] { 0, 12, 16, 20, 24, 32, 40 }[Math.Clamp(FirmaBoyutu, 1, 6)];
    private int FirmaSatirAraligi => FirmaFontPixel + 3;
    private IEnumerable<string> FirmaSatirlari()
    {
        // Each of the three company paragraphs is wrapped on its own, so a paragraph never
        // continues on another paragraph's line.
        foreach (var p in new[] { $"Gıda İşletmecisi Adı: {FirmaAdi}", $"Gıda İşletmecisi Adresi: {FirmaAdres}", FirmaIl })
        {
            var r = "";
            foreach (var word in p.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // The line limit is the smaller of the clamped character width (15..80) and the
                // area width divided by an estimated glyph width of 0.75*font px. With defaults
                // (60, 420, size 1 = 12 px) that is min(60, 420/9 = 46) = 46 characters. A single
                // word longer than the limit still goes on a line by itself, because a break
                // happens only when r is non-empty.
                if (r.Length > 0 && r.Length + word.Length + 1 > Math.Min(Math.Clamp(FirmaSatirGenisligi, 15, 80), Math.Max(10, (int)(Math.Clamp(FirmaAlanGenisligi, 100, Math.Max(100, EtiketGenislik - 40)) / (FirmaFontPixel * .75))))) { yield return r; r = ""; }
                r += (r.Length == 0 ? "" : " ") + word;
            }
            if (r.Length > 0) yield return r;
        }
    }
    /// <summary>
    /// The company block goes 12 units under the current label height, and the label is then
    /// stretched to fit it. From height 350 with 3 lines at a 15 px step, FirmaTop is 362 and the
    /// new height is 362 + 45 + 12 = 419. EtiketUzunlugu is raised to at least that value. A second
    /// call only updates the message.
    /// </summary>
    private void FirmaEkle() { if (!FirmaAktif) { FirmaTop = EtiketYukseklik + 12; FirmaAktif = true; EtiketYukseklik = FirmaTop + FirmaSatirlari().Count() * FirmaSatirAraligi + 12; EtiketUzunlugu = Math.Max(EtiketUzunlugu, EtiketYukseklik); } Bildirim = "Firma bilgisi eklendi. Konum ve yazı boyutunu ayarlayıp şablonu kaydedin."; }
    private string Barkod1
    {
        get
        {
            // In cloud mode the barcode is the last reserved package barcode, not one built from
            // the product code and weight.
            if (CloudStok.Enabled) return SonKoliBarkodu;
            // An ArgumentException from the generator becomes an empty barcode, so the preview
            // still renders.
            try { return BarkodServisi.GenerateMarketBarcode(UrunKodu, CanliAgirlik); }
            catch (ArgumentException) { return ""; }
        }
    }
    /// <summary>
    /// Manual weighing turns off auto mode and swaps a non-numeric product code for a numeric
    /// placeholder, so barcode generation can succeed.
    /// </summary>
    private void OrnekTartimAc() { if (BaskiMesgul) return; OrnekTartim = true; OtomatikModAktif = false; if (!System.Text.RegularExpressions.Regex.IsMatch(UrunKodu ?? "", @"\A[0-9]{1,64}\z")) UrunKodu = "0000000000001"; OrnekKilo = "0.000"; OrnekKiloDegisti(); Bildirim = "Net ağırlığı elle girin. Manuel baskı 0 gramda da yapılır."; }
    private void OrnekKiloDegisti()
    {
        if (!OrnekTartim || BaskiMesgul) return;
        // A comma is accepted as the decimal separator. Because only AllowDecimalPoint is
        // permitted, a minus sign fails to parse. For example, "1,2345" becomes 1.2345, is rounded
        // away from zero to 1.235, and shows as "1.235".
        if (decimal.TryParse(OrnekKilo.Replace(',', '.'), System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var kilo) && kilo >= 0 && kilo <= 99.999M) { CanliAgirlik = decimal.Round(kilo, 3, MidpointRounding.AwayFromZero).ToString("F3", System.Globalization.CultureInfo.InvariantCulture); Bildirim = $"Net ağırlık güncellendi: {CanliAgirlik} kg."; }
        else { CanliAgirlik = "0.000"; Bildirim = "Net ağırlığı 0 ile 99,999 kg arasında girin."; }
    }
    /// <summary>
    /// Leaving manual mode zeroes the weight and resets the auto-print latch and the stability
    /// counter, so the next real reading starts fresh.
    /// </summary>
    private void OrnekTartimKapat() { if (BaskiMesgul) return; OrnekTartim = false; CanliAgirlik = "0.000"; BaskiYapildi = false; SabitlikSayaci = 0; Bildirim = "Gerçek tartıdan yeni ağırlık bekleniyor."; }
    /// <summary>
    /// Gathers every unmet print precondition into one space-joined message. An empty string means
    /// printing may proceed.
    /// </summary>
    private string BaskiOnKosul { get { var hatalar = new List<string>(); if (!System.Text.RegularExpressions.Regex.IsMatch(UrunKodu ?? "", @"\A[0-9]{1,64}\z")) hatalar.Add("Ana barkodnu girin."); if (!decimal.TryParse(CanliAgirlik, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var n) || n <= 0) hatalar.Add("Tartıya ürün koyun; net ağırlık şu anda sıfır."); else if (n > 99.999M) hatalar.Add("Net ağırlık 99,999 kg sınırını aşıyor."); return string.Join(" ", hatalar); } }

    private string Bildirim = "";
    private string SeciliPort = "";
    private string YaziciYolu = @"\\127.0.0.1\Argox";
    private bool BaskiMesgul;
    private bool Hazir;
    private double HamAgirlik;
    private List<BaskiKaydi> Gecmis = new();
    /// <summary>
    /// The delegate is kept in a field so Dispose can unsubscribe the same instance.
    /// </summary>
    private Action<string>? WeightHandler;

    protected override void OnInitialized()
    {
        // InvokeAsync runs the update on the component's dispatcher, since the scale event may
        // fire on another thread.
        WeightHandler = v => _ = InvokeAsync(async () =>
        {
            // Readings are dropped until first-render setup has finished, while a manual weight is
            // being entered, and when the text is not a valid kilogram value.
            if (!Hazir || OrnekTartim || !BarcodeService.TryReadKilograms(v, out var ham)) return;
            HamAgirlik = (double)ham;
            // The net value is floored at 0. For example, raw 5.250 with tare 0.250 shows 5.000.
            var net = Math.Max(0, HamAgirlik - KayitliDara);
            CanliAgirlik = net.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
            // Dropping under the threshold (0.100 kg) re-arms auto printing for the next item.
            if (net < EsikDegeri) { BaskiYapildi = false; SabitlikSayaci = 0; }
            else if (!SablonDegisiyor && OtomatikModAktif && !BaskiYapildi && TartiServisi.IsConnected)
            { SabitlikSayaci = Math.Abs(net - SonOkunanAgirlik) < 0.002 ? SabitlikSayaci + 1 : 0; if (SabitlikSayaci >= 3) { BaskiYapildi = true; await Yazdir(); } }
            // SonOkunanAgirlik is always the previous net reading, which the stability test
            // compares against. The counter rises only while successive readings differ by less
            // than 0.002 kg. A print happens on the third such reading in a row, and BaskiYapildi
            // then blocks more prints until the weight falls below the threshold.
            SonOkunanAgirlik = net; StateHasChanged();
        });
        TartiServisi.OnWeightReceived += WeightHandler;
    }
    private async Task KlavyeAc() => await JS.InvokeVoidAsync("openTouchKeyboard");
    private async Task TamEkran() => await JS.InvokeVoidAsync("toggleStudioFullscreen");
    private void OtomatikModDegistir()
    {
        // Auto mode can be toggled only with a connected scale, no print running, and manual
        // weighing off.
        if (!TartiServisi.IsConnected || BaskiMesgul || OrnekTartim) return;
        OtomatikModAktif = !OtomatikModAktif;
        BaskiYapildi = false; SabitlikSayaci = 0;
        Bildirim = OtomatikModAktif ? "Otomatik baskı açık. Ağırlık sabitlenince bir etiket basılacak." : "Otomatik baskı kapatıldı.";
    }

    /// <summary>
    /// Auto mode is switched off before reconnecting, so a new port cannot print straight away.
    /// </summary>
    private void Baglan() { OtomatikModAktif = false; TartiServisi.Connect(SeciliPort); Bildirim = TartiServisi.Status; }

    private async Task DaraKaydet()
    {
        if (!TartiServisi.IsConnected)
        { Bildirim = "Dara almak için teraziyi bağlayın."; return; }
        // The tare is the last raw reading, not the displayed net. Setting BaskiYapildi stops the
        // empty box on the scale from auto-printing until the weight drops below the threshold.
        KayitliDara = Math.Max(0, HamAgirlik);
        CanliAgirlik = "0.000";
        BaskiYapildi = true;
        await JS.InvokeVoidAsync("localStorage.setItem", "sabit_dara", KayitliDara.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // The tare is both stored in localStorage and pushed to the label bridge. First render
        // reads it back from the bridge settings.
        EtiketBaglanti.Configure(YaziciYolu, SeciliPort, KayitliDara);
        Bildirim = "Boş koli darası kaydedildi.";
    }

    private async Task DaraTemizle()
    {
        KayitliDara = 0;
        await JS.InvokeVoidAsync("localStorage.removeItem", "sabit_dara");
        EtiketBaglanti.Configure(YaziciYolu, SeciliPort, 0);
        Bildirim = "Dara sıfırlandı.";
    }

    private async Task AyarKaydet()
    {
        // Port and printer path are saved as a two-element JSON array.
        await JS.InvokeVoidAsync("localStorage.setItem", "gulperi_baglanti", JsonSerializer.Serialize(new[] { SeciliPort, YaziciYolu }));
        EtiketBaglanti.Configure(YaziciYolu, SeciliPort, KayitliDara);
        Bildirim = "Bağlantı ayarları kaydedildi.";
    }

    private async Task GecmisAktar() => await JS.InvokeVoidAsync("downloadProductionCsv", JsonSerializer.Serialize(Gecmis));

    /// <summary>
    /// Clicking the open menu again closes it, because 0 means no menu.
    /// </summary>
    private void ToggleMenu(int id) { ActiveMenu = (ActiveMenu == id) ? 0 : id; }

    private async Task SelectItem(string id)
    {
        SelectedId = id;
        await JS.InvokeVoidAsync("console.log", "Seçildi: " + id);
    }

    private async Task MoveItem(int x, int y)
    {
        if (string.IsNullOrEmpty(SelectedId)) return;
        await JS.InvokeVoidAsync("moveElement", SelectedId, x, y);
    }

    private async Task UrunSec(ChangeEventArgs e)
    {
        // SablonDegisiyor is set for the whole switch. It blocks re-entry, Yazdir and auto
        // printing in the weight handler until the finally clause clears it.
        if (BaskiMesgul || SablonDegisiyor) return;
        SablonDegisiyor = true;
        OtomatikModAktif = false;
        try
        {
        var id = e.Value?.ToString() ?? "";
        if (id == "") { SeciliUrunId = ""; return; }
        // First throws if the id is not in the catalog. The catch-free try then leaves that
        // exception to the caller after the finally runs.
        var product = LabelProductCatalog.LabelProducts.First(x => x.Id == id);
        await ListeYenile();
        // If a saved template is linked to this product, it is loaded. Otherwise a new template is
        // made and saved at once, with underscores appended until its name is unique.
        var mevcut = KayitliSablonlar.FirstOrDefault(x => x.UrunId == id);
        if (mevcut is not null)
        {
            await SablonYukle(mevcut.SablonAdi);
        }
        else
        {
            SeciliUrunId = id;
            UrunAdi = product.Name;
            UrunKodu = "";
            SeciliSablonAdi = "ÜRÜN_" + product.Name;
            while (KayitliSablonlar.Any(x => x.SablonAdi == SeciliSablonAdi)) SeciliSablonAdi += "_";
            // Layout kaydedilmezse aynı URL yenilendiğinde yeni ürün adı yazılıp eski konumlar uygulanırdı.
            await SablonuKaydet();
        }
        // Switching products resets the auto-print latch so the next stable weight can print.
        BaskiYapildi = false; SabitlikSayaci = 0;
        Bildirim = product.Name + " şablonu seçildi. Ana barkodnu kontrol edip şablonu kaydedin.";
        }
        finally { SablonDegisiyor = false; }
    }

    private async Task SablonuKaydet()
    {
        try
        {
            // JS'den tüm taşıma edilen öğelerin (top, left) güncel verilerini al
            var mevcutKonumlar = await JS.InvokeAsync<string>("getPositions");
            // The terminal service returns the product id to store, which may differ from the one
            // passed in.
            SeciliUrunId = TerminalServisi.RegisterLabel(SeciliUrunId, UrunAdi, UrunKodu);
            var yeni = new SablonVerisi
            {
                SablonAdi = SeciliSablonAdi,
                Urun = UrunAdi,
                Uretim = UretimMetni,
                STT = STTMetni,
                Parti = PartiNo,
                Barkod = UrunKodu,
                UrunId = SeciliUrunId,
                EkBarkod = Barkod2,
                Q = EtiketUzunlugu,
                Gap = GapBoyu,
                Ofset = SagSolKaydirma,
                G = EtiketGenislik,
                Y = EtiketYukseklik,
                Konumlar = JsonSerializer.Deserialize<Dictionary<string, PosModel>>(mevcutKonumlar),
                Boyutlar = new Dictionary<string, string>(YaziBoyutlari),
                LogoPiksel = LogoPiksel,
                FirmaAktif = FirmaAktif,
                FirmaAdi = FirmaAdi,
                FirmaAdres = FirmaAdres,
                FirmaIl = FirmaIl,
                FirmaBoyutu = FirmaBoyutu,
                FirmaSatirGenisligi = FirmaSatirGenisligi,
                FirmaTop = FirmaTop,
                FirmaAlanGenisligi = FirmaAlanGenisligi,
                Barkod2Aktif = IkinciBarkodOlsun
            };

            // The list is re-read from storage rather than taken from KayitliSablonlar, so the
            // write is based on the latest stored copy.
            var mevcutJson = await JS.InvokeAsync<string>("localStorage.getItem", "gulperi_sablonlar");
            var liste = string.IsNullOrEmpty(mevcutJson) ? new List<SablonVerisi>() : JsonSerializer.Deserialize<List<SablonVerisi>>(mevcutJson);

            // A same-named template is replaced. Unlinking older templates from this product id
            // leaves at most one template per product, which UrunSec relies on to find it.
            liste.RemoveAll(x => x.SablonAdi == yeni.SablonAdi);
            if (!string.IsNullOrEmpty(yeni.UrunId))
                foreach (var eski in liste.Where(x => x.UrunId == yeni.UrunId)) eski.UrunId = null;
            liste.Add(yeni);

            await JS.InvokeVoidAsync("localStorage.setItem", "gulperi_sablonlar", JsonSerializer.Serialize(liste));
            // Recording the saved name as the selected template lets first render reload it.
            await JS.InvokeVoidAsync("localStorage.setItem", "gulperi_secili_sablon", yeni.SablonAdi);
            await ListeYenile();
            Bildirim = "Şablon kaydedildi.";
        }
        catch (Exception ex)
        {
            await JS.InvokeVoidAsync("alert", "Kayıt Hatası: " + ex.Message);
        }
    }

    private async Task SablonYukle(string ad)
{
    // Loading turns off auto mode, so a print cannot fire with half-applied settings.
    if (BaskiMesgul) return; OtomatikModAktif = false;
    try
    {
        var json = await JS.InvokeAsync<string>("localStorage.getItem", "gulperi_sablonlar");
        if (string.IsNullOrEmpty(json)) return;
        var sablonlar = JsonSerializer.Deserialize<List<SablonVerisi>>(json);
        var bulunan = sablonlar?.FirstOrDefault(x => x.SablonAdi == ad);

        if (bulunan != null)
        {
            // An unmatched name leaves every field untouched. Nullable text fields fall back to
            // current values, and the int fields take whatever the JSON held or the class
            // defaults.
            SeciliUrunId = bulunan.UrunId ?? ""; UrunAdi = bulunan.Urun; SeciliSablonAdi = ad;
            // Eski şablonlarda ürün bilgileri bulunmaz; eksik alanlar varsayılan üretim değerlerini korur.
            if (bulunan.Uretim != null)
            {
                // Product data and label length, gap and offset are copied only when Uretim is
                // present.
                UretimMetni = bulunan.Uretim; STTMetni = bulunan.STT ?? STTMetni; PartiNo = bulunan.Parti ?? PartiNo; UrunKodu = bulunan.Barkod ?? UrunKodu; Barkod2 = bulunan.EkBarkod ?? Barkod2;
                EtiketUzunlugu = bulunan.Q; GapBoyu = bulunan.Gap; SagSolKaydirma = bulunan.Ofset;
            }
            await JS.InvokeVoidAsync("localStorage.setItem", "gulperi_secili_sablon", ad);
            EtiketGenislik = bulunan.G; EtiketYukseklik = bulunan.Y;
            YaziBoyutlari = bulunan.Boyutlar ?? YaziBoyutlari; IkinciBarkodOlsun = bulunan.Barkod2Aktif;
            LogoPiksel = bulunan.LogoPiksel;
            // FirmaBoyutu is clamped to 1..6 so FirmaFontPixel stays in range.
            FirmaAktif = bulunan.FirmaAktif; FirmaAdi = bulunan.FirmaAdi ?? FirmaAdi; FirmaAdres = bulunan.FirmaAdres ?? FirmaAdres; FirmaIl = bulunan.FirmaIl ?? FirmaIl; FirmaBoyutu = Math.Clamp(bulunan.FirmaBoyutu, 1, 6); FirmaSatirGenisligi = bulunan.FirmaSatirGenisligi; FirmaTop = bulunan.FirmaTop; FirmaAlanGenisligi = bulunan.FirmaAlanGenisligi;
            StateHasChanged();
            // Positions are set after the first render pass and applied in OnAfterRenderAsync once
            // the resized elements are in the DOM.
            BekleyenKonumlar = bulunan.Konumlar;
            StateHasChanged();
        }
    }
    catch (Exception ex)
    {
        await JS.InvokeVoidAsync("alert", "Yükleme Hatası: " + ex.Message);
    }
}

    private async Task Yazdir()
    {
        // Cloud mode never prints from this page.
        if (CloudStok.Enabled) { Bildirim = "Hızlı üretim ekranını açarak basın. Bu ekran cihaz ayarları içindir."; return; }
        if (BaskiMesgul || SablonDegisiyor) return;
        // The generator is called only to validate the code and weight. Its exceptions become the
        // message.
        try { BarkodServisi.GenerateMarketBarcode(UrunKodu, CanliAgirlik); }
        catch (ArgumentException ex) { Bildirim = ex.Message; return; }
        // Text fields are placed inside double-quoted command arguments on single lines, so quotes
        // and line breaks are rejected. Company fields are checked only when the block is shown.
        if (string.IsNullOrWhiteSpace(UrunAdi) || new[] { UrunAdi, PartiNo, UretimMetni, STTMetni, Barkod2 }.Concat(FirmaAktif ? new[] { FirmaAdi, FirmaAdres, FirmaIl } : Array.Empty<string>()).Any(x => x.Contains('"') || x.Contains('\n') || x.Contains('\r'))) { Bildirim = "Etiket alanları boş olamaz; çift tırnak ve satır sonu kullanmayın."; return; }
        // Barcode content must be printable ASCII, space through tilde.
        if (!CloudStok.Enabled && !System.Text.RegularExpressions.Regex.IsMatch(Barkod1, @"^[ -~]+$") || IkinciBarkodOlsun && !System.Text.RegularExpressions.Regex.IsMatch(Barkod2, @"^[ -~]+$")) { Bildirim = "Barkod için geçerli ASCII karakterleri girin."; return; }
        // Both dates must match dd.MM.yyyy exactly, and the expiry date may equal the production
        // date but not come before it.
        if (!DateTime.TryParseExact(UretimMetni, "dd.MM.yyyy", null, System.Globalization.DateTimeStyles.None, out var uretim) || !DateTime.TryParseExact(STTMetni, "dd.MM.yyyy", null, System.Globalization.DateTimeStyles.None, out var skt) || skt < uretim) { Bildirim = "Tarihleri gg.aa.yyyy biçiminde girin; son tüketim üretimden önce olamaz."; return; }
        if (EtiketGenislik < 100 || EtiketYukseklik < 100 || EtiketUzunlugu < 1 || GapBoyu < 0) { Bildirim = "Etiket ölçülerini kontrol edin."; return; }
        try { SeciliUrunId = TerminalServisi.RegisterLabel(SeciliUrunId, UrunAdi, UrunKodu); }
        catch (ArgumentException ex) { Bildirim = ex.Message; return; }
        // Barcode and weight are captured before any await, because scale events can change
        // CanliAgirlik while the print runs.
        var baskiBarkodu = Barkod1;
        var baskiAgirligi = CanliAgirlik;
        // The busy flag is cleared in the finally clause on every path after this point.
        BaskiMesgul = true;
        try
        {
            CloudStockService.Package? koli = null;
            if (CloudStok.Enabled) {
                // The package number is the part of the generated barcode that follows the product
                // code.
                var koliNo = int.Parse(BarkodServisi.GenerateMarketBarcode(UrunKodu, baskiAgirligi).Substring(UrunKodu.Length));
                koli = await CloudStok.Reserve(UrunKodu, UrunAdi, koliNo, false, "Kesimhane Deposu", TerminalServisi);
                baskiBarkodu = koli.Barcode;
                SonKoliBarkodu = koli.Barcode;
            }
        // Positions come from the live DOM at print time, not from the saved template.
        string konumJson = await JS.InvokeAsync<string>("getPositions");
        Dictionary<string, PosModel> konumlar = JsonSerializer.Deserialize<Dictionary<string, PosModel>>(konumJson);
      
        // Fixed header lines, then the label length and gap from the Q line.
        string komut = "N\n" + "ZB\n" + "I8,E,001\n"; 
        komut += $"Q{EtiketUzunlugu},{GapBoyu}\n"; 
        // The left-right offset is added to every x coordinate, including the raster images.
        int ofs = SagSolKaydirma;
       
            if (konumlar.ContainsKey("item-title"))
            {
                var pos = konumlar["item-title"];
                // The product name is upper-cased before printing.
                komut += $"A{pos.left + ofs},{pos.top},0,{YaziBoyutlari["UrunAdi"]},1,2,N,\"{UrunAdi.ToUpper()}\"\n";
            }

            if (!CloudStok.Enabled && konumlar.ContainsKey("item-weight"))
            {
                var pos = konumlar["item-weight"];
                // The weight line is printed only outside cloud mode, where the package barcode
                // replaces it.
                komut += $"A{pos.left + ofs},{pos.top},0,{YaziBoyutlari["Agirlik"]},2,2,N,\"{baskiAgirligi} KG\"\n";
            }

            if (konumlar.ContainsKey("item-urt")) komut += $"A{konumlar["item-urt"].left + ofs},{konumlar["item-urt"].top},0,{YaziBoyutlari["Uretim"]},1,1,N,\"{UretimMetni}\"\n";
            if (konumlar.ContainsKey("item-stt")) komut += $"A{konumlar["item-stt"].left + ofs},{konumlar["item-stt"].top},0,{YaziBoyutlari["STT"]},1,1,N,\"{STTMetni}\"\n";
            if (konumlar.ContainsKey("item-parti")) komut += $"A{konumlar["item-parti"].left + ofs},{konumlar["item-parti"].top},0,{YaziBoyutlari["Parti"]},1,1,N,\"{PartiNo}\"\n";

            if (konumlar.ContainsKey("item-barcode1"))
            {
                var pos = konumlar["item-barcode1"];
                // Both barcodes use the same fixed height and style arguments. Only the position
                // and data differ.
                komut += $"B{pos.left + ofs},{pos.top},0,1,2,2,70,B,\"{baskiBarkodu}\"\n";
            }
            if (IkinciBarkodOlsun && konumlar.ContainsKey("item-barcode2"))
            {
                var pos = konumlar["item-barcode2"];
                komut += $"B{pos.left + ofs},{pos.top},0,1,2,2,70,B,\"{Barkod2}\"\n";
            }

            // Logo ile firma yazısı önizlemede olduğu gibi siyah-beyaz görüntü olarak basılır;
            // böylece Argox değişken yazı tiplerini desteklemese bile seçilen boyut korunur.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // Registering the code pages provider makes code page 1254 available to
            // Encoding.GetEncoding.
            using var printData = new MemoryStream();
            // Text commands are encoded with code page 1254, while the GW headers and the final P1
            // are ASCII. Raw image bytes follow each header directly.
            printData.Write(System.Text.Encoding.GetEncoding(1254).GetBytes(komut));
            if (konumlar.ContainsKey("item-logo"))
            {
                var logo = await JS.InvokeAsync<FirmaRaster>("companyPrintRaster", "item-logo");
                var logoVerisi = Convert.FromBase64String(logo.Data);
                // The byte count must equal bytes-per-row times rows. For example, 50 bytes by 40
                // rows needs 2000 bytes.
                if (logoVerisi.Length != logo.WidthBytes * logo.Height) throw new IOException("Logo görüntüsü geçersiz.");
                printData.Write(System.Text.Encoding.ASCII.GetBytes($"GW{logo.Left + ofs},{logo.Top},{logo.WidthBytes},{logo.Height},"));
                printData.Write(logoVerisi); printData.WriteByte(10);
            }
            if (FirmaAktif)
            {
                var firma = await JS.InvokeAsync<FirmaRaster>("companyPrintRaster");
                var firmaVerisi = Convert.FromBase64String(firma.Data);
                // The company image also has bounds: 1..250 bytes per row and 1..2000 rows.
                if (firma.WidthBytes < 1 || firma.WidthBytes > 250 || firma.Height < 1 || firma.Height > 2000 || firmaVerisi.Length != firma.WidthBytes * firma.Height) throw new IOException("Firma yazı görüntüsü geçersiz.");
                printData.Write(System.Text.Encoding.ASCII.GetBytes($"GW{firma.Left + ofs},{firma.Top},{firma.WidthBytes},{firma.Height},"));
                printData.Write(firmaVerisi); printData.WriteByte(10);
            }
            printData.Write(System.Text.Encoding.ASCII.GetBytes("P1\n"));
            // The whole job is built in memory first, then written in one call to the printer
            // path.
            using (var yazici = new FileStream(YaziciYolu, FileMode.Create, FileAccess.Write)) yazici.Write(printData.ToArray());

            string cloudNotice = "";
            // The package is marked printed before syncing. A failed sync only changes the
            // message, and the print still counts as successful.
            if (koli != null) { CloudStok.Printed(koli); try { await CloudStok.Sync(); cloudNotice = " Koli merkez stoğa kaydedildi."; } catch (Exception) { cloudNotice = " Koli merkez kaydı bağlantı bekliyor; otomatik yeniden gönderilecek."; } }
            var kayitliTarih = await JS.InvokeAsync<string>("localStorage.getItem", "gulperi_sayac_tarih");
            // The counter restarts when the stored date is not today, so it counts prints per
            // calendar day.
            if (kayitliTarih != DateTime.Now.ToString("yyyy-MM-dd")) GunlukSayac = 0;
            GunlukSayac++;
            Gecmis.Add(new BaskiKaydi { Zaman = DateTimeOffset.Now, Urun = UrunAdi, Parti = PartiNo, Agirlik = baskiAgirligi, Barkod = baskiBarkodu });
            // History keeps the latest 1000 entries.
            Gecmis = Gecmis.TakeLast(1000).ToList();
            Bildirim = "Etiket yazıcıya gönderildi." + cloudNotice;
            await JS.InvokeVoidAsync("localStorage.setItem", "gulperi_gecmis", JsonSerializer.Serialize(Gecmis));
            await JS.InvokeVoidAsync("localStorage.setItem", "gulperi_sayac_tarih", DateTime.Now.ToString("yyyy-MM-dd"));
            await JS.InvokeVoidAsync("localStorage.setItem", "gunlukStok", GunlukSayac.ToString());
            
    }
        catch (Exception ex)
        {
            // Print hatası olursa (Sanal Ethernet veya yetki hatası)
            Bildirim = "Gönderim başarısız: " + ex.Message;
            // Any failure turns off auto mode, so a stable weight cannot retry the print in a
            // loop.
            OtomatikModAktif = false;
        }
        finally { BaskiMesgul = false; }
    }

    public void EtiketYaziciyaGonder(string data)
    {
        try
        {
            // DİKKAT: Fiziksel USB yazıcı için \\\\IPADRESI\\PaylasimAdi yolu kullanılır. Örn: \\\\192.168.1.50\\etiket

            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // Overwrites the target with the text in code page 1254. Any failure is rethrown as an
            // IOException carrying the original as its inner exception.
            using (var sw = new StreamWriter(YaziciYolu, false, System.Text.Encoding.GetEncoding(1254)))
            {
                sw.Write(data);
            }
        }
        catch (Exception ex)
        {
            throw new IOException("Yazıcı paylaşımına erişilemiyor. Bağlantıyı kontrol edin.", ex);
        }
    }

    private string EncodeCode128(string data)
    {
        if (string.IsNullOrEmpty(data)) return "";

        // Computes the Code 128 checksum: 104 plus each character's value (code minus 32) times
        // its 1-based position, taken mod 103. For "AB", 104 + 33*1 + 34*2 = 205, 205 % 103 = 102,
        // and since 102 >= 95 the check character is code 202.
        int sum = 104;
        for (int i = 0; i < data.Length; i++)
        {
            sum += (data[i] - 32) * (i + 1);
        }
        int checkVal = sum % 103;
        char checkChar = (char)(checkVal < 95 ? checkVal + 32 : checkVal + 100);

        return $"Ì{data}{checkChar}Î";
    }

    private async Task ListeYenile()
    {
        var json = await JS.InvokeAsync<string>("localStorage.getItem", "gulperi_sablonlar");
        // Empty storage leaves the current list in place, so a delete that empties storage is not
        // undone here.
        if (!string.IsNullOrEmpty(json)) KayitliSablonlar = JsonSerializer.Deserialize<List<SablonVerisi>>(json);
        StateHasChanged();
    }

    private async Task SablonSil(string ad)
    {
        // Deletes from the in-memory list and writes the whole list back. A template still
        // selected stays selected in storage.
        KayitliSablonlar.RemoveAll(x => x.SablonAdi == ad);
        await JS.InvokeVoidAsync("localStorage.setItem", "gulperi_sablonlar", JsonSerializer.Serialize(KayitliSablonlar));
    }

    // Sayfa her yenilendiğinde konumlar en son kaydedildiği yere geri diksin diye Render sonrası tetikleme
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The field is cleared before the await, so a re-render during interop does not apply the
        // same positions twice.
        if (BekleyenKonumlar != null)
        {
            var bekleyen = BekleyenKonumlar;
            BekleyenKonumlar = null;
            await JS.InvokeVoidAsync("setPositions", JsonSerializer.Serialize(bekleyen));
        }

        // Barkod önizlemelerini çiz
        await JS.InvokeVoidAsync("renderLabelBarcodes");

        if (firstRender)
        {
            // One-time setup runs in order. JS helpers come first, then templates are loaded and
            // registered with the terminal service, and the last selected template is restored.
            // The daily counter, history and connection settings follow, and Hazir is set last so
            // weight events start only afterwards.
            await JS.InvokeVoidAsync("startDragSystem");
            await JS.InvokeVoidAsync("initTouchKeyboard");
            await ListeYenile();
            var lastTemplate = await JS.InvokeAsync<string>("localStorage.getItem", "gulperi_secili_sablon");
            try { TerminalServisi.RegisterLabels(KayitliSablonlar.Select(s => new TerminalService.LabelDefinition(s.UrunId ?? "", s.Urun ?? "", s.Barkod ?? ""))); }
            catch (ArgumentException ex) { Bildirim = "Şablon ürün kaydı: " + ex.Message; }
            if (!string.IsNullOrEmpty(lastTemplate) && KayitliSablonlar.Any(x => x.SablonAdi == lastTemplate)) await SablonYukle(lastTemplate);
            var stok = await JS.InvokeAsync<string>("localStorage.getItem", "gunlukStok");
            var kayitliTarih = await JS.InvokeAsync<string>("localStorage.getItem", "gulperi_sayac_tarih");
            // The stored counter is used only if it was saved today.
            if (kayitliTarih == DateTime.Now.ToString("yyyy-MM-dd") && int.TryParse(stok, out int s)) GunlukSayac = s;
            var gecmis = await JS.InvokeAsync<string>("localStorage.getItem", "gulperi_gecmis");
            try { Gecmis = JsonSerializer.Deserialize<List<BaskiKaydi>>(gecmis ?? "[]") ?? new(); }
            catch { Bildirim = "Baskı geçmişi okunamadı."; }
            var baglanti = EtiketBaglanti.CurrentSettings();
            // Connection and tare come from the label bridge, not localStorage.
            SeciliPort = baglanti.Port; YaziciYolu = baglanti.Printer; KayitliDara = baglanti.Tare;
            Hazir = true;
            StateHasChanged();
        }
    }

    public void Dispose()
    {
        Hazir = false;
        // Unsubscribing stops the scale service from calling into a disposed component. Clearing
        // Hazir makes any already-queued reading return early.
        if (WeightHandler != null) TartiServisi.OnWeightReceived -= WeightHandler;
    }

    /// <summary>
    /// The lowercase property names match the JSON keys exchanged with getPositions and
    /// setPositions.
    /// </summary>
    public class PosModel { public int top { get; set; } public int left { get; set; } }
    /// <summary>
    /// A 1-bit image from companyPrintRaster: base64 data, position, and row width in bytes.
    /// </summary>
    public class FirmaRaster { public string Data { get; set; } = ""; public int Left { get; set; } public int Top { get; set; } public int WidthBytes { get; set; } public int Height { get; set; } }

    public class BaskiKaydi { public DateTimeOffset Zaman { get; set; } public string Urun { get; set; } = ""; public string Parti { get; set; } = ""; public string Agirlik { get; set; } = ""; public string Barkod { get; set; } = ""; }
    /// <summary>
    /// Stored template shape. Property initializers supply defaults when older JSON lacks a
    /// property, which SablonYukle relies on.
    /// </summary>
    public class SablonVerisi
    {
        public string SablonAdi { get; set; } = null!;
        public string Urun { get; set; } = null!;
        public string? UrunId { get; set; }
        public int G { get; set; }
        public int Y { get; set; }
        public bool Barkod2Aktif { get; set; }
        public Dictionary<string, string> Boyutlar { get; set; } = null!;
        public Dictionary<string, PosModel> Konumlar { get; set; } = null!;
        public string? Uretim { get; set; }
        public string? STT { get; set; }
        public string? Parti { get; set; }
        public string? Barkod { get; set; }
        public string? EkBarkod { get; set; }
        public int Q { get; set; } = 400;
        public int Gap { get; set; } = 24;
        public int Ofset { get; set; }
        public int LogoPiksel { get; set; }
        public bool FirmaAktif { get; set; }
        public string? FirmaAdi { get; set; }
        public string? FirmaAdres { get; set; }
        public string? FirmaIl { get; set; }
        public int FirmaBoyutu { get; set; } = 1;
        public int FirmaSatirGenisligi { get; set; } = 60; public int FirmaTop { get; set; } = 350; public int FirmaAlanGenisligi { get; set; } = 420;
    }
}
