/*
 * Maps short, case-insensitive names to symbology values, with several aliases sharing a value.
 * Parse trims and lower-cases the input before the lookup, and returns null for a null or unknown
 * name instead of throwing. NamedSymbologies is built from the map's values, so each symbology
 * reachable by name appears once. GS1-128 has no entry and therefore cannot be reached by name.
 */
namespace AlnoTo.Barcode;

/// <summary>Kurzschreibweisen für die Symbologien.</summary>
public static class BarcodeSymbologyNames
{
    /// <summary>
    /// Keys must be lower-case with no surrounding spaces, because Parse normalises input that way;
    /// an upper-case key would never match. The 48 keys map to 43 distinct values, because sscc,
    /// standard25, dpleit, dpident and hibc duplicate other entries, and the HashSet behind
    /// NamedSymbologies collapses these duplicates.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, BarcodeSymbology> Map
        = new Dictionary<string, BarcodeSymbology>
        {
            ["qr"] = BarcodeSymbology.Qr,
            ["code128"] = BarcodeSymbology.Code128,
            ["code39"] = BarcodeSymbology.Code39,
            ["pdf417"] = BarcodeSymbology.Pdf417,
            ["ean13"] = BarcodeSymbology.Ean13,
            ["ean8"] = BarcodeSymbology.Ean8,
            ["upca"] = BarcodeSymbology.UpcA,
            ["upce"] = BarcodeSymbology.UpcE,
            ["datamatrix"] = BarcodeSymbology.DataMatrix,
            ["aztec"] = BarcodeSymbology.Aztec,
            ["microqr"] = BarcodeSymbology.MicroQr,
            ["rmqr"] = BarcodeSymbology.Rmqr,
            ["code93"] = BarcodeSymbology.Code93,
            ["itf"] = BarcodeSymbology.Itf,
            ["codabar"] = BarcodeSymbology.Codabar,
            ["msi"] = BarcodeSymbology.Msi,
            ["code11"] = BarcodeSymbology.Code11,
            ["code32"] = BarcodeSymbology.Code32,
            ["pzn"] = BarcodeSymbology.Pzn,
            ["ean14"] = BarcodeSymbology.Ean14,
            ["nve18"] = BarcodeSymbology.Nve18,
            ["sscc"] = BarcodeSymbology.Nve18,
            ["industrial25"] = BarcodeSymbology.IndustrialTwoOfFive,
            ["standard25"] = BarcodeSymbology.IndustrialTwoOfFive,
            ["iata25"] = BarcodeSymbology.IataTwoOfFive,
            ["leitcode"] = BarcodeSymbology.Leitcode,
            ["dpleit"] = BarcodeSymbology.Leitcode,
            ["identcode"] = BarcodeSymbology.Identcode,
            ["dpident"] = BarcodeSymbology.Identcode,
            ["matrix25"] = BarcodeSymbology.MatrixTwoOfFive,
            ["datalogic25"] = BarcodeSymbology.DatalogicTwoOfFive,
            ["telepen"] = BarcodeSymbology.Telepen,
            ["plessey"] = BarcodeSymbology.Plessey,
            ["hibc"] = BarcodeSymbology.HibcCode39,
            ["hibc39"] = BarcodeSymbology.HibcCode39,
            ["hibc128"] = BarcodeSymbology.HibcCode128,
            ["vin"] = BarcodeSymbology.Vin,
            ["postnet"] = BarcodeSymbology.Postnet,
            ["planet"] = BarcodeSymbology.Planet,
            ["rm4scc"] = BarcodeSymbology.Rm4scc,
            ["kix"] = BarcodeSymbology.Kix,
            ["isbn"] = BarcodeSymbology.Isbn,
            ["pharmacode"] = BarcodeSymbology.Pharmacode,
            ["databar"] = BarcodeSymbology.Gs1DataBar,
            ["databarlimited"] = BarcodeSymbology.Gs1DataBarLimited,
            ["databarexpanded"] = BarcodeSymbology.Gs1DataBarExpanded,
            ["databarstacked"] = BarcodeSymbology.Gs1DataBarStacked,
            ["databarstackedomni"] = BarcodeSymbology.Gs1DataBarStackedOmnidirectional,
        };

    /// <summary>Kurzschreibweisen für die Symbologien.</summary>
    public static IReadOnlySet<BarcodeSymbology> NamedSymbologies { get; } =
        new HashSet<BarcodeSymbology>(Map.Values);

    /// <summary>Ergebniswert für Parse.</summary>
    public static BarcodeSymbology? Parse(string? name)
        => name?.Trim().ToLowerInvariant() is { } key && Map.TryGetValue(key, out var symbology)
            ? symbology : null;
}
