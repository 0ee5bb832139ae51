/*
 * Draws an already laid-out math formula onto a drawing surface at a given origin. Zeichne hands
 * the formula to the surface itself when the surface implements IFormelFlaeche, using the
 * point-based call when inPunkten is set. Any other surface falls back to ZeichneAlsUmrisse, which
 * fills the formula's rules as rectangles and its glyphs as outline paths. Within one such call,
 * each glyph outline is read once per font and glyph id and then reused, and FillPath scales font
 * units into drawing units.
 */
namespace AlnoTo.Layout.Formel;

public static class FormelZeichnung {
    public static void Zeichne(IZeichenflaeche flaeche, MathFormula formel, double x, double y, bool inPunkten = false) {
        ArgumentNullException.ThrowIfNull(flaeche);
        ArgumentNullException.ThrowIfNull(formel);
        if (flaeche is IFormelFlaeche formelFlaeche) {
            if (inPunkten) {
                formelFlaeche.ZeichneFormelInPunkten(formel, x, y);
            }
            else {
                formelFlaeche.ZeichneFormel(formel, x, y);
            }
            return;
        }

        ZeichneAlsUmrisse(flaeche, formel, x, y);
    }

    public static void ZeichneAlsUmrisse(IZeichenflaeche flaeche, MathFormula formel, double x, double y) {
        ArgumentNullException.ThrowIfNull(flaeche);
        ArgumentNullException.ThrowIfNull(formel);
        var placement = formel.Placement;
        // A non-finite origin, or a placement with neither glyphs nor rules, draws nothing and
        // emits no marked content.
        if (!double.IsFinite(x) || !double.IsFinite(y) || (placement.Glyphs.Count == 0 && placement.Rules.Count == 0)) {
            return;
        }

        // The marked content tags everything drawn here with the formula's LaTeX source, and
        // Save/Restore keep the fill color change from affecting later drawing.
        flaeche.BeginMarkedContent(StructureTag.Formula, formel.Latex);
        flaeche.Save();
        flaeche.SetFillColor(formel.Options.Color ?? Farbe.Schwarz);
        foreach (var rule in placement.Rules) {
            flaeche.DrawRectangle(x + rule.X, y + rule.Bottom, rule.Width, rule.Height, true, false);
        }

        // These caches live only for this call: one bounds reader per font and one cubic outline
        // per font and glyph id, so a repeated glyph is read only once.
        var readers = new Dictionary<MathFont, AlnoTo.Fonts.GlyphBoundsReader>();
        var extracted = new Dictionary<(MathFont Font, int GlyphId), AlnoTo.Fonts.GlyphPath>();
        foreach (var glyph in placement.Glyphs) {
            if (!extracted.TryGetValue((glyph.Font, glyph.GlyphId), out var path)) {
                if (!readers.TryGetValue(glyph.Font, out var reader)) {
                    readers[glyph.Font] = reader = AlnoTo.Fonts.GlyphBoundsReader.Create(glyph.Font.Font);
                }

                extracted[(glyph.Font, glyph.GlyphId)] = path = AlnoTo.Fonts.GlyphOutlineEditor.ReadOutline(glyph.Font.Font, reader, glyph.GlyphId).ToCubic();
            }

            if (!path.IsEmpty) {
                // The scale turns font units into points: a 10 pt glyph in a 1000-unit em gives
                // 0.01, so an outline point at 500 units lands 5 units from the glyph origin.
                FillPath(flaeche, path, x + glyph.X, y + glyph.Baseline, glyph.SizePt / glyph.Font.UnitsPerEm);
            }
        }

        flaeche.Restore();
        flaeche.EndMarkedContent();
    }

    private static void FillPath(IZeichenflaeche flaeche, AlnoTo.Fonts.GlyphPath path, double x, double y, double size) {
        foreach (var contour in path.Contours) {
            // Contours without segments are skipped, so no lone MoveTo is emitted.
            if (contour.Segments.Count == 0) {
                continue;
            }

            flaeche.MoveTo(x + contour.Start.X * size, y + contour.Start.Y * size);
            foreach (var segment in contour.Segments) {
                if (segment.Kind is AlnoTo.Fonts.GlyphSegmentKind.Cubic) {
                    flaeche.CurveTo(
                        x + segment.Control1.X * size,
                        y + segment.Control1.Y * size,
                        x + segment.Control2.X * size,
                        y + segment.Control2.Y * size,
                        x + segment.End.X * size,
                        y + segment.End.Y * size);
                }
                else {
                    flaeche.LineTo(x + segment.End.X * size, y + segment.End.Y * size);
                }
            }

            flaeche.ClosePath();
        }

        // All contours of the glyph are filled together with a single fill call.
        flaeche.FillPath();
    }
}
