/*
 * Draws a prepared math formula onto a PageCanvas, measured from a baseline origin. DrawFormula
 * converts document coordinates through the canvas's Koordinaten, and DrawInlineFormula takes
 * coordinates that are already in points. Both hand off to DrawFormulaInPoints. That method draws
 * the placement's filled rules and then its glyphs, all inside one marked-content span and one
 * saved graphics state.
 */
using System.Runtime.CompilerServices;

using AlnoTo.Layout.Formel;
using AlnoTo.Pdf.Appearances;

namespace AlnoTo.Layout.Pdf
{
    /// <summary>
    /// Formelzeichnung auf Seitenflaechen.
    /// </summary>
    public static class PageCanvasFormel
    {
        /// <summary>
        /// Formel im Dokumentkoordinatensystem bei <paramref name="x"/>/<paramref name="y"/>.
        /// </summary>
        /// <param name="canvas">Seitenflaeche.</param>
        /// <param name="formula">Voraufbereitete Formel.</param>
        /// <param name="x">X-Koordinate der linken Kante.</param>
        /// <param name="y">Y-Koordinate der Grundlinie; nicht endliche Werte zeichnen nichts.</param>
        /// <returns>Die Seitenflaeche.</returns>
        public static PageCanvas DrawFormula(this PageCanvas canvas, MathFormula formula, double x, double y)
        {
            // Only formula is checked here; non-finite x or y values are left to
            // DrawFormulaInPoints to handle.
            ArgumentNullException.ThrowIfNull(formula);
            return canvas.DrawFormulaInPoints(formula, canvas.Koordinaten.ToPointX(x), canvas.Koordinaten.ToPointY(y));
        }

        /// <summary>
        /// Formel an einem Grundlinien-Punkt der unveraenderten Seitenwelt zeichnen
        /// (Dokumentpunkte, von unten).
        /// </summary>
        internal static PageCanvas DrawFormulaInPoints(this PageCanvas canvas, MathFormula formula, double originX, double originY)
        {
            // A NaN or infinite origin returns the canvas untouched, before any font is set up or
            // marked content is opened.
            if (!double.IsFinite(originX) || !double.IsFinite(originY))
            {
                return canvas;
            }

            MathPlacement placement = formula.Placement;
            // An empty placement also draws nothing and sets up no font.
            if (placement.Glyphs.Count == 0
                && placement.Rules.Count == 0)
            {
                return canvas;
            }

            PdfFont font = canvas.BetteSchriftEin(formula.Options.MathFontProgram, subsetFont: false);
            string formText = formula.Latex;
            // The LaTeX source goes with the Formula tag as its text; the returned id is not used.
            _ = canvas.BeginMarkedContent(StructureTag.Formula, formText);
            // This is paired with RestoreState below so the fill colours set here do not leak into
            // later drawing.
            canvas.Inhalt.SaveState();
            AppearanceColors.ApplyFill(canvas.Inhalt, formula.Options.Color ?? new[] { 0.0 });
            foreach (PlacedRule rule in placement.Rules)
            {
                // Rule offsets are relative to the baseline origin: origin (100, 700) with X 2 and
                // Bottom 3 gives a rectangle at (102, 703).
                canvas.Inhalt.Rectangle(
                    originX + rule.X,
                    originY + rule.Bottom,
                    rule.Width,
                    rule.Height)
                    .Fill();
            }

            AppearanceColors.ApplyTextFill(canvas.Inhalt, formula.Options.Color ?? new[] { 0.0 });
            foreach (PlacedGlyph glyph in placement.Glyphs)
            {
                // Each glyph gets its own text object, so MoveText starts from a fresh text matrix
                // and positions absolutely. A glyph with X 5 and Baseline -2 at origin (100, 700)
                // lands at (105, 698).
                canvas.Inhalt.BeginText();
                canvas.SetzeSchrift(font, glyph.SizePt);
                canvas.Inhalt.MoveText(originX + glyph.X, originY + glyph.Baseline);
                canvas.ZeigeGlyphen(font, [glyph.GlyphId]);
                canvas.Inhalt.EndText();
            }

            canvas.Inhalt.RestoreState();
            canvas.EndMarkedContent();
            // Glyph ids are reported to the font only after every glyph has been shown.
            font.RecordGlyphUsage(placement.Glyphs.Select(static glyph => glyph.GlyphId));
            return canvas;
        }

        /// <summary>
        /// Eingebettete Formel an einem Grundlinien-Punkt in Dokumentpunkten zeichnen.
        /// </summary>
        internal static void DrawInlineFormula(this PageCanvas canvas, MathFormula formula, double xPoints, double baselinePoints)
        {
            canvas.DrawFormulaInPoints(formula, xPoints, baselinePoints);
        }
    }
}
