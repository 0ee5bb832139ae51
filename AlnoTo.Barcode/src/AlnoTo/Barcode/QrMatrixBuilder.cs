/*
 * Lays out a QR symbol as an [x, y] grid of booleans, alongside a parallel isFunction grid that
 * marks every module reserved for patterns or information. Build first draws the timing, finder
 * and alignment patterns and reserves the format and version areas, so PlaceDataBits fills only
 * the free modules in column-pair zigzag order. It then chooses or takes a mask, flips only the
 * data modules, and writes the real format and version bits last. BuildFunctionMap repeats just
 * the first step, which lets the reader skip the same modules. QrModuleMatrix wraps a finished
 * grid and checks coordinates on access.
 */
using System;

namespace AlnoTo.Barcode;

/// <summary>
/// Baut die Modulmatrix eines QR-Codes auf: Funktionsmuster, Datenfluss, Maskierung
/// und Informationsstreifen.
/// </summary>
internal static class QrMatrixBuilder
{
    /// <summary>
    /// Baut die Matrix aus den Codewörtern; ohne vorgegebene Maske wird die mit der
    /// geringsten Strafpunktzahl gewählt.
    /// </summary>
    internal static (bool[,] Modules, int Mask) Build(
        byte[] codewords,
        int version,
        QrErrorCorrectionLevel level,
        int? forcedMask)
    {
        var size = QrVersionTables.GetSymbolSize(version);
        var modules = new bool[size, size];
        var isFunction = new bool[size, size];

        // Function patterns must exist before the data is placed, because PlaceDataBits skips
        // every module already marked in isFunction.
        DrawFunctionPatterns(modules, isFunction, version);
        PlaceDataBits(modules, isFunction, codewords, size);

        // The format bits encode the mask, so the information areas can only be written once the
        // mask is fixed.
        var mask = forcedMask ?? SelectBestMask(modules, isFunction, version, level);

        // ApplyMask leaves function modules alone, and the format and version bits drawn
        // afterwards are not masked.
        ApplyMask(modules, isFunction, mask, size);
        DrawFormatInformation(modules, isFunction, level, mask, size);
        DrawVersionInformation(modules, isFunction, version, size);

        return (modules, mask);
    }

    /// <summary>
    /// Rekonstruiert dieselbe Funktionsmatrix wie beim Erzeugen: Timing, Findermuster,
    /// Ausrichtungsmuster sowie alle Informationsbereiche sind <c>true</c>.
    /// </summary>
    internal static bool[,] BuildFunctionMap(int version)
    {
        // This follows the same drawing path as Build, so the map matches the encoder's layout
        // module for module; the module values themselves are discarded.
        var size = QrVersionTables.GetSymbolSize(version);
        var modules = new bool[size, size];
        var isFunction = new bool[size, size];

        DrawFunctionPatterns(modules, isFunction, version);
        return isFunction;
    }

    private static void DrawFunctionPatterns(bool[,] modules, bool[,] isFunction, int version)
    {
        var size = modules.GetLength(0);

        // Timing-Muster in Spalte 6 und Zeile 6; die Findermuster überschreiben danach
        // die Abschnitte in ihrem Bereich.
        for (var index = 0; index < size; index++)
        {
            // Column 6 and row 6 are dark at even indices. The finder patterns drawn next
            // overwrite the parts that fall inside them.
            SetFunction(modules, isFunction, 6, index, index % 2 == 0);
            SetFunction(modules, isFunction, index, 6, index % 2 == 0);
        }

        // Finder oben links, oben rechts, unten links
        DrawFinderPattern(modules, isFunction, 3, 3);
        // The centres lie 3 modules from the edges; with side 21 the finders sit at (3,3), (17,3)
        // and (3,17).
        DrawFinderPattern(modules, isFunction, size - 4, 3);
        DrawFinderPattern(modules, isFunction, 3, size - 4);

        var positions = QrVersionTables.GetAlignmentPatternPositions(version);
        // If there is only one position, its single combination counts as a finder overlap and no
        // alignment pattern is drawn.
        var last = positions.Count - 1;

        for (var row = 0; row < positions.Count; row++)
        {
            for (var column = 0; column < positions.Count; column++)
            {
                // Die drei Positionen an den Findermustern werden ausgelassen.
                var overlapsFinder = row == 0 && column == 0 ||
                                     row == 0 && column == last ||
                                     row == last && column == 0;

                if (!overlapsFinder)
                {
                    // These are drawn after the timing lines, so where they cross, the alignment
                    // values win.
                    DrawAlignmentPattern(modules, isFunction, positions[row], positions[column]);
                }
            }
        }

        // Reserving with all-zero bits marks the information areas as function modules, so no data
        // is placed there.
        ReserveInformationAreas(modules, isFunction, version, size);
    }

    /// <summary>
    /// Findermuster: 7×7 samt heller Trennzone, an den Rändern der Matrix beschnitten.
    /// </summary>
    private static void DrawFinderPattern(bool[,] modules, bool[,] isFunction, int centerX, int centerY)
    {
        var size = modules.GetLength(0);

        for (var dx = -4; dx <= 4; dx++)
        {
            for (var dy = -4; dy <= 4; dy++)
            {
                var x = centerX + dx;
                var y = centerY + dy;

                // The 9×9 area is clipped at the matrix edge; the top-left finder, for example,
                // keeps only dx and dy from −3 to 4.
                if (x < 0 || x >= size || y < 0 || y >= size)
                {
                    continue;
                }

                var chebyshev = Math.Max(Math.Abs(dx), Math.Abs(dy));
                // Distances 0, 1 and 3 are dark. Distance 2 forms the light ring and distance 4
                // forms the light separator, which lands in row and column 7 at the top left.
                var dark = chebyshev != 2 && chebyshev != 4;

                SetFunction(modules, isFunction, x, y, dark);
            }
        }
    }

    /// <summary>Ausrichtungsmuster: 5×5 um den angegebenen Mittelpunkt.</summary>
    private static void DrawAlignmentPattern(bool[,] modules, bool[,] isFunction, int centerX, int centerY)
    {
        for (var dx = -2; dx <= 2; dx++)
        {
            for (var dy = -2; dy <= 2; dy++)
            {
                var chebyshev = Math.Max(Math.Abs(dx), Math.Abs(dy));
                // Gives a dark centre, a light ring at distance 1 and a dark outer ring at
                // distance 2.
                var dark = chebyshev != 1;

                SetFunction(modules, isFunction, centerX + dx, centerY + dy, dark);
            }
        }
    }

    /// <summary>Reserviert Formatinformations- und Versionsinformationsbereiche als Platzhalter.</summary>
    private static void ReserveInformationAreas(bool[,] modules, bool[,] isFunction, int version, int size)
    {
        DrawFormatInformationBits(modules, isFunction, 0, size);

        if (version >= 7)
        {
            // Only versions 7 and up have version areas.
            DrawVersionInformationBits(modules, isFunction, 0, size);
        }
    }

    private static void PlaceDataBits(bool[,] modules, bool[,] isFunction, byte[] codewords, int size)
    {
        var bitIndex = 0;
        var totalBits = codewords.Length * 8;

        for (var x = size - 1; x >= 1; x -= 2)
        {
            if (x == 6)
            {
                x = 5;
            }

            for (var upward = 0; upward < size; upward++)
            {
                for (var columnOffset = 0; columnOffset < 2; columnOffset++)
                {
                    var px = x - columnOffset;

                    // Spaltenpaare werden abwechselnd von unten nach oben und von oben nach unten gefüllt.
                    var py = (x + 1 & 2) == 0 ? size - 1 - upward : upward;

                    // Once all codeword bits are placed, the remaining free modules stay light
                    // until masking.
                    if (isFunction[px, py] || bitIndex >= totalBits)
                    {
                        continue;
                    }

                    var value = codewords[bitIndex >> 3];
                    // Bits are taken MSB first; for example, bitIndex 10 reads bit 5 of codeword
                    // 1.
                    modules[px, py] = (value >> (7 - (bitIndex & 7)) & 1) != 0;
                    bitIndex++;
                }
            }
        }
    }

    /// <summary>Wählt die Maske mit der geringsten Strafpunktzahl.</summary>
    private static int SelectBestMask(
        bool[,] modules,
        bool[,] isFunction,
        int version,
        QrErrorCorrectionLevel level)
    {
        var size = modules.GetLength(0);
        var bestMask = 0;
        var bestPenalty = int.MaxValue;

        // Each mask is tried on its own clone, so the unmasked modules stay intact for the final
        // ApplyMask.
        for (var mask = 0; mask < QrMaskPatterns.Count; mask++)
        {
            // Bewertet wird die maskierte Matrix samt der zur Maske gehörenden Formatinformation.
            var candidate = (bool[,])modules.Clone();
            ApplyMask(candidate, isFunction, mask, size);
            DrawFormatInformation(candidate, isFunction, level, mask, size);

            var penalty = QrPenaltyScore.Evaluate(candidate);

            // The strict comparison keeps the lower mask number when two masks tie.
            if (penalty < bestPenalty)
            {
                bestPenalty = penalty;
                bestMask = mask;
            }
        }

        return bestMask;
    }

    private static void ApplyMask(bool[,] modules, bool[,] isFunction, int mask, int size)
    {
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                if (!isFunction[x, y] && QrMaskPatterns.Applies(mask, x, y))
                {
                    // Masking is an XOR, so applying the same mask twice restores the grid.
                    modules[x, y] = !modules[x, y];
                }
            }
        }
    }

    private static void DrawFormatInformation(
        bool[,] modules,
        bool[,] isFunction,
        QrErrorCorrectionLevel level,
        int mask,
        int size) => DrawFormatInformationBits(
            modules,
            isFunction,
            QrInformationCodes.BuildFormatInformation(level, mask),
            size);

    /// <summary>Schreibt die 15 Formatbits an ihre beiden Positionen.</summary>
    private static void DrawFormatInformationBits(bool[,] modules, bool[,] isFunction, int bits, int size)
    {
        // Bits 0–5 an Index 8 der ersten Achse, Positionen 0–5; Bits 6–8 umgehen das Timing-Muster.
        for (var index = 0; index <= 5; index++)
        {
            // Placed in column 8, rows 0–5.
            SetFunction(modules, isFunction, 8, index, GetBit(bits, index));
        }

        // Bit 6 goes to row 7, skipping the timing row 6.
        SetFunction(modules, isFunction, 8, 7, GetBit(bits, 6));
        SetFunction(modules, isFunction, 8, 8, GetBit(bits, 7));
        SetFunction(modules, isFunction, 7, 8, GetBit(bits, 8));

        for (var index = 9; index < 15; index++)
        {
            // Bits 9–14 go to row 8, columns 5 down to 0, which skips column 6: bit 9 lands at x =
            // 5 and bit 14 at x = 0.
            SetFunction(modules, isFunction, 14 - index, 8, GetBit(bits, index));
        }

        // Zweite Kopie: Bits 0–7 vom Ende her, Bits 8–14 am anderen Ende;
        // dazu das stets dunkle Modul.
        for (var index = 0; index < 8; index++)
        {
            // Bits 0–7 go to row 8, from x = size − 1 down to size − 8.
            SetFunction(modules, isFunction, size - 1 - index, 8, GetBit(bits, index));
        }

        for (var index = 8; index < 15; index++)
        {
            // Bits 8–14 go to column 8 from y = size − 7 to size − 1; with side 21, that is rows
            // 14 to 20.
            SetFunction(modules, isFunction, 8, size - 15 + index, GetBit(bits, index));
        }

        // Set even when reserving with zero bits, so this module at (8, size − 8) is always dark;
        // with side 21 it is (8, 13).
        SetFunction(modules, isFunction, 8, size - 8, true);
    }

    private static void DrawVersionInformation(bool[,] modules, bool[,] isFunction, int version, int size)
    {
        if (version < 7)
        {
            return;
        }

        DrawVersionInformationBits(
            modules,
            isFunction,
            QrInformationCodes.BuildVersionInformation(version),
            size);
    }

    /// <summary>Schreibt die beiden 18-Bit-Versionsstreifen einschließlich deren Spiegelung.</summary>
    private static void DrawVersionInformationBits(bool[,] modules, bool[,] isFunction, int bits, int size)
    {
        for (var index = 0; index < 18; index++)
        {
            var dark = GetBit(bits, index);
            // This forms a 3-wide, 6-tall block at x = size − 11 … size − 9, y = 0 … 5, together
            // with its transposed copy. Bit 0 goes to (size − 11, 0) and bit 17 to (size − 9, 5).
            var a = size - 11 + index % 3;
            var b = index / 3;

            SetFunction(modules, isFunction, a, b, dark);
            SetFunction(modules, isFunction, b, a, dark);
        }
    }

    /// <summary>
    /// Bit 0 is the least significant bit; the unsigned shift keeps the sign bit from spreading.
    /// </summary>
    private static bool GetBit(int value, int index) => (value >>> index & 1) != 0;

    private static void SetFunction(bool[,] modules, bool[,] isFunction, int x, int y, bool dark)
    {
        // A later call on the same module overwrites the earlier value; this is how finders
        // override the timing lines.
        modules[x, y] = dark;
        isFunction[x, y] = true;
    }
}

/// <summary>Enthält die reine Modulmatrix eines erzeugten QR-Codes.</summary>
public sealed class QrModuleMatrix
{
    /// <summary>Die kleinste und die groesste QR-Version.</summary>
    public const int MinimumVersion = 1;
    public const int MaximumVersion = 40;

    private readonly bool[,] _modules;

    internal QrModuleMatrix(
        bool[,] modules,
        int version,
        QrErrorCorrectionLevel errorCorrectionLevel,
        QrEncodingMode mode,
        int mask)
    {
        // Keeps the array reference it is given; Size is read from its first dimension.
        _modules = modules;
        Version = version;
        ErrorCorrectionLevel = errorCorrectionLevel;
        Mode = mode;
        Mask = mask;
    }

    /// <summary>Seitenlänge in Modulen.</summary>
    public int Size => _modules.GetLength(0);

    public int Version { get; }

    public QrErrorCorrectionLevel ErrorCorrectionLevel { get; }

    public QrEncodingMode Mode { get; }

    /// <summary>Gewählte Maskennummer (0 bis 7).</summary>
    public int Mask { get; }

    /// <summary><c>true</c> ist ein dunkles Modul; oben links ist 0/0.</summary>
    public bool this[int x, int y]
    {
        get
        {
            return IsDark(x, y);
        }
    }

    public bool IsDark(int x, int y)
    {
        // Both coordinates are checked against Size, which assumes a square grid.
        if (x < 0 || x >= Size)
        {
            throw new ArgumentOutOfRangeException(nameof(x), x, $"Die Spalte muss zwischen 0 und {Size - 1} liegen.");
        }

        if (y < 0 || y >= Size)
        {
            throw new ArgumentOutOfRangeException(nameof(y), y, $"Die Zeile muss zwischen 0 und {Size - 1} liegen.");
        }

        return _modules[x, y];
    }

    /// <summary>Zählt die dunklen Module.</summary>
    public int CountDarkModules()
    {
        var count = 0;

        // Counts every module, including function patterns and information areas.
        for (var y = 0; y < Size; y++)
        {
            for (var x = 0; x < Size; x++)
            {
                if (_modules[x, y])
                {
                    count++;
                }
            }
        }

        return count;
    }
}
