/*
 * Encodes and reads Codabar. The encoder turns a string framed by start and stop letters into a
 * sequence of N, W, n and w elements, where case means dark or light and the letter means narrow
 * or wide. It then expands each element into modules using the widths in CodabarOptions. The
 * reader works the other way: it cuts the runs into groups of eight, classes each run as wide or
 * narrow against the narrowest run in its group, and looks up the pattern in a reversed table. The
 * reader keeps its own copy of the patterns, so any change must be made in both tables.
 */
using System.Linq;

namespace AlnoTo.Barcode;

/// <summary>Kodierungsoptionen für Codabar.</summary>
public sealed class CodabarOptions
{
    /// <summary>Die schmalere Form.</summary>
    public int NarrowModuleWidth { get; set; } = 1;

    /// <summary>Die grössere Breite.</summary>
    public int WideModuleWidth { get; set; } = 3;
}

/// <summary>Kodiert Nutzdaten als Codabar.</summary>
public static class Codabar
{
    /// <summary>Ruhezone in Modulen links und rechts des Symbols.</summary>
    public const int QuietZoneModules = 10;

    /// <summary>
    /// Each pattern has seven elements that alternate dark and light, starting dark; the case of
    /// each letter states this as well.
    /// </summary>
    private static readonly IReadOnlyDictionary<char, string> Codes = new Dictionary<char, string>
    {
        ['0'] = "NnNnNwW", ['1'] = "NnNnWwN", ['2'] = "NnNwNnW", ['3'] = "WwNnNnN", ['4'] = "NnWnNwN",
        ['5'] = "WnNnNwN", ['6'] = "NwNnNnW", ['7'] = "NwNnWnN", ['8'] = "NwWnNnN", ['9'] = "WnNwNnN",
        ['-'] = "NnNwWnN", ['$'] = "NnWwNnN", [':'] = "WnNnWnW", ['/'] = "WnWnNnW", ['.'] = "WnWnWnN",
        ['+'] = "NnWnWnW",
    };

    // Groß geschrieben = dunkel, klein = hell. Auf jedes Zeichen ausser dem Stoppzeichen folgt ein schmaler heller Zwischenraum.
    private static readonly IReadOnlyDictionary<char, string> StartStop = new Dictionary<char, string>
    {
        ['A'] = "NnWwNwN", ['B'] = "NwNwNnW", ['C'] = "NnNwNwW", ['D'] = "NnNwWwN",
    };

    /// <summary>Kodiert in einen Wert.</summary>
    public static LinearBarcodeSymbol Encode(string data, CodabarOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        options ??= new CodabarOptions();
        // With the defaults of 1 and 3 this passes; equal widths would leave wide and narrow
        // indistinguishable, so wide must be strictly greater.
        if (options.NarrowModuleWidth < 1 || options.WideModuleWidth <= options.NarrowModuleWidth)
        {
            throw new ArgumentOutOfRangeException(nameof(options),
                "Die breite Elementbreite muss groesser als die schmale sein, und beide mindestens ein Modul.");
        }
        // Three characters is the minimum: a start letter, one data character and a stop letter.
        if (data.Length < 3)
        {
            throw new BarcodeEncodingException("Codabar braucht ein Startzeichen (A–D), mindestens ein Nutzzeichen und ein Stoppzeichen (A–D).");
        }
        if (!StartStop.ContainsKey(data[0]))
        {
            throw new BarcodeEncodingException($"Codabar muss mit A, B, C oder D beginnen, nicht mit '{data[0]}'.");
        }
        if (!StartStop.ContainsKey(data[^1]))
        {
            throw new BarcodeEncodingException($"Codabar muss mit A, B, C oder D enden, nicht mit '{data[^1]}'.");
        }

        var pattern = new System.Text.StringBuilder();
        // The start character and each data character are followed by a light 'n' gap, and the
        // stop character is not, so the pattern ends on a dark bar.
        pattern.Append(StartStop[data[0]]).Append('n');
        // Only the inner characters are looked up in Codes, which has no A–D, so a start or stop
        // letter inside the data throws.
        for (int i = 1; i < data.Length - 1; i++)
        {
            if (!Codes.TryGetValue(data[i], out string? char_))
            {
                throw new BarcodeEncodingException($"Das Zeichen '{data[i]}' gehoert nicht zum Zeichensatz von Codabar (0–9 und - $ : / . +).");
            }
            pattern.Append(char_).Append('n');
        }
        pattern.Append(StartStop[data[^1]]);

        var modules = new List<bool>();
        string sequence = pattern.ToString();
        for (int k = 0; k < sequence.Length; k++)
        {
            char element = sequence[k];
            bool dark = char.IsUpper(element);
            // Upper-casing lets both 'W' and 'w' take the wide width. For "A1B" with the defaults,
            // the modules are 13 + 1 + 11 + 1 + 13 = 39.
            int width = char.ToUpperInvariant(element) == 'W' ? options.WideModuleWidth : options.NarrowModuleWidth;
            for (int m = 0; m < width; m++)
            {
                modules.Add(dark);
            }
        }

        // No bar is extended, and the human-readable text is centred at half the width; 39 modules
        // put it at 19.5.
        return new LinearBarcodeSymbol(modules.ToArray(), new bool[modules.Count],
            quietZoneLeftModules: QuietZoneModules, quietZoneRightModules: QuietZoneModules,
            data, data, new[] { new BarcodeTextSegment(data, modules.Count / 2.0) });
    }
}

/// <summary>Liest ein Codabar-Symbol.</summary>
public static class CodabarReader
{
    // Ordnet jedem Muster sein Zeichen zu, Start- und Stoppzeichen eingeschlossen.
    private static readonly IReadOnlyDictionary<string, char> Lookup = BuildLookup();

    /// <summary>Versucht, die Module als Codabar zu lesen.</summary>
    public static bool TryDecode(IReadOnlyList<bool> modules, out string? text)
    {
        text = null;
        // Codabar starts with a dark bar, so a null, empty or light-first input fails at once.
        if (modules == null || modules.Count == 0 || !modules[0])
        {
            return false;
        }
        List<int> runs = Barcode1DUtil.RunLengths(modules);
        // Treating each run as one element, n characters give 7n elements plus n−1 gaps, so there
        // are 8n−1 runs; "A1B" gives 23 runs, and (23 + 1) / 8 = 3.
        if ((runs.Count + 1) % 8 != 0)
        {
            return false;
        }

        int count = (runs.Count + 1) / 8;
        // Fewer than three characters cannot hold a start, data and stop.
        if (count < 3)
        {
            return false;
        }

        var result = new System.Text.StringBuilder();
        for (int symbol = 0; symbol < count; symbol++)
        {
            int start = symbol * 8;
            // Only the seven elements set the narrow reference; the gap at position start+7 is
            // neither measured nor checked.
            int narrow = int.MaxValue;
            for (int i = 0; i < 7; i++)
            {
                narrow = Math.Min(narrow, runs[start + i]);
            }

            var pattern = new System.Text.StringBuilder(7);
            for (int i = 0; i < 7; i++)
            {
                // Integer math makes the threshold narrow*3/2. A narrow width of 1 makes runs of 2
                // or more wide, 2 makes 4 or more wide, and 3 makes 5 or more wide.
                bool wide = runs[start + i] > narrow * 3 / 2;
                // Even positions are dark elements and are written in upper case, matching the
                // table's case convention.
                bool element = i % 2 == 0;
                pattern.Append(element ? wide ? 'W' : 'N' : wide ? 'w' : 'n');
            }
            if (!Lookup.TryGetValue(pattern.ToString(), out char c))
            {
                return false;
            }
            result.Append(c);
        }

        string decoded = result.ToString();
        // The ends must be A–D; unlike the encoder, the reader accepts A–D in the middle, since
        // Lookup contains them.
        if (decoded.Length < 3 || "ABCD".IndexOf(decoded[0]) < 0 || "ABCD".IndexOf(decoded[^1]) < 0)
        {
            return false;
        }
        text = decoded;
        return true;
    }

    /// <summary>
    /// Inverts the pattern table using ordinal keys, so case stays significant and dark and light
    /// elements remain distinct.
    /// </summary>
    private static Dictionary<string, char> BuildLookup()
    {
        var table = new Dictionary<char, string>
        {
            ['0'] = "NnNnNwW", ['1'] = "NnNnWwN", ['2'] = "NnNwNnW", ['3'] = "WwNnNnN", ['4'] = "NnWnNwN",
            ['5'] = "WnNnNwN", ['6'] = "NwNnNnW", ['7'] = "NwNnWnN", ['8'] = "NwWnNnN", ['9'] = "WnNwNnN",
            ['-'] = "NnNwWnN", ['$'] = "NnWwNnN", [':'] = "WnNnWnW", ['/'] = "WnWnNnW", ['.'] = "WnWnWnN",
            ['+'] = "NnWnWnW", ['A'] = "NnWwNwN", ['B'] = "NwNwNnW", ['C'] = "NnNwNwW", ['D'] = "NnNwWwN",
        };
        var reversed = new Dictionary<string, char>(StringComparer.Ordinal);
        foreach (var (key, value) in table)
        {
            reversed[value] = key;
        }
        return reversed;
    }
}
