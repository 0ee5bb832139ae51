/*
 * Decodes JPEG AC coefficients with the arithmetic decoder, and all adaptive context states sit in
 * one array that carries over between blocks until Reset. DecodeBlock and DecodeBand decode a
 * first-pass band and store each nonzero value shifted left by al. DecodeBandRefine adds one bit
 * at weight 1 << al to coefficients that earlier passes already set.
 */
using System;
using System.IO;

namespace AlnoTo.Imaging;

// JPEG-arithmetische AC-Koeffizienten.
internal sealed class JpegArithmeticAcModel
{
    /// <summary>
    /// Bins 0..188 hold one triple for each index k = 1..63, starting at 3*(k-1), and the two
    /// magnitude chains follow them; the largest accepted category takes the high chain plus
    /// MagnitudeOffset to bin 217 + 13 + 14 = 244, the last bin.
    /// </summary>
    private const int StatBins = 245;
    private const int LowChainStart = 189;
    private const int HighChainStart = 217;
    private const int MagnitudeOffset = 14;
    private readonly byte[] _stats = new byte[StatBins];

    // AC conditioning: indices up to Kx use the low magnitude context chain.
    internal int Kx { get; set; } = 5;

    internal void Reset() => Array.Clear(_stats);

    internal void DecodeBlock(JpegArithmeticDecoder decoder, Span<int> coefficients)
        => DecodeBand(decoder, coefficients, 1, 63, 0);

    internal void DecodeBand(
        JpegArithmeticDecoder decoder,
        Span<int> coefficients,
        int ss,
        int se,
        int al)
    {
        for (int k = ss; k <= se; k++)
        {
            int baseContext = 3 * (k - 1);
            // Positions after end-of-band, and zeros passed over by the run loop, are never
            // written, so the span must already hold zeros there.
            if (decoder.DecodeBit(_stats, baseContext) != 0)
                return;
            while (decoder.DecodeBit(_stats, baseContext + 1) == 0)
            {
                baseContext += 3;
                k++;
                if (k > se)
                    throw new InvalidDataException("Arithmetischer AC-Lauf laeuft ueber das Band hinaus.");
            }

            int sign = decoder.DecodeFixedBit();
            baseContext += 2;

            int decodedCategory = decoder.DecodeBit(_stats, baseContext);
            if (decodedCategory != 0 && decoder.DecodeBit(_stats, baseContext) != 0)
            {
                decodedCategory <<= 1;
                baseContext = k <= Kx ? LowChainStart : HighChainStart;
                while (decoder.DecodeBit(_stats, baseContext) != 0)
                {
                    decodedCategory <<= 1;
                    if (decodedCategory == 1 << 15) // 2^15
                        throw new InvalidDataException("Arithmetische AC-Betragskategorie ist zu gross.");
                    baseContext++;
                }
            }
            int magnitude = decodedCategory;

            // Categories 0 and 1 skip the loop below, so this offset only matters from 2 upward;
            // for category 4 the loop reads the bits worth 2 and 1, e.g. both set give 7, which is
            // stored as 8 after the increment.
            baseContext += MagnitudeOffset;
            while ((decodedCategory >>= 1) != 0)
            {
                if (decoder.DecodeBit(_stats, baseContext) != 0)
                    magnitude |= decodedCategory;
            }

            magnitude++;
            coefficients[k] = (sign != 0 ? -magnitude : magnitude) << al;
        }
    }

    internal void DecodeBandRefine(
        JpegArithmeticDecoder decoder,
        Span<int> coefficients,
        int ss,
        int se,
        int al)
    {
        int positive = 1 << al;
        int negative = -1 << al;
        // knz is the last index at or below se that is already nonzero, or 0 if there is none;
        // end-of-band is only decoded past it.
        int knz = se;
        while (knz > 0 && coefficients[knz] == 0)
            knz--;

        for (int k = ss; k <= se; k++)
        {
            int baseContext = 3 * (k - 1);
            if (k > knz && decoder.DecodeBit(_stats, baseContext) != 0)
                break;

            while (true)
            {
                if (coefficients[k] != 0)
                {
                    // A correction bit moves the value further from zero, e.g. with al = 2 it
                    // turns -8 into -12.
                    if (decoder.DecodeBit(_stats, baseContext + 2) != 0)
                        coefficients[k] += coefficients[k] < 0 ? negative : positive;
                    break;
                }
                if (decoder.DecodeBit(_stats, baseContext + 1) != 0)
                {
                    coefficients[k] = decoder.DecodeFixedBit() != 0 ? negative : positive;
                    break;
                }
                baseContext += 3;
                k++;
                if (k > se)
                    throw new InvalidDataException("Arithmetischer AC-Verfeinerungslauf laeuft ueber das Band hinaus.");
            }
        }
    }
}
