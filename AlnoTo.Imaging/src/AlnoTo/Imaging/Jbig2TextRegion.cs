using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlnoTo.Imaging;

/// <summary>
/// Places decoded glyphs strip by strip onto a page bitmap, and writes placements back. Encode's
/// output matches Decode only for reference corner 1 without transposition.
/// </summary>
public static class Jbig2TextRegion {
    /// <summary>
    /// Smallest bit count whose power of two reaches symbolCount: 0 or 1 symbols give 0, 5 give 3,
    /// 8 give 3. The shift is done in long so 1 &lt;&lt; 31 cannot wrap for counts above 2^30.
    /// </summary>
    public static int SymCodeLen(int symbolCount) {
        int bits = 0;
        while ((1L << bits) < symbolCount) {
            bits++;
        }

        return bits;
    }

    /// <summary>
    /// Returns a Width by Height bitmap with every glyph ORed in. With NumInstances 0 only the
    /// initial STRIPT is read and the bitmap stays blank. Undecodable values and out-of-range
    /// symbol ids throw InvalidDataException.
    /// </summary>
    public static Jbig2Bitmap Decode(
        MqDecoder decoder,
        Jbig2TextRegionParameters p,
        IReadOnlyList<Jbig2Bitmap> symbols) {
        ArgumentNullException.ThrowIfNull(decoder);
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(symbols);

        var bitmap    = new Jbig2Bitmap(p.Width, p.Height);
        var stripT    = new Jbig2ArithIntDecoder();
        var firstS    = new Jbig2ArithIntDecoder();
        var deltaS    = new Jbig2ArithIntDecoder();
        var iaid      = new Jbig2ArithIaidDecoder(p.SymCodeLen);

        // 6.4.6: STRIPT = -DECODE(IADT) * SBSTRIPS where SBSTRIPS = 1
        var stripValue = stripT.Decode(decoder)
            ?? throw new InvalidDataException("JBIG2 text region stripe offset could not be decoded.");

        // Kept in long so summed strip deltas cannot wrap before the cast to int at placement.
        long stripT_s = -(long)stripValue;
        int  firstS_s = 0;
        int  i        = 0;
        int  loops    = 0;

        while (i < p.NumInstances) {
            // Safety cap: each outer iteration places ≥1 symbol; allow ample headroom
            // but do not process beyond the declared symbol count.
            if (++loops > p.NumInstances + p.Height + 16) {
                throw new InvalidDataException("JBIG2 text region has more strip iterations than plausible symbol placements.");
            }

            // 6.4.6 step 3.a: decode delta-stripT and advance strip cursor
            if (decoder.LiestNurNochErfundeneDaten) {
                throw new InvalidDataException($"JBIG2 text region signalled more strip data than the {p.NumInstances} declared symbol instances.");
            }

            var deltaStripValue = stripT.Decode(decoder)
                ?? throw new InvalidDataException("JBIG2 text region strip offset increment could not be decoded.");
            stripT_s += deltaStripValue;

            // 6.4.6 step 3.b: decode delta-firstS and advance strip column
            var deltaFirstValue = firstS.Decode(decoder)
                ?? throw new InvalidDataException("JBIG2 text region first symbol position could not be decoded.");
            // The first S is cumulative across strips: each strip's value is a delta from the
            // previous strip's first S, not from zero.
            firstS_s += deltaFirstValue;

            int curS   = firstS_s;
            bool isFirst = true;

            // 6.4.6 step 3.c: symbol placement loop within the current strip
            // Inner loop terminates when deltaS is OOB, which is the mandatory symbol
            // placement delimiter (6.4.6). REFINE must be 0 here because
            // the segment decoder rejects it before calling this method.
            while (i < p.NumInstances) {
                // The first symbol of a strip sits at the strip's first S with no delta read. Only
                // later symbols read a delta-S, so only they can end the strip with OOB.
                if (!isFirst) {
                    // Read the delta-S that positions the pen relative to the end of the previous symbol
                    var dS = deltaS.Decode(decoder);

                    // OOB value means the strip has ended, breaks out of the inner loop
                    if (dS is null) {
                        break;
                    }

                    curS += dS.Value;
                }

                isFirst = false;

                // Same strip-safety validation applies to every symbol instance decoded.
                if (decoder.LiestNurNochErfundeneDaten) {
                    throw new InvalidDataException($"JBIG2 text region signalled more strip data than the {p.NumInstances} declared symbol instances.");
                }

                int index = iaid.Decode(decoder);

                // The unsigned compare also rejects negative ids.
                if ((uint)index >= (uint)symbols.Count) {
                    throw new InvalidDataException($"JBIG2 text region symbol id {index} is not available; symbol dictionary has {symbols.Count - 1} exported entries.");
                }

                var symbol = symbols[index];

                // 6.4.4: compute S and T from stripT, curS, and REFCORNER
                bool atBottom = (p.RefCorner & 2) != 0;
                bool atRight  = (p.RefCorner & 1) != 0;
                int spacingExtent = p.Transposed ? symbol.Height : symbol.Width;
                bool advanceLeft = p.Transposed ? !atRight : atBottom;

                // Pre-advance for corners on the trailing edge of the inline axis so the placed glyph stays on this inline axis.
                if (advanceLeft) {
                    curS += spacingExtent - 1;
                }

                int stripCoord = (int)stripT_s;

                // In transposed mode the strip table axis carries the reading-order coordinate
                // and firstS/curS form the inline base, which are exchanged relative to normal.
                int stripX = p.Transposed ? stripCoord : curS;
                int stripY = p.Transposed ? curS : stripCoord;

                // Shift placement coordinates from the reference corner to the bitmap drawing origin required by the decoder.
                if (atBottom) {
                    stripX -= symbol.Width  - 1;
                }

                if (!atRight) {
                    stripY -= symbol.Height - 1;
                }

                Blit(bitmap, symbol, stripX, stripY);

                // Example: a glyph 10 wide placed at curS 5 leaves curS at 14, and the next
                // delta-S is added to 14.
                if (!advanceLeft) {
                    curS += spacingExtent - 1;
                }

                i++;
            }
        }

        return bitmap;
    }

    // -----------------------------------------------------------------------
    // Encoding
    // -----------------------------------------------------------------------

    /// <summary>Arithmetic-encodes a text region MMR=0, REFINE=0, STRIPES=1, TOPLEFT, DEFPIXEL=0.</summary>
    public static void Encode(
        MqEncoder encoder,
        Jbig2TextRegionParameters p,
        IReadOnlyList<Jbig2Bitmap> symbols,
        IReadOnlyList<(int Index, int X, int Y)> placements) {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(symbols);
        ArgumentNullException.ThrowIfNull(placements);

        // Fresh-context arrays for each decoder type (all-zero initial state, no cross-contamination)
        var ctxStrip = new int[512];
        var ctxS     = new int[512];
        var ctxT     = new int[512];
        // IAID contexts need 2^(SymCodeLen+1) entries, one per node of the symbol-id bit tree.
        var ctxIaid  = new int[1 << (p.SymCodeLen + 1)];

        // Group placements into strips by Y, ordered top to bottom and left to right within each strip
        var strips = placements.GroupBy(pl => pl.Y).OrderBy(g => g.Key)
            .Select(g => (Y: g.Key, Items: g.OrderBy(i => i.X).ToList())).ToList();

        // Initial STRIPT value of zero.
        Jbig2ArithIntCoder.Encode(encoder, ctxT, 0);

        long prevY = 0;
        int firstS = 0;

        foreach (var (y, items) in strips) {
            // prevY starts at 0 to match the zero initial STRIPT, so the first delta equals that
            // strip's Y. Strips at Y 10 and 25 encode 10, then 15.
            int deltaStrip = (int)(y - prevY);
            Jbig2ArithIntCoder.Encode(encoder, ctxT, deltaStrip);
            prevY += deltaStrip;

            // FIRSTS carries over from the previous strip
            int deltaFirstS = items[0].X - firstS;
            Jbig2ArithIntCoder.Encode(encoder, ctxStrip, deltaFirstS);
            firstS += deltaFirstS;
            int x = firstS;

            bool first = true;

            foreach (var (index, symbolX, _) in items) {
                if (!first) {
                    int dS = symbolX - x;
                    Jbig2ArithIntCoder.Encode(encoder, ctxS, dS);
                    x += dS;
                }

                first = false;
                Jbig2ArithIntCoder.EncodeIaid(encoder, ctxIaid, p.SymCodeLen, index);

                // Mirrors the decoder's advance after placement: x ends on the glyph's last
                // column. A glyph at 5, 10 wide, leaves x at 14, so a glyph touching it at 15
                // encodes dS 1.
                x += symbols[index].Width - 1;
            }

            // OOB terminates the symbol strip
            Jbig2ArithIntCoder.Encode(encoder, ctxS, null);
        }
    }

    /// <summary>
    /// Only sets pixels and never clears them, so overlapping glyphs combine by OR, the only
    /// operator the segment decoder accepts.
    /// </summary>
    private static void Blit(Jbig2Bitmap dest, Jbig2Bitmap src, int x, int y) {
        for (int sy = 0; sy < src.Height; sy++) {
            for (int sx = 0; sx < src.Width; sx++) {
                if (src.Get(sx, sy) != 0) {
                    dest.Set(x + sx, y + sy, 1);
                }
            }
        }
    }
}
