/*
 * Renders a barcode symbol's module matrix onto a drawing surface and reports what was drawn.
 * Zeichne paints the background box, then all dark modules as one filled path, then overlays the
 * Swiss cross, centre image, centre shape and captions in that order, so each later layer covers
 * the earlier ones. Positions are measured down from the box's top edge (py + ph) and in from the
 * quiet zone, using the module and quiet-zone sizes from a BarcodeLayout. After drawing, each
 * registered observer receives the surface and the resulting PlacedBarcode; the observer array is
 * shared static state that Melde replaces under a lock and Zeichne reads without one.
 */
using AlnoTo.Barcode;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Imaging;

namespace AlnoTo.Layout.Barcode;

/// <summary>
/// Draws <see cref="BarcodeSymbol"/> on <see cref="IZeichenflaeche"/>: the dark modules are
/// merged into rectangles (or drawn as discs) and filled with the foreground colour or gradient.
/// </summary>
public static class BarcodeZeichner
{
    /// <summary>
    /// Guards writers of barcodeObserver only; readers take a volatile snapshot instead.
    /// </summary>
    private static readonly Lock BarcodeObserverLock = new();
    /// <summary>
    /// Never mutated in place: Melde always builds a new array, so any array a reader holds stays
    /// unchanged.
    /// </summary>
    private static Action<IZeichenflaeche, PlacedBarcode>[] barcodeObserver =
        Array.Empty<Action<IZeichenflaeche, PlacedBarcode>>();

    /// <summary>
    /// Registers an observer that is invoked after every barcode drawn. An observer already
    /// registered is ignored. The list is replaced copy-on-write, so the read path needs no
    /// locking. Observers are invoked on the thread that draws the symbol.
    /// </summary>
    public static void Melde(Action<IZeichenflaeche, PlacedBarcode> beobachter)
    {
        ArgumentNullException.ThrowIfNull(beobachter, nameof(beobachter));
        lock (BarcodeObserverLock)
        {
            // Duplicate detection uses delegate equality, so registering the same method on the
            // same target twice leaves one entry.
            if (barcodeObserver.Contains(beobachter))
            {
                return;
            }
            // Copies into an array one element longer, e.g. two observers give a new array of
            // three with the new one last.
            var neu = barcodeObserver;
            var grösser = new Action<IZeichenflaeche, PlacedBarcode>[neu.Length + 1];
            Array.Copy(neu, grösser, neu.Length);
            grösser[^1] = beobachter;
            // Publishes the finished array in one write, so a concurrent Zeichne sees either the
            // old or the new array, never a partly filled one.
            Volatile.Write(ref barcodeObserver, grösser);
        }
    }

    /// <summary>
    /// Draws the barcode with its lower-left corner at <paramref name="px"/>,
    /// <paramref name="py"/>, in the size computed by <see cref="BarcodeLayout.Compute"/>.
    /// </summary>
    /// <param name="flaeche">The drawing surface.</param>
    /// <param name="symbol">The module matrix to render.</param>
    /// <param name="options">Rendering options.</param>
    /// <param name="px">x of the lower-left corner in page points.</param>
    /// <param name="py">y of the lower-left corner in page points (bottom-up).</param>
    /// <returns>The geometry and contrast actually drawn (see <see cref="PlacedBarcode"/>).</returns>
    /// <exception cref="ArgumentNullException"><paramref name="symbol"/>, <paramref name="options"/> or <paramref name="flaeche"/> is <c>null</c>.</exception>
    public static PlacedBarcode Zeichne(IZeichenflaeche flaeche, BarcodeSymbol symbol, BarcodeRenderOptions options, double px, double py)
    {
        ArgumentNullException.ThrowIfNull(symbol, nameof(symbol));
        ArgumentNullException.ThrowIfNull(options, nameof(options));
        // The box size here is the layout's own total, so the symbol fills the box exactly.
        var layout = BarcodeLayout.Compute(symbol, options);
        return Zeichne(flaeche, symbol, layout, options, px, py, layout.TotalWidth, layout.TotalHeight);
    }

    /// <summary>
    /// Draws into a caller-chosen box of pw by ph. Modules are placed from the top-left corner
    /// inward, so pw only affects the background, the centring of unsegmented captions and the
    /// reported width. Every Save has a matching Restore before return; the outer Save opened here
    /// is closed after the module fill.
    /// </summary>
    public static PlacedBarcode Zeichne(IZeichenflaeche flaeche, BarcodeSymbol symbol, BarcodeLayout layout, BarcodeRenderOptions options, double px, double py, double pw, double ph)
    {
        ArgumentNullException.ThrowIfNull(flaeche, nameof(flaeche));
        ArgumentNullException.ThrowIfNull(symbol, nameof(symbol));
        ArgumentNullException.ThrowIfNull(options, nameof(options));
        // Isolates fill colour, shading and opacity changes so they do not leak into the caller's
        // drawing state.
        flaeche.Save();

        // Background: a gradient over the box of the barcode wins over the flat colour;
        // both leave everything unpainted when absent, so artwork can show through.
        if (options.BackgroundGradient?.ForBox(px, py, pw, ph) is { } backgroundShading)
        {
            flaeche.SetFillShading(backgroundShading);
            flaeche.AppendRectangle(px, py, pw, ph);
            flaeche.FillPath();
        }
        else if (options.Background is { } background)
        {
            // Alpha below 1 needs its own opacity state, which is restored straight after the
            // background fill so the modules are unaffected.
            var opaque = background.Alpha < 1;
            if (opaque)
            {
                flaeche.Save();
                flaeche.SetOpacity(background.Alpha);
            }
            Fuellfarbe(flaeche, background);
            flaeche.AppendRectangle(px, py, pw, ph);
            flaeche.FillPath();
            if (opaque)
            {
                flaeche.Restore();
            }
        }
        // ForBox maps the gradient onto the same box as the background; a null result falls back
        // to the flat foreground colour.
        var foregroundShading = options.ForegroundGradient?.ForBox(px, py, pw, ph);
        // Only a flat colour is made translucent here; with a gradient the opacity is left
        // unchanged.
        var translucent = foregroundShading is null && options.Foreground.Alpha < 1;
        if (foregroundShading is not null)
        {
            flaeche.SetFillShading(foregroundShading);
        }
        else
        {
            if (translucent)
            {
                flaeche.Save();
                flaeche.SetOpacity(options.Foreground.Alpha);
            }
            Fuellfarbe(flaeche, options.Foreground);
        }
        // Both values are in page points as computed by the layout, not in the options' length
        // unit.
        var modulBreit = layout.ModuleSize;
        var ruhezone = layout.QuietZoneSize;
        if (options.ModuleShape == BarcodeModuleShape.Round)
        {
            // Round modules: each dark module a disc of one module's diameter, centred
            // in its cell.
            var r = modulBreit * 0.5;
            // Row 0 is the top row, so y grows downward in the symbol while page y grows upward.
            // With module size 1 and quiet zone 4, cell (0,0) has its centre at px + 4.5, py + ph
            // - 4.5.
            for (var y = 0; y < symbol.Height; y++)
            {
                for (var x = 0; x < symbol.Width; x++)
                {
                    if (symbol.IsDark(x, y))
                    {
                        Kreis(
                            flaeche,
                            px + ruhezone + x * modulBreit + modulBreit / 2,
                            py + ph - ruhezone - y * modulBreit - modulBreit / 2,
                            r);
                    }
                }
            }
        }
        else
        {
            // Square modules, merged into rectangles for a compact content stream.
            foreach (var rect in BarcodeGeometry.MergeDarkModules(symbol))
            {
                // Top edge of the rectangle; e.g. quiet zone 4, module 1, rect.Y = 2 gives py + ph
                // - 6, and a height of 3 puts its lower edge at py + ph - 9.
                var oben = py + ph - ruhezone - rect.Y * modulBreit;
                flaeche.AppendRectangle(
                    px + ruhezone + rect.X * modulBreit,
                    oben - rect.Height * modulBreit,
                    rect.Width * modulBreit,
                    rect.Height * modulBreit);
            }
        }
        // One fill covers both branches, discs or rectangles, with the shading or colour set
        // above.
        flaeche.FillPath();
        // Closes the inner opacity state first, keeping the Save/Restore pairs nested.
        if (translucent)
        {
            flaeche.Restore();
        }
        // Overlays below start from the caller's state again, so they ignore the foreground
        // opacity and shading.
        flaeche.Restore();
        if (options.SwissCross)
        {
            ZeichneSwissCross(flaeche, layout, px, py, ph);
        }
        if (options.CenterImage is { } bild)
        {
            ZeichneCenterImage(flaeche, bild, options, layout, px, py, ph);
        }
        if (options.CenterShape != BarcodeCenterShape.None)
        {
            ZeichneCenterShape(flaeche, options, layout, px, py, ph);
        }
        // A non-empty Captions list replaces Caption entirely; an empty list falls through to the
        // single caption.
        if (options.Captions is { Count: > 0 } stapel)
        {
            foreach (var caption in stapel)
            {
                ZeichneCaption(flaeche, caption, options, layout, px, py, pw, ph);
            }
        }
        else if (options.Caption is { } caption)
        {
            ZeichneCaption(flaeche, caption, options, layout, px, py, pw, ph);
        }

        // Records the full box, quiet zone included, as a placed barcode on the surface.
        flaeche.NoteNamed(null, PlacedObjectKind.Barcode, px, py, pw, ph);
        var dunkel = options.Foreground.Luminance();
        // With no background the light side is taken as luminance 1, so contrast is measured
        // against an assumed white.
        var hell = options.Background?.Luminance() ?? 1;
        // The quiet-zone flag is derived from the layout's module count rather than from
        // IncludeQuietZone; the inversion flag is set when the dark modules are lighter than the
        // background.
        var platziert = new PlacedBarcode(
            layout.ModuleSize,
            pw,
            ph,
            layout.QuietZoneModules > 0,
            Math.Abs(hell - dunkel),
            dunkel > hell,
            options.Background is null);
        // Copy-on-write snapshot: a concurrent Melde publishes a new immutable array, and
        // an already-started invocation keeps using the array it read.
        foreach (var observer in Volatile.Read(ref barcodeObserver))
        {
            observer(flaeche, platziert);
        }

        return platziert;
    }

    /// <summary>Sets the surface's fill colour to the given colour, in its colour space when it has one.</summary>
    public static void Fuellfarbe(IZeichenflaeche flaeche, BarcodeColor farbe)
    {
        ArgumentNullException.ThrowIfNull(flaeche, nameof(flaeche));
        ArgumentNullException.ThrowIfNull(farbe, nameof(farbe));
        // A colour with its own colour space passes components with that space; otherwise the
        // surface picks a space from the component count.
        if (farbe.ColorSpace is { } space)
        {
            flaeche.SetFillColor(space, farbe.Components.ToArray());
            return;
        }
        flaeche.SetFillColor(farbe.Components);
    }

    // The standard cubic Bézier approximation of a circle (kappa = 0.5522847498 × r),
    // counter-clockwise from 3 o'clock — four curves.
    private static void Kreis(IZeichenflaeche flaeche, double cx, double cy, double r)
    {
        // For r = 0.5, k is about 0.276, the control-point distance along each tangent.
        var k = r * 0.5522847498307936;
        // The subpath is only appended; the caller fills it, which lets many discs share one fill.
        flaeche.MoveTo(cx + r, cy);
        flaeche.CurveTo(cx + r, cy + k, cx + k, cy + r, cx, cy + r);
        flaeche.CurveTo(cx - k, cy + r, cx - r, cy + k, cx - r, cy);
        flaeche.CurveTo(cx - r, cy - k, cx - k, cy - r, cx, cy - r);
        flaeche.CurveTo(cx + k, cy - r, cx + r, cy - k, cx + r, cy);
    }

    /// <summary>
    /// Draws a white square and the chosen shape at the symbol's centre, on top of the modules.
    /// </summary>
    private static void ZeichneCenterShape(IZeichenflaeche flaeche, BarcodeRenderOptions options, BarcodeLayout layout, double px, double py, double ph)
    {
        var symbolLeft = px + layout.QuietZoneSize;
        var symbolBottom = py + ph - layout.QuietZoneSize - layout.SymbolHeight;
        // The fraction is clamped to 0.0001–0.4. Width 40 and 0.15 give a shape of 6, an inset of
        // 1.08 and a white square of 8.16.
        var shape = layout.SymbolWidth * Math.Clamp(options.CenterShapeRelativeSize, 0.0001, 0.4);
        var inset = shape * 0.18;
        var containerSide = shape + 2 * inset;
        var cx = symbolLeft + layout.SymbolWidth / 2;
        var cy = symbolBottom + layout.SymbolHeight / 2;
        flaeche.Save();
        // A single component sets the fill to gray white, hiding the modules behind the shape.
        flaeche.SetFillColor([1]);
        flaeche.AppendRectangle(cx - containerSide / 2, cy - containerSide / 2, containerSide, containerSide);
        flaeche.FillPath();
        Fuellfarbe(flaeche, options.CenterShapeColor);
        // Any shape other than Circle is drawn as a square.
        if (options.CenterShape == BarcodeCenterShape.Circle)
        {
            Kreis(flaeche, cx, cy, shape / 2);
        }
        else
        {
            flaeche.AppendRectangle(cx - shape / 2, cy - shape / 2, shape, shape);
        }
        flaeche.FillPath();
        flaeche.Restore();
    }

    /// <summary>
    /// Draws the image bytes at the symbol's centre, optionally on a white backing square.
    /// </summary>
    private static void ZeichneCenterImage(IZeichenflaeche flaeche, ReadOnlyMemory<byte> bild, BarcodeRenderOptions options, BarcodeLayout layout, double px, double py, double ph)
    {
        var symbolLeft = px + layout.QuietZoneSize;
        var symbolBottom = py + ph - layout.QuietZoneSize - layout.SymbolHeight;
        // Width 40 and the default 0.2 give an 8-point image; with the separator the inset is 0.96
        // and the white square 9.92.
        var image = layout.SymbolWidth * Math.Clamp(options.CenterImageRelativeSize, 0.0001, 0.4);
        var inset = options.CenterImageSeparator ? image * 0.12 : 0;
        var container = image + 2 * inset;
        var centerX = symbolLeft + layout.SymbolWidth / 2;
        var centerY = symbolBottom + layout.SymbolHeight / 2;
        flaeche.Save();
        if (options.CenterImageSeparator)
        {
            flaeche.SetFillColor([1]);
            flaeche.AppendRectangle(centerX - container / 2, centerY - container / 2, container, container);
            flaeche.FillPath();
        }
        // Contain keeps the image's aspect ratio inside the square, centred.
        flaeche.DrawImageInFrame(bild, centerX - image / 2, centerY - image / 2, image, image, ImageFit.Contain, ImageAnchor.Center);
        flaeche.Restore();
    }

    /// <summary>
    /// Draws the cross as three fills in order: white square, black square, then two white arms
    /// over the black.
    /// </summary>
    private static void ZeichneSwissCross(IZeichenflaeche flaeche, BarcodeLayout layout, double px, double py, double ph)
    {
        // Sizes and offsets scale with the symbol width, and are measured from the symbol's
        // lower-left corner inside the quiet zone.
        var geometrie = SwissCrossGeometry.ForSymbol(layout.SymbolWidth);
        var left = px + layout.QuietZoneSize + geometrie.Offset;
        var bottom = py + ph - layout.QuietZoneSize - layout.SymbolHeight + geometrie.Offset;
        flaeche.Save();
        flaeche.SetFillColor([1]); // opaque white square
        flaeche.AppendRectangle(left, bottom, geometrie.Size, geometrie.Size);
        flaeche.FillPath();
        flaeche.SetFillColor([0]);
        flaeche.AppendRectangle(left + geometrie.BlackSquareOffset, bottom + geometrie.BlackSquareOffset, geometrie.BlackSquareSize, geometrie.BlackSquareSize);
        flaeche.FillPath();
        flaeche.SetFillColor([1]);
        flaeche.AppendRectangle(left + geometrie.ArmOffsetAcross, bottom + geometrie.ArmOffsetAlong, geometrie.ArmWidth, geometrie.ArmLength);
        // The second arm swaps the along and across offsets and dimensions, giving the
        // perpendicular bar; both arms share one fill.
        flaeche.AppendRectangle(left + geometrie.ArmOffsetAlong, bottom + geometrie.ArmOffsetAcross, geometrie.ArmLength, geometrie.ArmWidth);
        flaeche.FillPath();
        flaeche.Restore();
    }

    private static void ZeichneCaption(IZeichenflaeche flaeche, BarcodeCaption caption, BarcodeRenderOptions options, BarcodeLayout layout, double px, double py, double pw, double ph)
    {
        // A caption without its own colour takes the foreground colour, including its alpha.
        var couleur = caption.Color ?? options.Foreground;
        var tinted = couleur.Alpha < 1;
        if (tinted)
        {
            flaeche.Save();
            flaeche.SetOpacity(couleur.Alpha);
        }
        // The finally keeps the opacity Save/Restore balanced even when text drawing throws.
        try
        {
            ZeichneCaptionText(flaeche, caption, options, layout, px, py, pw, ph, couleur);
        }
        finally
        {
            if (tinted)
            {
                flaeche.Restore();
            }
        }
    }

    private static void ZeichneCaptionText(IZeichenflaeche flaeche, BarcodeCaption caption, BarcodeRenderOptions options, BarcodeLayout layout, double px, double py, double pw, double ph, BarcodeColor couleur)
    {
        // Segmented captions are positioned per module and ignore pw; plain text is centred in the
        // whole box.
        if (caption.Segments is { Count: > 0 } teile)
        {
            // Segmented text: each segment centred over its own module.
            var symbolLeft = px + layout.QuietZoneSize;
            var symbolBottom = py + ph - layout.QuietZoneSize - layout.SymbolHeight;
            double y;
            switch (caption.Placement)
            {
                case BarcodeCaptionPlacement.Above:
                    y = py + ph + caption.Gap;
                    break;
                case BarcodeCaptionPlacement.InGuardBarStrip:
                    // Starts Gap above the symbol's bottom edge, inside the quiet-zone band
                    // beneath the modules.
                    y = symbolBottom + caption.Gap;
                    break;
                default:
                    // Below the box: the baseline sits Gap plus one font size under py, leaving
                    // room for the text height.
                    y = py - caption.Gap - caption.FontSize;
                    break;
            }
            foreach (var teil in teile)
            {
                // Empty segments are skipped, so they need no measuring or drawing.
                if (teil.Text.Length == 0)
                {
                    continue;
                }
                var breiteTeil = Standard14Fonts.Measure(caption.Font ?? default, teil.Text, caption.FontSize);
                // A CenterModule of 10 with module size 0.5 places the segment's centre 5 points
                // right of the symbol's left edge.
                var cx = symbolLeft + teil.CenterModule * layout.ModuleSize;
                flaeche.DrawText(teil.Text, cx - breiteTeil / 2, y, caption.Font ?? default, caption.FontSize, couleur.Components);
            }

            return;
        }
        var breite = Standard14Fonts.Measure(caption.Font ?? default, caption.Text, caption.FontSize);
        // Plain captions treat any placement other than Above, InGuardBarStrip included, as below
        // the box.
        var baselineY = caption.Placement == BarcodeCaptionPlacement.Above
            ? py + ph + caption.Gap
            : py - caption.Gap - caption.FontSize;
        flaeche.DrawText(
            caption.Text,
            px + (pw - breite) / 2,
            baselineY,
            caption.Font ?? default,
            caption.FontSize,
            couleur.Components);
    }
}
