namespace AlnoTo.Barcode;

/// <summary>
/// The postal barcodes.
///
/// <para><b><see cref="EncodePostnet"/> / <see cref="EncodePlanet"/>.</b> The
/// US Postnet and Planet symbologies: digits as bars of two heights,
/// framed by full bars and closed by a check digit.</para>
/// <para><b><see cref="EncodeRm4scc"/> and <see cref="EncodeKix"/>.</b> The
/// 4-state customer codes for the characters 0–9 and A–Z. RM4SCC adds a
/// start bar, a check character and a stop bar; KIX is the same characters
/// without start, stop or check character.</para>
/// </summary>
public static class PostalBarcodes
{
    /// The 36 4-state characters of RM4SCC; the index is the character's value.
    private const string FourStateChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>
    /// The Postnet code of a digit string, i.e. a ZIP code: each digit as
    /// five bars, two of them tall, closed by a frame and a check digit that
    /// rounds the sum of the digits up to the next multiple of ten.
    /// </summary>
    public static IReadOnlyList<PostalBarState> EncodePostnet(string digits) => Encode(digits, Postnet);

    /// <summary>
    /// The same code with every tall bar short and vice versa.
    /// </summary>
    public static IReadOnlyList<PostalBarState> EncodePlanet(string digits) => Encode(digits, Planet);

    /// <summary>
    /// The table holds ten five-bar patterns indexed by digit. Each '1' is a tall bar and each '0'
    /// a short one.
    /// </summary>
    private static IReadOnlyList<PostalBarState> Encode(string digits, string[] table)
    {
        ArgumentNullException.ThrowIfNull(digits);
        if (digits.Length == 0)
        {
            throw new BarcodeEncodingException("Ein postaler Code braucht mindestens eine Ziffer.");
        }

        if (digits.Any(c => c is < '0' or > '9'))
        {
            throw new BarcodeEncodingException("Nur Ziffern (0–9) sind zulässig.");
        }

        var sum = 0;
        foreach (var c in digits)
        {
            sum += c - '0';
        }

        // The outer modulo turns a result of 10 into 0. A digit sum of 15 gives check 5, and a sum
        // of 20 gives check 0.
        var check = (10 - (sum % 10)) % 10;

        // The opening full bar, together with the one added at the end, forms the frame around the
        // digits and the check digit.
        var bars = new List<PostalBarState> { PostalBarState.Full };
        foreach (var c in digits)
        {
            // c - '0' is always 0–9 here, because non-digits were rejected above.
            AppendDigit(bars, table[c - '0']);
        }

        AppendDigit(bars, table[check]);
        bars.Add(PostalBarState.Full);
        return bars;
    }

    private static void AppendDigit(List<PostalBarState> bars, string pattern)
    {
        foreach (var bit in pattern)
        {
            bars.Add(bit == '1' ? PostalBarState.Full : PostalBarState.Tracker);
        }
    }

    /// <summary>
    /// The six four-bit patterns with exactly two bars set map to 0–5. Any other pattern is
    /// refused.
    /// </summary>
    private static int PatternValue(string bits) => bits switch
    {
        "1100" => 0,
        "0011" => 1,
        "0101" => 2,
        "0110" => 3,
        "1001" => 4,
        "1010" => 5,
        _ => throw new BarcodeEncodingException("Ungueltiges 4-Zustand-Muster."),
    };

    /// <summary>
    /// A 4-state symbol in RM4SCC form: an ascender as start bar, every
    /// character, the check character derived from the ascender and
    /// descender values, and a full bar as stop.
    /// </summary>
    public static IReadOnlyList<PostalBarState> EncodeRm4scc(string data)
    {
        // Lower-case letters are accepted because the input is upper-cased before the table
        // lookup.
        var upper = Normalise(data);
        var bars = new List<PostalBarState> { PostalBarState.Ascender };
        var valueA = 0;
        var valueD = 0;
        foreach (var c in upper)
        {
            var table = TableFor(c);
            AppendStates(bars, table);
            // Bars reaching up (A or F) and bars reaching down (D or F) are summed separately. The
            // two totals pick the check character.
            valueA += PatternValue(AscenderBits(table));
            valueD += PatternValue(DescenderBits(table));
        }

        // For the input "0", both sums are 1. The first table entry with ascender value 1 and
        // descender value 1 is "TTFF", so the check character is also '0'.
        var check = CheckChar(valueA % 6, valueD % 6);
        AppendStates(bars, TableFor(check));
        bars.Add(PostalBarState.Full);
        return bars;
    }

    /// <summary>The KIX form: the same characters, without start, stop or check.</summary>
    public static IReadOnlyList<PostalBarState> EncodeKix(string data)
    {
        var upper = Normalise(data);
        var bars = new List<PostalBarState>();
        foreach (var c in upper)
        {
            AppendStates(bars, TableFor(c));
        }

        return bars;
    }

    private static string Normalise(string data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length == 0)
        {
            throw new BarcodeEncodingException("Ein postaler Code braucht mindestens ein Zeichen.");
        }

        return data.ToUpperInvariant();
    }

    private static string TableFor(char c)
    {
        // The table's index is the character's value, so a character's position in FourStateChars
        // selects its bars.
        var index = FourStateChars.IndexOf(c);
        return index < 0
            ? throw new BarcodeEncodingException($"'{c}' ist in einem 4-Zustand-Postcode nicht zulaessig (0–9, A–Z).")
            : FourStateTable[index];
    }

    private static string AscenderBits(string state) =>
        new(state.Select(s => s is 'A' or 'F' ? '1' : '0').ToArray());

    private static string DescenderBits(string state) =>
        new(state.Select(s => s is 'D' or 'F' ? '1' : '0').ToArray());

    private static char CheckChar(int valueA, int valueD)
    {
        // The search runs in table order, so the first character matching both values wins. If
        // nothing matches, the method throws rather than falling back to a default.
        for (var i = 0; i < FourStateTable.Length; i++)
        {
            var table = FourStateTable[i];
            if (PatternValue(AscenderBits(table)) == valueA && PatternValue(DescenderBits(table)) == valueD)
            {
                return FourStateChars[i];
            }
        }

        throw new BarcodeEncodingException("Kein passendes RM4SCC-Pruefzeichen gefunden.");
    }

    private static void AppendStates(List<PostalBarState> bars, string state)
    {
        foreach (var c in state)
        {
            bars.Add(c switch
            {
                'A' => PostalBarState.Ascender,
                'D' => PostalBarState.Descender,
                'F' => PostalBarState.Full,
                _ => PostalBarState.Tracker,
            });
        }
    }

    private static readonly string[] Postnet = ["11000", "00011", "00101", "00110", "01001",
        "01010", "01100", "10001", "10010", "10100"];

    private static readonly string[] Planet = ["00111", "11100", "11010", "11001", "10110",
        "10101", "10011", "01110", "01101", "01011"];

    /// <summary>
    /// Each character as four bars: <c>A</c> an ascender, <c>D</c> a
    /// descender, <c>F</c> a full bar and <c>T</c> a tracker.
    /// </summary>
    private static readonly string[] FourStateTable =
    [
        "TTFF", "TDAF", "TDFA", "DTAF", "DTFA", "DDAA", "TADF", // 0–6
        "TFTF", "TFDA", "DATF", "DADA", "DFTA", "TAFD", "TFAD", // 7–13
        "TFFT", "DAAD", "DAFT", "DFAT", "ATDF", "ADTF", "ADDA", // 14–20
        "FTTF", "FTDA", "FDTA", "ATFD", "ADAD", "ADFT", "FTAD", // 21–27
        "FTFT", "FDAT", "AADD", "AFTD", "AFDT", "FATD", "FADT", // 28–34
        "FFTT",                                                 //  35
    ];
}
