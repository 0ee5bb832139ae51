/*
 * Recovers the QR error-correction level and mask by matching both copies of the format
 * information against all 32 format words.
 */
namespace AlnoTo.Barcode;

public static partial class QrCodeReader
{
    /// <summary>
    /// Liest Fehlerkorrekturstufe und Maske aus den beiden Kopien der Formatinformation. Gilt das
    /// Formatwort mit dem kleinsten Hamming-Abstand, sofern hoechstens drei Bits abweichen.
    /// </summary>
    private static bool ReadFormat(bool[,] modules, int size, out QrErrorCorrectionLevel level, out int mask)
    {
        level = QrErrorCorrectionLevel.L;
        mask = 0;

        // Die Positionen folgen denen, an die QrMatrixBuilder die 15 Bits schreibt.
        var first = 0;
        var second = 0;

        // First copy: bits 0 to 8 run along index 8 and skip index 6, the timing pattern. Bits 9
        // to 14 then run back from index 5 to 0.
        for (var index = 0; index <= 5; index++)
        {
            first |= Bit(modules[8, index], index);
        }

        first |= Bit(modules[8, 7], 6);
        first |= Bit(modules[8, 8], 7);
        first |= Bit(modules[7, 8], 8);

        for (var index = 9; index < 15; index++)
        {
            first |= Bit(modules[14 - index, 8], index);
        }

        // Second copy: bits 0 to 7 come from size-1 down to size-8 on one axis, and bits 8 to 14
        // from size-7 up to size-1 on the other.
        for (var index = 0; index < 8; index++)
        {
            second |= Bit(modules[size - 1 - index, 8], index);
        }

        for (var index = 8; index < 15; index++)
        {
            second |= Bit(modules[8, size - 15 + index], index);
        }

        var bestDistance = int.MaxValue;

        foreach (var candidateLevel in new[] { QrErrorCorrectionLevel.L, QrErrorCorrectionLevel.M, QrErrorCorrectionLevel.Q, QrErrorCorrectionLevel.H })
        {
            for (var candidateMask = 0; candidateMask < 8; candidateMask++)
            {
                var word = QrInformationCodes.BuildFormatInformation(candidateLevel, candidateMask);
                // Using the nearer of the two copies lets either copy decide when the other is
                // damaged. On a tie, the first level and mask in loop order win.
                var distance = Math.Min(
                    System.Numerics.BitOperations.PopCount((uint)(word ^ first)),
                    System.Numerics.BitOperations.PopCount((uint)(word ^ second)));

                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    level = candidateLevel;
                    mask = candidateMask;
                }
            }
        }

        return bestDistance <= 3;

        static int Bit(bool dark, int index) => dark ? 1 << index : 0;
    }
}
