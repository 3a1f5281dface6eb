/*
 * BarcodeService: the weighed barcode the label page prints and the frames the scale sends.
 */
using BlazorApp1.Services;

namespace BlazorApp1.Tests;

public class BarcodeServiceTests
{
    /// <summary>
    /// Each case appends the weight in grams, zero-padded to five digits, to the code. For example,
    /// "1.250" kg is 1250 g, written as "01250". "99.999" gives 99999, the most that five digits
    /// hold, and the one-digit code "7" shows that the code length is not fixed.
    /// </summary>
    [Theory]
    [InlineData("8681546700054", "1.250", "868154670005401250")]
    [InlineData("0000000000001", "0.000", "000000000000100000")]
    [InlineData("7", "99.999", "799999")]
    public void MarketBarcodeIsTheCodeThenFiveDigitsOfGrams(string code, string kilograms, string expected)
        => Assert.Equal(expected, new BarcodeService().GenerateMarketBarcode(code, kilograms));

    /// <summary>
    /// Only the start of the exception message is compared. Codes that are empty or contain a
    /// letter are refused first. Weights of 100 kg or more, negative weights, and weights with a
    /// comma decimal separator are refused as the net weight.
    /// </summary>
    [Theory]
    [InlineData("", "1.000", "Ana barkod")]
    [InlineData("86815467A0054", "1.000", "Ana barkod")]
    [InlineData("8681546700054", "100.000", "Net ağırlık")]
    [InlineData("8681546700054", "-1.000", "Net ağırlık")]
    [InlineData("8681546700054", "1,250", "Net ağırlık")]
    public void InvalidCodeOrWeightIsRefused(string code, string kilograms, string message)
        => Assert.StartsWith(message, Assert.Throws<ArgumentException>(() => new BarcodeService().GenerateMarketBarcode(code, kilograms)).Message);

    /// <summary>
    /// The cases show that a "US" prefix reads as unstable, while "ST" in any case, or no prefix at
    /// all, reads as stable. A frame in grams ("1250 g") is converted to kilograms.
    /// TryReadKilograms must give the same value as TryReadFrame for every frame.
    /// </summary>
    [Theory]
    [InlineData("ST,GS,+  1.234kg", 1.234, true)]
    [InlineData("US,GS,+  1.230kg", 1.230, false)]
    [InlineData("st, nt, -0.120 KG", -0.120, true)]
    [InlineData("+  2.000kg", 2.000, true)]
    [InlineData("1250 g", 1.250, true)]
    public void FramesGiveKilogramsAndStability(string frame, double kilograms, bool stable)
    {
        Assert.True(BarcodeService.TryReadFrame(frame, out var read, out var isStable));
        Assert.Equal((decimal)kilograms, read);
        Assert.Equal(stable, isStable);
        Assert.True(BarcodeService.TryReadKilograms(frame, out var again) && again == read);
    }

    /// <summary>
    /// The cases refuse an "OL" prefix, pounds, a prefix with no weight after it, and an empty
    /// frame.
    /// </summary>
    [Theory]
    [InlineData("OL,GS,+  9.999kg")]
    [InlineData("ST,GS,+  1.234lb")]
    [InlineData("ST,GS,")]
    [InlineData("")]
    public void OtherFramesAreRefused(string frame) => Assert.False(BarcodeService.TryReadFrame(frame, out _, out _));
}
