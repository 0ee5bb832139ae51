/*
 * Builds a complete ISO 9660 image in memory from a list of named entries, optionally with Joliet
 * names, Rock Ridge POSIX data and an El Torito boot catalog. The public Create methods check each
 * entry and insert it into a tree of Knoten; folders without their own entry get the newest entry
 * time. Bau then derives short and Joliet names, numbers folders breadth-first, measures every
 * directory and path table, lays out the sectors and only then fills one byte array. Directory
 * records are generated twice, first with placeholder extents to learn their lengths and then with
 * the final extents; this works because no length depends on a sector number. Rock Ridge data that
 * does not fit into a record goes into continuation sectors placed right after that folder's
 * primary directory.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using static Wellavik.PDFTools.Archives.ArchiveWriter;

namespace Wellavik.PDFTools.Archives.Iso;

/// <summary>
/// Erzeugt ein ISO-9660-Abbild, wahlweise mit Joliet, Rock Ridge und El Torito.
/// </summary>
public static class Iso9660Writer
{
	/// <summary>Sektorgroesse.</summary>
	private const int SectorSize = 2048;

	/// <summary>Hoechstlaenge eines Namensbestandteils in UTF-8-Bytes.</summary>
	private const int MaxNameBytes = 255;

	/// <summary>Hoechstlaenge eines Verknuepfungsziels in UTF-8-Bytes.</summary>
	private const int MaxZielBytes = 1024;

	/// <summary>Hoechstlaenge der Joliet-Namen in Zeichen (ohne ;1).</summary>
	private const int JolietMaxZeichen = 103;

	/// <summary>
	/// Identifier, description and source texts of the Rock Ridge ER entry, which ER() writes only
	/// into the root's own "." record.
	/// </summary>
	private const string RrKennung = "RRIP_1991A";
	private const string RrBeschreibung =
		"THE ROCK RIDGE INTERCHANGE PROTOCOL PROVIDES SUPPORT FOR POSIX FILE SYSTEM SEMANTICS";
	private const string RrQuelle =
		"PLEASE CONTACT DISC PUBLISHER FOR SPECIFICATION SOURCE.  SEE PUBLISHER IDENTIFIER IN PRIMARY VOLUME DESCRIPTOR FOR CONTACT INFORMATION.";

	/// <summary>
	/// Bequemform fuer den <c>ArchiveWriter</c>: Ordner kommen als Eintraege, deren Name auf
	/// '/' endet; alle anderen Eintraege werden als Dateien uebernommen.
	/// </summary>
	public static byte[] Create(IReadOnlyList<ArchiveInputEntry> dateien)
	{
		ArgumentNullException.ThrowIfNull(dateien);
		List<IsoInputEntry> eintraege = new(dateien.Count);
		foreach (ArchiveInputEntry datei in dateien)
		{
			// A missing name is rejected here, while content left null becomes an empty array, so
			// such an entry is still a file of length zero.
			string name = datei.Name ?? throw new ArgumentException(
				"Ein Eintrag hat keinen Namen.", nameof(dateien));
			// Backslashes count as separators for the folder test; Einfuegen does the same
			// replacement when it splits the path, so "a\b\" becomes folder b inside folder a.
			eintraege.Add(name.Replace('\\', '/').EndsWith('/')
				? IsoInputEntry.Ordner(name, datei.Geaendert)
				: new IsoInputEntry(name, datei.Inhalt ?? Array.Empty<byte>(), datei.Geaendert));
		}
		// Passing null lets the other overload supply its default options.
		return Create(eintraege, null);
	}

	/// <summary>Erzeugt ein ISO-9660-Abbild aus <paramref name="eintraege"/>.</summary>
	/// <remarks>
	/// <see cref="IsoInputEntry.UnixMode"/>, <c>Uid</c> und <c>Gid</c> landen in Rock Ridge
	/// (<c>PX</c>) — nur in der ISO-9660-Ebene, nicht in Joliet;
	/// <see cref="IsoInputEntry.Geaendert"/> in beiden Ebenen.
	/// </remarks>
	public static byte[] Create(IReadOnlyList<IsoInputEntry> eintraege, IsoWriteOptions? optionen = null)
	{
		ArgumentNullException.ThrowIfNull(eintraege);
		// Null options fall back to a default instance built from the volume name "CDROM" and two
		// flags set to true.
		optionen ??= new IsoWriteOptions("CDROM", true, true);

		// The root keeps an empty name and a null parent; PfadVon, Pfadtabelle and the ".." record
		// all recognise it by that null parent.
		Knoten wurzel = new() { Name = "", IsDirectory = true, Modified = default };
		// Starts at the Unix epoch, so with no entries, or only entries dated earlier, implicit
		// folders and the descriptor times get the epoch.
		DateTimeOffset neueste = DateTimeOffset.UnixEpoch;
		foreach (IsoInputEntry eintrag in eintraege)
		{
			ArgumentNullException.ThrowIfNull(eintrag, nameof(eintraege));
			Einfuegen(wurzel, eintrag);
			if (eintrag.Geaendert > neueste)
			{
				neueste = eintrag.Geaendert;
			}
		}
		// Ordner ohne eigene Angabe bekommen den juengsten Zeitstempel aller Eintraege.
		SetzeOrdnerzeiten(wurzel, neueste);

		// The same newest time becomes the creation and modification time in the volume
		// descriptors.
		return new Bau(wurzel, optionen, neueste).Schreibe();
	}

	private static void Einfuegen(Knoten wurzel, IsoInputEntry e)
	{
		if (string.IsNullOrWhiteSpace(e.Name))
		{
			throw new ArgumentException("Ein Eintrag hat einen leeren Namen.", nameof(e));
		}
		// An entry is a folder by its flag or by a trailing separator; if it also has a symlink
		// target, it is still stored as a link by the code below.
		bool ordnerName = e.IsDirectory || e.Name.Replace('\\', '/').EndsWith('/');
		// Empty parts are dropped, so leading, trailing and doubled separators vanish: "/a//b/"
		// yields the parts "a" and "b".
		string[] teile = e.Name.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
		if (teile.Length == 0)
		{
			throw new ArgumentException($"Der Name „{e.Name}“ enthaelt keinen Bestandteil.", nameof(e));
		}
		foreach (string s in teile)
		{
			// "." and ".." are refused rather than resolved, and so is any part containing NUL.
			if (s is "." or ".." || s.Contains('\0'))
			{
				throw new ArgumentException(
					$"Der Name „{e.Name}“ enthaelt einen unzulaessigen Bestandteil „{s}“.", nameof(e));
			}
			// The limit counts UTF-8 bytes, not characters: 100 characters of three bytes each
			// already make 300 and are rejected.
			if (Encoding.UTF8.GetByteCount(s) > MaxNameBytes)
			{
				throw new ArgumentException(
					$"Der Namensbestandteil „{s}“ ist laenger als {MaxNameBytes} UTF-8-Bytes.", nameof(e));
			}
		}
		string? ziel = e.SymlinkTarget;
		// A non-null target must be non-empty and at most 1024 UTF-8 bytes; SL later splits it
		// into components.
		if (ziel != null && (ziel.Length == 0 || Encoding.UTF8.GetByteCount(ziel) > MaxZielBytes))
		{
			throw new ArgumentException(
				$"Das Verknuepfungsziel von „{e.Name}“ ist leer oder laenger als {MaxZielBytes} UTF-8-Bytes.",
				nameof(e));
		}

		Knoten eltern = wurzel;
		// Every part but the last is a folder, created implicitly if missing; HoleOrdner throws if
		// one of them already exists as a file.
		for (int i = 0; i < teile.Length - 1; i++)
		{
			eltern = HoleOrdner(eltern, teile[i], e.Name);
		}
		string blatt = teile[^1];
		// Names are compared ordinally, so "A" and "a" are separate children here even though
		// their Joliet names must later differ ignoring case.
		Knoten? vorhanden = eltern.Kinder.FirstOrDefault(k => string.Equals(k.Name, blatt, StringComparison.Ordinal));

		// A folder created implicitly by a deeper path has ZeitGesetzt false and takes over this
		// entry's time, mode and ids; an existing file of that name or a second explicit folder
		// entry is rejected.
		if (ordnerName && e.SymlinkTarget == null)
		{
			// Derselbe Ordner zweimal mit eigener Angabe wird nicht zusammengelegt, sondern
			// als doppelter Eintrag gemeldet.
			Knoten ordner = vorhanden ?? HoleOrdner(eltern, blatt, e.Name);
			if (!ordner.IsDirectory || ordner.ZeitGesetzt)
			{
				throw new ArgumentException($"Der Eintrag „{e.Name}“ kommt doppelt vor.", nameof(e));
			}
			ordner.Modified = e.Geaendert;
			ordner.ZeitGesetzt = true;
			ordner.Modus = e.UnixMode;
			ordner.Uid = e.Uid;
			ordner.Gid = e.Gid;
			return;
		}
		// A file or link may not share its name with any sibling, whether file or folder, explicit
		// or implicit.
		if (vorhanden != null)
		{
			throw new ArgumentException($"Der Eintrag „{e.Name}“ kommt doppelt vor.", nameof(e));
		}
		// Links get no content: Inhalt stays null, which keeps them out of the file data and gives
		// them length zero.
		eltern.Kinder.Add(new Knoten
		{
			Name = blatt,
			Inhalt = e.SymlinkTarget == null ? e.Inhalt ?? Array.Empty<byte>() : null,
			Modified = e.Geaendert,
			ZeitGesetzt = true,
			Modus = e.UnixMode,
			Uid = e.Uid,
			Gid = e.Gid,
			Ziel = e.SymlinkTarget,
			Eltern = eltern,
		});
	}

	/// <summary>
	/// Returns the existing child of that exact name if it is a folder; otherwise appends a new
	/// implicit folder whose time is filled in later by SetzeOrdnerzeiten.
	/// </summary>
	private static Knoten HoleOrdner(Knoten eltern, string name, string ganzerName)
	{
		foreach (Knoten kind in eltern.Kinder)
		{
			if (string.Equals(kind.Name, name, StringComparison.Ordinal))
			{
				if (!kind.IsDirectory)
				{
					throw new ArgumentException(
						$"„{name}“ in „{ganzerName}“ ist zugleich Datei und Ordner.", nameof(ganzerName));
				}
				return kind;
			}
		}
		Knoten neu = new() { Name = name, IsDirectory = true, Eltern = eltern };
		eltern.Kinder.Add(neu);
		return neu;
	}

	private static void SetzeOrdnerzeiten(Knoten ordner, DateTimeOffset neueste)
	{
		// Ordner mit eigenem Eintrag behalten ihre Zeit; die uebrigen bekommen den
		// juengsten Zeitstempel der Eintraege.
		if (!ordner.ZeitGesetzt)
		{
			ordner.Modified = neueste;
		}
		foreach (Knoten k in ordner.Kinder.Where(k => k.IsDirectory))
		{
			SetzeOrdnerzeiten(k, neueste);
		}
	}

	/// <summary>Schreibt einen Wert erst little-, dann big-endian (beide 32 Bit).</summary>
	private static void SchreibeBeide32(Span<byte> ziel, uint wert)
	{
		// Eight bytes in total; for example 0x12 becomes 12 00 00 00 00 00 00 12.
		BinaryPrimitives.WriteUInt32LittleEndian(ziel, wert);
		BinaryPrimitives.WriteUInt32BigEndian(ziel.Slice(4), wert);
	}

	/// <summary>Schreibt einen Wert erst little-, dann big-endian (beide 16 Bit).</summary>
	private static void SchreibeBeide16(Span<byte> ziel, ushort wert)
	{
		// Four bytes in total; 1 becomes 01 00 00 01.
		BinaryPrimitives.WriteUInt16LittleEndian(ziel, wert);
		BinaryPrimitives.WriteUInt16BigEndian(ziel.Slice(2), wert);
	}

	/// <summary>Die siebenstellige Zeitangabe einer Aufzeichnung, in UTC.</summary>
	private static void SchreibeAufnahmezeit(Span<byte> ziel, DateTimeOffset wert)
	{
		DateTime utc = wert.UtcDateTime;
		// Only the years 1900 to 2155 fit into one byte counted from 1900; anything outside is
		// clamped to the nearest end.
		ziel[0] = (byte)Math.Clamp(utc.Year - 1900, 0, 255);
		ziel[1] = (byte)utc.Month;
		ziel[2] = (byte)utc.Day;
		ziel[3] = (byte)utc.Hour;
		ziel[4] = (byte)utc.Minute;
		ziel[5] = (byte)utc.Second;
		// Offset from GMT in 15-minute units, zero because every field above is taken from the UTC
		// time.
		ziel[6] = 0;
	}

	/// <summary>Die 17-stellige Zeitangabe eines Deskriptors; ohne Wert lauter Nullziffern.</summary>
	private static void SchreibeDeskriptorzeit(Span<byte> ziel, DateTimeOffset? wert)
	{
		if (!wert.HasValue)
		{
			// Sixteen ASCII zeros followed by a zero offset mean "not specified" in ISO 9660.
			ziel.Slice(0, 16).Fill((byte)'0');
			ziel[16] = 0;
			return;
		}
		// Sixteen ASCII digits, year first, with hundredths of a second always written as 00; the
		// offset byte after them is 0 because the time is UTC.
		string text = wert.Value.UtcDateTime.ToString("yyyyMMddHHmmss00", CultureInfo.InvariantCulture);
		Encoding.ASCII.GetBytes(text).CopyTo(ziel);
		ziel[16] = 0;
	}

	/// <summary>
	/// One node of the tree built by Einfuegen: a folder, a file with content, or a link with Ziel
	/// set. The later fields hold what Bau derives, namely both names, the children in each sort
	/// order, extents, lengths and the 1-based folder numbers. EffektiverModus defaults to 0755 for
	/// folders, 0777 for links and 0644 for files.
	/// </summary>
	private sealed class Knoten
	{
		public string Name = "";
		public bool IsDirectory;
		/// <summary>
		/// True once an entry set the time explicitly; implicit folders keep false until
		/// SetzeOrdnerzeiten gives them the newest time.
		/// </summary>
		public bool ZeitGesetzt;
		/// <summary>
		/// Null for folders and links.
		/// </summary>
		public byte[]? Inhalt;
		public DateTimeOffset Modified;
		public UnixFileMode? Modus;
		public int Uid;
		public int Gid;
		public string? Ziel;
		public Knoten? Eltern;
		public List<Knoten> Kinder = new();
		public string KurzName = "";
		public string JolietName = "";
		public List<Knoten> PrimaerSortiert = new();
		public List<Knoten> JolietSortiert = new();
		/// <summary>
		/// PrimaerExtent/PrimaerLaenge and JolietExtent/JolietLaenge describe a folder's directory
		/// in each tree; DatenExtent is a file's first data sector, or 0 for an empty file.
		/// </summary>
		public uint PrimaerExtent, PrimaerLaenge, JolietExtent, JolietLaenge, DatenExtent;
		public int PrimaerNummer, JolietNummer;

		/// <summary>Die Rechte, wie sie ins Abbild kommen: eigene oder die Voreinstellung.</summary>
		public UnixFileMode EffektiverModus => Modus ?? (IsDirectory
			? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
			  | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
			  | UnixFileMode.OtherRead | UnixFileMode.OtherExecute
			: Ziel != null
				// Verknuepfungen tragen alle Rechte.
				? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
				  | UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute
				  | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute
				: UnixFileMode.UserRead | UnixFileMode.UserWrite
				  | UnixFileMode.GroupRead
				  | UnixFileMode.OtherRead);

		/// <summary>
		/// Null content counts as zero bytes, which is what folders and links report.
		/// </summary>
		public uint DateiLaenge => (uint)(Inhalt?.Length ?? 0);
	}

	/// <summary>
	/// Holds the state of one image build; Schreibe appends to the lists held here and fills the
	/// nodes in place, so each instance serves a single call.
	/// </summary>
	private sealed class Bau
	{
		private const char Rueckstrich = '\\';

		private readonly Knoten _wurzel;
		private readonly IsoWriteOptions _opt;
		private readonly DateTimeOffset _zeitpunkt;
		/// <summary>
		/// Folders in breadth-first order; each folder's position plus one is its path table
		/// number.
		/// </summary>
		private readonly List<Knoten> _primaerOrdner;
		private readonly List<Knoten> _jolietOrdner;
		/// <summary>
		/// Files that have content, in depth-first order of the primary tree; their data is laid
		/// out in exactly this order.
		/// </summary>
		private readonly List<Knoten> _dateien;

		/// <summary>
		/// Die Rock-Ridge-Angaben, die nicht in die Aufzeichnung passten und deshalb als
		/// Fortsetzung hinter dem Verzeichnisbild liegen, je Eintrag und Art.
		/// </summary>
		private readonly Dictionary<(Knoten, int), byte[]> _fortsetzung;

		/// <summary>Wo die eben genannten sitzen, als Extent und Offset.</summary>
		private readonly Dictionary<(Knoten, int), (uint Extent, uint Offset)> _fortsetzungsOrt;

		/// <summary>
		/// Die Fortsetzungen je Ordner in der Reihenfolge, in der sie im Bild liegen.
		/// </summary>
		private readonly Dictionary<Knoten, List<(Knoten, int)>> _fortsetzungJeOrdner;

		/// <summary>Art 0: die Aufzeichnung „.“ eines Ordners; 1: seine Aufzeichnung „..“; 2: die Aufzeichnung eines Kindes.</summary>
		private const int ArtEigen = 0;
		private const int ArtEltern = 1;
		private const int ArtKind = 2;

		public Bau(Knoten wurzel, IsoWriteOptions optionen, DateTimeOffset zeitpunkt)
		{
			_wurzel = wurzel;
			_opt = optionen;
			_zeitpunkt = zeitpunkt;
			_primaerOrdner = new List<Knoten>();
			_jolietOrdner = new List<Knoten>();
			_dateien = new List<Knoten>();
			_fortsetzung = new Dictionary<(Knoten, int), byte[]>();
			_fortsetzungsOrt = new Dictionary<(Knoten, int), (uint, uint)>();
			_fortsetzungJeOrdner = new Dictionary<Knoten, List<(Knoten, int)>>();
		}

		/// <summary>
		/// The phases depend on each other: sorting uses the names, file collection walks the
		/// sorted children, continuations follow the sorted order, and the layout needs all lengths
		/// before any bytes are written.
		/// </summary>
		public byte[] Schreibe()
		{
			VergebeKurznamen(_wurzel);
			VergebeJolietNamen(_wurzel);
			SortiereUndNummeriere();
			SammleDateien(_wurzel);
			if (_opt.RockRidge)
			{
				// Die Fortsetzungen werden nur einmal ermittelt — ihre Laenge ist unabhaengig
				// von den Sektornummern.
				SammleFortsetzungen();
			}
			// Die Laengen der Verzeichnisbilder muessen schon stimmen, bevor sie platziert
			// werden — eine Aufzeichnung wird nicht ueber eine Sektorgrenze geteilt.
			// Die Laengen stimmen auch, solange der Inhalt noch falsche Extents traegt.
			foreach (Knoten ordner in _primaerOrdner)
			{
				// At this point every extent is still 0 and every CE field points at 0, but none
				// of that changes a record's length.
				ordner.PrimaerLaenge = (uint)VerzeichnisBytes(ordner, joliet: false).Length;
			}
			if (_opt.Joliet)
			{
				foreach (Knoten ordner in _jolietOrdner)
				{
					ordner.JolietLaenge = (uint)VerzeichnisBytes(ordner, joliet: true).Length;
				}
			}

			// The path table size depends only on names, so the little-endian table is built here
			// just to measure it; the big-endian one has the same size.
			int ptPrimaer = Pfadtabelle(_primaerOrdner, joliet: false, little: true).Length;
			int ptJoliet = _opt.Joliet ? Pfadtabelle(_jolietOrdner, joliet: true, little: true).Length : 0;

			// Auslage: Systembereich, Deskriptoren, Boot-Katalog, die Tabellen, und hinter ihnen
			// die Ordner, die Fortsetzungen gleich hintendran und die Dateien.
			long sektor = 16;
			// Sectors 0 to 15 form the system area and stay zero. Example with Joliet and no boot
			// entry: primary descriptor 16, Joliet descriptor 17, terminator 18, path tables from
			// 19.
			long priPrimaer = sektor++;
			// Without a boot entry both boot positions are -1 and never written; with one, the
			// boot record follows the primary descriptor and the catalog follows the terminator.
			long priBoot = _opt.Boot == null ? -1 : sektor++;
			long priJoliet = _opt.Joliet ? sektor++ : -1;
			long priTerminator = sektor++;
			long priBoot2 = _opt.Boot == null ? -1 : sektor++;
			long ellStart = sektor;
			// The L and M tables each take whole sectors; a 3000-byte table takes two sectors for
			// each byte order.
			sektor += Sektoren(ptPrimaer);
			long ebeStart = sektor;
			sektor += Sektoren(ptPrimaer);
			long jolStart = 0, jolSecStart = 0;
			if (_opt.Joliet)
			{
				jolStart = sektor; sektor += Sektoren(ptJoliet);
				jolSecStart = sektor; sektor += Sektoren(ptJoliet);
			}
			foreach (Knoten ordner in _primaerOrdner)
			{
				ordner.PrimaerExtent = Pruefe(sektor);
				sektor += Sektoren(ordner.PrimaerLaenge);
				// This folder's continuation sectors follow its directory at once; Pruefe keeps
				// every start sector within 32 bits.
				sektor += VerteileFortsetzungen(ordner, Pruefe(sektor));
			}
			if (_opt.Joliet)
			{
				foreach (Knoten ordner in _jolietOrdner)
				{
					ordner.JolietExtent = Pruefe(sektor);
					sektor += Sektoren(ordner.JolietLaenge);
				}
			}
			foreach (Knoten datei in _dateien)
			{
				// Empty files get extent 0 and take no sector, since Sektoren(0) is 0.
				datei.DatenExtent = datei.DateiLaenge == 0 ? 0 : Pruefe(sektor);
				sektor += Sektoren(datei.DateiLaenge);
			}

			// Die Boot-Abbilder sind Dateien des Abbilds; der Katalog nennt ihre Sektoren,
			// die jetzt feststehen.
			List<(IsoBootOptions Optionen, uint Extent, long Laenge)> boote = new();
			if (_opt.Boot is { } boot)
			{
				// The default boot entry comes first, followed by any alternates; each must name a
				// file already in the image.
				foreach (IsoBootOptions entry in new[] { boot }.Concat(_opt.AlternateBoot))
				{
					Knoten eintrag = FindeBootDatei(entry);
					boote.Add((entry, eintrag.DatenExtent, eintrag.DateiLaenge));
				}
			}
			else if (_opt.AlternateBoot.Count > 0)
			{
				throw new ArgumentException(
					"El Torito: „AlternateBoot“ nennt weitere Abschnitte, aber „Boot“ ist nicht gesetzt. " +
					"Ein Boot-Katalog braucht einen Vorgabeeintrag — ohne ihn boetete das Abbild nie.");
			}

			long gesamt = sektor;
			// The whole image lives in one byte array, so its size is bounded by Array.MaxLength
			// and not only by the 32-bit sector count.
			if (gesamt * SectorSize > Array.MaxLength)
			{
				throw new NotSupportedException("ISO 9660: das Abbild waere groesser als ein Bytefeld fassen kann.");
			}
			byte[] abbild = new byte[gesamt * SectorSize];

			// Type 1 is the primary descriptor, type 2 the supplementary one used for Joliet.
			SchreibeDeskriptor(Block(abbild, priPrimaer), 1, joliet: false, (uint)gesamt,
				ptPrimaer, (uint)ellStart, (uint)ebeStart);
			if (_opt.Joliet)
			{
				SchreibeDeskriptor(Block(abbild, priJoliet), 2, joliet: true, (uint)gesamt,
					ptJoliet, (uint)jolStart, (uint)jolSecStart);
			}
			if (boote.Count > 0)
			{
				ElTorito.SchreibeDeskriptor(Block(abbild, priBoot), (uint)priBoot2);
				ElTorito.SchreibeKatalog(Block(abbild, priBoot2), boote);
			}

			// Terminator: type 255, the standard identifier and version 1; the rest of its sector
			// stays zero.
			Span<byte> terminator = Block(abbild, priTerminator);
			terminator[0] = 0xFF;
			"CD001"u8.CopyTo(terminator.Slice(1));
			terminator[6] = 1;

			// The tables are built again now that the extents are known; L is little-endian, M
			// big-endian.
			Pfadtabelle(_primaerOrdner, joliet: false, little: true)
				.CopyTo(abbild, ellStart * SectorSize);
			Pfadtabelle(_primaerOrdner, joliet: false, little: false)
				.CopyTo(abbild, ebeStart * SectorSize);
			if (_opt.Joliet)
			{
				Pfadtabelle(_jolietOrdner, joliet: true, little: true).CopyTo(abbild, jolStart * SectorSize);
				Pfadtabelle(_jolietOrdner, joliet: true, little: false).CopyTo(abbild, jolSecStart * SectorSize);
			}

			// Ordner: gleich nach der Tabelle, jeder gefolgt von dem, was nicht in seine
			// Aufzeichnungen passte.
			foreach (Knoten ordner in _primaerOrdner)
			{
				// Directories are rebuilt with final extents and CE locations; their lengths equal
				// the measured ones, so nothing overlaps.
				VerzeichnisBytes(ordner, joliet: false).CopyTo(abbild, ordner.PrimaerExtent * SectorSize);
			}
			if (_opt.Joliet)
			{
				foreach (Knoten ordner in _jolietOrdner)
				{
					VerzeichnisBytes(ordner, joliet: true).CopyTo(abbild, ordner.JolietExtent * SectorSize);
				}
			}
			// Each continuation goes to the extent and byte offset that VerteileFortsetzungen
			// assigned to it.
			foreach (KeyValuePair<(Knoten, int), byte[]> fortsetzung in _fortsetzung)
			{
				(Knoten knoten, int art) = fortsetzung.Key;
				byte[] bytes = fortsetzung.Value;
				(uint extent, uint offset) = _fortsetzungsOrt[(knoten, art)];
				bytes.CopyTo(abbild, extent * SectorSize + offset);
			}
			foreach (Knoten datei in _dateien)
			{
				// Links and folders never enter _dateien, so Inhalt is set here; an empty file
				// copies nothing at offset 0.
				datei.Inhalt!.CopyTo(abbild, datei.DatenExtent * SectorSize);
			}
			return abbild;
		}

		/// <summary>
		/// Matches the boot path against each file's full name as given, joined with '/', after
		/// turning backslashes into '/' and dropping leading slashes; the match is case-sensitive
		/// and short names play no role.
		/// </summary>
		private Knoten FindeBootDatei(IsoBootOptions optionen)
		{
			string gesucht = optionen.ImagePath.Replace('\\', '/').TrimStart('/');
			foreach (Knoten k in _dateien)
			{
				if (string.Equals(PfadVon(k), gesucht, StringComparison.Ordinal))
				{
					return k;
				}
			}
			throw new ArgumentException(
				"El Torito: das Boot-Abbild „" + optionen.ImagePath + "“ steht nicht unter den Dateien " +
				"dieses Abbilds. Es muss eine davon sein — El Torito legt keine an.");
		}

		private static string PfadVon(Knoten knoten)
		{
			List<string> teile = new();
			// Collects names from the node up to, but not including, the root, which is the only
			// node without a parent; file c in b in a gives "a/b/c".
			for (Knoten? k = knoten; k != null && k.Eltern != null; k = k.Eltern)
			{
				teile.Add(k.Name);
			}
			teile.Reverse();
			return string.Join('/', teile);
		}

		/// <summary>
		/// The int cast stays in range because the total size was checked against Array.MaxLength.
		/// </summary>
		private static Span<byte> Block(byte[] abbild, long sektor)
			=> abbild.AsSpan((int)(sektor * SectorSize), SectorSize);

		private static uint Pruefe(long sektor)
		{
			if (sektor > uint.MaxValue)
			{
				throw new NotSupportedException("ISO 9660: zu viele Sektoren.");
			}
			return (uint)sektor;
		}

		/// <summary>
		/// Rounds up to whole sectors: 0 gives 0, 2048 gives 1, 2049 gives 2.
		/// </summary>
		private static long Sektoren(long bytes) => (bytes + SectorSize - 1) / SectorSize;

		/// <summary>
		/// Walks PrimaerSortiert, so it must run after Nummeriere has filled those lists.
		/// </summary>
		private void SammleDateien(Knoten ordner)
		{
			foreach (Knoten kind in ordner.PrimaerSortiert)
			{
				if (kind.IsDirectory)
				{
					SammleDateien(kind);
				}
				else if (kind.Ziel == null)
				{
					// Eine Verknuepfung hat im Bild keinen Inhalt.
					_dateien.Add(kind);
				}
			}
		}

		/// <summary>
		/// Each folder is its own namespace; children are visited in ordinal name order, so the
		/// collision numbers are the same for the same input.
		/// </summary>
		private static void VergebeKurznamen(Knoten ordner)
		{
			HashSet<string> vergeben = new(StringComparer.Ordinal);
			foreach (Knoten kind in ordner.Kinder.OrderBy(k => k.Name, StringComparer.Ordinal))
			{
				kind.KurzName = Kurzname(kind.Name, kind.IsDirectory, vergeben);
				if (kind.IsDirectory)
				{
					VergebeKurznamen(kind);
				}
			}
		}

		/// <summary>
		/// Der Kurzname: Name bis zu acht, Endung bis zu drei Zeichen, bei Dateien dazu ";1".
		/// Gleichlautende Namen bekommen eine laufende Nummer.
		/// </summary>
		private static string Kurzname(string name, bool ordner, HashSet<string> vergeben)
		{
			// Folders never split off an extension; a file splits at its last dot unless that dot
			// is the first character.
			int punkt = ordner ? -1 : name.LastIndexOf('.');
			// Example: "report.final.pdf" gives base "REPORT_F" and extension "PDF", so
			// "REPORT_F.PDF;1"; a file without a dot becomes "README.;1".
			string basis = Bereinige(punkt > 0 ? name[..punkt] : name, 8);
			string endung = punkt > 0 ? Bereinige(name[(punkt + 1)..], 3) : "";

			string Form(string b) => ordner ? b : b + "." + endung + ";1";
			string kurz = Form(basis);
			int nummer = 1;
			// On a collision a suffix _n replaces the end of the base, so "report.fine.pdf" after
			// "report.final.pdf" becomes "REPORT_1.PDF;1", and further ones take _2, _3 and so on
			// until a name is free.
			while (!vergeben.Add(kurz))
			{
				string kennung = "_" + nummer.ToString(CultureInfo.InvariantCulture);
				kurz = Form(basis[..Math.Min(basis.Length, 8 - kennung.Length)] + kennung);
				// The method gives up after 99999 numbered attempts in one folder.
				if (nummer > 99999) { throw new NotSupportedException("ISO 9660: zu viele gleichlautende Kurznamen in einem Ordner."); }
				nummer++;
			}
			return kurz;
		}

		/// <summary>
		/// Upper-cases, cuts to max characters and maps everything outside A–Z, 0–9 and '_' to '_';
		/// "ä-1" becomes "__1".
		/// </summary>
		private static string Bereinige(string teil, int max)
		{
			StringBuilder sb = new();
			foreach (char roh in teil.ToUpperInvariant())
			{
				if (sb.Length >= max) { break; }
				sb.Append(roh is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_' ? roh : '_');
			}
			return sb.ToString();
		}

		private static void VergebeJolietNamen(Knoten ordner)
		{
			// Uniqueness is checked ignoring case, while children are still visited in ordinal
			// order.
			HashSet<string> vergeben = new(StringComparer.OrdinalIgnoreCase);
			foreach (Knoten kind in ordner.Kinder.OrderBy(k => k.Name, StringComparer.Ordinal))
			{
				// Zeichen, die Joliet nicht erlaubt, werden ersetzt.
				string name = JolietBereinige(kind.Name);
				string findung = Kuerze(name, JolietMaxZeichen);
				int nummer = 1;
				// A collision appends "~n" after shortening: "Readme" after "README" becomes
				// "Readme~1".
				while (!vergeben.Add(findung))
				{
					string kennung = "~" + nummer.ToString(CultureInfo.InvariantCulture);
					findung = Kuerze(name, JolietMaxZeichen - kennung.Length) + kennung;
					nummer++;
				}
				kind.JolietName = findung;
				if (kind.IsDirectory)
				{
					VergebeJolietNamen(kind);
				}
			}
		}

		/// <summary>
		/// Control characters and * / : ; ? \ become '_'; every other UTF-16 code unit passes
		/// through unchanged.
		/// </summary>
		private static string JolietBereinige(string name)
		{
			StringBuilder sb = new(name.Length);
			foreach (char z in name)
			{
				sb.Append(z < ' ' || z is '*' or '/' or ':' or ';' or '?' or '\\' ? '_' : z);
			}
			return sb.ToString();
		}

		/// <summary>Kuerzt einen Text auf <paramref name="max"/> Zeichen, ohne ein Ersatzpaar zu zerschneiden.</summary>
		private static string Kuerze(string s, int max)
		{
			if (s.Length <= max)
			{
				return s;
			}
			// If the cut would leave a high surrogate last, that character goes too so no pair is
			// split, and the result is then max - 1 long.
			int end = char.IsHighSurrogate(s[max - 1]) ? max - 1 : max;
			return s[..end];
		}

		private void SortiereUndNummeriere()
		{
			Nummeriere(_primaerOrdner, joliet: false);
			if (_opt.Joliet)
			{
				Nummeriere(_jolietOrdner, joliet: true);
			}
		}

		/// <summary>
		/// Breadth-first from the root, so folders are numbered level by level with children in
		/// sorted order, and every parent gets a smaller number than its children.
		/// </summary>
		private void Nummeriere(List<Knoten> liste, bool joliet)
		{
			Queue<Knoten> queue = new();
			queue.Enqueue(_wurzel);
			while (queue.Count > 0)
			{
				Knoten ordner = queue.Dequeue();
				liste.Add(ordner);
				// Parent numbers are 16-bit fields in the path table.
				if (liste.Count > ushort.MaxValue)
				{
					throw new NotSupportedException("ISO 9660: mehr als 65535 Ordner passen nicht in die Pfadtabelle.");
				}
				if (joliet)
				{
					ordner.JolietNummer = liste.Count;
					// The sorted child list is fixed here and reused for directory records, file
					// collection and the order of continuations.
					ordner.JolietSortiert = ordner.Kinder.OrderBy(k => Kennung(k, true), KennungsVergleich.Instanz).ToList();
				}
				else
				{
					ordner.PrimaerNummer = liste.Count;
					ordner.PrimaerSortiert = ordner.Kinder.OrderBy(k => Kennung(k, false), KennungsVergleich.Instanz).ToList();
				}
				foreach (Knoten kind in joliet ? ordner.JolietSortiert : ordner.PrimaerSortiert)
				{
					if (kind.IsDirectory)
					{
						queue.Enqueue(kind);
					}
				}
			}
		}

		/// <summary>
		/// Sort key and, for Joliet, also the recorded identifier: Joliet files get ";1" appended,
		/// while primary short names already carry it.
		/// </summary>
		private static string Kennung(Knoten k, bool joliet)
			=> joliet ? k.JolietName + (k.IsDirectory ? "" : ";1") : k.KurzName;

		// --- Rock Ridge: die Fortsetzungen ------------------------------------------------

		/// <summary>
		/// Ermittelt je Ordner, welche Rock-Ridge-Angaben seiner Aufzeichnungen („.“, „..“ und
		/// die Kinder, in dieser Reihenfolge) nicht in die Aufzeichnung passen, und haelt sie
		/// als Fortsetzungen fest.
		/// </summary>
		private void SammleFortsetzungen()
		{
			// Runs before any placement, so the CE fields built here still point at 0; only the
			// remainders are kept. The order ".", "..", then children matches the record order in
			// VerzeichnisBytes.
			foreach (Knoten ordner in _primaerOrdner)
			{
				List<(Knoten, int)> ausgelagert = new()
				{
					(ordner, ArtEigen),
					(ordner, ArtEltern),
				};
				ausgelagert.AddRange(ordner.PrimaerSortiert.Select(k => (k, ArtKind)));
				List<(Knoten, int)> jeOrdner = new();
				foreach ((Knoten knoten, int art) in ausgelagert)
				{
					(byte[] platz, byte[] rest) = TeileSystemUse(knoten, art, VerfuegbarerPlatz(knoten, art));
					if (rest.Length == 0)
					{
						continue;
					}
					_fortsetzung[(knoten, art)] = rest;
					jeOrdner.Add((knoten, art));
				}
				_fortsetzungJeOrdner[ordner] = jeOrdner;
			}
		}

		/// <summary>
		/// Reiht die Fortsetzungen eines Ordners nacheinander in Sektoren nach seinem
		/// Verzeichnisbild ein und gibt deren Zahl zurueck. Eine Fortsetzung wird nicht ueber
		/// eine Sektorgrenze geteilt: was nicht mehr passt, beginnt den naechsten Sektor.
		/// </summary>
		private long VerteileFortsetzungen(Knoten ordner, uint start)
		{
			// Without continuations, for example when Rock Ridge is off, the folder needs no extra
			// sectors.
			if (!_fortsetzungJeOrdner.TryGetValue(ordner, out List<(Knoten, int)>? ausgelagert) || ausgelagert.Count == 0)
			{
				return 0;
			}
			uint flaeche = 0;
			int offset = 0;
			foreach ((Knoten knoten, int art) in ausgelagert)
			{
				byte[] rest = _fortsetzung[(knoten, art)];
				// Example: remainders of 1500, 800 and 300 bytes go to offset 0 of the first
				// sector, offset 0 of the second and offset 800 of the second, and 2 is returned.
				if (offset + rest.Length > SectorSize)
				{
					flaeche++;
					offset = 0;
				}
				_fortsetzungsOrt[(knoten, art)] = (start + flaeche, (uint)offset);
				offset += rest.Length;
			}
			// flaeche counts the sector boundaries passed, so the number of sectors used is one
			// more.
			return flaeche + 1;
		}

		/// <summary>Der Platz, den eine Aufzeichnung fuer die Rock-Ridge-Angaben frei laesst.</summary>
		private int VerfuegbarerPlatz(Knoten k, int art)
		{
			// Records for "." and ".." have a one-byte identifier, while children use their short
			// name.
			int kennungsLaenge = art == ArtKind
				? Encoding.ASCII.GetByteCount(k.KurzName) : 1;
			// A record is 33 bytes plus the identifier plus a pad byte when the identifier length
			// is even; its total must fit the one-byte length field and stay even, hence 254.
			// "README.;1" has 9 bytes, so 42 are used and 212 remain.
			int basis = 33 + kennungsLaenge + ((kennungsLaenge & 1) == 0 ? 1 : 0);
			return 254 - basis;
		}

		/// <summary>
		/// Die Rock-Ridge-Angaben einer Aufzeichnung. Bei <c>ArtEltern</c> beschreiben sie den
		/// uebergeordneten Ordner und tragen keinen Namen.
		/// </summary>
		private List<byte[]> SystemUseEintraege(Knoten k, int art)
		{
			List<byte[]> sammlung = new();
			// For ".." the entries describe the parent; the root has no parent and describes
			// itself.
			Knoten gilt = art == ArtEltern ? k.Eltern ?? k : k;
			if (art == ArtEigen && ReferenceEquals(k, _wurzel))
			{
				// Die Wurzel traegt die „SP“- und „ER“-Angaben fuer das ganze Abbild;
				// „SP“ steht als erstes Feld vorn.
				sammlung.Add(new byte[] { 0x53, 0x50, 0x07, 0x01, 0xBE, 0xEF, 0x00 });
			}
			sammlung.Add(PX(gilt));
			sammlung.Add(TF(gilt.Modified));
			if (art == ArtKind)
			{
				// Only children carry a name and, for links, the target; "." and ".." stay
				// nameless.
				sammlung.AddRange(NM(k.Name));
				if (k.Ziel != null)
				{
					sammlung.AddRange(SL(k.Ziel));
				}
			}
			if (art == ArtEigen && ReferenceEquals(k, _wurzel))
			{
				sammlung.Add(ER());
			}
			return sammlung;
		}

		/// <summary>
		/// Die Angaben auf den Platz zerlegt, den die Aufzeichnung frei laesst. Was dort keinen
		/// Platz hat, kommt als Fortsetzung zurueck; die Aufzeichnung endet dann mit einem
		/// „CE“-Feld, das auf deren Ort zeigt, sobald er feststeht. Eine „NM“-Angabe kann dabei
		/// auf beide Teile verteilt werden.
		/// </summary>
		private (byte[] Platz, byte[] Fortsetzung) TeileSystemUse(Knoten k, int art, int platz)
		{
			List<byte[]> angaben = SystemUseEintraege(k, art);
			// If everything fits, there is no CE field and the continuation is empty.
			if (angaben.Sum(e => e.Length) <= platz)
			{
				return (angaben.SelectMany(e => e).ToArray(), Array.Empty<byte>());
			}

			List<byte> dortHin = new();
			int naechsteAngabe = 0;
			for (; naechsteAngabe < angaben.Count; naechsteAngabe++)
			{
				byte[] angabe = angaben[naechsteAngabe];
				// Das „CE“-Feld am Ende braucht seinen Platz dazu.
				if (dortHin.Count + angabe.Length + 28 > platz)
				{
					break;
				}
				dortHin.AddRange(angabe);
			}

			// rest is the space left in the record after the entries taken so far and the 28 bytes
			// reserved for CE.
			int rest = platz - 28 - dortHin.Count;
			List<byte[]> dorthin = angaben.Skip(naechsteAngabe).ToList();
			// If the next entry is NM and at least six bytes are free, part of the name stays in
			// the record: a five-byte header plus at least one name byte.
			if (dorthin.Count > 0 && dorthin[0][0] == (byte)'N' && dorthin[0][1] == (byte)'M' && rest >= 6)
			{
				byte[] name = dorthin[0];
				// The kept part leaves at least one name byte for the continuation. With rest 20
				// and an NM of 45 bytes, 15 name bytes stay in a 20-byte entry flagged CONTINUE,
				// and an NM of 30 bytes goes to the continuation.
				int ausgelagert = Math.Min(rest - 5, name.Length - 6);
				if (ausgelagert > 0)
				{
					byte[] angabe = new byte[5 + ausgelagert];
					name.AsSpan(0, 5 + ausgelagert).CopyTo(angabe);
					angabe[2] = (byte)angabe.Length;
					angabe[4] = 1; // CONTINUE
					dortHin.AddRange(angabe);
					byte[] zurueck = new byte[name.Length - ausgelagert];
					// The remainder keeps the original flag byte, so a name that ended in that
					// entry is still marked as ending there.
					name.AsSpan(0, 5).CopyTo(zurueck);
					name.AsSpan(5 + ausgelagert).CopyTo(zurueck.AsSpan(5));
					zurueck[2] = (byte)zurueck.Length;
					dorthin[0] = zurueck;
				}
			}

			byte[] fortsetzung = dorthin.SelectMany(e => e).ToArray();
			// A continuation must fit into one sector, because VerteileFortsetzungen never splits
			// one.
			if (fortsetzung.Length > SectorSize)
			{
				throw new NotSupportedException("ISO 9660: die Rock-Ridge-Angaben eines Eintrags passen nicht in eine Fortsetzungsflaeche.");
			}

			(uint flaeche, uint offset) = _fortsetzungsOrt.TryGetValue((k, art), out (uint, uint) o)
				? o : (0u, 0u);
			byte[] ce = new byte[28];
			// CE layout: sector of the continuation at byte 4, offset at 12, length at 20, each
			// both-endian; before placement the location reads 0/0, and the size is the same
			// either way.
			ce[0] = (byte)'C'; ce[1] = (byte)'E'; ce[2] = 28; ce[3] = 1;
			SchreibeBeide32(ce.AsSpan(4), flaeche);
			SchreibeBeide32(ce.AsSpan(12), offset);
			SchreibeBeide32(ce.AsSpan(20), (uint)fortsetzung.Length);

			dortHin.AddRange(ce);
			return (dortHin.ToArray(), fortsetzung);
		}

		/// <summary>„PX“: Dateiart, Rechte, Verweiszahl sowie Benutzer- und Gruppenkennung.</summary>
		private static byte[] PX(Knoten k)
		{
			// Dateiart: 0x4000 Ordner, 0xA000 Verknuepfung, 0x8000 Datei.
			uint modus = (k.IsDirectory ? 0x4000u
				: k.Ziel != null ? 0xA000u : 0x8000u)
				| ((uint)k.EffektiverModus & 0xFFFu);
			// Ordner zaehlen „.“, „..“ und ihre Unterordner als Verweise; alles andere hat einen.
			uint verweise = k.IsDirectory ? 2u + (uint)k.Kinder.Count(c => c.IsDirectory) : 1u;
			// 36 bytes: mode, link count, uid and gid as both-endian 32-bit values. A file with
			// mode 0644 gives 0x8000 | 0x1A4 = 0x81A4, and a folder with three subfolders gets a
			// link count of 5.
			byte[] e = new byte[36];
			e[0] = (byte)'P'; e[1] = (byte)'X'; e[2] = 36; e[3] = 1;
			SchreibeBeide32(e.AsSpan(4), modus);
			SchreibeBeide32(e.AsSpan(12), verweise);
			SchreibeBeide32(e.AsSpan(20), (uint)k.Uid);
			SchreibeBeide32(e.AsSpan(28), (uint)k.Gid);
			return e;
		}

		/// <summary>„TF“: Aenderung, Zugriff und Attributaenderung, alle drei mit derselben Zeit.</summary>
		private static byte[] TF(DateTimeOffset zeit)
		{
			// Five header bytes plus three seven-byte stamps make 26; flag 0x0E announces the
			// modify, access and attribute times, all written with the same value.
			byte[] e = new byte[5 + 7 * 3];
			e[0] = (byte)'T'; e[1] = (byte)'F'; e[2] = (byte)e.Length; e[3] = 1;
			e[4] = 0x0E;
			for (int i = 0; i < 3; i++)
			{
				SchreibeAufnahmezeit(e.AsSpan(5 + i * 7, 7), zeit);
			}
			return e;
		}

		/// <summary>„NM“: der Name in UTF-8, in Stuecken zu hoechstens 250 Bytes.</summary>
		private static IEnumerable<byte[]> NM(string name)
		{
			// A 600-byte name yields entries with 250, 250 and 100 name bytes, the first two
			// flagged CONTINUE; the do-loop always yields at least one entry.
			byte[] bytes = Encoding.UTF8.GetBytes(name);
			int pos = 0;
			do
			{
				int chunk = Math.Min(250, bytes.Length - pos);
				byte[] e = new byte[5 + chunk];
				e[0] = (byte)'N'; e[1] = (byte)'M'; e[2] = (byte)e.Length; e[3] = 1;
				e[4] = (byte)(pos + chunk < bytes.Length ? 0x01 : 0); // CONTINUE
				bytes.AsSpan(pos, chunk).CopyTo(e.AsSpan(5));
				pos += chunk;
				yield return e;
			}
			while (pos < bytes.Length);
		}

		/// <summary>„SL“ des Zielpfads: „/“ wird zur Wurzelkomponente, je Bestandteil eine Komponente.</summary>
		private static IEnumerable<byte[]> SL(string ziel)
		{
			List<byte[]> komponenten = new();
			// A leading '/' becomes a ROOT component; empty parts from doubled or trailing slashes
			// are dropped.
			if (ziel.StartsWith('/'))
			{
				komponenten.Add(new byte[] { 0x08, 0 }); // ROOT
			}
			foreach (string teil in ziel.Split('/', StringSplitOptions.RemoveEmptyEntries))
			{
				if (teil == ".")
				{
					komponenten.Add(new byte[] { 0x02, 0 }); // CURRENT
				}
				else if (teil == "..")
				{
					komponenten.Add(new byte[] { 0x04, 0 }); // PARENT
				}
				else
				{
					byte[] bytes = Encoding.UTF8.GetBytes(teil);
					// Longer parts are split into components of at most 240 bytes, each but the
					// last flagged CONTINUE, because a component's length is a single byte.
					for (int pos = 0; pos < bytes.Length; pos += 0xF0)
					{
						int chunk = Math.Min(0xF0, bytes.Length - pos);
						byte[] komp = new byte[2 + chunk];
						komp[0] = (byte)(pos + chunk < bytes.Length ? 0x01 : 0); // CONTINUE
						komp[1] = (byte)chunk;
						bytes.AsSpan(pos, chunk).CopyTo(komp.AsSpan(2));
						komponenten.Add(komp);
					}
				}
			}

			// Die Komponenten werden auf „SL“-Angaben zu hoechstens 250 Bytes verteilt.
			List<List<byte[]>> gruppen = new() { new List<byte[]>() };
			int w = 0;
			foreach (byte[] komp in komponenten)
			{
				// A component never straddles two SL entries: components of 242 and 20 bytes go
				// into separate entries.
				if (w + komp.Length > 250)
				{
					gruppen.Add(new List<byte[]>());
					w = 0;
				}
				gruppen[^1].Add(komp);
				w += komp.Length;
			}

			for (int i = 0; i < gruppen.Count; i++)
			{
				byte[] alles = gruppen[i].SelectMany(k => k).ToArray();
				byte[] e = new byte[5 + alles.Length];
				e[0] = (byte)'S'; e[1] = (byte)'L'; e[2] = (byte)e.Length; e[3] = 1;
				// Every SL entry but the last is flagged CONTINUE, so a reader joins them into one
				// path.
				e[4] = (byte)(i < gruppen.Count - 1 ? 0x01 : 0);
				alles.CopyTo(e.AsSpan(5));
				yield return e;
			}
		}

		/// <summary>„ER“: Kennung der Rock-Ridge-Erweiterung, nur in der Wurzel.</summary>
		private static byte[] ER()
		{
			byte[] id = Encoding.ASCII.GetBytes(RrKennung);
			byte[] beschreibung = Encoding.ASCII.GetBytes(RrBeschreibung);
			byte[] quelle = Encoding.ASCII.GetBytes(RrQuelle);
			// Eight header bytes (signature, total length, version, the three text lengths,
			// extension version 1), followed by the three texts in that order.
			byte[] e = new byte[8 + id.Length + beschreibung.Length + quelle.Length];
			e[0] = (byte)'E'; e[1] = (byte)'R'; e[2] = (byte)e.Length; e[3] = 1;
			e[4] = (byte)id.Length;
			e[5] = (byte)beschreibung.Length;
			e[6] = (byte)quelle.Length;
			e[7] = 1;
			id.CopyTo(e, 8);
			beschreibung.CopyTo(e, 8 + id.Length);
			quelle.CopyTo(e, 8 + id.Length + beschreibung.Length);
			return e;
		}

		/// <summary>
		/// Writes one directory as ".", "..", then each child in the tree's sort order. It runs
		/// once to measure and once to write, so both calls must give the same length.
		/// </summary>
		private byte[] VerzeichnisBytes(Knoten d, bool joliet)
		{
			using MemoryStream ms = new();
			void Anhaengen(byte[] satz)
			{
				// A record never crosses a sector boundary: the rest of the current sector is
				// zero-filled and the record starts the next one.
				int rest = (int)(ms.Length % SectorSize);
				if (rest + satz.Length > SectorSize)
				{
					ms.Write(new byte[SectorSize - rest]);
				}
				ms.Write(satz);
			}

			// The root's ".." points at the root itself.
			Knoten eltern = d.Eltern ?? d;
			// Rock Ridge nur in der ISO-9660-Ebene, nicht in Joliet.
			bool rr = _opt.RockRidge && !joliet;
			Anhaengen(Satz(new byte[] { 0x00 }, true,
				joliet ? d.JolietExtent : d.PrimaerExtent,
				joliet ? d.JolietLaenge : d.PrimaerLaenge,
				d.Modified,
				rr ? TeileSystemUse(d, ArtEigen, VerfuegbarerPlatz(d, ArtEigen)).Platz : Array.Empty<byte>()));
			Anhaengen(Satz(new byte[] { 0x01 }, true,
				joliet ? eltern.JolietExtent : eltern.PrimaerExtent,
				joliet ? eltern.JolietLaenge : eltern.PrimaerLaenge,
				eltern.Modified,
				rr ? TeileSystemUse(d, ArtEltern, VerfuegbarerPlatz(d, ArtEltern)).Platz : Array.Empty<byte>()));

			foreach (Knoten kind in joliet ? d.JolietSortiert : d.PrimaerSortiert)
			{
				// Joliet identifiers are UTF-16 big-endian, so n code units give 2n bytes; primary
				// identifiers are the ASCII short names.
				byte[] kennung = joliet
					? Encoding.BigEndianUnicode.GetBytes(Kennung(kind, true))
					: Encoding.ASCII.GetBytes(kind.KurzName);
				uint extent, laenge;
				if (kind.IsDirectory)
				{
					extent = joliet ? kind.JolietExtent : kind.PrimaerExtent;
					laenge = joliet ? kind.JolietLaenge : kind.PrimaerLaenge;
				}
				else
				{
					// Files and links point at their data; a link has no content and therefore
					// shows extent 0 and length 0.
					extent = kind.DatenExtent;
					laenge = kind.DateiLaenge;
				}
				Anhaengen(Satz(kennung, kind.IsDirectory, extent, laenge, kind.Modified,
					rr ? TeileSystemUse(kind, ArtKind, VerfuegbarerPlatz(kind, ArtKind)).Platz : Array.Empty<byte>()));
			}

			// Auf die Sektorgrenze abschliessen.
			int rest = (int)(ms.Length % SectorSize);
			// After padding, the length is a multiple of 2048, and this is the value recorded as
			// PrimaerLaenge or JolietLaenge.
			if (rest != 0)
			{
				ms.Write(new byte[SectorSize - rest]);
			}
			return ms.ToArray();
		}

		/// <summary>Eine Datei- oder Verzeichnisaufzeichnung (9.1).</summary>
		/// <remarks>
		/// <paramref name="systemUse"/> sind die Rock-Ridge-Angaben hinter dem Namen.
		/// </remarks>
		private static byte[] Satz(byte[] kennung, bool ordner, uint extent, uint laenge,
			DateTimeOffset zeit, byte[] systemUse)
		{
			// The identifier starts at byte 33, and a pad byte follows when its length is even, so
			// system use starts at an even offset. 9 identifier bytes and 100 system-use bytes
			// give 42 + 100 = 142.
			int namensFeld = 33 + kennung.Length + ((kennung.Length & 1) == 0 ? 1 : 0);
			int gesamt = namensFeld + systemUse.Length;
			// The whole record is kept at an even length.
			if ((gesamt & 1) != 0)
			{
				gesamt++;
			}
			byte[] e = new byte[gesamt];
			e[0] = (byte)gesamt;
			SchreibeBeide32(e.AsSpan(2), extent);
			SchreibeBeide32(e.AsSpan(10), laenge);
			SchreibeAufnahmezeit(e.AsSpan(18, 7), zeit);
			// Flag 0x02 marks a directory; files and links both get 0.
			e[25] = (byte)(ordner ? 0x02 : 0x00);
			// Volume sequence number 1, in both byte orders.
			SchreibeBeide16(e.AsSpan(28), 1);
			e[32] = (byte)kennung.Length;
			kennung.CopyTo(e, 33);
			systemUse.CopyTo(e, namensFeld);
			return e;
		}

		/// <summary>
		/// One entry per folder in numbering order: identifier length, a zero extended-attribute
		/// length, extent, parent number, identifier, and a pad byte when the identifier length is
		/// odd.
		/// </summary>
		private static byte[] Pfadtabelle(List<Knoten> ordner, bool joliet, bool little)
		{
			using MemoryStream ms = new();
			foreach (Knoten d in ordner)
			{
				byte[] kennung = d.Eltern == null
					? new byte[] { 0x00 }
					: joliet ? Encoding.BigEndianUnicode.GetBytes(d.JolietName)
					: Encoding.ASCII.GetBytes(d.KurzName);
				uint extent = joliet ? d.JolietExtent : d.PrimaerExtent;
				// The root is its own parent, with number 1.
				int eltern = d.Eltern == null ? 1 : (joliet ? d.Eltern.JolietNummer : d.Eltern.PrimaerNummer);

				// "DOCS" takes 8 + 4 = 12 bytes; "DOC" also takes 12, as 8 + 3 + 1 pad byte.
				byte[] e = new byte[8 + kennung.Length + (kennung.Length & 1)];
				e[0] = (byte)kennung.Length;
				if (little)
				{
					BinaryPrimitives.WriteUInt32LittleEndian(e.AsSpan(2), extent);
					BinaryPrimitives.WriteUInt16LittleEndian(e.AsSpan(6), (ushort)eltern);
				}
				else
				{
					BinaryPrimitives.WriteUInt32BigEndian(e.AsSpan(2), extent);
					BinaryPrimitives.WriteUInt16BigEndian(e.AsSpan(6), (ushort)eltern);
				}
				kennung.CopyTo(e, 8);
				ms.Write(e);
			}
			return ms.ToArray();
		}

		/// <summary>
		/// Fills a primary (type 1) or Joliet supplementary (type 2) descriptor at the ISO 9660
		/// offsets; bytes not set here stay zero.
		/// </summary>
		private void SchreibeDeskriptor(Span<byte> b, byte typ, bool joliet, uint gesamt,
			int ptLaenge, uint ptL, uint ptM)
		{
			b[0] = typ;
			"CD001"u8.CopyTo(b.Slice(1));
			b[6] = 1;

			// A blank volume name falls back to "CDROM". In the primary descriptor it is
			// upper-cased and limited to d-characters; in Joliet it is written in UCS-2 as given,
			// up to 16 characters.
			string vol = string.IsNullOrWhiteSpace(_opt.VolumeId) ? "CDROM" : _opt.VolumeId;
			if (joliet)
			{
				b[88] = 0x25; b[89] = 0x2F; b[90] = 0x45; // Escape-Sequenz fuer UCS-2 Ebene 3
				Breit(b.Slice(8, 32), "");
				Breit(b.Slice(40, 32), vol);
				Breit(b.Slice(190, 128), "");
				Breit(b.Slice(318, 128), "");
				Breit(b.Slice(446, 128), "");
				Breit(b.Slice(574, 128), "WELLAVIK.PDFTOOLS");
				Breit(b.Slice(702, 37), "");
				Breit(b.Slice(739, 37), "");
				Breit(b.Slice(776, 37), "");
			}
			else
			{
				Schmal(b.Slice(8, 32), "", dZeichen: false);
				Schmal(b.Slice(40, 32), vol, dZeichen: true);
				Schmal(b.Slice(190, 128), "", dZeichen: false);
				Schmal(b.Slice(318, 128), "", dZeichen: false);
				Schmal(b.Slice(446, 128), "", dZeichen: false);
				Schmal(b.Slice(574, 128), "WELLAVIK.PDFTOOLS", dZeichen: false);
				Schmal(b.Slice(702, 37), "", dZeichen: false);
				Schmal(b.Slice(739, 37), "", dZeichen: false);
				Schmal(b.Slice(776, 37), "", dZeichen: false);
			}

			// Volume space size in sectors, volume set size and sequence number 1, block size
			// 2048, and path table size in bytes.
			SchreibeBeide32(b.Slice(80), gesamt);
			SchreibeBeide16(b.Slice(120), 1);
			SchreibeBeide16(b.Slice(124), 1);
			SchreibeBeide16(b.Slice(128), SectorSize);
			SchreibeBeide32(b.Slice(132), (uint)ptLaenge);
			// Only the L and M table locations are recorded; the optional table locations stay
			// zero.
			BinaryPrimitives.WriteUInt32LittleEndian(b.Slice(140), ptL);
			BinaryPrimitives.WriteUInt32BigEndian(b.Slice(148), ptM);

			// The root record is copied without Rock Ridge entries, so it takes 34 bytes.
			byte[] wurzel = Satz(new byte[] { 0x00 }, true,
				joliet ? _wurzel.JolietExtent : _wurzel.PrimaerExtent,
				joliet ? _wurzel.JolietLaenge : _wurzel.PrimaerLaenge,
				_wurzel.Modified, Array.Empty<byte>());
			wurzel.CopyTo(b.Slice(156));

			SchreibeDeskriptorzeit(b.Slice(813, 17), _zeitpunkt);  // Erstellung und Aenderung
			SchreibeDeskriptorzeit(b.Slice(830, 17), _zeitpunkt);  // gleich
			// Expiration and effective times are left unspecified.
			SchreibeDeskriptorzeit(b.Slice(847, 17), null);
			SchreibeDeskriptorzeit(b.Slice(864, 17), null);
			// File structure version.
			b[881] = 1;
		}

		// Fuellt ein Textfeld mit Leerzeichen auf. d-Zeichen sind Grossbuchstaben, Ziffern und
		// Unterstrich, sonst gilt druckbares ASCII; alles andere wird zu '_'.
		private static void Schmal(Span<byte> ziel, string wert, bool dZeichen)
		{
			// "my disc" as a volume id becomes "MY_DISC" followed by spaces; the other text fields
			// keep any printable ASCII after upper-casing.
			ziel.Fill((byte)' ');
			string s = wert.ToUpperInvariant();
			for (int i = 0; i < Math.Min(s.Length, ziel.Length); i++)
			{
				char c = s[i];
				bool gueltig = dZeichen
					? c is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_'
					: c is >= ' ' and <= '~';
				ziel[i] = (byte)(gueltig ? c : '_');
			}
		}

		private static void Breit(Span<byte> ziel, string wert)
		{
			// Pads with UCS-2 spaces 00 20; the 37-byte fields have an odd length, so their last
			// byte is set to 0.
			for (int i = 0; i + 1 < ziel.Length; i += 2)
			{
				ziel[i] = 0x00;
				ziel[i + 1] = 0x20;
			}
			if ((ziel.Length & 1) != 0)
			{
				ziel[^1] = 0x00;
			}
			// At most half the field in UTF-16 code units, for example 16 for the 32-byte volume
			// id; a trailing high surrogate is dropped rather than split.
			int n = Math.Min(wert.Length, ziel.Length / 2);
			if (n > 0 && char.IsHighSurrogate(wert[n - 1]))
			{
				n--;
			}
			for (int i = 0; i < n; i++)
			{
				BinaryPrimitives.WriteUInt16BigEndian(ziel.Slice(i * 2, 2), wert[i]);
			}
		}
	}

	/// <summary>
	/// Die Reihenfolge der Kennungen in Verzeichnissen: Name ohne Endung, dann Endung, beide
	/// mit Leerzeichen aufgefuellt verglichen; bei gleichem Namen und gleicher Endung die
	/// hoehere Versionsnummer zuerst.
	/// </summary>
	private sealed class KennungsVergleich : IComparer<string>
	{
		public static readonly KennungsVergleich Instanz = new();

		/// <summary>
		/// Sorts by padded name, then padded extension, then version in descending ordinal order.
		/// </summary>
		public int Compare(string? x, string? y)
		{
			(string name, string endung, string version) = Zerlege(x ?? "");
			(string name2, string endung2, string version2) = Zerlege(y ?? "");
			int vergleich = Aufgefuellt(name, name2);
			if (vergleich != 0)
			{
				return vergleich;
			}
			vergleich = Aufgefuellt(endung, endung2);
			return vergleich == 0 ? string.CompareOrdinal(version2, version) : vergleich;
		}

		private static (string Name, string Endung, string Version) Zerlege(string s)
		{
			// Splits at the first ';' and the first '.', so "A.B.C;1" has name "A", extension
			// "B.C" and version "1".
			int semikolon = s.IndexOf(';');
			string version = semikolon >= 0 ? s[(semikolon + 1)..] : "";
			string ohne = semikolon >= 0 ? s[..semikolon] : s;
			int punkt = ohne.IndexOf('.');
			return punkt < 0 ? (ohne, "", version) : (ohne[..punkt], ohne[(punkt + 1)..], version);
		}

		private static int Aufgefuellt(string a, string b)
		{
			// Padding with spaces makes a prefix sort first: "A" against "AB" compares ' ' with
			// 'B'. Characters compare by their UTF-16 value.
			int n = Math.Max(a.Length, b.Length);
			for (int i = 0; i < n; i++)
			{
				char ca = i < a.Length ? a[i] : ' ';
				char cb = i < b.Length ? b[i] : ' ';
				if (ca != cb)
				{
					return ca.CompareTo(cb);
				}
			}
			return 0;
		}
	}
}
