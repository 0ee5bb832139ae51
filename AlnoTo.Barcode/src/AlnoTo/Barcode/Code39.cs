using System.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Encodes Code 39 symbols (ISO/IEC 16388).
/// </summary>
public static class Code39
{
    /// <summary>
    /// The minimum quiet zone required on each side of a Code 39 symbol, in modules: at
    /// least ten times the narrow module width.
    /// </summary>
    public const int QuietZoneModules = 10;

    /// <summary>
    /// A character's index here is both its check value, 0 to 42, and its row in CharacterPatterns.
    /// The asterisk is absent, so data containing it is refused and it only ever appears as the
    /// delimiter.
    /// </summary>
    private const string CharacterSet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

    // Each character's nine elements, narrow or wide, alternating bar and space from a
    // bar; the last entry is the start/stop asterisk.
    private static readonly string[] CharacterPatterns;

    // The start/stop asterisk's pattern.
    private static readonly string Asterisk;

    // Each ASCII character's representation in the standard character set.
    private static readonly string[] FullAsciiTable;

    static Code39()
    {
        // Every pattern has exactly three wide elements of nine, so a character spans 6 + 3 ×
        // ratio modules: 12 at ratio two, 15 at ratio three.
        CharacterPatterns = new string[]
        {
            // 0
            "nnnwwnwnn", "wnnwnnnnw", "nnwwnnnnw", "wnwwnnnnn", "nnnwwnnnw",
            "wnnwwnnnn", "nnwwwnnnn", "nnnwnnwnw", "wnnwnnwnn", "nnwwnnwnn",
            // A-J
            "wnnnnwnnw", "nnwnnwnnw", "wnwnnwnnn", "nnnnwwnnw", "wnnnwwnnn",
            "nnwnwwnnn", "nnnnnwwnw", "wnnnnwwnn", "nnwnnwwnn", "nnnnwwwnn",
            // K-T
            "wnnnnnnww", "nnwnnnnww", "wnwnnnnwn", "nnnnwnnww", "wnnnwnnwn",
            "nnwnwnnwn", "nnnnnnwww", "wnnnnnwwn", "nnwnnnwwn", "nnnnwnwwn",
            // U-$
            "wwnnnnnnw", "nwwnnnnnw", "wwwnnnnnn", "nwnnwnnnw", "wwnnwnnnn",
            "nwwnwnnnn", "nwnnnnwnw", "wwnnnnwnn", "nwwnnnwnn", "nwnwnwnnn",
            // /, +, % and the asterisk
            "nwnwnnnwn", "nwnnnwnwn", "nnnwnwnwn", "nwnnwnwnn"
        };
        // The asterisk must stay the forty-fourth and final entry; the first forty-three follow
        // CharacterSet's order.
        Asterisk = CharacterPatterns[^1];
        FullAsciiTable = BuildFullAsciiTable();
    }

    private static string[] BuildFullAsciiTable()
    {
        var table = new string[128];
        // Every index from 0 to 127 gets an entry, so FullAsciiTable[c] is never null for ASCII
        // input.
        table[0] = "%U";
        for (int i = 1; i <= 26; i++)
        {
            table[i] = $"$" + (char)('A' + i - 1);
        }

        for (int i = 27; i <= 31; i++)
        {
            table[i] = $"%" + (char)('A' + i - 27);
        }

        table[32] = " ";
        for (char c = '!'; c <= '/'; c++)
        {
            // '!' (33) becomes "/A" and '/' (47) becomes "/O". '$', '%', '+' and '/' are written
            // as pairs here even though the standard set holds them.
            table[c] = "/" + (char)('A' + c - 33);
        }

        // These must follow the loop above, which wrote "/M" and "/N" for '-' and '.'.
        table[45] = "-";
        table[46] = ".";
        for (char i = '0'; i <= '9'; i++)
        {
            table[i] = i.ToString();
        }

        table[58] = "/Z";
        table[59] = "%F";
        table[60] = "%G";
        table[61] = "%H";
        table[62] = "%I";
        table[63] = "%J";
        table[64] = "%V";
        for (char i = 'A'; i <= 'Z'; i++)
        {
            table[i] = i.ToString();
        }

        table[91] = "%K";
        table[92] = "%L";
        table[93] = "%M";
        table[94] = "%N";
        table[95] = "%O";
        table[96] = "%W";
        for (char i = 'a'; i <= 'z'; i++)
        {
            // Lower case becomes '+' and the capital: "a" is "+A".
            table[i] = "+" + char.ToUpperInvariant(i);
        }

        table[123] = "%P";
        table[124] = "%Q";
        table[125] = "%R";
        table[126] = "%S";
        table[127] = "%T";
        return table;
    }

    /// <summary>
    /// Encodes <paramref name="data"/> into a Code 39 symbol with the options'
    /// ratio, check digit mode and full ASCII extension.
    /// </summary>
    /// <param name="data">The data to encode.</param>
    /// <param name="options">The symbology options, or <see langword="null"/> for the defaults.</param>
    /// <returns>The symbol.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="data"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="options"/>'s ratio is not two or three.</exception>
    /// <exception cref="BarcodeEncodingException"><paramref name="data"/> is empty or cannot be encoded.</exception>
    public static LinearBarcodeSymbol Encode(string data, Code39Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        options ??= new Code39Options();
        // The ratio is checked before the data, so a bad ratio throws ArgumentOutOfRangeException
        // even for empty data.
        if (options.WideToNarrowRatio is not (2 or 3))
        {
            throw new ArgumentOutOfRangeException(
                nameof(options), options.WideToNarrowRatio, "The ratio must be two or three.");
        }

        if (data.Length == 0)
        {
            throw new BarcodeEncodingException("Code 39 cannot encode empty data.");
        }

        // Expansion comes before validation, so the character test and the check see the expanded
        // pairs. Without full ASCII, lower-case letters are refused.
        string stream = options.FullAscii ? ToAsciiStream(data) : data;
        foreach (char c in stream)
        {
            if (CharacterSet.IndexOf(c, StringComparison.Ordinal) < 0)
            {
                throw new BarcodeEncodingException(
                    $"The data contains '{c}', which is outside Code 39's fixed character set " +
                    $"({CharacterSet}); " +
                    "the Free-Form ASCII encoding option encodes the full ASCII set.");
            }
        }

        // The check character covers the expanded stream. In Verify mode the stream's last
        // character is the one verified.
        string labelled = ApplyCheckDigit(stream, options.CheckDigitMode);
        // With full ASCII the caption shows the original text followed by any calculated check
        // character, e.g. "ab" plus the check of "+A+B".
        string caption = options.FullAscii
            ? data + labelled[stream.Length..]
            : labelled;
        // The asterisks are added after the check, so they never enter its sum.
        string delimited = "*" + labelled + "*";
        bool[] modules = ToModules(delimited, options.WideToNarrowRatio);
        string captionText = options.ShowStartStopInCaption ? delimited : caption;
        return new LinearBarcodeSymbol(
            modules,
            new bool[modules.Length],
            QuietZoneModules,
            QuietZoneModules,
            caption,
            delimited,
            [new BarcodeTextSegment(captionText, modules.Length / 2.0)]);
    }

    /// <summary>
    /// Computes the optional modulo-43 check character for <paramref name="data"/>: the sum
    /// of the character values modulo forty-three carried back to the character set.
    /// </summary>
    /// <param name="data">The data, from the standard character set.</param>
    /// <returns>The check character.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="data"/> is <see langword="null"/>.</exception>
    /// <exception cref="BarcodeEncodingException"><paramref name="data"/> contains a non-standard character.</exception>
    public static char CalculateCheckDigit(string data)
    {
        ArgumentNullException.ThrowIfNull(data);
        int sum = 0;
        foreach (char c in data)
        {
            int value = CharacterSet.IndexOf(c, StringComparison.Ordinal);
            if (value < 0)
            {
                throw new BarcodeEncodingException(
                    $"The check digit cannot be calculated: '{c}' is outside the character set.");
            }

            sum += value;
        }

        // Example: "AB" sums 10 + 11 = 21, giving 'L'. Empty data sums to 0 and gives '0'.
        return CharacterSet[sum % CharacterSet.Length];
    }

    private static string ApplyCheckDigit(string data, CheckDigitMode mode)
    {
        switch (mode)
        {
            case CheckDigitMode.None:
                return data;
            case CheckDigitMode.Calculate:
                return data + CalculateCheckDigit(data);
            case CheckDigitMode.Verify:
                // A single character would leave nothing for the check to cover.
                if (data.Length < 2)
                {
                    throw new BarcodeEncodingException(
                        "The data must carry its check character after the one it verifies.");
                }

                char expected = CalculateCheckDigit(data[..^1]);
                if (expected != data[^1])
                {
                    throw new BarcodeEncodingException(
                        $"The check character '{data[^1]}' does not match '{expected}' for the " +
                        "preceding data.");
                }

                return data;
            default:
                throw new BarcodeEncodingException($"No Code 39 can carry check mode {mode}.");
        }
    }

    private static string ToAsciiStream(string data)
    {
        // Each character expands to at most two, hence the doubled capacity.
        var builder = new StringBuilder(data.Length * 2);
        foreach (char c in data)
        {
            if (c > 127)
            {
                throw new BarcodeEncodingException(
                    $"The character '{c}' (U+{(int)c:X4}) lies outside ASCII; Code 39's full ASCII " +
                    "free form encodes only the seven-bit character set.");
            }

            builder.Append(FullAsciiTable[c]);
        }

        return builder.ToString();
    }

    private static bool[] ToModules(string characters, int ratio)
    {
        var modules = new List<bool>(characters.Length * (6 + (3 * ratio)));
        for (int i = 0; i < characters.Length; i++)
        {
            // One narrow space separates characters, with none before the first or after the last.
            // So "*A*" at ratio two is 3 × 12 + 2 = 38 modules, starting and ending with a bar.
            if (i > 0)
            {
                modules.Add(false);
            }

            string pattern = characters[i] == '*'
                ? Asterisk
                : CharacterPatterns[CharacterSet.IndexOf(characters[i], StringComparison.Ordinal)];
            for (int element = 0; element < pattern.Length; element++)
            {
                // Even elements are bars, so each nine-element pattern starts and ends with a bar.
                bool bar = element % 2 == 0;
                int width = pattern[element] == 'w' ? ratio : 1;
                for (int w = 0; w < width; w++)
                {
                    modules.Add(bar);
                }
            }
        }

        return modules.ToArray();
    }
}
