using System.Buffers.Binary;
using Cff2Charstrings;
using Resources;

namespace AlnoTo.Fonts;

/// <summary>
/// Immutable transport record for one standard-size embedded color bitmap glyph.
/// </summary>
/// <param name="ImageBytes">The encoded PNG bytes for the glyph.</param>
/// <param name="BearingX">The horizontal advance bearing in pixels as defined by CBDT/CBLC.</param>
/// <param name="BearingY">The vertical advance bearing in pixels as defined by CBDT/CBLC.</param>
/// <param name="Advance">The horizontal layout advance in pixels.</param>
/// <param name="OffsetX">The PNG image X-origin used by Apple's sbix bitmap glyph table.</param>
/// <param name="OffsetY">The PNG image Y-origin used by Apple's sbix bitmap glyph table.</param>
public readonly record struct ColorBitmapGlyphSpec(
	byte[] ImageBytes,
	sbyte BearingX = 0,
	sbyte BearingY = 0,
	byte Advance = 0,
	short OffsetX = 0,
	short OffsetY = 0);

/// <summary>
/// Immutable transport record describing one embedded color bitmap strike.
/// </summary>
/// <param name="Ppem">The strike pixels-per-em value.</param>
/// <param name="Glyphs">The sparse glyph bitmaps contained in this strike.</param>
public sealed record ColorBitmapStrike(
	int Ppem,
	IReadOnlyDictionary<int, ColorBitmapGlyphSpec> Glyphs);

/// <summary>
/// Serializes parsed color bitmap glyph source data into native CBDT/CBLC and Apple sbix tables.
/// </summary>
public static class ColorBitmapFontEncoder
{
	/// <summary>
	/// Produces a complete SFNT file with an embedded Microsoft CBDT/CBLC color bitmap glyph strike.
	/// </summary>
	/// <param name="font">The parsed metric and table source font.</param>
	/// <param name="glyphs">The sparse standard-size PNG glyphs keyed by glyph ID.</param>
	/// <param name="ppemX">The horizontal strike pixels-per-em value.</param>
	/// <param name="ppemY">The vertical strike pixels-per-em value.</param>
	/// <returns>The encoded SFNT bytes.</returns>
	public static byte[] EncodeCbdt(
		TrueTypeFont font,
		IReadOnlyDictionary<int, ColorBitmapGlyphSpec> glyphs,
		int ppemX,
		int ppemY)
	{
		ArgumentNullException.ThrowIfNull(font);
		ArgumentNullException.ThrowIfNull(glyphs);
		if (glyphs.Count == 0) throw new ArgumentException(Messages.Gr(), nameof(glyphs));
		if (ppemX <= 0 || ppemY <= 0) throw new ArgumentException(Messages.GS(), nameof(ppemX));
		// Both sizes are stored as single bytes in the CBLC strike record, so 255 is the upper
		// limit.
		if (ppemX > byte.MaxValue || ppemY > byte.MaxValue)
		{
			throw new ArgumentException(Messages.GT(), nameof(ppemX));
		}

		foreach (var glyphIndex in glyphs.Keys)
		{
			if (glyphIndex < 0 || glyphIndex >= font.GlyphCount)
			{
				throw new ArgumentException(
					Messages.Gx() + glyphIndex + Messages.GY() + font.GlyphCount + Messages.ay(),
					nameof(glyphs));
			}
		}

		return Encode(font, [(ppemX, ppemY, glyphs)]);
	}

	/// <summary>
	/// Produces a complete SFNT file with multiple embedded Microsoft CBDT/CBLC bitmap strikes.
	/// </summary>
	/// <param name="font">The parsed metric and table source font.</param>
	/// <param name="strikes">The immutable strike descriptors in increasing pixel-size order.</param>
	/// <returns>The encoded SFNT bytes.</returns>
	public static byte[] EncodeCbdt(
		TrueTypeFont font,
		IReadOnlyList<ColorBitmapStrike> strikes)
	{
		ArgumentNullException.ThrowIfNull(font);
		ValidateStrikes(font, strikes, byte.MaxValue);

		// One size per strike gives square strikes: the same value fills the horizontal and
		// vertical pixels per em.
		return Encode(font, strikes.Select(strike =>
				(strike.Ppem, strike.Ppem, strike.Glyphs))
			.ToList());
	}

	private static byte[] Encode(
		TrueTypeFont font,
		IReadOnlyList<(int PpemX, int PpemY, IReadOnlyDictionary<int, ColorBitmapGlyphSpec> Glyphs)> stufen)
	{
		(var cbdt, var indizes) = AufbauCbdt(stufen);
		// CBLC is built second because it needs each strike's CBDT data start and per-glyph
		// offsets.
		var cblc = AufbauCblc(stufen, indizes);

		return ColorFontEncoder.EncodeWithReplacements(font,
			[(Messages.GM(), cblc), (Messages.Gm(), cbdt)]);
	}

	private static void ValidateStrikes(
		TrueTypeFont font,
		IReadOnlyList<ColorBitmapStrike> strikes,
		int maximumPpem)
	{
		ArgumentNullException.ThrowIfNull(strikes);
		if (strikes.Count == 0) throw new ArgumentException(Messages.GU(), nameof(strikes));
		// Sizes must be distinct but their order is not checked; CBDT strikes keep the given
		// order, while sbix sorts them.
		if (strikes.Select(strike => strike.Ppem).Distinct().Count() != strikes.Count)
		{
			throw new ArgumentException(Messages.Gu(), nameof(strikes));
		}

		foreach (var strike in strikes)
		{
			ArgumentNullException.ThrowIfNull(strike);
			ArgumentNullException.ThrowIfNull(strike.Glyphs);
			if (strike.Glyphs.Count == 0)
			{
				throw new ArgumentException(Messages.Gv() + strike.Ppem + Messages.GW(), nameof(strikes));
			}

			if (strike.Ppem <= 0 || strike.Ppem > maximumPpem)
			{
				throw new ArgumentException(
					Messages.Gw() + strike.Ppem + Messages.GX() + maximumPpem + Messages.bg(),
					nameof(strikes));
			}

			// Throws on the first glyph ID outside 0 to GlyphCount - 1.
			foreach (var glyphIndex in strike.Glyphs.Keys.Where(glyphIndex =>
				         glyphIndex < 0 || glyphIndex >= font.GlyphCount))
			{
				throw new ArgumentException(
					Messages.Gx() + glyphIndex + Messages.GY() + font.GlyphCount + Messages.ay(),
					nameof(strikes));
			}
		}
	}

	/// <summary>
	/// Produces a complete SFNT file with an embedded Apple sbix bitmap glyph strike.
	/// </summary>
	/// <param name="font">The parsed metric and table source font.</param>
	/// <param name="glyphs">The sparse standard-size PNG glyphs keyed by glyph ID.</param>
	/// <param name="ppem">The strike pixels-per-em value.</param>
	/// <returns>The encoded SFNT bytes.</returns>
	public static byte[] EncodeSbix(
		TrueTypeFont font,
		IReadOnlyDictionary<int, ColorBitmapGlyphSpec> glyphs,
		int ppem)
	{
		ArgumentNullException.ThrowIfNull(font);
		ArgumentNullException.ThrowIfNull(glyphs);
		if (glyphs.Count == 0) throw new ArgumentException(Messages.Gr(), nameof(glyphs));
		if (ppem <= 0) throw new ArgumentException(Messages.Gy(), nameof(ppem));
		foreach (var glyphIndex in glyphs.Keys)
		{
			if (glyphIndex < 0 || glyphIndex >= font.GlyphCount)
			{
				throw new ArgumentException(
					Messages.Gx() + glyphIndex + Messages.GY() + font.GlyphCount + Messages.ay(),
					nameof(glyphs));
			}
		}

		// The list overload applies the 65535 upper bound on ppem, which is not checked above.
		return EncodeSbix(font, [new ColorBitmapStrike(ppem, glyphs)]);
	}

	/// <summary>
	/// Produces a complete SFNT file with multiple embedded Apple sbix bitmap glyph strikes.
	/// </summary>
	/// <param name="font">The parsed metric and table source font.</param>
	/// <param name="strikes">The immutable strike descriptors in increasing pixel-size order.</param>
	/// <returns>The encoded SFNT bytes.</returns>
	public static byte[] EncodeSbix(
		TrueTypeFont font,
		IReadOnlyList<ColorBitmapStrike> strikes)
	{
		ArgumentNullException.ThrowIfNull(font);
		// sbix stores the strike size as a 16-bit value, so sizes up to 65535 are allowed.
		ValidateStrikes(font, strikes, ushort.MaxValue);

		var table = BauenSbix(strikes, font.GlyphCount);
		return ColorFontEncoder.EncodeWithReplacements(font, [(Messages.GN(), table)]);
	}

	/// <summary>
	/// Schreibt die PNG-Bitmaps jeder Schriftgröße mit kleinen Glyphenmetriken in die CBDT-Tabelle
	/// und liefert je Schriftgröße das Glyphenintervall, den Datenbeginn sowie die Datenversätze.
	/// </summary>
	private static (byte[], List<(int Erster, int Letzter, uint Datenversatz, uint[] Datenmarken)>) AufbauCbdt(IReadOnlyList<(int PpemX, int PpemY, IReadOnlyDictionary<int, ColorBitmapGlyphSpec> Glyphs)> stufen)
	{
		using MemoryStream store = new();
		Schreiben(store, (ushort)3);
		Schreiben(store, (ushort)0);

		List<(int Erster, int Letzter, uint Datenversatz, uint[] Datenmarken)> indizes = [];
		foreach (var (_, _, glyphs) in stufen)
		{
			var first = glyphs.Keys.Min();
			var last = glyphs.Keys.Max();
			// This position already counts the 4-byte table header, so the first strike's data
			// starts at 4; glyph offsets are relative to it.
			var start = (uint)store.Length;
			// One offset per glyph from first to last plus an end marker. Example: glyphs 5 and 7
			// give 4 entries, and glyph 6 gets glyph 7's offset, a zero length.
			var indizeswerte = new uint[last - first + 2];

			for (var glyphIndex = first; glyphIndex <= last; glyphIndex++)
			{
				// Recorded before the skip, so a missing glyph shares the next entry's offset and
				// has an empty range.
				indizeswerte[glyphIndex - first] = (uint)(store.Length - start);
				if (!glyphs.TryGetValue(glyphIndex, out var glyph)) continue;

				ArgumentNullException.ThrowIfNull(glyph.ImageBytes, Messages.Gz());
				var (width, height) = PngHeaderReader.ReadPngSize(glyph.ImageBytes);
				// Small metrics come first, one byte each: height, width, bearing X, bearing Y,
				// advance. Sizes above 255 are written as 255.
				store.WriteByte((byte)Math.Clamp(height, 0, byte.MaxValue));
				store.WriteByte((byte)Math.Clamp(width, 0, byte.MaxValue));
				// Negative bearings keep their two's-complement bits through the byte cast.
				store.WriteByte((byte)glyph.BearingX);
				store.WriteByte((byte)glyph.BearingY);
				store.WriteByte(glyph.Advance);
				Schreiben(store, (uint)glyph.ImageBytes.Length);
				store.Write(glyph.ImageBytes);
			}

			// The end marker closes the last glyph's range.
			indizeswerte[^1] = (uint)(store.Length - start);
			indizes.Add((first, last, start, indizeswerte));
		}

		return (store.ToArray(), indizes);
	}

	/// <summary>
	/// Ordnet mehrere Schriftgrößen ohne Überschreibung nacheinander dem Tabellenkopf zu. Der
	/// Index enthält für jede Schriftgröße ein zusammenhängendes Format-1-Glyphenintervall mit
	/// Verweisen auf die PNG-Glyphendaten im Format 17.
	/// </summary>
	private static byte[] AufbauCblc(
		IReadOnlyList<(int PpemX, int PpemY, IReadOnlyDictionary<int, ColorBitmapGlyphSpec> Glyphs)> stufen,
		List<(int Erster, int Letzter, uint Datenversatz, uint[] Datenmarken)> indizes)
	{
		// Each entry is the table offset of that strike's index subtable array, placed after the
		// header and all strike records. Example: two strikes put the first at 8 + 96 = 104.
		var strikeByteLength = new int[stufen.Count];
		const int headerByteLength = 8;
		// One strike record is four 32-bit fields, two 12-byte line metrics, two 16-bit glyph IDs
		// and four single bytes: 48 bytes.
		var strikeArrayByteLength = 48 * stufen.Count;
		var nextSubtableOffset = headerByteLength + strikeArrayByteLength;
		for (var strike = 0; strike < stufen.Count; strike++)
		{
			strikeByteLength[strike] = nextSubtableOffset;
			// Jede Unterzuordnung beginnt mit sechzehn Bytes sowie je einer CBDT-Marke je Glyphe
			// zuzüglich einer abschließenden Endmarke.
			nextSubtableOffset += 16 + indizes[strike].Datenmarken.Length * 4;
		}

		using MemoryStream store = new();
		Schreiben(store, (ushort)3);
		Schreiben(store, (ushort)0);
		Schreiben(store, (uint)stufen.Count);

		for (var strike = 0; strike < stufen.Count; strike++)
		{
			var (ppemX, ppemY, glyphs) = stufen[strike];
			var (first, last, _, offsets) = indizes[strike];
			Schreiben(store, (uint)strikeByteLength[strike]);
			// Die Unterzuordnung endet ohne Ausrichtungs-Polsterung am letzten Datenversatz.
			Schreiben(store, (uint)(16 + offsets.Length * 4));
			Schreiben(store, 1u); // Anzahl der Unterzuordnungen
			Schreiben(store, 0u); // Farbreferenz
			Erstrecken(store); // Horizontale Zeilenmetriken
			Erstrecken(store); // Vertikale Zeilenmetriken

			Schreiben(store, (ushort)first);
			Schreiben(store, (ushort)last);

			store.WriteByte((byte)Math.Clamp(ppemX, 0, byte.MaxValue)); // Horizontale Pixel je Geviert
			store.WriteByte((byte)Math.Clamp(ppemY, 0, byte.MaxValue)); // Vertikale Pixel je Geviert
			store.WriteByte(32); // Bittiefe: 32 Bit/Pixel.
			store.WriteByte(1); // Flags: horizontale Metriken.
		}

		// Subtables must follow the strike records in the same order, because the precomputed
		// offsets assume it.
		foreach (var (first, last, offset, offsets) in indizes)
		{
			Schreiben(store, (ushort)first);
			Schreiben(store, (ushort)last);
			// Eight is the size of this array entry, so the subtable header follows it directly.
			Schreiben(store, 8u); // Versatz des Untertabellenkopfs.
			Schreiben(store, (ushort)1);
			Schreiben(store, (ushort)17); // PNG-Glyphendaten.
			// CBDT offset of the strike's data; the glyph offsets written next are relative to it.
			Schreiben(store, offset);
			foreach (var entry in offsets) Schreiben(store, entry);
		}

		return store.ToArray();
	}

	/// <summary>
	/// Twelve zero bytes make one line-metrics record, keeping the strike record at 48 bytes.
	/// </summary>
	private static void Erstrecken(MemoryStream store)
	{
		for (var i = 0; i < 12; i++) store.WriteByte(0);
	}

	private static byte[] BauenSbix(IReadOnlyList<ColorBitmapStrike> strikes, int glyphCount)
	{
		// Strikes are stored by increasing size whatever order the caller supplies.
		var sortedStrikes = strikes.OrderBy(strike => strike.Ppem).ToList();
		var payloads = sortedStrikes
			.Select(strike => BauenSbix(strike.Glyphs, glyphCount, strike.Ppem))
			.ToList();

		using MemoryStream store = new();
		Schreiben(store, (ushort)1);
		Schreiben(store, (ushort)1);
		Schreiben(store, (uint)payloads.Count);

		// Die Strike-Versätze beziehen sich auf den Tabellenanfang und folgen der aufsteigenden
		// Schriftgröße.
		var offsetTableByteLength = 4 * payloads.Count;
		// Eight header bytes plus one 32-bit offset per strike; with two strikes the first
		// strike's data starts at 16.
		var payloadOffset = 8 + offsetTableByteLength;
		for (var strike = 0; strike < sortedStrikes.Count; strike++)
		{
			Schreiben(store, (uint)payloadOffset);
			payloadOffset += payloads[strike].Length;
		}

		foreach (var payload in payloads) store.Write(payload);

		return store.ToArray();
	}

	/// <summary>
	/// Erzeugt die sbix-Strike-Daten für eine einzelne Schriftgröße: Kopf, je ein Datenversatz für
	/// jede Glyphe der Schrift zuzüglich Endmarke und die PNG-Glyphendaten.
	/// </summary>
	/// <param name="payload">Die Zuordnung von Glyphen-ID zu Bitmap und Bildursprung.</param>
	private static byte[] BauenSbix(IReadOnlyDictionary<int, ColorBitmapGlyphSpec> payload, int glyphCount, int ppem)
	{
		using MemoryStream store = new();
		Schreiben(store, (ushort)ppem);
		Schreiben(store, (ushort)72);

		// Offsets are relative to the strike start, with one entry per glyph in the font plus an
		// end marker, so glyphs without an image still have an entry.
		var cliffs = new uint[glyphCount + 1];
		var cliffsOffset = (int)store.Length;
		var cliffsByteLength = (glyphCount + 1) * 4;
		store.Write(new byte[cliffsByteLength]); // Reserviere contiguous GlyphDataOffset-Einträge.

		var glyphDatas = new byte[glyphCount][];
		for (var i = 0; i < glyphCount; i++)
		{
			if (!payload.TryGetValue(i, out var glyph))
			{
				// An empty entry makes the glyph's offset equal the next one, a zero-length range
				// that means no bitmap.
				glyphDatas[i] = [];
				continue;
			}

			ArgumentNullException.ThrowIfNull(glyph.ImageBytes, Messages.Gz());

			using MemoryStream glyphStore = new();
			// Negative origins keep their bit pattern through the unsigned cast.
			Schreiben(glyphStore, (ushort)glyph.OffsetX);
			Schreiben(glyphStore, (ushort)glyph.OffsetY);
			glyphStore.Write("png "u8);
			glyphStore.Write(glyph.ImageBytes);
			glyphDatas[i] = glyphStore.ToArray();
		}

		// Example: with 3 glyphs and only glyph 1 holding a 100-byte PNG, data starts at 4 + 16 =
		// 20 and the offsets are 20, 20, 128, 128, since its entry is 8 + 100 bytes.
		var imageDataOffset = cliffsOffset + cliffsByteLength;
		for (var i = 0; i < glyphCount; i++)
		{
			cliffs[i] = (uint)imageDataOffset;
			imageDataOffset += glyphDatas[i].Length;
		}
		cliffs[glyphCount] = (uint)imageDataOffset;

		foreach (var glyphData in glyphDatas)
		{
			store.Write(glyphData);
		}

		var result = store.ToArray();
		// The reserved zeros are overwritten here; they must span exactly the offset table,
		// because the data offsets above assume the data starts right after it.
		for (var i = 0; i < cliffs.Length; i++)
		{
			BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(cliffsOffset + i * 4, 4), cliffs[i]);
		}

		return result;
	}

	private static void Schreiben(Stream store, ushort wert)
	{
		Span<byte> b = stackalloc byte[2];
		BinaryPrimitives.WriteUInt16BigEndian(b, wert);
		store.Write(b);
	}

	private static void Schreiben(Stream store, uint wert)
	{
		Span<byte> b = stackalloc byte[4];
		BinaryPrimitives.WriteUInt32BigEndian(b, wert);
		store.Write(b);
	}
}
