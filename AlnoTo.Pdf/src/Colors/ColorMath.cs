using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace AlnoTo.Pdf.Colors;

/// <summary>Grundfunktionen für Komponentenwerte (Klemmung, Formatierung).</summary>
public static class ColorMath
{
    /// <summary>Einen Wert auf [0, 1] klemmen.</summary>
    public static double Clamp(double value)
        => Grafik.Verlauf.Klemme(value);

    /// <summary>Alle Werte klemmen; nicht-endliche Werte zählen als 0.</summary>
    public static double[] Sanitize(IReadOnlyList<double> values)
        => Grafik.Verlauf.Saeubere(values);

    /// <summary>Eine Zahl für einen Operanden formatieren (invariante Kultur).</summary>
    public static string Num(double value)
    {
        // The value is clamped before formatting, and at most four decimals are kept. For example,
        // 0.123456 gives "0.1235" and 1 gives "1".
        var text = Clamp(value).ToString("0.####", CultureInfo.InvariantCulture);
        // Negative zero formats as "-0" in .NET, so it is written as "0".
        return text == "-0" ? "0" : text;
    }

    /// <summary>Werte als Operandenfolge ausgeben.</summary>
    public static string Join(IReadOnlyList<double> values)
        => string.Join(' ', values.Select(Num));

    /// <summary>Werte als Array-Objekt.</summary>
    public static Objects.PdfArray ToArray(IReadOnlyList<double> values)
    {
        var array = new Objects.PdfArray();
        // Each value is clamped here but not rounded, unlike in Num.
        foreach (var value in values) array.Add(new Objects.PdfReal(Clamp(value)));
        return array;
    }
}
