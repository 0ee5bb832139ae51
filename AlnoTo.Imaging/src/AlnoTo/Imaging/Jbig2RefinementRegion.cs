using System;
using System.IO;

namespace AlnoTo.Imaging;

/// <summary>
/// Parameters of a generic refinement region: a <c>Width</c>x<c>Height</c> region refined
/// against a separate reference bitmap, displaced by <c>ReferenceDx</c>/<c>ReferenceDy</c>.
/// Only template 1 (a 10-bit context) is supported.
/// </summary>
public sealed record Jbig2RefinementRegionParameters(
    int Width,
    int Height,
    int Template,
    int ReferenceDx,
    int ReferenceDy,
    bool Tpgron);

/// <summary>
/// JBIG2 generic refinement region coding: every pixel is coded against a context built from
/// four already coded pixels of the bitmap being built plus six pixels of the reference bitmap,
/// displaced by (<see cref="Jbig2RefinementRegionParameters.ReferenceDx"/>, <see cref="Jbig2RefinementRegionParameters.ReferenceDy"/>).
/// With TPGRON, a per-row flag switches typical prediction, under which pixels whose reference
/// neighbourhood is uniform are copied instead of coded.
/// </summary>
public static class Jbig2RefinementRegion {
    /// <summary>2^10 contexts.</summary>
    public const int KontextGroesse = 1024; // template 1 only (10 bits)

    /// <summary>Context used to code the per-row typical prediction flag.</summary>
    private const int TypicalPredictionContext = 8;

    /// <summary>Previous-bitmap (coding) part of the template-1 context, in order.</summary>
    private static readonly (int Dx, int Dy)[] CodingTemplate1 = [(-1, 0), (1, -1), (0, -1), (-1, -1)];

    /// <summary>Reference-bitmap part of the template-1 context, in order.</summary>
    private static readonly (int Dx, int Dy)[] ReferenceTemplate1 = [(0, 0), (1, 0), (-1, 0), (0, 1), (1, 1), (0, -1)];

    /// <summary>Decodes one refinement region of <paramref name="p"/> dimensions against <paramref name="reference"/>.</summary>
    public static Jbig2Bitmap Decode(MqDecoder decoder, Jbig2RefinementRegionParameters p, Jbig2Bitmap reference) {
        // Each call gets a fresh zeroed context array, so no adaptive state carries over between
        // regions.
        return Decode(decoder, p, reference, new int[KontextGroesse]);
    }

    /// <summary>
    /// <paramref name="gr"/> holds the coding contexts and is used as passed, so a caller can share
    /// one array across several regions instead of allocating a fresh one per call.
    /// </summary>
    public static Jbig2Bitmap Decode(MqDecoder decoder, Jbig2RefinementRegionParameters p, Jbig2Bitmap reference, int[] gr) {
        ArgumentNullException.ThrowIfNull(decoder);
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(gr);
        ValidateRegionSize(p);
        int[] contexts = gr;
        Jbig2Bitmap bitmap = new Jbig2Bitmap(p.Width, p.Height);
        // LTP starts off at every region and changes only through the per-row flag.
        bool ltp = false;

        for (int y = 0; y < p.Height; y++) {
            if (p.Tpgron) {
                // The flag toggles LTP rather than setting it, so LTP stays on across rows until
                // another 1 is decoded. The flag is coded in entry 8 of the same array that
                // BuildContext indexes.
                ltp ^= decoder.Decode(contexts, TypicalPredictionContext) == 1;
            }

            for (int x = 0; x < p.Width; x++) {
                // A pixel is copied only when LTP is on and its reference neighbourhood is
                // uniform. No symbol is read for it, and Encode skips exactly the same pixels.
                if (ltp && TryGetReplicatedPixel(reference, x, y, p, out int replicated)) {
                    bitmap.Set(x, y, replicated);
                } else {
                    // The context reads the bitmap while it is being filled. The coding template
                    // only touches the left neighbour and the row above, all of which are already
                    // set.
                    bitmap.Set(x, y, decoder.Decode(contexts, BuildContext(bitmap, reference, x, y, p)));
                }
            }
        }

        return bitmap;
    }

    /// <summary>
    /// Encodes one refinement region — inverse of <see cref="Decode(MqDecoder, Jbig2RefinementRegionParameters, Jbig2Bitmap)"/>
    /// (same contexts, same TPGRON typical prediction).
    /// </summary>
    public static void Encode(MqEncoder encoder, Jbig2Bitmap current, Jbig2RefinementRegionParameters p, Jbig2Bitmap reference) {
        // A fresh context array is used per call, as in Decode.
        Encode(encoder, current, p, reference, new int[KontextGroesse]);
    }

    /// <summary><inheritdoc cref="Decode(MqDecoder, Jbig2RefinementRegionParameters, Jbig2Bitmap, int[])"/></summary>
    public static void Encode(MqEncoder encoder, Jbig2Bitmap current, Jbig2RefinementRegionParameters p, Jbig2Bitmap reference, int[] gr) {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(gr);
        ValidateRegionSize(p);
        int[] contexts = gr;
        bool ltp = false;

        for (int y = 0; y < p.Height; y++) {
            if (p.Tpgron) {
                // The row qualifies when every pixel with a uniform reference neighbourhood
                // already equals that value. The coded bit is the change against the current LTP,
                // which the decoder's XOR undoes.
                bool rowReplicated = TryGetReplicatedRow(current, reference, y, p);
                encoder.Encode(contexts, TypicalPredictionContext, (rowReplicated != ltp) ? 1 : 0);
                ltp = rowReplicated;
            }

            for (int x = 0; x < p.Width; x++) {
                // This skip must match the decoder's test exactly, or the encoder and decoder
                // symbol streams fall out of step.
                if (ltp && TryGetReplicatedPixel(reference, x, y, p, out _)) continue; // decoder replicates, no symbol coded
                encoder.Encode(contexts, BuildContext(current, reference, x, y, p), current.Get(x, y));
            }
        }
    }

    /// <summary>
    /// True when the 3x3 neighbourhood of the pixel's position in <paramref name="reference"/> is
    /// uniform; <paramref name="replicatedValue"/> is then that value.
    /// </summary>
    private static bool TryGetReplicatedPixel(Jbig2Bitmap reference, int x, int y, Jbig2RefinementRegionParameters parameters, out int replicatedValue) {
        // Reference coordinates are offset by the displacement. With ReferenceDx 2, pixel x=5
        // looks at reference x=3.
        int referenceX = x - parameters.ReferenceDx;
        int referenceY = y - parameters.ReferenceDy;
        // The top-left corner serves as the comparison value, and the loop then checks all nine
        // pixels against it.
        int pixel = reference.Get(referenceX - 1, referenceY - 1);
        for (int dy = -1; dy <= 1; dy++) {
            for (int dx = -1; dx <= 1; dx++) {
                if (reference.Get(referenceX + dx, referenceY + dy) != pixel) {
                    replicatedValue = 0;
                    return false;
                }
            }
        }
        replicatedValue = pixel;
        return true;
    }

    /// <summary>
    /// Typical prediction: every pixel of row <paramref name="y"/> of <paramref name="current"/>
    /// whose reference neighbourhood is uniform equals that uniform value.
    /// </summary>
    private static bool TryGetReplicatedRow(Jbig2Bitmap current, Jbig2Bitmap reference, int y, Jbig2RefinementRegionParameters parameters) {
        for (int x = 0; x < parameters.Width; x++) {
            // Pixels with a non-uniform neighbourhood do not matter here, since they are coded
            // either way.
            if (TryGetReplicatedPixel(reference, x, y, parameters, out int replicatedValue) && current.Get(x, y) != replicatedValue) return false;
        }
        return true;
    }

    // MSB first — the first coding-template pixel contributes the most significant bit.
    private static int BuildContext(Jbig2Bitmap bitmap, Jbig2Bitmap reference, int x, int y, Jbig2RefinementRegionParameters parameters) {
        int context = 0;
        // Four coding bits come first, followed by six reference bits, giving a 10-bit context in
        // 0..1023 that fits KontextGroesse. If only the reference centre pixel is set, the context
        // is 1 << 5 = 32.
        foreach ((int dx, int dy) in CodingTemplate1) context = (context << 1) | bitmap.Get(x + dx, y + dy);
        int referenceX = x - parameters.ReferenceDx;
        int referenceY = y - parameters.ReferenceDy;
        foreach ((int dx, int dy) in ReferenceTemplate1) context = (context << 1) | reference.Get(referenceX + dx, referenceY + dy);
        return context;
    }

    private static void ValidateRegionSize(Jbig2RefinementRegionParameters parameters) {
        if (parameters.Width <= 0 || parameters.Height <= 0) throw new InvalidDataException("JBIG2 refinement region dimensions must be positive.");
        // The product is taken in long so large dimensions cannot overflow before the
        // 64-million-pixel limit applies.
        if ((long)parameters.Width * parameters.Height > 64_000_000L) throw new InvalidDataException("JBIG2 refinement region is unreasonably large.");
        if (parameters.Template != 1) throw new NotSupportedException("Only template 1 of the JBIG2 generic refinement region procedure is supported.");
    }
}
