using AlnoTo.Fonts;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Extraction;

/// <summary>
/// Builds a page's font-decoder map: one-byte codes through Type1/TrueType encodings with the
/// predefined Standard‑14 metrics, Type0 text through its CMaps. Font resources that fail to decode
/// simply have no decoder and the extraction continues without their text.
/// </summary>
public static class PageFontDecoders
{
    /// <summary>Upper bound on the uncompressed bytes read from a <c>ToUnicode</c>/<c>Encoding</c> CMap stream
    /// (64 MiB).</summary>
    private const long MaximumCMapDecodeBytes = 64L << 20;

    /// <summary>
    /// Builds the page-local font-decoder map from the page <c>/Resources/Font</c> dictionary. A font resource whose
    /// decoder cannot be built is omitted while its siblings still decode.
    /// </summary>
    public static Dictionary<string, IFontDecoder> Build(ObjectResolver resolver, PdfDictionary? resources)
    {
        // Resource names are matched exactly and case-sensitively against the names used in
        // content streams.
        var decoders = new Dictionary<string, IFontDecoder>(StringComparer.Ordinal);
        if (resources is null || resolver.Resolve(resources[PdfName.Font]) is not PdfDictionary fonts)
        {
            return decoders;
        }

        foreach (var (name, rawFont) in fonts.Entries)
        {
            try
            {
                // A font entry that does not resolve to a dictionary gets no decoder.
                if (resolver.Resolve(rawFont) is not PdfDictionary fontDictionary)
                {
                    continue;
                }

                var decoder = BuildFont(resolver, fontDictionary);
                if (decoder is not null)
                {
                    decoders[name] = decoder;
                }
            }
            catch (Exception exception) when (IsNonFatal(exception))
            {
                // This one font resource cannot be decoded (omitted); its sibling entries still are.
            }
        }

        return decoders;
    }

    /// <summary>
    /// Adapts page font decoders to the <see cref="IGlyphWidthSource"/> the layout grouping measures word gaps through:
    /// the same decoders extraction reads text with, so word gaps use the font's real glyph advances.
    /// Unknown fonts and width failures read as <c>0</c>.
    /// </summary>
    public static IGlyphWidthSource WidthSource(IReadOnlyDictionary<string, IFontDecoder> decoders)
    {
        return new GlyphWidthSource(decoders);
    }

    private static IFontDecoder? BuildFont(ObjectResolver resolver, PdfDictionary font)
    {
        // Type0 fonts decode through their CMaps; every other subtype is treated as a simple font.
        return (resolver.Resolve(font[PdfName.Subtype]) as PdfName)?.Value == PdfName.Type0
            ? BuildType0(resolver, font)
            : BuildSimple(resolver, font);
    }

    private static IFontDecoder BuildSimple(ObjectResolver resolver, PdfDictionary font)
    {
        string? encodingName = null;
        IReadOnlyDictionary<int, string>? differences = null;
        // A bare name gives only the base encoding. The dictionary form adds /BaseEncoding and
        // /Differences, and either may be absent.
        if (resolver.Resolve(font[PdfName.Encoding]) is PdfName encodingNameObject)
        {
            encodingName = encodingNameObject.Value;
        }
        else if (resolver.Resolve(font[PdfName.Encoding]) is PdfDictionary encodingDictionary)
        {
            encodingName = (resolver.Resolve(encodingDictionary[PdfName.BaseEncoding]) as PdfName)?.Value;
            // In /Differences, an integer sets the next code and each name takes the current code
            // and then increments it. [32 /space /exclam 65 /A] maps 32→space, 33→exclam, 65→A.
            // Names before any integer start at 0, and a later entry for the same code overwrites
            // an earlier one.
            differences = parseDifferences(resolver.Resolve(encodingDictionary[PdfName.Differences]) as PdfArray);
        }

        double[]? widths = null;
        var firstChar = 0;
        if (resolver.Resolve(font[PdfName.Widths]) is PdfArray rawWidths)
        {
            var parsedWidths = new List<double>(rawWidths.Count);
            foreach (var rawWidth in rawWidths)
            {
                // A non-numeric width entry reads as 0 instead of being dropped, so entry i still
                // belongs to code firstChar + i.
                parsedWidths.Add(ReadNumeric(resolver.Resolve(rawWidth)));
            }

            widths = parsedWidths.ToArray();
            // /FirstChar is read only alongside /Widths. When it is missing or not numeric, the
            // widths start at code 0.
            firstChar = toInt(resolver.Resolve(font[PdfName.FirstChar]));
        }

        var baseFont = (resolver.Resolve(font[PdfName.BaseFont]) as PdfName)?.Value;
        StandardFont standardFont = default;
        // Built-in Standard-14 metrics apply only when the font carries no /Widths; explicit
        // widths always take precedence.
        StandardFont? predefined = widths is null && Standard14Fonts.TryResolve(baseFont, ref standardFont)
                ? standardFont
                : null;
        return new SimpleFontDecoder(encodingName, differences, widths, firstChar, defaultWidthFor(baseFont), predefined);

        static IReadOnlyDictionary<int, string>? parseDifferences(PdfArray? array)
        {
            if (array is null)
            {
                return null;
            }

            var map = new Dictionary<int, string>();
            var code = 0;
            foreach (var element in array)
            {
                if (element is PdfInteger integer)
                {
                    code = (int)integer.Value;
                    continue;
                }

                if (element is not PdfName glyphName)
                {
                    continue;
                }

                map[code] = glyphName.Value;
                code++;
            }

            return map;
        }

        // Default width for a standard font: 600 for the Courier family, 556 for the others, 0 for a non-standard font.
        static double defaultWidthFor(string? name)
        {
            StandardFont standardFont = default;
            if (!Standard14Fonts.TryResolve(name, ref standardFont))
            {
                return 0;
            }

            return standardFont is StandardFont.Courier or StandardFont.CourierBold or StandardFont.CourierOblique or StandardFont.CourierBoldOblique ? 600 : 556;
        }
    }

    private static IFontDecoder BuildType0(ObjectResolver resolver, PdfDictionary font)
    {
        var descendants = resolver.Resolve(font[PdfName.DescendantFonts]) as PdfArray;
        // Only the first descendant font supplies widths. A missing or empty /DescendantFonts
        // keeps the defaults below.
        var descendant = descendants is not null && descendants.Count > 0
                ? resolver.Resolve(descendants[0]) as PdfDictionary
                : null;

        // Only a CMap stream is parsed. Any /Encoding that is not a stream, named CMaps included,
        // is read as Identity-H.
        var encoding = readCMap(resolver, font[PdfName.Encoding]);
        // A /ToUnicode that is absent, or decodes to no bytes, leaves the decoder without a
        // Unicode map.
        var toUnicode = readStream(resolver, font[PdfName.ToUnicode]);

        // Per-CID widths come from the descendant font's /W; CIDs it does not list take /DW, or 1000 when that is absent
        // (§9.7.4.3).
        IReadOnlyDictionary<int, double>? cidWidths = null;
        double defaultAdvance = 1000;
        if (descendant is not null)
        {
            cidWidths = Type0FontDecoder.ParseWidths(resolver.Resolve(descendant[PdfName.W]) as PdfArray);
            // A /DW that is present but not a number reads as 0, not 1000.
            if (resolver.Resolve(descendant[PdfName.DW]) is PdfObject rawDefault)
            {
                defaultAdvance = ReadNumeric(rawDefault);
            }
        }

        return new Type0FontDecoder(encoding, toUnicode, cidWidths, defaultAdvance);
    }

    private static CMap readCMap(ObjectResolver resolver, PdfObject? rawEncoding)
    {
        return resolver.Resolve(rawEncoding) is PdfStream stream
            ? decodeEncodingCMap(resolver, stream)
            : CMap.IdentityH;
    }

    private static CMap? readStream(ObjectResolver resolver, PdfObject? raw)
    {
        if (resolver.Resolve(raw) is not PdfStream stream)
        {
            return null;
        }

        var bytes = decode(resolver, stream);
        // An empty result covers both an empty stream and a decode that threw, because decode
        // returns an empty array on failure.
        return bytes.Length == 0 ? null : CMap.Parse(bytes);
    }

    private static CMap decodeEncodingCMap(ObjectResolver resolver, PdfStream stream)
    {
        var bytes = decode(resolver, stream);
        if (bytes.Length == 0)
        {
            // As with a non-stream /Encoding, an encoding stream that yields no bytes falls back
            // to Identity-H.
            return CMap.IdentityH;
        }

        return CMap.Parse(bytes);
    }

    private static byte[] decode(ObjectResolver resolver, PdfStream stream)
    {
        try
        {
            // Decoding is capped at MaximumCMapDecodeBytes, and any non-fatal decode exception
            // turns into an empty array.
            return PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, MaximumCMapDecodeBytes);
        }
        catch (Exception exception) when (IsNonFatal(exception))
        {
            return [];
        }
    }

    private static double ReadNumeric(PdfObject? value)
    {
        return value switch
        {
            PdfInteger integer => integer.Value,
            PdfReal real => real.Value,
            _ => 0,
        };
    }

    private static int toInt(PdfObject? value)
    {
        return value switch
        {
            PdfInteger integer => (int)integer.Value,
            PdfReal real => (int)real.Value,
            _ => 0,
        };
    }

    private static bool IsNonFatal(Exception exception) => exception is not (OutOfMemoryException or StackOverflowException);

    /// <summary><see cref="IGlyphWidthSource"/> over the page's built font decoders: the fail-open width table <see cref="WidthSource"/> returns.</summary>
    private sealed class GlyphWidthSource : IGlyphWidthSource
    {
        private readonly IReadOnlyDictionary<string, IFontDecoder> decoders;

        public GlyphWidthSource(IReadOnlyDictionary<string, IFontDecoder> decoders)
        {
            this.decoders = decoders;
        }

        public double MeasureWidth(string fontResource, ReadOnlySpan<byte> bytes)
        {
            if (!decoders.TryGetValue(fontResource, out var decoder))
            {
                // A font resource with no built decoder measures 0 rather than throwing, so
                // word-gap grouping carries on.
                return 0;
            }

            try
            {
                return decoder.Width(bytes);
            }
            catch (Exception exception) when (IsNonFatal(exception))
            {
                // A decoder whose Width throws also measures 0, matching how an unknown font is
                // treated.
                return 0;
            }
        }
    }
}
