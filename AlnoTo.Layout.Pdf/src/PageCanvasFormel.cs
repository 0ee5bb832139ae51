using AlnoTo.Imaging;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Appearances;

namespace AlnoTo.Layout.Pdf;

// PageCanvasFormel.cs — PDF-Ausgabe einer kompilierten Mathematik-Einheit
//
// Der Mathematiklayouter liefert die gemessenen Glyphen- und Regelplatzierungen (MathPlacement);
// hier werden sie als Vektorgrafik auf die Seite gesetzt. Ein markierter Inhaltsblock begrenzt die
// Formel im Strukturbaum, der Grafikzustand wird gesichert und wiederhergestellt. Die Regeln werden
// als gefüllte Rechtecke gezeichnet, die Glyphen mit der eingebetteten mathematischen Schrift.

/// <summary>Fachoperationen einer <see cref="PageCanvas"/>: eine kompilierte Mathematik-Einheit auf
/// die Seite setzen.</summary>
public static class PageCanvasFormel
{
    // ------------------------------------------------------------
    // DrawFormula — Mathematik-Einheit in Layoutkoordinaten
    // ------------------------------------------------------------

    /// <summary>Setzt eine Mathematik-Einheit an die Position (<paramref name="x"/>, <paramref name="y"/>)
    /// in Layoutkoordinaten; die Koordinaten werden über das Koordinatensystem der Seite in Punkte
    /// umgerechnet.</summary>
    public static PageCanvas DrawFormula(this PageCanvas canvas, Layout.Formel.MathFormula formula, double x, double y)
    {
        // Throws ArgumentNullException here; DrawFormulaInPoints has no null check of its own.
        ArgumentNullException.ThrowIfNull(formula);
        return canvas.DrawFormulaInPoints(formula, canvas.Koordinaten.ToPointX(x), canvas.Koordinaten.ToPointY(y));
    }

    /// <summary>Setzt eine Mathematik-Einheit an die Position (<paramref name="x"/>, <paramref name="y"/>)
    /// in Punkten. Nicht endliche Koordinaten oder eine leere Formel zeichnen nichts.</summary>
    internal static PageCanvas DrawFormulaInPoints(this PageCanvas canvas, Layout.Formel.MathFormula formula, double x, double y)
    {
        // This runs before the font is embedded or any operator is written, so a NaN or infinite
        // position changes nothing on the page.
        if (!double.IsFinite(x) || !double.IsFinite(y))
        {
            return canvas;
        }

        var placement = formula.Placement;
        // Returns before the marked-content block opens, so no empty Formula tag is written.
        if (placement.Glyphs.Count == 0 && placement.Rules.Count == 0)
        {
            return canvas;
        }

        var mathFont = canvas.BetteSchriftEin(formula.Options.MathFontProgram, false);
        canvas.BeginMarkedContent(StructureTag.Formula, formula.Latex);
        // The fill colours set below stay inside this save/restore pair.
        canvas.Inhalt.SaveState();
        // Rules use the non-text fill; glyphs get their own text fill below. Without a colour
        // option, a single 0 component is used.
        AppearanceColors.ApplyFill(canvas.Inhalt, formula.Options.Color ?? [0d]);

        foreach (var rule in placement.Rules)
        {
            canvas.Inhalt.Rectangle(x + rule.X, y + rule.Bottom, rule.Width, rule.Height).Fill();
        }

        AppearanceColors.ApplyTextFill(canvas.Inhalt, formula.Options.Color ?? [0d]);
        foreach (var emission in placement.Glyphs)
        {
            // Each glyph gets its own BT/ET block. BT resets the text matrix, so MoveText places
            // the glyph absolutely: x=100 with emission.X=3.5 gives 103.5.
            canvas.Inhalt.BeginText();
            canvas.SetzeSchrift(mathFont, emission.SizePt);
            canvas.Inhalt.MoveText(x + emission.X, y + emission.Baseline);
            canvas.ZeigeGlyphen(mathFont, [emission.GlyphId]);
            canvas.Inhalt.EndText();
        }

        canvas.Inhalt.RestoreState();
        canvas.EndMarkedContent();
        // Reached only for non-empty formulas; records exactly the glyphs placed above.
        mathFont.RecordGlyphUsage(placement.Glyphs.Select(p => p.GlyphId));
        return canvas;
    }

    /// <summary>Setzt eine Mathematik-Einheit an eine Position in Punkten, ohne die Seite zurückzugeben.</summary>
    internal static void ZeichneFormelInPunkten(this PageCanvas canvas, Layout.Formel.MathFormula formula, double x, double y)
    {
        canvas.DrawFormulaInPoints(formula, x, y);
    }

}
