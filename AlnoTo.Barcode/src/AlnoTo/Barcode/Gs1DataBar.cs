/*
 * Turns a GTIN into GS1 DataBar bar patterns. Each public encoder first calls NormalizeGtin, which
 * returns 14 digits with a checked check digit, and then splits the number formed by the first 13
 * digits into character values. Each value is mapped to a group, a remainder and two sub-values,
 * and GetRssWidths turns each sub-value into element widths by counting width sequences with
 * SubValue and Combins; GetRssValue runs the same count in reverse. A checksum over the widths
 * selects the finder or check patterns. The widths are then either laid out as one element row and
 * expanded into light and dark modules, or split into two rows and copied into a matrix with
 * separator rows for the stacked forms.
 */
using System.Globalization;

namespace AlnoTo.Barcode;

/// <summary>
/// Kodiert GS1 DataBar Omnidirectional, Stacked, Stacked Omnidirectional und Limited (ISO/IEC 24724)
/// aus einer GTIN und haelt die Tabellen, die auch <see cref="Gs1DataBarReader"/> liest.
/// </summary>
public static class Gs1DataBar
{
    /// <summary>Elementgewichte der Pruefsumme (3^k mod 79) je Datenzeichen.</summary>
    internal static readonly int[][] ChecksumWeight =
    [
        [1, 3, 9, 27, 2, 6, 18, 54],
        [4, 12, 36, 29, 8, 24, 72, 58],
        [16, 48, 65, 37, 32, 17, 51, 74],
        [64, 34, 23, 69, 49, 68, 46, 59],
    ];

    /// <summary>Die neun Suchmuster, je fuenf Elementbreiten.</summary>
    internal static readonly int[][] FinderPattern =
    [
        [3, 8, 2, 1, 1],
        [3, 5, 5, 1, 1],
        [3, 3, 7, 1, 1],
        [3, 1, 9, 1, 1],
        [2, 7, 4, 1, 1],
        [2, 5, 6, 1, 1],
        [2, 3, 8, 1, 1],
        [1, 5, 7, 1, 1],
        [1, 3, 9, 1, 1],
    ];

    /// <summary>Je Zeichengruppe: Module der ungeraden Elemente (Striche), ihre groesste Breite,
    /// die Module und groesste Breite der geraden Elemente, die Zahl der Kombinationen der
    /// zweiten Haelfte und der erste Wert der Gruppe. Gruppen 0 bis 4 stehen aussen, 5 bis 8 innen.</summary>
    internal static readonly int[] Modules = [12, 10, 8, 6, 4, 5, 7, 9, 11];
    internal static readonly int[] Widest = [8, 6, 4, 3, 1, 2, 4, 6, 8];
    /// <summary>
    /// In every group the odd and even module counts add up to 16 for the outer groups 0 to 4 and
    /// to 15 for the inner groups 5 to 8. An outer character therefore spans 16 modules and an
    /// inner one 15.
    /// </summary>
    private static readonly int[] ModulesEven = [4, 6, 8, 10, 12, 10, 8, 6, 4];
    private static readonly int[] WidestEven = [1, 3, 5, 6, 8, 7, 5, 3, 1];
    /// <summary>
    /// For outer groups the remainder is divided by this count: the quotient gives the odd value
    /// and the remainder the even value. Inner groups swap the two (see OmnidirectionalCharacter).
    /// </summary>
    internal static readonly int[] TEvenOdd = [1, 10, 34, 70, 126, 4, 20, 48, 81];
    /// <summary>
    /// Start values of the groups. An outer value is looked up only in indices 0 to 4 and an inner
    /// one in 5 to 8, so the zeros at indices 0 and 5 begin each search.
    /// </summary>
    internal static readonly int[] GSum = [0, 161, 961, 2015, 2715, 0, 336, 1036, 1516];

    /// <summary>Die Tabellen von DataBar Limited: sieben Gruppen, Gewichte 3^k mod 89 und die 89
    /// Muster des Pruefzeichens.</summary>
    internal static readonly int[] LimitedModules = [17, 13, 9, 15, 11, 19, 7];
    internal static readonly int[] LimitedWidest = [6, 5, 3, 5, 4, 8, 1];
    /// <summary>
    /// For each Limited group, odd plus even modules add up to 26, the width of one Limited data
    /// character.
    /// </summary>
    private static readonly int[] LimitedModulesEven = [9, 13, 17, 11, 15, 7, 19];
    private static readonly int[] LimitedWidestEven = [3, 4, 6, 4, 5, 1, 8];
    /// <summary>
    /// In LimitedCharacter the quotient of the remainder by this count gives the odd value and the
    /// remainder gives the even value.
    /// </summary>
    internal static readonly int[] LimitedTEven = [28, 728, 6454, 203, 2408, 1, 16632];
    /// <summary>
    /// Ascending, and searched to its last entry, so any value of 1996939 or more falls into group
    /// 6.
    /// </summary>
    internal static readonly int[] LimitedGSum = [0, 183064, 820064, 1000776, 1491021, 1979845, 1996939];

    /// <summary>
    /// Row 0 weights the 14 widths of the left character and row 1 those of the right character.
    /// Their sum modulo 89 selects a row of LimitedFinderPattern.
    /// </summary>
    internal static readonly int[][] LimitedChecksumWeight =
    [
        [1, 3, 9, 27, 81, 65, 17, 51, 64, 14, 42, 37, 22, 66],
        [20, 60, 2, 6, 18, 54, 73, 41, 34, 13, 39, 28, 84, 74],
    ];

    /// <summary>
    /// 89 rows of 14 widths each. EncodeLimited places the row selected by checksum % 89 between
    /// the two data characters.
    /// </summary>
    internal static readonly int[][] LimitedFinderPattern =
    [
        [1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 3, 3, 1, 1],
        [1, 1, 1, 1, 1, 1, 1, 1, 1, 2, 3, 2, 1, 1],
        [1, 1, 1, 1, 1, 1, 1, 1, 1, 3, 3, 1, 1, 1],
        [1, 1, 1, 1, 1, 1, 1, 2, 1, 1, 3, 2, 1, 1],
        [1, 1, 1, 1, 1, 1, 1, 2, 1, 2, 3, 1, 1, 1],
        [1, 1, 1, 1, 1, 1, 1, 3, 1, 1, 3, 1, 1, 1],
        [1, 1, 1, 1, 1, 2, 1, 1, 1, 1, 3, 2, 1, 1],
        [1, 1, 1, 1, 1, 2, 1, 1, 1, 2, 3, 1, 1, 1],
        [1, 1, 1, 1, 1, 2, 1, 2, 1, 1, 3, 1, 1, 1],
        [1, 1, 1, 1, 1, 3, 1, 1, 1, 1, 3, 1, 1, 1],
        [1, 1, 1, 2, 1, 1, 1, 1, 1, 1, 3, 2, 1, 1],
        [1, 1, 1, 2, 1, 1, 1, 1, 1, 2, 3, 1, 1, 1],
        [1, 1, 1, 2, 1, 1, 1, 2, 1, 1, 3, 1, 1, 1],
        [1, 1, 1, 2, 1, 2, 1, 1, 1, 1, 3, 1, 1, 1],
        [1, 1, 1, 3, 1, 1, 1, 1, 1, 1, 3, 1, 1, 1],
        [1, 2, 1, 1, 1, 1, 1, 1, 1, 1, 3, 2, 1, 1],
        [1, 2, 1, 1, 1, 1, 1, 1, 1, 2, 3, 1, 1, 1],
        [1, 2, 1, 1, 1, 1, 1, 2, 1, 1, 3, 1, 1, 1],
        [1, 2, 1, 1, 1, 2, 1, 1, 1, 1, 3, 1, 1, 1],
        [1, 2, 1, 2, 1, 1, 1, 1, 1, 1, 3, 1, 1, 1],
        [1, 3, 1, 1, 1, 1, 1, 1, 1, 1, 3, 1, 1, 1],
        [1, 1, 1, 1, 1, 1, 1, 1, 2, 1, 2, 3, 1, 1],
        [1, 1, 1, 1, 1, 1, 1, 1, 2, 2, 2, 2, 1, 1],
        [1, 1, 1, 1, 1, 1, 1, 1, 2, 3, 2, 1, 1, 1],
        [1, 1, 1, 1, 1, 1, 1, 2, 2, 1, 2, 2, 1, 1],
        [1, 1, 1, 1, 1, 1, 1, 2, 2, 2, 2, 1, 1, 1],
        [1, 1, 1, 1, 1, 1, 1, 3, 2, 1, 2, 1, 1, 1],
        [1, 1, 1, 1, 1, 2, 1, 1, 2, 1, 2, 2, 1, 1],
        [1, 1, 1, 1, 1, 2, 1, 1, 2, 2, 2, 1, 1, 1],
        [1, 1, 1, 1, 1, 2, 1, 2, 2, 1, 2, 1, 1, 1],
        [1, 1, 1, 1, 1, 3, 1, 1, 2, 1, 2, 1, 1, 1],
        [1, 1, 1, 2, 1, 1, 1, 1, 2, 1, 2, 2, 1, 1],
        [1, 1, 1, 2, 1, 1, 1, 1, 2, 2, 2, 1, 1, 1],
        [1, 1, 1, 2, 1, 1, 1, 2, 2, 1, 2, 1, 1, 1],
        [1, 1, 1, 2, 1, 2, 1, 1, 2, 1, 2, 1, 1, 1],
        [1, 1, 1, 3, 1, 1, 1, 1, 2, 1, 2, 1, 1, 1],
        [1, 2, 1, 1, 1, 1, 1, 1, 2, 1, 2, 2, 1, 1],
        [1, 2, 1, 1, 1, 1, 1, 1, 2, 2, 2, 1, 1, 1],
        [1, 2, 1, 1, 1, 1, 1, 2, 2, 1, 2, 1, 1, 1],
        [1, 2, 1, 1, 1, 2, 1, 1, 2, 1, 2, 1, 1, 1],
        [1, 2, 1, 2, 1, 1, 1, 1, 2, 1, 2, 1, 1, 1],
        [1, 3, 1, 1, 1, 1, 1, 1, 2, 1, 2, 1, 1, 1],
        [1, 1, 1, 1, 1, 1, 1, 1, 3, 1, 1, 3, 1, 1],
        [1, 1, 1, 1, 1, 1, 1, 1, 3, 2, 1, 2, 1, 1],
        [1, 1, 1, 1, 1, 1, 1, 2, 3, 1, 1, 2, 1, 1],
        [1, 1, 1, 2, 1, 1, 1, 1, 3, 1, 1, 2, 1, 1],
        [1, 2, 1, 1, 1, 1, 1, 1, 3, 1, 1, 2, 1, 1],
        [1, 1, 1, 1, 1, 1, 2, 1, 1, 1, 2, 3, 1, 1],
        [1, 1, 1, 1, 1, 1, 2, 1, 1, 2, 2, 2, 1, 1],
        [1, 1, 1, 1, 1, 1, 2, 1, 1, 3, 2, 1, 1, 1],
        [1, 1, 1, 1, 1, 1, 2, 2, 1, 1, 2, 2, 1, 1],
        [1, 1, 1, 2, 1, 1, 2, 1, 1, 1, 2, 2, 1, 1],
        [1, 1, 1, 2, 1, 1, 2, 1, 1, 2, 2, 1, 1, 1],
        [1, 1, 1, 2, 1, 1, 2, 2, 1, 1, 2, 1, 1, 1],
        [1, 1, 1, 2, 1, 2, 2, 1, 1, 1, 2, 1, 1, 1],
        [1, 1, 1, 3, 1, 1, 2, 1, 1, 1, 2, 1, 1, 1],
        [1, 2, 1, 1, 1, 1, 2, 1, 1, 1, 2, 2, 1, 1],
        [1, 2, 1, 1, 1, 1, 2, 1, 1, 2, 2, 1, 1, 1],
        [1, 2, 1, 2, 1, 1, 2, 1, 1, 1, 2, 1, 1, 1],
        [1, 1, 1, 1, 2, 1, 1, 1, 1, 1, 2, 3, 1, 1],
        [1, 1, 1, 1, 2, 1, 1, 1, 1, 2, 2, 2, 1, 1],
        [1, 1, 1, 1, 2, 1, 1, 1, 1, 3, 2, 1, 1, 1],
        [1, 1, 1, 1, 2, 1, 1, 2, 1, 1, 2, 2, 1, 1],
        [1, 1, 1, 1, 2, 1, 1, 2, 1, 2, 2, 1, 1, 1],
        [1, 1, 1, 1, 2, 2, 1, 1, 1, 1, 2, 2, 1, 1],
        [1, 2, 1, 1, 2, 1, 1, 1, 1, 1, 2, 2, 1, 1],
        [1, 2, 1, 1, 2, 1, 1, 1, 1, 2, 2, 1, 1, 1],
        [1, 2, 1, 1, 2, 1, 1, 2, 1, 1, 2, 1, 1, 1],
        [1, 2, 1, 1, 2, 2, 1, 1, 1, 1, 2, 1, 1, 1],
        [1, 2, 1, 2, 2, 1, 1, 1, 1, 1, 2, 1, 1, 1],
        [1, 3, 1, 1, 2, 1, 1, 1, 1, 1, 2, 1, 1, 1],
        [1, 1, 2, 1, 1, 1, 1, 1, 1, 1, 2, 3, 1, 1],
        [1, 1, 2, 1, 1, 1, 1, 1, 1, 2, 2, 2, 1, 1],
        [1, 1, 2, 1, 1, 1, 1, 1, 1, 3, 2, 1, 1, 1],
        [1, 1, 2, 1, 1, 1, 1, 2, 1, 1, 2, 2, 1, 1],
        [1, 1, 2, 1, 1, 1, 1, 2, 1, 2, 2, 1, 1, 1],
        [1, 1, 2, 1, 1, 1, 1, 3, 1, 1, 2, 1, 1, 1],
        [1, 1, 2, 1, 1, 2, 1, 1, 1, 1, 2, 2, 1, 1],
        [1, 1, 2, 1, 1, 2, 1, 1, 1, 2, 2, 1, 1, 1],
        [1, 1, 2, 2, 1, 1, 1, 1, 1, 1, 2, 2, 1, 1],
        [2, 1, 1, 1, 1, 1, 1, 1, 1, 2, 2, 2, 1, 1],
        [2, 1, 1, 1, 1, 1, 1, 1, 1, 3, 2, 1, 1, 1],
        [2, 1, 1, 1, 1, 1, 1, 2, 1, 1, 2, 2, 1, 1],
        [2, 1, 1, 1, 1, 1, 1, 2, 1, 2, 2, 1, 1, 1],
        [2, 1, 1, 1, 1, 1, 1, 3, 1, 1, 2, 1, 1, 1],
        [2, 1, 1, 1, 1, 2, 1, 1, 1, 2, 2, 1, 1, 1],
        [2, 1, 1, 1, 1, 2, 1, 2, 1, 1, 2, 1, 1, 1],
        [2, 1, 1, 2, 1, 1, 1, 1, 1, 2, 2, 1, 1, 1],
        [2, 1, 1, 1, 1, 1, 1, 1, 2, 2, 1, 2, 1, 1],
    ];

    /// <summary>Kodiert eine GTIN (13 Ziffern ohne oder 14 Ziffern mit Pruefziffer) als DataBar
    /// Omnidirectional: 96 Module mit den Schutzmustern, von einer Luecke an gerechnet.</summary>
    public static LinearBarcodeSymbol EncodeOmnidirectional(string gtin)
    {
        // NormalizeGtin throws BarcodeEncodingException for anything other than 13 or 14 digits,
        // so OmnidirectionalWidths always receives 14 ASCII digits.
        string full = NormalizeGtin(gtin);
        return ToLinear(OmnidirectionalWidths(full), full);
    }

    /// <summary>Kodiert eine GTIN als DataBar Limited: 79 Module. Nur GTINs mit der fuehrenden
    /// Ziffer 0 oder 1 passen hinein.</summary>
    public static LinearBarcodeSymbol EncodeLimited(string gtin)
    {
        string full = NormalizeGtin(gtin);
        // The comparison is on the character itself: '0' and '1' pass, and any higher digit
        // throws.
        if (full[0] > '1')
        {
            throw new BarcodeEncodingException(
                $"GS1 DataBar Limited nimmt nur GTINs mit fuehrender 0 oder 1 auf; '{full}' beginnt mit {full[0]}.");
        }

        // Only the first 13 digits form the value; the check digit goes only into the returned
        // text.
        long value = long.Parse(full.AsSpan(0, 13), NumberStyles.None, CultureInfo.InvariantCulture);
        // Dividing by 2013571 yields two character values: the quotient for the left character and
        // the remainder for the right one.
        int[] left = LimitedCharacter((int)(value / 2013571L));
        int[] right = LimitedCharacter((int)(value % 2013571L));
        int checksum = 0;
        for (int i = 0; i < 14; i++)
        {
            // Each of the 14 widths of both characters is multiplied by the weight in that
            // character's row and added to the sum.
            checksum += LimitedChecksumWeight[0][i] * left[i] + LimitedChecksumWeight[1][i] * right[i];
        }

        // checksum % 89 lies in 0 to 88, which indexes one of the 89 rows.
        int[] check = LimitedFinderPattern[checksum % 89];
        // Element order starting from a light module: guard 1,1, the 14 widths of the left
        // character, the 14 of the check pattern, the 14 of the right character, and the end guard
        // 1,1,5, giving 47 elements in all.
        var widths = new List<int> { 1, 1 };
        widths.AddRange(left);
        widths.AddRange(check);
        widths.AddRange(right);
        widths.AddRange([1, 1, 5]);
        return ToLinear(widths, full);
    }

    /// <summary>Kodiert eine GTIN als DataBar Stacked: 13 Zeilen zu 50 Modulen, [Zeile, Spalte];
    /// fuenf Zeilen oben, eine Trennzeile, sieben Zeilen unten.</summary>
    public static bool[,] EncodeStacked(string gtin)
    {
        // Stacked reuses the 46 omnidirectional widths and splits them in StackedRows.
        int[] w = OmnidirectionalWidths(NormalizeGtin(gtin));
        (bool[] top, bool[] bottom) = StackedRows(w);
        // Rows 0 to 4 repeat the top row and rows 6 to 12 repeat the bottom row; row 5 is the
        // separator. The separator's columns 0 to 3 and 46 to 49 stay light because a new array is
        // all false.
        var matrix = new bool[13, 50];
        for (int x = 0; x < 50; x++)
        {
            for (int y = 0; y < 5; y++) { matrix[y, x] = top[x]; }
            for (int y = 6; y < 13; y++) { matrix[y, x] = bottom[x]; }
        }

        // Trennzeile: dunkel, wo beide Nachbarzeilen hell sind; wo sie sich unterscheiden, im
        // Wechsel mit dem Modul links davon, beginnend mit einem hellen.
        for (int x = 4; x < 46; x++)
        {
            if (top[x] == bottom[x])
            {
                matrix[5, x] = !top[x];
            }
            else
            {
                // The x > 4 test makes a differing module at column 4 light. After that the value
                // depends on the separator module just set to its left: if column 9 is dark and
                // column 10 differs, column 10 becomes light.
                matrix[5, x] = x > 4 && !matrix[5, x - 1];
            }
        }

        return matrix;
    }

    /// <summary>Kodiert eine GTIN als DataBar Stacked Omnidirectional: 69 Zeilen zu 50 Modulen,
    /// [Zeile, Spalte]; 33 Zeilen oben, drei Trennzeilen, 33 Zeilen unten.</summary>
    public static bool[,] EncodeStackedOmnidirectional(string gtin)
    {
        int[] w = OmnidirectionalWidths(NormalizeGtin(gtin));
        (bool[] top, bool[] bottom) = StackedRows(w);
        // Rows 0 to 32 hold the top row, 33 to 35 are separators, and 36 to 68 hold the bottom
        // row. Separator columns outside 4 to 45 stay light.
        var matrix = new bool[69, 50];
        for (int x = 0; x < 50; x++)
        {
            for (int y = 0; y < 33; y++) { matrix[y, x] = top[x]; }
            for (int y = 36; y < 69; y++) { matrix[y, x] = bottom[x]; }
        }

        // Die aeusseren Trennzeilen kehren ihre Nachbarzeile um, die mittlere wechselt Modul fuer
        // Modul. Ueber dem Suchmuster wechseln die Module neben dessen Luecken hell und dunkel.
        for (int x = 4; x < 46; x++)
        {
            matrix[33, x] = !top[x];
            matrix[35, x] = !bottom[x];
        }

        // Middle separator row 34: dark at the odd columns 5 to 45, light at the even ones.
        for (int x = 5; x < 46; x += 2)
        {
            matrix[34, x] = true;
        }

        // The top row's left finder occupies columns 18 to 32 (two guard modules plus the 16 of
        // outer character one). The bottom row's right finder occupies 17 to 31 (two guard modules
        // plus the 15 of inner character four). These calls run after the plain inversion, so each
        // one reads the inverted module to the left of its first column.
        FinderSeparator(matrix, 33, top, 18, 33);
        FinderSeparator(matrix, 35, bottom, 17, 32);
        return matrix;
    }

    /// <summary>
    /// Overwrites columns from to to − 1 of the row. A module becomes dark only where the
    /// neighbouring row is light and the module to its left is light, so a light run in the
    /// neighbour turns into dark, light, dark, and so on, while modules over dark neighbour modules
    /// become light. from must be at least 1 because column x − 1 is read.
    /// </summary>
    private static void FinderSeparator(bool[,] matrix, int row, bool[] neighbour, int from, int to)
    {
        for (int x = from; x < to; x++)
        {
            matrix[row, x] = !neighbour[x] && !matrix[row, x - 1];
        }
    }

    /// <summary>Liefert den Wert einer Elementgruppe (ISO/IEC 24724, Anhang B). Ist
    /// <paramref name="narrowRequired"/> gesetzt, zaehlen nur Breitenfolgen mit wenigstens einem
    /// schmalen Element.</summary>
    internal static int GetRssValue(int[] widths, int maxWidth, bool narrowRequired)
    {
        int elements = widths.Length;
        int n = 0;
        foreach (int w in widths) { n += w; }
        int value = 0;
        int narrowMask = 0;
        // Counts the width sequences, with the same total modules, element count, width limit and
        // narrow rule, that sort before the given one. For each element except the last it tries
        // every smaller width; the last element is fixed by the total. narrowMask holds a bit for
        // each element that is one module wide so far, which lets SubValue tell whether a narrow
        // element is still required.
        for (int bar = 0; bar < elements - 1; bar++)
        {
            int elmWidth;
            for (elmWidth = 1, narrowMask |= 1 << bar; elmWidth < widths[bar]; elmWidth++, narrowMask &= ~(1 << bar))
            {
                value += SubValue(n, elements, bar, elmWidth, maxWidth, narrowRequired, narrowMask);
            }

            // n becomes the number of modules left for the remaining elements.
            n -= elmWidth;
        }

        return value;
    }

    /// <summary>Die Umkehrung von <see cref="GetRssValue"/>: die Breiten der Elemente fuer einen Wert.</summary>
    internal static int[] GetRssWidths(int value, int n, int elements, int maxWidth, bool narrowRequired)
    {
        // Follows the same order as GetRssValue. For each element it subtracts the per-width
        // sequence count for widths 1, 2 and so on until value would go negative, then keeps that
        // width. The last element takes all remaining modules.
        var widths = new int[elements];
        int narrowMask = 0;
        int bar;
        for (bar = 0; bar < elements - 1; bar++)
        {
            int elmWidth = 1;
            int subValue;
            // The bit is set while the element is tried at width 1 and cleared once wider widths
            // are tried.
            narrowMask |= 1 << bar;
            while (true)
            {
                subValue = SubValue(n, elements, bar, elmWidth, maxWidth, narrowRequired, narrowMask);
                value -= subValue;
                if (value < 0) { break; }
                elmWidth++;
                narrowMask &= ~(1 << bar);
            }

            // Adds back the count of the width that overshot, which leaves the rank within the
            // chosen width.
            value += subValue;
            n -= elmWidth;
            widths[bar] = elmWidth;
        }

        // After the loop, bar is elements − 1, the last element.
        widths[bar] = n;
        return widths;
    }

    /// <summary>
    /// Counts the sequences in which element bar has width elmWidth. There are C(n − elmWidth − 1,
    /// k − 1) ways to split the remaining n − elmWidth modules among the k = elements − bar − 1
    /// remaining elements with at least one module each. Under the narrow rule, when no element so
    /// far is narrow, the sequences in which all k elements are at least two wide are removed.
    /// Sequences with an element over maxWidth are then subtracted: for k &gt; 1 by counting each
    /// too-wide width for one element and multiplying by k, and for k = 1 by one when the last
    /// element would be too wide.
    /// </summary>
    private static int SubValue(int n, int elements, int bar, int elmWidth, int maxWidth, bool narrowRequired, int narrowMask)
    {
        int subValue = Combins(n - elmWidth - 1, elements - bar - 2);
        if (narrowRequired && narrowMask == 0 && n - elmWidth - (elements - bar - 1) >= elements - bar - 1)
        {
            subValue -= Combins(n - elmWidth - (elements - bar), elements - bar - 2);
        }

        if (elements - bar - 1 > 1)
        {
            int lessValue = 0;
            for (int mxwElement = n - elmWidth - (elements - bar - 2); mxwElement > maxWidth; mxwElement--)
            {
                lessValue += Combins(n - elmWidth - mxwElement - 1, elements - bar - 3);
            }

            subValue -= lessValue * (elements - 1 - bar);
        }
        else if (n - elmWidth > maxWidth)
        {
            subValue--;
        }

        return subValue;
    }

    /// <summary>
    /// Computes C(n, r) with n, r ≥ 0. It multiplies from n down to max(r, n − r) + 1, dividing by
    /// 1, 2, … after each factor so the long stays small and every division is exact; any divisors
    /// left over are applied afterwards. Example Combins(5, 2): 5 / 1 = 5, then 5 · 4 / 2 = 10.
    /// When r is 0 no factor is multiplied and the result is 1.
    /// </summary>
    private static int Combins(int n, int r)
    {
        int maxDenom = r < n - r ? n - r : r;
        int minDenom = r < n - r ? r : n - r;
        long value = 1;
        int j = 1;
        for (int i = n; i > maxDenom; i--)
        {
            value *= i;
            if (j <= minDenom)
            {
                value /= j;
                j++;
            }
        }

        for (; j <= minDenom; j++)
        {
            value /= j;
        }

        return (int)value;
    }

    /// <summary>GTIN pruefen: 13 Ziffern erhalten ihre Pruefziffer, 14 Ziffern muessen stimmen.</summary>
    private static string NormalizeGtin(string gtin)
    {
        ArgumentNullException.ThrowIfNull(gtin);
        // A leading "(01)" is removed, so "(01)" plus digits and bare digits are both accepted.
        if (gtin.StartsWith("(01)", StringComparison.Ordinal)) { gtin = gtin[4..]; }
        if ((gtin.Length != 13 && gtin.Length != 14) || !gtin.All(char.IsAsciiDigit))
        {
            throw new BarcodeEncodingException($"GS1 DataBar traegt eine GTIN aus 13 oder 14 Ziffern; angegeben war '{gtin}'.");
        }

        // The check digit comes from EanUpc.CalculateCheckDigit over the first 13 digits. A
        // 13-digit input gets it appended; a 14-digit input must already carry it.
        char check = EanUpc.CalculateCheckDigit(gtin[..13]);
        if (gtin.Length == 14 && gtin[13] != check)
        {
            throw new BarcodeEncodingException($"Die Pruefziffer der GTIN '{gtin}' muss {check} sein.");
        }

        return gtin[..13] + check;
    }

    /// <summary>Die 46 Elementbreiten von DataBar Omnidirectional, mit einer Luecke beginnend.</summary>
    private static int[] OmnidirectionalWidths(string gtin14)
    {
        // The 13 digits before the check digit form a number below 10^13, which fits in a long.
        long value = long.Parse(gtin14.AsSpan(0, 13), NumberStyles.None, CultureInfo.InvariantCulture);
        // The value is split into a left and a right pair by 4537077 (which is 1597 · 2841), and
        // each pair is split by 1597 into two character values. Example: 4537078 gives pairs 1 and
        // 1, and characters 0, 1, 0, 1.
        long leftPair = value / 4537077L;
        long rightPair = value % 4537077L;
        int[] characters = [(int)(leftPair / 1597), (int)(leftPair % 1597), (int)(rightPair / 1597), (int)(rightPair % 1597)];
        var data = new int[4][];
        for (int c = 0; c < 4; c++)
        {
            // Characters 0 and 2 use the outer groups; characters 1 and 3 use the inner groups.
            data[c] = OmnidirectionalCharacter(characters[c], c % 2 == 0);
        }

        int checksum = 0;
        for (int c = 0; c < 4; c++)
        {
            for (int i = 0; i < 8; i++) { checksum += ChecksumWeight[c][i] * data[c][i]; }
        }

        // The sum modulo 79 lies in 0 to 78. The two increments skip 8 and 72, giving 0 to 80,
        // which divides into finder indices 0 to 8. Example: 8 becomes 9, giving finders 1 and 0;
        // 71 becomes 73, giving 8 and 1.
        checksum %= 79;
        if (checksum >= 8) { checksum++; }
        if (checksum >= 72) { checksum++; }
        int[] finderLeft = FinderPattern[checksum / 9];
        int[] finderRight = FinderPattern[checksum % 9];
        var w = new int[46];
        // Layout of the 46 widths: guard 1,1; character 0 forward at 2–9; left finder at 10–14;
        // character 1 reversed at 15–22; character 3 forward at 23–30; right finder reversed at
        // 31–35; character 2 reversed at 36–43; guard 1,1 at 44–45.
        w[0] = w[1] = w[44] = w[45] = 1;
        for (int i = 0; i < 8; i++)
        {
            w[i + 2] = data[0][i];
            w[i + 15] = data[1][7 - i];
            w[i + 23] = data[3][i];
            w[i + 36] = data[2][7 - i];
        }

        for (int i = 0; i < 5; i++)
        {
            w[i + 10] = finderLeft[i];
            w[i + 31] = finderRight[4 - i];
        }

        return w;
    }

    private static int[] OmnidirectionalCharacter(int value, bool outside)
    {
        // An outer value searches groups 0 to 4 and an inner value groups 5 to 8, stopping at the
        // last group whose GSum does not exceed the value. Outer groups take the odd value as the
        // quotient by TEvenOdd, inner groups take the even value as the quotient. The narrow rule
        // applies to the even elements of outer characters and to the odd elements of inner ones.
        // Example: inner value 340 is in group 6, rest 4, so the odd value is 4 % 20 = 4 and the
        // even value is 4 / 20 = 0.
        int group = outside ? 0 : 5;
        int end = outside ? 5 : 9;
        while (group + 1 < end && value >= GSum[group + 1]) { group++; }
        int rest = value - GSum[group];
        int vOdd = outside ? rest / TEvenOdd[group] : rest % TEvenOdd[group];
        int vEven = outside ? rest % TEvenOdd[group] : rest / TEvenOdd[group];
        int[] odd = GetRssWidths(vOdd, Modules[group], 4, Widest[group], !outside);
        int[] even = GetRssWidths(vEven, ModulesEven[group], 4, WidestEven[group], outside);
        // The widths alternate odd, even, odd, and so on, so index 0 is always an odd element.
        var widths = new int[8];
        for (int i = 0; i < 4; i++)
        {
            widths[2 * i] = odd[i];
            widths[2 * i + 1] = even[i];
        }

        return widths;
    }

    /// <summary>
    /// Uses the same scheme over the seven Limited groups, with seven odd and seven even elements;
    /// the narrow rule applies only to the even elements. Example: value 183064 begins group 1 with
    /// rest 0, so both sub-values are 0.
    /// </summary>
    private static int[] LimitedCharacter(int value)
    {
        int group = 0;
        while (group + 1 < LimitedGSum.Length && value >= LimitedGSum[group + 1]) { group++; }
        int rest = value - LimitedGSum[group];
        int[] odd = GetRssWidths(rest / LimitedTEven[group], LimitedModules[group], 7, LimitedWidest[group], false);
        int[] even = GetRssWidths(rest % LimitedTEven[group], LimitedModulesEven[group], 7, LimitedWidestEven[group], true);
        var widths = new int[14];
        for (int i = 0; i < 7; i++)
        {
            widths[2 * i] = odd[i];
            widths[2 * i + 1] = even[i];
        }

        return widths;
    }

    /// <summary>Die beiden Zeilen von DataBar Stacked: oben Zeichen 1, linkes Suchmuster und
    /// Zeichen 2, unten Zeichen 4, rechtes Suchmuster und Zeichen 3, je mit Schutzmustern.</summary>
    private static (bool[] Top, bool[] Bottom) StackedRows(int[] w)
    {
        // The top row takes elements 0–22 and gets a trailing 1,1; the bottom row gets a leading
        // 1,1 followed by elements 23–45. Because the top row starts light and the bottom row
        // dark, every element keeps the colour it has in the single row, and each row adds up to
        // 50 modules.
        var top = new List<int>(w[..23]) { 1, 1 };
        var bottom = new List<int> { 1, 1 };
        bottom.AddRange(w[23..]);
        bool[] topRow = Expand(top, startDark: false);
        bool[] bottomRow = Expand(bottom, startDark: true);
        return (topRow, bottomRow);
    }

    private static bool[] Expand(IReadOnlyList<int> widths, bool startDark)
    {
        // Each width adds that many modules of the current colour, then the colour flips. An empty
        // list produces an empty array.
        var modules = new List<bool>();
        bool dark = startDark;
        foreach (int width in widths)
        {
            for (int i = 0; i < width; i++) { modules.Add(dark); }
            dark = !dark;
        }

        return [.. modules];
    }

    private static LinearBarcodeSymbol ToLinear(IReadOnlyList<int> widths, string gtin14)
    {
        // Linear forms start with a light module, so the first width is always a space.
        bool[] modules = Expand(widths, startDark: false);
        string caption = "(01)" + gtin14;
        // The second array has the same length as the modules and is all false. The single text
        // segment is the "(01)" caption, placed at half the module count.
        return new LinearBarcodeSymbol(modules, new bool[modules.Length], 0, 0, gtin14, caption,
            [new BarcodeTextSegment(caption, modules.Length / 2.0)]);
    }
}
