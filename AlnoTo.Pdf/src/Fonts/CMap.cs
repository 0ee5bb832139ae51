/*
 * Parses a PDF CMap program into lookup tables that map character codes to Unicode text and to
 * CIDs, and splits content-stream byte strings into codes. Parse reads tokens and hands each begin
 * keyword to a section parser. These parsers fill the codespace list, the exact-code dictionaries
 * and the unsorted range lists, and share one entry budget passed by reference.
 * FinalizeSortedCaches then copies the range lists into arrays sorted by start code. TryUnicode
 * and TryCid read only those arrays, so they see a range only after that step has run, at the end
 * of Parse or CreateIdentityHCMap.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Text;
using AlnoTo.Pdf.Syntax;

namespace AlnoTo.Pdf.Fonts;

/// <summary>
/// The constructor is private, so instances come only from Parse or IdentityH, and nothing outside
/// those builders changes their tables afterwards.
/// </summary>
public sealed class CMap
{
    /// <summary>
    /// Codespace pairs past this count are still read from the stream but are not stored.
    /// </summary>
    private const int MaxCodespaceRanges = 64;
    /// <summary>
    /// Each of the bfchar, bfrange, cidrange and cidchar parsers subtracts one from this budget per
    /// stored entry, through a shared ref. When it reaches zero, those loops and the main loop in
    /// Parse stop.
    /// </summary>
    private const int MaxTokenIterations = 200_000;

    private readonly List<CodespaceRange> _codespaceRanges = new();
    /// <summary>
    /// Filled by bfchar and by the array form of bfrange; a repeated code keeps the last text read.
    /// </summary>
    private readonly Dictionary<long, string> _unicodeMap = new();
    /// <summary>
    /// Linear bfrange entries in parse order; lookups never search this list directly, only its
    /// sorted copy.
    /// </summary>
    private readonly List<UnicodeRange> _unicodeRanges = new();
    /// <summary>
    /// Filled by cidchar; a repeated code keeps the last CID read.
    /// </summary>
    private readonly Dictionary<long, int> _cidSet = new();
    private readonly List<CidRange> _cidRanges = new();
    /// <summary>
    /// Stays empty until FinalizeSortedCaches runs, so a lookup before then finds no range.
    /// </summary>
    private UnicodeRange[] _unicodeRangesSorted = Array.Empty<UnicodeRange>();
    private CidRange[] _cidRangesSorted = Array.Empty<CidRange>();

    private CMap() { }

    /// <summary>
    /// Built once. Every two-byte code maps to the CID equal to its own value.
    /// </summary>
    public static CMap IdentityH { get; } = CreateIdentityHCMap();

    public static CMap Parse(ReadOnlyMemory<byte> cmapBytes)
    {
        var map = new CMap();
        int iterations = MaxTokenIterations;

        try
        {
            var tokenizer = new PdfTokenizer(cmapBytes);
            while (iterations > 0)
            {
                PdfToken token;
                // A tokenizer error at top level ends the parse but keeps all entries already
                // stored. The outer catch does the same for errors raised inside a section parser.
                try { token = tokenizer.ReadToken(); }
                catch (PdfSyntaxException) { break; }
                if (token.Type == PdfTokenType.EndOfFile)
                    break;

                // Only keywords are acted on here. Other tokens, such as the count that precedes
                // each begin keyword, are read and ignored.
                if (token.Type == PdfTokenType.Keyword && token.Text is { } kw)
                {
                    switch (kw)
                    {
                        case "begincodespacerange":
                            ParseCodespaceRange(tokenizer, map);
                            break;
                        case "beginbfrange":
                            ParseBfRange(tokenizer, map, ref iterations);
                            break;
                        case "beginbfchar":
                            ParseBfChar(tokenizer, map, ref iterations);
                            break;
                        case "begincidrange":
                            ParseCidRange(tokenizer, map, ref iterations);
                            break;
                        case "begincidchar":
                            ParseCidChar(tokenizer, map, ref iterations);
                            break;
                    }
                }
            }
        }
        catch (PdfSyntaxException) { }

        // Must run before returning, since TryUnicode and TryCid search only the sorted arrays.
        map.FinalizeSortedCaches();
        return map;
    }

    private static void ParseCodespaceRange(PdfTokenizer tokenizer, CMap map)
    {
        while (true)
        {
            PdfToken token = tokenizer.ReadToken();
            // This loop does not use the entry budget; it ends only at its end keyword or end of
            // input.
            if (token.Type == PdfTokenType.EndOfFile || (token.Type == PdfTokenType.Keyword && token.Text == "endcodespacerange")) break;

            if (token.Type == PdfTokenType.HexString && token.Bytes is not null)
            {
                var first = token;
                // If this second token is not a hex string, the pair is dropped and that token is
                // consumed with it.
                var second = tokenizer.ReadToken();
                if (second.Type == PdfTokenType.HexString && second.Bytes is not null)
                {
                    if (map._codespaceRanges.Count >= MaxCodespaceRanges) continue;
                    // Width comes from the longer bound, clamped to 1 through 4: <00> <FFFF> gives
                    // 2, and two empty strings give 1.
                    int byteCount = Math.Clamp(Math.Max(first.Bytes!.Length, second.Bytes!.Length), 1, 4);
                    long low = ConvertBytesToLong(first.Bytes!);
                    long high = ConvertBytesToLong(second.Bytes!);
                    // Reversed bounds are swapped, so <FF> <00> is stored as 0 through 255.
                    if (high < low)
                    {
                        long tmp = low; low = high; high = tmp;
                    }
                    map._codespaceRanges.Add(new CodespaceRange(byteCount, low, high));
                }
            }
        }
    }

    private static void ParseBfChar(PdfTokenizer tokenizer, CMap map, ref int iterations)
    {
        while (iterations > 0)
        {
            PdfToken token = tokenizer.ReadToken();
            if (token.Type == PdfTokenType.EndOfFile || (token.Type == PdfTokenType.Keyword && token.Text == "endbfchar")) break;

            if (token.Type == PdfTokenType.HexString && token.Bytes is not null)
            {
                var codeToken = token;
                var utf16Token = tokenizer.ReadToken();

                if (utf16Token.Type == PdfTokenType.HexString && utf16Token.Bytes is not null)
                {
                    long code = ConvertBytesToLong(codeToken.Bytes!);
                    // The destination hex string is read as UTF-16BE, so <0041> becomes "A".
                    map._unicodeMap[code] = DecodeUtf16BE(utf16Token.Bytes!);
                    iterations--;
                }
            }
        }
    }

    private static void ParseBfRange(PdfTokenizer tokenizer, CMap map, ref int iterations)
    {
        while (iterations > 0)
        {
            PdfToken start = tokenizer.ReadToken();
            if (start.Type == PdfTokenType.EndOfFile || (start.Type == PdfTokenType.Keyword && start.Text == "endbfrange")) break;

            if (start.Type == PdfTokenType.HexString && start.Bytes is not null)
            {
                var end = tokenizer.ReadToken();
                if (end.Type == PdfTokenType.HexString && end.Bytes is not null)
                {
                    long startCode = ConvertBytesToLong(start.Bytes!);
                    long endCode = ConvertBytesToLong(end.Bytes!);
                    if (endCode < startCode)
                    {
                        long tmp = startCode; startCode = endCode; endCode = tmp;
                    }

                    var unicodeToken = tokenizer.ReadToken();
                    if (unicodeToken.Type == PdfTokenType.HexString && unicodeToken.Bytes is not null)
                    {
                        // The linear form stores the raw destination bytes; the text for a code is
                        // worked out at lookup by OffsetUnicodeString.
                        map._unicodeRanges.Add(new UnicodeRange(startCode, endCode, unicodeToken.Bytes!));
                        iterations--;
                    }
                    else if (unicodeToken.Type == PdfTokenType.ArrayStart)
                    {
                        // Per ISO 32000-1 §9.10.3 "beginbfrange ... [ <u1> <u2> ... <un> ] endbfrange" form:
                        // each hex string in the array corresponds to an independent mapping cid=start+i unicode=ui.
                        // It is NOT a linear ramp (which is a separate <start><end><u1> form).
                        long currentCode = startCode;
                        while (iterations > 0)
                        {
                            var arrToken = tokenizer.ReadToken();
                            if (arrToken.Type == PdfTokenType.EndOfFile || arrToken.Type == PdfTokenType.ArrayEnd) break;
                            if (arrToken.Type == PdfTokenType.HexString && arrToken.Bytes is not null)
                            {
                                // Array items past endCode are consumed but dropped: <01> <02>
                                // [<0041> <0042> <0043>] maps 1 to "A" and 2 to "B", and ignores
                                // the third.
                                if (currentCode <= endCode)
                                {
                                    map._unicodeMap[currentCode] = DecodeUtf16BE(arrToken.Bytes!);
                                    iterations--;
                                }
                                currentCode++;
                            }
                        }
                    }
                }
            }
        }
    }

    private static void ParseCidChar(PdfTokenizer tokenizer, CMap map, ref int iterations)
    {
        while (iterations > 0)
        {
            PdfToken token = tokenizer.ReadToken();
            if (token.Type == PdfTokenType.EndOfFile || (token.Type == PdfTokenType.Keyword && token.Text == "endcidchar")) break;

            if (token.Type == PdfTokenType.HexString && token.Bytes is not null)
            {
                var codeToken = token;
                var cidToken = tokenizer.ReadToken();
                if (cidToken.Type == PdfTokenType.Integer)
                {
                    long code = ConvertBytesToLong(codeToken.Bytes!);
                    map._cidSet[code] = (int)cidToken.Integer;
                    iterations--;
                }
            }
        }
    }

    private static void ParseCidRange(PdfTokenizer tokenizer, CMap map, ref int iterations)
    {
        while (iterations > 0)
        {
            PdfToken start = tokenizer.ReadToken();
            if (start.Type == PdfTokenType.EndOfFile || (start.Type == PdfTokenType.Keyword && start.Text == "endcidrange")) break;

            if (start.Type == PdfTokenType.HexString && start.Bytes is not null)
            {
                var end = tokenizer.ReadToken();
                if (end.Type == PdfTokenType.HexString && end.Bytes is not null)
                {
                    var cidToken = tokenizer.ReadToken();
                    if (cidToken.Type == PdfTokenType.Integer)
                    {
                        long startCode = ConvertBytesToLong(start.Bytes!);
                        long endCode = ConvertBytesToLong(end.Bytes!);
                        if (endCode < startCode)
                        {
                            long tmp = startCode; startCode = endCode; endCode = tmp;
                        }
                        // Stores the first CID only; for <0100> <01FF> 500, TryCid later gives
                        // 0x0105 the CID 505.
                        map._cidRanges.Add(new CidRange(startCode, endCode, (int)cidToken.Integer));
                        iterations--;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Splits a content-stream byte range encoded under this (presumably composite) CMap into its constituent code values.
    /// Uses <c>begincodespacerange</c> when present; otherwise falls back to single-byte consumption.
    /// </summary>
    public IReadOnlyList<long> SplitCodes(ReadOnlySpan<byte> bytes)
    {
        var codes = new List<long>(bytes.Length);
        int currentIndex = 0;

        while (currentIndex < bytes.Length)
        {
            bool matched = false;
            // Ranges are tried in declared order and the first match wins. With <00>-<80> and
            // <8140>-<9FFC>, the bytes 81 40 fail the first range (0x81 > 0x80) and match the
            // second as 0x8140.
            foreach (var range in _codespaceRanges)
            {
                int nb = range.ByteLength;
                // A range is skipped when fewer bytes remain than its width.
                if (nb <= 0 || nb > 4 || currentIndex + nb > bytes.Length)
                    continue;

                long value = ConvertBytesToLong(bytes.Slice(currentIndex, nb));
                if (value >= range.Low && value <= range.High)
                {
                    codes.Add(value);
                    currentIndex += nb;
                    matched = true;
                    break;
                }
            }

            if (!matched)
            {
                // An unmatched byte becomes a one-byte code, so the loop always advances and every
                // input byte lands in exactly one code; empty input gives an empty list.
                codes.Add(bytes[currentIndex]);
                currentIndex++;
            }
        }

        return codes;
    }

    public bool HasCodespaceRanges => _codespaceRanges.Count > 0;

    public bool TryUnicode(long code, out string text)
    {
        // Exact entries take precedence over ranges for the same code.
        if (_unicodeMap.TryGetValue(code, out text!))
            return true;

        if (TryFindBinary(_unicodeRangesSorted, code, out var range))
        {
            // For the range <20> <7E> <0020>, code 0x41 gives offset 0x21 and so the text 0x0041,
            // "A".
            long offset = code - range.StartCode;
            text = OffsetUnicodeString(range.Bytes, (int)offset);
            return true;
        }

        text = string.Empty;
        return false;
    }

    public bool TryCid(long code, out int cid)
    {
        if (_cidSet.TryGetValue(code, out int val))
        {
            cid = val;
            return true;
        }

        if (TryFindBinary(_cidRangesSorted, code, out var range))
        {
            // The CID grows with the code, so IdentityH maps 0x1234 to 0x1234.
            cid = range.CidStart + (int)(code - range.StartCode);
            return true;
        }

        // Zero is only a placeholder here; callers must check the return value.
        cid = 0;
        return false;
    }

    private interface ICodeRange
    {
        long StartCode { get; }
        long EndCode { get; }
    }

    /// <summary>
    /// Finds the range with the greatest StartCode at or below the key, and tests the EndCode of that
    /// range and then of the earlier ones, so an earlier, wider range that covers the key is found. The
    /// array must be sorted by StartCode.
    /// </summary>
    private static bool TryFindBinary<T>(T[] sorted, long key, out T result) where T : struct, ICodeRange
    {
        int lo = 0, hi = sorted.Length - 1;
        // Stays -1 when every StartCode exceeds the key, so the scan below does not run.
        int ceiling = -1;
        while (lo <= hi)
        {
            int mid = lo + (hi - lo) / 2;
            if (sorted[mid].StartCode <= key)
            {
                ceiling = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        // For ranges [0..100] and [10..20] with key 50, the ceiling is [10..20], whose end is
        // below 50, so the scan falls back to [0..100] and finds it. In the worst case it visits
        // every earlier range.
        for (int i = ceiling; i >= 0; i--)
        {
            if (sorted[i].EndCode >= key)
            {
                result = sorted[i];
                return true;
            }
        }

        result = default;
        return false;
    }

    private void FinalizeSortedCaches()
    {
        // OrderBy is stable, so ranges with equal starts keep parse order. Among those,
        // TryFindBinary returns the last-parsed one that covers the key.
        _unicodeRangesSorted = _unicodeRanges.OrderBy(x => x.StartCode).ToArray();
        _cidRangesSorted = _cidRanges.OrderBy(x => x.StartCode).ToArray();
    }

    private static CMap CreateIdentityHCMap()
    {
        var id = new CMap();
        // One two-byte codespace over the whole 16-bit space lets SplitCodes read content bytes in
        // pairs.
        id._codespaceRanges.Add(new CodespaceRange(2, 0x0000, 0xFFFF));
        id._cidRanges.Add(new CidRange(0x0000, 0xFFFF, 0));
        id.FinalizeSortedCaches();
        return id;
    }

    private static string OffsetUnicodeString(byte[] baseBytes, int offset)
    {
        if (baseBytes.Length == 0) return string.Empty;
        // The copy keeps the stored range bytes unchanged across lookups.
        var bytes = (byte[])baseBytes.Clone();
        // Only the last one or two bytes are treated as a big-endian number and incremented;
        // earlier bytes are kept. A one-byte base decodes to an empty string, because
        // DecodeUtf16BE drops the odd byte.
        int numBytes = Math.Min(2, bytes.Length);
        int startIdx = bytes.Length - numBytes;

        long val = 0;
        for (int i = 0; i < numBytes; i++)
            val = (val << 8) | bytes[startIdx + i];

        // Carry past two bytes is lost: <00FF> plus 2 gives 0x0101, while <FFFF> plus 1 gives
        // 0x0000.
        val += offset;

        for (int i = numBytes - 1; i >= 0; i--)
        {
            bytes[startIdx + i] = (byte)(val & 0xFF);
            val >>= 8;
        }

        return DecodeUtf16BE(bytes);
    }

    private static string DecodeUtf16BE(ReadOnlySpan<byte> bytes)
    {
        // Clearing the low bit drops a trailing odd byte, so three bytes decode as one UTF-16
        // unit.
        int len = bytes.Length & ~1;
        return len > 0 ? Encoding.BigEndianUnicode.GetString(bytes.Slice(0, len)) : string.Empty;
    }

    private static long ConvertBytesToLong(ReadOnlySpan<byte> bytes)
    {
        // Reads at most the first four bytes big-endian into a uint, so the result is never
        // negative. <0102> gives 258 and empty input gives 0.
        uint val = 0;
        int max = Math.Min(bytes.Length, 4);
        for (int i = 0; i < max; i++)
            val = (val << 8) | bytes[i];
        return val;
    }

    /// <summary>
    /// ByteLength is the code width SplitCodes reads when testing this range.
    /// </summary>
    private readonly record struct CodespaceRange(int ByteLength, long Low, long High);
    /// <summary>
    /// Bytes holds the destination string for StartCode; later codes in the range add their offset
    /// to it.
    /// </summary>
    private readonly record struct UnicodeRange(long StartCode, long EndCode, byte[] Bytes) : ICodeRange;
    /// <summary>
    /// CidStart is the CID for StartCode; each later code adds its distance from StartCode.
    /// </summary>
    private readonly record struct CidRange(long StartCode, long EndCode, int CidStart) : ICodeRange;
}
