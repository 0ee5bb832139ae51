using CharsetSupport;

namespace AlnoTo.Barcode;

/// <summary>
/// Decodes Code 93 symbols.
/// </summary>
public static class Code93Reader
{
    private const string CharacterSet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

    // The decoder keeps its own copies of the encoder's patterns.
    private const string StartStop = "111141";

    // The stop pattern with its terminating bar.
    private const string Termination = "1111411";

    private const int StartStopWindow = 6;
    private const int TerminationWindow = 7;

    private static readonly string[] CharacterPatterns =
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
    /// Attempts to decode a Code 93 symbol's module sequence.
    /// </summary>
    /// <param name="modules">The module sequence, <see langword="true"/> for a bar.</param>
    /// <param name="text">Receives the decoded data, C and K check characters excluded.</param>
    /// <returns><see langword="true"/> if the sequence decodes, which it does not when its
    /// start and stop patterns are absent, a character's run lengths match no pattern, or a data
    /// character is one of the four shift characters.</returns>
    public static bool TryDecode(IReadOnlyList<bool>? modules, out string? text)
    {
        text = null;
        if (modules is null || modules.Count == 0 || !modules[0])
        {
            return false;
        }

        // The runs are read as alternating bar and space widths, starting with a bar.
        List<int> runs = RunLengthEncoder.Encode(modules);
        // The start's 6 runs and the termination's 7 runs frame whole six-run characters. At least
        // one character is required, so the minimum is 19 runs.
        int fixedLength = StartStopWindow + TerminationWindow;
        if ((runs.Count - fixedLength) % 6 != 0 || runs.Count < fixedLength + 6)
        {
            return false;
        }

        // Run widths are compared as digits, so each must be an exact module count; no scaling to
        // a narrow width is done.
        if (Read(runs, 0, StartStopWindow) != StartStop ||
            Read(runs, runs.Count - TerminationWindow, TerminationWindow) != Termination)
        {
            return false;
        }

        int characters = (runs.Count - fixedLength) / 6;
        var builder = new System.Text.StringBuilder();
        for (int index = 0; index < characters; index++)
        {
            // Character i begins at run 6 + 6i, since no gap runs lie between characters.
            string pattern = Read(runs, StartStopWindow + (index * 6), 6);
            int value = Array.IndexOf(CharacterPatterns, pattern);
            if (value < 0 || (value >= CharacterSet.Length && index < characters - 2))
            {
                return false;
            }

            // C and K may take a shift value; they are dropped below, so a placeholder stands in.
            builder.Append(value < CharacterSet.Length ? CharacterSet[value] : '?');
        }

        if (builder.Length < 2)
        {
            return false;
        }

        // The last two decoded characters are C and K and are left out of the text.
        text = builder.ToString(0, builder.Length - 2);
        return true;
    }

    private static string Read(List<int> runs, int start, int count)
    {
        var builder = new System.Text.StringBuilder(count);
        for (int i = 0; i < count; i++)
        {
            builder.Append((char)('0' + runs[start + i]));
        }

        return builder.ToString();
    }
}
