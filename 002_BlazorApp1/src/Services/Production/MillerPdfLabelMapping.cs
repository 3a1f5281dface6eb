/*
 * Reads the RN product codes out of a Miller label id, for LabelProductCatalog.CodeFor. Every RN
 * followed by a number gives that code in the folded id form of the default products, so RN10KZ
 * gives RN-10, which CodeFor finds inside NCRN-10.
 */
using System.Text.RegularExpressions;

namespace BlazorApp1.Services.Production;

public static class MillerPdfLabelMapping
{
    public static IEnumerable<string> CandidateRnCodes(string normalized)
        => Regex.Matches(normalized ?? "", @"RN\s*-?\s*([0-9]+)").Select(m => "RN-" + m.Groups[1].Value).Distinct();
}
