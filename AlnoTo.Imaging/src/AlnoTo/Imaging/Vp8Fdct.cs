using System;

namespace AlnoTo.Imaging;

/// <summary>Forward transforms for VP8 encoding: the 4x4 DCT per block and the Walsh-Hadamard transform of intra16 DC.</summary>
internal static class Vp8Fdct
{
    /// <summary>
    /// 4x4 DCT of <c>source - prediction</c> into <paramref name="output"/>, in raster order: output[0] is DC, output[1] its horizontal first-order
    /// coefficient, output[4] the vertical one. Fixed-point with the 2217/5352 rotations and a +7 rounding.
    /// </summary>
    public static void Forward(byte[] src, int srcOff, int srcStride, byte[] pred, int predOff, int predStride, short[] output, int outOff)
    {
        Span<int> tmp = stackalloc int[16]; // intermediate (rows first, then columns)
        for (int y = 0; y < 4; y++)
        {
            // Differences range over -255..255, so every intermediate fits comfortably in int.
            int sr = srcOff + y * srcStride, pr = predOff + y * predStride;
            int d0 = src[sr] - pred[pr], d1 = src[sr + 1] - pred[pr + 1], d2 = src[sr + 2] - pred[pr + 2], d3 = src[sr + 3] - pred[pr + 3];
            int a0 = d0 + d3, a1 = d1 + d2, a2 = d1 - d2, a3 = d0 - d3;
            // A flat residual of 1 gives (2 + 2) * 8 = 32 in each row's first term, and output[0]
            // = (4 * 32 + 7) >> 4 = 8.
            tmp[y * 4] = (a0 + a1) * 8; // even row terms are scaled by 8
            tmp[1 + y * 4] = (a2 * 2217 + a3 * 5352 + 1812) >> 9;
            tmp[2 + y * 4] = (a0 - a1) * 8;
            tmp[3 + y * 4] = (a3 * 2217 - a2 * 5352 + 937) >> 9;
        }
        for (int x = 0; x < 4; x++) // column pass, with the final >>4 and a +7 rounding for the even terms
        {
            int a0 = tmp[x], a1 = tmp[4 + x], a2 = tmp[8 + x], a3 = tmp[12 + x];
            int b0 = a0 + a3, b1 = a1 + a2, b2 = a1 - a2, b3 = a0 - a3;
            output[outOff + x] = (short)((b0 + b1 + 7) >> 4);
            // The extra 1 whenever b3 is non-zero is part of the result; removing it changes
            // output[4..7] wherever b3 is non-zero.
            output[outOff + 4 + x] = (short)(((b2 * 2217 + b3 * 5352 + 12000) >> 16) + (b3 != 0 ? 1 : 0));
            output[outOff + 8 + x] = (short)((b0 - b1 + 7) >> 4);
            output[outOff + 12 + x] = (short)((b3 * 2217 - b2 * 5352 + 51000) >> 16);
        }
    }

    /// <summary>
    /// Forward Walsh-Hadamard of the 16 intra16 DC values in <paramref name="dcs"/> into <c>[0]..[15]</c> of <paramref name="output"/>.
    /// </summary>
    public static void ForwardWht(ReadOnlySpan<short> dcs, Span<short> output)
    {
        Span<int> tmp = stackalloc int[16];
        // Columns go first here, unlike Forward, which transforms rows first.
        for (int i = 0; i < 4; i++) // column pass
        {
            short a0 = dcs[i], a1 = dcs[4 + i], a2 = dcs[8 + i], a3 = dcs[12 + i];
            int b0 = a0 + a3, b1 = a1 + a2, b2 = a1 - a2, b3 = a0 - a3;
            tmp[i] = b0 + b1;
            tmp[4 + i] = b3 + b2;
            tmp[8 + i] = b0 - b1;
            tmp[12 + i] = b3 - b2;
        }
        for (int i = 0; i < 4; i++) // row pass, halved by the >>1
        {
            int a0 = tmp[4 * i], a1 = tmp[4 * i + 1], a2 = tmp[4 * i + 2], a3 = tmp[4 * i + 3];
            int c1 = a0 + a3, c2 = a1 + a2, c3 = a1 - a2, c4 = a0 - a3;
            // >> 1 floors negative values. Sixteen DC values of 4 give output[0] = (32 + 32) >> 1
            // = 32 and zeros elsewhere.
            output[4 * i] = (short)((c1 + c2) >> 1);
            output[4 * i + 1] = (short)((c4 + c3) >> 1);
            output[4 * i + 2] = (short)((c1 - c2) >> 1);
            output[4 * i + 3] = (short)((c4 - c3) >> 1);
        }
    }

    /// <summary>
    /// Quantizes one block in place (to dequantized reconstructions) and returns the index of the last non-zero zigzag position + 1
    /// (or <c>first</c> if none). <paramref name="coeffs"/> are raster-order DCT coefficients, except for the DC-less blocks (<paramref name="first"/> = 1),
    /// whose DC lives separately in the intra16 WHT block. <paramref name="levels"/> is a caller-provided 16-element scratch buffer. <paramref name="dcQuant"/> and <paramref name="acQuant"/> are the DC and AC quantizer steps.
    /// </summary>
    public static int Quantize(short[] coeffs, int coeffOff, Span<short> levels, int dcQuant, int acQuant, int first)
    {
        // Positions before first are neither read nor written, so with first = 1 the coefficient
        // at raster 0 is left as it was.
        int last = first - 1;
        for (int z = 0; z < 16; z++)
        {
            levels[z] = 0;
        }
        for (int zigzag = first; zigzag < 16; zigzag++)
        {
            byte pos = Vp8TokenTables.Zigzag[zigzag];
            // Only zigzag index 0 uses dcQuant. A zero step makes the division below throw
            // DivideByZeroException.
            int q = zigzag > 0 ? acQuant : dcQuant;
            int c = coeffs[coeffOff + pos];
            bool neg = c < 0;
            int abs = neg ? -c : c;
            // This rounds abs / q to nearest, halves up. For example, abs 12 at q 8 gives (24 + 8)
            // / 16 = 2. abs 5 at q 8 gives 1, which the dead zone then drops because 20 < 24.
            int level = (abs * 2 + q) / (2 * q); // rounding offset bias = q/2
            if (level == 1 && abs * 4 < q * 3)
            {
                level = 0; // dead zone: lone ±1 coefficients below 0.75 q are dropped
            }
            if (level > 2047 + 67) // coefficients clamp to MAX_LEVEL = 2114 (keeps both the token and the extra-bits range valid)
            {
                level = 2047 + 67;
            }
            if (level != 0)
            {
                last = zigzag;
                levels[zigzag] = (short)(neg ? -level : level);
            }
            // This is written for every visited position, so dropped coefficients become 0 in
            // coeffs and kept ones become level * q; e.g. 12 at q 8 becomes 16.
            coeffs[coeffOff + pos] = (short)((neg ? -level : level) * q); // dequantized reconstruction
        }
        return last + 1;
    }
}
