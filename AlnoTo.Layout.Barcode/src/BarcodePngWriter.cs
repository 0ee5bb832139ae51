/*
 * Renders a barcode symbol with optional text captions into a two-colour indexed PNG. Write takes
 * the point-based layout from BarcodeLayout.Compute and scales it to whole pixels per module at
 * the given dpi. It rasterizes captions with DotMatrixFont and stacks them above and below the
 * symbol. All drawing goes into one byte-per-pixel buffer, where 0 is background and 1 is
 * foreground. That buffer and a two-entry palette are handed to PngEncoder.
 */
using DotMatrix;
using AlnoTo.Barcode;
using AlnoTo.Fonts;
using AlnoTo.Imaging;
using AlnoTo.Layout.Barcode;
using AlnoTo.Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout.Barcode;

public static class BarcodePngWriter
{
    /// <returns>The PNG document.</returns>
    public static byte[] Write(
      BarcodeSymbol symbol,
      BarcodeRenderOptions options,
      double dpi = 300.0)
    {
        ArgumentNullException.ThrowIfNull(symbol, StringTable.GetString1());
        ArgumentNullException.ThrowIfNull(options, StringTable.GetString16());
        if (!double.IsFinite(dpi) || dpi <= 0.0)
            throw new ArgumentOutOfRangeException(StringTable.GetString66(), dpi, StringTable.GetString67());
        var barcodeLayout = BarcodeLayout.Compute(symbol, options);
        // Converts points to pixels, rounded and never below 1: a 0.72pt module at 300 dpi gives
        // 0.01 inch, which is 3 pixels.
        var modulePixels = Math.Max(1, (int)Math.Round(barcodeLayout.ModuleSize / 72.0 * dpi));
        var quietZone = barcodeLayout.QuietZoneModules;
        var modulesAcross = barcodeLayout.ModulesAcross + (2 * quietZone);
        var modulesDown = barcodeLayout.ModulesDown + (2 * quietZone);
        var width = modulesAcross * modulePixels;
        var symbolHeight = modulesDown * modulePixels;
        var captions = GetCaptions(options);
        // The canvas width comes from the symbol alone, so a caption wider than the symbol is
        // clipped rather than widening the image.
        var above = RenderCaptions(captions, above: true, dpi, width);
        var below = RenderCaptions(captions, above: false, dpi, width);
        var aboveHeight = above.Sum(caption => caption.Extent);
        var belowHeight = below.Sum(caption => caption.Extent);
        var height = aboveHeight + symbolHeight + belowHeight;
        // Every entry starts at 0, the background index, so only dark modules and caption ink need
        // writing.
        var pixels = new byte[(long)width * height];
        // The symbol starts below the captions placed above, which are stacked in list order from
        // the top.
        DrawSymbol(pixels, symbol, quietZone, modulePixels, width, aboveHeight);
        var offset = 0;
        foreach (var caption in above)
        {
            DrawCaption(pixels, width, height, caption, offset);
            offset += caption.Extent;
        }
        offset = aboveHeight + symbolHeight;
        foreach (var caption in below)
        {
            DrawCaption(pixels, width, height, caption, offset);
            offset += caption.Extent;
        }
        var color = options.Background ?? BarcodeColor.White;
        var palette = new (byte Red, byte Green, byte Blue)[2]
        {
            color.ToRgb(),
            options.Foreground.ToRgb()
        };
        // Without a Background, the encoder gets a one-entry transparency table whose alpha for
        // index 0 is 0, so the background becomes transparent and white is only its palette
        // colour.
        byte[] transparency = options.Background == null ? new byte[1] : null;
        return PngEncoder.WriteIndexed(width, height, pixels, palette, transparency, dpi);
    }

    private static IReadOnlyList<BarcodeCaption> GetCaptions(
      BarcodeRenderOptions options)
    {
        // A non-empty Captions list takes precedence, and the single Caption is used only when
        // that list is null or empty.
        var captions = options.Captions;
        if (captions != null && captions.Count > 0)
            return captions;
        var caption = options.Caption;
        return caption != null ? new SingleItemList<BarcodeCaption>(caption) : (IReadOnlyList<BarcodeCaption>)Array.Empty<BarcodeCaption>();
    }

    private static List<CaptionBitmap> RenderCaptions(
      IReadOnlyList<BarcodeCaption> captions,
      bool above,
      double dpi,
      int width)
    {
        var bitmaps = new List<CaptionBitmap>();
        foreach (var caption in captions)
        {
            if ((caption.Placement == BarcodeCaptionPlacement.Above) != above)
                continue;
            var text = caption.Text;
            if (text.Length == 0)
                continue;
            var pixelSize = caption.FontSize / 72.0 * dpi;
            var gap = Math.Max(0, (int)Math.Round(caption.Gap / 72.0 * dpi));
            var glyph = DotMatrixFont.RasterizeText(text, pixelSize);
            // Each caption reserves its gap plus at least one row, even when its text rasterizes
            // to nothing.
            var height = gap + Math.Max(1, glyph.Height);
            bitmaps.Add(new CaptionBitmap(glyph.Width, glyph.Height, glyph.Pixels, height, gap, width));
        }
        return bitmaps;
    }

    private static void DrawSymbol(
      byte[] pixels,
      BarcodeSymbol symbol,
      int quiet,
      int module,
      int width,
      int top)
    {
        for (var y = 0; y < symbol.Height; ++y)
        {
            for (var x = 0; x < symbol.Width; ++x)
            {
                if (symbol.IsDark(x, y))
                {
                    // Each dark module fills a module-by-module pixel square, shifted by the quiet
                    // zone and the caption height: x = 2 with a quiet zone of 4 and 3-pixel
                    // modules starts at column 18.
                    var left = (x + quiet) * module;
                    var upper = top + ((y + quiet) * module);
                    for (var row = upper; row < upper + module; ++row)
                    {
                        var rowStart = (long)row * width;
                        for (var column = left; column < left + module; ++column)
                            pixels[rowStart + column] = 1;
                    }
                }
            }
        }
    }

    private static void DrawCaption(
      byte[] pixels,
      int width,
      int height,
      CaptionBitmap caption,
      int top)
    {
        // Captions that rasterized to nothing reserve their height but draw no ink.
        if (caption.Pixels.Length == 0 || caption.Width <= 0 || caption.Height <= 0)
            return;
        var textTop = top + caption.Gap;
        // The text is centred on the canvas; if it is wider, textLeft goes negative and the bounds
        // checks below clip both edges.
        var textLeft = (width - caption.Width) / 2;
        for (var row = 0; row < caption.Height; ++row)
        {
            var targetRow = textTop + row;
            if (targetRow >= 0 && targetRow < height)
            {
                var sourceStart = row * caption.Width;
                var targetStart = (long)targetRow * width;
                for (var column = 0; column < caption.Width; ++column)
                {
                    // Rasterized pixels are treated as coverage, and only values of 128 or more
                    // become foreground.
                    if (caption.Pixels[sourceStart + column] >= 128)
                    {
                        var targetColumn = textLeft + column;
                        if (targetColumn >= 0 && targetColumn < width)
                            pixels[targetStart + targetColumn] = 1;
                    }
                }
            }
        }
    }

    private readonly record struct CaptionBitmap(int Width, int Height, byte[] Pixels, int Extent, int Gap, int CanvasWidth);
}
