/*
 * Builds the weighed market barcode and reads weights from scale frames.
 * GenerateMarketBarcode puts the product code (1 to 64 digits) before the net weight in grams as
 * five digits, so a 13-digit code and 1.250 kg give the 18-digit 868154670005401250 that the stock
 * terminal splits into code and grams. The weight is invariant text from 0 to 99.999 kg.
 * TryReadFrame accepts one frame of text, case and surrounding spaces ignored, in these forms:
 *   ST,GS,+  1.234kg    status, gross/net/tare field, signed weight and unit
 *   US,NT,-0.120 kg     US marks an unstable weight, ST a stable one
 *   +  1.234kg, 1234 g  a bare signed weight, counted as stable
 * The unit is kg or g; g is turned into kilograms. Any other text, such as an overload (OL) frame,
 * is refused.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BlazorApp1.Services;

public sealed class BarcodeService
{
    static readonly Regex Frame = new(@"\A\s*(?:(?<status>ST|US)\s*,\s*(?:GS|NT|TR)\s*,\s*)?(?<sign>[+-])?\s*(?<value>[0-9]{1,6}(?:\.[0-9]{1,4})?)\s*(?<unit>KG|G)\s*\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public string GenerateMarketBarcode(string code, string kilogramText)
    {
        if (!Regex.IsMatch(code ?? "", @"\A[0-9]{1,64}\z")) throw new ArgumentException("Ana barkod 1 ile 64 rakam arasında olmalıdır.");
        if (!decimal.TryParse(kilogramText, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var kilograms) || kilograms > 99.999M)
            throw new ArgumentException("Net ağırlık 0 ile 99,999 kg arasında olmalıdır.");
        var grams = (int)decimal.Round(kilograms * 1000, MidpointRounding.AwayFromZero);
        return code + grams.ToString("D5", CultureInfo.InvariantCulture);
    }

    public static bool TryReadFrame(string frame, out decimal kilograms, out bool stable)
    {
        kilograms = 0; stable = false;
        var match = Frame.Match(frame ?? "");
        if (!match.Success) return false;
        var value = decimal.Parse(match.Groups["value"].Value, CultureInfo.InvariantCulture);
        if (match.Groups["unit"].Value.Equals("G", StringComparison.OrdinalIgnoreCase)) value /= 1000;
        kilograms = match.Groups["sign"].Value == "-" ? -value : value;
        stable = !match.Groups["status"].Value.Equals("US", StringComparison.OrdinalIgnoreCase);
        return true;
    }

    public static bool TryReadKilograms(string frame, out decimal kilograms) => TryReadFrame(frame, out kilograms, out _);
}
