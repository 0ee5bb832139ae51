using System;
using System.Collections.Generic;

namespace AlnoTo.Barcode;

/// <summary>
/// Zentrale Barcodeerkennung: alle Barcode-Symbologien (1D und 2D) plus eine
/// vollausgebaute PDF417-Erkennung mit Fehlerkorrektur, jeweils mit Rohdaten.
/// </summary>
public static class BarcodeScanner
{
    /// <summary>
    /// Minimum margin added around every segment crop; larger segments get an eighth of their
    /// shorter side instead.
    /// </summary>
    private const int RegionPadding = 8;

    /// <summary>Ein erkannter Barcode mit Symbologie, Rohtext und Bildposition.</summary>
    public readonly record struct BarcodeScanResult(
        string Symbology, string Text, int X, int Y, int Width, int Height)
    {
        /// <summary>Technische Angaben des Codes (PDF417: Spalten/Zeilen/Korrekturstufe). Darf null sein.</summary>
        public string? Details { get; init; }
    }

    /// <summary>
    /// Erkennt ALLE Barcodes einer Seite (1D, 2D und PDF417), jeweils mit Rohdaten des Inhalts.
    /// </summary>
    /// <remarks>
    /// Reihenfolge: zuerst jedes Segment einzeln mit allen Lesern, dann der 1D-Fotoleser ueber alle
    /// Ausschnitte, dann 1D- und 2D-Codes im Gesamtbild und zuletzt der vollausgebaute PDF417-Leser,
    /// dessen Fund fruehere PDF417-Funde und darin liegende 1D-Funde ersetzt. Inhaltsgleiche Funde
    /// werden zusammengelegt.
    /// </remarks>
    public static IReadOnlyList<BarcodeScanResult> ScanAll(byte[] gray, int width, int height)
        => ScanAll(gray, width, height, coarseArgmin: null);

    /// <summary>
    /// <see cref="ScanAll(byte[],int,int)"/> mit optionalem Min-Reduktions-Argmin-Hook, der die
    /// 2D-Ortungsscans offloaden kann.
    /// </summary>
    public static IReadOnlyList<BarcodeScanResult> ScanAll(byte[] gray, int width, int height,
                                                           Func<int[], int[], int, int>? coarseArgmin)
    {
        var results = new List<BarcodeScanResult>();
        // An empty list is returned for missing or undersized pixel data, so callers never get
        // null.
        if (gray is null || width <= 0 || height <= 0 || gray.Length < width * height)
            return results;

        // Segments must be separated by a light gap of at least three module widths and never
        // fewer than 6 pixels. For example, a module size of 2 gives 6 and a module size of 4
        // gives 12.
        var gap = Math.Max(6, EstimateModuleSize(gray, width, height) * 3);
        var seen = new HashSet<string>();

        // Zuerst jedes Segment einzeln mit allen Lesern pruefen.
        foreach (var seg in SegmentRegions(gray, width, height, gap))
        {
            // Example: a 200x40 segment gives 40/8 = 5, so the minimum of 8 applies. A 400x160
            // segment gives 20.
            var pad = Math.Max(RegionPadding, Math.Min(seg.W, seg.H) / 8);
            var crop = Crop(gray, width, height, seg.X, seg.Y, seg.W, seg.H, pad, out var cw, out var ch);
            if (TryScan(crop, cw, ch, out var sym, out var txt) && sym != null && txt != null &&
                seen.Add(sym + " " + txt))
                results.Add(new BarcodeScanResult(sym, txt, seg.X, seg.Y, seg.W, seg.H));
        }

        // 1D-Fotoleser ueber alle Ausschnitte des Bildes.
        foreach (var (sym, txt, x, y, w, h, _, _) in Barcode1DPhotoReader.TryReadAllWithCrops(gray, width, height))
        {
            // A find that is already known is not added again. Its text may still improve the
            // position of an earlier find.
            if (!seen.Add(sym + " " + txt))
            {
                // Inhaltsgleich mit einem frueheren Fund derselben Symbologie: dessen Position
                // durch die genauere des Ausschnitts ersetzen, die Symbologie bleibt.
                var index = results.FindIndex(r => r.Text == txt && r.Symbology == sym);
                if (index >= 0)
                    results[index] = new BarcodeScanResult(results[index].Symbology, txt, x, y, w, h);
                continue;
            }

            results.Add(new BarcodeScanResult(sym, txt, x, y, w, h));
        }

        // 1D-Codes im Gesamtbild, falls noch kein EAN gefunden wurde…
        var pdfSchonEin = results.Exists(r => r.Symbology.StartsWith("EAN", StringComparison.Ordinal));
        if (!pdfSchonEin && Barcode1DPhotoReader.TryRead(gray, width, height, out var s1, out var t1) &&
            s1 != null && t1 != null && seen.Add(s1 + " " + t1))
            results.Add(new BarcodeScanResult(s1, t1, 0, 0, width, height));

        // …und der lineare Leser, wenn bisher gar nichts gefunden wurde.
        if (results.Count == 0 &&
            Barcode1DPhotoReader.TryReadLinear(gray, width, height, out var sl, out var tl) &&
            sl != null && tl != null && seen.Add(sl + " " + tl))
            results.Add(new BarcodeScanResult(sl, tl, 0, 0, width, height));

        // 2D-Codes im Gesamtbild (nur wenn noch keiner gefunden).
        if (!results.Exists(r => IsTwoDimensional(r.Symbology)) &&
            TryScanTwoDimensional(gray, width, height, out var sym2, out var txt2, coarseArgmin) &&
            sym2 != null && txt2 != null && seen.Add(sym2 + " " + txt2))
            results.Add(new BarcodeScanResult(sym2, txt2, 0, 0, width, height));

        // Vollausgebauter PDF417-Leser: sein Fund ersetzt fruehere PDF417-Funde und alle
        // 1D-Funde, deren Mitte im PDF417-Block liegt.
        if (Pdf417ImageReader.Suchen(gray, width, height, out var pdf, out var pdfLage) && pdf is not null)
        {
            // Other 2D finds are kept even if they lie inside the PDF417 block. Only earlier
            // PDF417 finds and 1D finds whose centre falls inside it are removed.
            results.RemoveAll(r => r.Symbology == "PDF417" || (!IsTwoDimensional(r.Symbology) && Innen(r, pdfLage)));
            results.Add(new BarcodeScanResult("PDF417", pdf.Text, pdfLage.Item1, pdfLage.Item2, pdfLage.Item3, pdfLage.Item4)
            {
                Details = Pdf417ImageReader.Beschreibe(pdf),
            });
        }

        // This runs after all readers, so blank texts from any source never reach the caller.
        results.RemoveAll(r => string.IsNullOrWhiteSpace(r.Text));

        // When an EAN-13 is present, every EAN-8 find is dropped, whatever its position.
        if (results.Exists(r => r.Symbology == "EAN-13"))
            results.RemoveAll(r => r.Symbology == "EAN-8");

        return DedupeByText(results);
    }

    /// <summary>
    /// Erkennt die Barcodes einer Dokumentseite: zuerst PDF417 mit dem vollausgebauten Leser,
    /// dann jedes Segment ausserhalb des PDF417-Blocks einzeln ohne 1D-Fotoleser.
    /// </summary>
    /// <remarks>
    /// Inhaltsgleiche Funde werden zusammengelegt.
    /// </remarks>
    public static IReadOnlyList<BarcodeScanResult> ScanPage(byte[] gray, int width, int height)
    {
        var results = new List<BarcodeScanResult>();
        if (gray is null || width <= 0 || height <= 0 || gray.Length < width * height)
            return results;

        var gap = Math.Max(6, EstimateModuleSize(gray, width, height) * 3);
        var seen = new HashSet<string>();

        // 1) PDF417 mit dem vollausgebauten Leser.
        if (Pdf417ImageReader.Suchen(gray, width, height, out var pdf, out var pdfLage) && pdf is not null)
        {
            // Seeding the key means a segment decoding to the same PDF417 text is not added a
            // second time.
            seen.Add("PDF417\0" + pdf.Text);
            results.Add(new BarcodeScanResult(
                "PDF417", pdf.Text, pdfLage.Item1, pdfLage.Item2, pdfLage.Item3, pdfLage.Item4)
            {
                Details = Pdf417ImageReader.Beschreibe(pdf),
            });
        }

        // 2) Isolieren: jedes Segment einzeln pruefen.
        foreach (var seg in SegmentRegions(gray, width, height, gap))
        {
            // Segments under 12 pixels in either direction are skipped before any decoding.
            if (seg.W < 12 || seg.H < 12)
                continue;
            // The segment counts as inside when its centre lies within the PDF417 rectangle, edges
            // included. Segments that only overlap the block are still scanned.
            var innerhalbPdf = results.Exists(r =>
                r.Symbology == "PDF417" && Innen(new BarcodeScanResult(string.Empty, string.Empty, seg.X, seg.Y, seg.W, seg.H), (r.X, r.Y, r.Width, r.Height)));
            if (innerhalbPdf) continue; // Segment liegt innerhalb des PDF417-Blocks

            var pad = Math.Max(RegionPadding, Math.Min(seg.W, seg.H) / 8);
            var crop = Crop(gray, width, height, seg.X, seg.Y, seg.W, seg.H, pad, out var cw, out var ch);
            // With fotos false, the 1D photo reader at the end of TryScanCore is skipped.
            if (TryScanCore(crop, cw, ch, fotos: false, out var sym, out var txt) && sym != null && txt != null
                && !string.IsNullOrWhiteSpace(txt) && seen.Add(sym + "\0" + txt))
                results.Add(new BarcodeScanResult(sym, txt, seg.X, seg.Y, seg.W, seg.H));
        }

        return DedupeByText(results);
    }

    /// <summary>
    /// Legt Funde mit gleichem Text zusammen. Es gewinnt der Fund mit dem laengeren
    /// Symbologienamen; die Reihenfolge des ersten Auftretens bleibt erhalten.
    /// </summary>
    private static List<BarcodeScanResult> DedupeByText(List<BarcodeScanResult> results)
    {
        var anstelle = new Dictionary<string, BarcodeScanResult>(StringComparer.Ordinal);
        var reihenfolge = new List<string>();
        foreach (var r in results)
        {
            // The key is the text alone, compared ordinally, so the same content in different
            // symbologies collapses into one entry.
            if (anstelle.TryGetValue(r.Text, out var alt))
            {
                // On equal name length the earlier find stays. For example, "EAN-13" replaces
                // "ITF", but "QR" does not replace "ITF".
                if (r.Symbology.Length > alt.Symbology.Length) anstelle[r.Text] = r;
            }
            else { anstelle[r.Text] = r; reihenfolge.Add(r.Text); }
        }
        var ergebnis = new List<BarcodeScanResult>(reihenfolge.Count);
        foreach (var key in reihenfolge) ergebnis.Add(anstelle[key]);
        return ergebnis;
    }

    /// <summary>
    /// Zerlegt das Bild in Segmente, die durch helle Luecken von mindestens
    /// <paramref name="gap"/> Pixeln getrennt sind: zuerst in Spaltenbereiche, dann je
    /// Spaltenbereich in Zeilenbereiche. Jedes Segment wird auf seine dunklen Pixel zugeschnitten.
    /// </summary>
    private static List<(int X, int Y, int W, int H)> SegmentRegions(byte[] gray, int width, int height, int gap)
    {
        var regions = new List<(int X, int Y, int W, int H)>();
        // Column ranges are taken over the full image height first. Rows are then split only
        // inside each column band, so side-by-side codes separate even if their rows overlap.
        foreach (var (x0, x1) in DarkSegments(x => ColumnHasDark(gray, width, height, x), width, gap))
        {
            foreach (var (y0, y1) in DarkSegments(y => RowBandHasDark(gray, width, y, x0, x1), height, gap))
            {
                // These start inverted so that the first dark pixel sets all four bounds.
                var minX = x1;
                var maxX = x0;
                var minY = y1;
                var maxY = y0;
                // Dark means a value below 128, the same threshold used by ColumnHasDark and
                // RowBandHasDark.
                for (var y = y0; y <= y1; y++)
                for (var x = x0; x <= x1; x++)
                    if (gray[y * width + x] < 128)
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                // Only ranges that contain at least one dark pixel produce a region.
                if (maxX >= minX && maxY >= minY)
                    regions.Add((minX, minY, maxX - minX + 1, maxY - minY + 1));
            }
        }
        return regions;
    }

    /// <summary>
    /// Zerlegt einen eindimensionalen Schnitt in dunkle Bereiche, die durch mindestens
    /// <paramref name="separatorGap"/> aufeinanderfolgende helle Positionen getrennt sind.
    /// Ein am Ende noch offener dunkler Bereich reicht bis zur letzten Position.
    /// </summary>
    private static List<(int Start, int End)> DarkSegments(Func<int, bool> hasDark, int length, int separatorGap)
    {
        var segments = new List<(int Start, int End)>();
        // This holds the start index of the open dark range, or -1 while no range is open.
        var distanceFromLastDark = -1;
        var segmentEnd = 0;
        for (var i = 0; i < length; i++)
        {
            if (hasDark(i))
            {
                if (distanceFromLastDark < 0)
                    distanceFromLastDark = i;
                // Any dark position resets the light count, so light runs shorter than the gap are
                // bridged into one range.
                segmentEnd = 0;
            }
            else if (distanceFromLastDark >= 0)
            {
                segmentEnd++;
                if (segmentEnd >= separatorGap)
                {
                    // The end is the last dark index. Example with gap 3 and pattern D D L L L: at
                    // i = 4 the count reaches 3, giving the range (0, 1).
                    segments.Add((distanceFromLastDark, i - segmentEnd));
                    distanceFromLastDark = -1;
                    segmentEnd = 0;
                }
            }
        }
        // A range still open at the end closes at length - 1, even without trailing light.
        if (distanceFromLastDark >= 0)
            segments.Add((distanceFromLastDark, length - 1));
        return segments;
    }

    /// <summary>
    /// Schätzt die Barcode-Modulbreite als kuerzesten dunklen Lauf auf 19 gleichmaessig
    /// verteilten Probezeilen; ohne dunklen Lauf 1.
    /// </summary>
    private static int EstimateModuleSize(byte[] gray, int width, int height)
    {
        int smallest = int.MaxValue;
        // Probe rows sit at 5 %, 10 %, ... 95 % of the height. For example, a height of 100 gives
        // rows 5, 10, ... 95.
        for (var percent = 1; percent < 20; percent++)
        {
            var row = height * percent / 20;
            if (row >= height) break;
            var offset = row * width;
            var run = 0;
            for (var x = 0; x < width; x++)
            {
                if (gray[offset + x] < 128) { run++; continue; }
                if (run > 0 && run < smallest) smallest = run;
                run = 0;
            }
            // A dark run touching the right edge also counts.
            if (run > 0 && run < smallest) smallest = run;
        }
        return smallest != int.MaxValue ? smallest : 1;
    }

    private static bool ColumnHasDark(byte[] gray, int width, int height, int x)
    {
        for (var y = 0; y < height; y++)
            if (gray[y * width + x] < 128) return true;
        return false;
    }

    private static bool RowBandHasDark(byte[] gray, int width, int y, int x0, int x1)
    {
        var rowOffset = y * width;
        for (var x = x0; x <= x1; x++)
            if (gray[rowOffset + x] < 128) return true;
        return false;
    }

    /// <summary>
    /// Kopiert den Bildbereich um <c>(rx,ry,rw,rh)</c> herum mit <paramref name="pad"/> Pixeln Ueberstand.
    /// </summary>
    private static byte[] Crop(byte[] gray, int width, int height, int rx, int ry, int rw, int rh,
                               int pad, out int cropW, out int cropH)
    {
        // The padded box is clamped to the image, so crops at the border are smaller on that side.
        var left = Math.Max(0, rx - pad);
        var top = Math.Max(0, ry - pad);
        var right = Math.Min(width - 1, rx + rw - 1 + pad);
        var bottom = Math.Min(height - 1, ry + rh - 1 + pad);
        cropW = right - left + 1;
        cropH = bottom - top + 1;
        var result = new byte[cropW * cropH];
        for (var row = 0; row < cropH; row++)
            Array.Copy(gray, (top + row) * width + left, result, row * cropW, cropW);
        return result;
    }

    /// <summary>
    /// Sucht ZUERST nach 2D-Codes (QR, Micro QR, Data Matrix, Aztec, PDF417) und nur falls
    /// nichts gefunden wird, nach 1D-Codes auf horizontalen Probezeilen und mit dem 1D-Fotoleser.
    /// </summary>
    public static bool TryScan(byte[] gray, int width, int height, out string? symbology, out string? text)
        => TryScanCore(gray, width, height, fotos: true, out symbology, out text);

    private static bool TryScanCore(byte[] gray, int width, int height, bool fotos, out string? symbology, out string? text)
    {
        symbology = null;
        text = null;
        if (gray is null || width <= 0 || height <= 0)
            return false;

        // 2D-Codes zuerst im ganzen Bild versuchen.
        if (TryScanTwoDimensional(gray, width, height, out symbology, out text))
            return true;

        // 1D-Codes: horizontale Probezeilen über das Bild verteilt.
        for (var percent = 1; percent <= 9; percent++)
        {
            // Nine probe rows run from 10 % to 90 % of the height. The first row and the first
            // decoder that succeed win, so the order of the decoders below matters.
            var row = height * percent / 10;
            if (!BarcodeImageReader.TrySampleLine(gray, width, height, row, out var values) || values is null)
                continue;

            if (Code128Reader.TryDecode(values, out var c128) && c128 != null)
            {
                symbology = "Code128";
                text = c128;
                return true;
            }
            if (EanReader.TryDecode(values, out var ean) && ean != null)
            {
                // Any EAN text that is not 8 characters long is reported as EAN-13.
                symbology = ean.Length == 8 ? "EAN-8" : "EAN-13";
                text = ean;
                return true;
            }
            if (Code39Reader.TryDecode(values, out var c39) && c39 != null)
            {
                symbology = "Code39";
                text = c39;
                return true;
            }
            if (Code93Reader.TryDecode(values, out var c93) && c93 != null)
            {
                symbology = "Code93";
                text = c93;
                return true;
            }
            if (ItfReader.TryDecode(values, out var itf) && itf != null)
            {
                symbology = "ITF";
                text = itf;
                return true;
            }
            if (CodabarReader.TryDecode(values, out var cda) && cda != null)
            {
                symbology = "Codabar";
                text = cda;
                return true;
            }
            if (MsiReader.TryDecode(values, out var msi) && msi != null)
            {
                symbology = "MSI";
                text = msi;
                return true;
            }
        }

        if (fotos && Barcode1DPhotoReader.TryRead(gray, width, height, out var bSym, out var bText) &&
            bSym != null && bText != null)
        {
            symbology = bSym;
            text = bText;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Versuch der Dekodierung von 2D-Symbologie-Codes im gegebenen Bild –
    /// zuerst auf der abgetasteten Modulmatrix (auch transponiert), dann mit dem PDF417-Leser
    /// und, bei Fotos, mit den QR- und 2D-Fotolesern.
    /// </summary>
    private static bool TryScanTwoDimensional(byte[] gray, int width, int height, out string? symbology, out string? text,
                                              Func<int[], int[], int, int>? coarseArgmin = null, bool fotos = true)
    {
        symbology = null;
        text = null;

        // Modulmatrix abtasten und sie sowie ihre Transponierte pruefen.
        if (BarcodeImageReader.TrySampleMatrix(gray, width, height, out var m1) && m1 != null)
        {
            // All four matrix readers try the original matrix before the transposed one, which
            // covers codes sampled mirrored along the diagonal.
            foreach (var m in new[] { m1, Transpose(m1) })
            {
                if (QrCodeReader.TryDecode(m, out var qr) && qr != null)
                {
                    symbology = "QR";
                    text = qr;
                    return true;
                }
                if (MicroQrReader.TryDecode(m, out var mqr) && mqr != null)
                {
                    symbology = "MicroQR";
                    text = mqr;
                    return true;
                }
                if (DataMatrixReader.TryDecode(m, out var dm) && dm != null)
                {
                    symbology = "DataMatrix";
                    text = dm;
                    return true;
                }
                if (AztecReader.TryDecode(m, out var az) && az != null)
                {
                    symbology = "Aztec";
                    text = az;
                    return true;
                }
            }
        }

        // PDF417-Bildleser.
        if (Pdf417ImageReader.TryRead(gray, width, height, out var pdf) && pdf != null)
        {
            symbology = "PDF417";
            text = pdf;
            return true;
        }

        // Die Fotoleser nur bei Fotos.
        if (!fotos) return false;

        // Fotoleser für QR und weitere 2D-Codes.
        if (QrPhotoReader.TryDecode(gray, width, height, out var qrp) && qrp != null)
        {
            symbology = "QR";
            text = qrp;
            return true;
        }
        if (Barcode2DPhotoReader.TryDecode(gray, width, height, out var bSym, out var bText, coarseArgmin)
            && bSym != null && bText != null)
        {
            symbology = bSym;
            text = bText;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Ob der Mittelpunkt von <paramref name="r"/> innerhalb des Rechtecks <paramref name="f"/> liegt.
    /// </summary>
    private static bool Innen(BarcodeScanResult r, (int X, int Y, int Width, int Height) f)
    {
        // Integer halves are used. For example, X = 10 and Width = 5 give a centre of 12.
        var mitteX = r.X + r.Width / 2;
        var mitteY = r.Y + r.Height / 2;
        return mitteX >= f.X && mitteX <= f.X + f.Width && mitteY >= f.Y && mitteY <= f.Y + f.Height;
    }

    private static bool IsTwoDimensional(string symbology)
        => symbology is "QR" or "MicroQR" or "DataMatrix" or "Aztec" or "PDF417";

    private static bool[,] Transpose(bool[,] m)
    {
        var r = m.GetLength(0);
        var c = m.GetLength(1);
        var t = new bool[c, r];
        // The result has swapped dimensions: an r x c input yields c x r.
        for (var i = 0; i < c; i++)
            for (var j = 0; j < r; j++)
                t[i, j] = m[j, i];
        return t;
    }
}
