/*
 * Finds and decodes every barcode in an 8-bit grayscale image stored row by row, where a byte
 * below 128 counts as a dark pixel. ScanAll first boxes clusters of dark pixels, crops each box
 * with a margin and decodes it with TryScan. It then runs a series of whole-image fallback
 * readers, each gated on what earlier passes found. ScanPage is a leaner path that reads the
 * rotated-PDF417 reader first, then decodes only crossing boxes outside its area and never uses
 * the 1D photo reader. Both paths share a "seen" set of symbology+text keys to skip repeats, and
 * both finish with EnhanceStructuredResults, which keeps one result per text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using App.Text;

namespace AlnoTo.Barcode;

public static class BarcodeScanner
{
    /// <summary>
    /// One decoded barcode: the symbology label, the decoded text, and the box where it was found.
    /// That box is in full-image pixels, or covers the whole image for the page-wide fallbacks.
    /// </summary>
    public readonly record struct BarcodeScanResult(
        string Symbology,
        string Text,
        int X,
        int Y,
        int Width,
        int Height)
    {
        /// <summary>
        /// Init-only and outside the positional parameters, so the constructor never sets it; only
        /// the rotated-PDF417 results fill it in.
        /// </summary>
        public string? Details { get; init; }

        /// <summary>
        /// Builds the text in the usual record layout: a type-name prefix, the members from
        /// PrintMembers, then a closing brace. PrintMembers always returns true, so a space always
        /// comes before the brace.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append(StringTable.TextAt1302());
            builder.Append(StringTable.GetString30());

            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// Writes every member, Details included, each after its label from StringTable; a null
        /// Details adds nothing.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append(StringTable.TextAt1303());
            builder.Append(Symbology);
            builder.Append(StringTable.TextAt1300());
            builder.Append(Text);
            builder.Append(StringTable.TextAt1304());
            builder.Append(X.ToString());
            builder.Append(StringTable.GetString32());
            builder.Append(Y.ToString());
            builder.Append(StringTable.GetString33());
            builder.Append(Width.ToString());
            builder.Append(StringTable.GetString34());
            builder.Append(Height.ToString());
            builder.Append(StringTable.TextAt1305());
            builder.Append(Details);
            return true;
        }
    }

    private const int MinimumCropMargin = 8;

    public static IReadOnlyList<BarcodeScanResult> ScanAll(byte[] gray, int width, int height)
    {
        return ScanAll(gray, width, height, null);
    }

    /// <summary>
    /// coarseArgmin is handed only to Barcode2DPhotoReader, through the page-wide TryScanFullPage
    /// fallback. Input shorter than width*height, or with a size of zero or less, returns an empty
    /// list rather than throwing.
    /// </summary>
    public static IReadOnlyList<BarcodeScanResult> ScanAll(byte[] gray, int width, int height, Func<int[], int[], int, int>? coarseArgmin)
    {
        var results = new List<BarcodeScanResult>();
        if (gray is null || width <= 0 || height <= 0 || gray.Length < width * height)
        {
            return results;
        }

        // Gaps between dark areas shorter than three times the narrowest dark run count as part of
        // the same barcode, with a floor of 6 pixels. Narrowest run 2 gives 6; narrowest run 5
        // gives 15.
        var stride = Math.Max(6, EstimateBarStride(gray, width, height) * 3);
        var seen = new HashSet<string>();

        foreach (var (crossX, crossY, cropW, cropH) in LocateBarcodeCrossings(gray, width, height, stride))
        {
            // The margin added around each box is one eighth of its shorter side, at least 8
            // pixels. A 200x40 box gets 8 (40/8 = 5, raised to 8); a 400x120 box gets 15.
            var moduleHint = Math.Max(8, Math.Min(cropW, cropH) / 8);
            var crop = ExtractCrop(gray, width, height, crossX, crossY, cropW, cropH, moduleHint, out var cw, out var ch);
            // The public TryScan overload allows the 1D photo reader here, and the result keeps
            // the tight crossing box rather than the padded crop's size.
            if (TryScan(crop, cw, ch, out var src, out var txt) && src is not null && txt is not null && seen.Add(src + StringTable.GetString36() + txt))
            {
                var csym = src;
                var ctxt = txt;
                results.Add(new BarcodeScanResult(csym, ctxt, crossX, crossY, cropW, cropH));
            }
        }

        // For a pair already seen, the photo reader's crop box replaces the stored location but
        // the stored symbology is kept; new pairs are appended.
        foreach (var (sym, text, cx, cy, cw, ch, pixels, _) in Barcode1DPhotoReader.TryReadAllWithCrops(gray, width, height))
        {
            if (!seen.Add(sym + StringTable.GetString8() + text))
            {
                var existing = results.FindIndex(r => r.Text == text && r.Symbology == sym);
                if (existing >= 0)
                {
                    results[existing] = new BarcodeScanResult(results[existing].Symbology, text, cx, cy, cw, ch);
                }

                continue;
            }

            results.Add(new BarcodeScanResult(sym, text, cx, cy, cw, ch));
        }

        // The whole-image 1D read runs only if no result's symbology begins with the TextAt1306
        // prefix.
        if (!results.Exists(r => r.Symbology.StartsWith(StringTable.TextAt1306(), StringComparison.Ordinal))
            && Barcode1DPhotoReader.TryRead(gray, width, height, out var s1d, out var t1d)
            && s1d is not null
            && t1d is not null
            && seen.Add(s1d + StringTable.GetString8() + t1d))
        {
            results.Add(new BarcodeScanResult(s1d, t1d, 0, 0, width, height));
        }

        // The linear reader is the last 1D attempt and runs only if nothing at all has been found
        // so far.
        if (results.Count == 0
            && Barcode1DPhotoReader.TryReadLinear(gray, width, height, out var sLin, out var tLin)
            && sLin is not null
            && tLin is not null
            && seen.Add(sLin + StringTable.GetString8() + tLin))
        {
            results.Add(new BarcodeScanResult(sLin, tLin, 0, 0, width, height));
        }

        // Reads the whole page as a 2D code only if no 2D result exists yet; this is the only call
        // that forwards coarseArgmin.
        if (!results.Exists(r => IsTwoDimensional(r.Symbology))
            && TryScanFullPage(gray, width, height, out var fullSrc, out var fullText, coarseArgmin, true)
            && fullSrc is not null
            && fullText is not null
            && seen.Add(fullSrc + StringTable.GetString8() + fullText))
        {
            results.Add(new BarcodeScanResult(fullSrc, fullText, 0, 0, width, height));
        }

        if (Pdf417ImageReader.TryDecodeRotated(gray, width, height, out var pdf417Result, out var pdf417Rect)
            && pdf417Result is not null)
        {
            // The rotated reader wins over everything it overlaps. It drops any earlier result
            // with its label, and any 1D result whose box center lies inside its rectangle, before
            // adding its own.
            results.RemoveAll(r => r.Symbology == StringTable.GetString37() || !IsTwoDimensional(r.Symbology) && WithinRect(r, pdf417Rect));
            results.Add(new BarcodeScanResult(
                StringTable.GetString37(),
                pdf417Result.Text,
                pdf417Rect.Item1, pdf417Rect.Item2, pdf417Rect.Item3, pdf417Rect.Item4)
            {
                Details = Pdf417ImageReader.DescribeResult(pdf417Result),
            });
        }

        // Runs after every pass, so a blank text from any reader is dropped.
        results.RemoveAll(r => string.IsNullOrWhiteSpace(r.Text));

        // TryScan gives GetString18 to 8-character EanReader results and GetString17 to the rest.
        // When a GetString17 result exists, every GetString18 result is removed.
        if (results.Exists(r => r.Symbology == StringTable.GetString17()))
        {
            results.RemoveAll(r => r.Symbology == StringTable.GetString18());
        }

        return EnhanceStructuredResults(results);
    }

    public static IReadOnlyList<BarcodeScanResult> ScanPage(byte[] gray, int width, int height)
    {
        var results = new List<BarcodeScanResult>();
        if (gray is null || width <= 0 || height <= 0 || gray.Length < width * height)
        {
            return results;
        }

        var stride = Math.Max(6, EstimateBarStride(gray, width, height) * 3);
        var seen = new HashSet<string>();

        // Runs first so its rectangle can suppress the crossing boxes it covers. Its seen key uses
        // a different prefix form from the crop keys below.
        if (Pdf417ImageReader.TryDecodeRotated(gray, width, height, out var pdf417Result, out var pdf417Rect)
            && pdf417Result is not null)
        {
            seen.Add(StringTable.GetString38() + pdf417Result.Text);
            results.Add(new BarcodeScanResult(
                StringTable.GetString37(),
                pdf417Result.Text,
                pdf417Rect.Item1, pdf417Rect.Item2, pdf417Rect.Item3, pdf417Rect.Item4)
            {
                Details = Pdf417ImageReader.DescribeResult(pdf417Result),
            });
        }

        foreach (var (crossX, crossY, cropW, cropH) in LocateBarcodeCrossings(gray, width, height, stride))
        {
            // Boxes under 12 pixels on either side are skipped as too small to decode.
            if (cropW < 12 || cropH < 12)
            {
                continue;
            }

            // Skips a box whose center lies inside a rotated-PDF417 result; an empty throwaway
            // result carries the box into WithinRect.
            if (results.Exists(r => r.Symbology == StringTable.GetString37()
                && WithinRect(new BarcodeScanResult(string.Empty, string.Empty, crossX, crossY, cropW, cropH), (r.X, r.Y, r.Width, r.Height))))
            {
                continue;
            }

            var moduleHint = Math.Max(8, Math.Min(cropW, cropH) / 8);
            var crop = ExtractCrop(gray, width, height, crossX, crossY, cropW, cropH, moduleHint, out var cw, out var ch);
            // allow1D is false, so a crop that fails the matrix, PDF417, photo and row decoders is
            // not retried with the 1D photo reader.
            if (TryScan(crop, cw, ch, allow1D: false, out var src, out var txt)
                && src is not null
                && txt is not null
                && !string.IsNullOrWhiteSpace(txt)
                && seen.Add(src + StringTable.GetString36() + txt))
            {
                results.Add(new BarcodeScanResult(src, txt, crossX, crossY, cropW, cropH));
            }
        }

        return EnhanceStructuredResults(results);
    }

    /// <summary>
    /// Keeps one result per distinct text (ordinal match) and leaves the first-seen order
    /// unchanged. A later duplicate replaces the stored one only if its symbology string is
    /// strictly longer, so on a tie the earlier one stays.
    /// </summary>
    private static List<BarcodeScanResult> EnhanceStructuredResults(List<BarcodeScanResult> results)
    {
        var byText = new Dictionary<string, BarcodeScanResult>(StringComparer.Ordinal);
        var order = new List<string>();

        foreach (var result in results)
        {
            if (byText.TryGetValue(result.Text, out var existing))
            {
                if (result.Symbology.Length > existing.Symbology.Length)
                {
                    byText[result.Text] = result;
                }

                continue;
            }

            byText[result.Text] = result;
            order.Add(result.Text);
        }

        var deduped = new List<BarcodeScanResult>(order.Count);
        foreach (var text in order)
        {
            deduped.Add(byText[text]);
        }

        return deduped;
    }

    /// <summary>
    /// Tests only the crossing's center point, found with integer division, against the rectangle,
    /// and both edges count as inside. A box at X=10, Width=5 has center 12, so it is inside a rect
    /// spanning X 12..20.
    /// </summary>
    private static bool WithinRect(BarcodeScanResult crossing, (int X, int Y, int Width, int Height) rect)
    {
        var cx = crossing.X + crossing.Width / 2;
        var cy = crossing.Y + crossing.Height / 2;
        return cx >= rect.X
            && cx <= rect.X + rect.Width
            && cy >= rect.Y
            && cy <= rect.Y + rect.Height;
    }

    /// <summary>
    /// Any column with a dark pixel anywhere in the image counts as dark. Those columns are grouped
    /// into bands; then, within each band, rows holding a dark pixel between the band's edges are
    /// grouped. Each band-by-rows block becomes the tight bounding box of its dark pixels.
    /// </summary>
    private static List<(int X, int Y, int W, int H)> LocateBarcodeCrossings(byte[] gray, int width, int height, int stride)
    {
        var crossings = new List<(int, int, int, int)>();

        bool IsDark(int x) => IsBarcodeDarkColumn(gray, width, height, x);

        foreach (var (x0, x1) in FindDarkRuns(IsDark, width, stride))
        {
            bool DarkAt(int y) => IsDarkRow(gray, width, x0, x1, y);

            foreach (var (y0, y1) in FindDarkRuns(DarkAt, height, stride))
            {
                // Each run starts and ends on a dark index, so every block holds at least one dark
                // pixel. The starting values already lie inside the block, and the scan below
                // narrows them to the real extent.
                var minX = x1;
                var maxX = x0;
                var minY = y1;
                var maxY = y0;

                for (var y = y0; y <= y1; y++)
                {
                    for (var x = x0; x <= x1; x++)
                    {
                        if (gray[y * width + x] >= 128)
                        {
                            continue;
                        }

                        if (x < minX)
                        {
                            minX = x;
                        }

                        if (x > maxX)
                        {
                            maxX = x;
                        }

                        if (y < minY)
                        {
                            minY = y;
                        }

                        if (y > maxY)
                        {
                            maxY = y;
                        }
                    }
                }

                if (maxX >= minX && maxY >= minY)
                {
                    crossings.Add((minX, minY, maxX - minX + 1, maxY - minY + 1));
                }
            }
        }

        return crossings;
    }

    /// <summary>
    /// Groups indices where darkAt is true into runs, allowing light gaps shorter than stride. A
    /// run closes at its last dark index once stride light indices follow it in a row. With stride
    /// 3, dark at 0, 1 and 4, and light at 5, 6 and 7, the run closes at i=7 as (0, 7-3) = (0, 4).
    /// </summary>
    private static List<(int Start, int End)> FindDarkRuns(Func<int, bool> darkAt, int length, int stride)
    {
        var runs = new List<(int, int)>();
        var runStart = -1;
        var runEnd = 0;

        for (var i = 0; i < length; i++)
        {
            if (darkAt(i))
            {
                if (runStart < 0)
                {
                    runStart = i;
                }

                runEnd = 0;
            }
            else if (runStart >= 0)
            {
                runEnd++;
                if (runEnd >= stride)
                {
                    runs.Add((runStart, i - runEnd));
                    runStart = -1;
                    runEnd = 0;
                }
            }
        }

        // A run still open at the end is closed at length-1, even if up to stride-1 light indices
        // trail it.
        if (runStart >= 0)
        {
            runs.Add((runStart, length - 1));
        }

        return runs;
    }

    /// <summary>
    /// Samples 19 rows at height*k/20 for k = 1..19 and returns the length of the shortest
    /// horizontal dark run found. Runs that touch the right edge count too. A height of 100 samples
    /// rows 5, 10, ..., 95. With no dark pixel at all, it returns 1.
    /// </summary>
    private static int EstimateBarStride(byte[] gray, int width, int height)
    {
        var best = int.MaxValue;

        for (var attempt = 1; attempt < 20; attempt++)
        {
            var y = height * attempt / 20;
            if (y >= height)
            {
                continue;
            }

            var rowOffset = y * width;
            var run = 0;
            for (var x = 0; x < width; x++)
            {
                if (gray[rowOffset + x] < 128)
                {
                    run++;
                }
                else if (run > 0)
                {
                    if (run < best)
                    {
                        best = run;
                    }

                    run = 0;
                }
            }

            if (run > 0 && run < best)
            {
                best = run;
            }
        }

        return best == int.MaxValue ? 1 : best;
    }

    private static bool IsBarcodeDarkColumn(byte[] gray, int width, int height, int x)
    {
        for (var y = 0; y < height; y++)
        {
            if (gray[y * width + x] < 128)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsDarkRow(byte[] gray, int width, int x0, int x1, int y)
    {
        var offset = y * width;
        for (var x = x0; x <= x1; x++)
        {
            if (gray[offset + x] < 128)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Pads the box by margin on each side, clamped to the image, and copies it out row by row. cw
    /// and ch give the crop's real size after clamping, so a box near a border gets a smaller crop.
    /// </summary>
    private static byte[] ExtractCrop(byte[] gray, int width, int height, int x, int y, int w, int h, int margin, out int cw, out int ch)
    {
        var left = Math.Max(0, x - margin);
        var top = Math.Max(0, y - margin);
        var right = Math.Min(width - 1, x + w - 1 + margin);
        var bottom = Math.Min(height - 1, y + h - 1 + margin);

        cw = right - left + 1;
        ch = bottom - top + 1;
        var cropped = new byte[cw * ch];

        for (var row = 0; row < ch; row++)
        {
            Array.Copy(gray, (top + row) * width + left, cropped, row * cw, cw);
        }

        return cropped;
    }

    public static bool TryScan(byte[] gray, int width, int height, [NotNullWhen(true)] out string? symbology, [NotNullWhen(true)] out string? text)
    {
        return TryScan(gray, width, height, allow1D: true, out symbology, out text);
    }

    /// <summary>
    /// Tries the page-wide matrix, PDF417 and photo readers first. Then it samples 9 rows at
    /// height*k/10 and, on each row, tries the line decoders in a fixed order. The first decoder
    /// that succeeds wins, so a row that several formats could read is labeled by the earliest
    /// reader in the list.
    /// </summary>
    private static bool TryScan(byte[] gray, int width, int height, bool allow1D, [NotNullWhen(true)] out string? symbology, [NotNullWhen(true)] out string? text)
    {
        symbology = null;
        text = null;
        if (gray is null || width <= 0 || height <= 0)
        {
            return false;
        }

        if (TryScanFullPage(gray, width, height, out symbology, out text))
        {
            return true;
        }

        for (var numer = 1; numer <= 9; numer++)
        {
            var y = height * numer / 10;
            if (!BarcodeImageReader.TrySampleLine(gray, width, height, y, out var bits) || bits is null)
            {
                continue;
            }

            if (Code128Reader.TryDecode(bits, out var c128) && c128 is not null)
            {
                symbology = StringTable.GetString20();
                text = c128;
                return true;
            }

            if (EanReader.TryDecode(bits, out var ean) && ean is not null)
            {
                // An 8-character EanReader result gets GetString18; any other length gets
                // GetString17. ScanAll relies on this split when it removes duplicates.
                symbology = ean.Length == 8 ? StringTable.GetString18() : StringTable.GetString17();
                text = ean;
                return true;
            }

            if (Code39Reader.TryDecode(bits, out var c39) && c39 is not null)
            {
                symbology = StringTable.GetString24();
                text = c39;
                return true;
            }

            if (Code93Reader.TryDecode(bits, out var c93) && c93 is not null)
            {
                symbology = StringTable.GetString21();
                text = c93;
                return true;
            }

            if (ItfReader.TryDecode(bits, out var itf) && itf is not null)
            {
                symbology = StringTable.GetString25();
                text = itf;
                return true;
            }

            if (CodabarReader.TryDecode(bits, out var cod) && cod is not null)
            {
                symbology = StringTable.GetString26();
                text = cod;
                return true;
            }

            if (MsiReader.TryDecode(bits, out var msi) && msi is not null)
            {
                symbology = StringTable.GetString39();
                text = msi;
                return true;
            }
        }

        // The photo-based 1D reader runs last, and only when allow1D is set.
        if (allow1D && Barcode1DPhotoReader.TryRead(gray, width, height, out var sym1d, out var txt1d) && sym1d is not null && txt1d is not null)
        {
            symbology = sym1d;
            text = txt1d;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A single TrySampleMatrix grid is tried as is and then transposed, each against four matrix
    /// decoders in turn. PDF417 runs on the raw pixels after that. The photo readers run last and
    /// only when allowPhoto is true; both call sites leave it at its default of true.
    /// </summary>
    private static bool TryScanFullPage(
        byte[] gray,
        int width,
        int height,
        [NotNullWhen(true)] out string? symbology,
        [NotNullWhen(true)] out string? text,
        Func<int[], int[], int, int>? coarseArgmin = null,
        bool allowPhoto = true)
    {
        symbology = null;
        text = null;

        if (BarcodeImageReader.TrySampleMatrix(gray, width, height, out var matrix) && matrix is not null)
        {
            // The transposed grid gives each decoder a second chance when the grid's axes came out
            // swapped; the first decoder to succeed on either grid ends the search.
            foreach (var candidate in new[] { matrix, TransposeMatrix(matrix) })
            {
                if (QrCodeReader.TryDecode(candidate, out var qr) && qr is not null)
                {
                    symbology = StringTable.GetString40();
                    text = qr;
                    return true;
                }

                if (MicroQrReader.TryDecode(candidate, out var mqr) && mqr is not null)
                {
                    symbology = StringTable.GetString41();
                    text = mqr;
                    return true;
                }

                if (DataMatrixReader.TryDecode(candidate, out var dm) && dm is not null)
                {
                    symbology = StringTable.GetString27();
                    text = dm;
                    return true;
                }

                if (AztecReader.TryDecode(candidate, out var aztec) && aztec is not null)
                {
                    symbology = StringTable.GetString28();
                    text = aztec;
                    return true;
                }
            }
        }

        if (Pdf417ImageReader.TryRead(gray, width, height, out var pdf417) && pdf417 is not null)
        {
            symbology = StringTable.GetString37();
            text = pdf417;
            return true;
        }

        if (!allowPhoto)
        {
            return false;
        }

        // A QR code read from the photo gets the same label as one read from the sampled grid.
        if (QrPhotoReader.TryDecode(gray, width, height, out var qrPhoto) && qrPhoto is not null)
        {
            symbology = StringTable.GetString40();
            text = qrPhoto;
            return true;
        }

        if (Barcode2DPhotoReader.TryDecode(gray, width, height, out var sym2d, out var txt2d, coarseArgmin)
            && sym2d is not null
            && txt2d is not null)
        {
            symbology = sym2d;
            text = txt2d;
            return true;
        }

        return false;
    }

    /// <summary>
    /// True only for the five labels that the matrix decoders and the PDF417 reader assign here. A
    /// label from Barcode2DPhotoReader counts only if it equals one of them.
    /// </summary>
    private static bool IsTwoDimensional(string symbology)
    {
        if (symbology == StringTable.GetString40()
            || symbology == StringTable.GetString41()
            || symbology == StringTable.GetString27()
            || symbology == StringTable.GetString28()
            || symbology == StringTable.GetString37())
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Swaps the two dimensions, so result[y, x] = src[x, y]; a 3x5 grid becomes 5x3.
    /// </summary>
    private static bool[,] TransposeMatrix(bool[,] src)
    {
        var w = src.GetLength(0);
        var h = src.GetLength(1);
        var result = new bool[h, w];

        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                result[y, x] = src[x, y];
            }
        }

        return result;
    }
}
