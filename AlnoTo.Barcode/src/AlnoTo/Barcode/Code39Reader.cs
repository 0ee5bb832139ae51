using System.Text;

namespace AlnoTo.Barcode;

/// <summary>
/// Decodes Code 39 symbols.
/// </summary>
public static class Code39Reader
{
    /// <summary>
    /// The order must match the encoder's table so that a pattern's position gives its character;
    /// the asterisk is matched separately.
    /// </summary>
    private const string CharacterSet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

    // The start/stop asterisk's element pattern.
    private const string Asterisk = "nwnnwnwnn";

    private static readonly string[] CharacterPatterns =
    [
        "nnnwwnwnn", "wnnwnnnnw", "nnwwnnnnw", "wnwwnnnnn", "nnnwwnnnw",
        "wnnwwnnnn", "nnwwwnnnn", "nnnwnnwnw", "wnnwnnwnn", "nnwwnnwnn",

        "wnnnnwnnw", "nnwnnwnnw", "wnwnnwnnn", "nnnnwwnnw", "wnnnwwnnn",
        "nnwnwwnnn", "nnnnnwwnw", "wnnnnwwnn", "nnwnnwwnn", "nnnnwwwnn",

        "wnnnnnnww", "nnwnnnnww", "wnwnnnnwn", "nnnnwnnww", "wnnnwnnwn",
        "nnwnwnnwn", "nnnnnnwww", "wnnnnnwwn", "nnwnnnwwn", "nnnnwnwwn",

        "wwnnnnnnw", "nwwnnnnnw", "wwwnnnnnn", "nwnnwnnnw", "wwnnwnnnn",
        "nwwnwnnnn", "nwnnnnwnw", "wwnnnnwnn", "nwwnnnwnn", "nwnwnwnnn",

        "nwnwnnnwn", "nwnnnwnwn", "nnnwnwnwn"
    ];

    /// <summary>
    /// Attempts to decode a Code 39 symbol's module sequence - its five bars per
    /// character, its spaces between and its start and stop asterisks.
    /// </summary>
    /// <param name="modules">The module sequence, <see langword="true"/> for a bar.</param>
    /// <param name="text">Receives the decoded characters on success.</param>
    /// <returns><see langword="true"/> if the sequence decodes, which it does not when a
    /// character pattern is unknown or the start and stop asterisks are missing.</returns>
    public static bool TryDecode(IReadOnlyList<bool>? modules, out string? text)
    {
        text = null;
        // The first module must be a bar, so any leading quiet zone has to be trimmed off before
        // the call.
        if (modules is null || modules.Count == 0 || !modules[0])
        {
            return false;
        }

        List<int> runs = RunLengths(modules);
        // Each character is nine runs plus a one-run gap, and the last has no gap: three
        // characters make 29 runs.
        if ((runs.Count + 1) % 10 != 0)
        {
            return false;
        }

        int characters = (runs.Count + 1) / 10;
        if (characters < 2)
        {
            return false;
        }

        var builder = new StringBuilder();
        for (int index = 0; index < characters; index++)
        {
            // Each character starts at a multiple of ten, so the gap run is skipped and its width
            // is never checked.
            int start = index * 10;
            if (!TryDecodeCharacter(runs, start, out char value))
            {
                return false;
            }

            builder.Append(value);
        }

        string decoded = builder.ToString();
        if (decoded.Length < 2 || decoded[0] != '*' || decoded[^1] != '*')
        {
            return false;
        }

        // The inner text is returned as read; any check character and full-ASCII pairs stay in it.
        text = decoded[1..^1];
        return true;
    }

    private static bool TryDecodeCharacter(List<int> runs, int start, out char value)
    {
        value = default;
        int minimum = int.MaxValue;
        for (int i = 0; i < 9; i++)
        {
            minimum = Math.Min(minimum, runs[start + i]);
        }

        var pattern = new StringBuilder(9);
        for (int i = 0; i < 9; i++)
        {
            // The narrowest of the nine runs is taken as narrow, which holds because every pattern
            // has six narrow elements. A run longer than one and a half times it is wide. With
            // integer division, a narrowest of 1 makes 2 wide, and a narrowest of 2 makes 3 narrow
            // and 4 wide.
            pattern.Append(runs[start + i] > (minimum * 3) / 2 ? 'w' : 'n');
        }

        string shape = pattern.ToString();
        if (shape == Asterisk)
        {
            value = '*';
            return true;
        }

        int index = Array.IndexOf(CharacterPatterns, shape);
        if (index < 0)
        {
            return false;
        }

        value = CharacterSet[index];
        return true;
    }

    private static List<int> RunLengths(IReadOnlyList<bool> modules)
    {
        var runs = new List<int>();
        // TryDecode has already ensured at least one module.
        bool current = modules[0];
        int length = 0;
        foreach (bool module in modules)
        {
            if (module == current)
            {
                length++;
            }
            else
            {
                runs.Add(length);
                current = module;
                length = 1;
            }
        }

        runs.Add(length);
        return runs;
    }
}
