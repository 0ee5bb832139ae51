using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Barcode;

/// <summary>
/// Reads <b>linear</b> barcodes from a normal photo with no upright rectangle assumption: it scans
/// each row over a set of small rotation angles (Sauvola threshold, <see cref="EanRowDecoder"/>),
/// so a label held with a slight tilt still reads.
/// </summary>
public static class Barcode1DPhotoReader
{
    /// <summary>
    /// Rotation angles tried in order: small tilts up to 40 degrees, each also turned by 180 degrees.
    /// </summary>
    private static readonly double[] Angles = BuildAngles();

    /// <summary>Rotation angles tried when collecting every barcode in the image.</summary>
    private static readonly double[] MultiAngles = [0.0, 4.0, -4.0, 8.0, -8.0, 12.0, -12.0, 16.0, -16.0];

    /// <summary>Builds the tilt angles, followed by the same angles turned by 180 degrees.</summary>
    private static double[] BuildAngles()
    {
        // There are thirteen tilts. Each reappears with 180 added after all the plain tilts, so
        // index 1 is 6.0 and index 14 is 186.0. Every upright attempt therefore runs before any
        // upside-down one.
        double[] positive = [0.0, 6.0, -6.0, 12.0, -12.0, 18.0, -18.0, 24.0, -24.0, 30.0, -30.0, 40.0, -40.0];
        double[] angles = new double[positive.Length * 2];
        for (int index = 0; index < positive.Length; index++)
        {
            angles[index] = positive[index];
            angles[index + positive.Length] = positive[index] + 180.0;
        }
        return angles;
    }

    /// <summary>
    /// Tries to read an EAN-13 / EAN-8 from <paramref name="gray"/>, an 8-bit grayscale image.
    /// </summary>
    /// <param name="gray">Width * height luminance bytes.</param>
    /// <param name="width">Image width in pixels.</param>
    /// <param name="height">Image height in pixels.</param>
    /// <param name="symbology">The matched symbology (<c>"EAN-13"</c> or <c>"EAN-8"</c>) when found.</param>
    /// <param name="text">The decoded device string when found.</param>
    /// <returns><c>true</c> when a barcode was decoded.</returns>
    public static bool TryRead(byte[] gray, int width, int height, out string? symbology, out string? text)
    {
        symbology = null;
        text = null;
        // Bytes beyond width * height are ignored. A short or missing buffer returns false instead
        // of throwing.
        if (gray == null || width <= 0 || height <= 0 || gray.Length < width * height)
        {
            return false;
        }
        // Angles are tried in order, and the first one whose scan yields a winner ends the search;
        // later angles are never scanned.
        foreach (double angle in Angles)
        {
            byte[] mat;
            int w, h;
            if (angle == 0.0)
            {
                // At angle 0 the caller's array is scanned directly, with no copy.
                mat = gray; w = width; h = height;
            }
            else
            {
                (byte[] rotated, int rw, int rh) = Rotate(gray, width, height, angle);
                mat = rotated; w = rw; h = rh;
            }
            string? result = ScanBinary(mat, w, h);
            if (result != null)
            {
                // ScanBinary returns only 8- or 13-digit text, so length alone picks the name.
                symbology = result.Length == 8 ? "EAN-8" : "EAN-13";
                text = result;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reads <b>every</b> distinct EAN-13 / EAN-8 visible in the image, across all rows and a set
    /// of small rotations (unlike <see cref="TryRead"/> which returns a single one).
    /// </summary>
    /// <param name="gray">Width * height luminance bytes.</param>
    /// <param name="width">Image width in pixels.</param>
    /// <param name="height">Image height in pixels.</param>
    /// <returns>Each distinct <c>(Symbology, Text)</c>; empty when nothing was decoded.</returns>
    public static IReadOnlyList<(string Symbology, string Text)> TryReadAll(byte[] gray, int width, int height)
    {
        if (gray == null || width <= 0 || height <= 0 || gray.Length < width * height)
        {
            return Array.Empty<(string, string)>();
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Only small tilts are tried here, with no 180-degree turn. The set keeps each text once,
        // however many angles read it.
        foreach (double angle in MultiAngles)
        {
            byte[] mat;
            int w, h;
            if (angle == 0.0)
            {
                mat = gray; w = width; h = height;
            }
            else
            {
                (byte[] rotated, int rw, int rh) = Rotate(gray, width, height, angle);
                mat = rotated; w = rw; h = rh;
            }
            foreach (string value in ScanBinaryAll(mat, w, h))
            {
                seen.Add(value);
            }
        }
        // Results follow the set's enumeration order, and the symbology comes from the length
        // alone.
        return [.. seen.Select(text => (text.Length == 8 ? "EAN-8" : "EAN-13", text))];
    }

    /// <summary>
    /// Like <see cref="TryReadAll"/>, but also reports each barcode's location in the
    /// <i>original</i> image for cropping: <c>(symbologyName, text, x, y, w, h)</c>. Crops carry a
    /// little padding (digits above and below the bars, quiet zone left and right).
    /// </summary>
    public static IReadOnlyList<(string Symbology, string Text, int X, int Y, int W, int H)> TryReadAllWithBoxes(
        byte[] gray, int width, int height)
    {
        if (gray == null || width <= 0 || height <= 0 || gray.Length < width * height)
        {
            return Array.Empty<(string, string, int, int, int, int)>();
        }
        Dictionary<string, (int top, int bottom, int left, int right, int votes)> bars = CollectBoxes(gray, width, height);
        var results = new List<(string, string, int, int, int, int)>();
        foreach ((string text, (int top, int bottom, int left, int right, int votes)) in bars)
        {
            // 13 digits need 2 rows and 8 digits need 12; codes of any other length never pass.
            bool valid = (text.Length == 13 && votes >= 2) || (text.Length == 8 && votes >= 12);
            if (!valid)
            {
                continue;
            }
            int barHeight = bars[text].bottom - bars[text].top;
            int padX = Math.Max(6, barHeight / 2 + barHeight / 4);
            int padY = Math.Max(6, (bars[text].right - bars[text].left) / 20);
            int y = Math.Max(0, bars[text].left - padY);
            int x = Math.Max(0, bars[text].top - padX);
            int cropW = Math.Min(width - y, (bars[text].right - bars[text].left) + 2 * padY);
            int cropH = Math.Min(height - x, barHeight + 2 * padX);
            results.Add((text.Length == 8 ? "EAN-8" : "EAN-13", text, y, x, cropW, cropH));
        }
        return results;
    }

    /// <summary>
    /// Like <see cref="TryReadAllWithBoxes"/>, but each barcode is rotated by its own stored
    /// angle and its tight cropped bitmap is returned as straightened grayscale bytes along with
    /// its size.
    /// </summary>
    public static IReadOnlyList<(string Symbology, string Text, int X, int Y, int W, int H, byte[] Crop, (int Width, int Height) CropSize)> TryReadAllWithCrops(
        byte[] gray, int width, int height)
    {
        if (gray == null || width <= 0 || height <= 0 || gray.Length < width * height)
        {
            return Array.Empty<(string, string, int, int, int, int, byte[], (int, int))>();
        }
        // Collect every distinct valid detection, preferring the one with the most row votes
        // across the loop.
        var bestByCode = new Dictionary<string, (double angle, int top, int bottom, int left, int right, int votes)>(StringComparer.Ordinal);
        foreach (double angle in Angles)
        {
            byte[] mat;
            int w, h;
            if (angle == 0.0)
            {
                mat = gray; w = width; h = height;
            }
            else
            {
                (byte[] rotated, int rw, int rh) = Rotate(gray, width, height, angle);
                mat = rotated; w = rw; h = rh;
            }
            foreach ((string text, (int top, int bottom, int left, int right, int votes)) in CollectBoxes(mat, w, h))
            {
                bool valid = (text.Length == 13 && votes >= 2) || (text.Length == 8 && votes >= 12);
                if (!valid)
                {
                    continue;
                }
                // The comparison is strictly greater, so on equal votes the earlier angle in
                // Angles wins. That puts upright and small tilts ahead of their 180-degree turns.
                if (!bestByCode.TryGetValue(text, out var existing) || votes > existing.votes)
                {
                    bestByCode[text] = (angle, top, bottom, left, right, votes);
                }
            }
        }
        // Dedup near-identical detections — the same physical barcode can be found at multiple
        // angles, each giving a slightly different crop.
        var ordered = bestByCode
            .Select(kv =>
            {
                // left and right are columns and top and bottom are rows, so this is the column
                // midpoint; it is passed below as the x argument.
                double centerY = (kv.Value.left + kv.Value.right) / 2.0;
                double centerX = (kv.Value.top + kv.Value.bottom) / 2.0;
                (double origX, double origY) = RotatedToOriginal(centerY, centerX, kv.Value.angle, width, height);
                // Centres are compared in original-image coordinates, because detections from
                // different angles live in differently sized rotated images. Run is the decoded
                // horizontal span and sets the dedup radius.
                return (Text: kv.Key, Value: kv.Value, OrigX: origX, OrigY: origY, Run: kv.Value.right - kv.Value.left);
            })
            .OrderByDescending(t => t.Value.votes)
            .ToList();

        var results = new List<(string, string, int, int, int, int, byte[], (int, int))>();
        var keptCenters = new List<(double X, double Y, double Threshold)>();
        foreach (var item in ordered)
        {
            // Candidates arrive in falling vote order, so a weaker detection inside a kept
            // barcode's radius is dropped. The radius tested is the kept barcode's, not the
            // candidate's.
            bool duplicate = keptCenters.Exists(k =>
            {
                double dx = k.X - item.OrigX;
                double dy = k.Y - item.OrigY;
                return (dx * dx + dy * dy) < (k.Threshold * k.Threshold);
            });
            if (duplicate)
            {
                continue;
            }

            // Re-rotate the same source by this barcode's own angle, then crop the raw gray.
            (double angle, int top, int bottom, int left, int right, int votes) = item.Value;
            byte[] mat;
            int w, h;
            if (angle == 0.0)
            {
                mat = gray; w = width; h = height;
            }
            else
            {
                (byte[] rotated, int rw, int rh) = Rotate(gray, width, height, angle);
                mat = rotated; w = rw; h = rh;
            }
            int barcodeHeight = bottom - top;
            int barcodeWidth = right - left;
            // Worked crop: a barcode 200 px wide and 40 px tall gives padX = max(24, 25) = 25,
            // padY = max(40, 50) = 50, and cropTop = max(10, 5) = 10 rows above and below.
            int padX = Math.Max(24, barcodeWidth / 8);
            int padY = Math.Max(barcodeHeight, barcodeWidth / 4);
            int cropTop = Math.Max(10, (padY - barcodeHeight) / 2);
            // Clamping keeps x1..x2 and y1..y2 inside the rotated image, so each row copy below
            // stays in bounds.
            int x1 = Math.Max(0, left - padX);
            int y1 = Math.Max(0, top - cropTop);
            int x2 = Math.Min(w - 1, right + padX);
            int y2 = Math.Min(h - 1, bottom + cropTop);
            int cw = x2 - x1 + 1;
            int ch = y2 - y1 + 1;
            // This guard skips a detection whose clamped crop has no area.
            if (cw <= 0 || ch <= 0)
            {
                continue;
            }
            var crop = new byte[cw * ch];
            for (int row = 0; row < ch; row++)
            {
                // The crop is taken from the rotated image, so it comes out straightened, while
                // the reported box is mapped back into the original.
                Array.Copy(mat, (y1 + row) * w + x1, crop, row * cw, cw);
            }
            (int origX, int origY, int origW, int origH) = OriginalBoundingBox(x1, y1, x2, y2, angle, width, height);
            results.Add((item.Text.Length == 8 ? "EAN-8" : "EAN-13", item.Text, origX, origY, origW, origH, crop, (cw, ch)));
            // Match dedup radius to this barcode's own size — a tilted barcode's top and bottom
            // rows land tens of pixels apart in rotated space, so a fixed radius would
            // un-dedupe a single barcode found at several angles.
            keptCenters.Add((item.OrigX, item.OrigY, Math.Max(24.0, item.Run * 0.5)));
        }
        return results;
    }

    /// <summary>
    /// Finds a rotation angle at which a barcode in <paramref name="gray"/> decodes, and returns
    /// the image rotated by that angle.
    /// </summary>
    /// <param name="gray">The original grayscale bitmap.</param>
    /// <param name="width">Image width.</param>
    /// <param name="height">Image height.</param>
    /// <param name="aligned">The axis-aligned version, or <paramref name="gray"/> if none found.</param>
    /// <param name="alignedWidth">Width of <paramref name="aligned"/>; unchanged when not found.</param>
    /// <param name="alignedHeight">Height of <paramref name="aligned"/>; unchanged when not found.</param>
    /// <returns><c>true</c> when a matching angle was found.</returns>
    public static bool TryDeskew(
        byte[] gray, int width, int height, out byte[] aligned, out int alignedWidth, out int alignedHeight)
    {
        ArgumentNullException.ThrowIfNull(gray);
        foreach (double angle in Angles)
        {
            byte[] mat;
            int w, h;
            if (angle != 0.0)
            {
                (byte[] rotated, int rw, int rh) = Rotate(gray, width, height, angle);
                mat = rotated; w = rw; h = rh;
            }
            else
            {
                mat = gray; w = width; h = height;
            }
            // A hit from either the EAN scan or the linear scan counts, so the angle returned is
            // the first at which either finds a code.
            bool found = ScanBinary(mat, w, h) != null || ScanLinear(mat, w, h) != null;
            if (found)
            {
                aligned = mat; alignedWidth = w; alignedHeight = h;
                return true;
            }
        }
        // On failure the outputs refer to the input array itself, not a copy.
        aligned = gray; alignedWidth = width; alignedHeight = height;
        return false;
    }

    /// <summary>
    /// Maps a point in the <see cref="Rotate"/>-rotated image back into the original image,
    /// inverting the rotation about the original's centre.
    /// </summary>
    private static (double X, double Y) RotatedToOriginal(double rx, double ry, double angle, int width, int height)
    {
        if (angle == 0.0)
        {
            return (rx, ry);
        }
        double radians = angle * Math.PI / 180.0;
        double cosA = Math.Cos(radians);
        double sinA = Math.Sin(radians);
        // These sizes must be computed exactly as in Rotate (ceiling, then at least 1). Otherwise
        // the rotated centre used below would drift from the one the rotated image was built
        // around.
        int cw = Math.Max(1, (int)Math.Ceiling(Math.Abs(width * cosA) + Math.Abs(height * sinA)));
        int ch = Math.Max(1, (int)Math.Ceiling(Math.Abs(width * sinA) + Math.Abs(height * cosA)));
        double tx = rx - cw / 2.0;
        double ty = ry - ch / 2.0;
        // This is the same inverse mapping as Rotate, but without rounding, so sub-pixel positions
        // survive. The rotated centre (cw / 2, ch / 2) maps to the original centre (width / 2,
        // height / 2).
        return (tx * cosA + ty * sinA + width / 2.0, -tx * sinA + ty * cosA + height / 2.0);
    }

    /// <summary>
    /// Axis-aligned bounding box, in the original image, of the rotated rectangle spanned by
    /// <c>[x0..x1] x [y0..y1]</c>, with <paramref name="angle"/> as the rotation used by
    /// <see cref="Rotate"/>.
    /// </summary>
    private static (int X, int Y, int W, int H) OriginalBoundingBox(
        int x0, int y0, int x1, int y1, double angle, int width, int height)
    {
        (int X, int Y)[] corners = [(x0, y0), (x1, y0), (x0, y1), (x1, y1)];
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach ((int cx, int cy) in corners)
        {
            (double ox, double oy) = RotatedToOriginal(cx, cy, angle, width, height);
            minX = Math.Min(minX, ox);
            minY = Math.Min(minY, oy);
            maxX = Math.Max(maxX, ox);
            maxY = Math.Max(maxY, oy);
        }
        // The box is clamped to start inside the image, with width and height at least 1 and never
        // past the edge.
        int left = Math.Clamp((int)Math.Floor(minX), 0, width - 1);
        int top = Math.Clamp((int)Math.Floor(minY), 0, height - 1);
        return (left, top,
            Math.Clamp((int)Math.Ceiling(maxX) - left, 1, width - left),
            Math.Clamp((int)Math.Ceiling(maxY) - top, 1, height - top));
    }

    /// <summary>
    /// Finds every distinct EAN and its location in the image — same threshold and per-row scan
    /// as <see cref="CollectCounts"/>, but also tracks each barcode's vertical run and the widest
    /// horizontal span its rows decode over, in one pass.
    /// </summary>
    private static Dictionary<string, (int top, int bottom, int left, int right, int votes)> CollectBoxes(
        byte[] gray, int width, int height)
    {
        bool[] dark = Sauvola(gray, width, height, window: 25, k: 0.34);
        var runs = new Dictionary<string, (int top, int bottom, int count)>(StringComparer.Ordinal);
        var widest = new Dictionary<string, (int left, int right)>(StringComparer.Ordinal);
        var widestSubpixel = new Dictionary<string, (int left, int right)>(StringComparer.Ordinal);
        var row = new bool[width];
        for (int y = 0; y < height; y++)
        {
            int offset = y * width;
            for (int x = 0; x < width; x++)
            {
                row[x] = dark[offset + x];
            }
            // This follows the same two-pass order as CollectCounts, so each row yields at most
            // one decode.
            bool thresholded = EanRowDecoder.TryDecode(row, out string? text, out int left, out int right)
                && text != null;
            if (!thresholded)
            {
                // Pass 2: sub-pixel decode of the raw gray row, for rows the Sauvola
                // threshold could not resolve.
                bool subpixel = EanRowDecoder.TryDecodeSubpixel(gray.AsSpan(offset, width), out text, out left, out right)
                    && text != null;
                if (!subpixel)
                {
                    continue;
                }
            }
            string finalText = text!;
            if (runs.TryGetValue(finalText, out var existing))
            {
                runs[finalText] = (Math.Min(existing.top, y), Math.Max(existing.bottom, y), existing.count + 1);
            }
            else
            {
                runs[finalText] = (y, y, 1);
            }
            // Spans from Sauvola rows take precedence: a code's sub-pixel span is used only when
            // no thresholded row decoded it. Votes count rows from both passes.
            var track = thresholded ? widest : widestSubpixel;
            track[finalText] = track.TryGetValue(finalText, out var current)
                ? (Math.Min(current.left, left), Math.Max(current.right, right))
                : (left, right);
        }
        var results = new Dictionary<string, (int top, int bottom, int left, int right, int votes)>(StringComparer.Ordinal);
        foreach ((string text, (int top, int bottom, int count)) in runs)
        {
            // Every text in runs was added to one of the two span dictionaries, so the fallback
            // lookup always finds it.
            if (!widest.TryGetValue(text, out var row2))
            {
                (row2.left, row2.right) = widestSubpixel[text];
            }
            results[text] = (top, bottom, row2.left, row2.right, count);
        }
        return results;
    }

    /// <summary>
    /// Scans every row at every rotation angle (<see cref="Angles"/>) and returns the most
    /// frequently decoded linear-barcode payload of the first angle that yields one.
    /// </summary>
    /// <param name="gray">The image, as 8-bit grayscale.</param>
    /// <param name="width">Image width.</param>
    /// <param name="height">Image height.</param>
    /// <param name="symbology">The matched symbology name when found.</param>
    /// <param name="text">The decoded payload when found.</param>
    /// <returns><c>true</c> when a barcode was found.</returns>
    public static bool TryReadLinear(byte[] gray, int width, int height, out string? symbology, out string? text)
    {
        symbology = null;
        text = null;
        if (gray == null || width <= 0 || height <= 0 || gray.Length < width * height)
        {
            return false;
        }
        foreach (double angle in Angles)
        {
            byte[] mat;
            int w, h;
            if (angle == 0.0)
            {
                mat = gray; w = width; h = height;
            }
            else
            {
                (byte[] rotated, int rw, int rh) = Rotate(gray, width, height, angle);
                mat = rotated; w = rw; h = rh;
            }
            (string Symbology, string Text)? result = ScanLinear(mat, w, h);
            if (result != null)
            {
                (symbology, text) = result.Value;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tallies every linear barcode decoded across every row of <paramref name="gray"/>,
    /// each row decoded by <see cref="DecodeLinearFromGray"/>. A real linear code spans many
    /// consecutive rows, so a decode seen on too few rows is treated as noise and dropped.
    /// Picks the linear-barcode payload most often decoded across its own rows.
    /// </summary>
    private static (string Symbology, string Text)? ScanLinear(byte[] gray, int width, int height)
    {
        // Each row adds at most one vote, for the first symbology that decodes it.
        var counts = new Dictionary<(string Symbology, string Text), int>();
        for (int y = 0; y < height; y++)
        {
            (string Symbology, string Text)? found = DecodeLinearFromGray(gray.AsSpan(y * width, width));
            if (found != null)
            {
                counts[found.Value] = counts.TryGetValue(found.Value, out int c) ? c + 1 : 1;
            }
        }
        (string Symbology, string Text)? winner = null;
        int winnerVotes = 0;
        // Minimum row votes to trust a read: 2 for Code128, Code93 and both DataBar variants,
        // 3 for every other symbology.
        foreach (var (key, votes) in counts)
        {
            bool continuous = key.Symbology == "Code128" || key.Symbology == "Code93"
                || key.Symbology == "GS1DataBar" || key.Symbology == "GS1DataBarLimited";
            int minVotes = continuous ? 2 : 3;
            // The comparison is strictly greater, so among equal vote counts the entry enumerated
            // first wins.
            if (votes >= minVotes && votes > winnerVotes)
            {
                winner = key;
                winnerVotes = votes;
            }
        }
        return winner;
    }

    /// <summary>
    /// Decodes one luminance row into a `(Symbology, Text)` pair, trying the five linear
    /// symbologies in turn (Code128, Code93, Code39, ITF, Codabar) before GS1 DataBar.
    /// </summary>
    private static (string Symbology, string Text)? DecodeLinearFromGray(ReadOnlySpan<byte> grayRow)
    {
        bool[]? modules = NormalizeToModulesSubpixel(grayRow);
        if (modules == null)
        {
            return null;
        }
        // The first reader to succeed wins, so a row that several readers accept is reported under
        // the earliest one in this order. DataBar is tried last.
        if (Code128Reader.TryDecode(modules, out string? code128Text) && code128Text != null)
        {
            return ("Code128", code128Text);
        }
        if (Code93Reader.TryDecode(modules, out string? code93Text) && code93Text != null)
        {
            return ("Code93", code93Text);
        }
        if (Code39Reader.TryDecode(modules, out string? code39Text) && code39Text != null)
        {
            return ("Code39", code39Text);
        }
        if (ItfReader.TryDecode(modules, out string? itfText) && itfText != null)
        {
            return ("ITF", itfText);
        }
        if (CodabarReader.TryDecode(modules, out string? codabarText) && codabarText != null)
        {
            return ("Codabar", codabarText);
        }
        return DecodeDataBar(modules);
    }

    /// <summary>
    /// Decodes a single normalised row as GS1 DataBar Omnidirectional or DataBar Limited, trying
    /// each offset where a run of set modules begins.
    /// </summary>
    /// <param name="modules">A single normalised 1-D row.</param>
    private static (string Symbology, string Text)? DecodeDataBar(bool[] modules)
    {
        for (int offset = 0; offset < modules.Length; offset++)
        {
            if (!modules[offset] || (offset > 0 && modules[offset - 1]))
            {
                continue;
            }

            // A window starts only where a set module follows an unset one, or at the row start.
            // It is copied one slot in, leaving index 0 unset.
            if (offset + 95 <= modules.Length)
            {
                var full = new bool[96];
                Array.Copy(modules, offset, full, 1, 95);
                if (Gs1DataBarReader.TryDecodeOmnidirectional(full, out string? rssText) && rssText != null)
                {
                    return ("GS1DataBar", rssText);
                }
            }

            if (offset + 73 <= modules.Length)
            {
                // The Limited buffer is six slots longer than the copied window: index 0 and the
                // last five slots stay unset.
                var ltd = new bool[79];
                Array.Copy(modules, offset, ltd, 1, 73);
                if (Gs1DataBarReader.TryDecodeLimited(ltd, out string? ltdText) && ltdText != null)
                {
                    return ("GS1DataBarLimited", ltdText);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Turns a luminance row into module values: sub-pixel crossings of the row's mid-level are
    /// found, and each run between them is expanded to its width divided by the narrowest run.
    /// </summary>
    /// <param name="grayRow">A single row of luminance bytes.</param>
    private static bool[]? NormalizeToModulesSubpixel(ReadOnlySpan<byte> grayRow)
    {
        if (grayRow.Length < 8)
        {
            return null;
        }
        byte minV = 255;
        byte maxV = 0;
        foreach (byte value in grayRow)
        {
            minV = Math.Min(minV, value);
            maxV = Math.Max(maxV, value);
        }
        // Rows with fewer than 20 levels between the darkest and lightest pixel are rejected.
        if (maxV - minV < 20)
        {
            return null;
        }
        // The threshold is the row's mid-level: min 40 and max 220 give 130.
        double threshold = (minV + maxV) / 2.0;
        var gray = new double[grayRow.Length];
        for (int index = 0; index < grayRow.Length; index++)
        {
            gray[index] = grayRow[index];
        }
        // Fewer than four crossings give too few runs to form bars.
        IReadOnlyList<double> crossings = SubpixelEdges.FindCrossings(gray, threshold);
        if (crossings.Count < 4)
        {
            return null;
        }

        double[] widths = SubpixelEdges.Widths(crossings);
        // Widths of zero or below are skipped when finding the narrowest run.
        double narrowest = double.MaxValue;
        foreach (double width in widths)
        {
            if (width > 0 && width < narrowest)
            {
                narrowest = width;
            }
        }
        if (!double.IsFinite(narrowest) || narrowest <= 0.0)
        {
            return null;
        }

        var modules = new List<bool>(widths.Length * 3);
        // In this row representation true marks a light run. The first run's colour is read from
        // the first pixel, and the colour then alternates run by run.
        bool isLight = gray[0] >= threshold;
        foreach (double width in widths)
        {
            // Each run becomes a whole number of modules relative to the narrowest run. For
            // example, with narrowest 2.4 px, a 7.1 px run gives round(2.96) = 3. A run over 100
            // modules rejects the whole row.
            int count = (int)Math.Round(width / narrowest);
            if (count < 1 || count > 100)
            {
                return null;
            }
            for (int index = 0; index < count; index++)
            {
                modules.Add(isLight);
            }
            isLight = !isLight;
        }
        // Need a reasonable run of modules for the row decoders to bite.
        if (modules.Count < 8)
        {
            return null;
        }

        return modules.ToArray();
    }

    /// <summary>
    /// Scans every row of <paramref name="gray"/> and returns the most frequently decoded
    /// barcode, or <c>null</c> when nothing was resolved. Converts the image to a
    /// locally thresholded binary and runs <see cref="EanRowDecoder"/> across each row.
    /// </summary>
    /// <param name="gray">Width * height luminance bytes.</param>
    /// <param name="width">Image width in pixels.</param>
    /// <param name="height">Image height in pixels.</param>
    /// <returns>The 13- or 8-digit text, or <c>null</c> when none was found.</returns>
    public static string? ScanBinary(byte[] gray, int width, int height)
    {
        Dictionary<string, int> counts = CollectCounts(gray, width, height);
        if (counts.Count == 0)
        {
            return null;
        }
        // A 13-digit code needs at least 4 rows. An 8-digit code is considered only when no
        // 13-digit code qualifies, and it needs at least 8 rows.
        string? bestThirteen = Winner(counts, 13, 4);
        if (bestThirteen != null)
        {
            return bestThirteen;
        }
        return Winner(counts, 8, 8);
    }

    /// <summary>
    /// Tallies every barcode decoded across <b>all</b> rows of the image, thresholded with
    /// Sauvola, falling back to a sub-pixel decode of the raw row.
    /// Returns {decode string -> row count}; the caller picks the dominant one.
    /// </summary>
    private static Dictionary<string, int> CollectCounts(byte[] gray, int width, int height)
    {
        bool[] dark = Sauvola(gray, width, height, window: 25, k: 0.34);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var row = new bool[width];
        for (int y = 0; y < height; y++)
        {
            int offset = y * width;
            for (int x = 0; x < width; x++)
            {
                row[x] = dark[offset + x];
            }
            // The sub-pixel decode runs only when the thresholded row fails, so each row adds at
            // most one vote.
            if (EanRowDecoder.TryDecode(row, out string? text) && text != null)
            {
                counts[text] = counts.TryGetValue(text, out int c) ? c + 1 : 1;
                continue;
            }
            // Pass 2: sub-pixel decode of the raw gray row, for rows the Sauvola
            // threshold could not resolve.
            if (EanRowDecoder.TryDecodeSubpixel(gray.AsSpan(offset, width), out string? subpixelText)
                && subpixelText != null)
            {
                counts[subpixelText] = counts.TryGetValue(subpixelText, out int c) ? c + 1 : 1;
            }
        }
        return counts;
    }

    /// <summary>
    /// Returns <b>every</b> distinct EAN decoded across <b>all</b> rows of the image,
    /// instead of just the single most-voted one.
    /// </summary>
    private static List<string> ScanBinaryAll(byte[] gray, int width, int height)
    {
        Dictionary<string, int> counts = CollectCounts(gray, width, height);
        var results = new List<string>();
        foreach ((string text, int votes) in counts)
        {
            // EAN-13 needs 2 rows and EAN-8 needs 12. Text of any other length is dropped.
            bool valid = (text.Length == 13 && votes >= 2) || (text.Length == 8 && votes >= 12);
            if (valid)
            {
                results.Add(text);
            }
        }
        return results;
    }

    /// <summary>
    /// Picks the decode of the wanted <paramref name="length"/> ( 13 or 8 ) with the most
    /// row votes, gated by a per-length floor.
    /// </summary>
    /// <param name="counts">The tally collected by <see cref="CollectCounts"/>.</param>
    /// <param name="length">13 (EAN-13) or 8 (EAN-8).</param>
    /// <param name="minVotes">The smallest row count that counts as real signal.</param>
    private static string? Winner(Dictionary<string, int> counts, int length, int minVotes)
    {
        string? best = null;
        int bestVotes = 0;
        foreach ((string text, int votes) in counts)
        {
            // The comparison is strict, so among equal vote counts the entry met first in the
            // dictionary's enumeration is kept.
            if (text.Length != length || votes < minVotes || votes <= bestVotes)
            {
                continue;
            }
            best = text;
            bestVotes = votes;
        }
        return best;
    }

    /// <summary>
    /// Sauvola adaptive local thresholding: a pixel is dark if it is darker than its
    /// surrounding-window mean, scaled down by local variability:
    /// <c>threshold = mean * (1 + k * (stddev / R - 1))</c>. Each pixel's threshold
    /// comes from an independent window, so an exposure gradient is reduced to local
    /// contrast rather than raw brightness. Window sums come from two integral images.
    /// </summary>
    /// <param name="gray">Width * height luminance bytes.</param>
    /// <param name="window">The window side.</param>
    /// <param name="k">The Sauvola sensitivity constant.</param>
    private static bool[] Sauvola(byte[] gray, int width, int height, int window, double k)
    {
        int total = width * height;
        // Integral images of the value and its squared value.
        var sum = new long[(width + 1) * (height + 1)];
        var sumSq = new long[(width + 1) * (height + 1)];
        int stride = width + 1;
        for (int y = 0; y < height; y++)
        {
            long rowSum = 0;
            long rowSumSq = 0;
            for (int x = 0; x < width; x++)
            {
                long g = gray[y * width + x];
                rowSum += g;
                rowSumSq += g * g;
                sum[(y + 1) * stride + x + 1] = sum[y * stride + x + 1] + rowSum;
                sumSq[(y + 1) * stride + x + 1] = sumSq[y * stride + x + 1] + rowSumSq;
            }
        }
        int half = window / 2;
        var dark = new bool[total];
        for (int y = 0; y < height; y++)
        {
            // The window is clipped at the borders and count uses the clipped size, so edge pixels
            // average over fewer samples.
            int y0 = Math.Max(0, y - half);
            int y1 = Math.Min(height - 1, y + half);
            for (int x = 0; x < width; x++)
            {
                int x0 = Math.Max(0, x - half);
                int x1 = Math.Min(width - 1, x + half);
                long count = (long)(y1 - y0 + 1) * (x1 - x0 + 1);
                long s = sum[(y1 + 1) * stride + x1 + 1] - sum[y0 * stride + x1 + 1]
                    - sum[(y1 + 1) * stride + x0] + sum[y0 * stride + x0];
                long q = sumSq[(y1 + 1) * stride + x1 + 1] - sumSq[y0 * stride + x1 + 1]
                    - sumSq[(y1 + 1) * stride + x0] + sumSq[y0 * stride + x0];
                double mean = (double)s / count;
                double variance = (double)q / count - mean * mean;
                // Rounding can make the variance slightly negative; that case is treated as zero.
                double stddev = variance > 0 ? Math.Sqrt(variance) : 0;
                // Sauvola threshold with a dynamic range of 128. With k = 0.34, a flat patch of
                // mean 200 and stddev 0 gets threshold 200 * 0.66 = 132, so plain paper stays
                // light. At stddev 128 the threshold equals the mean.
                double threshold = mean * (1 + k * (stddev / 128 - 1));
                dark[y * width + x] = gray[y * width + x] < threshold;
            }
        }
        return dark;
    }

    /// <summary>
    /// Rotates the image by <paramref name="degrees"/>, returning the new image and its size
    /// via inverse mapping into the bounding box, filling background white.
    /// </summary>
    /// <param name="gray">The original bytes.</param>
    /// <param name="width">Original width.</param>
    /// <param name="height">Original height.</param>
    /// <param name="degrees">Rotation angle in degrees.</param>
    private static (byte[] Mat, int Width, int Height) Rotate(byte[] gray, int width, int height, double degrees)
    {
        double radians = degrees * Math.PI / 180.0;
        double cosA = Math.Cos(radians);
        double sinA = Math.Sin(radians);
        // The output grows to hold the whole rotated image: 100 x 50 at 6 degrees becomes 105 x
        // 61.
        int cw = (int)Math.Ceiling(Math.Abs(width * cosA) + Math.Abs(height * sinA));
        int ch = (int)Math.Ceiling(Math.Abs(width * sinA) + Math.Abs(height * cosA));
        cw = Math.Max(1, cw);
        ch = Math.Max(1, ch);
        var result = new byte[cw * ch];
        Array.Fill(result, (byte)255); // background white
        double ox = width / 2.0;
        double oy = height / 2.0;
        double cox = cw / 2.0;
        double coy = ch / 2.0;
        for (int y = 0; y < ch; y++)
        {
            double dy = y - coy;
            for (int x = 0; x < cw; x++)
            {
                // dest = R(angle) * (source - center) + center
                // source = R(-angle) * (dest - center) + center.
                double dx = x - cox;
                // This is nearest-neighbour sampling. Destination pixels whose source falls
                // outside the original keep the white fill.
                int sx = (int)Math.Round(dx * cosA + dy * sinA + ox);
                int sy = (int)Math.Round(-dx * sinA + dy * cosA + oy);
                if (sx >= 0 && sx < width && sy >= 0 && sy < height)
                {
                    result[y * cw + x] = gray[sy * width + sx];
                }
            }
        }
        return (result, cw, ch);
    }
}
