/*
 * Holds lookup tables for QR versions 1 to 40. Each table is read with version - 1 as the index,
 * so a version outside that range throws. The per-level tables are indexed by (int)level, and the
 * block methods combine total, data and block counts into per-block sizes.
 */
namespace AlnoTo.Barcode;

/// <summary>
/// Die Versionstabellen des QR-Codes nach ISO/IEC 18004: Symbolgroesse, Codewortzahlen,
/// Blockaufteilung je Fehlerkorrekturstufe, Lage der Ausrichtungsmuster und Breite der Zeichenanzahl.
/// </summary>
internal static class QrVersionTables
{
    // Index 0 ist Version 1.
    private static readonly int[] TotalCodewords = [26, 44, 70, 100, 134, 172, 196, 242, 292, 346, 404, 466, 532, 581, 655, 733, 815, 901, 991, 1085, 1156, 1258, 1364, 1474, 1588, 1706, 1828, 1921, 2051, 2185, 2323, 2465, 2611, 2761, 2876, 3034, 3196, 3362, 3532, 3706];

    /// <summary>
    /// Rows are in the order L, M, Q, H; version 1 gives 19, 16, 13 and 9. They are read with
    /// (int)level, so the enum's values must run 0 to 3 in this order.
    /// </summary>
    private static readonly int[][] DataCodewordsByLevel =
    [
        [19, 34, 55, 80, 108, 136, 156, 194, 232, 274, 324, 370, 428, 461, 523, 589, 647, 721, 795, 861, 932, 1006, 1094, 1174, 1276, 1370, 1468, 1531, 1631, 1735, 1843, 1955, 2071, 2191, 2306, 2434, 2566, 2702, 2812, 2956],
        [16, 28, 44, 64, 86, 108, 124, 154, 182, 216, 254, 290, 334, 365, 415, 453, 507, 563, 627, 669, 714, 782, 860, 914, 1000, 1062, 1128, 1193, 1267, 1373, 1455, 1541, 1631, 1725, 1812, 1914, 1992, 2102, 2216, 2334],
        [13, 22, 34, 48, 62, 76, 88, 110, 132, 154, 180, 206, 244, 261, 295, 325, 367, 397, 445, 485, 512, 568, 614, 664, 718, 754, 808, 871, 911, 985, 1033, 1115, 1171, 1231, 1286, 1354, 1426, 1502, 1582, 1666],
        [9, 16, 26, 36, 46, 60, 66, 86, 100, 122, 140, 158, 180, 197, 223, 253, 283, 313, 341, 385, 406, 442, 464, 514, 538, 596, 628, 661, 701, 745, 793, 845, 901, 961, 986, 1054, 1096, 1142, 1222, 1276],
    ];

    /// <summary>
    /// Reed-Solomon blocks per level and version, in the same row order. Total minus data codewords
    /// must split evenly among these blocks, because the per-block division below drops any
    /// remainder.
    /// </summary>
    private static readonly int[][] BlockCountByLevel =
    [
        [1, 1, 1, 1, 1, 2, 2, 2, 2, 4, 4, 4, 4, 4, 6, 6, 6, 6, 7, 8, 8, 9, 9, 10, 12, 12, 12, 13, 14, 15, 16, 17, 18, 19, 19, 20, 21, 22, 24, 25],
        [1, 1, 1, 2, 2, 4, 4, 4, 5, 5, 5, 8, 9, 9, 10, 10, 11, 13, 14, 16, 17, 17, 18, 20, 21, 23, 25, 26, 28, 29, 31, 33, 35, 37, 38, 40, 43, 45, 47, 49],
        [1, 1, 2, 2, 4, 4, 6, 6, 8, 8, 8, 10, 12, 16, 12, 17, 16, 18, 21, 20, 23, 23, 25, 27, 29, 34, 34, 35, 38, 40, 43, 45, 48, 51, 53, 56, 59, 62, 65, 68],
        [1, 1, 2, 4, 4, 4, 5, 6, 8, 8, 11, 11, 16, 16, 18, 16, 19, 21, 25, 25, 25, 34, 30, 32, 35, 37, 40, 42, 45, 48, 51, 54, 57, 60, 63, 66, 70, 74, 77, 81],
    ];

    /// <summary>
    /// Alignment pattern centres, used on both axes. The last entry is the symbol size minus 7; for
    /// example, version 7 is 45 modules wide and its list ends at 38.
    /// </summary>
    private static readonly int[][] AlignmentPatternPositions =
    [
        [],
        [6, 18],
        [6, 22],
        [6, 26],
        [6, 30],
        [6, 34],
        [6, 22, 38],
        [6, 24, 42],
        [6, 26, 46],
        [6, 28, 50],
        [6, 30, 54],
        [6, 32, 58],
        [6, 34, 62],
        [6, 26, 46, 66],
        [6, 26, 48, 70],
        [6, 26, 50, 74],
        [6, 30, 54, 78],
        [6, 30, 56, 82],
        [6, 30, 58, 86],
        [6, 34, 62, 90],
        [6, 28, 50, 72, 94],
        [6, 26, 50, 74, 98],
        [6, 30, 54, 78, 102],
        [6, 28, 54, 80, 106],
        [6, 32, 58, 84, 110],
        [6, 30, 58, 86, 114],
        [6, 34, 62, 90, 118],
        [6, 26, 50, 74, 98, 122],
        [6, 30, 54, 78, 102, 126],
        [6, 26, 52, 78, 104, 130],
        [6, 30, 56, 82, 108, 134],
        [6, 34, 60, 86, 112, 138],
        [6, 30, 58, 86, 114, 142],
        [6, 34, 62, 90, 118, 146],
        [6, 30, 54, 78, 102, 126, 150],
        [6, 24, 50, 76, 102, 128, 154],
        [6, 28, 54, 80, 106, 132, 158],
        [6, 32, 58, 84, 110, 136, 162],
        [6, 26, 54, 82, 110, 138, 166],
        [6, 30, 58, 86, 114, 142, 170],
    ];

    /// <summary>Seitenlaenge in Modulen: 21 fuer Version 1, je Version vier mehr.</summary>
    public static int GetSymbolSize(int version) => 17 + 4 * version;

    /// <summary>Alle Codewoerter des Symbols, Daten und Fehlerkorrektur.</summary>
    public static int GetTotalCodewords(int version) => TotalCodewords[version - 1];

    /// <summary>Die Datencodewoerter fuer Version und Stufe.</summary>
    public static int GetDataCodewords(int version, QrErrorCorrectionLevel level)
        => DataCodewordsByLevel[(int)level][version - 1];

    /// <summary>Die Fehlerkorrekturcodewoerter eines jeden Blocks.</summary>
    public static int GetErrorCorrectionCodewordsPerBlock(int version, QrErrorCorrectionLevel level)
    {
        // Every block carries the same number of error-correction codewords; only the data lengths
        // differ. Example: version 5, level Q gives (134 - 62) / 4 = 18.
        var blocks = BlockCountByLevel[(int)level][version - 1];
        return (GetTotalCodewords(version) - GetDataCodewords(version, level)) / blocks;
    }

    /// <summary>Die Datencodewoerter je Block; die kurzen Bloecke stehen vorn, die laengeren
    /// tragen ein Codewort mehr.</summary>
    public static IReadOnlyList<int> GetDataCodewordsPerBlock(int version, QrErrorCorrectionLevel level)
    {
        // Example: version 5, level Q has 62 data codewords in 4 blocks. 62 / 4 = 15 with
        // remainder 2, so the result is 15, 15, 16, 16.
        var blocks = BlockCountByLevel[(int)level][version - 1];
        var data = GetDataCodewords(version, level);
        var shortLength = data / blocks;
        var longBlocks = data % blocks;
        var result = new int[blocks];
        for (var index = 0; index < blocks; index++)
        {
            result[index] = index < blocks - longBlocks ? shortLength : shortLength + 1;
        }

        return result;
    }

    /// <summary>Die Mittelpunkte der Ausrichtungsmuster je Achse; leer fuer Version 1.</summary>
    public static IReadOnlyList<int> GetAlignmentPatternPositions(int version) => AlignmentPatternPositions[version - 1];

    /// <summary>Der vier Bit breite Modusindikator.</summary>
    public static int GetModeIndicator(QrEncodingMode mode) => mode switch
    {
        QrEncodingMode.Numeric => 0b0001,
        QrEncodingMode.Alphanumeric => 0b0010,
        _ => 0b0100,
    };

    /// <summary>Die Breite des Zeichenanzahlfeldes; sie waechst mit den Versionen 10 und 27.</summary>
    public static int GetCharacterCountBits(QrEncodingMode mode, int version)
    {
        // Versions 1 to 9 use the first width, 10 to 26 the second and 27 to 40 the third. Byte
        // mode grows from 8 to 16 bits at version 10 and then stays at 16.
        var range = version <= 9 ? 0 : version <= 26 ? 1 : 2;
        return mode switch
        {
            QrEncodingMode.Numeric => new[] { 10, 12, 14 }[range],
            QrEncodingMode.Alphanumeric => new[] { 9, 11, 13 }[range],
            _ => new[] { 8, 16, 16 }[range],
        };
    }
}
