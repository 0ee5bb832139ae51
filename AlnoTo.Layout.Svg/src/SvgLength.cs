#nullable enable
using System;
using System.IO;
using App.Strings;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Svg;

/// <summary>
/// Auflösung von SVG-Längenwerten in das interne Punktsystem (IMPLEMENTATION §24.4).
/// Die SVG-Benutzereinheit ist 1/96 Zoll; der Punktkern führt 72 Punkte je Zoll —
/// der Faktor 0,75 ist die einzige Größenumrechnung der SVG-Vertikale (INV-LF3)
/// und steht NICHT in der Normmatrix der Sichtbox (IMPLEMENTATION §24.7; Satz 6).
/// </summary>
public static class SvgLength
{
    /// <summary>SVG-Benutzereinheiten je Zoll (§24.4).</summary>
    private const double UserUnitsPerInch = 96.0;

    /// <summary>Punkte je Zoll — das Zolleinheitengeschäft des Punktkerns.</summary>
    private const double PointsPerInch = 72.0;
    /// <summary>
    /// Übersetzt eine Länge in SVG-Benutzereinheiten in Punkte: <c>u · 72 / 96</c>.
    /// Der einzige Größenfaktor; er gehört ausschließlich in die Abbildung von
    /// Längenwerten, nie in die der Punktkoordinaten des Gitterraumes (INV-LF3).
    /// </summary>
    /// <param name="userUnits">In SVG-Benutzereinheiten gemessene Länge.</param>
    /// <returns>Länge in Punkten (§24.4).</returns>
    public static double UserUnitsToPoints(double userUnits)
        => userUnits * PointsPerInch / UserUnitsPerInch;

    /// <summary>
    /// Zerlegt einen SVG-Längenwert in Zahl und Einheit und liefert seinen Wert in
    /// Benutzereinheiten: unQualifizierte Zahl und <c>px</c> 1:1; <c>pt</c> zu 96/72; <c>in</c>, <c>cm</c>,
    /// <c>mm</c>, <c>pc</c> absolut; <c>em</c>, <c>ex</c> im Schriftkegel — bekannte
    /// Einheit ohne Kegel ist Darstellungsfehler; Prozent relativ zur übergebenen
    /// Bezugsgröße.
    /// </summary>
    /// <param name="value">Der vollständige Längenwert aus dem Attribut.</param>
    /// <param name="percentBasis">Bezugsgröße für prozentuale Angaben in Benutzereinheiten.</param>
    /// <returns>Der Wert in SVG-Benutzereinheiten.</returns>
    /// <exception cref="InvalidDataException">
    /// Bei leerem Wert, unbekannter Einheit, Wert ohne Maßzahl, <c>em</c>/<c>ex</c> oder nicht endlichem Ergebnis.
    /// </exception>
    public static double ParseUserUnits(string value, double percentBasis)
    {
        // A null value becomes empty here, so null and blank input both end in the empty-value
        // exception.
        string text = value?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            throw new InvalidDataException(StringTable.Bw());
        }

        // The scanner reads only the leading number; its Position then marks where the unit text
        // begins.
        var scanner = new SvgNumberScanner(text.AsSpan());
        if (!scanner.TryReadNumber(out double magnitude))
        {
            throw new InvalidDataException(StringTable.BX() + text + StringTable.Bx());
        }

        // Whitespace between number and unit is tolerated because the remainder is trimmed.
        string unit = text.Substring(scanner.Position).Trim();

        // Per unit of magnitude: the 96 branch gives 96 user units, /2.54 about 37.8, /25.4 about
        // 3.78, 96/72 about 1.333, and ×12 gives 16. The percentage branch with 50 and basis 200
        // gives 100.
        double result = unit switch
        {
            "" => magnitude,
            _ when unit == StringTable.BY() => magnitude,
            _ when unit == StringTable.Fragment20() => magnitude * UserUnitsPerInch,
            _ when unit == StringTable.Bz() => magnitude * UserUnitsPerInch / 2.54,
            _ when unit == StringTable.bA() => magnitude * UserUnitsPerInch / 25.4,
            _ when unit == StringTable.By() => magnitude * UserUnitsPerInch / PointsPerInch,
            _ when unit == StringTable.BZ() => magnitude * UserUnitsPerInch / PointsPerInch * 12.0,
            _ when unit == StringTable.ba() || unit == StringTable.bB() => throw new InvalidDataException(
                StringTable.bC() + unit + StringTable.bc() + text + StringTable.bD()),
            _ when unit == StringTable.bb() => magnitude / 100.0 * percentBasis,
            _ => throw new InvalidDataException(
                StringTable.BX() + unit + StringTable.bd() + text + StringTable.bD()),
        };

        // A huge magnitude or a non-finite percentBasis can produce infinity or NaN, so that
        // result is rejected rather than returned.
        if (!double.IsFinite(result))
        {
            throw new InvalidDataException(StringTable.BX() + text + StringTable.bE());
        }

        return result;
    }

    /// <summary>
    /// Liest einen optionalen Längenwert: fehlender oder leerer Wert liefert
    /// <paramref name="fallback"/>; ein vorhandener wird streng geprüft (§24.6).
    /// </summary>
    /// <param name="value">Der Längenwert oder <c>null</c>.</param>
    /// <param name="percentBasis">Bezugsgröße für prozentuale Angaben.</param>
    /// <param name="fallback">Wert in Benutzereinheiten bei fehlendem Wert.</param>
    /// <returns>Der aufgelöste Wert in Benutzereinheiten.</returns>
    public static double ParseUserUnitsOrDefault(string? value, double percentBasis, double fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : ParseUserUnits(value, percentBasis);
}
