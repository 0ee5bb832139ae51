namespace AlnoTo.Layout.Pdf;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Pdf.Objects;
/// <summary>
/// Eine Typ 3-PDF-Schrift, deren Glyphen je Code als eigener PDF-Inhaltsstrom (CharProcs) mit Breite hinterlegt sind.
/// </summary>
public sealed class Type3Font {
	private readonly double[] _fontMatrix;
	private readonly double[] _fontBBox;
	private readonly SortedDictionary<byte, (double Width, byte[] Proc)> _glyphs; // Glyphen-Code -> (Breite, Inhaltsstrom)
	/// <summary>
	/// Gibt die belegten Codes in aufsteigender Folge zurueck.
	/// </summary>
	public IReadOnlyCollection<byte> Codes => _glyphs.Keys;
	/// <summary>
	/// Baut das PDF-Schriftobjekt (<c>/Type/Font /Subtype/Type3</c>) und registriert alle Glyphen-Streams ueber <paramref name="addIndirect"/> (liefert eine <see cref="PdfReference"/>).
	/// </summary>
	public PdfDictionary BuildFontDict(Func<PdfObject, PdfReference> addIndirect) {
		// Build refuses an empty glyph set, so First and Last always succeed. The sorted keys make
		// them the lowest and highest codes.
		var firstCode = _glyphs.Keys.First();
		var lastCode = _glyphs.Keys.Last();
		var charProcs = new PdfDictionary();
		var differences = new PdfArray();
		// Starting at -2 means the first code can never equal previousCode + 1, so the array
		// always opens with a start code.
		var previousCode = -2; // der zuletzt geschriebene Code im Differences-Array
		foreach (var (code, (_, proc)) in _glyphs) {
			var glyphName = Strings.StringTable.Hk() + code;
			// Each glyph stream becomes its own indirect object, registered in ascending code
			// order.
			charProcs[glyphName] = addIndirect(new PdfStream(new PdfDictionary(), proc));
			// A number is written only where a run of consecutive codes breaks. For example, codes
			// 65, 66, 70 give [65 name65 name66 70 name70].
			if (code != previousCode + 1) { differences.Add(new PdfInteger(code)); }
			differences.Add(new PdfName(glyphName));
			previousCode = code;
		}
		var widths = new PdfArray();
		// One width per code from firstCode to lastCode, with 0 for unused codes in between. Codes
		// 65 and 70 give six widths, four of them zero. The int counter keeps the loop from
		// wrapping when lastCode is 255.
		for (int code = firstCode; code <= lastCode; code++) { widths.Add(new PdfReal(_glyphs.TryGetValue((byte)code, out var glyph) ? glyph.Width : 0d)); }
		var fontDict = new PdfDictionary { [Strings.StringTable.j()] = new PdfName(Strings.StringTable.cI()), [Strings.StringTable.k()] = new PdfName(Strings.StringTable.HL()), [Strings.StringTable.Hl()] = new PdfArray(_fontBBox.Select(v => (PdfObject)new PdfReal(v))), [Strings.StringTable.HM()] = new PdfArray(_fontMatrix.Select(v => (PdfObject)new PdfReal(v))), [Strings.StringTable.Hm()] = charProcs, [Strings.StringTable.HN()] = new PdfDictionary { [Strings.StringTable.j()] = new PdfName(Strings.StringTable.HN()), [Strings.StringTable.Hn()] = differences }, [Strings.StringTable.HO()] = new PdfInteger(firstCode), [Strings.StringTable.Ho()] = new PdfInteger(lastCode), [Strings.StringTable.HP()] = widths, [Strings.StringTable.CL()] = new PdfDictionary() }; // das Typ 3-Schriftwoerterbuch (PDF 1.7 Abschnitt 9.6.5)
		return fontDict;
	}
	private Type3Font(double[] fontMatrix, double[] fontBBox, SortedDictionary<byte, (double Width, byte[] Proc)> glyphs) {
		_fontMatrix = fontMatrix;
		_fontBBox = fontBBox;
		_glyphs = glyphs;
	}
	/// <summary>
	/// Beginnt den Bau einer Typ 3-Schrift mit dem Begrenzungsrahmen <paramref name="fontBBox"/> (4 Werte) und der Schriftmatrix <paramref name="fontMatrix"/> (6 Werte; Standard <c>[0.001 0 0 0.001 0 0]</c>, passend zu Breiten in Tausendstel-Einheiten).
	/// </summary>
	public static Builder Create(IReadOnlyList<double> fontBBox, IReadOnlyList<double> fontMatrix = null) {
		var bbox = CopyFinite(fontBBox, 4, Strings.StringTable.Hh());
		// The default matrix maps 1000 glyph units to one text space unit.
		return new Builder(fontMatrix is null ? new double[] { 0.001, 0d, 0d, 0.001, 0d, 0d } : CopyFinite(fontMatrix, 6, Strings.StringTable.HI()), bbox);
	}
	/// <summary>
	/// Copies the values, so later changes to the caller's list do not reach the font. NaN and
	/// infinities are rejected by position.
	/// </summary>
	private static double[] CopyFinite(IReadOnlyList<double> values, int count, string paramName) {
		if (values.Count != count) { throw new ArgumentException(Strings.StringTable.Hi() + paramName + Strings.StringTable.HJ() + count + Strings.StringTable.Hj(), paramName); }
		var copy = new double[count];
		for (var index = 0; index < count; index++) {
			if (!double.IsFinite(values[index])) { throw new ArgumentException(Strings.StringTable.Hi() + paramName + Strings.StringTable.HK(), paramName); }
			copy[index] = values[index];
		}
		return copy;
	}
	/// <summary>
	/// Baut schrittweise eine <see cref="Type3Font"/>: <see cref="AddGlyph"/> je Code, <see cref="Build"/> schliesst ab.
	/// </summary>
	public sealed class Builder {

		private readonly double[] _fontMatrix;
		private readonly double[] _fontBBox;
		private readonly SortedDictionary<byte, (double Width, byte[] Proc)> _glyphs = new SortedDictionary<byte, (double Width, byte[] Proc)>(); // Glyphen-Code -> (Breite, Inhaltsstrom)
		/// <summary>
		/// Legt Schriftmatrix und Begrenzungsrahmen der zu bauenden Typ 3-Schrift fest.
		/// </summary>
		public Builder(double[] fontMatrix, double[] fontBBox) {
			_fontMatrix = fontMatrix;
			_fontBBox = fontBBox;
		}
		/// <summary>
		/// Legt eine Glyphe mit Code <paramref name="code"/>, Breite <paramref name="width"/> und dem PDF-Inhaltsstrom <paramref name="procContent"/> an.
		/// </summary>
		public Builder AddGlyph(byte code, double width, byte[] procContent) {
			ArgumentNullException.ThrowIfNull(procContent, Strings.StringTable.ki());
			if (!double.IsFinite(width)) { throw new ArgumentException(Strings.StringTable.kJ(), Strings.StringTable.kj()); }
			// A repeated code throws instead of replacing the earlier glyph.
			if (!_glyphs.TryAdd(code, (width, procContent))) { throw new ArgumentException($"{Strings.StringTable.kK()}{code}{Strings.StringTable.kk()}", Strings.StringTable.kL()); }
			return this;
		}
		/// <summary>
		/// Schliesst den Bau ab und gibt die <see cref="Type3Font"/> zurueck.
		/// Ohne Glyphe wird eine <see cref="InvalidOperationException"/> ausgeloest.
		/// </summary>
		public Type3Font Build() {
			if (_glyphs.Count == 0) { throw new InvalidOperationException(Strings.StringTable.kl()); }
			// The builder's dictionary is copied, so glyphs added after Build do not show up in the
			// built font.
			return new Type3Font(_fontMatrix, _fontBBox, new SortedDictionary<byte, (double Width, byte[] Proc)>(_glyphs));
		}
	}
}
