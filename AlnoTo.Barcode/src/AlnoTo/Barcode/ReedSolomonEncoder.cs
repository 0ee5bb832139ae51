/*
 * Computes Reed-Solomon correction codewords with GaloisField256. BuildGeneratorPolynomial forms
 * the generator with roots a^0 to a^(degree-1). ComputeErrorCorrection divides the data, shifted
 * up by that degree, by this generator and returns the remainder. Both keep the highest-degree
 * coefficient first.
 */
namespace AlnoTo.Barcode;

/// <summary>
/// Reed-Solomon-Kodierung über GF(256).
/// </summary>
/// <remarks>
/// Erzeugendes Polynom <c>(a^0 + x) * (a^1 + x) * ... * (a^(k-1) + x)</c>.
/// </remarks>
internal static class ReedSolomonEncoder
{
    /// <summary>Berechnet die Koeffizienten des erzeugenden Polynoms.</summary>
    internal static byte[] BuildGeneratorPolynomial(int degree)
    {
        if (degree < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(degree), degree,
                "Der Grad muss mindestens 1 sein.");
        }

        // result[0] = 1 is the leading coefficient, and each round multiplies by (x + a^i). j runs
        // from high to low, so result[j - 1] still holds the old value when it is read. Example
        // for degree 2: [1, 0, 0] becomes [1, a^0, 0] and then [1, a^0 + a^1, a^0 * a^1].
        var result = new byte[degree + 1];
        result[0] = 1;
        var top = 1;
        for (var i = 0; i < degree; i++)
        {
            var factor = GaloisField256.Exp(i);
            for (var j = top; j >= 1; j--)
            {
                result[j] ^= (byte)GaloisField256.Multiply(result[j - 1], factor);
            }

            top++;
        }

        return result;
    }

    /// <summary>
    /// Berechnet die Fehlerkorrektur-Codewörter zu den Daten.
    /// </summary>
    internal static byte[] ComputeErrorCorrection(ReadOnlySpan<byte> data, int errorCorrectionCodewords)
    {
        if (errorCorrectionCodewords < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(errorCorrectionCodewords),
                errorCorrectionCodewords,
                "Es muss mindestens ein Fehlerkorrektur-Codewort erzeugt werden.");
        }

        var generator = BuildGeneratorPolynomial(errorCorrectionCodewords);
        var buffer = new byte[errorCorrectionCodewords];

        // Division D * x^k durch G per schrittweiser Langdivision.
        foreach (var value in data)
        {
            // buffer is the running remainder, highest term first, and the feedback is the
            // incoming byte plus the term shifted out. generator[0] is skipped because it only
            // cancels that term. Empty data leaves all zeros.
            var factor = value ^ buffer[0];
            Array.Copy(buffer, 1, buffer, 0, buffer.Length - 1);
            buffer[^1] = 0;
            if (factor != 0)
            {
                for (var i = 0; i < buffer.Length; i++)
                {
                    buffer[i] ^= (byte)GaloisField256.Multiply(generator[i + 1], factor);
                }
            }
        }

        return buffer;
    }
}
