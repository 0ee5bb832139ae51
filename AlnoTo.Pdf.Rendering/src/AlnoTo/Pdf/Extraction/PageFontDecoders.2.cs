/*
 * Builds a text decoder for each font named in a page's resource Font dictionary and wraps the set
 * as a glyph width source. Build resolves each entry and dispatches on Subtype. Type0 fonts get a
 * decoder from their Encoding and ToUnicode CMap streams and the first descendant's W and DW
 * widths. Other fonts get a simple decoder from their Encoding, Differences, Widths and FirstChar,
 * plus Standard 14 metrics when no Widths array exists. CMap stream decoding is capped per stream,
 * and a failed decode yields empty bytes, which falls back to Identity-H or to no ToUnicode map.
 */
using AlnoTo.Fonts;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Fonts;
using AlnoTo.Pdf.Filters;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Structure;

namespace AlnoTo.Pdf.Extraction;

/// <summary>
/// Builds per-resource-name font decoders for a page from its <c>/Resources/Font</c> dictionary, and
/// adapts them for the text-extraction pipeline. Fonts that fail with a recoverable error are skipped and
/// never abort the rest of the page.
/// </summary>
public static class PageFontDecoders
{
	/// <summary>
	/// Output cap of 64 MiB passed to the stream decoder for each CMap stream.
	/// </summary>
	private const long MaxDecodedBytesPerStream = 64L * 1024 * 1024;

	/// <summary>
	/// Keys are the resource names as written, compared ordinally; missing resources or a missing
	/// or non-dictionary Font entry give an empty dictionary.
	/// </summary>
	public static Dictionary<string, IFontDecoder> Build(ObjectResolver resolver, PdfDictionary? resources)
	{
		var decoders = new Dictionary<string, IFontDecoder>(StringComparer.Ordinal);
		if (resources is null || resolver.Resolve(resources["Font"]) is not PdfDictionary fonts)
		{
			return decoders;
		}

		// Each font is handled in its own try, so a broken font only loses its own entry.
		foreach ((string name, PdfObject raw) in fonts.Entries)
		{
			try
			{
				if (resolver.Resolve(raw) is not PdfDictionary fontDict)
				{
					continue;
				}

				IFontDecoder? decoder = BuildDecoder(resolver, fontDict);
				if (decoder is not null)
				{
					decoders[name] = decoder;
				}
			}
			catch (Exception exception) when (IsRecoverable(exception))
			{
			}
		}

		return decoders;
	}

	/// <summary>
	/// Wraps per-resource-name decoders as a glyph width source for the content tokenizer.
	/// </summary>
	public static IGlyphWidthSource WidthSource(IReadOnlyDictionary<string, IFontDecoder> decoders)
	{
		return new FontWidthSource(decoders);
	}

	private sealed class FontWidthSource : IGlyphWidthSource
	{
		private readonly IReadOnlyDictionary<string, IFontDecoder> decoders;

		public FontWidthSource(IReadOnlyDictionary<string, IFontDecoder> decoders)
		{
			this.decoders = decoders;
		}

		/// <summary>
		/// Returns 0 for an unknown resource name or a recoverable failure, so a bad font adds no
		/// advance instead of stopping tokenization.
		/// </summary>
		public double MeasureWidth(string fontResource, ReadOnlySpan<byte> bytes)
		{
			if (!decoders.TryGetValue(fontResource, out IFontDecoder? decoder))
			{
				return 0;
			}

			try
			{
				return decoder.Width(bytes);
			}
			catch (Exception exception) when (IsRecoverable(exception))
			{
				return 0;
			}
		}
	}

	private static IFontDecoder? BuildDecoder(ObjectResolver resolver, PdfDictionary fontDict)
	{
		// A missing or non-name Subtype takes the simple-font path.
		bool isType0 = (resolver.Resolve(fontDict["Subtype"]) as PdfName)?.Value == "Type0";
		return isType0 ? BuildType0Decoder(resolver, fontDict) : BuildSimpleDecoder(resolver, fontDict);
	}

	private static SimpleFontDecoder BuildSimpleDecoder(ObjectResolver resolver, PdfDictionary fontDict)
	{
		string? baseEncoding = null;
		IReadOnlyDictionary<int, string>? differences = null;

		// Encoding may be a name, used as the base encoding, or a dictionary with BaseEncoding and
		// Differences; anything else leaves both null.
		PdfObject? rawEncoding = resolver.Resolve(fontDict["Encoding"]);
		if (rawEncoding is PdfName encodingName)
		{
			baseEncoding = encodingName.Value;
		}
		else if (rawEncoding is PdfDictionary encodingDict)
		{
			baseEncoding = (resolver.Resolve(encodingDict["BaseEncoding"]) as PdfName)?.Value;
			differences = ParseDifferences(resolver.Resolve(encodingDict["Differences"]) as PdfArray);
		}

		IReadOnlyList<double>? widths = null;
		int firstChar = 0;
		// FirstChar is read only when Widths exists and defaults to 0; non-numeric width entries
		// become 0.
		if (resolver.Resolve(fontDict["Widths"]) is PdfArray rawWidths)
		{
			var list = new List<double>(rawWidths.Count);
			foreach (PdfObject entry in rawWidths)
			{
				list.Add(ToNumber(resolver.Resolve(entry)));
			}

			widths = list;
			firstChar = ToInt(resolver.Resolve(fontDict["FirstChar"]));
		}

		string? baseFont = (resolver.Resolve(fontDict["BaseFont"]) as PdfName)?.Value;
		StandardFont standard = default;
		// Standard 14 metrics are used only when the font has no Widths array.
		StandardFont? metricsFont = widths is null && Standard14Fonts.TryResolve(baseFont, out standard) ? standard : null;
		double defaultWidth = DefaultSimpleWidth(baseFont);

		return new SimpleFontDecoder(baseEncoding, differences, widths, firstChar, defaultWidth, metricsFont);
	}

	/// <summary>
	/// An integer sets the code for the next name, and each name takes the current code and then
	/// advances it; [32 /space /a 65 /A] gives 32 space, 33 a, 65 A. Names before any integer start
	/// at code 0, and repeated codes keep the last name.
	/// </summary>
	private static Dictionary<int, string>? ParseDifferences(PdfArray? array)
	{
		if (array is null)
		{
			return null;
		}

		var result = new Dictionary<int, string>();
		int position = 0;
		foreach (PdfObject entry in array)
		{
			if (entry is PdfInteger integer)
			{
				position = (int)integer.Value;
			}
			else if (entry is PdfName glyphName)
			{
				result[position] = glyphName.Value;
				position++;
			}
		}

		return result;
	}

	/// <summary>
	/// Fallback width for glyphs without an entry: 600 for the four Courier faces, 556 for other
	/// Standard 14 fonts, and 0 when the base font is missing or not standard.
	/// </summary>
	private static double DefaultSimpleWidth(string? baseFont)
	{
		if (!Standard14Fonts.TryResolve(baseFont, out StandardFont standard))
		{
			return 0;
		}

		return standard is StandardFont.Courier or StandardFont.CourierBold or StandardFont.CourierOblique or StandardFont.CourierBoldOblique ? 600 : 556;
	}

	private static Type0FontDecoder BuildType0Decoder(ObjectResolver resolver, PdfDictionary type0Dict)
	{
		// Only the first descendant is used; a missing or empty array leaves it null, so widths
		// stay null and the default stays 1000.
		PdfDictionary? descendant = resolver.Resolve(type0Dict["DescendantFonts"]) is PdfArray descendants && descendants.Count > 0
			? resolver.Resolve(descendants[0]) as PdfDictionary
			: null;

		CMap encodingCMap = ResolveEncodingCMap(resolver, type0Dict["Encoding"]);

		CMap? toUnicode = ResolveCMapStream(resolver, type0Dict["ToUnicode"]);

		IReadOnlyDictionary<int, double>? widths = null;
		double defaultWidth = 1000;
		if (descendant is not null)
		{
			widths = Type0FontDecoder.ParseWidths(resolver.Resolve(descendant["W"]) as PdfArray);
			PdfObject? dw = resolver.Resolve(descendant["DW"]);
			if (dw is not null)
			{
				// A non-numeric DW becomes 0 through ToNumber.
				defaultWidth = ToNumber(dw);
			}
		}

		return new Type0FontDecoder(encodingCMap, toUnicode, widths, defaultWidth);
	}

	private static CMap ResolveEncodingCMap(ObjectResolver resolver, PdfObject? rawEncoding)
	{
		// An encoding that is not a stream, including a named CMap, falls back to IdentityH, as
		// does a stream that decodes to nothing.
		if (resolver.Resolve(rawEncoding) is PdfStream encodingStream)
		{
			byte[] bytes = DecodeStreamBestEffort(resolver, encodingStream);
			return bytes.Length == 0 ? CMap.IdentityH : CMap.Parse(bytes);
		}

		return CMap.IdentityH;
	}

	private static CMap? ResolveCMapStream(ObjectResolver resolver, PdfObject? rawToUnicode)
	{
		if (resolver.Resolve(rawToUnicode) is not PdfStream stream)
		{
			return null;
		}

		byte[] bytes = DecodeStreamBestEffort(resolver, stream);
		// Empty decoded bytes mean no ToUnicode map rather than an empty one.
		return bytes.Length == 0 ? null : CMap.Parse(bytes);
	}

	private static byte[] DecodeStreamBestEffort(ObjectResolver resolver, PdfStream stream)
	{
		try
		{
			// Decodes with the resolver's Resolve callback, its configured filters and the
			// per-stream cap.
			return PdfStreamDecoder.Decode(stream, resolver.Resolve, resolver.Options.Filters, MaxDecodedBytesPerStream);
		}
		catch (Exception exception) when (IsRecoverable(exception))
		{
			return Array.Empty<byte>();
		}
	}

	private static double ToNumber(PdfObject? value)
	{
		// Integers and reals give their value; anything else, including null, gives 0.
		return value is PdfInteger integer ? integer.Value : value is PdfReal real ? real.Value : 0;
	}

	private static int ToInt(PdfObject? value)
	{
		// Reals are truncated toward zero, so 31.9 becomes 31.
		return value is PdfInteger integer ? (int)integer.Value : value is PdfReal real ? (int)real.Value : 0;
	}

	private static bool IsRecoverable(Exception exception)
	{
		return exception is not (OutOfMemoryException or StackOverflowException);
	}
}
