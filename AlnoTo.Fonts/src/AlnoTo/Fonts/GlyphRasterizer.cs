using System;
using System.Collections.Generic;

namespace AlnoTo.Fonts;

/// <summary>Rasterizes an outline-font glyph into an 8-bit anti-aliased coverage bitmap.</summary>
public static partial class GlyphRasterizer
{
    // Vertical supersamples per output pixel row.
    private const int superSamples = 4;

    /// <summary>Rasterizes glyph <paramref name="glyphId"/> of <paramref name="font"/> at <paramref name="pixelSize"/> pixels per em.</summary>
    /// <param name="font">The font to read the glyph from; must contain outline tables (TrueType or CFF) — there is no bitmap strike or raster-image font support here.</param>
    /// <param name="glyphId">The glyph index.</param>
    /// <param name="pixelSize">The target size of the em square, in pixels — for example 12.0 for a 12-pixel-em rendering.</param>
    /// <param name="hinting">Whether to run the font's TrueType hinting programs over the outline before filling it.</param>
    /// <returns>
    /// An empty <see cref="GlyphBitmap"/> (zero width and height) when the glyph has no outline — a space character, for example — or draws nothing at the requested size; otherwise a tight-fit coverage bitmap with
    /// <see cref="GlyphBitmap.Left"/>/<see cref="GlyphBitmap.Top"/> set so a renderer can blit it at the glyph's pen position.
    /// </returns>
    public static GlyphBitmap Rasterize(TrueTypeFont font, int glyphId, double pixelSize, bool hinting = false)
    {
        ArgumentNullException.ThrowIfNull(font);

        // IsFinite rejects NaN and both infinities. The second test rejects zero and negative
        // sizes.
        if (!double.IsFinite(pixelSize) || pixelSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pixelSize), pixelSize, "Pixel size must be a finite number greater than zero.");
        }

        var reader = GlyphBoundsReader.Create(font);
        var sink = new GlyphContourSink();

        if (!reader.TryGetOutline(glyphId, sink) || sink.Contours.Count == 0)
        {
            return EmptyBitmap();
        }

        // Design-unit coordinates -> device pixel coordinates: scale by pixelSize / unitsPerEm and flip the y axis, since font y is up-positive and pixel y is down-positive.
        double scale = pixelSize / font.UnitsPerEm;
        var contours = new List<(double X, double Y)[]>(sink.Contours.Count);

        foreach (IReadOnlyList<(double X, double Y)> contour in sink.Contours)
        {
            var points = new (double X, double Y)[contour.Count];

            for (int i = 0; i < contour.Count; i++)
            {
                points[i] = (contour[i].X * scale, -contour[i].Y * scale);
            }

            contours.Add(points);
        }

        // Bytecode hinting, when requested, mutates these device-pixel coordinates in place, before the bounds get measured.
        if (hinting)
        {
            Hint(font, glyphId, pixelSize, contours);
        }

        double minOfX = double.MaxValue, minOfY = double.MaxValue;
        double maxOfX = double.MinValue, maxOfY = double.MinValue;

        foreach ((double X, double Y)[] points in contours)
        {
            foreach ((double x, double y) in points)
            {
                if (x < minOfX)
                {
                    minOfX = x;
                }

                if (y < minOfY)
                {
                    minOfY = y;
                }

                if (x > maxOfX)
                {
                    maxOfX = x;
                }

                if (y > maxOfY)
                {
                    maxOfY = y;
                }
            }
        }

        // Catches outlines that are flat in one direction. It also catches contours with no points
        // at all, where the sentinels leave max below min.
        if (maxOfX <= minOfX || maxOfY <= minOfY)
        {
            return EmptyBitmap();
        }

        // Floor and ceiling widen the box to whole pixels. For example, x from 0.3 to 5.2 gives
        // left 0 and width 6.
        int left = (int)Math.Floor(minOfX);
        int top = (int)Math.Floor(minOfY);
        int width = (int)Math.Ceiling(maxOfX) - left;
        int height = (int)Math.Ceiling(maxOfY) - top;

        if (width <= 0 || height <= 0)
        {
            return EmptyBitmap();
        }

        byte[] coverage = Fill(contours, width, height, left, top, evenOdd: false);
        // top is in y-down pixel space, while GlyphBitmap.Top counts upward. For example, minOfY
        // -9.4 gives top -10 and Top 10.
        return new GlyphBitmap(width, height, coverage, left, -top);
    }

    // Pulls the glyph's `glyf` instructions plus the font's `fpgm`/`prep`/`cvt ` programs, applies them to the outline's device-pixel coordinates in place, and leaves the outline
    // alone when hinting fails — a partially hinted shape would be worse than the unhinted fallback. There is
    // no CFF hinting interpreter here, so a CFF font always comes back with its outline untouched.
    private static void Hint(TrueTypeFont font, int glyphId, double pixelSize, List<(double X, double Y)[]> imageContours)
    {
        if (!TryGlyfInstructions(font, glyphId, out byte[] glyphInstructions) || glyphInstructions.Length == 0)
        {
            return;
        }

        byte[] fpgm = TableBytes(font, "fpgm");
        byte[] prep = TableBytes(font, "prep");
        byte[] cvtRaw = TableBytes(font, "cvt ");
        double scale = pixelSize / font.UnitsPerEm;

        List<double>? cvt = null;
        // cvt entries are big-endian signed 16-bit values, converted to pixels with the same scale
        // as the outline. An odd trailing byte is dropped.
        if (cvtRaw != null && cvtRaw.Length >= 2)
        {
            cvt = new List<double>(cvtRaw.Length / 2);
            for (int i = 0; i + 1 < cvtRaw.Length; i += 2)
            {
                // The short cast restores the sign: bytes 0xFF, 0xF6 read as -10.
                short raw = (short)((cvtRaw[i] << 8) | cvtRaw[i + 1]);
                cvt.Add(raw * scale);
            }
        }

        // Flatten the outline's coordinates into the hinting input's contour-point-index layout: a closed contour whose last point repeats its first keeps that
        // duplicate out of the hinting input but still mirrors it back after hinting, then the result's coordinates are handed back in the same order.
        var closed = new bool[imageContours.Count];
        var px = new List<double>();
        var py = new List<double>();
        var ends = new List<int>();

        for (int c = 0; c < imageContours.Count; c++)
        {
            (double X, double Y)[] imageContour = imageContours[c];
            // A contour counts as closed only when its first and last points are exactly equal.
            bool isClosed = imageContour.Length > 1 && imageContour[0].X == imageContour[imageContour.Length - 1].X && imageContour[0].Y == imageContour[imageContour.Length - 1].Y;
            closed[c] = isClosed;
            int dedupedCount = isClosed ? imageContour.Length - 1 : imageContour.Length;

            for (int i = 0; i < dedupedCount; i++)
            {
                px.Add(imageContour[i].X);
                py.Add(imageContour[i].Y);
            }

            // ends holds the index of each contour's last point, counted across all contours. For
            // example, contours of 4 and 3 points give 3 and 6.
            ends.Add(px.Count - 1);
        }

        // The hinting programs get the pixel size rounded to a whole number, while the cvt and
        // outline use the unrounded scale.
        var result = TrueTypeHinting.Hint(fpgm, prep, glyphInstructions, px, py, ends, cvt, (int)Math.Round(pixelSize));

        // Nothing has been written back yet, so a failure leaves the outline exactly as it was.
        if (!result.Ok)
        {
            return;
        }

        int index = 0;
        for (int c = 0; c < imageContours.Count; c++)
        {
            (double X, double Y)[] imageContour = imageContours[c];
            int dedupedCount = closed[c] ? imageContour.Length - 1 : imageContour.Length;

            for (int i = 0; i < dedupedCount; i++)
            {
                imageContour[i] = (result.X[index], result.Y[index]);
                index++;
            }

            if (closed[c])
            {
                // Restores the duplicate closing point so it still matches the hinted first point
                // exactly. Fill's wrap-around edge then stays zero-length.
                imageContour[imageContour.Length - 1] = imageContour[0];
            }
        }
    }

    // Pulls one glyph's raw `glyf` instructions: the glyph record's location, then its header (number of contours, then the four bounding-box words), a 10-byte header
    // total, then that many contours' uint16 endpoint indices, then the instruction-length uint16 and that many instruction bytes. Returns false (no instruction bytes)
    // for anything without usable TrueType-outline bytes — a CFF font, a composite glyph or a malformed record — so the caller falls back to its unhinted path.
    private static bool TryGlyfInstructions(TrueTypeFont font, int glyphId, out byte[] instructions)
    {
        instructions = System.Array.Empty<byte>();

        // Fewer than 10 bytes cannot hold the glyph header.
        if (!font.TryGlyphLocation(glyphId, out int offset, out int length) || length < 10)
        {
            return false;
        }

        ReadOnlySpan<byte> data = font.Bytes.Span;

        if (offset < 0 || offset + 10 > data.Length)
        {
            return false;
        }

        // A negative contour count marks a composite glyph, whose record is laid out differently,
        // so it is not parsed here.
        short numberOfContours = (short)((data[offset] << 8) | data[offset + 1]);

        if (numberOfContours < 0)
        {
            return false;
        }

        int recordEnd = offset + length;
        // Example: 3 contours put the instruction length at offset + 10 + 6 = offset + 16.
        int instructionLengthOffset = offset + 10 + (2 * numberOfContours);

        if (instructionLengthOffset + 2 > recordEnd)
        {
            return false;
        }

        int instructionLength = (data[instructionLengthOffset] << 8) | data[instructionLengthOffset + 1];
        instructionLengthOffset += 2;

        if (instructionLength < 0 || instructionLengthOffset + instructionLength > recordEnd)
        {
            return false;
        }

        instructions = data.Slice(instructionLengthOffset, instructionLength).ToArray();
        return true;
    }

    /// <summary>
    /// Returns null when the table is absent, empty or runs past the font data. Tags are four
    /// bytes, which is why "cvt " carries a trailing space.
    /// </summary>
    private static byte[] TableBytes(TrueTypeFont font, string tag)
    {
        if (!font.TryGetTable(tag, out int offset, out int length) || length <= 0)
        {
            return null;
        }

        ReadOnlySpan<byte> data = font.Bytes.Span;

        if (offset < 0 || offset + length > data.Length)
        {
            return null;
        }

        return data.Slice(offset, length).ToArray();
    }

    private static GlyphBitmap EmptyBitmap() => new GlyphBitmap(0, 0, Array.Empty<byte>(), 0, 0);
}
