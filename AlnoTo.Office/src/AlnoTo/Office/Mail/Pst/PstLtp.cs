/*
 * Decodes MAPI property values from the heap of a PST node. Eigenschaften reads a property-context
 * heap, with client signature 0xBC, whose B-tree maps a two-byte property id to a type word and
 * four data bytes. Tabelle reads a table-context heap, with signature 0x7C: its TCINFO gives the
 * column layout, the row index and the row matrix. Both use Inline and Acht to decide whether a
 * value lies in place or behind an HNID, then convert it with Fest or Variabel. When roh is set,
 * the unconverted bytes are wrapped in PstRohWert instead.
 */
using System.Buffers.Binary;
using System.Text;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>MAPI-Eigenschaften eines PST-Knotens; [MS-LTP] 2.3.3.</summary>
internal static class PstLtp
{
	/// <summary>Eigentabelle eines Knotens (z.B. Objektinformationen eines PC im Adressbuch).</summary>
	public static List<MapiProperty> Eigenschaften(PstKnoten knoten, bool roh = false)
	{
		PstHeap heap = new(knoten);
		if (heap.Art != 0xBC)
			throw new InvalidDataException(
				$"Knoten {knoten.Nid:X} enthält keine Eigenschaften (bClientSig {heap.Art:X2}).");
		List<MapiProperty> erg = new();
		foreach ((byte[] schl, byte[] wert) in heap.Baum(heap.Wurzel))
		{
			// A usable entry needs a two-byte id key and a six-byte value (a type word plus four
			// data bytes); shorter entries are skipped silently.
			if (schl.Length < 2 || wert.Length < 6)
				continue;
			ushort id = BinaryPrimitives.ReadUInt16LittleEndian(schl);
			ushort typ = BinaryPrimitives.ReadUInt16LittleEndian(wert);
			Span<byte> raw = wert.AsSpan(2, 4);
			// Only Inline types keep their value in the four bytes. Every other type, including
			// the eight-byte Acht types, stores an HNID there, and the value is fetched from the
			// heap.
			object? wrt = roh
				? new PstRohWert(Inline(typ) ? raw.ToArray() :
					heap.HoleHnid(BinaryPrimitives.ReadUInt32LittleEndian(raw)))
				: Inline(typ) ? Fest(typ, raw)
					: Variabel(id, typ, heap.HoleHnid(BinaryPrimitives.ReadUInt32LittleEndian(raw)));
			// Fest and Variabel return null for unknown types or data that is too short, and such
			// properties are left out.
			if (wrt is not null)
				erg.Add(new(id, typ, wrt, null));
		}
		return erg;
	}

	/// <summary>Zeilenheap-Tabelle eines Knotens (z.B. PC-Inhaltstabelle); [MS-PST] 2.3.4.4.</summary>
	public static List<PstZeile> Tabelle(PstKnoten knoten, bool roh = false, uint? nur = null)
	{
		PstHeap heap = new(knoten);
		if (heap.Art != 0x7C)
			throw new InvalidDataException(
				$"Knoten {knoten.Nid:X} ist keine Tabelle (bClientSig {heap.Art:X2}).");
		ReadOnlySpan<byte> tcinfo = heap.Hole(heap.Wurzel);
		if (tcinfo.Length < 22 || tcinfo[0] != 0x7C)
			throw new InvalidDataException($"Knoten {knoten.Nid:X}: TCINFO fehlt.");
		int spalten = tcinfo[1];
		// TCINFO layout: byte 1 is the column count, offset 6 is the start of the cell-existence
		// bitmap in a row, offset 8 is the row size, offset 10 is the row index B-tree and offset
		// 14 is the row matrix reference.
		int platzZelle = BinaryPrimitives.ReadUInt16LittleEndian(tcinfo[6..]);
		int platzRaster = BinaryPrimitives.ReadUInt16LittleEndian(tcinfo[8..]);
		uint zeilenIndex = BinaryPrimitives.ReadUInt32LittleEndian(tcinfo[10..]);
		uint nidZeilen = BinaryPrimitives.ReadUInt32LittleEndian(tcinfo[14..]);
		if (tcinfo.Length < 22 + 8 * spalten)
			throw new InvalidDataException($"Knoten {knoten.Nid:X}: TCINFO ist zu kurz.");
		(uint Spalte, int Offset, int Bytes, int Bit)[] schema = new (uint, int, int, int)[spalten];
		for (int i = 0; i < spalten; i++)
		{
			// Each 8-byte column descriptor holds the property tag (id in the high 16 bits, type
			// in the low 16), the cell offset within the row, the cell size and the cell's bit in
			// the existence bitmap.
			ReadOnlySpan<byte> s = tcinfo.Slice(22 + 8 * i, 8);
			schema[i] = (BinaryPrimitives.ReadUInt32LittleEndian(s), BinaryPrimitives.ReadUInt16LittleEndian(s[4..]),
				s[6], s[7]);
		}
		List<PstZeile> zeilen = new();
		// A zero row size returns early, which also keeps the divisions and modulo by platzRaster
		// below from failing.
		if (nidZeilen == 0 || platzRaster == 0)
			return zeilen;
		// Ausgelagerte Werte (Zeichenketten usw.) werden je Spalte in eigenen Sub-Heaps
		// gesucht; sonst gehoeren die HNIDs der Zeilen zum Heap der Tabelle.
		var prueffrei = PstSpaltenHeaps.Von(knoten,
			schema.Select(s => s.Spalte)).ToDictionary(p => p.Key, p => new PstHeap(new PstKnoten(
				knoten.Ndb, p.Value)));

		// Die Zeilenmatrix: eine NID (Index ungleich 0) verweist auf einen Unterknoten [MS-PST] 2.3.4.
		IReadOnlyList<byte[]> combi;
		if ((nidZeilen & 0x1F) != 0)
		{
			if (!knoten.Unter.TryGetValue(nidZeilen, out NbtEintrag un))
				throw new InvalidDataException($"Zeilen-Unterknoten {nidZeilen:X} fehlt.");
			combi = knoten.Ndb.Kette(un.BidDaten);
		}
		else
		{
			ReadOnlySpan<byte> s = heap.Hole(nidZeilen);
			IReadOnlyList<byte[]> r = new SplitBufferRepository<byte[]>(s.ToArray());
			combi = r;
		}
		// Jeder Block enthaelt nur ganze Zeilen; die Zeilenzahl je Block ergibt sich aus dem ersten [MS-PST] 2.3.4.5.1.
		int zprob = combi.Count > 1 ? Math.Max(1, combi[0].Length / platzRaster) : int.MaxValue;
		// Row index entries map a four-byte row id to a 2- or 4-byte row index. Sorting by index
		// walks the matrix in order, and nur keeps only one row id.
		foreach ((uint nid, int off) in heap.Baum(zeilenIndex)
			.Select(e => (BinaryPrimitives.ReadUInt32LittleEndian(e.Item1), Platz(e.Item2)))
			.Where(e => !nur.HasValue || e.Item1 == nur.Value)
			.OrderBy(e => e.Item2))
		{
			int block = combi.Count > 1 ? off / zprob : 0;
			int lok = (combi.Count > 1 ? off % zprob : off) * platzRaster;
			// Rows whose index falls outside the matrix are skipped instead of throwing.
			if (block >= combi.Count || lok + platzRaster > combi[block].Length)
				continue;
			Span<byte> z = combi[block].AsSpan(lok, platzRaster);
			List<MapiProperty> zellen = new(spalten);
			foreach ((uint spid, int platz, int bytes, int bit) in schema)
			{
				ushort id = (ushort)(spid >> 16), typ = (ushort)spid;
				// Bit 0 of the bitmap is the high bit of byte platzZelle. For example, bit 10
				// tests byte platzZelle + 1 with mask 0x20. A clear bit or a cell that does not
				// fit in the row means the cell is absent.
				if (platzZelle + bit / 8 >= z.Length || (z[platzZelle + bit / 8] & (0x80 >> bit % 8)) == 0 ||
					platz + bytes > z.Length)
					continue;
				Span<byte> w = z.Slice(platz, bytes);
				// Only four-byte cells of variable types hold HNIDs. They are resolved in the
				// column's own sub-heap when one exists, otherwise in the table heap.
				byte[]? hnidDaten = !Inline(typ) && !Acht(typ) && bytes == 4 ?
					Hole(prueffrei.GetValueOrDefault(spid) ?? heap,
						BinaryPrimitives.ReadUInt32LittleEndian(w)) : null;
				// Unlike in Eigenschaften, Acht types lie directly in the row here, so they are
				// read in place.
				object? wrt = roh && Inline(typ) ? new PstRohWert(Vier(w)) :
					roh && Acht(typ) ? new PstRohWert(w.ToArray()) :
					roh && hnidDaten is not null ? new PstRohWert(hnidDaten) :
					Inline(typ) || Acht(typ) ? Fest(typ, w) :
					hnidDaten is not null ? Variabel(id, typ, hnidDaten) : null;
				if (wrt is not null)
					zellen.Add(new(id, typ, wrt, null));
			}
			// A row is added even when none of its cells were present.
			zeilen.Add(new(nid, zellen));
		}
		return zeilen;
	}

	/// <summary>
	/// An invalid HNID becomes null, so one bad reference drops a single cell instead of aborting
	/// the whole table.
	/// </summary>
	private static byte[]? Hole(PstHeap heap, uint hnid)
	{
		try
		{
			return heap.HoleHnid(hnid);
		}
		catch (InvalidDataException)
		{
			// Ungueltige HNID: als fehlend behandeln.
			return null;
		}
	}
	/// <summary>
	/// Vier returns exactly four bytes: a two-byte cell gives its two bytes followed by two zeros.
	/// </summary>
	private static byte[] Vier(ReadOnlySpan<byte> d) { byte[] z = new byte[4]; d[..Math.Min(4, d.Length)].CopyTo(z); return z; }
	private static int Platz(byte[] d) => d.Length < 4 ? BinaryPrimitives.ReadUInt16LittleEndian(d) : (int)BinaryPrimitives.ReadUInt32LittleEndian(d);
	private static bool Inline(ushort typ) => typ is 0x0002 or 0x0003 or 0x0004 or 0x000A or 0x000B;
	/// <summary>Typen mit acht Byte fester Breite; in der Eigentabelle liegen sie ausgelagert, in der Zeilenmatrix direkt.</summary>
	private static bool Acht(ushort typ) => typ is 0x0005 or 0x0006 or 0x0007 or 0x0014 or 0x0040;
	/// <summary>
	/// Fest returns null when the span is shorter than the type needs or the type is not
	/// fixed-width.
	/// </summary>
	private static object? Fest(ushort typ, ReadOnlySpan<byte> w) => typ switch
	{
		0x0002 when w.Length >= 2 => BinaryPrimitives.ReadInt16LittleEndian(w),
		0x0003 or 0x000A when w.Length >= 4 => BinaryPrimitives.ReadInt32LittleEndian(w),
		0x0004 when w.Length >= 4 => BinaryPrimitives.ReadSingleLittleEndian(w),
		0x000B when w.Length >= 1 => w[0] != 0,
		0x0005 or 0x0007 when w.Length >= 8 => BinaryPrimitives.ReadDoubleLittleEndian(w),
		0x0006 or 0x0014 when w.Length >= 8 => BinaryPrimitives.ReadInt64LittleEndian(w),
		0x0040 when w.Length >= 8 => Zeit(BinaryPrimitives.ReadInt64LittleEndian(w)),
		_ => null,
	};
	private static object? Variabel(ushort id, ushort typ, byte[] d)
	{
		//Ausgelagerte skalare Werte belegen den Platz ihrer festen Breite im Heap.
		if (Acht(typ))
			return Fest(typ, d);
		// Single strings in UTF-16 drop an odd trailing byte and trailing NUL characters; 0x001E
		// is returned as bytes, not decoded.
		if ((typ & 0x1000) == 0)
			return typ switch
			{
				0x001F => OhnePraefix(id, Encoding.Unicode.GetString(d, 0, d.Length & ~1).TrimEnd('\0')),
				0x001E => OhnePraefix(id, d),
				0x000D or 0x0102 => d,
				0x0048 => d.Length >= 16 ? new Guid(d.AsSpan(0, 16)) : Guid.Empty,
				_ => null
			};
		typ = (ushort)(typ & ~0x1000);
		if (typ is 0x001E or 0x001F or 0x0102)
		{
			// Mehrwert-Spalte: Zaehlwort, dann Anfaenge der Elemente.
			int n = d.Length >= 4 ? (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(d), (uint)(d.Length - 4) / 4) : 0;
			byte[][] teile = new byte[n][];
			for (int i = 0; i < n; i++)
			{
				int az = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4 + 4 * i)), (uint)d.Length);
				int aen = i + 1 < n ? (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(8 + 4 * i)), (uint)d.Length) : d.Length;
				teile[i] = d.AsSpan(az, Math.Max(0, aen - az)).ToArray();
			}
			if (typ != 0x001F)
				return teile;
			return teile.Select(t => Encoding.Unicode.GetString(t, 0, t.Length & ~1).TrimEnd('\0')).ToArray();
		}
		// Fixed-width multi-values hold length / width elements; any trailing remainder bytes are
		// ignored.
		return typ switch
		{
			0x0002 => Feld<short>(d, 2, s => BinaryPrimitives.ReadInt16LittleEndian(s)),
			0x0003 => Feld<int>(d, 4, s => BinaryPrimitives.ReadInt32LittleEndian(s)),
			0x0004 => Feld<float>(d, 4, s => BinaryPrimitives.ReadSingleLittleEndian(s)),
			0x0005 or 0x0007 => Feld(d, 8, s => BinaryPrimitives.ReadDoubleLittleEndian(s)),
			0x0006 or 0x0014 => Feld(d, 8, s => BinaryPrimitives.ReadInt64LittleEndian(s)),
			0x0040 => Feld(d, 8, s => Zeit(BinaryPrimitives.ReadInt64LittleEndian(s))),
			0x0048 => Feld(d, 16, s => new Guid(s)),
			_ => null
		};
	}
	/// <summary>Entfernt die zwei Steuerzeichen am Anfang des Betreffs (PidTagSubject).</summary>
	private static string OhnePraefix(ushort id, string s) => id == 0x0037 && s.Length >= 2 && s[0] == 1 ? s[2..] : s;
	/// <summary>Entfernt die zwei Steuerbytes am Anfang des Betreffs (PidTagSubject).</summary>
	private static byte[] OhnePraefix(ushort id, byte[] d)
	{
		// Abschliessende Nullbytes abschneiden.
		int ende = d.Length;
		// Trailing zero bytes are cut before the subject prefix is checked, and the prefix is
		// removed only when the first byte is 1.
		while (ende > 0 && d[ende - 1] == 0)
			ende--;
		int zeig = id == 0x0037 && ende >= 2 && d[0] == 1 ? 2 : 0;
		return d.AsSpan(zeig, ende - zeig).ToArray();
	}
	/// <summary>
	/// Only positive file times up to the fixed upper bound are converted; zero, negative and
	/// larger values give DateTime.MinValue.
	/// </summary>
	private static DateTime Zeit(long ft) => ft is > 0 and <= 2650467743999999999L ? DateTime.FromFileTimeUtc(ft) : DateTime.MinValue;
	private static T[] Feld<T>(byte[] daten, int breite, Leser<T> lies)
	{
		T[] z = new T[daten.Length / breite];
		for (int i = 0; i < z.Length; i++)
			z[i] = lies(daten.AsSpan(i * breite, breite));
		return z;
	}
	private delegate T Leser<T>(ReadOnlySpan<byte> s);
}

/// <summary>Eigenschaft/Zelle, deren Wert unverändert in <see cref="Daten"/> liegt.</summary>
internal sealed record PstRohWert(byte[] Daten);
