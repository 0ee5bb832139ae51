/*
 * Decodes and encodes the instance data of a JBIG2 text region with arithmetic integer coders.
 * Strip positions are delta-coded by DT, each strip's first instance by DFS, later ones by DS, and
 * symbol IDs by IAID. Encode writes top-left, non-transposed coordinates with one-row strips,
 * which Decode reads back with RefCorner 1 and Transposed false.
 */
namespace AlnoTo.Imaging;

public static class Jbig2TextRegion
{
	/// <summary>
	/// Returns the smallest k with 2^k ≥ symbolCount, so 5 symbols need 3 bits and 0 or 1 symbols
	/// need 0. The long shift keeps the comparison from overflowing.
	/// </summary>
	public static int SymCodeLen(int symbolCount)
	{
		int k = 0;
		while (1L << k < symbolCount)
		{
			k++;
		}
		return k;
	}
	public static Jbig2Bitmap Decode(MqDecoder decoder, Jbig2TextRegionParameters p, IReadOnlyList<Jbig2Bitmap> symbols)
	{
		ArgumentNullException.ThrowIfNull(decoder);
		ArgumentNullException.ThrowIfNull(p);
		ArgumentNullException.ThrowIfNull(symbols);
		Jbig2Bitmap region = new(p.Width, p.Height);
		Jbig2ArithIntDecoder iadt = new();
		Jbig2ArithIntDecoder iafs = new();
		Jbig2ArithIntDecoder iads = new();
		Jbig2ArithIaidDecoder iaid = new(p.SymCodeLen);

		// The first DT sets STRIPT to its negation. The encoder writes 0 here, so strip rows are
		// absolute.
		int? dt = iadt.Decode(decoder) ?? throw new InvalidDataException("Textregion: OOB beim Anfangs-STRIPT.");
		long stript = -(long)dt.Value;
		long fs = 0;
		int instanz = 0;
		int streifen = 0;
		while (instanz < p.NumInstances)
		{
			// This bound on the strip count stops corrupt data from looping without placing
			// instances.
			if (++streifen > p.NumInstances + p.Height + 16)
			{
				throw new InvalidDataException("Textregion: Streifen terminieren nicht.");
			}
			if (decoder.LiestNurNochErfundeneDaten)
			{
				throw new InvalidDataException($"Textregion: die Daten enden vor den angekuendigten {p.NumInstances} Instanzen.");
			}
			dt = iadt.Decode(decoder);
			if (dt is null)
			{
				throw new InvalidDataException("Textregion: OOB bei DT.");
			}
			stript += dt.Value;

			int? dfs = iafs.Decode(decoder);
			if (dfs is null)
			{
				throw new InvalidDataException("Textregion: OOB bei DFS.");
			}
			fs += dfs.Value;
			long k = fs;
			bool erste = true;
			for (; instanz < p.NumInstances; instanz++)
			{
				if (!erste)
				{
					if (iads.Decode(decoder) is not int ds)
					{
						// An OOB from IADS ends the strip, and the outer loop then reads the next
						// DT.
						break;
					}
					k += ds;
				}
				erste = false;

				if (decoder.LiestNurNochErfundeneDaten)
				{
					throw new InvalidDataException($"Textregion: die Daten enden vor den angekuendigten {p.NumInstances} Instanzen.");
				}
				int id = iaid.Decode(decoder);
				if ((uint)id >= (uint)symbols.Count)
				{
					throw new InvalidDataException($"Textregion: Symbol-ID {id} ausserhalb 0..{(symbols.Count - 1)}.");
				}
				Jbig2Bitmap sym = symbols[id];

				// When bit 1 is set, the reference point is on the symbol's right edge. When bit 0
				// is clear, it is on the bottom row, so the symbol moves up by its height minus
				// one.
				bool refKorner = (p.RefCorner & 2) != 0;
				bool stripUnten = (p.RefCorner & 1) != 0;
				int angewachsen = p.Transposed ? sym.Height : sym.Width;
				bool voran = p.Transposed ? !stripUnten : refKorner;
				// The strip position advances by the symbol's extent minus one, before or after
				// drawing. In the top-left case, width 8 at k=10 is drawn at 10, k becomes 17, and
				// a DS of 3 puts the next symbol at 20.
				if (voran)
				{
					k += angewachsen - 1;
				}
				int kachel = (int)stript;
				int ort = p.Transposed ? kachel : (int)k;
				int lage = p.Transposed ? (int)k : kachel;
				if (refKorner)
				{
					ort -= sym.Width - 1;
				}
				if (!stripUnten)
				{
					lage -= sym.Height - 1;
				}
				Blit(region, sym, ort, lage);

				if (!voran)
				{
					k += angewachsen - 1;
				}
			}
		}
		return region;
	}
	public static void Encode(MqEncoder encoder, Jbig2TextRegionParameters p, IReadOnlyList<Jbig2Bitmap> symbols, IReadOnlyList<(int Symbol, int X, int Y)> placements)
	{
		ArgumentNullException.ThrowIfNull(encoder);
		ArgumentNullException.ThrowIfNull(p);
		ArgumentNullException.ThrowIfNull(symbols);
		ArgumentNullException.ThrowIfNull(placements);
		int[] iadt = new int[512];
		int[] iafs = new int[512];
		int[] iads = new int[512];
		int[] iaid = new int[1 << (p.SymCodeLen + 1)];
		// Placements are grouped into strips by Y and sorted by X, so each strip's first instance
		// carries the DFS delta.
		List<(int Streifen, List<(int Symbol, int X, int Y)> Instanzen)> streifen = [.. placements
			.GroupBy(pl => pl.Y)
			.OrderBy(static g => g.Key)
			.Select(static g => (g.Key, Instanzen: g.OrderBy(static i => i.X).ToList()))];
		Jbig2ArithIntCoder.Encode(encoder, iadt, 0);
		long stript = 0;
		int fs = 0;
		foreach ((int zeile, List<(int Symbol, int X, int Y)> instanzen) in streifen)
		{
			int dt = (int)(zeile - stript);
			Jbig2ArithIntCoder.Encode(encoder, iadt, dt);
			stript += dt;
			int dfs = instanzen[0].X - fs;
			Jbig2ArithIntCoder.Encode(encoder, iafs, dfs);
			fs += dfs;
			int k = fs;
			bool erste = true;
			foreach ((int symbol, int x, _) in instanzen)
			{
				if (!erste)
				{
					int ds = x - k;
					Jbig2ArithIntCoder.Encode(encoder, iads, ds);
					k += ds;
				}
				erste = false;
				Jbig2ArithIntCoder.EncodeIaid(encoder, iaid, p.SymCodeLen, symbol);
				k += symbols[symbol].Width - 1;
			}
			// A null value writes OOB, which closes the strip.
			Jbig2ArithIntCoder.Encode(encoder, iads, default(int?));
		}
	}
	/// <summary>
	/// ORs the symbol's black pixels into the region with its top-left at (s, t). It never clears
	/// pixels.
	/// </summary>
	private static void Blit(Jbig2Bitmap region, Jbig2Bitmap sym, int s, int t)
	{
		for (int y = 0; y < sym.Height; y++)
		{
			for (int x = 0; x < sym.Width; x++)
			{
				if (sym.Get(x, y) != 0)
				{
					region.Set(s + x, t + y, 1);
				}
			}
		}
	}
}
