using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Fonts;

/// <summary>
/// Type 0 (composite) font interpreter: code bytes → Unicode text and advance. The
/// counterpart of <see cref="Type0FontBuilder"/>: codes are split by the encoding CMap,
/// text comes from the ToUnicode CMap and widths from the /W table (1/1000 units).
/// </summary>
/// <remarks>
/// Encoding CMaps (Identity-H or an embedded CMap stream) provide the code ranges and the CID
/// mapping in <see cref="CMap"/>; the ToUnicode CMap provides the visible text. When the ToUnicode is missing or incomplete,
/// decoding does not fail: each unmapped code produces a visible replacement character.
/// </remarks>
public sealed class Type0FontDecoder : IFontDecoder
{
    /// <summary>
    /// One U+FFFD is written per unmapped code, so the text still shows how many codes there were.
    /// </summary>
    private const char Replacement = '�';

    // PDF text space convention: advance widths (W) are in 1/1000 units.
    private const double EmUnit = 1000.0;

    private readonly CMap _encoding;
    private readonly CMap? _toUnicode;
    private readonly IReadOnlyDictionary<int, double>? _widths;
    private readonly double _defaultWidth;

    /// <param name="encoding">The encoding CMap (Identity-H or an embedded one). If it has no code space ranges, Identity-H is used.</param>
    /// <param name="toUnicode">ToUnicode CMap; null when missing.</param>
    /// <param name="widths">CID → width (1/1000 text units) mapping of the descendant font; null when /W is missing: then defaultWidth (DW) applies to all.</param>
    public Type0FontDecoder(CMap encoding, CMap? toUnicode, IReadOnlyDictionary<int, double>? widths, double defaultWidth = 1000.0)
    {
        ArgumentNullException.ThrowIfNull(encoding);
        // An encoding without code space ranges could not split bytes, so it is replaced by
        // Identity-H (two-byte codes).
        _encoding = encoding.HasCodespaceRanges ? encoding : CMap.IdentityH;
        _toUnicode = toUnicode;
        _widths = widths;
        _defaultWidth = defaultWidth;
    }

    /// <inheritdoc />
    public string Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty)
        {
            return string.Empty;
        }

        IReadOnlyList<long> codes = _encoding.SplitCodes(bytes);
        var sb = new StringBuilder(codes.Count);
        foreach (long code in codes)
        {
            if (_toUnicode != null && _toUnicode.TryUnicode(code, out string? text))
            {
                sb.Append(text);
            }
            else
            {
                // no ToUnicode entry for the code: visible replacement character
                sb.Append(Replacement);
            }
        }
        return sb.ToString();
    }

    /// <inheritdoc />
    public double Width(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty)
        {
            return 0.0;
        }

        double width = 0.0;
        foreach (long code in _encoding.SplitCodes(bytes))
        {
            // /W values are in 1/1000 units, so 600 adds 0.6. The font size is not applied here.
            width += AdvanceFor(code) / EmUnit;
        }
        return width;
    }

    /// <inheritdoc />
    public int CodeCount(ReadOnlySpan<byte> bytes) => bytes.IsEmpty ? 0 : _encoding.SplitCodes(bytes).Count;

    /// <summary>
    /// Advance width (1/1000) of a code: the PDF CID is the CMap's CID mapping of the code, the /W table
    /// is keyed by PDF CIDs; without a CID mapping a code up to 0xFFFF is looked up directly as a CID.
    /// A CID missing from the table → DW.
    /// </summary>
    private double AdvanceFor(long code)
    {
        // When the encoding gives a CID, only that CID is looked up: a missing entry gives DW even
        // if the raw code is a key in /W.
        if (_encoding.TryCid(code, out int cid))
        {
            if (_widths != null && _widths.TryGetValue(cid, out double width))
            {
                return width;
            }

            return _defaultWidth;
        }

        // The raw code is used as a CID only if it fits in two bytes.
        if (code >= 0 && code <= 0xFFFF && _widths != null && _widths.TryGetValue((int)code, out double fallback))
        {
            return fallback;
        }

        return _defaultWidth;
    }

    /// <summary>
    /// Width table of a CIDFont /W (PDF 9.7.4.3): consecutive "c [w1 w2 …]" and "c1 c2 w"
    /// forms, expanded to one entry per CID (at most 200 000 entries).
    /// </summary>
    public static IReadOnlyDictionary<int, double> ParseWidths(PdfArray? wArray)
    {
        var widths = new Dictionary<int, double>();
        if (wArray == null)
        {
            return widths;
        }

        // upper limit on the number of entries, so that a huge /W range stays bounded in memory
        const int MaxWidths = 200_000;

        int i = 0;
        int count = wArray.Count;
        // The cap is also checked inside both forms, because one entry can expand to many CIDs.
        while (i < count && widths.Count < MaxWidths)
        {
            if (!TryUInt(wArray[i], out int first))
            {
                // broken entry: skip forward and hope that the CIDs after it follow the given grammar
                i++;
                continue;
            }

            if (i + 1 >= count)
            {
                // A trailing single number has no widths and is ignored.
                break; // lame /W ending with a single number
            }

            if (wArray[i + 1] is PdfArray list)
            {
                // Non-numeric widths are skipped but still move to the next CID, e.g. 10 [500 x
                // 600] gives 10 → 500 and 12 → 600.
                int cidA = first;
                foreach (PdfObject widthObj in list)
                {
                    if (widths.Count >= MaxWidths)
                    {
                        break;
                    }

                    if (TryNumber(widthObj, out double w))
                    {
                        widths[cidA] = w;
                    }
                    cidA++;
                }
                i += 2;
            }
            else if (i + 2 < count && TryUInt(wArray[i + 1], out int second) && TryNumber(wArray[i + 2], out double w))
            {
                // A reversed range is accepted: "20 10 500" fills CIDs 10 to 20. Later entries
                // overwrite earlier ones for the same CID.
                int from = Math.Min(first, second);
                int to = Math.Max(first, second);
                for (int cid = from; cid <= to && widths.Count < MaxWidths; cid++)
                {
                    widths[cid] = w;
                }
                i += 3;
            }
            else
            {
                // Moving ahead by one guarantees the loop always ends.
                i++; // garbage entry: don't get stuck
            }
        }

        return widths;
    }

    private static bool TryUInt(PdfObject? o, out int value)
    {
        if (o is PdfInteger pi)
        {
            value = (int)pi.Value;
            return true;
        }

        if (o is PdfReal pr)
        {
            // Reals are truncated toward zero, so 3.7 becomes 3.
            value = (int)pr.Value;
            return true;
        }
        value = 0;
        return false;
    }

    private static bool TryNumber(PdfObject? o, out double value)
    {
        if (o is PdfInteger pi)
        {
            value = pi.Value;
            return true;
        }

        if (o is PdfReal pr)
        {
            value = pr.Value;
            return true;
        }
        value = 0;
        return false;
    }
}
