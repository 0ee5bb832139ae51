/*
 * Paints a barcode symbol onto an IZeichenflaeche in PDF points and reports a summary of each
 * placed barcode to registered observers. Zeichne draws in layers: the background, then every dark
 * module as one path filled once, then the Swiss cross, centre image, centre shape and captions,
 * so later layers paint over earlier ones. The box's lower-left corner is (px, py), and module
 * rows are counted down from the top edge py + ph. Observers added through Melde live in an array
 * that is replaced on each change, never edited in place, so drawing reads it without taking the
 * lock.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using AlnoTo.Barcode;
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout.Barcode
{
    public static class BarcodeZeichner
    {
        /// <summary>
        /// Adds an observer unless the same delegate reference is already registered. A different
        /// delegate instance for the same method is added again, because only ReferenceEquals is
        /// checked. Each observer then runs after every later Zeichne call.
        /// </summary>
        public static void Melde(Action<IZeichenflaeche, PlacedBarcode> beobachter)
        {
            ArgumentNullException.ThrowIfNull(beobachter);
            lock (Sperre)
            {
                if (!Array.Exists(_beobachter, b => ReferenceEquals(b, beobachter)))
                {
                    // The array is copied rather than grown, so a Zeichne call already iterating
                    // the old array keeps a complete, unchanging snapshot.
                    var neu = new Action<IZeichenflaeche, PlacedBarcode>[_beobachter.Length + 1];
                    Array.Copy(_beobachter, neu, _beobachter.Length);
                    neu[^1] = beobachter;
                    // The new array is published only after it is fully filled, so a lock-free
                    // reader sees either the old list or the complete new one.
                    Volatile.Write(ref _beobachter, neu);
                }
            }
        }

        /// <summary>
        /// Computes the layout and uses its total size as the box, so the drawing takes exactly the
        /// layout's natural size.
        /// </summary>
        public static PlacedBarcode Zeichne(IZeichenflaeche flaeche, BarcodeSymbol symbol,
            BarcodeRenderOptions options, double px, double py)
        {
            ArgumentNullException.ThrowIfNull(symbol);
            ArgumentNullException.ThrowIfNull(options);
            var layout = BarcodeLayout.Compute(symbol, options);
            return Zeichne(flaeche, symbol, layout, options, px, py, layout.TotalWidth, layout.TotalHeight);
        }

        /// <summary>
        /// The background, gradients and plain captions use the box (pw, ph), but modules are
        /// placed from the left edge and from the top edge py + ph. If the box is larger than the
        /// layout, the extra space ends up at the right and at the bottom.
        /// </summary>
        public static PlacedBarcode Zeichne(IZeichenflaeche flaeche, BarcodeSymbol symbol,
            BarcodeLayout layout, BarcodeRenderOptions options, double px, double py, double pw, double ph)
        {
            ArgumentNullException.ThrowIfNull(flaeche);
            ArgumentNullException.ThrowIfNull(symbol);
            ArgumentNullException.ThrowIfNull(options);

            // Paired with the Restore after the module fill, so colour, shading and opacity set
            // here do not carry over into the overlays.
            flaeche.Save();

            // Hintergrund: Verlauf oder Farbe, sofern gesetzt.
            var verlaufBg = options.BackgroundGradient?.ForBox(px, py, pw, ph);
            // A background gradient takes precedence over the plain Background colour, and ForBox
            // fits it to the box.
            if (verlaufBg is not null)
            {
                flaeche.SetFillShading(verlaufBg);
                flaeche.AppendRectangle(px, py, pw, ph);
                flaeche.FillPath();
            }
            else if (options.Background is { } fuell)
            {
                // Opacity is set inside its own Save/Restore so a translucent background does not
                // also fade the modules.
                bool durchscheinend = fuell.Alpha < 1;
                if (durchscheinend) { flaeche.Save(); flaeche.SetOpacity(fuell.Alpha); }
                Fuellfarbe(flaeche, fuell);
                flaeche.AppendRectangle(px, py, pw, ph);
                flaeche.FillPath();
                if (durchscheinend) flaeche.Restore();
            }

            // Strichgruppe: ein Pfad, ein Füllvorgang (Verlauf oder Farbe).
            var verlaufFg = options.ForegroundGradient?.ForBox(px, py, pw, ph);
            // Foreground alpha is applied only to a plain colour. With a gradient, the colour's
            // alpha is ignored.
            bool nurdurchscheinend = verlaufFg is null && options.Foreground.Alpha < 1;
            if (verlaufFg is not null) flaeche.SetFillShading(verlaufFg);
            else
            {
                // This Save stays open until after the single module fill, so the opacity covers
                // the whole module path.
                if (nurdurchscheinend) { flaeche.Save(); flaeche.SetOpacity(options.Foreground.Alpha); }
                Fuellfarbe(flaeche, options.Foreground);
            }

            double m = layout.ModuleSize, qz = layout.QuietZoneSize;
            if (options.ModuleShape == BarcodeModuleShape.Round)
            {
                // Each dark cell gets its own circle of diameter m, centred in the cell. For
                // example, with m = 2, qz = 20 and cell (3, 0), the centre is (px + 27, py + ph -
                // 21).
                double r = m * 0.5;
                for (int y = 0; y < symbol.Height; y++)
                    for (int x = 0; x < symbol.Width; x++)
                        if (symbol.IsDark(x, y))
                            Kreis(flaeche, px + qz + x * m + m / 2, py + ph - qz - y * m - m / 2, r);
            }
            else
            {
                // In square mode the rectangles from MergeDarkModules, given in module units, are
                // appended instead of one square per cell.
                foreach (var r in BarcodeGeometry.MergeDarkModules(symbol))
                {
                    // uy is the rectangle's top edge in page space, and the rectangle is drawn
                    // downward from it. For example, with py = 0, ph = 100, qz = 4, m = 1 and r.Y
                    // = 2, r.Height = 3, uy is 94 and the rectangle spans 91 to 94.
                    double uy = py + ph - qz - r.Y * m;
                    flaeche.AppendRectangle(px + qz + r.X * m, uy - r.Height * m, r.Width * m, r.Height * m);
                }
            }
            // One fill for all modules applies the opacity once and lets a gradient run
            // continuously across the whole symbol.
            flaeche.FillPath();
            if (nurdurchscheinend) flaeche.Restore();

            flaeche.Restore();

            // Die anderen Druckebenen.
            if (options.SwissCross) Schweizerkreuz(flaeche, layout, px, py, ph);
            if (options.CenterImage is { } bild) Mittelbild(flaeche, bild, options, layout, px, py, ph);
            if (options.CenterShape != BarcodeCenterShape.None) Mittelsymbol(flaeche, options, layout, px, py, ph);
            if (options.Captions is { Count: > 0 } abschnitte)
                foreach (var a in abschnitte) Klarschrift(flaeche, a, options, layout, px, py, pw, ph);
            else if (options.Caption is { } k) Klarschrift(flaeche, k, options, layout, px, py, pw, ph);

            // Abschluss: benannter Abschnitt über die ganze Fläche.
            flaeche.NoteNamed(null, PlacedObjectKind.ArtefactDecorative, px, py, pw, ph);

            // A missing background counts as luminance 1. The luminances come from the plain
            // Foreground and Background colours even when gradients were drawn.
            double hellFg = options.Foreground.Luminance();
            double hellBg = options.Background?.Luminance() ?? 1;
            // The summary records module size, box size, whether there is a quiet zone, the
            // luminance difference, whether the foreground is lighter than the background, and
            // whether the background is transparent. For black on white this gives a difference of
            // 1, not inverted.
            var platziert = new PlacedBarcode(
                layout.ModuleSize, pw, ph, layout.QuietZoneModules > 0,
                Math.Abs(hellBg - hellFg), hellFg > hellBg, options.Background is null);
            // Observers run synchronously on one snapshot of the array. If one throws, the later
            // observers do not run and nothing is returned.
            foreach (var b in Volatile.Read(ref _beobachter)) b(flaeche, platziert);
            return platziert;
        }

        /// <summary>
        /// With a colour space, the components are passed as an array together with that space.
        /// Without one, Components is handed on as it is.
        /// </summary>
        public static void Fuellfarbe(IZeichenflaeche flaeche, BarcodeColor farbe)
        {
            ArgumentNullException.ThrowIfNull(flaeche);
            ArgumentNullException.ThrowIfNull(farbe);
            var raum = farbe.ColorSpace;
            if (raum is not null) flaeche.SetFillColor(raum, farbe.Components.ToArray());
            else flaeche.SetFillColor(farbe.Components);
        }

        // --- Geometrie in PDF-Punkten ----------------------------------------------------------

        private static void Kreis(IZeichenflaeche flaeche, double cx, double cy, double radius)
        {
            double k = radius * 0.5522847498307936;  // 4/3·tan(π/8)
            // The subpath starts at the rightmost point and runs counter-clockwise through four
            // quarter arcs back to that point. Callers fill it together with other shapes in one
            // path.
            flaeche.MoveTo(cx + radius, cy);
            flaeche.CurveTo(cx + radius, cy + k, cx + k, cy + radius, cx, cy + radius);
            flaeche.CurveTo(cx - k, cy + radius, cx - radius, cy + k, cx - radius, cy);
            flaeche.CurveTo(cx - radius, cy - k, cx - k, cy - radius, cx, cy - radius);
            flaeche.CurveTo(cx + k, cy - radius, cx + radius, cy - k, cx + radius, cy);
        }

        private static void Mittelsymbol(IZeichenflaeche flaeche, BarcodeRenderOptions options,
            BarcodeLayout layout, double px, double py, double ph)
        {
            // sx and sy are the symbol's lower-left corner, inside the quiet zone. Centring uses
            // the symbol, not the box.
            double sx = px + layout.QuietZoneSize;
            double sy = py + ph - layout.QuietZoneSize - layout.SymbolHeight;
            // The shape is 0.0001 to 0.4 of the symbol width, with an 18 % border on each side.
            // For example, a width of 100 at 0.2 gives a form of 20, a border of 3.6 and a mask of
            // 27.2.
            double relativ = Math.Clamp(options.CenterShapeRelativeSize, 0.0001, 0.4);
            double form = layout.SymbolWidth * relativ;   // Breite der Mittelform in PDF-Punkten
            double rand = form * 0.18;                    // Trennrand
            // Maske und Form einfarbig.
            double kasten = form + 2 * rand;
            double mx = sx + layout.SymbolWidth / 2, my = sy + layout.SymbolHeight / 2;
            flaeche.Save();
            // A one-component fill of 1 masks the modules under the shape before the shape itself
            // is filled.
            flaeche.SetFillColor([1]);
            flaeche.AppendRectangle(mx - kasten / 2, my - kasten / 2, kasten, kasten);
            flaeche.FillPath();
            Fuellfarbe(flaeche, options.CenterShapeColor);
            // Square is the fallback here; None never reaches this method because the caller skips
            // it.
            if (options.CenterShape == BarcodeCenterShape.Circle)
                Kreis(flaeche, mx, my, form / 2);
            else
                flaeche.AppendRectangle(mx - form / 2, my - form / 2, form, form);
            flaeche.FillPath();
            flaeche.Restore();
        }

        private static void Mittelbild(IZeichenflaeche flaeche, ReadOnlyMemory<byte> bild,
            BarcodeRenderOptions options, BarcodeLayout layout, double px, double py, double ph)
        {
            double sx = px + layout.QuietZoneSize;
            double sy = py + ph - layout.QuietZoneSize - layout.SymbolHeight;
            // The size is clamped as for the centre shape. With the separator on, the border is 12
            // % of the form. For example, a width of 80 at 0.5 is clamped to 0.4, giving a form of
            // 32, a border of 3.84 and a mask of 39.68.
            double form = layout.SymbolWidth * Math.Clamp(options.CenterImageRelativeSize, 0.0001, 0.4);
            double rand = options.CenterImageSeparator ? form * 0.12 : 0;
            double kasten = form + 2 * rand;
            double mx = sx + layout.SymbolWidth / 2, my = sy + layout.SymbolHeight / 2;
            flaeche.Save();
            // Without the separator, no mask is drawn and the image lies directly on the modules.
            if (options.CenterImageSeparator)
            {
                flaeche.SetFillColor([1]);   // Trennrand: dieselbe Maske wie beim Mittelsymbol
                flaeche.AppendRectangle(mx - kasten / 2, my - kasten / 2, kasten, kasten);
                flaeche.FillPath();
            }
            flaeche.DrawImageInFrame(bild, mx - form / 2, my - form / 2, form, form, ImageFit.Contain, ImageAnchor.Center);
            flaeche.Restore();
        }

        private static void Schweizerkreuz(IZeichenflaeche flaeche, BarcodeLayout layout,
            double px, double py, double ph)
        {
            // Offsets come from SwissCrossGeometry and are measured from the symbol's lower-left
            // corner. The colours are the fixed fills 1 and 0, independent of the Foreground and
            // Background options.
            var kreuz = SwissCrossGeometry.ForSymbol(layout.SymbolWidth);
            double sx = px + layout.QuietZoneSize + kreuz.Offset;
            double sy = py + ph - layout.QuietZoneSize - layout.SymbolHeight + kreuz.Offset;
            flaeche.Save();
            flaeche.SetFillColor([1]);
            flaeche.AppendRectangle(sx, sy, kreuz.Size, kreuz.Size);
            flaeche.FillPath();
            flaeche.SetFillColor([0]);
            flaeche.AppendRectangle(sx + kreuz.BlackSquareOffset, sy + kreuz.BlackSquareOffset,
                kreuz.BlackSquareSize, kreuz.BlackSquareSize);
            flaeche.FillPath();
            flaeche.SetFillColor([1]);
            // The two arms swap the along and across offsets, which gives one upright bar and one
            // crossing bar filled together as one path.
            flaeche.AppendRectangle(sx + kreuz.ArmOffsetAcross, sy + kreuz.ArmOffsetAlong, kreuz.ArmWidth, kreuz.ArmLength);
            flaeche.AppendRectangle(sx + kreuz.ArmOffsetAlong, sy + kreuz.ArmOffsetAcross, kreuz.ArmLength, kreuz.ArmWidth);
            flaeche.FillPath();
            flaeche.Restore();
        }

        private static void Klarschrift(IZeichenflaeche flaeche, BarcodeCaption klarschrift,
            BarcodeRenderOptions options, BarcodeLayout layout, double px, double py, double pw, double ph)
        {
            // A caption without its own colour uses Foreground. The finally block restores state
            // even if measuring or drawing throws.
            var schriftfarbe = klarschrift.Color ?? options.Foreground;
            bool durchscheinend = schriftfarbe.Alpha < 1;
            if (durchscheinend) { flaeche.Save(); flaeche.SetOpacity(schriftfarbe.Alpha); }
            try
            {
            // Segments are positioned against the symbol's modules. Only this branch honours
            // InGuardBarStrip; plain text treats that placement as Below.
            if (klarschrift.Segments is { Count: > 0 } segmente)
            {
                // Jedes Segment mittig auf seinem Datenmodul.
                double ux = px + layout.QuietZoneSize;
                double oy = py + ph - layout.QuietZoneSize - layout.SymbolHeight;
                // InGuardBarStrip puts the text Gap above the symbol's bottom edge, inside the
                // quiet zone. Below subtracts FontSize as well, so with py = 100, Gap = 2 and
                // FontSize = 8, y is 90.
                double yText = klarschrift.Placement switch
                {
                    BarcodeCaptionPlacement.Above => py + ph + klarschrift.Gap,
                    BarcodeCaptionPlacement.InGuardBarStrip => oy + klarschrift.Gap,
                    _ => py - klarschrift.Gap - klarschrift.FontSize,
                };
                foreach (var s in segmente)
                {
                    // Empty segment texts are skipped without being measured or drawn.
                    if (s.Text.Length == 0) continue;
                    double sb = Standard14Fonts.Measure(klarschrift.Font, s.Text, klarschrift.FontSize);
                    // CenterModule counts from the symbol's left edge. For example, with
                    // ModuleSize 2, CenterModule 7.5 and a text width of 12, the text starts at ux
                    // + 9.
                    double mx = ux + s.CenterModule * layout.ModuleSize;
                    flaeche.DrawText(s.Text, mx - sb / 2, yText, klarschrift.Font, klarschrift.FontSize, schriftfarbe.Components);
                }
            }
            else
            {
                // Plain text is centred on the whole box width, not on the symbol.
                double breite = Standard14Fonts.Measure(klarschrift.Font, klarschrift.Text, klarschrift.FontSize);
                double y = klarschrift.Placement == BarcodeCaptionPlacement.Above
                    ? py + ph + klarschrift.Gap
                    : py - klarschrift.Gap - klarschrift.FontSize;
                flaeche.DrawText(klarschrift.Text, px + (pw - breite) / 2, y, klarschrift.Font, klarschrift.FontSize, schriftfarbe.Components);
            }
            }
            finally { if (durchscheinend) flaeche.Restore(); }
        }

        #region "Beobachter"

        /// <summary>
        /// The lock serialises only Melde. Readers rely on the array being replaced, never mutated.
        /// </summary>
        private static readonly Lock Sperre = new();
        private static Action<IZeichenflaeche, PlacedBarcode>[] _beobachter = [];

        #endregion
    }
}
