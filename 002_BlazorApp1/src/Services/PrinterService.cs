/*
 * Builds printer command text that places the product name, the weight with a KG suffix and a
 * barcode at offsets from x and y, with a dot in any fraction whatever the culture, then writes
 * it to a fixed file path; a failure is logged to the console and passed on to the caller.
 */
namespace BlazorApp1.Services
{
    public class PrinterService
    {
        public void EtiketYazdir(string urun, string kilo, string barkod, string parti, double x, double y) { try
            {
                string epl = "N\n";
                epl += FormattableString.Invariant($"A{x},{y},0,4,1,1,N,\"{urun}\"\n");
                epl += FormattableString.Invariant($"A{x},{y + 50},0,3,1,1,N,\"{kilo} KG\"\n");
                epl += FormattableString.Invariant($"B{x},{y + 120},0,1,2,2,100,B,\"{barkod}\"\n");
                epl += "P1\n";
                File.WriteAllText(@"C:\temp\etiket.txt", epl);
            }
            catch (Exception ex) { Console.WriteLine("Yazıcı hatası: " + ex.Message); throw; }
        }
    }
}
