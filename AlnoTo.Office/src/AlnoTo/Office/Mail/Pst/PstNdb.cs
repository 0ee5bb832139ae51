using System.Buffers.Binary;
using System.IO.Compression;

namespace AlnoTo.Office.Mail.Pst;

/// <summary>
/// Die Knoten- und Blockebene einer PST- oder OST-Datei, dazu die
/// Datenbank-Kopfzeile (Aufbau des Formats als MS-PST). Die Breite der
/// Baumeinträge und die Lage der Zähler hängen von der Fassung ab (ANSI,
/// Unicode und Unicode 4K).
/// </summary>
internal sealed class PstNdb : IDisposable
{
	/// <summary>
	/// Upper bound for one read from the file; a size taken from the file above 1 MiB is rejected
	/// as corrupt and never allocated.
	/// </summary>
	private const int GroessterBlock = 1048576;

	private readonly Stream _strom;
	private readonly bool _besitzt;
	private readonly ulong _wurzelNbt;
	private readonly ulong _wurzelBbt;
	private readonly Lock _sperre = new();
	private readonly Dictionary<long, byte[]> _seiten = new();

	private PstNdb(Stream strom, bool besitzt, PstFormat format, byte verschluesselung,
		ulong wurzelNbt, ulong wurzelBbt, bool ost)
	{
		_strom = strom;
		_besitzt = besitzt;
		Format = format;
		Verschluesselung = verschluesselung;
		_wurzelNbt = wurzelNbt;
		_wurzelBbt = wurzelBbt;
		IstOst = ost;
	}

	public PstFormat Format { get; }

	public byte Verschluesselung { get; }

	/// <summary>
	/// Ob die Datei eine OST ist.
	/// </summary>
	public bool IstOst { get; }

	/// <summary>
	/// Die Breite der Zeiger (BID, IB) und der Baumeinträge in Bytes.
	/// </summary>
	public int Breite => Format == PstFormat.Ansi ? 4 : 8;

	private int Seite => Format == PstFormat.Unicode4K ? 4096 : 512;

	/// <summary>
	/// Öffnet die Kopfzeile.
	/// </summary>
	public static PstNdb Oeffne(Stream strom, bool besitzt)
	{
		// 564 bytes cover every header field read below, the furthest being the encryption byte at
		// offset 513.
		const int ssize = 564;
		var kopf = new byte[ssize];
		if (strom.Length < kopf.Length) throw new InvalidDataException("Keine PST- oder OST-Datei (zu kurz).");
		strom.Position = 0;
		strom.ReadExactly((Span<byte>)kopf);

		if (kopf[0] != (byte)'!' || kopf[1] != (byte)'B' || kopf[2] != (byte)'D' || kopf[3] != (byte)'N')
			throw new InvalidDataException("Keine PST- oder OST-Datei (Kennung !BDN fehlt).");

		// Compared with 0x4F53 further down to set IstOst; it does not affect the layout.
		var magic = BinaryPrimitives.ReadUInt16LittleEndian(kopf.AsSpan(8));
		var cbAlgo = BinaryPrimitives.ReadUInt16LittleEndian(kopf.AsSpan(10));
		// Any other version value is rejected, so the offsets below are never applied to an
		// unknown layout.
		var format = cbAlgo switch
		{
			14 or 15 => PstFormat.Ansi,
			23 => PstFormat.Unicode,
			36 => PstFormat.Unicode4K,
			_ => throw new InvalidDataException($"Unbekannte PST-Fassung {cbAlgo}."),
		};

		ulong wurzelNbt;
		ulong wurzelBbt;
		byte verschluesselung;
		// ANSI stores the root references as 4-byte values at 188 and 196; the Unicode variants
		// use 8-byte values at 224 and 240.
		if (format == PstFormat.Ansi)
		{
			wurzelNbt = BinaryPrimitives.ReadUInt32LittleEndian(kopf.AsSpan(188));
			wurzelBbt = BinaryPrimitives.ReadUInt32LittleEndian(kopf.AsSpan(196));
			verschluesselung = kopf[461];
		}
		else
		{
			wurzelNbt = BinaryPrimitives.ReadUInt64LittleEndian(kopf.AsSpan(224));
			wurzelBbt = BinaryPrimitives.ReadUInt64LittleEndian(kopf.AsSpan(240));
			verschluesselung = kopf[513];
		}
		// Only values 0 to 2 ever reach PstKodierung.Entschluessle.
		if (verschluesselung > 2)
			throw new InvalidDataException($"Die Verschlüsselung {verschluesselung} wird nicht unterstützt.");

		return new PstNdb(strom, besitzt, format, verschluesselung, wurzelNbt, wurzelBbt,
			magic == 0x4F53);
	}

	/// <summary>
	/// Öffnet eine Teilsicht der NDB: An einer vorhandenen NBT verankert, ohne
	/// dass man nach ihr suchen müsste. Die Kopfzeile gibt alles andere her.
	/// </summary>
	public static PstNdb Oeffne(Stream strom, ulong wurzelNbt, ulong wurzelBbt)
	{
		// Opened without ownership, so the temporary instance cannot close the stream; the caller
		// keeps ownership for the new instance too.
		var bde = Oeffne(strom, false);
		return new PstNdb(strom, false, bde.Format, bde.Verschluesselung, wurzelNbt, wurzelBbt,
			bde.IstOst);
	}

	// ------- Knoten und Blöcke ---------------------------------------------

	public NbtEintrag? Knoten(uint nid)
	{
		var satz = Suche(_wurzelNbt, nid, bbt: false);
		if (satz is not { } s) return null;
		var w = Breite;
		// The leaf entry holds the NID, then fields at w, 2w and 3w; in Unicode (w = 8) they are
		// at 8, 16 and 24.
		return new NbtEintrag(nid, Zahl(s, w), Zahl(s, w * 2), BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(w * 3)));
	}

	/// <summary>
	/// Die Blockfolge hinter einer BID: Ein innerer Block (XBLOCK oder
	/// XXBLOCK, MS-PST) wird in seine Datenblöcke aufgelöst.
	/// </summary>
	public List<byte[]> Daten(ulong bid)
	{
		var bloecke = new List<byte[]>();
		if (bid == 0) return bloecke;
		Sammle(bid, bloecke, 0);
		return bloecke;
	}

	/// <summary>
	/// Eine anfragbare Blockfolge: Ein XBLOCK (MS-PST) steht als Liste
	/// seiner Teile, die erst beim Zugriff gelesen werden; ein einzelner
	/// Datenblock als Liste mit einem Eintrag, alles andere als gelesene Folge.
	/// </summary>
	public IReadOnlyList<byte[]> Kette(ulong bid)
	{
		// Bit 0x2 clear marks a data block, which yields a one-entry lazy list; BID 0 yields an
		// empty one.
		if (bid == 0 || (bid & 0x2ul) == 0)
			return new PstKette(this, bid != 0 ? new List<ulong> { bid } : new List<ulong>());
		var x = Block(bid);
		// Anything other than a level-1 XBLOCK, such as an XXBLOCK, is resolved eagerly through
		// Daten, which throws on invalid blocks.
		if (x.Length < 8 || x[0] != 1 || x[1] != 1)
			return Daten(bid);
		var w = Breite;
		var anzahl = BinaryPrimitives.ReadUInt16LittleEndian(x.AsSpan(2));
		// A count larger than the block can hold is clipped. With w = 8 and a 24-byte block, only
		// the entries at 8 and 16 are used.
		return new PstKette(this, Enumerable.Range(0, anzahl)
			.Where(i => 8 + (i + 1) * w <= x.Length)
			.Select(i => Zahl(x, 8 + i * w))
			.ToList());
	}

	/// <summary>
	/// Die Unterknoten hinter einer BID bis zur zweiten Stufe des Aufbaus.
	/// </summary>
	public Dictionary<uint, NbtEintrag> Unterknoten(ulong bid)
	{
		var liste = new Dictionary<uint, NbtEintrag>();
		if (bid != 0) SammleUnter(bid, liste, 0);
		return liste;
	}

	public void Dispose()
	{
		if (_besitzt) _strom.Dispose();
	}

	private void Sammle(ulong bid, List<byte[]> bloecke, int tiefe)
	{
		var eigener = Block(bid);
		if ((bid & 0x2ul) == 0) // BID-Bit nicht gesetzt: Datenblock
		{
			bloecke.Add(eigener);
			return;
		}
		// Depths 0 to 2 are accepted, so a loop of block references ends in an exception rather
		// than unbounded recursion.
		if (eigener.Length < 8 || eigener[0] != 1 || tiefe > 2)
			throw new InvalidDataException($"Block {bid:X} ist kein gültiger XBLOCK.");
		var anzahl = BinaryPrimitives.ReadUInt16LittleEndian(eigener.AsSpan(2));
		var breite = Breite;
		for (var i = 0; i < anzahl && 8 + (i + 1) * breite <= eigener.Length; i++)
		{
			var weiter = Zahl(eigener, 8 + i * breite);
			// Level 1 points straight at data blocks; higher levels recurse into further XBLOCKs.
			if (eigener[1] == 1) bloecke.Add(Block(weiter));
			else Sammle(weiter, bloecke, tiefe + 1);
		}
	}

	private void SammleUnter(ulong bid, Dictionary<uint, NbtEintrag> liste, int tiefe)
	{
		var sl = Block(bid);
		if (sl.Length < 4 || sl[0] != 2 || tiefe > 2)
			throw new InvalidDataException($"Block {bid:X} ist kein gültiger SLBLOCK/SIBLOCK.");
		var breite = Breite;
		var anzahl = BinaryPrimitives.ReadUInt16LittleEndian(sl.AsSpan(2));
		var kopf = breite == 4 ? 4 : 8; // Kennung, Stufe und Anzahl davor
		if (sl[1] == 0) // SLENTRY: Eintrag NID, BIDdata, BIDsub
		{
			// An SLENTRY is 3 × breite bytes (24 in Unicode, starting at 8); a repeated NID
			// overwrites the earlier entry.
			for (var i = 0; i < anzahl && kopf + (i + 1) * 3 * breite <= sl.Length; i++)
			{
				var o = kopf + i * 3 * breite;
				var nid = (uint)Zahl(sl, o);
				liste[nid] = new NbtEintrag(nid, Zahl(sl, o + breite), Zahl(sl, o + 2 * breite), 0);
			}
		}
		else // SIENTRY: Eintrag [dwKey], BlockRef
			for (var i = 0; i < anzahl && kopf + (i + 1) * 2 * breite <= sl.Length; i++)
				SammleUnter(Zahl(sl, kopf + i * 2 * breite + breite), liste, tiefe + 1);
	}

	/// <summary>
	/// Der Inhalt eines Daten- oder XBLOCKs: Im Blockbaum steht unter
	/// seiner BID sein Eintrag (Lage, Platz, bei Unicode 4K auch die
	/// entpackte Größe); Datenblöcke werden entschlüsselt und, wo die Größe
	/// den Platz übersteigt, entpackt.
	/// </summary>
	private byte[] Block(ulong bid)
	{
		// Bit 0 is masked here and in the leaf comparison in Suche, so both sides compare equal
		// whatever that bit holds.
		var eintrag = Suche(_wurzelBbt, bid & 0xFFFF_FFFF_FFFF_FFFEul, bbt: true)
			?? throw new InvalidDataException($"Block {bid:X} fehlt im Blockbaum.");
		var w = Breite;
		var rohOrt = Zahl(eintrag, w);
		// Unicode: the size is at offset 16; Unicode 4K also keeps the inflated size at 18.
		var platz = BinaryPrimitives.ReadUInt16LittleEndian(eintrag.AsSpan(2 * w));
		var unicode4K = Format == PstFormat.Unicode4K;
		var groesse = unicode4K ? BinaryPrimitives.ReadUInt16LittleEndian(eintrag.AsSpan(2 * w + 2)) : platz;
		var daten = Lies((long)rohOrt, platz);
		// Only data blocks are decoded, keyed by their BID; XBLOCKs and SLBLOCKs are read as
		// stored.
		if ((bid & 0x2) == 0)
			PstKodierung.Entschluessle(daten, Verschluesselung, bid);
		// Outside Unicode 4K groesse equals platz, so only that variant is ever inflated, and
		// always after decoding.
		return groesse <= platz ? daten : Entpacke(daten, groesse, bid);
	}

	private static byte[] Entpacke(byte[] daten, int groesse, ulong bid)
	{
		var ergebnis = new byte[groesse];
		try
		{
			using var strom = new ZLibStream(new MemoryStream(daten), CompressionMode.Decompress);
			// Output shorter than groesse raises EndOfStreamException, which is reported as
			// corrupt data; output beyond it is ignored.
			strom.ReadExactly(ergebnis);
		}
		catch (Exception exception) when (exception is InvalidDataException or EndOfStreamException)
		{
			throw new InvalidDataException($"Block {bid:X} lässt sich nicht entpacken.", exception);
		}
		return ergebnis;
	}

	/// <summary>
	/// Die Suche im Baum: Ein Abstieg von der Wurzel bis zum Blatt, das den
	/// Satz mit dem gesuchten Schlüssel enthält, sonst null.
	/// </summary>
	private byte[]? Suche(ulong wurzel, ulong schluessel, bool bbt)
	{
		var ort = wurzel;
		var breite = Breite;
		// At most 16 levels, so a cycle of pages cannot loop forever.
		for (var ebene = 0; ebene < 16; ebene++)
		{
			var seite = BaumSeite(ort, bbt);
			var (eintraege, satzGroesse, tiefe) = Aufbau(seite);
			if (tiefe == 0)
			{
				for (var i = 0; i < eintraege; i++)
				{
					var schluesselI = Zahl(seite, i * satzGroesse);
					// NBT keys are compared as 32-bit NIDs even though Unicode pages store them in
					// 8 bytes.
					if (bbt) schluesselI &= 0xFFFF_FFFF_FFFF_FFFEul; else schluesselI = (uint)schluesselI;
					if (schluesselI == schluessel) return seite.AsSpan(i * satzGroesse, satzGroesse).ToArray();
				}
				return null;
			}
			// Zweig: der Eintrag größten Schlüssels, der den gesuchten nicht übersteigt.
			var bester = -1;
			for (var i = 0; i < eintraege; i++)
			{
				var schluesselI = Zahl(seite, i * satzGroesse);
				if (!bbt) schluesselI = (uint)schluesselI;
				// Relies on entries being sorted by key within the page.
				if (schluesselI > schluessel) break;
				bester = i;
			}
			if (bester < 0) return null;
			// The child page offset follows the key and the BID.
			ort = Zahl(seite, bester * satzGroesse + 2 * breite);
		}
		throw new InvalidDataException("Der B-Baum ist zu tief.");
	}

	/// <summary>
	/// Anzahl der Einträge, ihre Größe und die Stufe einer Baumseite.
	/// </summary>
	private (int Eintraege, int Groesse, int Tiefe) Aufbau(byte[] seite)
	{
		var (anzahl, groesse, tiefe) = Format == PstFormat.Ansi
			? (seite[496], seite[498], seite[499])
			: Format == PstFormat.Unicode
				? (seite[488], seite[490], seite[491])
				: (BinaryPrimitives.ReadUInt16LittleEndian(seite.AsSpan(0xFD8)), seite[0xFDC], seite[0xFDD]);
		return (anzahl, groesse, tiefe);
	}

	/// <summary>
	/// Baumseiten liegen unter einer runden Anschrift, mit ihrem Kennzeichen
	/// hinten (128 Block, 129 Knoten); Seiten lesen sich einmal
	/// und bleiben es — Baumdurchläufe rühren sie oft an.
	/// </summary>
	private byte[] BaumSeite(ulong ort, bool bbt)
	{
		// The lock covers only the dictionary. Two threads may read the same page, and the later
		// write stores equal content.
		using (_sperre.EnterScope())
			if (_seiten.TryGetValue((long)ort, out var vorhanden)) return vorhanden;
		var seite = Lies((long)ort, Seite);
		var kennung = Format switch
		{
			PstFormat.Ansi => seite[500],
			PstFormat.Unicode => seite[496],
			_ => seite[Seite - 24], // Unicode 4K: die Abschlusstafel am Seitenende
		};
		if (kennung != (bbt ? 128 : 129))
			throw new InvalidDataException($"An Stelle {ort} steht keine {(bbt ? "Block" : "Knoten")}baum-Seite.");
		// Only pages that pass these checks are cached; a damaged page is rejected again on every
		// visit.
		var (eintraege, groesse, _) = Aufbau(seite);
		// Ein Satz passt auf einer Seite: Breite mal Anzahl reicht ins Seitenfeld,
		// sonst misst man sich aus Daten von der Platte (DoS).
		if (groesse == 0 || eintraege * groesse > seite.Length - 16)
			throw new InvalidDataException($"Die Baumseite an Stelle {ort} ist beschädigt.");
		using (_sperre.EnterScope()) _seiten[(long)ort] = seite;
		return seite;
	}

	/// <summary>
	/// Liest Bytes von der Datei; liegt der Ort hinter ihrem Ende, ist die
	/// Datei schadhaft.
	/// </summary>
	private byte[] Lies(long ort, int groesse)
	{
		if (ort < 0 || groesse < 0 || groesse > GroessterBlock || ort + groesse > _strom.Length)
			throw new InvalidDataException($"Verweis ausserhalb der Datei (Stelle {ort}, {groesse} Bytes).");
		var ergebnis = new byte[groesse];
		using (_sperre.EnterScope())
		{
			// Position and read stay under one lock, so concurrent reads cannot interleave.
			_strom.Position = ort;
			_strom.ReadExactly(ergebnis);
		}
		return ergebnis;
	}

	private ulong Zahl(byte[] d, int o) => Breite == 4
		? BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o))
		: BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan(o));
}
