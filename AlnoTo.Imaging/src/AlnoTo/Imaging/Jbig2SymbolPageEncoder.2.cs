/*
 * Builds a JBIG2 page stream from a bitmap by finding connected components and grouping them into
 * distinct symbols. It then writes, in order, page information, a symbol dictionary, a text region
 * that places the symbols, an optional generic region for any black pixels the symbols leave
 * uncovered, and an end-of-page segment. TryEncodeMitVerfeinerung adds a second dictionary that
 * codes symbols close to an earlier one as refinements of it. Both methods return null when there
 * is nothing to encode that way.
 */
namespace AlnoTo.Imaging;

public static class Jbig2SymbolPageEncoder
{
	public static byte[]? TryEncode(Jbig2Bitmap bitmap, int template, bool tpgdon, Jbig2ComponentOptions? components = null)
	{
		ArgumentNullException.ThrowIfNull(bitmap);
		IReadOnlyList<Jbig2Component> componenten = Jbig2ConnectedComponents.Find(bitmap, components);
		if (componenten.Count == 0)
		{
			return null;
		}
		(IReadOnlyList<Jbig2Bitmap> symbole, IReadOnlyList<(int Symbol, int X, int Y)> platzierungen) = Jbig2SymbolGrouping.Group(componenten);
		if (symbole.Count == 0)
		{
			return null;
		}
		List<byte> datei = [];
		Jbig2Encoder.AppendPageInformation(datei, bitmap.Width, bitmap.Height);
		Jbig2GenericRegionParameters spitzen = Jbig2GenericRegionParameters.Nominal(1, 1, template);
		// Every symbol goes into the dictionary with its flag set to true. The adaptive-template
		// offsets come from the nominal generic-region parameters for the template.
		byte[] symboltabelle = Jbig2SymbolDictionary.EncodeSegmentData([.. symbole.Select(static s => (s, true))], template, spitzen.AtX, spitzen.AtY, []);
		Jbig2Encoder.AppendSegment(datei, 1, 0, symboltabelle, [], 1);
		byte[] textbereich = Jbig2TextRegionSegment.EncodeSegmentData(bitmap.Width, bitmap.Height, symbole, platzierungen);
		// The text region is segment 2 and refers to segment 1, so its symbol IDs index the
		// dictionary written just before it.
		Jbig2Encoder.AppendSegment(datei, 2, 7, textbereich, [0x01], 1);
		uint segment = 3;
		// Black pixels that no placed symbol covers are kept by coding the leftover bitmap as a
		// generic region. The segment number advances only when that region exists, so end-of-page
		// always comes next.
		Jbig2Bitmap? rest = Rest(bitmap, symbole, platzierungen);
		if (rest is not null)
		{
			Jbig2Encoder.AppendGenericRegion(datei, rest, template, tpgdon, segment++);
		}
		Jbig2Encoder.AppendSegment(datei, segment, 49, [], [], 1);
		return [.. datei];
	}
	public static byte[]? TryEncodeMitVerfeinerung(Jbig2Bitmap bitmap, int template, bool tpgdon, Jbig2ComponentOptions? components = null)
	{
		ArgumentNullException.ThrowIfNull(bitmap);
		IReadOnlyList<Jbig2Component> componenten = Jbig2ConnectedComponents.Find(bitmap, components);
		if (componenten.Count == 0)
		{
			return null;
		}
		(IReadOnlyList<Jbig2Bitmap> symbole0, IReadOnlyList<(int Symbol, int X, int Y)> platzierungen0) = Jbig2SymbolGrouping.Group(componenten);
		IReadOnlyList<Jbig2Bitmap> symbole = symbole0;
		IReadOnlyList<(int Symbol, int X, int Y)> platzierungen = platzierungen0;
		if (symbole.Count == 0)
		{
			return null;
		}
		(List<int> erstversuch, List<(int Anders, int Vater)> verfeinerungen) = Aufteilen(symbole);
		if (verfeinerungen.Count == 0)
		{
			return null;
		}
		// Symbols are renumbered so bases come first and refined ones follow. For example, bases
		// [0,2] and refinement [1] give reihenfolge [0,2,1], and neuerIndex then maps old 1 to 2
		// and old 2 to 1.
		List<int> reihenfolge = [.. erstversuch.Concat(verfeinerungen.Select(static v => v.Anders))];
		int[] neuerIndex = new int[symbole.Count];
		for (int k = 0; k < reihenfolge.Count; k++)
		{
			neuerIndex[reihenfolge[k]] = k;
		}
		List<Jbig2Bitmap> neueSymbole = [.. reihenfolge.Select(i => symbole[i])];
		List<(int Symbol, int X, int Y)> neuePlatzierungen = [.. platzierungen.Select(p => (neuerIndex[p.Symbol], p.X, p.Y))];
		List<Jbig2Bitmap> basis = [.. erstversuch.Select(i => symbole[i])];
		List<byte> datei = [];
		Jbig2Encoder.AppendPageInformation(datei, bitmap.Width, bitmap.Height);
		Jbig2GenericRegionParameters spitzen = Jbig2GenericRegionParameters.Nominal(1, 1, template);
		byte[] symboltabelle = Jbig2SymbolDictionary.EncodeSegmentData([.. basis.Select(static s => (s, true))], template, spitzen.AtX, spitzen.AtY, []);
		Jbig2Encoder.AppendSegment(datei, 1, 0, symboltabelle, [], 1);
		// Each refined symbol is coded against its Vater, which is a position in basis and not in
		// symbole.
		byte[] verfeinerungstext = Jbig2SymbolDictionary.EncodeRefinedSegmentData([.. verfeinerungen.Select(v => (symbole[v.Anders], true, v.Vater))], 1, [.. Enumerable.Repeat(true, basis.Count)], basis);
		Jbig2Encoder.AppendSegment(datei, 2, 0, verfeinerungstext, [0x01], 1);
		byte[] textbereich = Jbig2TextRegionSegment.EncodeSegmentData(bitmap.Width, bitmap.Height, neueSymbole, neuePlatzierungen);
		Jbig2Encoder.AppendSegment(datei, 3, 7, textbereich, [0x02], 1);
		uint segment = 4;
		Jbig2Bitmap? rest = Rest(bitmap, neueSymbole, neuePlatzierungen);
		if (rest is not null)
		{
			Jbig2Encoder.AppendGenericRegion(datei, rest, template, tpgdon, segment++);
		}
		Jbig2Encoder.AppendSegment(datei, segment, 49, [], [], 1);
		return [.. datei];
	}
	/// <summary>
	/// Splits symbols greedily in input order. Each symbol is compared with the bases chosen so far
	/// that have exactly its size. It becomes a refinement of the closest one when at most an
	/// eighth of its pixels differ, and a new base otherwise. For example, a 10×12 symbol with 15
	/// differing pixels gives 15*8=120 ≤ 120 and is refined, while with 16 it becomes a base.
	/// </summary>
	internal static (List<int> Erstversuch, List<(int Anders, int Vater)> Verfeinerungen) Aufteilen(IReadOnlyList<Jbig2Bitmap> symbole)
	{
		List<int> erstversuch = [];
		List<(int, int)> verfeinerungen = [];
		for (int i = 0; i < symbole.Count; i++)
		{
			Jbig2Bitmap kand = symbole[i];
			int kandAnzahl = kand.Width * kand.Height;
			int bestVater = -1;
			int besterAbstand = int.MaxValue;
			for (int v = 0; v < erstversuch.Count; v++)
			{
				Jbig2Bitmap vater = symbole[erstversuch[v]];
				if (vater.Width == kand.Width && vater.Height == kand.Height)
				{
					// Passing the best distance so far lets Abstand stop early. A result equal to
					// that bound is not smaller, so it is ignored.
					int abstand = Abstand(kand, vater, abbruch: besterAbstand);
					if (abstand < besterAbstand)
					{
						besterAbstand = abstand;
						bestVater = v;
					}
				}
			}
			if (bestVater >= 0 && besterAbstand * 8 <= kandAnzahl)
			{
				verfeinerungen.Add((i, bestVater));
			}
			else
			{
				erstversuch.Add(i);
			}
		}
		return (erstversuch, verfeinerungen);
	}
	/// <summary>
	/// Counts the differing pixels of two equally sized bitmaps. It returns as soon as the count
	/// reaches abbruch, so the result is exact only below that bound.
	/// </summary>
	private static int Abstand(Jbig2Bitmap a, Jbig2Bitmap b, int abbruch)
	{
		int anzahl = 0;
		for (int y = 0; y < a.Height; y++)
		{
			for (int x = 0; x < a.Width; x++)
			{
				if (a.Get(x, y) != b.Get(x, y) && ++anzahl >= abbruch)
				{
					return anzahl;
				}
			}
		}
		return anzahl;
	}
	/// <summary>
	/// Copies the page and clears every pixel that is black in a placed symbol. It returns the copy
	/// only if some black pixel remains, and null otherwise.
	/// </summary>
	private static Jbig2Bitmap? Rest(Jbig2Bitmap bitmap, IReadOnlyList<Jbig2Bitmap> symbole, IReadOnlyList<(int Symbol, int X, int Y)> platzierungen)
	{
		Jbig2Bitmap kopie = new(bitmap.Width, bitmap.Height);
		for (int y = 0; y < bitmap.Height; y++)
		{
			for (int x = 0; x < bitmap.Width; x++)
			{
				kopie.Set(x, y, bitmap.Get(x, y));
			}
		}
		foreach ((int symbol, int x, int y) in platzierungen)
		{
			Jbig2Bitmap sym = symbole[symbol];
			for (int j = 0; j < sym.Height; j++)
			{
				for (int i = 0; i < sym.Width; i++)
				{
					if (sym.Get(i, j) != 0)
					{
						kopie.Set(x + i, y + j, 0);
					}
				}
			}
		}
		for (int y = 0; y < kopie.Height; y++)
		{
			for (int x = 0; x < kopie.Width; x++)
			{
				if (kopie.Get(x, y) != 0)
				{
					return kopie;
				}
			}
		}
		return null;
	}
}
