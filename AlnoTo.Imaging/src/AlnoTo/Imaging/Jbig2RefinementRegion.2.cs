/*
 * Codes a generic refinement region pixel by pixel against a reference bitmap with the MQ
 * arithmetic coder, and supports only GR template 1. Decode and Encode both walk rows top to
 * bottom and pixels left to right. Each pixel gets a 10-bit context from four already coded pixels
 * of the current bitmap and six pixels of the shifted reference. With Tpgron set, each row starts
 * with an SLTP bit that toggles a typical-prediction flag. In typical rows, pixels whose 3x3
 * reference neighbourhood is uniform are copied rather than coded, so encoder and decoder must
 * start from equal state in gr and make the same calls in the same order.
 */
namespace AlnoTo.Imaging;

using System;
using System.IO;

public static class Jbig2RefinementRegion
{
    /// <summary>
    /// Ten template pixels give contexts 0 to 1023, so any gr array passed in needs at least this
    /// many entries.
    /// </summary>
    public const int KontextGroesse = 1 << 10;

    // Template 1 braucht nach T.88 Absatz 6.3.5.3 keine adaptiven Pixel.
    private static readonly (int X, int Y)[] CurrentTemplate =
    {
        (-1, 0),
        (1, -1),
        (0, -1),
        (-1, -1)
    };
    /// <summary>
    /// These offsets are relative to (x - ReferenceDx, y - ReferenceDy), and their order fixes
    /// their bit positions in Context.
    /// </summary>
    private static readonly (int X, int Y)[] ReferenceTemplate =
    {
        (0, 0),
        (1, 0),
        (-1, 0),
        (0, 1),
        (1, 1),
        (0, -1)
    };

    // Kontext fuer das SLTP-Bit (T.88 6.3.5.6, TPGRON).
    private const int SltpContext = 8;

    public static Jbig2Bitmap Decode(
        MqDecoder decoder,
        Jbig2RefinementRegionParameters p,
        Jbig2Bitmap reference) =>
        Decode(decoder, p, reference, new int[KontextGroesse]);

    /// <summary>
    /// The gr array holds the adaptive context states and is updated in place, so reusing one array
    /// across regions carries the learned states on; the three-argument overload starts from a new
    /// zeroed array.
    /// </summary>
    public static Jbig2Bitmap Decode(
        MqDecoder decoder,
        Jbig2RefinementRegionParameters p,
        Jbig2Bitmap reference,
        int[] gr)
    {
        ArgumentNullException.ThrowIfNull(decoder);
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(gr);
        Validate(p);

        Jbig2Bitmap current = new(p.Width, p.Height);
        bool ltp = false;
        for (int y = 0; y < p.Height; y++)
        {
            if (p.Tpgron)
            {
                // The bit signals a change, not the value, so a row stays typical until another 1
                // arrives.
                ltp ^= decoder.Decode(gr, SltpContext) == 1;
            }
            for (int x = 0; x < p.Width; x++)
            {
                // T.88 6.3.5.6: im typischen Bereich dieselbe feste Regel wie im Encoder.
                if (ltp && ReferenceUniform(reference, x, y, p, out int uniform))
                {
                    current.Set(x, y, uniform);
                    continue;
                }
                int context = Context(current, reference, x, y, p);
                current.Set(x, y, decoder.Decode(gr, context));
            }
        }
        return current;
    }

    public static void Encode(
        MqEncoder encoder,
        Jbig2Bitmap current,
        Jbig2RefinementRegionParameters p,
        Jbig2Bitmap reference) =>
        Encode(encoder, current, p, reference, new int[KontextGroesse]);

    public static void Encode(
        MqEncoder encoder,
        Jbig2Bitmap current,
        Jbig2RefinementRegionParameters p,
        Jbig2Bitmap reference,
        int[] gr)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(gr);
        Validate(p);

        bool ltp = false;
        for (int y = 0; y < p.Height; y++)
        {
            if (p.Tpgron)
            {
                bool rowTypical = RowIsTypical(current, reference, y, p);
                // Sending the XOR lets the decoder's toggle reproduce rowTypical: for rows
                // typical, typical, atypical the bits sent are 1, 0, 1.
                encoder.Encode(gr, SltpContext, rowTypical ^ ltp ? 1 : 0);
                ltp = rowTypical;
            }
            for (int x = 0; x < p.Width; x++)
            {
                // Ein Decoder mit SLTP=1 erwartet hier kein Pixelbit.
                if (ltp && ReferenceUniform(reference, x, y, p, out _))
                {
                    continue;
                }
                encoder.Encode(gr, Context(current, reference, x, y, p), current.Get(x, y));
            }
        }
    }

    /// <summary>
    /// Reports whether all nine reference pixels around the aligned position share one value and
    /// returns it in value; value is 0 when they differ.
    /// </summary>
    private static bool ReferenceUniform(
        Jbig2Bitmap reference,
        int x,
        int y,
        Jbig2RefinementRegionParameters p,
        out int value)
    {
        int rx = x - p.ReferenceDx;
        int ry = y - p.ReferenceDy;
        int first = reference.Get(rx - 1, ry - 1);
        for (int dy = -1; dy <= 1; dy++)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                if (reference.Get(rx + dx, ry + dy) != first)
                {
                    value = 0;
                    return false;
                }
            }
        }
        value = first;
        return true;
    }

    private static bool RowIsTypical(
        Jbig2Bitmap current,
        Jbig2Bitmap reference,
        int y,
        Jbig2RefinementRegionParameters p)
    {
        // A row counts as typical only if every pixel with a uniform reference neighbourhood
        // already equals that value, which is what lets Encode skip those pixels.
        for (int x = 0; x < p.Width; x++)
        {
            if (ReferenceUniform(reference, x, y, p, out int value) &&
                current.Get(x, y) != value)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Shifts each pixel in as the next lower bit, current template first: with only cur(x-1, y)
    /// and reference(rx, ry) set, the context is 512 + 32 = 544.
    /// </summary>
    private static int Context(
        Jbig2Bitmap cur,
        Jbig2Bitmap reference,
        int x,
        int y,
        Jbig2RefinementRegionParameters p)
    {
        int context = 0;
        foreach ((int dx, int dy) in CurrentTemplate)
        {
            context = (context << 1) | cur.Get(x + dx, y + dy);
        }
        int rx = x - p.ReferenceDx;
        int ry = y - p.ReferenceDy;
        foreach ((int dx, int dy) in ReferenceTemplate)
        {
            context = (context << 1) | reference.Get(rx + dx, ry + dy);
        }
        return context;
    }

    private static void Validate(Jbig2RefinementRegionParameters p)
    {
        if (p.Width <= 0 || p.Height <= 0)
        {
            throw new InvalidDataException("Refinement-Region: unsinnige Masse.");
        }
        // Obergrenze gegen Dekompressionsbomben.
        if ((long)p.Width * p.Height > 64000000L)
        {
            throw new InvalidDataException("Refinement-Region: zu gross.");
        }
        if (p.Template != 1)
        {
            throw new NotSupportedException("Nur GR-Template 1 wird unterstuetzt.");
        }
    }
}
