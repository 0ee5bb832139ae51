using System;
using System.Collections.Generic;

namespace AlnoTo.Barcode;

public static partial class EanRowDecoder
{
    /// <summary>
    /// Reads an EAN-13 from the runs after the start guard: six left digits in L or G patterns, the
    /// five-run centre guard, six right digits and the three-run end guard. The first digit comes
    /// from the L/G parity of the left half. Returns null when a digit, a guard or the check digit
    /// does not fit.
    /// </summary>
    private static string? TryDecodePattern(List<int> edges, int start, int runCount)
    {
        int position = start;
        Span<int> span = stackalloc int[13];
        Span<int> parity = stackalloc int[6];
        for (int i = 0; i < 6; i++)
        {
            if (!TryDecodeDigit(edges, position, runCount, allowEven: true, out var digit, out var isEven))
            {
                return null;
            }

            span[1 + i] = digit;
            parity[i] = isEven ? 1 : 0;
            position += 4;
        }

        int first = -1;
        foreach (var (pattern, leading) in UpcEParities)
        {
            if (parity.SequenceEqual(pattern))
            {
                first = leading;
                break;
            }
        }

        if (first < 0 || !TryUpcEGuard(edges, position, 5, runCount))
        {
            return null;
        }

        span[0] = first;
        position += 5;
        for (int j = 0; j < 6; j++)
        {
            // Right-hand digits have the L widths with bar and space swapped, so the L table reads them.
            if (!TryDecodeDigit(edges, position, runCount, allowEven: false, out var digit2, out var _))
            {
                return null;
            }

            span[7 + j] = digit2;
            position += 4;
        }

        if (!TryUpcEGuard(edges, position, 3, runCount))
        {
            return null;
        }

        // Weights 1,3,1,... from the left over the first twelve digits.
        int sum = 0;
        for (int k = 0; k < 12; k++)
        {
            sum += span[k] * ((k % 2 == 0) ? 1 : 3);
        }

        if ((10 - sum % 10) % 10 != span[12])
        {
            return null;
        }

        return DigitsToString(span);
    }
}
