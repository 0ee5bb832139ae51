namespace Wellavik.PDFTools.Visio;

internal static class VisioMassstab
{
    /// <summary>
    ///     Der Massstab aus Seiten- und Zeichnungsgroesse; <see langword="null" />, wenn ein Wert fehlt,
    ///     null oder nicht endlich ist oder der Faktor ausserhalb von 1e-6 bis 1e6 liegt.
    /// </summary>
    public static double? Faktor(double? seite, double? zeichnung)
    {
        // Missing, zero, NaN or infinite inputs give no factor.
        if (seite is not double s || zeichnung is not double z || s == 0d || z == 0d || !double.IsFinite(s) || !double.IsFinite(z))
            return null;

        // The sign is dropped: a page of 1 and a drawing of 100 give 0.01.
        double faktor = Math.Abs(s / z);
        // Both bounds are exclusive, so exactly 1e-6 or 1e6 is rejected.
        return faktor > 1e-6 && faktor < 1e6 ? faktor : null;
    }

    /// <summary>Ob die Zelle eine Laenge traegt, die mit dem Massstab umgerechnet wird.</summary>
    public static bool IstLaengenZelle(string zelle) => zelle is
        "PinX" or "PinY" or "EndX" or "EndY" or "Width" or "Height" or "BeginX" or "BeginY" or
        "LocPinX" or "LocPinY" or "TxtPinX" or "TxtPinY" or "TxtWidth" or "Rounding" or "ImgWidth" or
        "TxtHeight" or "PageWidth" or "ImgHeight" or "TxtLocPinX" or "TxtLocPinY" or "PageHeight" or
        "ImgOffsetX" or "ImgOffsetY";

    /// <summary>Die Zellen einer Geometriezeile, die Laengen tragen; relative Zeilen tragen keine.</summary>
    public static string[] LaengenInZeile(string art)
    {
        if (art is null)
            return Array.Empty<string>();
        // Every type starting with Rel holds relative values, so none of its cells are scaled.
        if (art.StartsWith("Rel", StringComparison.Ordinal))
            return Array.Empty<string>();

        // Types not listed scale only X and Y.
        return art switch
        {
            "ArcTo" => new[] { "X", "Y", "A" },
            "Ellipse" => new[] { "X", "Y", "A", "B", "C", "D" },
            "EllipticalArcTo" => new[] { "X", "Y", "A", "B" },
            "InfiniteLine" => new[] { "X", "Y", "A", "B" },
            _ => new[] { "X", "Y" }
        };
    }
}
