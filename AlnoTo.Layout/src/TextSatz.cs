namespace AlnoTo.Layout;

public static class TextSatz
{
    /// <summary>Oberlänge laufender Schrift in Einheiten der Schriftgröße.</summary>
    public const double LaufOberlaenge = 0.8;

    /// <summary>Unterlänge laufender Schrift (Abstieg) in Einheiten der Schriftgröße - Bezugslinie unter der Grundlinie.</summary>
    public const double LaufUnterlaenge = 0.2;

    public static GesetzterBlock SetzeBlock(string text, double x, double y, double width, double height, TextStyle style, AlnoTo.Fonts.FontLibrary fonts, TextLineBandProvider? bands = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(style);
        (text, style) = ApplyCasing(text, style);
        var measure = StyleFontResolver.MeasureFor(style, fonts);
        return new GesetzterBlock(TextLayout.Layout(text, x, y, width, height, style, measure, bands), style);
    }

    public static RunLayoutResult SetzeLaeufe(IReadOnlyList<StyledRun> runs, double x, double y, double width, double height, TextStyle style, AlnoTo.Fonts.FontLibrary fonts, TextLineBandProvider? bands = null)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(style);
        return TextLayout.LayoutRuns(runs, x, y, width, height, style,
            StyleFontResolver.RunMeasureFor(fonts), bands);
    }

    /// <summary>
    /// Measures the text as given, without applying casing.
    /// </summary>
    public static double Breite(TextStyle style, string text, AlnoTo.Fonts.FontLibrary fonts) => StyleFontResolver.MeasureFor(style, fonts)(text);

    /// <summary>Der Lauf, aus dem das <paramref name="piece"/>-Stück stammt - oder <c>null</c> für eingesetzte Grafik oder einen <c>RunIndex</c> außerhalb der Läufe.</summary>
    public static StyledRun? LaufVon(IReadOnlyList<StyledRun> runs, PositionedRun piece)
    {
        ArgumentNullException.ThrowIfNull(runs);
        // Inline graphics have no source run. An index outside the list yields null instead of
        // throwing.
        if (piece.Inline is { } || piece.RunIndex < 0 || piece.RunIndex >= runs.Count) return null;
        return runs[piece.RunIndex];
    }

    /// <summary>Verweisfläche eines laufenden Laufstücks: <c>-0,2 &lt;fs&gt;</c> bis <c>+0,8 &lt;fs&gt;</c> von der Grundlinie (<c>fs</c> = die Schriftgröße des Laufs).</summary>
    public static (double X, double Y, double Width, double Height) LaufVerweisflaeche(double left, double right, double baseline, double fontSize)
    {
        // Y grows upward. For example, baseline 100 and font size 10 give bottom 98, top 108 and
        // height 10.
        double bottom = baseline - fontSize * LaufUnterlaenge;
        double top = baseline + fontSize * LaufOberlaenge;
        return (left, bottom, right - left, top - bottom);
    }

    /// <summary>Hervorhebung eines laufenden Laufstücks: ab der Unterlängengrenze über eine volle Schriftgröße.</summary>
    public static (double X, double Y, double Width, double Height) LaufHervorhebung(double left, double right, double baseline, double fontSize) => (left, baseline - fontSize * LaufUnterlaenge, right - left, fontSize);

    public static (string Text, TextStyle Style) ApplyCasing(string text, TextStyle style)
    {
        if (style.Casing == TextCase.None) return (text, style);
        // Invariant upper-casing keeps the result the same under every current culture.
        string output = text.ToUpperInvariant();
        if (style.Casing == TextCase.SmallCaps)
        {
            // A scale that is not finite or lies outside (0, 1] falls back to 0.8. For example, 12
            // pt with scale 0.75 becomes 9 pt.
            double ratio = double.IsFinite(style.SmallCapsScale) && style.SmallCapsScale > 0 && style.SmallCapsScale <= 1 ? style.SmallCapsScale : LaufOberlaenge;
            style = style with { FontSize = style.FontSize * ratio };
        }
        return (output, style);
    }
}

public sealed record GesetzterBlock(TextLayoutResult Ergebnis, TextStyle Stil);
