/*
 * Maps bytes to the four text charsets and works out the codes needed to move between them. Each
 * charset has an alphabet string, indexed by its enum value; a byte belongs to a charset when it
 * appears in that string. Mode changes come from a table built once: a direct code where one
 * exists, otherwise two codes through an intermediate charset.
 */
using App.Text;

namespace CharsetSupport;

internal static class CharsetTables
{
    internal const int NoCharsetIndex = 29;

    /// <summary>
    /// Finds the byte, read as a char, in the alphabet of the given charset using an ordinal
    /// search; the result is its position there, or -1 on failure. Byte 0 is rejected before any
    /// search.
    /// </summary>
    internal static bool TryFindCharIndex(
        byte alphabetC,
        Charset activeMode,
        out int alphabetArray)
    {
        alphabetArray = -1;

        if (alphabetC == 0)
        {
            return false;
        }

        int alphaArrayNumIndexOf = alphabeta[(int)activeMode].IndexOf((char)alphabetC, StringComparison.Ordinal);

        if (alphaArrayNumIndexOf < 0)
        {
            return false;
        }

        alphabetArray = alphaArrayNumIndexOf;

        return true;
    }

    internal static bool IsKnownChar(
        byte alphabetC)
    {
        return TryFindCharIndex(alphabetC, Charset.Uppercase, out _)
            || TryFindCharIndex(alphabetC, Charset.Lowercase, out _)
            || TryFindCharIndex(alphabetC, Charset.Mixed, out _)
            || TryFindCharIndex(alphabetC, Charset.Punctuation, out _);
    }

    internal static Charset FindCharset(
        byte alphabetC)
    {
        // When a byte occurs in more than one charset, the first match in this order wins, so
        // lowercase is preferred over uppercase.
        Charset[] orderedModes =
        [
            Charset.Lowercase,
            Charset.Uppercase,
            Charset.Mixed,
            Charset.Punctuation
        ];

        foreach (Charset mode in orderedModes)
        {
            if (TryFindCharIndex(alphabetC, mode, out _))
            {
                return mode;
            }
        }

        throw new AlnoTo.Barcode.BarcodeEncodingException(
            StringTable.CachedString900()
                + alphabetC.ToString(StringTable.CachedString901())
                + StringTable.CachedString902());
    }

    /// <summary>
    /// Returns the shared precomputed array for this pair. Both enum values are used as indexes
    /// into 4-entry arrays, so they must lie in 0..3.
    /// </summary>
    internal static IReadOnlyList<int> GetTransitionPath(
        Charset activeMode,
        Charset targetMode)
    {
        return modeMoves[(int)activeMode][(int)targetMode];
    }

    private static int[][][] BuildModeMoves()
    {
        // Row is the active charset and column the target; each entry is the single code for that
        // move, and -1 means there is no direct move.
        int[][] direct =
        [
            [-1, 27, 28, -1],
            [-1, -1, 28, -1],
            [28, 27, -1, 25],
            [29, -1, -1, -1]
        ];

        int[][][] result = new int[4][][];

        for (int activeMode = 0; activeMode < 4; activeMode++)
        {
            result[activeMode] = new int[4][];

            for (int targetMode = 0; targetMode < 4; targetMode++)
            {
                if (activeMode == targetMode)
                {
                    result[activeMode][targetMode] = [];

                    continue;
                }

                if (direct[activeMode][targetMode] >= 0)
                {
                    result[activeMode][targetMode] = [direct[activeMode][targetMode]];

                    continue;
                }

                // Example: active 0 to target 3 has no direct code. Index 1 fails because
                // direct[1][3] is -1, but index 2 gives direct[0][2] = 28 and direct[2][3] = 25,
                // so the path is [28, 25].
                bool found = false;

                for (int middleMode = 0; middleMode < 4 && !found; middleMode++)
                {
                    if (middleMode == activeMode || middleMode == targetMode)
                    {
                        continue;
                    }

                    if (direct[activeMode][middleMode] >= 0 && direct[middleMode][targetMode] >= 0)
                    {
                        result[activeMode][targetMode] =
                        [
                            direct[activeMode][middleMode],
                            direct[middleMode][targetMode]
                        ];

                        found = true;
                    }
                }

                if (!found)
                {
                    throw new InvalidOperationException(
                        $"{StringTable.CachedString903()}{activeMode}{StringTable.CachedString904()}{targetMode}{StringTable.CachedString905()}");
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Alphabet strings use the same charset indexes as the move table.
    /// </summary>
    private static readonly string[] alphabeta =
    [
        StringTable.CachedString906(),
        StringTable.CachedString907(),
        StringTable.CachedString908(),
        StringTable.CachedString909()
    ];

    private static readonly int[][][] modeMoves = BuildModeMoves();
}
