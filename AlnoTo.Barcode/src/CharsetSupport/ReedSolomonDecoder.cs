/*
 * Corrects one received Reed–Solomon block on a copy of its input. Decode computes syndromes,
 * builds an error locator with a Berlekamp–Massey iteration, finds error positions by testing
 * every position, computes error values with Forney's formula, and rechecks the syndromes before
 * returning. Received words store the highest-degree coefficient at index 0, while locator
 * polynomials are stored lowest degree first. startPow is the exponent of the first generator root
 * and shifts both the syndromes and the error values.
 */
using System.Diagnostics.CodeAnalysis;

namespace CharsetSupport;

internal static class ReedSolomonDecoder
{
    public static bool Decode(IReadOnlyList<int> received, int eccCodewordCount, GaloisField polynomial, int startPow, [NotNullWhen(true)] out int[]? corrected)
    {
        corrected = null;

        // A block longer than the field size cannot give each position a distinct field element.
        if (received is null || received.Count == 0 || eccCodewordCount < 1 || received.Count > polynomial.FieldSize)
            return false;

        var work = new int[received.Count];
        for (var index = 0; index < received.Count; ++index)
            work[index] = received[index];

        var syndrome = new int[eccCodewordCount];
        var hasError = false;
        for (var index = 0; index < eccCodewordCount; ++index)
        {
            // Syndrome i is the received word evaluated at the field's power i + startPow; if all
            // are zero the copy is returned unchanged.
            syndrome[index] = Evaluate(work, polynomial.Exp(index + startPow), polynomial);
            if (syndrome[index] != 0)
                hasError = true;
        }

        if (!hasError)
        {
            corrected = work;
            return true;
        }

        var errorLocator = ComputeErrorLocator(syndrome, eccCodewordCount, polynomial);
        var errorPositions = FindErrorPositions(errorLocator, work.Length, polynomial);
        if (errorPositions is null)
            return false;

        if (!CorrectErrors(work, syndrome, errorLocator, errorPositions, startPow, polynomial))
            return false;

        // The final syndrome check rejects a correction that does not produce a valid codeword,
        // which can happen when there are too many errors.
        for (var index = 0; index < eccCodewordCount; ++index)
        {
            if (Evaluate(work, polynomial.Exp(index + startPow), polynomial) != 0)
                return false;
        }

        corrected = work;
        return true;
    }

    /// <summary>
    /// Horner's rule with the first coefficient highest: [a, b, c] gives a·x² + b·x + c.
    /// </summary>
    private static int Evaluate(int[] coefficients, int value, GaloisField polynomial)
    {
        var result = 0;
        foreach (var coefficient in coefficients)
            result = polynomial.Multiply(result, value) ^ coefficient;
        return result;
    }

    private static int[] ComputeErrorLocator(int[] syndrome, int eccCodewordCount, GaloisField polynomial)
    {
        var errorLocator = new List<int> { 1 };
        var oldErrorLocator = new List<int> { 1 };
        var errorCount = 0;
        var multiplyCount = 1;
        var lastDiscrepancy = 1;

        for (var syndromeIndex = 0; syndromeIndex < eccCodewordCount; ++syndromeIndex)
        {
            // The discrepancy is the current syndrome plus the locator's prediction from the
            // earlier syndromes.
            var discrepancy = syndrome[syndromeIndex];
            for (var index = 1; index <= errorCount; ++index)
                discrepancy ^= polynomial.Multiply(errorLocator[index], syndrome[syndromeIndex - index]);

            if (discrepancy == 0)
            {
                ++multiplyCount;
                continue;
            }

            // The locator length grows only when 2L ≤ n; the old locator and discrepancy are saved
            // first, and multiplyCount restarts as the x-shift applied to the old locator.
            if (2 * errorCount <= syndromeIndex)
            {
                var tempPoly = new List<int>(errorLocator);
                var factor = polynomial.Multiply(discrepancy, polynomial.Inverse(lastDiscrepancy));
                AddOrSubtractPolynomials(errorLocator, oldErrorLocator, multiplyCount, factor, polynomial);
                errorCount = syndromeIndex + 1 - errorCount;
                oldErrorLocator = tempPoly;
                lastDiscrepancy = discrepancy;
                multiplyCount = 1;
            }
            else
            {
                var factor = polynomial.Multiply(discrepancy, polynomial.Inverse(lastDiscrepancy));
                AddOrSubtractPolynomials(errorLocator, oldErrorLocator, multiplyCount, factor, polynomial);
                ++multiplyCount;
            }
        }

        return [.. errorLocator];
    }

    /// <summary>
    /// Computes into += scalar · x^multiplyCount · from, padding into with zeros; in this field XOR
    /// is both addition and subtraction.
    /// </summary>
    private static void AddOrSubtractPolynomials(List<int> into, List<int> from, int multiplyCount, int scalar, GaloisField polynomial)
    {
        while (into.Count < from.Count + multiplyCount)
            into.Add(0);

        for (var index = 0; index < from.Count; ++index)
            into[index + multiplyCount] ^= polynomial.Multiply(scalar, from[index]);
    }

    private static List<int>? FindErrorPositions(int[] errorLocator, int length, GaloisField polynomial)
    {
        // The locator's degree after trimming zero high coefficients is the expected error count.
        var numberOfErrors = errorLocator.Length - 1;
        while (numberOfErrors > 0 && errorLocator[numberOfErrors] == 0)
            --numberOfErrors;

        var result = new List<int>();
        for (var index = 0; index < length; ++index)
        {
            // A root at the field's power -index means an error at array position length - 1 -
            // index, because the array's last entry is degree 0.
            var powed = polynomial.Exp(-index);
            var sum = 0;
            for (var coefficientIndex = 0; coefficientIndex < errorLocator.Length; ++coefficientIndex)
                sum ^= polynomial.Multiply(errorLocator[coefficientIndex], Power(powed, coefficientIndex, polynomial));

            if (sum != 0)
                continue;

            result.Add(length - 1 - index);
        }

        // A root count that differs from the degree means the block cannot be corrected, so null
        // is returned.
        return result.Count == numberOfErrors ? result : null;
    }

    private static bool CorrectErrors(
        int[] received,
        int[] syndrome,
        int[] errorLocator,
        List<int> errorPositions,
        int startPow,
        GaloisField polynomial)
    {
        // Error evaluator: the syndromes times the locator, truncated to the syndrome count.
        var differenceSoFar = new int[syndrome.Length];
        for (var index = 0; index < syndrome.Length; ++index)
        {
            var errorCoefficients = 0;
            for (var inner = 0; inner <= index && inner < errorLocator.Length; ++inner)
                errorCoefficients ^= polynomial.Multiply(syndrome[index - inner], errorLocator[inner]);
            differenceSoFar[index] = errorCoefficients;
        }

        foreach (var position in errorPositions)
        {
            var exponent = received.Length - 1 - position;
            var exponentXi = polynomial.Exp(-exponent);
            var power = polynomial.Exp(exponent);

            var bigOmega = 0;
            for (var index = 0; index < differenceSoFar.Length; ++index)
                bigOmega ^= polynomial.Multiply(differenceSoFar[index], Power(exponentXi, index, polynomial));

            var tmp = 0;
            // In characteristic 2 the formal derivative keeps only odd-degree terms, each lowered
            // by one degree.
            for (var index = 1; index < errorLocator.Length; index += 2)
                tmp ^= polynomial.Multiply(errorLocator[index], Power(exponentXi, index - 1, polynomial));

            if (tmp == 0)
                return false;

            var result = polynomial.Multiply(bigOmega, polynomial.Inverse(tmp));
            // With startPow 0, as the reader uses, the value is multiplied by the position's field
            // element once.
            if (startPow != 1)
                result = polynomial.Multiply(result, startPow < 1 ? Power(power, 1 - startPow, polynomial) : Power(exponentXi, startPow - 1, polynomial));

            received[position] ^= result;
        }

        return true;
    }

    /// <summary>
    /// Repeated multiplication; an exponent of 0 returns 1.
    /// </summary>
    private static int Power(int value, int exponent, GaloisField polynomial)
    {
        var answer = 1;
        for (var index = 0; index < exponent; index++)
            answer = polynomial.Multiply(answer, value);
        return answer;
    }
}
