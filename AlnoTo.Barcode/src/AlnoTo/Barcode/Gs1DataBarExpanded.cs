/*
 * Encodes a GS1 element string written in bracket form as one row of GS1 DataBar Expanded modules.
 * ToElementString first turns the bracketed fields into a flat string, inserting FNC1 after each
 * field with no fixed length except the last. AppendGeneralPurpose then writes that string as '0'
 * and '1' characters after a five-bit header, moving between numeric, alphanumeric and ISO-646
 * modes. Encode pads the bits to whole 12-bit data characters, turns each into eight widths with
 * CharacterWidths and Gs1DataBar.GetRssWidths, derives a check character from a weighted sum, and
 * lays out all widths with finder patterns between guards before expanding them into modules.
 */
using System.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Kodiert GS1 DataBar Expanded (ISO/IEC 24724): der Elementstring in der Allzweck-Kodierung
/// (Verfahren 00) mit Ziffern-, Alphanumerik- und ISO-646-Modus, in Zeichen zu 12 Bit, mit
/// Pruefzeichen und Suchmustern.
/// </summary>
public static class Gs1DataBarExpanded
{
    /// <summary>Je Gruppe: Module und groesste Breite der ungeraden und geraden Elemente, die
    /// Kombinationen der geraden Haelfte und der erste Wert der Gruppe.</summary>
    private static readonly int[] ModulesOdd = [12, 10, 8, 6, 4];
    /// <summary>
    /// In every group odd plus even modules add up to 17, so each data character spans 17 modules.
    /// </summary>
    private static readonly int[] ModulesEven = [5, 7, 9, 11, 13];
    private static readonly int[] WidestOdd = [7, 5, 4, 3, 1];
    private static readonly int[] WidestEven = [2, 4, 5, 6, 8];
    /// <summary>
    /// CharacterWidths divides the rest by TEven: the quotient gives the odd value and the
    /// remainder the even value.
    /// </summary>
    private static readonly int[] TEven = [4, 20, 52, 104, 204];
    /// <summary>
    /// Start values of the five groups; 3988 begins the last one.
    /// </summary>
    private static readonly int[] GSum = [0, 348, 1388, 2948, 3988];

    /// <summary>Die Suchmuster A1, A2, B1 ... F2, je fuenf Elementbreiten.</summary>
    private static readonly int[][] FinderPattern =
    [
        [1, 8, 4, 1, 1], [1, 1, 4, 8, 1], [3, 6, 4, 1, 1], [1, 1, 4, 6, 3],
        [3, 4, 6, 1, 1], [1, 1, 6, 4, 3], [3, 2, 8, 1, 1], [1, 1, 8, 2, 3],
        [2, 6, 5, 1, 1], [1, 1, 5, 6, 2], [2, 2, 9, 1, 1], [1, 1, 9, 2, 2],
    ];

    /// <summary>Die Folge der Suchmuster (1 = A1 ... 12 = F2) je Zahl der Suchmuster, ab zwei.</summary>
    private static readonly int[][] FinderSequence =
    [
        [1, 2],
        [1, 4, 3],
        [1, 6, 3, 8],
        [1, 10, 3, 8, 5],
        [1, 10, 3, 8, 7, 12],
        [1, 10, 3, 8, 9, 12, 11],
        [1, 2, 3, 4, 5, 6, 7, 8],
        [1, 2, 3, 4, 5, 6, 7, 10, 9],
        [1, 2, 3, 4, 5, 6, 7, 10, 11, 12],
        [1, 2, 3, 4, 5, 8, 7, 10, 9, 12, 11],
    ];

    /// <summary>Die Gewichtszeile je Datenzeichen, nach der Zahl der Datenzeichen.</summary>
    private static readonly int[][] WeightRows =
    [
        [0, 1, 2],
        [0, 5, 6, 3, 4],
        [0, 9, 10, 3, 4, 13, 14],
        [0, 17, 18, 3, 4, 13, 14, 7, 8],
        [0, 17, 18, 3, 4, 13, 14, 11, 12, 21, 22],
        [0, 17, 18, 3, 4, 13, 14, 15, 16, 21, 22, 19, 20],
        [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14],
        [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 17, 18, 15, 16],
        [0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 17, 18, 19, 20, 21, 22],
        [0, 1, 2, 3, 4, 5, 6, 7, 8, 13, 14, 11, 12, 17, 18, 15, 16, 21, 22, 19, 20],
    ];

    /// <summary>Die Elementgewichte der Pruefsumme (3^k mod 211), je Gewichtszeile acht.</summary>
    private static readonly int[][] ChecksumWeight =
    [
        [1, 3, 9, 27, 81, 32, 96, 77],
        [20, 60, 180, 118, 143, 7, 21, 63],
        [189, 145, 13, 39, 117, 140, 209, 205],
        [193, 157, 49, 147, 19, 57, 171, 91],
        [62, 186, 136, 197, 169, 85, 44, 132],
        [185, 133, 188, 142, 4, 12, 36, 108],
        [113, 128, 173, 97, 80, 29, 87, 50],
        [150, 28, 84, 41, 123, 158, 52, 156],
        [46, 138, 203, 187, 139, 206, 196, 166],
        [76, 17, 51, 153, 37, 111, 122, 155],
        [43, 129, 176, 106, 107, 110, 119, 146],
        [16, 48, 144, 10, 30, 90, 59, 177],
        [109, 116, 137, 200, 178, 112, 125, 164],
        [70, 210, 208, 202, 184, 130, 179, 115],
        [134, 191, 151, 31, 93, 68, 204, 190],
        [148, 22, 66, 198, 172, 94, 71, 2],
        [6, 18, 54, 162, 64, 192, 154, 40],
        [120, 149, 25, 75, 14, 42, 126, 167],
        [79, 26, 78, 23, 69, 207, 199, 175],
        [103, 98, 83, 38, 114, 131, 182, 124],
        [161, 61, 183, 127, 170, 88, 53, 159],
        [55, 165, 73, 8, 24, 72, 5, 15],
        [45, 135, 194, 160, 58, 174, 100, 89],
    ];

    /// <summary>Die Sonderzeichen des ISO-646-Modus in der Folge ihrer 8-Bit-Werte ab 232.</summary>
    private const string IsoSpecials = "!\"%&'()*+,-./:;<=>?_ ";

    /// <summary>
    /// FNC1 is carried in the flat string as U+001D. In numeric mode it counts as the value 10.
    /// </summary>
    private const char Fnc1 = '\u001D';

    /// <summary>Kodiert den GS1-Elementstring in Klammerschreibweise, etwa
    /// "(01)09501101530003(10)ABC"; nach einem Feld ohne feste Laenge folgt FNC1.</summary>
    /// <exception cref="BarcodeEncodingException">Der String ist kein gueltiger Elementstring, ein
    /// Zeichen ist nicht kodierbar, oder die Daten sind fuer 22 Symbolzeichen zu lang.</exception>
    public static LinearBarcodeSymbol Encode(string data)
    {
        ArgumentNullException.ThrowIfNull(data);
        string elementString = ToElementString(data);
        // Header: '0', then '00', then two X placeholders at indices 3 and 4 that are overwritten
        // once the symbol size is known. The mode bits follow the header.
        var bits = new StringBuilder("0" + "00" + "XX");
        bool numericAtEnd = AppendGeneralPurpose(bits, elementString);

        // Rounds up to whole 12-bit characters, with a minimum of three: 41 bits give 48, and 20
        // bits give 36.
        int length = Math.Max(36, (bits.Length + 11) / 12 * 12);
        // More than 21 data characters (252 bits) is refused, so with the check character there
        // are at most 22 symbol characters.
        if (length > 21 * 12)
        {
            throw new BarcodeEncodingException(
                $"Der Elementstring '{data}' braucht {length / 12} Datenzeichen; GS1 DataBar Expanded fasst 21.");
        }

        // Fuellung: aus dem Ziffernmodus erst in den Alphanumerik-Modus, dann 00100 im Wechsel.
        if (numericAtEnd && bits.Length < length)
        {
            // Appended only if space is left. '0000' is the same latch numeric mode writes before
            // alphanumeric, and the trailing cut to length trims the last '00100'.
            bits.Append("0000");
        }

        while (bits.Length < length)
        {
            bits.Append("00100");
        }

        bits.Length = length;
        int dataChars = length / 12;
        int symbolChars = dataChars + 1;
        // Index 3 is set when the count of symbol characters (data plus check) is odd, and index 4
        // when it exceeds 14. Example: 4 data characters give 5 symbol characters, so the bits are
        // '1' and '0'.
        bits[3] = symbolChars % 2 == 1 ? '1' : '0';
        bits[4] = symbolChars > 14 ? '1' : '0';

        var widths = new int[dataChars][];
        for (int i = 0; i < dataChars; i++)
        {
            // Each 12-bit slice is read as a binary number from 0 to 4095.
            widths[i] = CharacterWidths(Convert.ToInt32(bits.ToString(i * 12, 12), 2));
        }

        int checksum = 0;
        // WeightRows has one row for every two data-character counts, each row at least dataChars
        // long, and each entry selects a row of ChecksumWeight. Example: 4 data characters use row
        // 1, [0, 5, 6, 3, 4], of which only the first four entries are read.
        int[] weightRow = WeightRows[(dataChars - 2) / 2];
        for (int i = 0; i < dataChars; i++)
        {
            for (int j = 0; j < 8; j++)
            {
                checksum += widths[i][j] * ChecksumWeight[weightRow[i]][j];
            }
        }

        // The check value is 211 · (symbolChars − 4) plus the checksum modulo 211. With 4 symbol
        // characters it is just the remainder; with 5, 211 is added.
        int[] check = CharacterWidths(211 * (symbolChars - 4) + checksum % 211);
        // One finder per two symbol characters, rounded up. Example: 5 symbol characters give 3
        // finders and 3·5 + 5·8 + 4 = 59 elements.
        int finders = (symbolChars + 1) / 2;
        var elements = new int[finders * 5 + symbolChars * 8 + 4];
        elements[0] = elements[1] = elements[^1] = elements[^2] = 1;
        for (int i = 0; i < finders; i++)
        {
            // Each 21-element block is one finder plus the two characters around it, and finder i
            // starts at 21·i + 10. Row finders − 2 of FinderSequence lists the finders; its
            // entries 1–12 become indices 0–11. With two finders the row is [1, 2].
            FinderPattern[FinderSequence[finders - 2][i] - 1].CopyTo(elements, 21 * i + 10);
        }

        // The check character fills elements 2–9, in forward order, to the left of the first
        // finder.
        check.CopyTo(elements, 2);
        for (int i = 0; i < dataChars; i++)
        {
            for (int j = 0; j < 8; j++)
            {
                // Zeichen rechts eines Suchmusters stehen gespiegelt, die links davon vorwaerts.
                if (i % 2 == 1)
                {
                    // Odd character i starts at 21·((i − 1)/2) + 23 and even i at 21·(i/2) + 15.
                    // Example: character 0 fills 15–22 and character 1 fills 23–30.
                    elements[(i - 1) / 2 * 21 + 23 + j] = widths[i][j];
                }
                else
                {
                    elements[i / 2 * 21 + 15 + j] = widths[i][7 - j];
                }
            }
        }

        var modules = new List<bool>();
        // Expansion starts with a light module, so the first guard element is a space.
        bool dark = false;
        foreach (int width in elements)
        {
            for (int k = 0; k < width; k++) { modules.Add(dark); }
            dark = !dark;
        }

        bool[] moduleArray = [.. modules];
        // Both text arguments receive the input exactly as given, not the flat element string.
        return new LinearBarcodeSymbol(moduleArray, new bool[moduleArray.Length], 0, 0, data, data,
            [new BarcodeTextSegment(data, moduleArray.Length / 2.0)]);
    }

    /// <summary>Die Elemente in Klammerschreibweise zum Elementstring; FNC1 trennt ein Feld ohne
    /// feste Laenge vom naechsten.</summary>
    private static string ToElementString(string data)
    {
        // Splits the input at brackets: each identifier runs from '(' to the next ')', and its
        // value runs to the next '(' after that or to the end. A field start that is not '(' or a
        // missing ')' throws; an empty input yields no fields and throws below.
        var elements = new List<Gs1Element>();
        int position = 0;
        while (position < data.Length)
        {
            int close = data.IndexOf(')', position);
            int next = close < 0 ? -1 : data.IndexOf('(', close);
            if (data[position] != '(' || close < 0)
            {
                throw new BarcodeEncodingException(
                    $"Der Elementstring '{data}' steht nicht in Klammerschreibweise, etwa (01)09501101530003(10)ABC.");
            }

            elements.Add(new Gs1Element(data[(position + 1)..close], next < 0 ? data[(close + 1)..] : data[(close + 1)..next]));
            position = next < 0 ? data.Length : next;
        }

        if (elements.Count == 0)
        {
            throw new BarcodeEncodingException("Es ist kein Datenfeld angegeben.");
        }

        var result = new StringBuilder();
        for (int i = 0; i < elements.Count; i++)
        {
            // Validate is called for every field, and its definition is used here only for
            // HasFixedLength.
            Gs1AiDefinition definition = Gs1ApplicationIdentifiers.Validate(elements[i]);
            result.Append(elements[i].ApplicationIdentifier).Append(elements[i].Value);
            // No FNC1 follows the last field, even if it has no fixed length.
            if (!definition.HasFixedLength && i < elements.Count - 1)
            {
                result.Append(Fnc1);
            }
        }

        return result.ToString();
    }

    /// <summary>Die Allzweck-Kodierung, beginnend im Ziffernmodus. Liefert, ob sie im
    /// Ziffernmodus endet.</summary>
    private static bool AppendGeneralPurpose(StringBuilder bits, string s)
    {
        // Steps through s with a mode variable. A continue without i++ writes a latch and handles
        // the same character again in the new mode. ISO mode can leave only for numeric mode,
        // through a digit run or FNC1.
        const int numeric = 0, alphanumeric = 1, iso = 2;
        int mode = numeric;
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (mode == numeric)
            {
                // Packs two numeric values (digits or FNC1) into 7 bits as 11·a + b + 8; two
                // consecutive FNC1 are not packed. Example: "01" gives 9, written 0001001, and '5'
                // followed by FNC1 gives 73.
                if (i + 1 < s.Length && IsNumericValue(c) && IsNumericValue(s[i + 1]) && !(c == Fnc1 && s[i + 1] == Fnc1))
                {
                    Append(bits, 11 * NumericValue(c) + NumericValue(s[i + 1]) + 8, 7);
                    i += 2;
                    continue;
                }

                // A single final character or a non-numeric one latches to alphanumeric with
                // '0000'.
                bits.Append("0000");
                mode = alphanumeric;
                continue;
            }

            if (NumericRunAhead(s, i))
            {
                // In both other modes, a run accepted by NumericRunAhead latches back to numeric
                // with '000'.
                bits.Append("000");
                mode = numeric;
                continue;
            }

            if (char.IsAsciiDigit(c))
            {
                // Outside numeric mode a digit takes 5 bits with the value digit + 5, in
                // alphanumeric and ISO mode alike.
                Append(bits, c - '0' + 5, 5);
            }
            else if (c == Fnc1)
            {
                // FNC1 kehrt in den Ziffernmodus zurueck.
                bits.Append("01111");
                mode = numeric;
            }
            else if (mode == alphanumeric && (char.IsAsciiLetterUpper(c) || "*,-./".Contains(c)))
            {
                // Six bits: 'A'–'Z' map to 32–57, and '*', ',', '-', '.', '/' to 58–62.
                Append(bits, char.IsAsciiLetterUpper(c) ? 32 + c - 'A' : 58 + "*,-./".IndexOf(c), 6);
            }
            else if (mode == alphanumeric)
            {
                // Any other character latches to ISO mode with '00100' and is then encoded again
                // in that mode.
                bits.Append("00100");
                mode = iso;
                continue;
            }
            else if (char.IsAsciiLetterUpper(c))
            {
                // Seven bits: uppercase letters map to 64–89 and lowercase to 90–115, while the
                // specials below take 8 bits starting at 232, in IsoSpecials order.
                Append(bits, 64 + c - 'A', 7);
            }
            else if (char.IsAsciiLetterLower(c))
            {
                Append(bits, 90 + c - 'a', 7);
            }
            else if (IsoSpecials.Contains(c))
            {
                Append(bits, 232 + IsoSpecials.IndexOf(c), 8);
            }
            else
            {
                throw new BarcodeEncodingException($"Das Zeichen '{c}' ist in GS1 DataBar Expanded nicht kodierbar.");
            }

            i++;
        }

        // Encode uses this result to decide whether the padding must first leave numeric mode.
        return mode == numeric;
    }

    /// <summary>Lohnt der Wechsel in den Ziffernmodus: vier Ziffern folgen, oder nur noch
    /// Ziffern in gerader Zahl bis zum Ende.</summary>
    private static bool NumericRunAhead(string s, int i)
    {
        // Counts digits and FNC1 from position i. Example: at "12" ending "AB12" the run is 2 and
        // reaches the end, so the result is true; "AB123" gives 3, which is odd and short, so
        // false.
        int run = 0;
        while (i + run < s.Length && IsNumericValue(s[i + run])) { run++; }
        return run >= 4 || (i + run == s.Length && run >= 2 && run % 2 == 0);
    }

    private static bool IsNumericValue(char c) => char.IsAsciiDigit(c) || c == Fnc1;

    private static int NumericValue(char c) => c == Fnc1 ? 10 : c - '0';

    private static int[] CharacterWidths(int value)
    {
        // Finds the group the same way Gs1DataBar does, capped at 4, and splits the rest by TEven;
        // here the narrow rule applies to the odd elements. Example: value 348 is in group 1 with
        // rest 0.
        int group = 0;
        while (group < 4 && value >= GSum[group + 1]) { group++; }
        int rest = value - GSum[group];
        int[] odd = Gs1DataBar.GetRssWidths(rest / TEven[group], ModulesOdd[group], 4, WidestOdd[group], true);
        int[] even = Gs1DataBar.GetRssWidths(rest % TEven[group], ModulesEven[group], 4, WidestEven[group], false);
        var widths = new int[8];
        for (int i = 0; i < 4; i++)
        {
            widths[2 * i] = odd[i];
            widths[2 * i + 1] = even[i];
        }

        return widths;
    }

    /// <summary>
    /// Writes the lowest count bits of value, most significant first: Append(bits, 9, 7) adds
    /// 0001001.
    /// </summary>
    private static void Append(StringBuilder bits, int value, int count)
    {
        for (int bit = count - 1; bit >= 0; bit--)
        {
            bits.Append((value >> bit & 1) != 0 ? '1' : '0');
        }
    }
}
