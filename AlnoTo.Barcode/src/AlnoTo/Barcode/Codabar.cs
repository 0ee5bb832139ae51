/*
 * Encodes Codabar text into a one-row module pattern. Each character, including the required start
 * and stop letters at both ends, is looked up as seven n/W widths, and characters are joined with
 * a narrow gap. The resulting element string is then expanded into modules, alternating bar and
 * space from a leading bar. Widths come from CodabarOptions, 1 and 3 modules by default, and
 * CodabarReader decodes the same 8-runs-per-character layout.
 */
namespace AlnoTo.Barcode;

/// <summary>
/// Module widths for narrow and wide elements. Encode requires narrow to be at least 1 and wide to
/// be strictly greater than narrow.
/// </summary>
public sealed class CodabarOptions
{
    public int NarrowModuleWidth { get; set; } = 1;

    public int WideModuleWidth { get; set; } = 3;
}

/// <summary>
/// Codabar (NW-7). Content starts and ends with a start/stop letter A-D; these letters are part
/// of the encoded data, not stripped. Each character is 7 elements, separated by narrow spaces.
/// </summary>
public static class Codabar
{
    public const int QuietZoneModules = 10;

    /// <summary>
    /// Seven elements per character, bar first and then alternating. W marks wide and n narrow, for
    /// bars and spaces alike.
    /// </summary>
    private static readonly Dictionary<char, string> Patterns = new()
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
    };

    /// <summary>
    /// Keys are upper-case only and the dictionary is case-sensitive, so lower-case a-d at either
    /// end are refused.
    /// </summary>
    private static readonly Dictionary<char, string> StartStop = new()
    {
        ['A'] = "nnWWnWn",
        ['B'] = "nWnWnnW",
        ['C'] = "nnnWnWW",
        ['D'] = "nnnWWWn",
    };

    public static LinearBarcodeSymbol Encode(string data, CodabarOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        options ??= new CodabarOptions();
        if (options.NarrowModuleWidth < 1 || options.WideModuleWidth <= options.NarrowModuleWidth)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Wide module width must exceed the narrow width, which must be at least 1 module.");
        }
        // Needs two start/stop letters plus at least one data character, so "AB" alone is refused.
        if (data.Length < 3)
        {
            throw new BarcodeEncodingException("Codabar requires at least a start/stop letter pair plus content.");
        }
        if (!StartStop.ContainsKey(data[0]))
        {
            throw new BarcodeEncodingException("Codabar must start with A, B, C, or D (found '" + data[0] + "').");
        }
        if (!StartStop.ContainsKey(data[^1]))
        {
            throw new BarcodeEncodingException("Codabar must end with A, B, C, or D (found '" + data[^1] + "').");
        }

        var sb = new System.Text.StringBuilder();
        // Every character but the last gets a trailing narrow gap, so n characters give 8n-1
        // elements. Because 8 is even, each character starts on an even index and therefore begins
        // with a bar.
        sb.Append(StartStop[data[0]]).Append('n');
        for (var i = 1; i < data.Length - 1; i++)
        {
            if (!Patterns.TryGetValue(data[i], out var pattern))
            {
                throw new BarcodeEncodingException("Codabar cannot encode character '" + data[i] + "'.");
            }
            sb.Append(pattern).Append('n');
        }
        sb.Append(StartStop[data[^1]]);

        var modules = new List<bool>();
        var elements = sb.ToString();
        for (var i = 0; i < elements.Length; i++)
        {
            // Even indices are bars and odd ones are spaces. For "A1B" with default widths, A is
            // 13 modules, the gap 1, '1' 11, the gap 1 and B 13, 39 modules in all.
            var bar = i % 2 == 0;
            var width = char.ToUpperInvariant(elements[i]) == 'W' ? options.WideModuleWidth : options.NarrowModuleWidth;
            for (var m = 0; m < width; m++)
            {
                modules.Add(bar);
            }
        }

        // No bar is marked extended, so FromLinear adds no guard extension. Both quiet zones are
        // 10 modules. The text segment carries the full data, start and stop letters included,
        // with half the module count (19.5 for "A1B") as its second argument.
        return new LinearBarcodeSymbol(
            [.. modules],
            new bool[modules.Count],
            QuietZoneModules,
            QuietZoneModules,
            data,
            data,
            [new BarcodeTextSegment(data, modules.Count / 2d)]);
    }
}
