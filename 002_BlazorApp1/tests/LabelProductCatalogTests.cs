/*
 * LabelProductCatalog.CodeFor and KnownCodeFor, with Miller RN ids matched by their number.
 */
using BlazorApp1.Services;

namespace BlazorApp1.Tests;

public class LabelProductCatalogTests
{
    [Fact]
    public void MillerRnIdsFindTheProductByTheirNumber()
    {
        // An exact id takes its own product, not the longer cboncrn-10 that contains it, and its
        // code is the same 13 digits in every run.
        var ncrn10 = LabelProductCatalog.CodeFor("ncrn-10");
        Assert.Equal("9876568294075", ncrn10);
        Assert.NotEqual(LabelProductCatalog.CodeFor("cboncrn-10"), ncrn10);
        Assert.Equal(LabelProductCatalog.CodeFor("ncrn-15"), LabelProductCatalog.CodeFor("RN15"));
        Assert.NotEqual(ncrn10, LabelProductCatalog.CodeFor("RN15"));
        Assert.Equal("1311420000353", LabelProductCatalog.CodeFor(" rn5 "));
        Assert.Equal("0000000000000", LabelProductCatalog.CodeFor("ZZZ"));
        Assert.Equal("0000000000000", LabelProductCatalog.CodeFor(" "));
    }

    [Theory]
    [InlineData("NC RN 10 kutu", "ncrn-10")]
    [InlineData("nmmn 2b", "nmmn")]
    [InlineData("GHNP 5 GR", "ghnp-5")]
    [InlineData("sucuk", null)]
    [InlineData("LOT 2A4 A-A1", null)]
    [InlineData("LOT 2A4 A-A2", "ghcnccr")]
    public void KnownCodeForTakesTheFirstMatchingPattern(string text, string? id) => Assert.Equal(id, LabelProductCatalog.KnownCodeFor(text));
}
