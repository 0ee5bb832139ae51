/*
 * Resolves caller-supplied symbology names to BarcodeSymbology values through a fixed lower-case
 * alias table, and exposes the set of members that some alias reaches. Parse trims and lower-cases
 * the name before a case-sensitive lookup, so " Code128 " and "code128" both resolve.
 * NamedSymbologies is built once from the table's values.
 */
namespace AlnoTo.Barcode;

/// <summary>
/// Maps stable lower-case API names to <see cref="BarcodeSymbology"/> members.
/// Several aliases may share a member.
/// </summary>
public static class BarcodeSymbologyNames
{
    /// <summary>
    /// Keys must be lower-case with no surrounding spaces, because Parse normalises input that way
    /// before an ordinal lookup; a key containing an upper-case letter could never match. Several
    /// keys share a value, e.g. "code25" and "industrialtwooffive".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, BarcodeSymbology> Aliases = new Dictionary<string, BarcodeSymbology>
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
        ["gs1128"] = BarcodeSymbology.Nve18,
        ["industrialtwooffive"] = BarcodeSymbology.IndustrialTwoOfFive,
        ["code25"] = BarcodeSymbology.IndustrialTwoOfFive,
        ["iatatwooffive"] = BarcodeSymbology.IataTwoOfFive,
        ["code25iata"] = BarcodeSymbology.IataTwoOfFive,
        ["leitcode"] = BarcodeSymbology.Leitcode,
        ["code25leitcode"] = BarcodeSymbology.Leitcode,
        ["identcode"] = BarcodeSymbology.Identcode,
        ["matrixtwooffive"] = BarcodeSymbology.MatrixTwoOfFive,
        ["datalogictwooffive"] = BarcodeSymbology.DatalogicTwoOfFive,
        ["telepen"] = BarcodeSymbology.Telepen,
        ["plessey"] = BarcodeSymbology.Plessey,
        ["hibccode39"] = BarcodeSymbology.HibcCode39,
        ["hibc39"] = BarcodeSymbology.HibcCode39,
        ["hibccode128"] = BarcodeSymbology.HibcCode128,
        ["vin"] = BarcodeSymbology.Vin,
        ["postnet"] = BarcodeSymbology.Postnet,
        ["planet"] = BarcodeSymbology.Planet,
        ["rm4scc"] = BarcodeSymbology.Rm4scc,
        ["kix"] = BarcodeSymbology.Kix,
        ["isbn"] = BarcodeSymbology.Isbn,
        ["pharmacode"] = BarcodeSymbology.Pharmacode,
        ["gs1databar"] = BarcodeSymbology.Gs1DataBar,
        ["gs1databarlimited"] = BarcodeSymbology.Gs1DataBarLimited,
        ["gs1databarexpanded"] = BarcodeSymbology.Gs1DataBarExpanded,
        ["gs1databarstacked"] = BarcodeSymbology.Gs1DataBarStacked,
        ["gs1databarstackedomni"] = BarcodeSymbology.Gs1DataBarStackedOmnidirectional,
    };

    /// <summary>
    /// Must stay below Aliases: static field initialisers run in textual order, and above it this
    /// line would read a null dictionary. Duplicate values collapse, so the set has fewer entries
    /// than the table has keys.
    /// </summary>
    private static readonly IReadOnlySet<BarcodeSymbology> NamedMembers = new HashSet<BarcodeSymbology>(Aliases.Values);

    /// <summary>
    /// Returns null for a null name and for any unknown name rather than throwing. A member with no
    /// key in the table can never be returned.
    /// </summary>
    public static BarcodeSymbology? Parse(string? name)
        => name is not null && Aliases.TryGetValue(name.Trim().ToLowerInvariant(), out var symbology)
            ? symbology
            : null;

    public static IReadOnlySet<BarcodeSymbology> NamedSymbologies => NamedMembers;
}
