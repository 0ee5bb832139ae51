/*
 * Turns the operand bytes of a shown string into text and widths for a composite font. The
 * encoding CMap splits the bytes into codes. Each code goes through ToUnicode for text, and
 * through its CID into the width table that ParseWidths builds from /W. Decode, Width and
 * CodeCount split bytes the same way, so their results line up code by code.
 */
using System.Text;

using AlnoTo.Fonts;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Fonts;

/// <summary>
/// Text/Breite eines eingebetteten Type-0-Fonts (§9.7.4): Operandenbytes werden über die Encoding-<see cref="CMap"/> in
/// Codes zerlegt; Codes werden über die ToUnicode-<see cref="CMap"/> zu Text und über ihre CID zu Breiten.
/// </summary>
public sealed class Type0FontDecoder : IFontDecoder
{
    private const char ReplacementCharacter = '\uFFFD';
    /// <summary>
    /// Also the divisor that turns widths in thousandths into text-space units.
    /// </summary>
    private const double DefaultDw = 1000; // §9.7.4.3: Vorgabe der Breite, wenn /DW fehlt

    private readonly CMap _encoding;
    private readonly CMap? _toUnicode;
    private readonly IReadOnlyDictionary<int, double>? _widths; // CID → Breite (1/1000)
    private readonly double _defaultWidth;

    public Type0FontDecoder(CMap encoding, CMap? toUnicode, IReadOnlyDictionary<int, double>? widths, double defaultWidth = DefaultDw)
    {
        System.ArgumentNullException.ThrowIfNull(encoding);
        // Ein Encoding ohne Codespace-Bereiche kann die Byte-Folge nicht zerlegen: dann Identity-H als Vorgabe.
        _encoding = encoding.HasCodespaceRanges ? encoding : CMap.IdentityH;
        _toUnicode = toUnicode;
        _widths = widths;
        _defaultWidth = defaultWidth;
    }

    public string Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty)
            return string.Empty;
        IReadOnlyList<long> codes = _encoding.SplitCodes(bytes);
        StringBuilder sb = new(codes.Count);
        foreach (long code in codes)
        {
            // A code missing from ToUnicode, or a font without ToUnicode, yields one U+FFFD per
            // code.
            if (_toUnicode is not null && _toUnicode.TryUnicode(code, out string? text))
                sb.Append(text);
            else
                sb.Append(ReplacementCharacter);
        }
        return sb.ToString();
    }

    public double Width(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty)
            return 0;
        double total = 0;
        // Each code adds its width divided by 1000: widths 500 and 250 give 0.75.
        foreach (long code in _encoding.SplitCodes(bytes))
            total += WidthOfCode(code) / DefaultDw; // 1/1000 → Textraum-Einheiten
        return total;
    }

    /// <summary>
    /// Counts codes, not bytes: with Identity-H's two-byte codes, four bytes give two.
    /// </summary>
    public int CodeCount(ReadOnlySpan<byte> bytes)
        => bytes.IsEmpty ? 0 : _encoding.SplitCodes(bytes).Count;

    /// <summary>
    /// A CID from the encoding picks the width. Failing that, the code itself serves as CID when it
    /// lies in 0 to 0xFFFF. Otherwise the default width applies.
    /// </summary>
    private double WidthOfCode(long code)
    {
        if (_encoding.TryCid(code, out int cid))
            return _widths is not null && _widths.TryGetValue(cid, out double width)
                ? width
                : _defaultWidth;
        // Kein Mapping im Encoding: Identity-Vorgabe mit CID = Code, sofern der Code ein CID-Bereich ist.
        return code is >= 0 and <= 0xFFFF && _widths is not null && _widths.TryGetValue((int)code, out double w)
            ? w
            : _defaultWidth;
    }

    /// <summary>Parst das /W-Array (§9.7.4.3): Bereichsform <c>c<sub>first</sub> c<sub>last</sub> w</c> und Listenform
    /// <c>c<sub>first</sub> [w<sub>1</sub> w<sub>2</sub> …]</c> ab <c>c<sub>first</sub></c>.</summary>
    public static IReadOnlyDictionary<int, double> ParseWidths(PdfArray? wArray)
    {
        Dictionary<int, double> widths = [];
        if (wArray is null)
            return widths;
        // Caps the stored entries, so a range from 0 to 2000000000 stops after 200000 CIDs.
        const int CountLimit = 200000; // schützt gegen absurd große Bereiche
        int i = 0, count = wArray.Count;
        while (i < count && widths.Count < CountLimit)
        {
            // A non-number where a first CID is expected is skipped, so parsing picks up at the
            // next number.
            if (!TryGetInt(wArray[i], out int first))
            {
                i++;
                continue;
            }
            if (i + 1 >= count)
                break;
            // List form: [10 [500 600]] gives CID 10 width 500 and CID 11 width 600. A non-number
            // in the list still advances the CID.
            if (wArray[i + 1] is PdfArray list)
            {
                int cid = first;
                foreach (PdfObject item in list)
                {
                    if (widths.Count >= CountLimit)
                        break;
                    if (TryGetNumber(item, out double w))
                        widths[cid] = w;
                    cid++;
                }
                i += 2;
            }
            else if (i + 2 < count && TryGetInt(wArray[i + 1], out int last) && TryGetNumber(wArray[i + 2], out double w))
            {
                // Range form: 20 22 300 sets CIDs 20 to 22 to 300, and reversed bounds 22 20 cover
                // the same CIDs.
                int lo = System.Math.Min(first, last);
                int hi = System.Math.Max(first, last);
                for (int cid = lo; cid <= hi && widths.Count < CountLimit; cid++)
                    widths[cid] = w;
                i += 3;
            }
            else
            {
                // An element that starts neither form is dropped.
                i++;
            }
        }
        return widths;
    }

    private static bool TryGetInt(PdfObject obj, out int value)
    {
        switch (obj)
        {
            case PdfInteger pdfInt:
                value = (int)pdfInt.Value;
                return true;
            case PdfReal pdfReal:
                // Reals are truncated toward zero, so 10.7 as a CID becomes 10.
                value = (int)pdfReal.Value;
                return true;
            default:
                value = 0;
                return false;
        }
    }

    private static bool TryGetNumber(PdfObject obj, out double value)
    {
        switch (obj)
        {
            case PdfInteger pdfInt:
                value = pdfInt.Value;
                return true;
            case PdfReal pdfReal:
                value = pdfReal.Value;
                return true;
            default:
                value = 0;
                return false;
        }
    }
}
