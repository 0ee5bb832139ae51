using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Wellavik.PDFTools.Archives.Cab;

/// <summary>Schreibt ein CAB-Archiv (Microsoft Cabinet).
/// </summary>
/// <remarks>
/// Alle Dateien liegen lueckenlos hintereinander in einem Ordner-Strom. Dieser
/// wird in Bloecke zu hoechstens 32&#160;768 ungepackten Bytes geteilt, und jeder
/// Block wird gespeichert, mit MSZIP oder mit LZX gepackt. Quantum wird nicht
/// geschrieben.
/// </remarks>
internal static class CabArchiveWriter
{
	/// <summary>Packt die Dateien in ein einfaches CAB (ein Ordner, ein Kabinett).
	/// Hoechstens 65&#160;535 Dateien, der Ordner-Strom bis zu 4&#8201;GB.
	/// </summary>
	/// <remarks>
	/// Ein Name wandert als <b>ASCII</b> ins Verzeichnis, wenn er nur druckbare
	/// ASCII-Zeichen enthaelt; andernfalls als <b>UTF-8</b> mit dem Attribut 0x80.
	/// </remarks>
	public static byte[] Schreibe(
		IEnumerable<CabWriteEntry> eintraege,
		CabWriteOptions? einstellungen = null)
	{
		ArgumentNullException.ThrowIfNull(eintraege);
		// The list is built once because the entries are read in several passes.
		var liste = eintraege.ToList();
		if (liste.Count == 0)
			throw new ArgumentException(
				"Ein CAB braucht mindestens eine Datei.", nameof(eintraege));
		if (liste.Count > ushort.MaxValue)
			throw new ArgumentException(
				"Ein CAB fasst hoechstens 65535 Dateien.", nameof(eintraege));

		// Missing options fall back to the defaults.
		var art = (einstellungen ?? new CabWriteOptions()).Kompression;
		if (art == CabKompression.Quantum)
			throw new NotSupportedException(
				"Die Kompressionsart Quantum wird gelesen, aber nicht geschrieben; " +
				"waehlen Sie Store, MSZIP oder LZX.");

		// der ungepackte Daten-Strom: jede Datei lueckenlos hintereinander; jede
		// Datei erhaelt ihren Versatz im ENTPACKTEN Strom
		var roh = new MemoryStream();
		var versaetze = new long[liste.Count];
		for (var i = 0; i < liste.Count; i++)
		{
			if (string.IsNullOrWhiteSpace(liste[i].Name))
				throw new ArgumentException(
					"Ein Eintrag ohne Namen laesst sich nicht schreiben.",
					nameof(eintraege));
			// The offset is taken before the write, so it points into the uncompressed stream.
			// Files of 10 and 20 bytes get offsets 0 and 10.
			versaetze[i] = roh.Length;
			roh.Write(liste[i].Daten, 0, liste[i].Daten.Length);
		}
		var rohdaten = roh.ToArray();
		if (rohdaten.Length > uint.MaxValue)
			throw new NotSupportedException(
				"Ein CAB-Ordner-Strom fasst hoechstens 4 GB.");

		// Zerlegung in Bloecke und Packen je Block
		var (bloecke, laengen, typeCompress) = PackeBloecke(rohdaten, art);
		if (bloecke.Count > ushort.MaxValue)
			throw new NotSupportedException(
				"Ein CAB-Ordner-Strom fasst hoechstens 65535 Datenbloecke.");

		// Namen und Attribute: ASCII, wenn moeglich, sonst
		// UTF-8 fuer Nicht-ASCII, mit Attribut NAME_IS_UTF
		var namenBytes = new byte[liste.Count][];
		var attribute = new ushort[liste.Count];
		var datum = new ushort[liste.Count];
		var zeit  = new ushort[liste.Count];
		var verzeichnisLaenge = 0;
		for (var i = 0; i < liste.Count; i++)
		{
			// Separators become backslashes and leading ones are dropped, so "/a/b.txt" is stored
			// as "a\b.txt".
			var name = liste[i].Name.Replace('/', '\\').TrimStart('\\');
			attribute[i] = liste[i].Attribute;
			// The check runs on the normalized name and accepts only 0x20 to 0x7E.
			if (name.All(c => c > 0x1f && c < 0x7f))
				namenBytes[i] = Encoding.ASCII.GetBytes(name);
			else
			{
				namenBytes[i] = Encoding.UTF8.GetBytes(name);
				attribute[i] |= 0x80;
			}
			(datum[i], zeit[i]) = CabKonstanten.NachDosZeit(
				liste[i].Geaendert ?? DateTimeOffset.Now);
			// A CFFILE record is 16 fixed bytes plus the name plus a zero byte. For "a.txt" that
			// is 22 bytes.
			verzeichnisLaenge += 16 + namenBytes[i].Length + 1;
		}

		// The header is 36 bytes and one CFFOLDER is 8, so the directory starts at 44.
		var offsetFiles = (uint)(36 + 8);   // CFHEADER + ein CFFOLDER
		// The data blocks follow directly after the directory.
		var coffCab     = offsetFiles + (uint)verzeichnisLaenge;
		var gesamt      = (int)coffCab;
		// Each block adds its 8-byte header of checksum, cbData and cbUncomp.
		foreach (var entlang in laengen)
			gesamt += 8 + entlang.CbData;

		// Vorblock, Verzeichnis, Daten zusammenstellen (CFHEADER/CFFOLDER/CFFILE/CFDATA)
		var ausgabe = new MemoryStream(gesamt);
		ausgabe.Write(CabKonstanten.Signatur);
		SchreibeU32(ausgabe, 0);
		// This size is the reason gesamt has to be complete before anything is written.
		SchreibeU32(ausgabe, (uint)gesamt);            // Groesse des ganzen CAB
		SchreibeU32(ausgabe, 0);
		SchreibeU32(ausgabe, offsetFiles);
		SchreibeU32(ausgabe, 0);
		// The minor version byte comes before the major one.
		ausgabe.WriteByte(3);
		ausgabe.WriteByte(1);                          // Version 1.3
		SchreibeU16(ausgabe, 1);                       // ein Ordner
		SchreibeU16(ausgabe, (ushort)liste.Count);
		SchreibeU16(ausgabe, 0);                       // Kabinett-Flags
		SchreibeU16(ausgabe, 0);                       // nSetID
		SchreibeU16(ausgabe, 0);                       // nCabinet
		// CFFOLDER
		SchreibeU32(ausgabe, coffCab);
		// The cast is safe only because of the 65535-block check above.
		SchreibeU16(ausgabe, (ushort)bloecke.Count);
		SchreibeU16(ausgabe, typeCompress);
		// CFFILE-Saetze
		for (var i = 0; i < liste.Count; i++)
		{
			SchreibeU32(ausgabe, (uint)liste[i].Daten.Length);
			// This is the offset in the uncompressed folder stream.
			SchreibeU32(ausgabe, (uint)versaetze[i]);
			SchreibeU16(ausgabe, 0);                   // iFolder
			SchreibeU16(ausgabe, datum[i]);
			SchreibeU16(ausgabe, zeit[i]);
			SchreibeU16(ausgabe, attribute[i]);
			ausgabe.Write(namenBytes[i]);
			ausgabe.WriteByte(0);
		}
		// CFDATA-Bloecke mit Pruefsumme je Block
		for (var i = 0; i < bloecke.Count; i++)
		{
			var (cbData, cbUncomp) = laengen[i];
			SchreibeU32(ausgabe, CabChecksum.FuerBlock(bloecke[i], cbData, cbUncomp));
			SchreibeU16(ausgabe, cbData);
			SchreibeU16(ausgabe, cbUncomp);
			ausgabe.Write(bloecke[i]);
		}

		return ausgabe.ToArray();
	}

	/// <summary>Packt die Dateien als eine <b>Kette</b> von CAB-Dateien (Kabinetten).
	/// Die Datenbloecke werden der Reihe nach auf Kabinette verteilt, so dass jedes
	/// Kabinett hoechstens @|hoechstensJeKabinett| Bytes an Bloecken (je 8 Byte Kopf
	/// plus Nutzdaten) traegt; ein Block an der Grenze wird auf zwei Kabinette geteilt.
	/// Die Namen der Kabinette entstehen aus @|namensVorlage| mit der Nummer ab 1.
	/// </summary>
	public static IReadOnlyList<byte[]> SchreibeKette(
		IEnumerable<CabWriteEntry> eintraege,
		int hoechstensJeKabinett,
		string namensVorlage = "kette{0}.cab",
		CabWriteOptions? einstellungen = null)
	{
		ArgumentNullException.ThrowIfNull(eintraege);
		ArgumentNullException.ThrowIfNull(namensVorlage);
		ArgumentOutOfRangeException.ThrowIfLessThan(hoechstensJeKabinett, 1);
		if (!namensVorlage.Contains("{0}", StringComparison.Ordinal))
			throw new ArgumentException(
				"Die Namensvorlage braucht ein {0} fuer die Nummer des Kabinetts.",
				nameof(namensVorlage));

		// Bloecke EINMAL packen
		var v = Bereite(eintraege.ToList(), einstellungen);

		// Die Kabinette nehmen die Bloecke als fortlaufenden Strom: je Kabinett hoechstens
		// @|hoechstensJeKabinett| Byte, 8 Byte Kopf je Stueck. Ein Block, der an der Grenze nicht
		// mehr ganz hineinpasst, wird geteilt; sein erstes Stueck nennt 0 ausgepackte Bytes. So
		// endet jedes Kabinett ausser dem letzten in einem geteilten Block, wie es Leser einer
		// Kette erwarten.
		var gruppen = new List<List<(int Block, int Von, int Laenge)>> { new() };
		var frei = hoechstensJeKabinett;
		for (var i = 0; i < v.Bloecke.Count; i++)
		{
			var laenge = v.Bloecke[i].Length;
			var von = 0;
			do
			{
				// Each piece carries at least one byte, so a tiny limit still moves on.
				if (gruppen[^1].Count > 0 && frei <= 8)
				{
					gruppen.Add(new List<(int, int, int)>());
					frei = hoechstensJeKabinett;
				}
				var teil = Math.Min(laenge - von, Math.Max(1, frei - 8));
				// A block that would end just where the cabinet is full, with more blocks to come,
				// leaves its last byte for the next cabinet, so the boundary still splits a block.
				if (teil > 1 && von + teil == laenge && frei - 8 - teil <= 8 && i < v.Bloecke.Count - 1)
				{
					gruppen[^1].Add((i, von, teil - 1));
					von += teil - 1;
					frei = 0;
					continue;
				}
				gruppen[^1].Add((i, von, teil));
				von += teil;
				frei -= 8 + teil;
			}
			while (von < laenge);
		}
		// The limit comes from the 16-bit iCabinet field.
		if (gruppen.Count > ushort.MaxValue)
			// der Index eines Kabinetts ist 16 Bit breit
			throw new NotSupportedException(
				$"Die Kette braeuchte {gruppen.Count} Kabinette; ein CAB zaehlt " +
				$"hoechstens {ushort.MaxValue}.");

		// Names count from 1 while iCabinet counts from 0. With the default template, index 0
		// becomes kette1.cab.
		var namen = new string[gruppen.Count];
		for (var i = 0; i < gruppen.Count; i++)
			namen[i] = string.Format(
				System.Globalization.CultureInfo.InvariantCulture, namensVorlage, i + 1);

		var ergebnis = new List<byte[]>(gruppen.Count);
		for (var i = 0; i < gruppen.Count; i++)
			ergebnis.Add(SchreibeKabinett(v, gruppen[i], i, gruppen.Count, namen));
		return ergebnis;
	}

	/// <summary>Schreibt <b>ein</b> Kabinett der Kette aus den vorbereiteten Bloecken.
	/// Das erste Kabinett nennt nur den Nachfolger, das <b>letzte</b> nur den
	/// Vorgaenger, die mittleren <b>beide</b>.
	/// </summary>
	static byte[] SchreibeKabinett(
		Vorbereitet v, List<(int Block, int Von, int Laenge)> stuecke, int nummer, int gesamtKabinette, string[] namen)
	{
		var istErstes  = nummer == 0;
		var istLetztes = nummer == gesamtKabinette - 1;

		var cabinetFlags = (ushort)0;
		if (!istErstes)  cabinetFlags |= 0x0001;   // PREV_CABINET
		if (!istLetztes) cabinetFlags |= 0x0002;   // NEXT_CABINET

		// Das Kabinett nennt nur die Dateien, deren Bytes in seinen Bloecken liegen; iFolder sagt,
		// ob eine Datei im vorigen Kabinett beginnt (0xFFFD), im naechsten endet (0xFFFE) oder
		// beides (0xFFFF). Eine leere Datei steht dort, wo ihr Versatz liegt.
		// anfang/ende: der ausgepackte Bereich der Bloecke, die hier ein Stueck haben; eigenAnfang/
		// eigenEnde: ohne die Bloecke, die ins vorige oder naechste Kabinett reichen.
		var beginn = new long[v.Bloecke.Count + 1];
		for (var b = 0; b < v.Bloecke.Count; b++)
			beginn[b + 1] = beginn[b] + v.Laengen[b].CbUncomp;
		var (ersterBlock, ersterVon, _) = stuecke[0];
		var (letzterBlock, letzterVon, letzteLaenge) = stuecke[^1];
		long anfang = beginn[ersterBlock], ende = beginn[letzterBlock + 1];
		var eigenAnfang = ersterVon > 0 ? beginn[ersterBlock + 1] : anfang;
		var eigenEnde = letzterVon + letzteLaenge < v.Bloecke[letzterBlock].Length ? beginn[letzterBlock] : ende;
		var dateien = new List<(int Index, ushort IFolder)>();
		for (var i = 0; i < v.Namen.Length; i++)
		{
			long von = v.Versaetze[i], bis = von + v.Groessen[i];
			var hier = v.Groessen[i] == 0
				? von >= anfang && (von < ende || istLetztes)
				: von < ende && bis > anfang;
			if (!hier) continue;
			bool vorher = v.Groessen[i] > 0 && von < eigenAnfang, nachher = v.Groessen[i] > 0 && bis > eigenEnde;
			dateien.Add((i, vorher && nachher ? (ushort)0xFFFF
				: vorher ? (ushort)0xFFFD : nachher ? (ushort)0xFFFE : (ushort)0));
		}
		var verzeichnisLaenge = dateien.Sum(d => 16 + v.Namen[d.Index].Length + 1);

		// Nachbarkabinette je nach Lage: Name und Disk-Bezeichnung
		var nachbarn = new List<byte[]>();
		// The previous name and disk must come before the next ones. Disk labels are 1-based, so
		// cabinet index 1 names "Disk 1" before it and "Disk 3" after it.
		if (!istErstes)
		{
			nachbarn.Add(Encoding.ASCII.GetBytes(namen[nummer - 1]));
			nachbarn.Add(Encoding.ASCII.GetBytes($"Disk {nummer}"));
		}
		if (!istLetztes)
		{
			nachbarn.Add(Encoding.ASCII.GetBytes(namen[nummer + 1]));
			nachbarn.Add(Encoding.ASCII.GetBytes($"Disk {nummer + 2}"));
		}
		// Each neighbour string is stored with a terminating zero byte.
		var nachbarLaenge = nachbarn.Sum(n => n.Length + 1);

		// Kopf (36 Byte) und ein CFFOLDER (8 Byte), dazu die Nachbarnamen,
		// danach das Verzeichnis und die Bloecke
		const int resultatLaenge = 36 + 8;
		// The CFFOLDER sits behind the neighbour strings, so the directory starts at 44 plus their
		// length.
		var offsetFiles = resultatLaenge + nachbarLaenge;
		var blockBeginn = offsetFiles + verzeichnisLaenge;
		var gesamt = blockBeginn;
		foreach (var stueck in stuecke)
			gesamt += 8 + stueck.Laenge;

		var ausgabe = new MemoryStream(gesamt);
		ausgabe.Write(CabKonstanten.Signatur);
		SchreibeU32(ausgabe, 0);
		SchreibeU32(ausgabe, (uint)gesamt);             // Groesse dieses CAB
		SchreibeU32(ausgabe, 0);
		SchreibeU32(ausgabe, (uint)offsetFiles);        // coffFiles: nach Kopf + Nachbarn
		SchreibeU32(ausgabe, 0);
		ausgabe.WriteByte(3);
		ausgabe.WriteByte(1);
		SchreibeU16(ausgabe, 1);                        // ein Ordner je Kabinett
		SchreibeU16(ausgabe, (ushort)dateien.Count);    // die Dateien dieses Kabinetts
		SchreibeU16(ausgabe, cabinetFlags);
		// All cabinets write the same value so a reader can tell they belong to one set.
		SchreibeU16(ausgabe, 0x4B55);                   // SetID der Kette
		SchreibeU16(ausgabe, (ushort)nummer);           // iCabinet: 0-basiert
		foreach (var nachbar in nachbarn)
		{
			ausgabe.Write(nachbar);
			ausgabe.WriteByte(0);
		}
		// CFFOLDER: Bloecke hinter dem Verzeichnis, die Bloecke dieses Kabinetts
		SchreibeU32(ausgabe, (uint)blockBeginn);
		SchreibeU16(ausgabe, (ushort)stuecke.Count);
		SchreibeU16(ausgabe, v.TypeCompress);
		foreach (var (i, iFolder) in dateien)
		{
			SchreibeU32(ausgabe, v.Groessen[i]);
			// Offsets stay relative to the whole folder stream across the chain, not to this
			// cabinet's blocks.
			SchreibeU32(ausgabe, (uint)v.Versaetze[i]);
			SchreibeU16(ausgabe, iFolder);
			SchreibeU16(ausgabe, v.Datum[i]);
			SchreibeU16(ausgabe, v.Zeit[i]);
			SchreibeU16(ausgabe, v.Attribute[i]);
			ausgabe.Write(v.Namen[i]);
			ausgabe.WriteByte(0);
		}
		// die Stuecke dieses Kabinetts, jedes mit seiner Pruefsumme; nur das letzte Stueck eines
		// Blocks nennt dessen ausgepackte Laenge
		foreach (var (block, von, laenge) in stuecke)
		{
			var daten = v.Bloecke[block].AsSpan(von, laenge).ToArray();
			var cbUncomp = von + laenge == v.Bloecke[block].Length ? v.Laengen[block].CbUncomp : (ushort)0;
			SchreibeU32(ausgabe, CabChecksum.FuerBlock(daten, (ushort)laenge, cbUncomp));
			SchreibeU16(ausgabe, (ushort)laenge);
			SchreibeU16(ausgabe, cbUncomp);
			ausgabe.Write(daten);
		}

		return ausgabe.ToArray();
	}

	/// <summary>Teilt den ungepackten Strom in Bloecke zu hoechstens 32&#160;768 Bytes
	/// und packt jeden. Liefert die Bloecke, je Block gepackte und ungepackte Laenge
	/// sowie den Wert fuer <c>typeCompress</c>.
	/// </summary>
	/// <remarks>
	/// Bei LZX packt der Kodierer den ganzen Strom am Stueck; die Fenstergroesse
	/// steht im oberen Byte von <c>typeCompress</c>. Ein leerer Strom ergibt genau
	/// einen leeren Block.
	/// </remarks>
	static (List<byte[]> Bloecke, List<(ushort CbData, ushort CbUncomp)> Laengen, ushort
		TypeCompress)
		PackeBloecke(byte[] roh, CabKompression art)
	{
		var bloecke        = new List<byte[]>();
		var laengen        = new List<(ushort CbData, ushort CbUncomp)>();
		var typeCompress   = (ushort)art;

		if (art == CabKompression.Lzx)
		{
			var fensterBits = LzxEncoder.FensterBitsFuer(roh.Length);
			// The low byte 3 marks LZX and the high byte holds the window bits. For 16 bits this
			// gives 0x1003.
			typeCompress = (ushort)(3 | (fensterBits << 8));
			var lzxBloecke = LzxEncoder.PackeStrom(roh, fensterBits);
			for (var i = 0; i < lzxBloecke.Count; i++)
			{
				// The uncompressed length follows the fixed 32768-byte split. For 70000 bytes that
				// gives 32768, 32768 and 4464. Math.Max turns a negative remainder into 0 for any
				// block past the end of the stream.
				var uncomp = Math.Min(32768, roh.Length - i * 32768);
				// cbData is a 16-bit field.
				if (lzxBloecke[i].Length > ushort.MaxValue)
					throw new NotSupportedException(
						"Ein gepackter CFDATA-Block wurde groesser als 65535 Bytes.");
				bloecke.Add(lzxBloecke[i]);
				laengen.Add(((ushort)lzxBloecke[i].Length, (ushort)Math.Max(uncomp, 0)));
			}
			return (bloecke, laengen, typeCompress);
		}

		// The Count check forces one pass for an empty stream, so the folder always has at least
		// one CFDATA.
		for (var rest = 0; rest < roh.Length || bloecke.Count == 0;
			 rest += 32768)
		{
			var uncomp = Math.Min(32768, roh.Length - rest);
			// Math.Max keeps the slice length from going negative.
			var block  = roh.AsSpan(rest, Math.Max(uncomp, 0));
			var gepackt = art == CabKompression.MsZip
				? MsZipCodec.Packe(block)
				: block.ToArray();
			if (gepackt.Length > ushort.MaxValue)
				throw new NotSupportedException(
					"Ein gepackter CFDATA-Block wurde groesser als 65535 Bytes.");
			bloecke.Add(gepackt);
			laengen.Add(((ushort)gepackt.Length, (ushort)Math.Max(uncomp, 0)));
			// An empty stream must yield exactly one empty block. Without the break the Count
			// check would not end the loop.
			if (roh.Length == 0) break;  // ein EINZIG leerer CFDATA, sonst nichts
		}
		return (bloecke, laengen, typeCompress);
	}

	/// <summary>Vorarbeit fuer eine Kette: gepackte Bloecke, Namensbytes und
	/// Verzeichnisdaten aller Dateien.
	/// </summary>
	sealed record Vorbereitet(
		CabKompression          Art,
		ushort                  TypeCompress,
		IReadOnlyList<byte[]>   Bloecke,
		IReadOnlyList<(ushort CbData, ushort CbUncomp)> Laengen,
		byte[][]                Namen,
		ushort[]                Attribute,
		ushort[]                Datum,
		ushort[]                Zeit,
		uint[]                  Groessen,
		long[]                  Versaetze,
		int                     VerzeichnisLaenge);

	/// <summary>
	/// These checks and the name encoding must stay in step with Schreibe so both paths write the
	/// same directory.
	/// </summary>
	static Vorbereitet Bereite(List<CabWriteEntry> liste, CabWriteOptions? einstellungen)
	{
		if (liste.Count == 0)
			throw new ArgumentException("Ein CAB braucht mindestens eine Datei.", nameof(liste));
		if (liste.Count > ushort.MaxValue)
			throw new ArgumentException("Ein CAB fasst hoechstens 65535 Dateien.", nameof(liste));

		var art = (einstellungen ?? new CabWriteOptions()).Kompression;
		if (art == CabKompression.Quantum)
			throw new NotSupportedException(
				"Die Kompressionsart Quantum wird gelesen, aber nicht geschrieben; " +
				"waehlen Sie Store, MSZIP oder LZX.");

		// der ungepackte Strom: jede Datei lueckenlos hintereinander, mit Versatz und Groesse
		var roh = new MemoryStream();
		var versaetze = new long[liste.Count];
		var groessen  = new uint[liste.Count];
		for (var i = 0; i < liste.Count; i++)
		{
			if (string.IsNullOrWhiteSpace(liste[i].Name))
				throw new ArgumentException(
					"Ein Eintrag ohne Namen laesst sich nicht schreiben.", nameof(liste));
			versaetze[i] = roh.Length;
			// The cast to uint matches the 32-bit cbFile field.
			groessen[i]  = (uint)liste[i].Daten.Length;
			roh.Write(liste[i].Daten, 0, liste[i].Daten.Length);
		}
		var rohdaten = roh.ToArray();
		if (rohdaten.Length > uint.MaxValue)
			throw new NotSupportedException(
				"Ein CAB-Ordner-Strom fasst hoechstens 4 GB.");

		// Blockgrenzen + je Block packen
		var (bloecke, laengen, typeCompress) = PackeBloecke(rohdaten, art);

		// Namen, Attribute und DOS-Datum/-Zeit je Datei
		var namenBytes = new byte[liste.Count][];
		var attribute  = new ushort[liste.Count];
		var datum      = new ushort[liste.Count];
		var zeit       = new ushort[liste.Count];
		var verzeichnisLaenge = 0;
		for (var i = 0; i < liste.Count; i++)
		{
			var name = liste[i].Name.Replace('/', '\\').TrimStart('\\');
			attribute[i] = liste[i].Attribute;
			if (name.All(c => c > 0x1f && c < 0x7f))
				namenBytes[i] = Encoding.ASCII.GetBytes(name);
			else
			{
				namenBytes[i] = Encoding.UTF8.GetBytes(name);
				attribute[i] |= 0x80;  // 0x80 NAME_IS_UTF
			}
			(datum[i], zeit[i]) = CabKonstanten.NachDosZeit(
				liste[i].Geaendert ?? DateTimeOffset.Now);
			verzeichnisLaenge += 16 + namenBytes[i].Length + 1;
		}

		return new Vorbereitet(
			art, typeCompress, bloecke, laengen, namenBytes, attribute, datum, zeit,
			groessen, versaetze, verzeichnisLaenge);
	}

	/// <summary>
	/// All CAB fields are little-endian.
	/// </summary>
	static void SchreibeU16(Stream ziel, ushort wert)
	{
		Span<byte> b = stackalloc byte[2];
		BinaryPrimitives.WriteUInt16LittleEndian(b, wert);
		ziel.Write(b);
	}

	static void SchreibeU32(Stream ziel, uint wert)
	{
		Span<byte> b = stackalloc byte[4];
		BinaryPrimitives.WriteUInt32LittleEndian(b, wert);
		ziel.Write(b);
	}
}
