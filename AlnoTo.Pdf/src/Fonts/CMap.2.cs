/*
 * Parses CMap programs from a PDF token stream into codespace ranges, code-to-Unicode maps and
 * code-to-CID maps, then answers lookups over them. Parse walks the tokens and hands each
 * recognized begin keyword to a block reader that fills this instance's dictionaries and lists.
 * The char and range readers share one entry budget. Parse ends with FinalizeRanges, which builds
 * the sorted range arrays. SplitCodes cuts a byte string into codes using the codespace ranges,
 * and TryUnicode and TryCid resolve each code, first in a single-code dictionary and then by
 * binary search over the sorted ranges.
 */
using System.Text;
using AlnoTo.Pdf.Syntax;

// Umfasst zwei Faehigkeiten: byte->CID (Codespace-Segmentierung + Code-
// zu-CID-Mapping) und byte->Unicode (fuer Textextraktion).
// Quellen: CMap-Dateien und Identity-Encoding.
namespace AlnoTo.Pdf.Fonts;

/// <summary>
/// Ein geparstes CMap (vordefiniert oder eingebettet): Codespace-
/// Bereiche, bfrange/bfchar-Zuordnungen zu Unicode und cidrange/cidchar-
/// Zuordnungen zu CIDs. Die vordefinierte <c>Identity-H</c>-Tabelle wird
/// ebenfalls als <see cref="CMap"/>-Instanz abgebildet.
/// </summary>
public sealed class CMap
{
    /// <summary>
    /// Matches codes of exactly ByteLength bytes whose big-endian value lies in Lo..Hi inclusive;
    /// the parser always stores them with Lo ≤ Hi.
    /// </summary>
    private readonly record struct CodespaceRange(int ByteLength, long Lo, long Hi);
    /// <summary>
    /// Built from a bfrange with one hex destination: code Lo maps to DstBase, and each later code
    /// adds its distance from Lo to the last bytes of DstBase (see ApplyOffset).
    /// </summary>
    private readonly record struct UnicodeRange(long Lo, long Hi, byte[] DstBase) : CMap.IRangeBounds;
    /// <summary>
    /// Code Lo maps to BaseCid, Lo+1 to BaseCid+1, and so on through Hi.
    /// </summary>
    private readonly record struct CidRange(long Lo, long Hi, int BaseCid) : CMap.IRangeBounds;
    /// <summary>
    /// Lets TryFindRange search both range kinds with one generic method that reads only the
    /// bounds.
    /// </summary>
    private interface IRangeBounds
    {
        long Lo { get; }

        long Hi { get; }
    }

    /// <summary>
    /// Pairs beyond this count are still read from the block but not stored.
    /// </summary>
    private const int MaxCodespaceRanges = 64;
    /// <summary>
    /// One budget per Parse call, shared by all bfchar, bfrange, cidchar and cidrange blocks; each
    /// stored mapping costs one, and at zero every reader and the main loop stop.
    /// </summary>
    private const int MaxTotalEntries = 200_000;

    private readonly List<CodespaceRange> _codespaces = [];
    /// <summary>
    /// Single-code mappings from bfchar and from bfrange array destinations; a repeated code keeps
    /// the last value read, and these entries win over bfrange ranges in TryUnicode.
    /// </summary>
    private readonly Dictionary<long, string> _unicodeChars = [];
    private readonly List<UnicodeRange> _unicodeRanges = [];
    /// <summary>
    /// Filled by cidchar; entries win over cidrange ranges in TryCid, and a repeated code keeps the
    /// last CID read.
    /// </summary>
    private readonly Dictionary<long, int> _cidChars = [];
    private readonly List<CidRange> _cidRanges = [];
    /// <summary>
    /// Stay empty until FinalizeRanges runs; the bisection in TryFindRange depends on their order
    /// by Lo.
    /// </summary>
    private UnicodeRange[] _sortedUnicodeRanges = [];
    private CidRange[] _sortedCidRanges = [];

    /// <summary>
    /// Instances come only from Parse and CreateIdentityH, and both finish with FinalizeRanges
    /// before returning.
    /// </summary>
    private CMap() { }

    private void FinalizeRanges()
    {
        // OrderBy is a stable sort, so ranges with equal Lo keep their parse order.
        _sortedUnicodeRanges = [.. _unicodeRanges.OrderBy(static r => r.Lo)];
        _sortedCidRanges = [.. _cidRanges.OrderBy(static r => r.Lo)];
    }

    /// <summary>
    /// Example: code 0x1234 lies in the one CID range, so TryCid returns 0 + 0x1234 = 4660; no
    /// Unicode mappings exist, so TryUnicode always fails on this instance.
    /// </summary>
    private static CMap CreateIdentityH()
    {
        CMap cmap = new()
        {
            _codespaces = { new CodespaceRange(2, 0, 0xFFFF) },
            _cidRanges = { new CidRange(0, 0xFFFF, 0) },
        };
        cmap.FinalizeRanges();
        return cmap;
    }

    /// <summary>
    /// Parst ein CMap. Tolerant: unbekannte oder fehlerhafte Bloecke werden
    /// uebersprungen; ein Abbruch in der Mitte laesst nur die bereits
    /// gelesenen Teile gelten. Pathologische CMaps sind ueber Zaehler
    /// begrenzt.
    /// </summary>
    public static CMap Parse(ReadOnlyMemory<byte> cmapBytes)
    {
        CMap cmap = new();
        int budget = MaxTotalEntries;

        try
        {
            PdfTokenizer tokenizer = new(cmapBytes);
            // Also ends once a block reader has used up the budget, so a huge CMap stops after
            // 200,000 entries.
            while (budget > 0)
            {
                PdfToken token;
                try
                {
                    token = tokenizer.ReadToken();
                }
                catch (PdfSyntaxException)
                {
                    // A tokenizer error between blocks ends parsing; everything read so far is
                    // kept.
                    break;
                }

                if (token.Type == PdfTokenType.EndOfInput)
                {
                    break;
                }

                // Names, numbers and keywords other than the five begin keywords are skipped, so
                // CMap headers and dictionaries have no effect.
                if (token.Type != PdfTokenType.Keyword || token.Text is null)
                {
                    continue;
                }

                switch (token.Text)
                {
                    case "begincodespacerange":
                        ParseCodespaceRanges(tokenizer, cmap);
                        break;
                    case "beginbfchar":
                        ParseBfChar(tokenizer, cmap, ref budget);
                        break;
                    case "beginbfrange":
                        ParseBfRange(tokenizer, cmap, ref budget);
                        break;
                    case "begincidchar":
                        ParseCidChar(tokenizer, cmap, ref budget);
                        break;
                    case "begincidrange":
                        ParseCidRange(tokenizer, cmap, ref budget);
                        break;
                }
            }
        }
        catch (PdfSyntaxException)
        {
            // Parsing bei Typfehlern abbrechen; bereits geparste Ranges bleiben gueltig.
        }

        // Runs even after an exception from a block reader. The readers do not catch, so an error
        // inside a block ends the whole parse, and the outer catch swallows it.
        cmap.FinalizeRanges();
        return cmap;
    }

    #region CodespaceRange

    private static void ParseCodespaceRanges(PdfTokenizer tokenizer, CMap cmap)
    {
        while (true)
        {
            PdfToken token = tokenizer.ReadToken();
            // Hitting end of input without the end keyword closes the block with the pairs read so
            // far.
            if (token.Type == PdfTokenType.EndOfInput || (token.Type == PdfTokenType.Keyword && token.Text == "endcodespacerange"))
            {
                return;
            }

            // A stray non-hex token is skipped alone, so the next hex string is taken as a new low
            // bound.
            if (token.Type != PdfTokenType.HexString || token.Bytes is null)
            {
                continue;
            }

            PdfToken lowToken = token;
            // If the high bound is not a hex string, the low is dropped and that token is
            // consumed.
            PdfToken highToken = tokenizer.ReadToken();
            if (highToken.Type != PdfTokenType.HexString || highToken.Bytes is null)
            {
                continue;
            }

            if (cmap._codespaces.Count >= MaxCodespaceRanges)
            {
                continue;
            }

            // Laenge = groesste Byte-Laenge der Grenzen (begrenzt auf 1-4 Bytes).
            int length = Math.Clamp(Math.Max(lowToken.Bytes.Length, highToken.Bytes.Length), 1, 4);
            // Example: <8140> <9FFC> gives length 2, Lo 0x8140, Hi 0x9FFC; bounds of mixed length
            // such as <00> <FFFF> take the longer length, 2.
            long lo = ToCode(lowToken.Bytes);
            long hi = ToCode(highToken.Bytes);
            // Reversed bounds are swapped rather than rejected; the same holds in the bfrange and
            // cidrange readers.
            if (hi < lo)
            {
                (lo, hi) = (hi, lo);
            }

            cmap._codespaces.Add(new CodespaceRange(length, lo, hi));
        }
    }

    #endregion
    #region bfchar und bfrange

    private static void ParseBfChar(PdfTokenizer tokenizer, CMap cmap, ref int budget)
    {
        while (budget > 0)
        {
            PdfToken token = tokenizer.ReadToken();
            if (token.Type == PdfTokenType.EndOfInput || (token.Type == PdfTokenType.Keyword && token.Text == "endbfchar"))
            {
                return;
            }

            if (token.Type != PdfTokenType.HexString || token.Bytes is null)
            {
                continue;
            }

            PdfToken dstToken = tokenizer.ReadToken();
            if (dstToken.Type != PdfTokenType.HexString || dstToken.Bytes is null)
            {
                continue;
            }

            long code = ToCode(token.Bytes);
            // A destination that is not a hex string, such as a name, drops the pair; an odd
            // trailing byte is ignored by DecodeUtf16Be.
            cmap._unicodeChars[code] = DecodeUtf16Be(dstToken.Bytes);
            budget--;
        }
    }

    private static void ParseBfRange(PdfTokenizer tokenizer, CMap cmap, ref int budget)
    {
        while (budget > 0)
        {
            PdfToken token = tokenizer.ReadToken();
            if (token.Type == PdfTokenType.EndOfInput || (token.Type == PdfTokenType.Keyword && token.Text == "endbfrange"))
            {
                return;
            }

            if (token.Type != PdfTokenType.HexString || token.Bytes is null)
            {
                continue;
            }

            PdfToken highToken = tokenizer.ReadToken();
            if (highToken.Type != PdfTokenType.HexString || highToken.Bytes is null)
            {
                continue;
            }

            // Read without checking; if it is neither a hex string nor an array start, the whole
            // entry is dropped.
            PdfToken dstToken = tokenizer.ReadToken();

            long lo = ToCode(token.Bytes);
            long hi = ToCode(highToken.Bytes);
            if (hi < lo)
            {
                (lo, hi) = (hi, lo);
            }

            if (dstToken.Type == PdfTokenType.HexString && dstToken.Bytes is not null)
            {
                // The whole range costs one budget unit, whatever its width.
                cmap._unicodeRanges.Add(new UnicodeRange(lo, hi, dstToken.Bytes));
                budget--;
            }
            else if (dstToken.Type == PdfTokenType.ArrayStart)
            {
                // Dst-Array: pro Code ein Eintrag; pathologische Breite wird begrenzt (budget).
                long code = lo;
                // Each hex element fills the next code from lo; elements past hi are still read so
                // the tokenizer ends after the closing bracket, and non-hex elements are skipped
                // without advancing the code.
                while (budget > 0)
                {
                    PdfToken item = tokenizer.ReadToken();
                    if (item.Type == PdfTokenType.EndOfInput || item.Type == PdfTokenType.ArrayEnd)
                    {
                        break;
                    }

                    if (item.Type != PdfTokenType.HexString || item.Bytes is null)
                    {
                        continue;
                    }

                    if (code <= hi)
                    {
                        // Example: <20> <22> [<0041> <0042> <0043>] maps 0x20 to "A", 0x21 to "B"
                        // and 0x22 to "C"; as dictionary entries they take precedence over hex
                        // ranges.
                        cmap._unicodeChars[code] = DecodeUtf16Be(item.Bytes);
                        budget--;
                    }

                    code++;
                }
            }
        }
    }

    #endregion
    #region cidchar und cidrange

    private static void ParseCidChar(PdfTokenizer tokenizer, CMap cmap, ref int budget)
    {
        while (budget > 0)
        {
            PdfToken token = tokenizer.ReadToken();
            if (token.Type == PdfTokenType.EndOfInput || (token.Type == PdfTokenType.Keyword && token.Text == "endcidchar"))
            {
                return;
            }

            if (token.Type != PdfTokenType.HexString || token.Bytes is null)
            {
                continue;
            }

            PdfToken cidToken = tokenizer.ReadToken();
            // The CID must be an integer token; otherwise the pair is dropped and that token
            // consumed.
            if (cidToken.Type != PdfTokenType.Integer)
            {
                continue;
            }

            long code = ToCode(token.Bytes);
            cmap._cidChars[code] = (int)cidToken.Integer;
            budget--;
        }
    }

    private static void ParseCidRange(PdfTokenizer tokenizer, CMap cmap, ref int budget)
    {
        while (budget > 0)
        {
            PdfToken token = tokenizer.ReadToken();
            if (token.Type == PdfTokenType.EndOfInput || (token.Type == PdfTokenType.Keyword && token.Text == "endcidrange"))
            {
                return;
            }

            if (token.Type != PdfTokenType.HexString || token.Bytes is null)
            {
                continue;
            }

            PdfToken highToken = tokenizer.ReadToken();
            if (highToken.Type != PdfTokenType.HexString || highToken.Bytes is null)
            {
                continue;
            }

            PdfToken cidToken = tokenizer.ReadToken();
            if (cidToken.Type != PdfTokenType.Integer)
            {
                continue;
            }

            long lo = ToCode(token.Bytes);
            long hi = ToCode(highToken.Bytes);
            if (hi < lo)
            {
                (lo, hi) = (hi, lo);
            }

            // Example: <20> <7E> 1 makes TryCid return 1 + (0x41 − 0x20) = 34 for code 0x41.
            cmap._cidRanges.Add(new CidRange(lo, hi, (int)cidToken.Integer));
            budget--;
        }
    }

    #endregion

    /// <summary>
    /// Zerlegt eine Byte-Folge ueber die Codespace-Ranges in Codes (variable
    /// Breite). Trifft auf der Startposition keine Range zu, wird ein Ein-
    /// Byte-Code angenommen (tolerantes Verhalten).
    /// </summary>
    public IReadOnlyList<long> SplitCodes(ReadOnlySpan<byte> bytes)
    {
        // Each code uses at least one byte, so the input length bounds the number of codes.
        List<long> codes = new(bytes.Length);
        int offset = 0;

        while (offset < bytes.Length)
        {
            bool matched = false;
            // Ranges are tried in parse order, and the first whose length fits the remaining bytes
            // and whose bounds contain the value wins. Example: with <00>-<80> (1 byte) and
            // <8140>-<9FFC> (2 bytes), bytes 41 81 40 give codes 0x41 and 0x8140.
            foreach (CodespaceRange range in _codespaces)
            {
                int length = range.ByteLength;
                if (length <= 0 || length > 4 || offset + length > bytes.Length)
                {
                    continue;
                }

                long code = ToCode(bytes.Slice(offset, length));
                if (code < range.Lo || code > range.Hi)
                {
                    continue;
                }

                codes.Add(code);
                offset += length;
                matched = true;
                break;
            }

            // An unmatched byte becomes a one-byte code, so every pass advances; with no
            // codespaces at all, each byte is its own code.
            if (!matched)
            {
                codes.Add(bytes[offset]);
                offset++;
            }
        }

        return codes;
    }

    /// <summary>Ob mindestens ein Codespace-Range definiert ist.</summary>
    public bool HasCodespaceRanges => _codespaces.Count > 0;

    #region Lookups

    /// <summary>
    /// Sucht den Unicode-Text zu einem Code (bfchar bevorzugt, dann bfrange).
    /// </summary>
    public bool TryUnicode(long code, out string text)
    {
        if (_unicodeChars.TryGetValue(code, out string? mapped))
        {
            text = mapped;
            return true;
        }

        if (TryFindRange(_sortedUnicodeRanges, code, out UnicodeRange match))
        {
            // Example: bfrange <20> <22> <0041> gives code 0x22 a delta of 2 and the text "C".
            long delta = code - match.Lo;
            text = ApplyOffset(match.DstBase, (int)delta);
            return true;
        }

        text = string.Empty;
        return false;
    }

    /// <summary>
    /// Sucht die CID zu einem Code (cidchar bevorzugt, dann cidrange).
    /// </summary>
    public bool TryCid(long code, out int cid)
    {
        if (_cidChars.TryGetValue(code, out int mapped))
        {
            cid = mapped;
            return true;
        }

        if (TryFindRange(_sortedCidRanges, code, out CidRange match))
        {
            cid = match.BaseCid + (int)(code - match.Lo);
            return true;
        }

        cid = 0;
        return false;
    }

    /// <summary>
    /// Finds the range with the greatest Lo ≤ code whose Hi still reaches the code.
    /// </summary>
    private static bool TryFindRange<TRange>(TRange[] sorted, long code, out TRange match)
        where TRange : struct, CMap.IRangeBounds
    {
        // Bisektion ueber nach Lo sortierte Ranges.
        int lo = 0;
        int hi = sorted.Length - 1;
        int candidate = -1;
        while (lo <= hi)
        {
            int mid = lo + ((hi - lo) >> 1);
            // Keeps the rightmost index with Lo ≤ code; candidate stays −1 when the code lies
            // below every Lo, and the scan below then finds nothing.
            if (sorted[mid].Lo <= code)
            {
                candidate = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        // Ranges are checked from that candidate backwards, so an earlier, wider range that
        // overlaps the code is also found.
        for (int i = candidate; i >= 0; i--)
        {
            // Example: sorted ranges [0..100] and [10..20] with code 50 give candidate 1, whose Hi
            // 20 is too small, so the scan reaches index 0 and returns [0..100].
            if (sorted[i].Hi >= code)
            {
                match = sorted[i];
                return true;
            }
        }

        match = default;
        return false;
    }

    /// <summary>
    /// Erhoeht die letzten (bis zu zwei) Bytes der Zielbasis um den Offset
    /// und dekodiert das Ergebnis als UTF-16BE.
    /// </summary>
    private static string ApplyOffset(byte[] dstBase, int offset)
    {
        // An empty destination yields empty text.
        if (dstBase.Length == 0)
        {
            return string.Empty;
        }

        // Copied so the stored DstBase stays the same for later lookups.
        byte[] bytes = (byte[])dstBase.Clone();
        // Only the last one or two bytes take the offset; any bytes before them are copied
        // unchanged.
        int tail = Math.Min(2, bytes.Length);
        int start = bytes.Length - tail;
        long value = 0;
        for (int i = 0; i < tail; i++)
        {
            value = (value << 8) | bytes[start + i];
        }

        // Example: base 00 41 with offset 2 gives 0x0043, written back as 00 43 and decoded as
        // "C".
        value += offset;
        for (int i = tail - 1; i >= 0; i--)
        {
            bytes[start + i] = (byte)(value & 0xFF);
            value >>= 8;
        }

        return DecodeUtf16Be(bytes);
    }

    private static string DecodeUtf16Be(ReadOnlySpan<byte> bytes)
    {
        // Clearing the low bit gives an even byte count: 3 bytes decode only the first 2, and
        // fewer than 2 give an empty string.
        int usable = bytes.Length & ~1;
        return usable == 0 ? string.Empty : Encoding.BigEndianUnicode.GetString(bytes[..usable]);
    }

    #endregion
    #region Vordefinierte CMaps

    /// <summary>Identity-H (§9.7.5.2): horizontal, 2-Byte-Codes als CIDs.</summary>
    public static CMap IdentityH { get; } = CreateIdentityH();

    #endregion
    #region Hilfsmethoden

    private static long ToCode(ReadOnlySpan<byte> bytes)
    {
        long value = 0;
        // Only the first four bytes count, read big-endian; 12 34 gives 0x1234, and an empty span
        // gives 0.
        int length = Math.Min(bytes.Length, 4);
        for (int i = 0; i < length; i++)
        {
            value = (value << 8) | bytes[i];
        }
        return value;
    }
    #endregion
}
