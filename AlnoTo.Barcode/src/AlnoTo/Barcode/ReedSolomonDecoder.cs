/*
 * Corrects Reed-Solomon codewords over an RsField, treating a codeword's first element as the
 * highest-degree coefficient. TryDecode computes the syndromes and returns a copy at once if all
 * are zero. Otherwise it finds the error locator sigma by Berlekamp-Massey, finds its roots by
 * Chien search, and gets the error values in CorrectErrors by Forney's formula. A final syndrome
 * check rejects any result that is still not a codeword, so false means the errors could not be
 * corrected.
 */
namespace AlnoTo.Barcode;

/// <summary>
/// Reed-Solomon-Dekodierer über einem <see cref="RsField"/>.
/// </summary>
internal static class ReedSolomonDecoder
{
    /// <summary>
    /// Versucht, bis zu floor(ecCount / 2) fehlerhafte Zeichen zu korrigieren.
    /// </summary>
    public static bool TryDecode(IReadOnlyList<int> received, int ecCount, RsField field,
        int firstConsecutiveRoot, out int[]? corrected)
    {
        corrected = null;
        // The input list is copied into message, and all corrections are applied to the copy.
        if (received is null || received.Count == 0 || ecCount < 1 || received.Count > field.Size)
        {
            return false;
        }

        var message = new int[received.Count];
        for (var i = 0; i < received.Count; i++)
        {
            message[i] = received[i];
        }

        // Syndrome S(i) = P(a^(i+fcr)).
        var syndromes = new int[ecCount];
        var hasError = false;
        for (var i = 0; i < ecCount; i++)
        {
            syndromes[i] = EvalAt(message, field.Exp(i + firstConsecutiveRoot), field);
            if (syndromes[i] != 0)
            {
                hasError = true;
            }
        }

        if (!hasError)
        {
            corrected = message;
            return true;
        }

        // Berlekamp-Massey: Fehlerstellenpolynom sigma finden.
        var sigma = BerlekampMassey(syndromes, ecCount, field);

        // Fehlerpositionen per Chien-Suche bestimmen.
        var errorPositions = FindErrorPositions(sigma, message.Length, field);
        if (errorPositions is null)
        {
            return false;
        }

        // Fehler korrigieren.
        if (!CorrectErrors(message, syndromes, sigma, errorPositions, firstConsecutiveRoot, field))
        {
            return false;
        }

        // Plausibilitätsprüfung: alle Syndrome müssen jetzt null sein.
        for (var i = 0; i < ecCount; i++)
        {
            // This check is what rejects some failures. For example, a degree-0 sigma with nonzero
            // syndromes finds no positions and changes nothing, and only this check returns false
            // for it.
            if (EvalAt(message, field.Exp(i + firstConsecutiveRoot), field) != 0)
            {
                return false;
            }
        }

        corrected = message;
        return true;
    }

    /// <summary>
    /// Horner's rule with poly[0] as the highest-degree coefficient: [a, b] at x yields Mul(a, x) ^
    /// b.
    /// </summary>
    private static int EvalAt(int[] poly, int x, RsField field)
    {
        var result = 0;
        foreach (var coef in poly)
        {
            result = field.Mul(result, x) ^ coef;
        }

        return result;
    }

    /// <summary>
    /// Builds sigma with ascending coefficients and sigma[0] = 1. d is the discrepancy between
    /// syndrome n and sigma's prediction; a nonzero d corrects sigma by (d / bPrev) * x^m *
    /// sigmaLast. When 2L &lt;= n, L grows to n + 1 - L, and m restarts at 1.
    /// </summary>
    private static int[] BerlekampMassey(int[] syndromes, int ecCount, RsField field)
    {
        var sigma = new List<int> { 1 };
        var sigmaLast = new List<int> { 1 };
        var L = 0;
        var m = 1;
        var bPrev = 1;
        for (var n = 0; n < ecCount; n++)
        {
            var d = syndromes[n];
            for (var i = 1; i <= L; i++)
            {
                d ^= field.Mul(sigma[i], syndromes[n - i]);
            }

            if (d == 0)
            {
                m++;
            }
            else if (2 * L <= n)
            {
                // Copied before ApplyCorrection changes sigma in place; it becomes the next
                // sigmaLast.
                var temp = new List<int>(sigma);
                var scale = field.Mul(d, field.Inv(bPrev));
                ApplyCorrection(sigma, sigmaLast, m, scale, field);
                L = n + 1 - L;
                sigmaLast = temp;
                bPrev = d;
                m = 1;
            }
            else
            {
                var scale = field.Mul(d, field.Inv(bPrev));
                ApplyCorrection(sigma, sigmaLast, m, scale, field);
                m++;
            }
        }

        return sigma.ToArray();
    }

    /// <summary>
    /// Adds coefficient * x^shift * source to target in place, padding target with zeros so it
    /// fits.
    /// </summary>
    private static void ApplyCorrection(List<int> target, List<int> source, int shift,
        int coefficient, RsField field)
    {
        while (target.Count < source.Count + shift)
        {
            target.Add(0);
        }

        for (var i = 0; i < source.Count; i++)
        {
            target[i + shift] ^= field.Mul(coefficient, source[i]);
        }
    }

    /// <summary>Sucht die Nullstellen von sigma per Chien-Suche.</summary>
    private static List<int>? FindErrorPositions(int[] sigma, int length, RsField field)
    {
        // Trailing zero coefficients left by ApplyCorrection padding are ignored when taking the
        // degree.
        var degree = sigma.Length - 1;
        while (degree > 0 && sigma[degree] == 0)
        {
            degree--;
        }

        var positions = new List<int>();
        for (var i = 0; i < length; i++)
        {
            // A root at a^(-i) places an error at x^i, which is index length - 1 - i because index
            // 0 is the highest degree; i = 0 is the last element.
            var inverted = field.Exp(-i);
            var value = 0;
            for (var j = 0; j < sigma.Length; j++)
            {
                value ^= field.Mul(sigma[j], PowConst(inverted, j, field));
            }

            if (value == 0)
            {
                positions.Add(length - 1 - i);
            }
        }

        return positions.Count == degree ? positions : null;
    }

    private static int PowConst(int x, int power, RsField field)
    {
        var result = 1;
        for (var i = 0; i < power; i++)
        {
            result = field.Mul(result, x);
        }

        return result;
    }

    private static bool CorrectErrors(int[] msg, int[] syndromes, int[] sigma,
        List<int> positions, int fcr, RsField field)
    {
        // evaluator is Omega = S(x) * sigma(x), truncated to ecCount terms, with syndromes[0] as
        // the constant term.
        var syndromeDeg = syndromes.Length;
        var evaluator = new int[syndromeDeg];
        for (var i = 0; i < syndromeDeg; i++)
        {
            var sum = 0;
            for (var j = 0; j <= i && j < sigma.Length; j++)
            {
                sum ^= field.Mul(syndromes[i - j], sigma[j]);
            }

            evaluator[i] = sum;
        }

        foreach (var position in positions)
        {
            // Turns the index back into the locator X = a^code; xInv is X^-1.
            var code = msg.Length - 1 - position;
            var xInv = field.Exp(-code);
            var generator = field.Exp(code);

            var error = 0;
            for (var i = 0; i < syndromeDeg; i++)
            {
                error ^= field.Mul(evaluator[i], PowConst(xInv, i, field));
            }

            // Formal derivative of sigma at X^-1: in characteristic 2 only odd-power terms
            // survive, each losing one power.
            var denominator = 0;
            for (var i = 1; i < sigma.Length; i += 2)
            {
                denominator ^= field.Mul(sigma[i], PowConst(xInv, i - 1, field));
            }

            if (denominator == 0)
            {
                return false;
            }

            var magnitude = field.Mul(error, field.Inv(denominator));
            // Omega / sigma' alone is exact for first root 1. Other first roots need the factor
            // X^(1 - fcr), built from generator when fcr < 1 and from xInv otherwise. The rMQR
            // reader passes 0, giving one extra factor of X.
            if (fcr != 1)
            {
                magnitude = field.Mul(magnitude, fcr < 1 ? PowConst(generator, 1 - fcr, field) : PowConst(xInv, fcr - 1, field));
            }

            msg[position] ^= magnitude;
        }

        return true;
    }
}
