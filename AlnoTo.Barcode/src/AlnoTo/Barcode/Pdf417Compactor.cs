/*
 * Turns bytes into PDF417 data codewords. Compact either keeps all data in one run of a fixed
 * mode, after checking that it fits that mode. In automatic mode it splits the bytes into runs by
 * character class, folds short digit runs that sit next to text into text, and merges neighbouring
 * runs of equal mode. Each run is then written by the text, byte or numeric writer, preceded by
 * its latch codeword unless it is a leading text run. AppendTextFeld and AppendZahl reuse the text
 * and numeric writers for callers that add single fields.
 */
using System.Numerics;
using System.Text;

namespace AlnoTo.Barcode;

/// <summary>Die Datenkompaktierung eines PDF417.</summary>
/// <remarks>
/// Drei Modi: Text traegt zwei Zeichen je Codewort, der Zahlenmodus fasst bis zu 44 Ziffern
/// zu einer Gruppe zusammen, der Bytemodus nimmt beliebige Werte — sechs Bytes zu fuenf
/// Codewoertern, der Rest ein Byte je Codewort.
/// </remarks>
internal static class Pdf417Compactor
{
    /// <summary>
    /// Latch codewords are written in front of a run; 924 replaces 901 for byte runs whose length
    /// is a multiple of six.
    /// </summary>
    internal const int TextLatch = 900;
    internal const int ByteLatch = 901;
    internal const int NumericLatch = 902;
    internal const int ByteLatchSixMultiple = 924;

    /// <summary>
    /// Digit runs shorter than 13 stay in text when they touch text; longer ones keep their own
    /// numeric run. At most 44 digits are packed into one base-900 number.
    /// </summary>
    private const int NumericThreshold = 13;
    private const int NumericGroupSize = 44;

    /// <summary>
    /// Spaltet die Daten in Laeufe gleichen Modus auf und gibt die Codewoerter aus —
    /// einschliesslich der Modus-Umschalter zwischen den Laeufen.
    /// </summary>
    internal static IReadOnlyList<int> Compact(byte[] data, Pdf417Kompaktierung modus = Pdf417Kompaktierung.Automatisch)
    {
        ArgumentNullException.ThrowIfNull(data);

        // Ein fest gewaehlter Modus nimmt alle Daten in einem Lauf; Text- und Zahlenmodus
        // weisen ab, was nicht hineinpasst. Die Automatik teilt die Daten in Laeufe.
        List<Run> runs = modus switch
        {
            Pdf417Kompaktierung.Text when !data.All(Pdf417TextSubmodes.IsTextCharacter)
                => throw new BarcodeEncodingException("Der Textmodus traegt nur druckbares ASCII samt Tab, CR und LF; der Inhalt hat anderes — Byte- oder automatische Kompaktierung waehlen."),
            Pdf417Kompaktierung.Text => [new Run(Mode.Text, [.. data])],
            Pdf417Kompaktierung.Byte => [new Run(Mode.Byte, [.. data])],
            Pdf417Kompaktierung.Zahl when !data.All(b => b is >= (byte)'0' and <= (byte)'9')
                => throw new BarcodeEncodingException("Der Zahlenmodus traegt nur Ziffern 0 bis 9."),
            Pdf417Kompaktierung.Zahl => [new Run(Mode.Numeric, [.. data])],
            _ => MergeAdjacent(PromoteShortNumericRuns(SplitIntoRuns(data))),
        };

        var codewords = new List<int>();
        for (var index = 0; index < runs.Count; index++)
        {
            var run = runs[index];
            // A symbol starts in text mode, so only a leading text run goes without a latch. Every
            // later run gets one, and after merging no two neighbouring runs share a mode.
            if (index > 0 || run.Mode != Mode.Text)
            {
                codewords.Add(LatchFor(run));
            }

            switch (run.Mode)
            {
                case Mode.Text:
                    AppendText(codewords, run.Data);
                    break;
                case Mode.Byte:
                    AppendBytes(codewords, run.Data);
                    break;
                default:
                    AppendNumeric(codewords, run.Data);
                    break;
            }
        }

        return codewords;
    }

    private static int LatchFor(Run run)
    {
        // 924 kuendigt einen Byte-Lauf an, dessen Laenge ein Vielfaches von sechs ist.
#pragma warning disable IDE0072
        return run.Mode switch
        {
            Mode.Text => TextLatch,
            Mode.Numeric => NumericLatch,
            _ => run.Data.Count % 6 == 0 ? ByteLatchSixMultiple : ByteLatch,
        };
#pragma warning restore IDE0072
    }

    private static Mode ModeOf(byte value)
    {
        // Digits are classed as numeric before the text check, so a digit always starts or extends
        // a numeric run here; PromoteShortNumericRuns may later move it to text.
        if (value is >= (byte)'0' and <= (byte)'9')
        {
            return Mode.Numeric;
        }

        return Pdf417TextSubmodes.IsTextCharacter(value) ? Mode.Text : Mode.Byte;
    }

    private static List<Run> SplitIntoRuns(byte[] data)
    {
        var runs = new List<Run>();
        foreach (var value in data)
        {
            var mode = ModeOf(value);
            // A new run begins at each change of mode; 'AB12' gives a text run [A,B] and a numeric
            // run [1,2].
            if (runs.Count == 0 || runs[^1].Mode != mode)
            {
                runs.Add(new Run(mode, []));
            }

            runs[^1].Data.Add(value);
        }

        return runs;
    }

    // Ein kurzer Ziffernlauf neben Text kostet als eigener Lauf mehr als im Text.
    private static List<Run> PromoteShortNumericRuns(List<Run> runs)
    {
        var promoted = new List<Run>(runs.Count);
        for (var index = 0; index < runs.Count; index++)
        {
            var run = runs[index];
            // For 'AB12CD' the two-digit run touches text and becomes text; a short digit run
            // between two byte runs stays numeric.
            var touchesText = (index > 0 && runs[index - 1].Mode == Mode.Text)
                || (index + 1 < runs.Count && runs[index + 1].Mode == Mode.Text);
            if (run.Mode == Mode.Numeric && run.Data.Count < NumericThreshold && touchesText)
            {
                promoted.Add(new Run(Mode.Text, run.Data));
            }
            else
            {
                promoted.Add(run);
            }
        }

        return promoted;
    }

    private static List<Run> MergeAdjacent(List<Run> runs)
    {
        var merged = new List<Run>(runs.Count);
        foreach (var run in runs)
        {
            if (merged.Count > 0 && merged[^1].Mode == run.Mode)
            {
                merged[^1].Data.AddRange(run.Data);
            }
            else
            {
                // Each merged run starts with a copy of its list, so AddRange never changes a list
                // from the input runs, some of which PromoteShortNumericRuns shares between two
                // Run records.
                merged.Add(new Run(run.Mode, [.. run.Data]));
            }
        }

        return merged;
    }

    // Ein Makro-Feld ist immer Text; anderer Inhalt wird abgewiesen.
    internal static void AppendTextFeld(List<int> codewords, string text)
    {
        var data = System.Text.Encoding.Latin1.GetBytes(text);
        // Characters above 255 are rejected on the string itself, since only the bytes of
        // representable characters can be checked against the text set.
        if (text.Any(ch => ch > 255) || !data.All(Pdf417TextSubmodes.IsTextCharacter))
        {
            throw new BarcodeEncodingException($"Ein Makro-Feld traegt nur druckbares ASCII: '{text}'.");
        }

        AppendText(codewords, [.. data]);
    }

    // Eine Zahl im Zahlenmodus, ohne fuehrende Nullen.
    internal static void AppendZahl(List<int> codewords, long zahl)
    {
        // The number is written as its invariant decimal digits, so leading zeros cannot occur.
        AppendNumeric(codewords, [.. System.Text.Encoding.ASCII.GetBytes(zahl.ToString(System.Globalization.CultureInfo.InvariantCulture))]);
    }

    private static void AppendText(List<int> codewords, List<byte> data)
    {
        var pairs = new List<int>(data.Count + 8);
        // Every text run restarts in the upper-case submode, matching the state at symbol start or
        // after a text latch; the submode then carries over from byte to byte within this call
        // only.
        var current = Pdf417TextSubmode.Upper;

        foreach (var value in data)
        {
            // When the byte has no value in the current submode, the switch codes go out first and
            // the new submode stays in effect for the following bytes; the second lookup takes the
            // code from the chosen submode.
            if (!Pdf417TextSubmodes.TryGetValue(value, current, out var code))
            {
                var target = Pdf417TextSubmodes.ChooseSubmode(value);
                pairs.AddRange(Pdf417TextSubmodes.SwitchTo(current, target));
                current = target;
                Pdf417TextSubmodes.TryGetValue(value, current, out code);
            }

            pairs.Add(code);
        }

        if (pairs.Count % 2 == 1)
        {
            pairs.Add(29); // padding shift
        }

        // Two 0..29 values share one codeword as 30*high + low; values 1 and 2 give 32.
        for (var index = 0; index < pairs.Count; index += 2)
        {
            codewords.Add(30 * pairs[index] + pairs[index + 1]);
        }
    }

    private static void AppendBytes(List<int> codewords, List<byte> data)
    {
        var index = 0;
        // Six bytes form a 48-bit number, which 900^5 exceeds, so five base-900 digits, most
        // significant first, always suffice and the long cannot overflow.
        while (index + 6 <= data.Count)
        {
            var value = 0L;
            for (var offset = 0; offset < 6; offset++)
            {
                value = (value << 8) | data[index + offset];
            }

            var stage = new int[5];
            for (var digit = 4; digit >= 0; digit--)
            {
                stage[digit] = (int)(value % 900);
                value /= 900;
            }

            codewords.AddRange(stage);
            index += 6;
        }

        // Bytes left after the last full group of six go out as one codeword each with value
        // 0..255; seven bytes give five codewords plus one.
        for (; index < data.Count; index++)
        {
            codewords.Add(data[index]);
        }
    }

    private static void AppendNumeric(List<int> codewords, List<byte> data)
    {
        // A run longer than 44 digits is split into groups of 44 and a shorter last group, each
        // converted on its own.
        for (var index = 0; index < data.Count; index += NumericGroupSize)
        {
            var length = Math.Min(NumericGroupSize, data.Count - index);
            // Starting at one prefixes each group with a digit 1 so leading zeros survive: '007'
            // becomes 1007, written as 1 and 107 (1*900 + 107). Since the value is at least 1,
            // every group yields at least one codeword.
            var value = BigInteger.One;
            for (var offset = 0; offset < length; offset++)
            {
                value = value * 10 + (data[index + offset] - '0');
            }

            var group = new List<int>();
            while (value > 0)
            {
                group.Insert(0, (int)(value % 900));
                value /= 900;
            }

            codewords.AddRange(group);
        }
    }

    private enum Mode
    {
        Text,
        Byte,
        Numeric,
    }

    /// <summary>
    /// Data is a mutable list; MergeAdjacent extends only its own copies of it.
    /// </summary>
    private sealed record Run(Mode Mode, List<byte> Data);
}
