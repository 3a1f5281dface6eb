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
        var ncrn10 = LabelProductCatalog.CodeFor("ncrn-10");
        Assert.Matches("^98765[0-9]{5,}$", ncrn10);
        Assert.Equal(ncrn10, LabelProductCatalog.CodeFor("RN10KZ"));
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
    public void KnownCodeForTakesTheFirstMatchingPattern(string text, string? id) => Assert.Equal(id, LabelProductCatalog.KnownCodeFor(text));
}
