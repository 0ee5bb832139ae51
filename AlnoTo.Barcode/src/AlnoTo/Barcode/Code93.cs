using System.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Encodes Code 93 symbols.
/// </summary>
public static class Code93
{
    /// <summary>
    /// The minimum quiet zone required on each side of a Code 93 symbol, in modules.
    /// </summary>
    public const int QuietZoneModules = 10;

    /// <summary>
    /// Values 0 to 42 index this set. Values 43 to 46 are the four shift characters, which have
    /// patterns but no character here.
    /// </summary>
    private const string CharacterSet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";
    /// <summary>
    /// Each six-element pattern sums to nine modules, start and characters alike. The termination
    /// adds a one-module bar to the stop, ten modules in all.
    /// </summary>
    private const string StartStop = "111141";
    private const string Termination = "1111411";

    /// <summary>
    /// Calculates a Code 93 symbol's two check characters the way the symbol itself does:
    /// C over the data with weights up to twenty, then K over the data and C with weights
    /// up to fifteen - both modulo forty-seven, weighted from the right.
    /// </summary>
    /// <param name="data">The data to check.</param>
    /// <returns>The C and K characters.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="data"/> is <see langword="null"/>.</exception>
    /// <exception cref="BarcodeEncodingException"><paramref name="data"/> contains a character outside Code 93's standard character set.</exception>
    public static (char C, char K) CalculateCheckCharacters(string data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var values = new List<int>(data.Length);
        foreach (char c in data)
        {
            int index = CharacterSet.IndexOf(c, StringComparison.Ordinal);
            if (index < 0)
            {
                throw new BarcodeEncodingException(
                    $"Code 93's check characters cover its standard character set ({CharacterSet}); " +
                    $"'{c}' is outside it.");
            }

            values.Add(index);
        }

        // C must be appended before K is computed, since K's sum covers C.
        int cCheck = Checksum(values, 20);
        values.Add(cCheck);
        int kCheck = Checksum(values, 15);
        // Shift values 43 to 46 are given as 'a' to 'd'.
        return (cCheck < CharacterSet.Length ? CharacterSet[cCheck] : (char)('a' + cCheck - CharacterSet.Length),
                kCheck < CharacterSet.Length ? CharacterSet[kCheck] : (char)('a' + kCheck - CharacterSet.Length));
    }

    private static int Checksum(List<int> values, int maximumWeight)
    {
        int sum = 0;
        int weight = 1;
        // Weights start at 1 on the rightmost value and wrap back to 1 after the maximum. For
        // "AB", C = (11×1 + 10×2) % 47 = 31, 'V', and K = (31×1 + 11×2 + 10×3) % 47 = 83 % 47 =
        // 36, '-'.
        for (int i = values.Count - 1; i >= 0; i--)
        {
            sum += values[i] * weight;
            weight++;
            if (weight > maximumWeight)
            {
                weight = 1;
            }
        }

        return sum % 47;
    }

    /// <summary>
    /// Encodes <paramref name="data"/> into a Code 93 symbol with its two mandatory
    /// modulo-47 check characters and the data as its caption. With
    /// <see cref="Code93Options.FullAscii"/> the encoder accepts any ASCII text, mapping
    /// each character that the standard set lacks to a shift character plus a letter.
    /// </summary>
    /// <param name="data">The data to encode.</param>
    /// <param name="options">The symbology options, or <see langword="null"/> for the defaults.</param>
    /// <returns>The symbol.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="data"/> is <see langword="null"/>.</exception>
    /// <exception cref="BarcodeEncodingException">
    /// <paramref name="data"/> is empty, or contains a character outside the encoded set,
    /// which Code 93 cannot encode in this encoder.
    /// </exception>
    public static LinearBarcodeSymbol Encode(string data, Code93Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        options ??= new Code93Options();
        if (data.Length == 0)
        {
            throw new BarcodeEncodingException("Code 93 cannot encode empty data.");
        }

        // In full ASCII mode the values may include shift values, and both checks are computed
        // over them.
        List<int> values = CharacterValues(data, options.FullAscii);
        int cCheck = Checksum(values, 20);
        values.Add(cCheck);
        int kCheck = Checksum(values, 15);
        values.Add(kCheck);

        var modules = new List<bool>();
        // Characters abut without gaps, since each pattern starts with a bar and ends with a
        // space. "A" makes 9 + 3 × 9 + 10 = 46 modules.
        AppendNarrow(modules, StartStop);
        foreach (int value in values)
        {
            AppendNarrow(modules, Patterns[value]);
        }

        AppendNarrow(modules, Termination);
        // The caption is the data as given; the check characters and shift pairs appear only in
        // the bars.
        return new LinearBarcodeSymbol(
            modules.ToArray(),
            new bool[modules.Count],
            QuietZoneModules,
            QuietZoneModules,
            data,
            data,
            [new BarcodeTextSegment(data, modules.Count / 2.0)]);
    }

    private static List<int> CharacterValues(string data, bool fullAscii)
    {
        var values = new List<int>(data.Length);
        if (!fullAscii)
        {
            foreach (char c in data)
            {
                int index = CharacterSet.IndexOf(c, StringComparison.Ordinal);
                if (index < 0)
                {
                    throw new BarcodeEncodingException(
                        $"The data contains '{c}', which Code 93's standard character set " +
                        $"({CharacterSet}) cannot encode; its two ASCII fallback characters are the " +
                        "spaces, for which this encoder declines rather than improvising one, and " +
                        "'s free-form assignment is not implemented.");
                }

                values.Add(index);
            }

            return values;
        }

        foreach (char c in data)
        {
            // Characters above 127 are refused before indexing, so Ascii[c] is always in range.
            if (c > 127)
            {
                throw new BarcodeEncodingException(
                    $"The character '{c}' (U+{(int)c:X4}) lies outside ASCII; Code 93's " +
                    "full ASCII free form encodes only the seven-bit character set.");
            }

            values.AddRange(Ascii[c]);
        }

        return values;
    }

    private static int[][] BuildAscii()
    {
        // Every index from 0 to 127 is filled, so Ascii[c] is never null for ASCII input.
        var table = new int[128][];
        table[0] = [GetShiftValue('%'), GetCharacterValue('U')];
        for (int i = 1; i <= 26; i++)
        {
            table[i] = [GetShiftValue('$'), GetCharacterValue((char)('A' + i - 1))];
        }

        for (int i = 27; i <= 31; i++)
        {
            table[i] = [GetShiftValue('%'), GetCharacterValue((char)('A' + i - 27))];
        }

        table[32] = [GetCharacterValue(' ')];
        for (char c = '!'; c <= '/'; c++)
        {
            table[c] = [GetShiftValue('/'), GetCharacterValue((char)('A' + c - 33))];
        }

        // These must follow the loop above, which gave '-' and '.' two-value entries.
        table[45] = [GetCharacterValue('-')];
        table[46] = [GetCharacterValue('.')];
        for (char c = '0'; c <= '9'; c++)
        {
            // A digit's numeric value is also its index in CharacterSet.
            table[c] = [c - '0'];
        }

        table[58] = [GetShiftValue('/'), GetCharacterValue('Z')];
        table[59] = [GetShiftValue('%'), GetCharacterValue('F')];
        table[60] = [GetShiftValue('%'), GetCharacterValue('G')];
        table[61] = [GetShiftValue('%'), GetCharacterValue('H')];
        table[62] = [GetShiftValue('%'), GetCharacterValue('I')];
        table[63] = [GetShiftValue('%'), GetCharacterValue('J')];
        table[64] = [GetShiftValue('%'), GetCharacterValue('V')];
        for (char c = 'A'; c <= 'Z'; c++)
        {
            table[c] = [GetCharacterValue(c)];
        }

        table[91] = [GetShiftValue('%'), GetCharacterValue('K')];
        table[92] = [GetShiftValue('%'), GetCharacterValue('L')];
        table[93] = [GetShiftValue('%'), GetCharacterValue('M')];
        table[94] = [GetShiftValue('%'), GetCharacterValue('N')];
        table[95] = [GetShiftValue('%'), GetCharacterValue('O')];
        table[96] = [GetShiftValue('%'), GetCharacterValue('W')];
        for (char c = 'a'; c <= 'z'; c++)
        {
            table[c] = [GetShiftValue('+'), GetCharacterValue(char.ToUpperInvariant(c))];
        }

        table[123] = [GetShiftValue('%'), GetCharacterValue('P')];
        table[124] = [GetShiftValue('%'), GetCharacterValue('Q')];
        table[125] = [GetShiftValue('%'), GetCharacterValue('R')];
        table[126] = [GetShiftValue('%'), GetCharacterValue('S')];
        table[127] = [GetShiftValue('%'), GetCharacterValue('T')];
        return table;
    }

    private static void AppendNarrow(List<bool> modules, string pattern)
    {
        for (int i = 0; i < pattern.Length; i++)
        {
            bool bar = i % 2 == 0;
            // Each digit is a width in modules, from 1 to 4; even positions are bars.
            int width = pattern[i] - '0';
            for (int w = 0; w < width; w++)
            {
                modules.Add(bar);
            }
        }
    }

    private static readonly string[] Patterns =
    [
        "131112", "111213", "111312", "111411", "121113", "121212",
        "121311", "111114", "131211", "141111",
        "211113", "211212", "211311", "221112", "221211", "231111",
        "112113", "112212", "112311", "122112", "132111",
        "111123", "111222", "111321", "121122", "131121",
        "212112", "212211", "211122", "211221",
        "221121", "222111", "112122", "112221", "122121", "123111",
        "121131", "311112", "311211", "321111", "112131", "113121",
        "211131", "121221", "312111", "311121", "122211"
    ];

    /// <summary>
    /// Static initializers run in declaration order. BuildAscii reads only constants, so it does
    /// not depend on Patterns being set first.
    /// </summary>
    private static readonly int[][] Ascii = BuildAscii();

    internal static int GetShiftValue(char c)
    {
        return 43 + "$%/+".IndexOf(c, StringComparison.Ordinal);
    }

    internal static int GetCharacterValue(char c)
    {
        // Returns -1 for a character outside the set.
        return CharacterSet.IndexOf(c, StringComparison.Ordinal);
    }
}
