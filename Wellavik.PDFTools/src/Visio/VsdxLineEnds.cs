#nullable enable

using AlnoTo.Layout;

namespace Wellavik.PDFTools.Visio;

/// <summary>
/// Die fünfundvierzig Linienenden der Visio-Liste, jedes als Form mit Länge und Breite.
/// </summary>
internal static class VsdxLineEnds
{
    /// <summary>Die Form des Endes; die Zahl 0 steht für keines.</summary>
    internal static LineEnd? Aus(int nummer) => nummer switch
    {
        1 => new(LineEndKind.OpenArrow, 5.5, 4.85),
        2 => new(LineEndKind.FilledArrow, 4.1, 4.85),
        3 or 43 or 44 or 45 => new(LineEndKind.OpenArrow, 8.3, 4.85),
        4 or 5 => new(LineEndKind.FilledArrow, 8.2, 4.85),
        6 => new(LineEndKind.FilledArrow, 9.2, 4.85),
        7 or 19 => new(LineEndKind.FilledStealth, 5.6, 4.5),
        8 => new(LineEndKind.FilledStealth, 5.8, 4.55),
        9 => new(LineEndKind.Slash, 0, 4.85),
        10 => new(LineEndKind.FilledCircleCentered, 0, 3.3),
        11 => new(LineEndKind.FilledSquareCentered, 0, 3.4),
        12 => new(LineEndKind.OpenArrow, 10.1, 4.85),
        13 => new(LineEndKind.FilledArrow, 12.3, 4.85),
        14 => new(LineEndKind.HollowArrow, 15.2, 5.8),
        15 => new(LineEndKind.HollowArrow, 5.0, 5.8),
        16 => new(LineEndKind.HollowArrow, 10.1, 5.8),
        17 => new(LineEndKind.HollowStealth, 10.0, 5.8),
        18 => new(LineEndKind.HollowStealth, 11.6, 5.8),
        20 => new(LineEndKind.HollowCircleCentered, 0, 4.8),
        21 => new(LineEndKind.HollowSquareCentered, 0, 4.85),
        22 => new(LineEndKind.HollowDiamond, 20.3, 5.8),
        23 => new(LineEndKind.BackSlash, 11.3, 4.85),
        24 => new(LineEndKind.One, 10.0, 4.85),
        25 or 26 => new(LineEndKind.OnlyOne, 10.1, 4.85),
        27 => new(LineEndKind.Many, 8.9, 4.85),
        28 => new(LineEndKind.OneOrMany, 9.3, 4.85),
        29 => new(LineEndKind.ZeroOrMany, 9.3, 4.85),
        30 => new(LineEndKind.ZeroOrOne, 4.3, 4.85),
        31 or 32 or 33 or 34 or 41 => new(LineEndKind.FilledCircle, 0, 4.75),
        35 or 36 or 37 => new(LineEndKind.BarAndFilledCircle, 12.4, 4.75),
        38 or 42 => new(LineEndKind.HollowCircle, 0, 4.75),
        39 or 40 => new(LineEndKind.DoubleFilledArrow, 15.0, 4.85),
        _ => null,
    };

    /// <summary>Das Ende, mit dem Faktor der Strichstärke in Länge und Breite skaliert.</summary>
    internal static LineEnd? Aus(int nummer, double strichPt)
    {
        if (Aus(nummer) is not { } ende) return null;
        // Example: 1 pt gives 1.0001 and 0 pt gives 0.7388; widths above 72 count as 72 and
        // negative widths as 0.
        var faktor = Faktor(strichPt);
        // Aus builds a new value on each call, so scaling leaves the table unchanged.
        return ende with { Length = ende.Length * faktor, Width = ende.Width * faktor };
    }

    /// <summary>Visios Faktor: 0,7388 am Haarstrich, je Punkt um 0,2613 mehr, bis höchstens 72 Punkte; ohne endliche Stärke 1.</summary>
    internal static double Faktor(double strichPt)
        => double.IsFinite(strichPt) ? 0.7388 + 0.2613 * Math.Clamp(strichPt, 0, 72) : 1;

    /// <summary>Das Strichmaß zur Strichstärke; ohne endliche Stärke 0,5.</summary>
    internal static double Strich(double strichPt)
        => double.IsFinite(strichPt) ? 0.398 + 0.128 * Math.Clamp(strichPt, 0, 72) : 0.5;

    /// <summary>Die Linienenden-Liste rückwärts: die Nummer der Zeile gleicher Form, deren Maß am nächsten liegt.</summary>
    internal static int Nummer(LineEnd ende)
    {
        if (!ende.IsVisible) return 0;
        var bestNummer = 0;
        var best = double.MaxValue;
        for (var nr = 1; nr <= 45; nr++)
        {
            // Only rows of the same kind compete; sizes rank only within a kind.
            if (Aus(nr) is not { } kandidat || kandidat.Kind != ende.Kind) continue;
            // Summed difference of length and width. Because ties keep the lower number, duplicate
            // rows map to their first number, for example 4 or 5 → 4 and 43 → 3.
            var abstand = Math.Abs(kandidat.Length - ende.Length) + Math.Abs(kandidat.Width - ende.Width);
            if (abstand >= best) continue;
            (best, bestNummer) = (abstand, nr);
        }
        // Returns 0 when no row has the same kind.
        return bestNummer;
    }
}
