using System.Buffers.Binary;
using System.IO.Compression;
using System.Xml;

namespace Wellavik.PDFTools.Visio;

/// <summary>
/// Reads a .vsdx drawing — the open XML package Microsoft Visio saves — into the Visio document model.
/// </summary>
// The reader returns a full VsdxReadResult rather than throwing on a malformed package: a broken
// page is reported, the readable ones survive.
// SUPPRESS_VY_MIT_ERGEBNIS_STATT_EXCEPTION
public static partial class VsdxReader
{
	/// <summary>
	/// Reads a .vsdx drawing — and a .vdx XML drawing, which it converts through
	/// Wellavik.PDFTools.Visio.VdxReader, or a binary .vsd drawing through
	/// Wellavik.PDFTools.Visio.VsdReader — detecting the format by its content.
	/// </summary>
	/// <param name="vsdx">The drawing package.</param>
	public static VsdxReadResult Read(ReadOnlyMemory<byte> vsdx)
	{
		// The format is decided by content, not by file name. Anything not detected as VDX or VSD
		// is tried as a ZIP package.
		return VisioFormatErkennung.Erkenne(vsdx.Span) switch
		{
			VisioDateiFormat.Vdx => VdxReader.Read(vsdx),
			VisioDateiFormat.Vsd => VsdReader.Read(vsdx),
			_ => LiesZip(vsdx, new VsdxReadReport()),
		};
	}

	/// <summary>Reads the .vsdx package proper, after the format has been decided.</summary>
	internal static VsdxReadResult LiesZip(ReadOnlyMemory<byte> vsdx, VsdxReadReport bericht)
	{
		var seiten = new List<VsdxPage>();
		try
		{
			// ToArray copies the input, because MemoryStream needs an array.
			using var paket = new ZipArchive(new MemoryStream(vsdx.ToArray()), ZipArchiveMode.Read);
			LiesPaket(paket, seiten, bericht);
		}
		catch (Exception UeberlauffehlerNachweisen) when (UeberlauffehlerNachweisen is InvalidDataException or IOException or NotSupportedException)
		{
			bericht.Add(
				VsdxFindingSeverity.Warning,
				"VSDX_NOT_A_ZIP",
				"Die Datei ist kein lesbares Visio-Paket (ZIP).");
		}

		return new VsdxReadResult(new VsdxDocument(seiten), bericht);
	}

	private static void LiesPaket(ZipArchive paket, List<VsdxPage> seiten, VsdxReadReport bericht)
	{
		var dokument = FindeDokument(paket, bericht);
		if (dokument == null)
		{
			return;
		}

		var dokumentRoh = Lade(paket, dokument, bericht);
		var dokumentRels = LiesBeziehungen(paket, dokument, bericht);
		var stile = new Stilvorrat(dokumentRoh, LiesThema(paket, dokumentRels, bericht));
		// The pages part is found by the end of its name among the document's relationships, not
		// by relationship type.
		var seitenTeil = dokumentRels.Values.FirstOrDefault(z => z.EndsWith("pages.xml", StringComparison.OrdinalIgnoreCase));
		if (seitenTeil == null)
		{
			bericht.Add(
				VsdxFindingSeverity.Warning,
				"VSDX_KEINE_SEITENLISTE",
				"Das Paket nennt keine Seitenliste (pages.xml).");
			return;
		}

		var seitenDokument = Lade(paket, seitenTeil, bericht);
		if (seitenDokument == null)
		{
			return;
		}

		// Master geometry is drawn in the native units of its owner page, whose 'PageScale' may
		// differ from the page showing the instance. All instances of a drawing share one scale in
		// practice; where they differ the first page's scale is used and the difference reported.
		var masterFaktor = MasterFaktor(seitenDokument);
		var master = LiesMaster(paket, dokumentRels, masterFaktor, bericht);
		var pruefer = LiesPruefer(dokumentRoh);
		var seitenRels = LiesBeziehungen(paket, seitenTeil, bericht);
		foreach (var seitenKnoten in KinderMitNamen(seitenDokument.DocumentElement, "Page"))
		{
			LiesSeite(paket, seitenKnoten, seitenRels, master, masterFaktor, stile, pruefer, seiten, bericht);
		}

		// Every Page element adds a page, so this warning fires only when pages.xml lists none.
		if (seiten.Count == 0)
		{
			bericht.Add(
				VsdxFindingSeverity.Warning,
				"VSDX_KEINE_SEITE",
				"Die Zeichnung enthaelt keine lesbare Seite.");
		}
	}

	private static string? FindeDokument(ZipArchive paket, VsdxReadReport bericht)
	{
		var wurzel = Lade(paket, "_rels/.rels", bericht);
		if (wurzel != null)
		{
			foreach (XmlElement beziehung in KinderMitNamen(wurzel.DocumentElement, "Relationship"))
			{
				if (beziehung.GetAttribute("Type") == DokumentBeziehung)
				{
					var ziel = beziehung.GetAttribute("Target");
					if (!string.IsNullOrEmpty(ziel))
					{
						// Targets in the root relationships resolve against the package root. The
						// first document relationship with a non-empty target wins.
						return AlnoTo.Office.OpcPaket.LoeseZiel(string.Empty, ziel);
					}
				}
			}
		}

		// Without a usable root relationship the usual location is tried, and an Info finding
		// records this.
		if (paket.GetEntry("visio/document.xml") != null)
		{
			bericht.Add(
				VsdxFindingSeverity.Info,
				"VSDX_REL_ERSATZ",
				"Das Paket nennt die Zeichnung nicht in '_rels/.rels'; der uebliche Ort 'visio/document.xml' wurde benutzt.");
			return "visio/document.xml";
		}

		bericht.Add(
			VsdxFindingSeverity.Warning,
			"VSDX_KEIN_DOKUMENT",
			"Das Paket enthaelt keine Visio-Zeichnung (visio/document.xml).");
		return null;
	}

	private static Dictionary<string, string> LiesBeziehungen(ZipArchive paket, string teilPfad, VsdxReadReport bericht)
	{
		var z = new Dictionary<string, string>(StringComparer.Ordinal);
		var ordner = OrdnerVon(teilPfad);
		var rels = AlnoTo.Office.OpcPaket.BeziehungsPfad(teilPfad);
		var dokument = Lade(paket, rels, bericht);
		if (dokument == null)
		{
			return z;
		}

		foreach (XmlElement b in KinderMitNamen(dokument.DocumentElement, "Relationship"))
		{
			var id = b.GetAttribute("Id");
			var ziel = b.GetAttribute("Target");
			// External targets and incomplete entries are skipped, and a repeated Id overwrites
			// the earlier one. A missing relationships part yields an empty map.
			if (id.Length == 0 || ziel.Length == 0 || b.GetAttribute("TargetMode") == "External")
			{
				continue;
			}

			z[id] = AlnoTo.Office.OpcPaket.LoeseZiel(ordner, ziel);
		}

		return z;
	}

	private static string OrdnerVon(string pfad)
	{
		return AlnoTo.Office.OpcPaket.Verzeichnis(pfad);
	}

	private static Dictionary<string, MasterInhalt> LiesMaster(ZipArchive paket, Dictionary<string, string> dokumentRels, double faktor, VsdxReadReport bericht)
	{
		var z = new Dictionary<string, MasterInhalt>(StringComparer.Ordinal);
		var masterTeil = dokumentRels.Values.FirstOrDefault(p => p.EndsWith("masters.xml", StringComparison.OrdinalIgnoreCase));
		if (masterTeil == null)
		{
			return z;
		}

		var masterDokument = Lade(paket, masterTeil, bericht);
		if (masterDokument == null)
		{
			return z;
		}

		var masterRels = LiesBeziehungen(paket, masterTeil, bericht);
		foreach (XmlElement knoten in KinderMitNamen(masterDokument.DocumentElement, "Master"))
		{
			var id = knoten.GetAttribute("ID");
			// A master without an ID cannot be referenced and is skipped without a finding.
			if (id.Length == 0)
			{
				continue;
			}

			var rel = RelKennung(knoten);
			if (rel == null || !masterRels.TryGetValue(rel, out var pfad))
			{
				bericht.Add(
					VsdxFindingSeverity.Warning,
					"VSDX_MASTER_FEHLT",
					$"Der Master '{id}' nennt keinen lesbaren Inhalt; Shapes, die ihn benutzen, bleiben ohne geerbte Geometrie.");
				continue;
			}

			var inhalt = Lade(paket, pfad, bericht);
			// Image paths are marked before conversion. The master content is converted once with
			// the first page's factor.
			MarkiereBildpfade(paket, inhalt, pfad, bericht);
			RechneUm(inhalt?.DocumentElement, faktor);
			var oben = inhalt == null
				? new List<XmlElement>()
				: KinderMitNamen(KinderMitNamen(inhalt.DocumentElement, "Shapes").FirstOrDefault(), "Shape").ToList();
			var name = knoten.GetAttribute("NameU");
			if (name.Length == 0)
			{
				name = knoten.GetAttribute("Name");
			}

			// A master with unreadable content is stored with no shapes, and WirksamesBlatt then
			// treats it as unknown.
			z[id] = new MasterInhalt(oben, name);
		}

		return z;
	}

	private static void LiesSeite(
		ZipArchive paket,
		XmlElement seitenKnoten,
		Dictionary<string, string> seitenRels,
		Dictionary<string, MasterInhalt> master,
		double masterFaktor,
		Stilvorrat stile,
		IReadOnlyDictionary<int, string> pruefer,
		List<VsdxPage> seiten,
		VsdxReadReport bericht)
	{
		var name = seitenKnoten.GetAttribute("NameU");
		if (name.Length == 0)
		{
			name = seitenKnoten.GetAttribute("Name");
		}

		var blatt = KinderMitNamen(seitenKnoten, "PageSheet").FirstOrDefault();
		var faktor = SeitenFaktor(blatt);
		// A page whose scale differs from the first page's is still read; only its master geometry
		// is scaled by the first page's factor.
		if (Math.Abs(faktor - masterFaktor) > 1e-9)
		{
			bericht.Add(
				VsdxFindingSeverity.Info,
				"VSDX_MASSSTAB",
				$"Die Seite '{name}' nennt einen anderen Zeichnungsmassstab als die erste; ihre Master-Instanzen erben die Geometrie im Massstab der ersten Seite.");
		}

		// A missing cell makes the product null, so the 8.5 x 11 default applies unscaled.
		var breite = (ZelleAlsZahl(blatt, "PageWidth") * faktor) ?? 8.5;
		var hoehe = (ZelleAlsZahl(blatt, "PageHeight") * faktor) ?? 11;
		// The negated comparisons also reject NaN. A size above 500 on either side counts as
		// unusable.
		if (!(breite > 0) || !(hoehe > 0) || breite > 500 || hoehe > 500)
		{
			bericht.Add(
				VsdxFindingSeverity.Warning,
				"VSDX_SEITENGROESSE",
				$"Die Seite '{name}' nennt keine brauchbare Groesse; es werden 8.5 x 11 Zoll angenommen.");
			breite = 8.5;
			hoehe = 11;
		}

		var shapes = new List<VsdxShape>();
		var kontext = new SeitenKontext { Bilder = new Bildvorrat(paket) };
		LiesEbenen(blatt, kontext, stile, bericht);
		stile.WaehleSeite(blatt);
		var rel = RelKennung(seitenKnoten);
		if (rel != null && seitenRels.TryGetValue(rel, out var pfad))
		{
			var inhalt = Lade(paket, pfad, bericht);
			MarkiereBildpfade(paket, inhalt, pfad, bericht);
			// Page geometry is converted with the page's own factor. Master geometry was already
			// converted once with masterFaktor.
			RechneUm(inhalt?.DocumentElement, faktor);
			var wurzel = KinderMitNamen(inhalt?.DocumentElement, "Shapes").FirstOrDefault();
			if (wurzel != null)
			{
				SammleShapes(wurzel, Rahmen.Einheit, master, null, stile, shapes, bericht, GruppenTiefe, kontext, null);
				// Connections are resolved only after all shapes of the page are collected. Lines
				// are then clipped against the final page size.
				VerbindeEnden(KinderMitNamen(inhalt?.DocumentElement, "Connects").FirstOrDefault(), shapes);
				BeschneideUnendlicheLinien(shapes, breite, hoehe, bericht);
			}
		}
		else
		{
			bericht.Add(
				VsdxFindingSeverity.Warning,
				"VSDX_SEITENINHALT_FEHLT",
				$"Die Seite '{name}' nennt keinen lesbaren Inhalt; sie bleibt leer.");
		}

		// A page is added even when its content is missing, so every Page element in pages.xml
		// yields a page. Layers are ordered by their Index.
		seiten.Add(new VsdxPage(name, breite, hoehe, shapes)
		{
			Groups = kontext.Gruppen,
			Layers = [.. kontext.Ebenen.Values.OrderBy(e => e.Index)],
			Comments = LiesKommentare(blatt, pruefer, faktor),
		});
	}

	// A .vsdx part references a ForeignData image by the image part's relationship Id; the reader
	// records the resolved part path as an attribute of the ForeignData element, so the image
	// lookup needs no relationship table.
	private const string BildPfadAttribut = "kpdf-bildpfad";
	private const int BildDeckel = 67_108_864;

	private static void MarkiereBildpfade(ZipArchive paket, XmlDocument? teil, string teilPfad, VsdxReadReport bericht)
	{
		if (teil?.DocumentElement == null)
		{
			return;
		}

		// ForeignData is searched across the whole part and in any namespace, nested shapes
		// included. Relationships are read only when such an element exists.
		var datenEintraege = teil.DocumentElement.GetElementsByTagName("ForeignData", "*").OfType<XmlElement>()
			.Where(f => RelKennung(f) != null).ToList();
		if (datenEintraege.Count == 0)
		{
			return;
		}

		var beziehungen = LiesBeziehungen(paket, teilPfad, bericht);
		foreach (var daten in datenEintraege)
		{
			// An unresolved Id leaves no path attribute, and LiesBild then reports the image as
			// missing.
			if (beziehungen.TryGetValue(RelKennung(daten)!, out var pfad))
			{
				daten.SetAttribute(BildPfadAttribut, pfad);
			}
		}
	}

	private const string InhaltBeziehungsNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

	private const string DokumentBeziehung = "http://schemas.microsoft.com/visio/2010/relationships/document";

	/// <summary>The most shapes a drawing is read with: recursion and memory stay bounded.</summary>
	private const int ShapeDeckel = 20_000;

	/// <summary>Group nesting deeper than this is cut off; real drawings nest two or three levels.</summary>
	private const int GruppenTiefe = 24;

	/// <summary>Style inheritance deeper than this is cut off; real chains inherit two or three levels.</summary>
	private const int StilTiefe = 32;

	/// <summary>Kappa — the cubic Bezier circle approximation's control-point distance.</summary>
	private const double Kappa = 0.5522847498307933;

	/// <summary>A sheet with more rows than this does not pretend structure; memory stays bounded.</summary>
	private const int ZeilenDeckel = 4096;

	/// <summary>A gradient with more stops than this does not pretend structure; memory stays bounded.</summary>
	private const int MaxVerlaufsStopps = 64;

	private const string VorlageAttribut = "kpdf-vorlage";

	private const string GruppenUnklar = "VSDX_GRUPPENVERHALTEN_UNKLAR";

	/// <summary>The Visio soft return inside a text run: a new line within one paragraph.</summary>
	private const char WeicherUmbruch = '\u2028';

	/// <summary>The Visio paragraph separator sign inside a text run.</summary>
	private const char AbsatzTrenner = '\u2029';

	/// <summary>A text run longer than this is cut; real texts are far shorter, memory stays bounded.</summary>
	private const int TextZeichenDeckel = 200_000;

	private const int AbsatzDeckel = 10_000;

	private const double StandardRand = 0.5 / 9;

	/// <summary>What Visio falls back to when no family name can be found.</summary>
	private const string StandardSchrift = "Calibri";

	/// <summary>A theme with more colours than this is not one; memory stays bounded.</summary>
	private const int ThemenDeckel = 16;

	private static VsdxImage? LiesBild(XmlElement shape, Zellenvorrat zellen, Rahmen rahmen, Rahmen eigen, SeitenKontext seite, VsdxReadReport bericht)
	{
		var daten = KinderMitNamen(shape, "ForeignData").FirstOrDefault();
		var art = daten?.GetAttribute("ForeignType") ?? string.Empty;
		// A shape without ForeignData is reported only when its Type says Foreign; other shapes
		// simply carry no image.
		if (daten == null)
		{
			if (shape.GetAttribute("Type") == "Foreign")
			{
				bericht.Add(
					VsdxFindingSeverity.Warning,
					"VSDX_BILD_FEHLT",
					"Ein Fremdobjekt (Type='Foreign') traegt keine Bilddaten (ForeignData); es bleibt ohne Bild.");
			}

			return null;
		}

		var pfad = daten.GetAttribute(BildPfadAttribut);
		var rohdaten = pfad.Length > 0 ? seite.Bilder?.Lies(pfad, bericht) : null;
		if (rohdaten == null || rohdaten.Length == 0)
		{
			bericht.Add(
				VsdxFindingSeverity.Warning,
				"VSDX_BILD_FEHLT",
				$"Die Bilddaten eines Fremdobjekts (ForeignType '{art}') stehen nicht im Paket; es bleibt ohne Bild.");
			return null;
		}

		var (art2, bildBytes) = Einordnen(rohdaten, art);
		if (art2 == null)
		{
			if (string.Equals(art, "Object", StringComparison.OrdinalIgnoreCase))
			{
				bericht.Add(
					VsdxFindingSeverity.Warning,
					"VSDX_BILD_OLE",
					"Ein eingebettetes OLE-Objekt (ForeignType 'Object') wird nicht dargestellt - es traegt kein lesbares Vorschaubild, und das Objekt selbst auszufuehren ist nicht moeglich.");
			}
			else
			{
				bericht.Add(
					VsdxFindingSeverity.Warning,
					"VSDX_BILD_UNLESBAR",
					$"Die Bilddaten eines Fremdobjekts (ForeignType '{art}') sind weder ein lesbares Rasterbild noch eine Metadatei (EMF/WMF); es bleibt ohne Bild.");
			}

			return null;
		}

		// A shape that names no image size fills its own frame with the image.
		var eigenBreite = eigen.Width;
		var eigenHoehe = eigen.Height;
		// Missing offsets default to 0, and a missing image size defaults to the shape's own
		// frame.
		var ox = zellen.Zahl("ImgOffsetX") ?? 0;
		var oy = zellen.Zahl("ImgOffsetY") ?? 0;
		var iw = zellen.Zahl("ImgWidth") ?? eigenBreite;
		var ih = zellen.Zahl("ImgHeight") ?? eigenHoehe;
		// The negated comparisons also reject NaN. Sizes or offsets beyond 1000 count as unusable.
		if (!(eigenBreite > 0) || !(eigenHoehe > 0) || !(iw > 0) || !(ih > 0)
			|| eigenBreite > 1000 || eigenHoehe > 1000
			|| iw > 1000 || ih > 1000
			|| Math.Abs(ox) > 1000 || Math.Abs(oy) > 1000)
		{
			bericht.Add(
				VsdxFindingSeverity.Warning,
				"VSDX_BILD_LAGE",
				"Ein Fremdobjekt nennt keine brauchbare Bildlage (Breite, Hoehe, ImgWidth/ImgHeight); das Bild wird nicht gezeichnet.");
			return null;
		}

		return new VsdxImage(art2.Value, bildBytes,
			art, rahmen.AlsMatrix(),
			eigenBreite, eigenHoehe, ox, oy, iw, ih);
	}

	internal static (VsdxImageKind? Art, byte[] Daten) Einordnen(byte[] roh, string foreignType)
	{
		// The bare DIB is wrapped before both probes, so it is recognised as a raster image. When
		// the ForeignType names a metafile, the metafile probe runs first. Otherwise raster wins
		// and the metafile probe is the fallback.
		var bildbytes = MitBmpKopf(roh);
		var foreignMetafile = foreignType.Contains("MetaFile", StringComparison.OrdinalIgnoreCase);
		if (foreignMetafile && IstMetadatei(bildbytes))
		{
			return (VsdxImageKind.Metafile, bildbytes);
		}

		if (IstRasterbild(bildbytes))
		{
			return (VsdxImageKind.Raster, bildbytes);
		}

		if (!foreignMetafile && IstMetadatei(bildbytes))
		{
			return (VsdxImageKind.Metafile, bildbytes);
		}

		// Neither probe succeeded. The bytes come back with no kind, and the caller reports them.
		return (null, bildbytes);
	}

	private static bool IstRasterbild(byte[] daten)
	{
		try
		{
			var raster = AlnoTo.Pdf.Content.RasterImage.Parse(daten);
			return raster.Width > 0 && raster.Height > 0;
		}
		catch (Exception UeberlauffehlerNachweisen) when (UeberlauffehlerNachweisen is InvalidDataException or NotSupportedException or ArgumentException)
		{
			return false;
		}
	}

	private static bool IstMetadatei(byte[] daten)
	{
		try
		{
			var drawing = Metafile.MetafileReader.Read(daten);
			return double.IsFinite(drawing.Width) && double.IsFinite(drawing.Height)
				&& drawing.Width > 0 && drawing.Height > 0;
		}
		catch (Exception UeberlauffehlerNachweisen) when (UeberlauffehlerNachweisen is InvalidDataException or NotSupportedException or ArgumentException)
		{
			return false;
		}
	}

	/// <summary>
	/// A foreign image DIB without the 14-byte BITMAPFILEHEADER that AlnoTo.Pdf.Content.RasterImage.Parse
	/// requires. A .vsdx image part can carry the bare DIB — BITMAPINFOHEADER + palette + pixels;
	/// wrap it with the BM header so the recognized raster parser can read it.
	/// </summary>
	internal static byte[] MitBmpKopf(byte[] daten)
	{
		// Fewer than 16 bytes cannot hold a DIB header worth probing. Data starting with "BM" is
		// already a complete BMP.
		if (daten.Length < 16 || (daten[0] == (byte)'B' && daten[1] == (byte)'M'))
		{
			return daten; // not a DIB candidate or already has BM header
		}

		var dibSize = BinaryPrimitives.ReadUInt32LittleEndian(daten); // header size
		bool valid;
		switch (dibSize)
		{
			case 12: case 40: case 52: case 56: case 64: case 108: case 124: valid = true; break;
			default: valid = false; break;
		}

		// Only the known DIB header sizes are accepted, and the data must be at least that long;
		// anything else passes through unchanged.
		if (!valid || daten.Length < (long)dibSize)
		{
			return daten;
		}

		long entries;
		long entrySize;
		if (dibSize == 12)
		{
			// BITMAPCOREHEADER: palette entry = 3 bytes (RGB, no reserved byte).
			var bits = BinaryPrimitives.ReadUInt16LittleEndian(daten.AsSpan(10));
			// The core header keeps the bit count at offset 10 and implies a full palette only up
			// to 8 bits. Deeper images have no palette.
			entries = bits <= 8 ? 1L << bits : 0;
			entrySize = 3;
		}
		else
		{
			if (daten.Length < 36)
			{
				return daten;
			}

			// BITMAPINFOHEADER: palette entry = 4 bytes (RGBQuad).
			var bits = BinaryPrimitives.ReadUInt16LittleEndian(daten.AsSpan(14));
			var clrUsed = BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(32));
			// A non-zero biClrUsed overrides the palette size implied by the bit count.
			entries = clrUsed != 0 ? clrUsed : (bits <= 8 ? 1L << bits : 0);
			entrySize = 4;
			// BI_BITFIELDS / BI_ALPHABITFIELDS: the channel masks follow the header in the headered layout
			var compression = BinaryPrimitives.ReadUInt32LittleEndian(daten.AsSpan(16));
			// Only the 40-byte header keeps its channel masks after itself; the larger headers
			// hold them inside. Three masks (compression 3) or four (compression 6), each 4 bytes,
			// are counted as palette entries, so the offset grows by 12 or 16 bytes.
			if (dibSize == 40 && (compression == 3 || compression == 6))
			{
				entries += compression == 3 ? 3 : 4;
			}
		}

		// Pixel data starts after the 14-byte file header, the DIB header and the palette. For
		// example, a 40-byte header at 8 bits with biClrUsed 0 has 256 four-byte entries, so the
		// offset is 14 + 40 + 1024 = 1078.
		var pixelOffset = 14UL + dibSize + (ulong)(entries * entrySize);
		// If the palette is implausibly large, or the offset lies past the end of the wrapped
		// file, the bytes are returned unwrapped.
		if (entries > 65536 || pixelOffset > (ulong)daten.Length + 14)
		{
			return daten;
		}

		var bmp = new byte[daten.Length + 14];
		bmp[0] = (byte)'B';
		bmp[1] = (byte)'M';
		// The file size field counts the added header: the input length + 14.
		BinaryPrimitives.WriteUInt32LittleEndian(bmp.AsSpan(2), (uint)bmp.Length);
		BinaryPrimitives.WriteUInt32LittleEndian(bmp.AsSpan(10), (uint)pixelOffset);
		daten.CopyTo(bmp, 14);
		return bmp;
	}

	private static (XmlElement Blatt, string? Master) WirksamesBlatt(
		XmlElement shape,
		Dictionary<string, MasterInhalt> master,
		string? masterZusammenhang,
		VsdxReadReport bericht)
	{
		var mname = shape.GetAttribute("Master");
		// A shape without its own Master attribute inherits the master of its enclosing group,
		// passed in as masterZusammenhang.
		var name = mname.Length > 0 ? mname : masterZusammenhang;
		if (name == null)
		{
			return (shape, null);
		}

		// Oben.Count == 0 covers masters stored with unreadable content as well as masters that
		// are not listed at all.
		if (!master.TryGetValue(name, out var stamm) || stamm.Oben.Count == 0)
		{
			// Only shapes that name the master themselves are reported, so the children of a group
			// do not repeat the warning. The name is still returned so the children keep the
			// master context.
			if (mname.Length > 0)
			{
				bericht.Add(
					VsdxFindingSeverity.Warning,
					"VSDX_MASTER_UNBEKANNT",
					$"Ein Shape verweist auf den Master '{name}', den das Paket nicht fuehrt.");
			}

			return (shape, name);
		}

		XmlElement vorlage;
		var mshape = shape.GetAttribute("MasterShape");
		if (mshape.Length > 0)
		{
			if (!stamm.NachKennung.TryGetValue(mshape, out vorlage!))
			{
				bericht.Add(
					VsdxFindingSeverity.Warning,
					"VSDX_MASTERSHAPE_UNBEKANNT",
					$"Ein Shape verweist auf das Shape '{mshape}' im Master '{name}', das es dort nicht gibt.");
				return (shape, name);
			}
		}
		else if (mname.Length > 0)
		{
			// A shape that names a master but no MasterShape takes the master's first top-level
			// shape.
			vorlage = stamm.Oben[0];
		}
		else
		{
			// A group child with only an inherited master and no MasterShape has no template and
			// stays as it is.
			return (shape, name);
		}

		return (Verschmelze(shape, vorlage), name);
	}

	/// <summary>
	/// Merges an instance over its Master template: the template's shape provides cells,
	/// sections and child elements; the instance's cells, sections and attributes
	/// win; nested Shapes groups are always the instance's.
	/// </summary>
	private static XmlElement Verschmelze(XmlElement shape, XmlElement vorlage)
	{
		// The template is deep-imported into the instance's document so the copy can be edited and
		// returned there. Its nested Shapes are removed because child shapes always come from the
		// instance.
		var blatt = (XmlElement)shape.OwnerDocument!.ImportNode(vorlage, true);
		foreach (var verschachtelt in KinderMitNamen(blatt, "Shapes").ToList())
		{
			blatt.RemoveChild(verschachtelt);
		}

		// This is set before the instance's attributes are copied, so every attribute the instance
		// carries wins over the template's.
		blatt.SetAttribute(VorlageAttribut, vorlage.GetAttribute("ID"));
		foreach (XmlAttribute a in shape.Attributes)
		{
			blatt.SetAttribute(a.LocalName, a.NamespaceURI, a.Value);
		}

		foreach (var kind in shape.ChildNodes.OfType<XmlElement>().ToList())
		{
			switch (kind.LocalName)
			{
				case "Cell":
					LegeZelleUeber(blatt, kind);
					break;
				case "Section":
					LegeAbschnittUeber(blatt, kind);
					break;
				case "Shapes":
					break;
				default:
					ErsetzeKind(blatt, kind);
					break;
			}
		}

		return blatt;
	}

	private static void LegeZelleUeber(XmlElement ziel, XmlElement zelle)
	{
		var name = zelle.GetAttribute("N");
		var vorhanden = ZelleMitNamen(ziel, name);
		if (vorhanden == null)
		{
			ziel.AppendChild(ziel.OwnerDocument!.ImportNode(zelle, true));
			return;
		}

		// An instance cell without a V attribute leaves the template cell as it is.
		if (!zelle.HasAttribute("V"))
		{
			return;
		}

		var kopie = (XmlElement)ziel.OwnerDocument!.ImportNode(zelle, true);
		// F="Inh" marks an inherited formula: the instance supplies the value and the template's
		// formula is kept.
		if (zelle.GetAttribute("F") == "Inh" && vorhanden.HasAttribute("F"))
		{
			kopie.SetAttribute("F", vorhanden.GetAttribute("F"));
		}

		ziel.ReplaceChild(kopie, vorhanden);
	}

	private static void LegeAbschnittUeber(XmlElement blatt, XmlElement abschnitt)
	{
		var name = abschnitt.GetAttribute("N");
		var ix = abschnitt.GetAttribute("IX");
		var vorhanden = KinderMitNamen(blatt, "Section")
			.FirstOrDefault(s => s.GetAttribute("N") == name && s.GetAttribute("IX") == ix);
		// Del="1" deletes the template's section with the same N and IX, and nothing of it is
		// added back.
		if (abschnitt.GetAttribute("Del") == "1")
		{
			if (vorhanden != null)
			{
				blatt.RemoveChild(vorhanden);
			}

			return;
		}

		if (vorhanden == null)
		{
			blatt.AppendChild(blatt.OwnerDocument!.ImportNode(abschnitt, true));
			return;
		}

		foreach (var kind in abschnitt.ChildNodes.OfType<XmlElement>())
		{
			if (kind.LocalName == "Cell")
			{
				LegeZelleUeber(vorhanden, kind);
			}
			else if (kind.LocalName == "Row")
			{
				LegeZeileUeber(vorhanden, kind);
			}
		}
	}

	private static void LegeZeileUeber(XmlElement abschnitt, XmlElement zeile)
	{
		var schluessel = ZeilenSchluessel(zeile);
		var vorhanden = KinderMitNamen(abschnitt, "Row").FirstOrDefault(z => ZeilenSchluessel(z) == schluessel);
		if (zeile.GetAttribute("Del") == "1")
		{
			if (vorhanden != null)
			{
				abschnitt.RemoveChild(vorhanden);
			}

			return;
		}

		if (vorhanden == null)
		{
			abschnitt.AppendChild(abschnitt.OwnerDocument!.ImportNode(zeile, true));
			return;
		}

		// The instance's row type T replaces the template's; the cells then merge one by one.
		if (zeile.HasAttribute("T"))
		{
			vorhanden.SetAttribute("T", zeile.GetAttribute("T"));
		}

		foreach (var zelle in KinderMitNamen(zeile, "Cell"))
		{
			LegeZelleUeber(vorhanden, zelle);
		}
	}

	private static string ZeilenSchluessel(XmlElement zeile)
	{
		// Rows match by IX when they carry one, else by N. The "#" and "N:" prefixes keep an IX of
		// "1" and an N of "1" apart.
		return zeile.HasAttribute("IX") ? "#" + zeile.GetAttribute("IX") : "N:" + zeile.GetAttribute("N");
	}

	private static void ErsetzeKind(XmlElement blatt, XmlElement kind)
	{
		// Only the first template child with this name is replaced; further children of the same
		// name stay.
		var vorhanden = KinderMitNamen(blatt, kind.LocalName).FirstOrDefault();
		var kopie = blatt.OwnerDocument!.ImportNode(kind, true);
		if (vorhanden == null)
		{
			blatt.AppendChild(kopie);
			return;
		}

		blatt.ReplaceChild(kopie, vorhanden);
	}
}
