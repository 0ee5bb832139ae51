using AlnoTo.Fonts;
using System;
using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Textsatz: verbindet Stil, Schriftmessung (<see cref="StyleFontResolver"/>) und <see cref="TextLayout"/>.
/// </summary>
public static class TextSatz {
    /// <summary>Oberlaenge des Laufs als Anteil der Schriftgroesse; zugleich Standardfaktor fuer Kapitaelchen.</summary>
    public const double LaufOberlaenge = 0.8;

    /// <summary>Unterlaenge des Laufs als Anteil der Schriftgroesse.</summary>
    public const double LaufUnterlaenge = 0.2;

    /// <summary>Setzt Text nach den Stilparametern in die Form.</summary>
    public static GesetzterBlock SetzeBlock(string text, double x, double y, double width, double height,
        TextStyle style, FontLibrary fonts, TextLineBandProvider? bands = null) {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(style);
        // Casing is applied before the measure function is built, so measurement and layout both
        // see the upper-cased text and the reduced size. The block returns the effective style so
        // callers draw with the size that was measured.
        var (gesetzt, effektiverStil) = ApplyCasing(text, style);
        // The measure function comes from the effective style, not the passed one; otherwise small
        // caps would be measured at full size.
        return new GesetzterBlock(TextLayout.Layout(gesetzt, x, y, width, height, effektiverStil,
            StyleFontResolver.MeasureFor(effektiverStil, fonts), bands), effektiverStil);
    }

    // Mehrschriftsatz ueber StyledRuns.
    public static RunLayoutResult SetzeLaeufe(IReadOnlyList<StyledRun> runs, double x, double y,
        double width, double height, TextStyle style, FontLibrary fonts,
        TextLineBandProvider? bands = null) {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(style);
        return TextLayout.LayoutRuns(runs, x, y, width, height, style,
            StyleFontResolver.RunMeasureFor(fonts), bands);
    }

    /// <summary>Breite des Textes in diesem Stil.</summary>
    public static double Breite(TextStyle style, string text, FontLibrary fonts) {
        return StyleFontResolver.MeasureFor(style, fonts)(text);
    }

    /// <summary>Der Ursprungslauf eines Satzstuecks. Inline-Objekte haben keinen Lauf
    /// (<c>null</c>), ebenso ein <c>RunIndex</c> ausserhalb der Laufliste.</summary>
    public static StyledRun? LaufVon(IReadOnlyList<StyledRun> runs, PositionedRun piece) {
        ArgumentNullException.ThrowIfNull(runs);
        // An inline object or a run index outside the list yields null instead of throwing.
        if (piece.Inline != null || piece.RunIndex < 0 || piece.RunIndex >= runs.Count) {
            return null;
        }
        return runs[piece.RunIndex];
    }

    /// <summary>Verweisflaeche eines Laufs: von baseline − fontSize×<see cref="LaufUnterlaenge"/>
    /// bis baseline + fontSize×<see cref="LaufOberlaenge"/>.</summary>
    public static (double x, double y, double w, double h) LaufVerweisflaeche(
        double left, double right, double baseline, double fontSize) {
        // The rectangle starts at baseline − 0.2×size and is size×(0.2+0.8) = size high. For
        // example, baseline 100 and size 10 give y 98 and height 10.
        var oben = baseline - (fontSize * LaufUnterlaenge);
        var unten = baseline + (fontSize * LaufOberlaenge);
        return (left, oben, right - left, unten - oben);
    }

    /// <summary>Hervorhebungsflaeche = Schriftkegel mit <c>fontSize</c> als Hoehe.</summary>
    public static (double x, double y, double w, double h) LaufHervorhebung(
        double left, double right, double baseline, double fontSize) {
        var oben = baseline - (fontSize * LaufUnterlaenge);
        // The height is fontSize itself, which matches the height of LaufVerweisflaeche because
        // 0.2 + 0.8 = 1.
        return (left, oben, right - left, fontSize);
    }

    /// <summary>Gross-/Kleinschreibung: Grossschrift ersetzt den Text in Grossbuchstaben.
    /// Kapitaelchen verkleinern zusaetzlich die Schrift mit <c>SmallCapsScale</c>, sofern dieser
    /// in (0,1] liegt, sonst mit <see cref="LaufOberlaenge"/>.</summary>
    public static (string text, TextStyle style) ApplyCasing(string text, TextStyle style) {
        if (style.Casing == TextCase.None) {
            return (text, style);
        }
        // Every casing except None upper-cases the text. Only SmallCaps also scales the size.
        // The invariant culture keeps the result independent of the current culture.
        var gross = text.ToUpperInvariant();
        if (style.Casing == TextCase.SmallCaps) {
            // NaN, infinity, zero, negative values and values above 1 fall back to 0.8. For
            // example, size 12 with scale 0 becomes 9.6.
            var faktor = double.IsFinite(style.SmallCapsScale) && style.SmallCapsScale > 0d
                && style.SmallCapsScale <= 1d ? style.SmallCapsScale : LaufOberlaenge;
            // with returns a copy, so the caller's style keeps its size.
            style = style with { FontSize = style.FontSize * faktor };
        }
        return (gross, style);
    }
}

/// <summary>Layout-Ergebnis und der wirklich verwendete Stil.</summary>
public sealed record GesetzterBlock(TextLayoutResult Ergebnis, TextStyle Stil);
