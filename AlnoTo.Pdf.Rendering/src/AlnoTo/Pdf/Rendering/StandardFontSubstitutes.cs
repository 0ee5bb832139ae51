using AlnoTo.Fonts;

namespace AlnoTo.Pdf.Rendering;

/// <summary>
/// Bildet die Standardschriften auf Vektorumrisse ab und leitet aus dem Schriftnamen
/// Schraegstellung und Verstaerkung fuer den Ersatz ab.
/// </summary>
internal static class StandardFontSubstitutes
{
    public static TrueTypeFont? TryGet(string? baseFont)
        => StandardFontOutlineSource.TryGet(baseFont);

    /// <summary>
    /// Die Scherung fuer Schraegschnitte ('Oblique'/'Italic'); bei allen anderen Namen 0.
    /// </summary>
    public static double SlantFor(string? baseFont)
    {
        var name = StripSubset(baseFont);
        // This is a case-insensitive substring match, so any name containing these words counts. A
        // null name never matches.
        if (!name.Contains("Oblique", StringComparison.OrdinalIgnoreCase)
            && !name.Contains("Italic", StringComparison.OrdinalIgnoreCase))
        {
            return 0d;
        }

        // Times neigt sich steiler als die serifenlosen Standardschriften.
        var degrees = name.Contains("Times", StringComparison.OrdinalIgnoreCase) ? 15.5d : 12d;
        // The shear is the tangent of the angle. Example: 12° gives ≈ 0.2126 and 15.5° gives ≈
        // 0.2773.
        return Math.Tan(degrees * Math.PI / 180d);
    }

    /// <summary>Die Verstaerkung fuer fette Schnitte ('Bold', 'Black', 'Heavy'); sonst 0.</summary>
    public static double EmboldenFor(string? baseFont)
    {
        var name = StripSubset(baseFont);
        if (!name.Contains("Bold", StringComparison.OrdinalIgnoreCase)
            && !name.Contains("Black", StringComparison.OrdinalIgnoreCase)
            && !name.Contains("Heavy", StringComparison.OrdinalIgnoreCase))
        {
            return 0d;
        }

        // The same amount applies whichever weight word matched.
        return 0.019d;
    }

    /// <summary>Entfernt den Subsetpraefix ('AAAAAA+') aus dem Schriftnamen.</summary>
    private static string StripSubset(string? baseFont)
    {
        var value = baseFont ?? string.Empty;
        var plus = value.IndexOf('+');
        // Only the first '+' counts. A name ending in '+' is returned unchanged.
        return plus >= 0 && plus + 1 < value.Length ? value[(plus + 1)..] : value;
    }
}
