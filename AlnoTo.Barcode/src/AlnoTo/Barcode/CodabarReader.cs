namespace AlnoTo.Barcode;

/// <summary>
/// Codabar decoder working on the bar/space runs of a module sequence.
/// </summary>
public static class CodabarReader
{
    private static readonly string StartStopLetters = "ABCD";

    private static readonly Dictionary<string, char> Patterns = BuildPatterns();

    /// <summary>
    /// Reads the bar/space runs (n/w sequence) of a quiet-zone-trimmed Codabar symbol. Characters are
    /// 7 runs separated by one gap run, so the run count plus one must be a multiple of 8. At least
    /// 3 characters are required, and the first and last must be start/stop letters.
    /// Returns false when the pattern is not Codabar.
    /// </summary>
    public static bool TryDecode(IReadOnlyList<bool> modules, out string? text)
    {
        text = null;
        // The trimmed symbol must begin with a dark module; a leading space means the quiet zone
        // is still present.
        if (modules is null || modules.Count == 0 || !modules[0])
        {
            return false;
        }

        var runList = CharsetSupport.RunLengthEncoder.Encode(modules);
        // n characters give 7n runs plus n-1 gaps, that is 8n-1 runs. Example: 3 characters give
        // 23 runs.
        if ((runList.Count + 1) % 8 != 0)
        {
            return false;
        }

        var count = (runList.Count + 1) / 8;
        if (count < 3)
        {
            return false;
        }

        var content = new System.Text.StringBuilder();
        for (var i = 0; i < count; i++)
        {
            // The threshold is taken per character, from the narrowest of its 7 runs. Gap runs at
            // index i*8+7 are never read, so gap width is not checked.
            var threshold = int.MaxValue;
            for (var r = 0; r < 7; r++)
            {
                threshold = Math.Min(threshold, runList[(i * 8) + r]);
            }

            var pattern = new System.Text.StringBuilder(7);
            for (var r = 0; r < 7; r++)
            {
                // Wide means longer than 1.5 times the narrowest, using integer division: with a
                // narrowest run of 1, runs of 2 or more are wide; with 2, runs need 4 or more.
                var wide = runList[(i * 8) + r] > ((threshold * 3) / 2);
                // The table marks width only, bars and spaces alike: W wide, n narrow.
                pattern.Append(wide ? 'W' : 'n');
            }

            if (!Patterns.TryGetValue(pattern.ToString(), out var c))
            {
                return false;
            }

            content.Append(c);
        }

        var decoded = content.ToString();
        // Unlike the encoder, this check allows A-D in the middle positions.
        if (decoded.Length < 3 || StartStopLetters.IndexOf(decoded[0]) < 0 || StartStopLetters.IndexOf(decoded[^1]) < 0)
        {
            return false;
        }

        text = decoded;
        return true;
    }

    private static Dictionary<string, char> BuildPatterns()
    {
        var byCharacter = new Dictionary<char, string>
        {
            ['0'] = "nnnnnWW",
            ['1'] = "nnnnWWn",
            ['2'] = "nnnWnnW",
            ['3'] = "WWnnnnn",
            ['4'] = "nnWnnWn",
            ['5'] = "WnnnnWn",
            ['6'] = "nWnnnnW",
            ['7'] = "nWnnWnn",
            ['8'] = "nWWnnnn",
            ['9'] = "WnnWnnn",
            ['-'] = "nnnWWnn",
            ['$'] = "nnWWnnn",
            [':'] = "WnnnWnW",
            ['/'] = "WnWnnnW",
            ['.'] = "WnWnWnn",
            ['+'] = "nnWnWnW",
            ['A'] = "nnWWnWn",
            ['B'] = "nWnWnnW",
            ['C'] = "nnnWnWW",
            ['D'] = "nnnWWWn",
        };

        var patterns = new Dictionary<string, char>(StringComparer.Ordinal);
        foreach (var (character, pattern) in byCharacter)
        {
            patterns[pattern] = character;
        }

        return patterns;
    }
}
