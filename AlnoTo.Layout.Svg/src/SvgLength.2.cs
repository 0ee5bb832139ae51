using System;
using System.IO;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Svg;

/// <summary>
/// Laengenangaben ("mm"/"px"/"%"...) in SVG-Benutzereinheiten. Eine Benutzereinheit entspricht einem CSS-Pixel.
/// </summary>
public static class SvgLength
{
    // CSS-Definition: ein Pixel ist 1/96 Zoll, ein Zoll 72 DTP-Punkte.
    private const double UnitsPerInch = 96.0;
    private const double PointsPerInch = 72.0;

    /// <summary>Rechnet Benutzereinheiten in DTP-Punkte um.</summary>
    public static double UserUnitsToPoints(double userUnits) => userUnits * PointsPerInch / UnitsPerInch;

    /// <summary>
    /// Parst eine Laengenangabe und liefert Benutzereinheiten (1 px je Einheit). Erlaubt sind Zahl und
    /// Einheit ("12", "12px", "3pt", "1pc", "25.4mm", "0.5cm", "1in", "150%"); "em" und "ex" werden abgelehnt -
    /// sie haengen von der Schriftgroesse der Umgebung ab. <paramref name="percentBasis"/> ist der Bezugswert
    /// beim Prozent-Fall.
    /// </summary>
    public static double ParseUserUnits(string? value, double percentBasis)
    {
        // Null is treated like an empty string and so also throws.
        var s = (value ?? string.Empty).Trim();
        if (s.Length == 0)
        {
            throw new InvalidDataException("SVG: leere Laengenangabe.");
        }

        var scanner = new SvgNumberScanner(s.AsSpan());
        if (!scanner.TryReadNumber(out var number))
        {
            throw new InvalidDataException($"SVG: '{s}' ist keine Laengenangabe.");
        }

        // The unit is the trimmed rest after the number, so "12 mm" is accepted. Matching is
        // case-sensitive.
        var unit = s[scanner.Position..].Trim();
        // Examples: "25.4mm" gives 96, "3pt" gives 4, "1pc" gives 16, and "150%" with basis 200
        // gives 300.
        var userUnits = unit switch
        {
            "px" or "" => number,
            "pt" => number * UnitsPerInch / PointsPerInch,
            "pc" => number * UnitsPerInch / PointsPerInch * 12.0,
            "in" => number * UnitsPerInch,
            "cm" => number * UnitsPerInch / 2.54,
            "mm" => number * UnitsPerInch / 25.4,
            "%" => number / 100.0 * percentBasis,
            "em" or "ex" => throw new InvalidDataException(
                $"SVG: die Einheit '{unit}' haengt an der Schriftgroesse und wird hier nicht unterstuetzt (in '{s}')."),
            _ => throw new InvalidDataException($"SVG: '{unit}' ist keine bekannte Laengeneinheit (in '{s}')."),
        };

        // This catches overflow, e.g. a huge number multiplied by 96, so callers only ever receive
        // finite values.
        if (!double.IsFinite(userUnits))
        {
            throw new InvalidDataException($"SVG: '{s}' ergibt keine endliche Laenge.");
        }

        return userUnits;
    }

    /// <summary>
    /// Wie <see cref="ParseUserUnits"/>, liefert aber bei fehlendem oder leerem Text den <paramref name="fallback"/>.
    /// </summary>
    public static double ParseUserUnitsOrDefault(string? value, double percentBasis, double fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : ParseUserUnits(value, percentBasis);
}
