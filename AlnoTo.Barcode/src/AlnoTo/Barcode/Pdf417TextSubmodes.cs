namespace AlnoTo.Barcode;

/// <summary>
/// Die vier Zeichensaetze des PDF417-Textmodus: Gross, Klein, Gemischt und
/// Sonderzeichen. Die Position eines Zeichens in seiner Zeichenkette ist sein
/// Wert im Textmodus; dazu die Umschaltfolgen zwischen den Zeichensaetzen.
/// </summary>
internal static class Pdf417TextSubmodes
{
    /// <summary>Der Fuellwert 29, im Sonderzeichensatz zugleich die Umschaltung auf Gross.</summary>
    internal const int PaddingValue = 29;
    /// <summary>
    /// Indexed by (int)submode, so the order must match Pdf417TextSubmode. A character's position
    /// is its text value, and the \0 entries only fill switch positions.
    /// </summary>
    private static readonly string[] Alphabets =
    [
        "ABCDEFGHIJKLMNOPQRSTUVWXYZ \0\0\0",
        "abcdefghijklmnopqrstuvwxyz \0\0\0",
        "0123456789&\r\t,:#-.$/+%*=^\0 \0\0\0",
        ";<>@[\\]_`~!\r\t,:\n-.$/\"|*()?{}'\0",
    ];

    private static readonly int[][][] SwitchSequences = BuildSwitchSequences();

    /// <summary>Die Position des Bytes im Zeichensatz des Submodus, sonst -1.</summary>
    internal static bool TryGetValue(byte value, Pdf417TextSubmode submode, out int position)
    {
        position = -1;
        // Byte 0 would otherwise match the \0 placeholders.
        if (value == 0) return false;
        // Ordinal search returns the first position; characters such as \r occur in both mixed and
        // punctuation, but only once within each set.
        int p = Alphabets[(int)submode].IndexOf((char)value, StringComparison.Ordinal);
        if (p < 0) return false;
        position = p;
        return true;
    }

    /// <summary>Ob das Byte in einem der vier Zeichensaetze vorkommt.</summary>
    internal static bool IsTextCharacter(byte value)
    {
        return TryGetValue(value, Pdf417TextSubmode.Upper, out _)
            || TryGetValue(value, Pdf417TextSubmode.Lower, out _)
            || TryGetValue(value, Pdf417TextSubmode.Mixed, out _)
            || TryGetValue(value, Pdf417TextSubmode.Punct, out _);
    }

    /// <summary>Der erste Zeichensatz, der das Byte enthaelt.</summary>
    internal static Pdf417TextSubmode ChooseSubmode(byte value)
    {
        // Reihenfolge: Klein, Gross, Gemischt, Sonderzeichen.
        foreach (var submode in new[] { Pdf417TextSubmode.Lower, Pdf417TextSubmode.Upper, Pdf417TextSubmode.Mixed, Pdf417TextSubmode.Punct })
            if (TryGetValue(value, submode, out _)) return submode;
        // Reached for byte 0 and for any byte above 127, which no set contains.
        throw new BarcodeEncodingException($"Das Byte 0x{value:X2} laesst sich im Textmodus von PDF417 nicht darstellen.");
    }

    /// <summary>
    /// Die Umschaltwerte von einem Zeichensatz zum anderen; ohne direkte Umschaltung
    /// fuehrt der Weg ueber einen dritten Zeichensatz.
    /// </summary>
    internal static IReadOnlyList<int> SwitchTo(Pdf417TextSubmode from, Pdf417TextSubmode to)
    {
        // Example: lower to upper has no direct switch and goes through mixed as [28, 28]; upper
        // to punctuation gives [28, 25].
        return SwitchSequences[(int)from][(int)to];
    }

    private static int[][][] BuildSwitchSequences()
    {
        // [von][nach] direkte Umschaltwerte, -1 = keine direkte Umschaltung.
        int[][] root =
        [
            [-1,             27,                     28,           -1],
            [-1,             -1,                     28,           -1],
            [28,             27,                     -1,           25],
            [PaddingValue,   -1,                     -1,           -1],
        ];

        // Lower case switches directly only to mixed, and punctuation only back to upper case with
        // PaddingValue.
        var table = new int[4][][];
        for (int from = 0; from < 4; from++)
        {
            table[from] = new int[4][];
            for (int to = 0; to < 4; to++)
            {
                // Staying in the same set needs no switch.
                if (from == to) { table[from][to] = []; continue; }
                if (root[from][to] >= 0) { table[from][to] = [root[from][to]]; continue; }
                // Ueber einen dritten Zeichensatz: der erste, der beide Umschaltungen erlaubt.
                bool found = false;
                // Bridges are tried in index order and the first fits, so each path has at most
                // two values. Example: punctuation to lower gives [29, 27].
                for (int bridge = 0; bridge < 4 && !found; bridge++)
                {
                    if (bridge == from || bridge == to || root[from][bridge] < 0 || root[bridge][to] < 0) continue;
                    table[from][to] = [root[from][bridge], root[bridge][to]];
                    found = true;
                }
                // Thrown while SwitchSequences is initialised, where it surfaces as a
                // TypeInitializationException.
                if (!found) throw new InvalidOperationException($"Kein Weg von Untermenge {from} nach {to} — die Umschalttabelle ist fehlerhaft.");
            }
        }
        return table;
    }
}
