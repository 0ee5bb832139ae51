/*
 * Codes a 1-bit bitmap as a JBIG2 generic region, either pixel by pixel with an adaptive MQ
 * arithmetic coder or as a CCITT Group 4 (MMR) stream. For arithmetic coding, each pixel's context
 * is built from a template of neighbour offsets, the fixed pixels first and the AT pixels after
 * them, and indexes a state array gb of 2^n entries. Encode and Decode walk the rows top to bottom
 * and must agree on template, AT pixels and TPGDON, because both sides update gb identically.
 * DecodeBitmap and EncodeBitmap run the same pixel loop without TPGDON, using a template and state
 * supplied by the caller.
 */
namespace AlnoTo.Imaging;

/// <summary>Parameter einer generischen JBIG2-Region nach T.88/7.4.6.4; AtX/AtY sind die Versätze der AT-Pixel.</summary>
public sealed record Jbig2GenericRegionParameters(int Width, int Height, int Template, sbyte[] AtX, sbyte[] AtY, bool Tpgdon)
{
    /// <summary>Nominelle AT-Pixel der GB-Templates.</summary>
    public static Jbig2GenericRegionParameters Nominal(int width, int height, int template) => template switch
    {
        0 => new Jbig2GenericRegionParameters(width, height, 0, new sbyte[] { 3, -3, 2, -2 }, new sbyte[] { -1, -1, -2, -2 }, false),
        1 => new Jbig2GenericRegionParameters(width, height, 1, new sbyte[] { 3 }, new sbyte[] { -1 }, false),
        2 => new Jbig2GenericRegionParameters(width, height, 2, new sbyte[] { 2 }, new sbyte[] { -1 }, false),
        3 => new Jbig2GenericRegionParameters(width, height, 3, new sbyte[] { 2 }, new sbyte[] { -1 }, false),
        _ => throw new ArgumentOutOfRangeException(nameof(template), template, "GB-Template muss 0–3 sein."),
    };
}

/// <summary>Decoder und Encoder der generischen Region (T.88/6.2.5).</summary>
public static class Jbig2GenericRegion
{
    // Feste Vorlagenpixel je Template; die AT-Pixel folgen im Kontext danach.
    private static readonly (sbyte X, sbyte Y)[][] Fixed =
    {
        new (sbyte, sbyte)[] { (-1,-2),(0,-2),(1,-2),(-2,-1),(-1,-1),(0,-1),(1,-1),(2,-1),(-4,0),(-3,0),(-2,0),(-1,0) },
        new (sbyte, sbyte)[] { (-1,-2),(0,-2),(1,-2),(2,-2),(-2,-1),(-1,-1),(0,-1),(1,-1),(2,-1),(-3,0),(-2,0),(-1,0) },
        new (sbyte, sbyte)[] { (-1,-2),(0,-2),(1,-2),(-2,-1),(-1,-1),(0,-1),(1,-1),(-2,0),(-1,0) },
        new (sbyte, sbyte)[] { (-3,-1),(-2,-1),(-1,-1),(0,-1),(1,-1),(-4,0),(-3,0),(-2,0),(-1,0) },
    };
    private static (int X, int Y)[] BuildTemplate(Jbig2GenericRegionParameters p)
        => BuildTemplateFor(p.Template, p.AtX, p.AtY);

    /// <summary>
    /// Context used for the per-row TPGDON bit instead of a pixel context; it indexes the same gb
    /// array as the pixel contexts.
    /// </summary>
    private static int SltpContext(int template) => template switch { 0 => 0x9B25, 1 => 0x0795, 2 => 0x00E5, _ => 0x0195 };

    private static bool RowEqualsPrevious(Jbig2Bitmap bmp, int y, int width)
    {
        // Row 0 never counts as a repeat, so the encoder never signals a copied first row.
        if (y == 0) return false;
        for (int x = 0; x < width; x++) if (bmp.Get(x, y) != bmp.Get(x, y - 1)) return false;
        return true;
    }

    internal static (int X, int Y)[] BuildTemplateFor(int template, sbyte[] atX, sbyte[] atY)
    {
        if (template is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(template), template, "GB-Template muss 0–3 sein.");
        // Template 0 takes four AT pixels and the others one, giving 16, 13, 10 and 10 context
        // pixels and gb arrays of 65536, 8192, 1024 and 1024 entries.
        int at = template == 0 ? 4 : 1;
        if (atX.Length != at || atY.Length != at) throw new ArgumentException($"Template {template} erwartet {at} AT-Pixel.", nameof(atX));
        (sbyte X, sbyte Y)[] fixedTemplate = Fixed[template];
        var result = new (int X, int Y)[fixedTemplate.Length + at];
        int index = 0;
        foreach ((sbyte X, sbyte Y) pixel in fixedTemplate) result[index++] = (pixel.X, pixel.Y);
        // The AT pixels come last, so the final AT pixel lands in the lowest context bit.
        for (int i = 0; i < at; i++) result[index++] = (atX[i], atY[i]);
        return result;
    }

    internal static Jbig2Bitmap DecodeBitmap(MqDecoder decoder, int width, int height, (int X, int Y)[] tpl, int[] gb)
    {
        var bmp = new Jbig2Bitmap(width, height);
        for (int y = 0; y < height; y++)
        {
            // The check runs once per row, so truncated input throws before the next row instead
            // of filling it.
            if (decoder.LiestNurNochErfundeneDaten)
                throw new InvalidDataException($"Symbol-Bitmap: die Daten enden nach Zeile {y} von {height}.");
            for (int x = 0; x < width; x++)
            {
                int context = 0;
                // Shifts the template pixels in MSB-first order; neighbours outside the bitmap
                // read as 0 through Get, so template 2 yields a context between 0 and 1023.
                foreach ((int tx, int ty) in tpl)
                    context = (context << 1) | bmp.Get(x + tx, y + ty);
                bmp.Set(x, y, decoder.Decode(gb, context));
            }
        }
        return bmp;
    }

    internal static void EncodeBitmap(MqEncoder encoder, Jbig2Bitmap bitmap, (int X, int Y)[] tpl, int[] gb)
    {
        for (int y = 0; y < bitmap.Height; y++)
            for (int x = 0; x < bitmap.Width; x++)
            {
                int context = 0;
                foreach ((int tx, int ty) in tpl) context = (context << 1) | bitmap.Get(x + tx, y + ty);
                encoder.Encode(gb, context, bitmap.Get(x, y));
            }
    }

    /// <summary>Dekodiert eine generische Region; nur nominelle AT-Pixel werden unterstützt.</summary>
    public static Jbig2Bitmap Decode(MqDecoder decoder, Jbig2GenericRegionParameters p)
    {
        ArgumentNullException.ThrowIfNull(decoder);
        ArgumentNullException.ThrowIfNull(p);
        // gb starts all zero, so each call to Decode begins with fresh adaptive state.
        var tpl = BuildTemplate(p); var gb = new int[1 << tpl.Length];
        Jbig2Bitmap bmp = new(p.Width, p.Height);
        int sltpContext = SltpContext(p.Template);
        bool ltp = false;
        for (int y = 0; y < p.Height; y++)
        {
            if (decoder.LiestNurNochErfundeneDaten)
                throw new InvalidDataException($"Generische Region: die Daten enden nach Zeile {y} von {p.Height}.");
            if (p.Tpgdon)
            {
                // The decoded bit toggles ltp instead of setting it, which mirrors Encode sending
                // same XOR the previous ltp.
                ltp ^= decoder.Decode(gb, sltpContext) == 1;
                // A repeated row copies the row above; on row 0, Get(x, -1) returns 0, so that row
                // comes out white.
                if (ltp) { for (int x = 0; x < p.Width; x++) bmp.Set(x, y, bmp.Get(x, y - 1)); continue; }
            }
            for (int x = 0; x < p.Width; x++)
            {
                int context = 0;
                foreach ((int tx, int ty) in tpl) context = (context << 1) | bmp.Get(x + tx, y + ty);
                bmp.Set(x, y, decoder.Decode(gb, context));
            }
        }
        return bmp;
    }

    /// <summary>Dekodiert eine generische MMR-Region aus einem JBIG2-PDF-Segment.</summary>
    public static Jbig2Bitmap DecodeMmr(ReadOnlySpan<byte> data, int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(width);
        ArgumentOutOfRangeException.ThrowIfNegative(height);
        // Rows are padded to whole bytes, e.g. width 10 gives 2 bytes per row.
        int rowBytes = ((width + 7) / 8);
        var options = new CcittFaxOptions(Columns: width, Rows: height, BlackIs1: true);
        // The size limit is computed with checked, so a huge height times rowBytes throws
        // OverflowException instead of wrapping.
        byte[] raw = CcittFaxDecoder.DecodeGroup4(data, options, checked((long)height * rowBytes + 16));
        Jbig2Bitmap result = new(width, height);
        for (int y = 0; y < height; y++)
        {
            int offset = y * rowBytes;
            for (int x = 0; x < width; x++)
            {
                // Bits are read MSB first: x = 10 reads byte offset + 1 at shift 5.
                int byteIndex = offset + (x >> 3);
                // If the decoded buffer is short, the rest of that row and every later row stay
                // white.
                if (byteIndex >= raw.Length) break;
                result.Set(x, y, (raw[byteIndex] >> (7 - (x & 7))) & 1);
            }
        }
        return result;
    }

    /// <summary>Kodiert ein Jbig2Bitmap als CCITT-Group-4-MMR-Segment.</summary>
    public static byte[] EncodeMmr(Jbig2Bitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        // Row-major order, with true for black, is the layout handed to EncodeGroup4.
        var bits = new bool[bitmap.Width * bitmap.Height];
        int index = 0;
        for (int y = 0; y < bitmap.Height; y++)
            for (int x = 0; x < bitmap.Width; x++)
                bits[index++] = bitmap.Get(x, y) != 0;
        return CcittFaxEncoder.EncodeGroup4(bitmap.Width, bitmap.Height, bits);
    }

    public static void Encode(MqEncoder encoder, Jbig2Bitmap bitmap, Jbig2GenericRegionParameters p)
    {
        ArgumentNullException.ThrowIfNull(encoder); ArgumentNullException.ThrowIfNull(bitmap); ArgumentNullException.ThrowIfNull(p);
        var tpl = BuildTemplate(p); var gb = new int[1 << tpl.Length];
        int sltpContext = SltpContext(p.Template);
        bool ltp = false;
        for (int y = 0; y < p.Height; y++)
        {
            if (p.Tpgdon)
            {
                // Example: rows 3 and 4 that equal their predecessors, followed by a different row
                // 5, send bits 1, 0 and 1, because each bit is same XOR the previous ltp.
                bool same = RowEqualsPrevious(bitmap, y, p.Width);
                encoder.Encode(gb, sltpContext, same ^ ltp ? 1 : 0);
                ltp = same;
                // A repeated row codes no pixels, which matches the decoder copying that row
                // instead of reading it.
                if (same) continue;
            }
            for (int x = 0; x < p.Width; x++)
            {
                int context = 0;
                foreach ((int tx, int ty) in tpl) context = (context << 1) | bitmap.Get(x + tx, y + ty);
                encoder.Encode(gb, context, bitmap.Get(x, y));
            }
        }
    }
}
