using AlnoTo.Pdf.Objects;
using AlnoTo.Grafik;
using System.Globalization;
using System.Linq;

namespace AlnoTo.Pdf.Colors;

/// <summary>Gemeinsame Klemm- und Zahlhelfer fuer PDF-Farbraeume.</summary>
public static class ColorMath
{
    /// <summary>Klemmt einen Farbwert.</summary>
    public static double Clamp(double value)
    {
        return Verlauf.Klemme(value);
    }

    /// <summary>Klemmt alle Farbwerte einer Liste.</summary>
    public static double[] Sanitize(System.Collections.Generic.IReadOnlyList<double> values) =>
        Verlauf.Saeubere(values);

    /// <summary>
    /// Invariant-formatierte Zahl nach PDF-Regel:
    /// dezimal ausgeschrieben, bis zu 4 Nachkommastellen, keine
    /// Exponentschreibweise (PDF erlaubt 1E-3 nicht).
    /// </summary>
    /// <returns>Die formatierte Zahl.</returns>
    public static string Num(double value)
    {
        // Clamped first, then rounded to at most four decimals without exponent: 0.123456 becomes
        // "0.1235".
        string text = Clamp(value).ToString("0.####", CultureInfo.InvariantCulture);
        // A small negative value that rounds to zero formats as "-0"; it is replaced here.
        return text == "-0" ? "0" : text; // -0.0 ist in PDF unzulässig
    }

    /// <summary>Verbindet die formatierten Werte mit Leerzeichen.</summary>
    public static string Join(System.Collections.Generic.IReadOnlyList<double> values) =>
        string.Join(" ", values.Select(Num));

    /// <summary>Baut ein PDF-Array aus den geklemmten Werten.</summary>
    /// <param name="values">
    /// Fließkommazahlen.
    /// </param>
    /// <returns>
    /// Ein neues Objekt, das vom Aufrufer weiterverwendet wird.
    /// </returns>
    public static PdfArray ToArray(System.Collections.Generic.IReadOnlyList<double> values)
    {
        var result = new PdfArray();
        foreach (var component in values)
        {
            // Written as PdfReal even for whole values, with the same clamping as Num.
            result.Add(new PdfReal(Clamp(component)));
        }

        return result;
    }
}
