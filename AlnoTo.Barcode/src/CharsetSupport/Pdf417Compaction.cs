/*
 * Turns a byte string into PDF417 data codewords by splitting it into text, byte and numeric
 * segments and compacting each one. EncodeCodewords either takes one forced mode or, in automatic
 * mode, runs Split, Merge and CollectByteRuns in that order. It then emits a latch codeword before
 * every segment except a leading text one, followed by that segment's codewords from TextStream,
 * ByteStream or NumberStream. AppendText and AppendDecimal let other callers use the text and
 * numeric compactors without a latch.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using App.Text;
using AlnoTo.Barcode;

namespace CharsetSupport;

/// <summary>
/// Interne Codierung von PDF 417 in Codewörter.
/// </summary>
internal static class Pdf417Compaction
{
    internal const int TextLatch = 900;
    internal const int ByteLatch = 901;
    internal const int NumericLatch = 902;
    internal const int ByteLatchMultiple = 924;

    private const int MinNumberGroup = 13;
    private const int MaxNumberChunk = 44;

    internal static IReadOnlyList<int> EncodeCodewords(byte[] data, Pdf417Kompaktierung mode = Pdf417Kompaktierung.Automatisch)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Forced text and numeric modes throw on data they cannot hold instead of falling back to
        // another mode.
        List<CompactionSegment> groups = mode switch
        {
            Pdf417Kompaktierung.Text => data.All(CharsetTables.IsKnownChar)
                ? [new CompactionSegment(CompactionMode.Text, data.ToList())]
                : throw new BarcodeEncodingException(StringTable.CachedString822()),
            Pdf417Kompaktierung.Byte => [new CompactionSegment(CompactionMode.Byte, data.ToList())],
            Pdf417Kompaktierung.Zahl => data.All(static b => b is >= (byte)'0' and <= (byte)'9')
                ? [new CompactionSegment(CompactionMode.Numeric, data.ToList())]
                : throw new BarcodeEncodingException(StringTable.CachedString823()),
            _ => CollectByteRuns(Merge(Split(data))),
        };
        List<int> words = new();
        for (int index = 0; index < groups.Count; index++)
        {
            CompactionSegment group = groups[index];
            // Text compaction is the mode at the start of the data, so only a leading text segment
            // goes without a latch.
            if (index > 0 || group.Mode != CompactionMode.Text) words.Add(LatchFor(group));
            switch (group.Mode)
            {
                case CompactionMode.Text: TextStream(words, group.Bytes); break;
                case CompactionMode.Byte: ByteStream(words, group.Bytes); break;
                default: NumberStream(words, group.Bytes); break;
            }
        }

        return words;
    }

    private static int LatchFor(CompactionSegment group) => group.Mode switch
    {
        CompactionMode.Text => TextLatch,
        CompactionMode.Numeric => NumericLatch,
        _ => group.Bytes.Count % 6 == 0 ? ByteLatchMultiple : ByteLatch,
    };

    private static CompactionMode Kind(byte b)
    {
        if (b is >= (byte)'0' and <= (byte)'9') return CompactionMode.Numeric;
        return !CharsetTables.IsKnownChar(b) ? CompactionMode.Byte : CompactionMode.Text;
    }

    private static List<CompactionSegment> Split(byte[] data)
    {
        List<CompactionSegment> result = new();
        foreach (byte b in data)
        {
            CompactionMode cls = Kind(b);
            // A new segment starts whenever the class changes, so Split yields maximal runs of one
            // class.
            if (result.Count == 0 || result[^1].Mode != cls) result.Add(new CompactionSegment(cls, new List<byte>()));
            result[^1].Bytes.Add(b);
        }

        return result;
    }

    private static List<CompactionSegment> Merge(List<CompactionSegment> types)
    {
        List<CompactionSegment> result = new(types.Count);
        for (int i = 0; i < types.Count; i++)
        {
            CompactionSegment cur = types[i];
            bool shortNumber = cur.Mode == CompactionMode.Numeric && cur.Bytes.Count < MinNumberGroup;
            // Neighbours are read from the unmodified input list, so one conversion never triggers
            // another. A short numeric run that is next only to byte segments stays numeric.
            bool besideText = (i > 0 && types[i - 1].Mode == CompactionMode.Text) ||
                (i + 1 < types.Count && types[i + 1].Mode == CompactionMode.Text);
            // The converted segment shares its byte list with the input segment.
            result.Add(shortNumber && besideText ? new CompactionSegment(CompactionMode.Text, cur.Bytes) : cur);
        }

        return result;
    }

    private static List<CompactionSegment> CollectByteRuns(List<CompactionSegment> groups)
    {
        List<CompactionSegment> result = new(groups.Count);
        foreach (CompactionSegment segment in groups)
        {
            // Neighbouring segments of one mode, such as text on both sides of a folded number,
            // are joined. The first segment of each run is copied, so AddRange never grows a list
            // from the earlier stages.
            if (result.Count > 0 && result[^1].Mode == segment.Mode) result[^1].Bytes.AddRange(segment.Bytes);
            else result.Add(new CompactionSegment(segment.Mode, segment.Bytes.ToList()));
        }

        return result;
    }

    internal static void AppendText(List<int> words, string text)
    {
        byte[] bytes = Encoding.Latin1.GetBytes(text);
        // Latin1 cannot represent characters above U+00FF, so these are rejected before the byte
        // check instead of being encoded as replacement bytes.
        if (text.Any(static c => c > 'ÿ') || !bytes.All(CharsetTables.IsKnownChar))
            throw new BarcodeEncodingException(StringTable.CachedString824() + text + StringTable.GetString46());
        TextStream(words, bytes.ToList());
    }

    internal static void AppendDecimal(List<int> words, long value) =>
        NumberStream(words, Encoding.ASCII.GetBytes(value.ToString(CultureInfo.InvariantCulture)).ToList());

    private static void ByteStream(List<int> words, List<byte> data)
    {
        int j = 0;
        // Each full group of 6 bytes is a 48-bit number below 256^6, which is less than 900^5. It
        // therefore always fits into exactly five base-900 codewords, written most significant
        // first.
        while (j + 6 <= data.Count)
        {
            long x = 0;
            for (int t = 0; t < 6; t++) x = x << 8 | data[j + t];
            int[] chunk = new int[5];
            for (int t = 4; t >= 0; t--) { chunk[t] = (int)(x % 900); x /= 900; }
            foreach (int c in chunk) words.Add(c);
            j += 6;
        }

        // A tail of 1 to 5 bytes is emitted as one codeword per byte, with values 0 to 255.
        for (; j < data.Count; j++) words.Add(data[j]);
    }

    private static void TextStream(List<int> words, List<byte> data)
    {
        List<int> vals = new(data.Count + 8);
        // Every call starts in the uppercase sub-mode, so each text segment is encoded from that
        // state.
        Charset current = Charset.Uppercase;
        foreach (byte b in data)
        {
            // When the byte is missing from the current sub-mode, the values of the transition
            // path are inserted. The target sub-mode then stays current for the following bytes.
            if (!CharsetTables.TryFindCharIndex(b, current, out int v))
            {
                Charset target = CharsetTables.FindCharset(b);
                vals.AddRange(CharsetTables.GetTransitionPath(current, target));
                current = target;
                CharsetTables.TryFindCharIndex(b, current, out v);
            }

            vals.Add(v);
        }

        // Values are packed in pairs as 30 * first + second, and an odd count is padded with 29.
        // For example, [1, 2, 3] becomes [1, 2, 3, 29] and yields 32 and 119.
        if (vals.Count % 2 == 1) vals.Add(29);
        for (int i = 0; i < vals.Count; i += 2) words.Add(30 * vals[i] + vals[i + 1]);
    }

    private static void NumberStream(List<int> words, List<byte> digits)
    {
        // Digits are taken in chunks of at most 44, and each chunk is converted on its own.
        for (int start = 0; start < digits.Count; start += MaxNumberChunk)
        {
            int len = Math.Min(MaxNumberChunk, digits.Count - start);
            // Starting from 1 puts a leading 1 in front of the chunk, so leading zeros survive the
            // conversion: "000" becomes 1000, which in base 900 is 1, 100.
            BigInteger value = BigInteger.One;
            for (int j = 0; j < len; j++) value = value * 10 + (digits[start + j] - '0');
            List<int> words13 = new();
            // Division by 900 yields the base-900 digits least significant first, so each one is
            // inserted at the front; an empty digit list produces no codewords.
            while (value > 0) { words13.Insert(0, (int)(value % 900)); value /= 900; }
            words.AddRange(words13);
        }
    }

    /// <summary>
    /// Holds the mode and byte list of one run; the list is mutable and is extended in place by
    /// Split and CollectByteRuns.
    /// </summary>
    private sealed record CompactionSegment(CompactionMode Mode, List<byte> Bytes);

    private enum CompactionMode
    {
        Text = 0,
        Byte = 1,
        Numeric = 2,
    }
}
