using System;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Barcode;
using AlnoTo.Imaging;

namespace AlnoTo.Layout.Barcode;

/// <summary>
/// Erzeugt aus einem <see cref="BarcodeSymbol"/> den Inhalt einer PNG-Datei.
/// </summary>
public static class BarcodePngWriter
{
    /// <summary>
    /// Schreibt den Barcode mit seiner Bezifferung in einen PNG-Datenstrom.
    /// </summary>
    /// <param name="symbol">Das anzuzeichnende Symbol.</param>
    /// <param name="options">
    /// Die Zeichenoptionen. Ohne <see cref="BarcodeRenderOptions.Background"/> erhält der
    /// Hintergrund der Datei keine Deckkraft.
    /// </param>
    /// <param name="dpi">Auflösung der Bilddatei, in Bildpunkten je Zoll.</param>
    /// <exception cref="ArgumentNullException"><paramref name="symbol"/> ist <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="dpi"/> ist nicht endlich oder nicht positiv.
    /// </exception>
    /// <exception cref="ArgumentException">Die Zeichenoptionen sind ungültig.</exception>
    public static byte[] Write(BarcodeSymbol symbol, BarcodeRenderOptions options, double dpi = 300)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentNullException.ThrowIfNull(options);
        if (!double.IsFinite(dpi) || dpi <= 0)
            throw new ArgumentOutOfRangeException(nameof(dpi), dpi,
                "Die Aufloesung muss endlich und groesser als null sein.");

        var layout = BarcodeLayout.Compute(symbol, options);
        // Each module becomes a whole number of pixels, so all modules come out equally wide. 4 pt
        // at 300 dpi gives 4 / 72 * 300 = 16.67, rounded to 17. The floor of 1 keeps very small
        // modules from vanishing.
        var pixelsPerModule = Math.Max(1, (int)Math.Round(layout.ModuleSize / 72 * dpi));
        var quietZone = layout.QuietZoneModules;
        // Der eigentliche Barcode inklusive Ruhezone, aber noch ohne Beschriftung.
        var symbolWidth = (layout.ModulesAcross + 2 * quietZone) * pixelsPerModule;
        var symbolHeight = (layout.ModulesDown + 2 * quietZone) * pixelsPerModule;

        // Die Beschriftungsstreifen sitzen <i>ausserhalb</i> der Ruhezone — sie
        // gehören nicht zum Barcode, der von ihr umschlossen wird. Darum wird die
        // Bildhöhe erst nach der Messung der Streifen festgelegt.
        var captions = CollectCaptions(options);
        // Strips are measured against the symbol width, which is also the image width. A caption
        // therefore never widens the image, and wider text is clipped.
        var topStrips = BuildStrips(captions, above: true, dpi, symbolWidth);
        var bottomStrips = BuildStrips(captions, above: false, dpi, symbolWidth);
        var topHeight = topStrips.Sum(static s => s.StripHeight);
        var bottomHeight = bottomStrips.Sum(static s => s.StripHeight);

        var totalWidth = symbolWidth;
        var totalHeight = topHeight + symbolHeight + bottomHeight;

        // Ein Paletteneintrag je Bildpunkt: 0 ist der Hintergrund, 1 der Vordergrund.
        var indices = new byte[(long)totalWidth * totalHeight];

        // Modules are shifted down by the height of all top strips. Light modules stay at index 0
        // because a new array starts zeroed.
        PaintModules(indices, symbol, quietZone, pixelsPerModule, totalWidth, topHeight);
        var stripTop = 0;
        foreach (var strip in topStrips)
        {
            StampStrip(indices, totalWidth, totalHeight, strip, stripTop);
            stripTop += strip.StripHeight;
        }
        // Bottom strips start directly below the quiet zone under the symbol.
        stripTop = topHeight + symbolHeight;
        foreach (var strip in bottomStrips)
        {
            StampStrip(indices, totalWidth, totalHeight, strip, stripTop);
            stripTop += strip.StripHeight;
        }

        var background = options.Background ?? BarcodeColor.White;
        IReadOnlyList<(byte Red, byte Green, byte Blue)> Palette() =>
            new[] { background.ToRgb(), options.Foreground.ToRgb() };

        // Ohne gesetzten Hintergrund keine Deckkraft: Eine ganz weisse Datei darf
        // vor einem beliebigen Muster stehen, statt es zu überdecken.
        var mask = options.Background == null ? new byte[1] : null;
        return PngEncoder.WriteIndexed(
            totalWidth, totalHeight, indices, Palette(), mask, dpi);
    }

    private static IReadOnlyList<BarcodeCaption> CollectCaptions(BarcodeRenderOptions options)
    {
        // A non-empty list wins. An empty list falls back to the single caption, and with neither
        // there are no captions.
        if (options.Captions is { Count: > 0 } list)
            return list;
        return options.Caption is { } single
            ? new[] { single }
            : Array.Empty<BarcodeCaption>();
    }

    /// <summary>
    /// Misst die Beschriftungen einer Seite der Reihe nach und erzeugt je einen Streifen.
    /// </summary>
    private static List<TextStrip> BuildStrips(
        IReadOnlyList<BarcodeCaption> captions, bool above, double dpi, int imageWidth)
    {
        var strips = new List<TextStrip>();
        foreach (var caption in captions)
        {
            // == and != share precedence and bind left to right, so this skips every caption
            // placed on the other side.
            if (caption.Placement == BarcodeCaptionPlacement.Above != above)
                continue;

            var text = caption.Text;
            // An empty caption adds no strip, and thus no gap either.
            if (text.Length == 0)
                continue;

            // Schriftgrösse und Abstand sind in Punkten angegeben und werden in
            // Bildpunkte umgerechnet.
            var emPixels = caption.FontSize / 72 * dpi;
            // Negative gaps clamp to 0; 2 pt at 300 dpi rounds from 8.33 to 8 pixels.
            var gapPixels = Math.Max(0, (int)Math.Round(caption.Gap / 72 * dpi));
            var (textWidth, textHeight, coverage) =
                DotMatrix.DotMatrixFont.RasterizeText(text, emPixels);
            // A strip is at least one pixel taller than its gap, even if the text rasterizes to
            // nothing.
            var stripHeight = gapPixels + Math.Max(1, textHeight);
            strips.Add(new TextStrip(textWidth, textHeight, coverage, stripHeight,
                gapPixels, imageWidth));
        }
        return strips;
    }

    private static void PaintModules(
        byte[] indices, BarcodeSymbol symbol, int quietZone, int pixelsPerModule,
        int width, int yOffset)
    {
        // The outer index runs over the symbol's height and gives y. The inner one runs over its
        // width and gives x.
        for (var column = 0; column < symbol.Height; column++)
        {
            for (var row = 0; row < symbol.Width; row++)
            {
                if (!symbol.IsDark(row, column))
                    continue;
                var x0 = (row + quietZone) * pixelsPerModule;
                var y0 = yOffset + (column + quietZone) * pixelsPerModule;
                for (var y = y0; y < y0 + pixelsPerModule; y++)
                {
                    var rowStart = (long)y * width;
                    for (var x = x0; x < x0 + pixelsPerModule; x++)
                        indices[rowStart + x] = 1;
                }
            }
        }
    }

    private static void StampStrip(
        byte[] indices, int width, int height, TextStrip strip, int stripTop)
    {
        if (strip.Coverage.Length == 0 || strip.TextWidth <= 0 || strip.TextHeight <= 0)
            return;

        // Der Text sitzt unten im Streifen, unter dem Abstand.
        var top = stripTop + strip.GapPixels;
        // Integer division centres the text, one pixel to the left on odd differences. Text wider
        // than the image gets a negative left, and its outer columns are clipped below.
        var left = (width - strip.TextWidth) / 2;
        for (var textRow = 0; textRow < strip.TextHeight; textRow++)
        {
            var y = top + textRow;
            if (y < 0 || y >= height)
                continue;
            var rowStart = textRow * strip.TextWidth;
            var imageRow = (long)y * width;
            for (var column = 0; column < strip.TextWidth; column++)
            {
                // The palette has only two entries, so coverage of 128 or more counts as ink and
                // anything less as background.
                if (strip.Coverage[rowStart + column] < 128)
                    continue;
                var x = left + column;
                if (x < 0 || x >= width)
                    continue;
                indices[imageRow + x] = 1;
            }
        }
    }

    /// <summary>
    /// Ein gerenderter Beschriftungsstreifen.
    /// </summary>
    /// <param name="TextWidth">Breite des getrimmten Textbildes, in Pixeln.</param>
    /// <param name="TextHeight">Höhe des getrimmten Textbildes, in Pixeln.</param>
    /// <param name="Coverage">Deckung pro Pixel, zeilenweise.</param>
    /// <param name="StripHeight">Gesamthöhe des Streifens inklusive Abstand.</param>
    /// <param name="GapPixels">Abstand zwischen Barcode und Text, in Pixeln.</param>
    /// <param name="ImageWidth">Breite des Bildes, auf dessen Kante der Text zentriert wird.</param>
    private readonly record struct TextStrip(
        int TextWidth, int TextHeight, byte[] Coverage, int StripHeight,
        int GapPixels, int ImageWidth);
}
