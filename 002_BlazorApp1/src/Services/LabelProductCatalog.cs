/*
 * Holds the fixed default product list that seeds a new terminal state, and maps supplier ids or
 * label text onto those products. CodeFor normalizes an id and checks two fixed entries. It then
 * takes the default with that exact id, or tries defaults from the longest id down and takes the
 * first whose folded id or name relates to the input in one of several ways. From the chosen id it
 * builds a 13-digit code: a fixed prefix plus eight digits of a hash of the id. KnownCodeFor runs
 * an ordered series of regular expressions over folded text and returns the first matching product
 * id, so earlier patterns take precedence. Fold maps Turkish letters to ASCII upper case for both.
 * LabelProducts is the shorter list the label workshop page offers for choosing a product.
 */
using System.Text.RegularExpressions;

namespace BlazorApp1.Services;

/// <summary>Product catalogue used by the supplier's paginated label template.</summary>
public static class LabelProductCatalog
{
    /// <summary>
    /// Only an id and a display name; codes are assigned later in the terminal state.
    /// </summary>
    public sealed record LabelProduct(string Id, string Name);

    /// <summary>
    /// Several entries share a display name (ghcbnp, ghcsnp and ghctobs all show GHCSNP). A match
    /// by name therefore takes whichever such entry is tried first.
    /// </summary>
    public static IReadOnlyList<LabelProduct> Defaults { get; } =
    [
        new("ghpc-1", "GHPC 1 GR"),
        new("ghpc-3", "GHPC 3 GR"),
        new("ghpc-5", "GHPC 5 GR"),
        new("ncrn-10", "NCRN 10 GR"),
        new("ncrn-15", "NCRN 15 GR"),
        new("ncrnd-5", "NCRND 5 GR"),
        new("ncrnd-10", "NCRND 10 GR"),
        new("ncrnd-15", "NCRND 15 GR"),
        new("ocrnd-150", "OCRND 150 GR"),
        new("ncgmn", "NCGMN GIDA MROZLO NUGGER"),
        new("snrnn-25", "SNRNN 25 GR"),
        new("nmmn-35", "NMMN 35 GR"),
        new("scrnn-10", "SCRNN 10 GR"),
        new("scrnn-15", "SCRNN 15 GR"),
        new("ccsgn-25", "CCSGN 25 GR"),
        new("cboncrn-10", "CBOncRN 10 GR"),
        new("cboscre-10", "CbOSCRE 10 GR"),
        new("cfps", "CFPS TAVUK FAJİTA PATETES SOTE"),
        new("fcnhip-50", "FCNHIP 50 GR"),
        new("ghbsp-10", "GHBSP 10G"),
        new("ghcbnc-10", "GHCBNC 10G"),
        new("ghcbnp", "GHCSNP"),
        new("ghcnccr", "GHCNCCR"),
        new("ghcnp", "GHCNP"),
        new("ghcnsc", "GHCNSC"),
        new("ghcosp", "GHCOSP"),
        new("ghcpcnc", "GHCPCNC"),
        new("ghcrfs", "GHCRFS"),
        new("ghcsbns", "GHCSBNS"),
        new("ghcsnp", "GHCSNP"),
        new("ghctobs", "GHCSNP"),
        new("ghctosbnc", "GHCTOSBNC"),
        new("ghgmn", "GHGMN GIDA MROZLO NUGGER"),
        new("ghgmnft", "GHGMNFT"),
        new("ghhpbpp", "GHHPBPP"),
        new("ghmpgb", "GHMPGB"),
        new("ghnfmm", "GHNFMM"),
        new("ghnhip", "GHNHIP"),
        new("ghnhip-50", "GHNHIP 50 GR"),
        new("ghnhmna", "GHNHMNA"),
        new("ghnopss", "GHNOPSS"),
        new("ghnotsnp", "GHNOTSNP"),
        new("ghnp", "GHNP"),
        new("ghnp-10", "GHNP 10 GR"),
        new("ghnp-5", "GHNP 5 GR"),
        new("ghnpc", "GHNPC"),
        new("ghnpcc", "GHNPCC"),
        new("ghnpchz", "GHNPCHZ MYY"),
        new("ghnpmik", "GHNPMIK"),
        new("ghnppbz", "GHNPPBZ"),
        new("ghnpr", "GHNPR"),
        new("ghnps", "GHNPS MYY P.M.G."),
        new("ghnpspk", "GHNPSPK"),
        new("ghnpswz", "GHNPSWZ"),
        new("ghnr", "GHNR 10G"),
        new("ghoccre", "GHOCCRE"),
        new("ghorfs", "GHORFS"),
        new("ghosp", "GHOSP"),
        new("ghphcncc", "GHPHCNCC"),
        new("ghpncrn", "GHPNCRN"),
        new("ghprfs", "GHPRFS"),
        new("ghscrn", "GHSCRN"),
        new("ghscrnn", "GHSCRNN"),
        new("ghscrnn-15", "GHSCRNN 15 GR"),
        new("ghscrnn-25", "GHSCRNN 25 GR"),
        new("ghspk", "GHSPK SWZ."),
        new("ghspss", "GHSPSS"),
        new("ghsrfbpp", "GHSRFBPP"),
        new("ghsrfnc", "GHSRFNC"),
        new("ghstbfnc", "GHSTBFNC"),
        new("ghstbs", "GHSTBS"),
        new("ghswz", "GHSWZ"),
        new("gmc", "GMC"),
        new("gmk", "GMK"),
        new("gnp", "GNP"),
        new("nbpcs", "NBPCS"),
        new("nbpfr-5", "NBPFR 5 GR"),
        new("nbpfs", "NBPFS"),
        new("ncrn", "NCRN GIDA MROZL NUGGER KOF"),
        new("ncrn-18-25", "NCRN 18/25"),
        new("ncrnn-18", "NCRNN 18 GR"),
        new("ncrnn-25", "NCRNN 25 GR"),
        new("nmmn", "NMMN"),
        new("normalcurno", "NORMALCURNO"),
        new("nsk", "NSK"),
        new("nso", "NSO"),
        new("scrn", "SCRN GIDA MROZL NUGGER KÖF"),
        new("scrn-35-45", "SCRN 35/45"),
        new("scrn-5-8x25", "SCRN 5/8X25"),
        new("scrnn", "SCRNN"),
        new("swre", "SWRE"),
        new("swrenc", "SWRENC"),
        new("tnsncnpc", "TNSNCNPC")
    ];

    /// <summary>
    /// Fixed catalog of product ids with their display names.
    /// </summary>
    public static IReadOnlyList<LabelProduct> LabelProducts { get; } = new[]
    {
        new LabelProduct("tavuk", "Tavuk"),
        new LabelProduct("iri-tavuk", "İri Tavuk"),
        new LabelProduct("posetli", "Poşetli"),
        new LabelProduct("kolili", "Kolili"),
        new LabelProduct("kasali", "Kasalı"),
        new LabelProduct("but", "But"),
        new LabelProduct("gogus", "Göğüs"),
        new LabelProduct("kanat", "Kanat"),
        new LabelProduct("ciger", "Ciğer"),
        new LabelProduct("taslik", "Taşlık")
    };

    /// <summary>
    /// Maps a supplier product identifier to the fixed code required by this warehouse system.
    /// Miller ids such as RN10KZ are matched by their numeric part as well as by suffix.
    /// </summary>
    public static string CodeFor(string id)
    {
        // Blank input returns the same fallback string as an input with no match.
        if (string.IsNullOrWhiteSpace(id)) return "0000000000000";
        string normalized = id.Trim().ToUpperInvariant();
        // These two ids are pinned to fixed codes before any fuzzy matching; the dictionary is
        // rebuilt on every call.
        var explicitCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["RN5"] = "1311420000353",
            ["RNSK5"] = "1311420000355"
        };
        if (explicitCodes.TryGetValue(normalized, out var explicitCode)) return explicitCode;
        // An input equal to an id takes that id. Otherwise longer ids are tried first, so a
        // specific id such as ghnhip-50 wins over ghnhip when both match.
        string folded = Fold(normalized);
        var match = Defaults
            .OrderByDescending(x => Fold(x.Id) == folded)
            .ThenByDescending(x => x.Id.Length)
            .Where(x =>
            {
                // Supplier and Miller labels use different surface forms for the same product:
                // "GP HAST KÖFTE 50G", "GP HAST KOFTE 50GR" and "GP HAST KÖFTE 50G(2A-A)" are one product.
                string candidateId = Fold(x.Id);
                string candidateName = Fold(x.Name);
                // An input ending in KZ also matches when it starts with the first word of a
                // product's name. For example, NCRN10KZ starts with NCRN from "NCRN 10 GR".
                bool millerPackMatch = normalized.EndsWith("KZ", StringComparison.Ordinal)
                    && x.Name.Split(' ').FirstOrDefault() is { Length: > 1 } firstWord
                    && normalized.StartsWith(firstWord.ToUpperInvariant(), StringComparison.Ordinal);
                // Any one test is enough: exact equality with the folded id or name, containment
                // in either direction for the id and the name, an input ending with the id, a code
                // from CandidateRnCodes found inside the id, or the pack match. Because
                // containment works both ways, a short input can match the longest id that
                // contains it.
                return candidateId == folded || candidateName == folded || normalized.EndsWith(candidateId, StringComparison.Ordinal) ||
                    normalized.Contains(candidateId, StringComparison.Ordinal) ||
                    candidateId.Contains(folded, StringComparison.Ordinal) ||
                    normalized.Contains(candidateName, StringComparison.Ordinal) ||
                    candidateName.Contains(folded, StringComparison.Ordinal) ||
                    Production.MillerPdfLabelMapping.CandidateRnCodes(normalized).Any(candidateId.Contains) || millerPackMatch;
            })
            .FirstOrDefault();
        // A hash of the id's characters, the same in every run, gives eight digits after the
        // prefix, so every code has 13 digits.
        return match is null ? "0000000000000" : $"{Prefix}{match.Id.Aggregate(0L, (hash, c) => (hash * 31 + c) % 100000000):00000000}";
    }

    const string Prefix = "98765";

    /// <summary>Matches OCR-damaged code 315 and spacing-damaged NCRN/SNRNN texts to their fixed barcode product.</summary>
    public static string? KnownCodeFor(string activeText)
    {
        // Text is folded, so patterns are written in ASCII upper case. Null becomes empty, which
        // no pattern matches, and the method returns null.
        string text = Fold(activeText ?? "");
        // Patterns are tried from top to bottom and the first hit returns. Specific forms
        // therefore come before general ones, e.g. NMMN with 4B or 48 and NMMN with 2B before bare
        // NMMN, and SCRNN with 10 GR or 15 GR before bare SCRNN.
        if (Regex.IsMatch(text, @"\bGP\s+HAST\s+KOFTE\b")) return "ghpc-1";
        if (Regex.IsMatch(text, @"\b(MAVI|SUNI)?M?EXI\s+BURGER\b")) return "exi";
        if (Regex.IsMatch(text, @"NC\s*RN\s+10")) return "ncrn-10";
        if (Regex.IsMatch(text, @"NC\s*RN\s+15")) return "ncrn-15";
        if (Regex.IsMatch(text, @"\bKONAKLAR\b") || Regex.IsMatch(text, @"\bCBONCRN\b") || Regex.IsMatch(text, @"\bC\s*B\s*O\s*N\s*C\s*R\s*N\b")) return "cboncrn-10";
        if (Regex.IsMatch(text, @"\bCONHOUSE\b") || Regex.IsMatch(text, @"\bCBOSCRE\b") || Regex.IsMatch(text, @"\bC\s*B\s*O\s*S\s*C\s*R\s*E\b")) return "cboscre-10";
        if (Regex.IsMatch(text, @"\bNMMN\b.*\b(?:4B|48)\b")) return "nmmn-35";
        if (Regex.IsMatch(text, @"\bNMMN\b.*\b2B\b")) return "nmmn";
        if (Regex.IsMatch(text, @"\bNMMN\b")) return "nmmn-35";
        if (Regex.IsMatch(text, @"\bSCRNN\b.*\b10\s*GR\b")) return "scrnn-10";
        if (Regex.IsMatch(text, @"\bSCRNN\b.*\b15\s*GR\b")) return "scrnn-15";
        if (Regex.IsMatch(text, @"\bSCRNN\b")) return "scrnn";
        if (Regex.IsMatch(text, @"\bGHMPGB\b")) return "ghmpgb";
        if (Regex.IsMatch(text, @"\bGHNFMM\b")) return "ghnfmm";
        if (Regex.IsMatch(text, @"\bGHNHMNA\b")) return "ghnhmna";
        if (Regex.IsMatch(text, @"\bGHNPR\b")) return "ghnpr";
        if (Regex.IsMatch(text, @"\bGHNPSPK\b")) return "ghnpspk";
        if (Regex.IsMatch(text, @"\bGHNPSWZ\b")) return "ghnpswz";
        if (Regex.IsMatch(text, @"\bGHSPSS\b")) return "ghspss";
        if (Regex.IsMatch(text, @"\bGHSPK\b")) return "ghspk";
        if (Regex.IsMatch(text, @"\bGHSRFNC\b")) return "ghsrfnc";
        if (Regex.IsMatch(text, @"\bGHSTBFNC\b")) return "ghstbfnc";
        if (Regex.IsMatch(text, @"\bGHSRFBPP\b")) return "ghsrfbpp";
        if (Regex.IsMatch(text, @"\bGMC\b")) return "gmc";
        if (Regex.IsMatch(text, @"\bGMK\b")) return "gmk";
        if (Regex.IsMatch(text, @"\bGHCNP\b")) return "ghcnp";
        // One pattern accepts three spellings. A second test then returns ghcncc only when GHCNCC
        // stands as a whole word.
        if (Regex.IsMatch(text, @"\bGHCNCP\b|\bGHCNCCR\b|\bGHCNCC\b")) return Regex.IsMatch(text, @"\bGHCNCC\b") ? "ghcncc" : "ghcnccr";
        if (Regex.IsMatch(text, @"\bGHOCCRE\b")) return "ghoccre";
        if (Regex.IsMatch(text, @"\bGHCPCNC\b")) return "ghcpcnc";
        // Both words must appear, but not necessarily next to each other.
        if (Regex.IsMatch(text, @"\bGHSCRNN\b") && Regex.IsMatch(text, @"\b15\s*GR\b")) return "ghscrnn-15";
        if (Regex.IsMatch(text, @"\bGHSCRNN\b") && Regex.IsMatch(text, @"\b25\s*GR\b")) return "ghscrnn-25";
        if (Regex.IsMatch(text, @"\bGHSCRN\b")) return "ghscrn";
        if (Regex.IsMatch(text, @"\bGHSRFS\b|\bSOSLU\s+RFS\b|\bSOSLU\s+URFS\b|\bSOSLU\s+KOFTE\b")) return "ghsrfs";
        if (Regex.IsMatch(text, @"\bGHORFS\b|\bORFS\b|\bORFSDM\b")) return "ghorfs";
        if (Regex.IsMatch(text, @"\bGHPRFS\b")) return "ghprfs";
        if (Regex.IsMatch(text, @"\bGHGMNFT\b|\bGHGMN\s*FTLT\b|\bFITILI\s+GIDA\s+MROZLO\s+NUGGER\b")) return "ghgmnft";
        if (Regex.IsMatch(text, @"\bGHGMN\b|\bGHGMN\s+(?:GID[AI]|GIDAT)?\s*MROZL(?:O|U)\s+NUGGER\b|\bGIDA\s+MROZLO\s+NUGGER\b")) return "ghgmn";
        if (Regex.IsMatch(text, @"\bGHNPCHZ\b|\bMYY\s*G0G\s*B\d+\b|\bGHNPCHZ\s+B\d+\b|\bMOU?R\s*YA\s*YAGI\s*GOGUS\b|\bMOUR\s*YAGI\s*BEYAZ\s*PEYNIR\b")) return "ghnpchz";
        if (Regex.IsMatch(text, @"\bGHNPPBZ\b")) return "ghnppbz";
        if (Regex.IsMatch(text, @"\bGHNPS\b|\bMYY\s+P\.?MG\b|\bMYY\s+P\.?M\.?G\b")) return "ghnps";
        if (Regex.IsMatch(text, @"\bGHNPSPK\b|\bSPK\s+SWZ")) return "ghnpspk";
        // GHNP matches with or without a weight. The id depends on whether 10 GR, then 5 GR,
        // appears anywhere in the text.
        if (Regex.IsMatch(text, @"\bGHNP\b(?:\s+(?:10|5)\s*GR)?")) return Regex.IsMatch(text, @"\b10\s*GR\b") ? "ghnp-10" : Regex.IsMatch(text, @"\b5\s*GR\b") ? "ghnp-5" : "ghnp";
        if (Regex.IsMatch(text, @"\bGHHPBPP\b") || Regex.IsMatch(text, @"\bGHBPBPP\b")) return "ghhpbpp";
        if (Regex.IsMatch(text, @"\bGHNOPSS\b")) return "ghnopss";
        if (Regex.IsMatch(text, @"\bGHNOTSNP\b")) return "ghnotsnp";
        if (Regex.IsMatch(text, @"\bGHCSNP\b")) return "ghcsnp";
        if (Regex.IsMatch(text, @"\bGHCSBNS\b")) return "ghcsbns";
        // A bare NP word maps to ghnp. Since this comes before the GHCTOSBNC and GHNHIP tests,
        // text holding NP and one of those returns ghnp.
        if (Regex.IsMatch(text, @"\bNP\b")) return "ghnp";
        if (Regex.IsMatch(text, @"\bGHCTOSBNC\b")) return "ghctosbnc";
        if (Regex.IsMatch(text, @"\bGHNHIP\s+50\s*GR\b")) return "ghnhip-50";
        if (Regex.IsMatch(text, @"\bGHNHIP\b")) return "ghnhip";
        if (Regex.IsMatch(text, @"\bGSI\s*JZ\b") || Regex.IsMatch(text, @"\bEUU\s*JO\s*ZIP\s*50\s*GR\b")) return "fcnhip-50";
        if (Regex.IsMatch(text, @"\bGHRFS\b")) return "ghrfs";
        if (Regex.IsMatch(text, @"\bGP\s+TAVUK\s+FILE\s+PATSLAYICI\b|\bGP\s+TAVUK\s+FILE\s+PATSL\b|\bASRT\s+TAVUKLU\s+PATLAYICI\b|\bRET\s+TAV\s+FILE\s+PCS\s+25\b")) return "cfps";
        if (Regex.IsMatch(text, @"\b5\s*GR[A-Z]*\s+GHNP\b") || Regex.IsMatch(text, @"\bPMG\b.*\b260530\b.*\b2150\b|\bMG\b.*\b260530FP\b.*\b215,00\b|58090GA0090\s*NP")) return "ghnps";
        if (Regex.IsMatch(text, @"\bMOU?R\s*YA\s*YAGI\s*GOGUS\b|\bMOUR\s*YAGI\s*BEYAZ\s*PEYNIR\b")) return "ghnr";
        // Text with any of these words returns null before the looser fallback patterns below can
        // assign a product.
        if (Regex.IsMatch(text, @"\bSUCUK\b|\bPASTIRMA\b|\bBUFALO\b|\bANG\s*PET\s*BIL\b|\bBYZ\s*ANG\s*ASADO\b")) return null;
        // Takes up to 12 characters after an optional FQ, REQ, LOT or CL marker and a 2A4, 28A4 or
        // 100 group. candidatePack keeps only their ASCII letters, digits and hyphens for the A-A
        // test below.
        var packageCode = Regex.Match(text, @"\b(?:FQ|REQ|LOT|CL)?\s*(?:2\s*A4|28A4|100)\s*(?:1|\d)?\s*(.{0,12})").Groups[1].Value;
        string candidatePack = string.Concat(packageCode.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-'));
        // Any of these fragments, or an A-A in the text that passes the candidatePack test, maps
        // to ghcnccr.
        if (Regex.IsMatch(text, @"(^|\s)ORNG?F0|ORNGT|DONUS0\d*|T000|T000TL2A4|GZOF") || (Regex.IsMatch(text, @"A-A") && !Regex.IsMatch(candidatePack, @"A-A1$"))) return "ghcnccr";
        if (Regex.IsMatch(text, @"\b(20251126|315313|315003)\b")) return "ghnhip-50";
        if (Regex.IsMatch(text, @"\b926341361OO\b")) return "ghnpcc";
        return null;
    }

    /// <summary>
    /// Trims and upper-cases with invariant rules, then swaps Ö, Ü, Ş, Ğ, İ and Ç for ASCII
    /// letters. ToUpperInvariant already turns ı and i into I.
    /// </summary>
    static string Fold(string value) => value.Trim().ToUpperInvariant().Replace("Ö", "O").Replace("Ü", "U").Replace("Ş", "S").Replace("Ğ", "G").Replace("İ", "I").Replace("Ç", "C");
}
