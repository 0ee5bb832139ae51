/*
 * Represents a printable font that is either a PDF standard-14 font or a parsed TrueType program,
 * chosen by Kind. The factory methods fill StandardFont for the first kind and Program for the
 * second, and every operation switches on Kind to use the matching one. Callers check
 * RequiresGlyphShow to choose how to encode text: EncodeWinAnsi gives single-byte codes for
 * standard fonts, and GlyphIds gives glyph ids for embedded ones. Each of these two methods throws
 * if used with the wrong kind.
 */
namespace AlnoTo.Fonts;

/// Eine konkrete druckbare Schrift: entweder Standard-14 (PDF-Kernschrift) oder eine eingebettete TrueType-Schrift.
public sealed partial class PhysicalFont
{
	/// <summary>
	/// The constructor is private, so instances come only from the static factory methods, which
	/// keep Kind consistent with the non-null source.
	/// </summary>
	private PhysicalFont(
		PhysicalFontKind kind,
		StandardFont? standardFont,
		TrueTypeFont? program,
		bool isEmbeddable,
		double ascentFraction,
		double descentFraction,
		double extentTopFraction,
		double extentBottomFraction,
		bool embedFull = false)
	{
		Kind = kind;
		StandardFont = standardFont;
		Program = program;
		IsEmbeddable = isEmbeddable;
		AscentFraction = ascentFraction;
		DescentFraction = descentFraction;
		ExtentTopFraction = extentTopFraction;
		ExtentBottomFraction = extentBottomFraction;
		EmbedFull = embedFull;
	}

	public PhysicalFontKind Kind { get; }
	public StandardFont? StandardFont { get; }
	public TrueTypeFont? Program { get; }
	/// true, wenn die volle Schriftdatei unsubsetted in die PDF eingebettet werden soll.
	public bool EmbedFull { get; }
	public bool IsEmbeddable { get; }
	public double AscentFraction { get; }
	public double DescentFraction { get; }
	public double ExtentTopFraction { get; }
	public double ExtentBottomFraction { get; }

	/// <summary>
	/// Standard fonts count as embeddable, and all four vertical metrics come from Standard14Fonts
	/// tables; EmbedFull stays false.
	/// </summary>
	public static PhysicalFont Standard(StandardFont font) => new(
		PhysicalFontKind.Standard,
		font,
		null,
		isEmbeddable: true,
		Standard14Fonts.Ascent(font),
		Standard14Fonts.Descent(font),
		Standard14Fonts.ExtentTop(font),
		Standard14Fonts.ExtentBottom(font));

	/// <summary>
	/// Parses the raw bytes first, so any parse failure happens here rather than at first use.
	/// </summary>
	public static PhysicalFont Embedded(ReadOnlyMemory<byte> fontBytes, bool embedFull = false) => Embedded(TrueTypeFont.Parse(fontBytes), embedFull);

	/// <summary>
	/// A standard font covers only codepoints 0..0xFFFF that WinAnsi can encode and that have a
	/// glyph. An embedded font covers any codepoint whose glyph id is not 0, because id 0 is the
	/// missing-glyph result.
	/// </summary>
	public bool Covers(int codepoint) => Kind switch
	{
		PhysicalFontKind.Standard => codepoint is >= 0 and <= 0xFFFF && WinAnsiEncoding.TryEncode((char)codepoint, out _) && Standard14Fonts.HasGlyph(StandardFont!, (char)codepoint),
		PhysicalFontKind.Embedded => Program!.GidForCodepoint(codepoint) != 0,
		_ => throw new System.Diagnostics.UnreachableException()
	};

	public double Measure(string text, double fontSize)
	{
		ArgumentNullException.ThrowIfNull(text);
		return Kind switch
		{
			PhysicalFontKind.Standard => Standard14Fonts.Measure(StandardFont!, text, fontSize),
			PhysicalFontKind.Embedded => Program!.MeasureText(text, fontSize),
			_ => throw new System.Diagnostics.UnreachableException()
		};
	}

	public bool RequiresGlyphShow => Kind == PhysicalFontKind.Embedded;

	/// Ausschliesslich fuer <see cref="Standard14Fonts"/>-Schriften; Aufrufer muessen <see cref="RequiresGlyphShow"/> zuvor pruefen.
	public byte[] EncodeWinAnsi(string text)
	{
		ArgumentNullException.ThrowIfNull(text);
		if (Kind != PhysicalFontKind.Standard)
			throw new InvalidOperationException("EncodeWinAnsi ist nur fuer Standard-14-Schriften gueltig; diese Schrift ist eingebettet (siehe GlyphIds).");

		// The output has one byte per UTF-16 char of text, and any char that WinAnsi cannot encode
		// becomes '?' (0x3F), so the result never fails and keeps the input length.
		var result = new byte[text.Length];
		for (int i = 0; i < text.Length; i++)
			result[i] = WinAnsiEncoding.TryEncode(text[i], out byte code) ? code : (byte)'?';
		return result;
	}

	/// Ausschliesslich fuer eingebettete Schriften; Aufrufer muessen <see cref="RequiresGlyphShow"/> zuvor pruefen.
	public System.Collections.Generic.IReadOnlyList<int> GlyphIds(string text)
	{
		ArgumentNullException.ThrowIfNull(text);
		if (Kind != PhysicalFontKind.Embedded)
			throw new InvalidOperationException("GlyphIds ist nur fuer eingebettete Schriften gueltig; diese Schrift ist eine Standard-14-Schrift (siehe EncodeWinAnsi).");

		return Program!.GlyphIdsForText(text);
	}
}
