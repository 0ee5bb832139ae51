/*
 * Encodes several bitmaps with one shared symbol dictionary, kept in a globals segment stream,
 * plus one segment stream per page. Components from all pages are grouped together into symbols
 * and placements. Each page then gets a page info segment, a text region referring to dictionary
 * segment 0 when it has placements, a generic region for pixels the symbols miss if there are any,
 * and an end-of-page segment. Without a dictionary, with MMR, or with no components at all, each
 * page is encoded alone and the globals are empty.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Ergebnis einer gemeinsamen Globals-Kodierung mehrerer Bitmaps.
/// </summary>
/// <param name="Globals">Gemeinsamer Segmentstrom (Wörterbücher), im PDF als /JBIG2Globals-Stream.</param>
/// <param name="Pages">Je Bitmap eine Seitendatei, die auf die gemeinsamen Globals verweist.</param>
public sealed record class Jbig2MultiPageResult(byte[] Globals, IReadOnlyList<byte[]> Pages);

/// <summary>
/// Gemeinsame Globals-Kodierung: alle Bitmaps teilen sich EIN Symbolwörterbuch.
/// </summary>
public static class Jbig2GlobalsEncoder
{
    /// <summary>Kodiert mehrere Bitmaps mit einem gemeinsamen Symbolwörterbuch.</summary>
    public static Jbig2MultiPageResult EncodePages(
        IReadOnlyList<Jbig2Bitmap> bitmaps,
        Jbig2EncodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(bitmaps);
        if (bitmaps.Count == 0)
        {
            throw new ArgumentException("Min. eine Bitmap nötig.", nameof(bitmaps));
        }

        var opt = options ?? new Jbig2EncodeOptions();

        if (opt.Template is < 0 or > 3)
        {
            throw new ArgumentOutOfRangeException(nameof(options), opt.Template, "Template muss 0-3 sein.");
        }

        foreach (var bmp in bitmaps)
        {
            ArgumentNullException.ThrowIfNull(bmp, nameof(bitmaps));
            if (bmp.Width <= 0 || bmp.Height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(bitmaps), $"{bmp.Width} x {bmp.Height}", "Bitmaps brauchen positive Dimensionen.");
            }
        }

        // MMR and a disabled dictionary both bypass sharing, so each bitmap is encoded alone.
        if (!opt.UseSymbolDictionary || opt.Mmr)
        {
            var empty = Array.Empty<byte>();
            var lst = new List<byte[]>();
            lst.AddRange(bitmaps.Select(b => Jbig2Encoder.Encode(b, opt)));
            return new Jbig2MultiPageResult(empty, lst.AsReadOnly());
        }

        var alle = new List<Jbig2Component>();
        // Placements are later split per page by these counts, which assumes Group returns one
        // placement per component in input order.
        var countPerBitmap = new int[bitmaps.Count];
        for (var k = 0; k < bitmaps.Count; k++)
        {
            var zc = Jbig2ConnectedComponents.Find(bitmaps[k], opt.Components);
            countPerBitmap[k] = zc.Count;
            alle.AddRange(zc);
        }

        // Blank pages give no components, so the same per-page fallback applies.
        if (alle.Count == 0)
        {
            var empty = Array.Empty<byte>();
            var lst = new List<byte[]>();
            lst.AddRange(bitmaps.Select(b => Jbig2Encoder.Encode(b, opt)));
            return new Jbig2MultiPageResult(empty, lst.AsReadOnly());
        }

        var (symbols, placements) = Jbig2SymbolGrouping.Group(alle);

        // Only the nominal AT pixels of gp are used, so the 1 x 1 size does not matter.
        var gp = Jbig2GenericRegionParameters.Nominal(1, 1, opt.Template);
        var dictData = Jbig2SymbolDictionary.EncodeSegmentData(
            symbols.Select(s => (s, true)).ToList(), opt.Template, gp.AtX, gp.AtY, []);

        var globals = new List<byte>();
        // The dictionary becomes segment 0 of type 0 with no referred segments, and each page's
        // text region refers to this number.
        Jbig2Encoder.AppendSegmentHeader(globals, 0, 0, dictData, [], 0);

        var pages = new List<byte[]>(bitmaps.Count);
        var idx = 0;
        for (var k = 0; k < bitmaps.Count; k++)
        {
            // With counts 3 and 2, page 0 takes placements 0-2 and page 1 takes placements 3-4.
            var mine = placements.Skip(idx).Take(countPerBitmap[k]).ToList();
            idx += countPerBitmap[k];
            pages.Add(EncodePage(bitmaps[k], symbols, mine, opt));
        }

        return new Jbig2MultiPageResult(globals.ToArray(), pages);
    }

    private static byte[] EncodePage(Jbig2Bitmap bmp, IReadOnlyList<Jbig2Bitmap> symbols,
        IReadOnlyList<(int SymbolIndex, int X, int Y)> placements, Jbig2EncodeOptions opt)
    {
        var page = new List<byte>();
        Jbig2Encoder.AppendPageInfoSegment(page, bmp.Width, bmp.Height, 1);
        var segNr = 2u;

        // A page without components gets no text region. Otherwise the text region is type 7,
        // refers to segment 0 in the globals and belongs to page 1.
        if (placements.Count > 0)
        {
            var textData = Jbig2TextRegionSegment.EncodeSegmentData(bmp.Width, bmp.Height, symbols, placements);
            Jbig2Encoder.AppendSegmentHeader(
                page,
                segNr++,
                7,
                textData,
                [0],
                1);
        }

        // Pixels that no placed symbol covers still have to be coded, as a generic region.
        var residual = Jbig2GlobalsEncoder.Residual(bmp, symbols, placements);
        if (residual is not null)
        {
            Jbig2Encoder.AppendGenericRegionSegment(page, residual, opt.Template, opt.Tpgdon, segNr++, false);
        }

        // The end-of-page segment (type 49, no data) takes the next free number, which is 2, 3 or
        // 4.
        Jbig2Encoder.AppendSegmentHeader(
            page,
            segNr,
            49,
            [],
            [],
            1);
        return page.ToArray();
    }

    /// <summary>
    /// Restbild = Seite minus platzierte Symbole (nur OR => Abzug setzt auf 0).
    /// </summary>
    /// <returns>Das Restbild, oder null, wenn alles von Symbolen gedeckt ist.</returns>
    private static Jbig2Bitmap? Residual(Jbig2Bitmap bmp,
        IReadOnlyList<Jbig2Bitmap> symbols, IReadOnlyList<(int SymbolIndex, int X, int Y)> placements)
    {
        // The page is copied pixel by pixel, so clearing symbol pixels leaves the input bitmap
        // unchanged.
        var res = new Jbig2Bitmap(bmp.Width, bmp.Height);
        for (var y = 0; y < bmp.Height; y++)
        {
            for (var x = 0; x < bmp.Width; x++)
            {
                res.Set(x, y, bmp.Get(x, y));
            }
        }

        foreach (var (symbolIndex, px, py) in placements)
        {
            var sym = symbols[symbolIndex];
            for (var y = 0; y < sym.Height; y++)
            {
                for (var x = 0; x < sym.Width; x++)
                {
                    // Only set symbol pixels clear the copy, so a page pixel that a symbol leaves
                    // white stays in the residual.
                    if (sym.Get(x, y) != 0)
                    {
                        res.Set(px + x, py + y, 0);
                    }
                }
            }
        }

        // The first set pixel ends the scan. A page fully drawn by symbols returns null, so no
        // generic region is written for it.
        for (var y = 0; y < res.Height; y++)
        {
            for (var x = 0; x < res.Width; x++)
            {
                if (res.Get(x, y) != 0)
                {
                    return res;
                }
            }
        }

        return null;
    }
}
