/*
 * Assembles a complete HEIF or AVIF still-image file in memory from bitstreams that are already
 * encoded, without calling an external encoder. Each public entry point validates its items and
 * registers them with a fresh Behaelterbau: images, an optional derived grid item, an optional
 * alpha auxiliary and any item references. It then sets the primary item and calls Baue once. Baue
 * writes ftyp, then a meta box holding hdlr, pitm, iinf, an optional iref, iloc and iprp, then one
 * mdat with every item's data back to back. Each box size is first reserved as four zero bytes and
 * patched once the box is complete, and the iloc offsets are patched only after the meta size is
 * known, because they are absolute file positions.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Imaging;

/// <summary>
/// Baut einen HEIF-Behälter (<c>.heic</c>) reinen Protokolls: Kopfleiste, Eigenschafts-Fach,
/// Eigenschaftszuordnung, Elementverzeichnis, Elementreferenzen, Bildfeldlage und Bildfeld.
/// Kein FFmpeg benötigt.
///
/// Aufbau:
/// <list type="bullet">
/// <item>Die Kopfleiste (<c>ftyp</c>) kennt <c>heic</c>/<c>mif1</c> bzw. <c>avif</c>/<c>miaf</c>.</item>
/// <item>Das Eigenschaften-Fach (<c>ipco</c>) führt je eindeutiger Eigenschaft einen Kasten:
/// Abmessungen (<c>ispe</c>), Decoderkonfiguration (<c>hvcC</c> bzw. <c>av1C</c>),
/// Farbangaben (<c>colr</c>) und bei Bedarf Bittiefen (<c>pixi</c>).</item>
/// <item>Die Zuordnung (<c>ipma</c>) bindet je Element seine Eigenschaften.</item>
/// <item>Das Bildfeld (<c>mdat</c>) führt die Bitströme aller Elemente hintereinander.</item>
/// </list>
///
/// Alphaebenen werden als zweites, mit <c>auxC</c> benanntes Element angebunden und über den
/// <c>auxl</c>-Verweis (<c>iref</c>) dem Bildelement zugeordnet.
/// </summary>
public static class HeifWriter
{
    /// <summary>Elementnummer des ersten Bildes in der Spurreihe (Behälterschema 1).</summary>
    public const int PrimaryItemId = 1;

    /// <summary>Bezeichner der Alphaebene (HEIF-Anhang M.2.2.2).</summary>
    public const string AlphaUrn = "urn:mpeg:hevc:2015:auxid:1";

    /// <summary>Bezeichner der Alphaebene nach AVIF (CICP-Anhang MIAF).</summary>
    public const string AvifAlphaUrn = "urn:mpeg:mpegB:cicp:systems:auxiliary:alpha";

    /// <summary><c>itemIsHidden</c>-Flagge der Elementbeschreibung.</summary>
    private const int VersteckteItemMarke = 0x01;

    /// <summary>
    /// Baut einen Standbild-HEIF-Behälter mit einem Bild.
    /// </summary>
    /// <param name="decoderConfiguration">Inhalt der Spurkonfiguration <c>hvcC</c>.</param>
    /// <param name="bitstream">Bitstrom in Längenfeld-Schreibweise.</param>
    /// <param name="width">Breite in Abtastwerten.</param>
    /// <param name="height">Höhe in Abtastwerten.</param>
    /// <returns>Vollständige Dateibytes (<c>ftyp</c>+<c>meta</c>+<c>mdat</c>).</returns>
    public static byte[] Write(
        ReadOnlySpan<byte> decoderConfiguration,
        ReadOnlySpan<byte> bitstream,
        int width,
        int height)
        => WriteCollection([
            new HeifWriteItem(decoderConfiguration.ToArray(), bitstream.ToArray(), width, height),
        ]);

    /// <summary>
    /// Baut einen Standbild-HEIF-Behälter mit Alphaebene.
    /// </summary>
    /// <param name="image">Format- und Bitstromsachen des Bildes.</param>
    /// <param name="alpha">Format- und Bitstromsachen der Alphaebene (gleiche Masse).</param>
    public static byte[] WriteWithAlpha(HeifWriteItem image, HeifWriteItem alpha)
    {
        // Both items are checked on their own before the dimension comparison below, so a null or
        // malformed item is reported under its own parameter name.
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(alpha);
        PruefeItem(image, nameof(image));
        PruefeItem(alpha, nameof(alpha));

        // The alpha plane must match the image sample for sample; a 640x480 image with a 320x240
        // alpha plane is rejected here.
        if (alpha.Width != image.Width || alpha.Height != image.Height)
        {
            throw new ArgumentException(
                "Die Deckkraft-Ebene muss dieselben Masse haben wie das Bild " +
                $"(Bild {image.Width}x{image.Height}, Deckkraft {alpha.Width}x{alpha.Height}).",
                nameof(alpha));
        }

        // Order matters: the image is added first and gets item ID 1, the alpha gets ID 2 and is
        // marked hidden so it is not offered as a standalone picture.
        var behaelter = new Behaelterbau();
        var bildId = behaelter.FuegeBildHinzu(image, versteckt: false);
        var alphaId = behaelter.FuegeBildHinzu(alpha, versteckt: true);
        // The auxC URN follows the image's codec, not the alpha's: an AV1 image gets the AVIF
        // alpha URN, any other codec the HEVC one. The property is attached as essential.
        behaelter.SetzeAuxiliar(alphaId, urn: image.Codec == HeifCodec.Av1 ? AvifAlphaUrn : AlphaUrn);
        // auxl points from the alpha item to the image it belongs to; with the IDs above this is a
        // reference from 2 to [1].
        behaelter.FuegeVerweisHinzu("auxl", alphaId, [bildId]);
        behaelter.PrimaeresItem = bildId;

        return behaelter.Baue();
    }

    /// <summary>
    /// Baut einen Standbild-Behälter mit mehreren gleichberechtigten Bildern. Geladen wird
    /// jeweils das mit der primären Bildnummer <paramref name="primaryIndex"/>; alle anderen
    /// können über das Verzeichnis abgerufen werden.
    /// </summary>
    /// <param name="items">Bilder in Schreibreihenfolge.</param>
    /// <param name="primaryIndex">Listenindex des primären Bildes.</param>
    public static byte[] WriteCollection(IReadOnlyList<HeifWriteItem> items, int primaryIndex = 0)
    {
        ArgumentNullException.ThrowIfNull(items);
        // An empty list has no item that could be primary, so it is rejected before anything is
        // built.
        if (items.Count == 0)
        {
            throw new ArgumentException("Die Sammlung enthaelt kein Bild.", nameof(items));
        }

        // primaryIndex is a list position, not an item ID; the ID is taken from the array filled
        // below.
        if (primaryIndex < 0 || primaryIndex >= items.Count)
        {
            throw new ArgumentException(
                $"Der Index des primaeren Bildes muss zwischen 0 und {items.Count - 1} liegen (war {primaryIndex}).",
                nameof(primaryIndex));
        }

        var behaelter = new Behaelterbau();
        var elemente = new int[items.Count];
        for (var i = 0; i < items.Count; i++)
        {
            // Each item is validated just before it is added, so an invalid item at position k
            // throws after k items were already registered in a builder that is then discarded.
            PruefeItem(items[i], nameof(items));
            elemente[i] = behaelter.FuegeBildHinzu(items[i], versteckt: false);
        }

        // IDs are assigned in list order starting at 1, so index 0 maps to ID 1 and index 2 to ID
        // 3.
        behaelter.PrimaeresItem = elemente[primaryIndex];
        return behaelter.Baue();
    }

    /// <summary>
    /// Baut ein Bildgitter: die Kacheln in Lesereihenfolge (<paramref name="columns"/> je
    /// Zeile) und ein abgeleitetes Bildfeld, das sie zum Gesamtbild zusammensetzt. Im
    /// Verzeichnis erscheinen beide – die Kacheln versteckt, das Gitter als Hauptbild.
    /// </summary>
    public static byte[] WriteGrid(IReadOnlyList<HeifWriteItem> tiles, int columns, int rows, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(tiles);
        // The limit of 256 comes from the grid payload, which stores rows-1 and columns-1 in one
        // byte each (0..255).
        if (columns < 1 || rows < 1 || columns > 256 || rows > 256)
        {
            throw new ArgumentException($"Ein Kachelgitter hat 1 bis 256 Spalten und Zeilen (war {columns}x{rows}).");
        }

        // Tiles are listed row by row; a 3x2 grid needs exactly 6 of them.
        if (tiles.Count != columns * rows)
        {
            throw new ArgumentException(
                $"Ein Gitter aus {columns}x{rows} braucht genau {columns * rows} Kacheln (waren {tiles.Count}).",
                nameof(tiles));
        }

        // Every tile is compared against tile 0, because the grid payload carries no per-tile size
        // and all cells are laid out with the same dimensions.
        for (var i = 0; i < tiles.Count; i++)
        {
            PruefeItem(tiles[i], nameof(tiles));
            if (tiles[i].Width != tiles[0].Width || tiles[i].Height != tiles[0].Height)
            {
                throw new ArgumentException(
                    "Alle Kacheln muessen dieselben Masse haben " +
                    $"(Kachel 0 ist {tiles[0].Width}x{tiles[0].Height}, " +
                    $"Kachel {i} ist {tiles[i].Width}x{tiles[i].Height}).",
                    nameof(tiles));
            }
        }

        // The output may be smaller than the tile mosaic, with the excess cropped, but never
        // larger: with 4 columns of 512-pixel tiles the width may be at most 2048.
        if (width <= 0 || height <= 0 || width > columns * tiles[0].Width || height > rows * tiles[0].Height)
        {
            throw new ArgumentException(
                $"Die Ausgabemasse {width}x{height} passen nicht in das Gitter aus {columns}x{rows} Kacheln " +
                $"zu {tiles[0].Width}x{tiles[0].Height}.");
        }

        var behaelter = new Behaelterbau();

        // Die Kacheln folgen der Lesereihenfolge; sie stehen im Verzeichnis versteckt, das
        // Gitter als Hauptbild. Der Verweis <c>dimg</c> führt von der Gitter- zur Kachelnummer.
        var nummern = new List<int>(tiles.Count);
        foreach (var kachel in tiles)
        {
            nummern.Add(behaelter.FuegeBildHinzu(kachel, versteckt: true));
        }

        // Das Gittergefüge (ISO/IEC 23008-12): Version 0, Kennzeichen 0 (Ausgabemaße je
        // 2 Byte) bzw. 1 (je 4 Byte, bei Maßen über 65535), Zeilen-1, Spalten-1, dann
        // Ausgabebreite und -höhe.
        var gefuege = width > 0xFFFF || height > 0xFFFF
            ? new byte[] { 0, 1, (byte)(rows - 1), (byte)(columns - 1), (byte)(width >> 24), (byte)(width >> 16), (byte)(width >> 8), (byte)width, (byte)(height >> 24), (byte)(height >> 16), (byte)(height >> 8), (byte)height }
            : new byte[] { 0, 0, (byte)(rows - 1), (byte)(columns - 1), (byte)(width >> 8), (byte)width, (byte)(height >> 8), (byte)height };
        // The grid payload becomes the derived item's data and so lands in mdat like a bitstream;
        // the grid gets ID tiles.Count + 1, for example 5 after four tiles.
        var gitterNummer = behaelter.FuegeAbgeleitetesItemHinzu("grid", gefuege, width, height);
        // dimg lists the tile IDs in reading order, which is how a reader assigns them to grid
        // cells; for four tiles this is 5 -> [1, 2, 3, 4].
        behaelter.FuegeVerweisHinzu("dimg", gitterNummer, nummern);
        // The grid, not any tile, becomes the primary item, so the assembled image is what gets
        // displayed.
        behaelter.PrimaeresItem = gitterNummer;
        return behaelter.Baue();
    }

    /// <summary>
    /// Rejects items the builder would turn into unusable boxes: configuration records shorter than
    /// the minimum for their codec, bit depths outside 8..16, channel counts other than 1 or 3,
    /// empty bitstreams and non-positive dimensions.
    /// </summary>
    private static void PruefeItem(HeifWriteItem item, string name)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Codec == HeifCodec.Hevc && item.DecoderConfiguration.Length < 23)
        {
            throw new ArgumentException("Der hvcC-Konfigurationsdatensatz ist zu kurz (mindestens 23 Bytes).", name);
        }

        if (item.Codec == HeifCodec.Av1 && item.DecoderConfiguration.Length < 4)
        {
            throw new ArgumentException("Der av1C-Konfigurationsdatensatz ist zu kurz (mindestens 4 Bytes).", name);
        }

        if (item.BitDepth is < 8 or > 16 || item.Channels is not (1 or 3))
        {
            throw new ArgumentException("Bittiefe 8..16 und 1 oder 3 Kanaele sind vorgesehen.", name);
        }

        if (item.Bitstream.IsEmpty)
        {
            throw new ArgumentException("Der Bitstrom ist leer.", name);
        }

        if (item.Width <= 0 || item.Height <= 0)
        {
            throw new ArgumentException("Breite und Hoehe muessen positiv sein.", name);
        }
    }

    /// <summary>
    /// Writes the four header bytes of a full box: one version byte, then the low 24 bits of flags
    /// in big-endian order; flags 1 gives 00 00 01.
    /// </summary>
    private static void SchreibeVollBoxKopf(List<byte> ziel, byte version, int flags)
    {
        ziel.Add(version);
        ziel.Add((byte)((flags >> 16) & 0xFF));
        ziel.Add((byte)((flags >> 8) & 0xFF));
        ziel.Add((byte)(flags & 0xFF));
    }

    /// <summary>
    /// Writes the low byte of each character, so four ASCII characters yield exactly the four-byte
    /// box or brand code; the length of typ is not checked.
    /// </summary>
    private static void SchreibeVierZeichen(List<byte> ziel, string typ)
    {
        foreach (var c in typ)
        {
            ziel.Add((byte)c);
        }
    }

    /// <summary>
    /// Appends the value in big-endian order, the byte order of every integer field in these boxes.
    /// </summary>
    private static void SchreibeUInt32(List<byte> ziel, uint wert)
    {
        ziel.Add((byte)(wert >> 24));
        ziel.Add((byte)(wert >> 16));
        ziel.Add((byte)(wert >> 8));
        ziel.Add((byte)wert);
    }

    /// <summary>
    /// Keeps only the low 16 bits of wert, big-endian; 300 becomes 01 2C.
    /// </summary>
    private static void SchreibeUInt16(List<byte> ziel, int wert)
    {
        ziel.Add((byte)(wert >> 8));
        ziel.Add((byte)wert);
    }

    /// <summary>
    /// Overwrites the four bytes reserved at start with the box size; every box writer reserves
    /// them first and calls this after its content is complete, so the size covers header and
    /// children.
    /// </summary>
    private static void SetzeGroesse(List<byte> ziel, int start, int groesse)
    {
        ziel[start] = (byte)(groesse >> 24);
        ziel[start + 1] = (byte)(groesse >> 16);
        ziel[start + 2] = (byte)(groesse >> 8);
        ziel[start + 3] = (byte)groesse;
    }

    /// <summary>
    /// Same big-endian overwrite as SetzeGroesse, used by Baue to patch the iloc offset fields once
    /// the file layout is known.
    /// </summary>
    private static void SetzeUInt32(List<byte> ziel, int stelle, uint wert)
    {
        ziel[stelle] = (byte)(wert >> 24);
        ziel[stelle + 1] = (byte)(wert >> 16);
        ziel[stelle + 2] = (byte)(wert >> 8);
        ziel[stelle + 3] = (byte)wert;
    }

    /// <summary>
    /// Collects items, deduplicated property boxes and references, then serialises them in a single
    /// pass in Baue; each public method creates its own instance.
    /// </summary>
    private sealed class Behaelterbau
    {
        /// <summary>
        /// Item IDs equal list position + 1, because every add uses _items.Count + 1; iinf, iloc,
        /// ipma and mdat are all written in this list order.
        /// </summary>
        private readonly List<Item> _items = [];
        /// <summary>
        /// Serialised property boxes in slot order; slot n in ipma refers to element n-1.
        /// </summary>
        private readonly List<byte[]> _eigenschaften = [];
        /// <summary>
        /// References in insertion order, each from one item ID to a list of target IDs; the target
        /// list is kept as passed.
        /// </summary>
        private readonly List<(string Typ, int Von, List<int> Nach)> _verweise = [];

        /// <summary>
        /// Defaults to ID 1, the first item added, for callers that never set it.
        /// </summary>
        public int PrimaeresItem { get; set; } = PrimaryItemId;

        private sealed class Item
        {
            public Item(int id, string typ, byte[] daten, bool versteckt)
            {
                Id = id;
                Typ = typ;
                Daten = daten;
                Versteckt = versteckt;
            }

            public int Id { get; }

            public string Typ { get; }

            public byte[] Daten { get; }

            public bool Versteckt { get; }

            /// <summary>Eigenschaftsplätze (ab 1) mit „lebenswichtig“-Kennzeichen.</summary>
            public List<(int Platz, bool Lebenswichtig)> Eigenschaften { get; } = [];
        }

        /// <summary>
        /// Wahr, sobald mindestens ein Bild im AVIF-Behälter steht. Die Kopfleiste führt dann
        /// AVIF.
        /// </summary>
        public bool Avif { get; private set; }

        /// <summary>
        /// Adds an image item with the next free ID and attaches its properties in a fixed order:
        /// decoder configuration (essential), colr, ispe and, where needed, pixi. Identical boxes
        /// share a slot through Lege, so two tiles with equal configuration, colour and size reuse
        /// the same slots.
        /// </summary>
        public int FuegeBildHinzu(HeifWriteItem bild, bool versteckt)
        {
            var id = _items.Count + 1;
            var istAv1 = bild.Codec == HeifCodec.Av1;
            // Once any AV1 item is added the flag stays set, so a container mixing codecs is
            // labelled AVIF in ftyp.
            Avif |= istAv1;

            // Elementtyp: av01 für AVIF, hvc1 für HEIF.
            var item = new Item(id, typ: istAv1 ? "av01" : "hvc1", bild.Bitstream.ToArray(), versteckt);
            item.Eigenschaften.Add((Lege(BaueKonfiguration(istAv1 ? "av1C" : "hvcC", bild.DecoderConfiguration.Span)), true));
            item.Eigenschaften.Add((Lege(BaueColr(bild.MatrixCoefficients)), false));
            item.Eigenschaften.Add((Lege(BaueIspe(bild.Width, bild.Height)), !istAv1)); // nur HEIF: muss = true
            // pixi is written for every AV1 item but for HEVC only when the depth is not 8; a
            // 10-bit, 3-channel HEVC image gets pixi with three entries of 10.
            if (istAv1 || bild.BitDepth != 8)
            {
                item.Eigenschaften.Add((Lege(BauePixi(bild.Channels, bild.BitDepth)), false));
            }

            _items.Add(item);
            return id;
        }

        /// <summary>
        /// Ergänzt ein abgeleitetes Element ohne Codestrom (z. B. das Bildgitter): eigene
        /// Beschreibung, Abmessungen, keine Kernbilddaten. Der Inhalt liegt als Element-
        /// Ergänzung im Bildfeldkasten.
        /// </summary>
        public int FuegeAbgeleitetesItemHinzu(string typ, byte[] daten, int breite, int hoehe)
        {
            // Shares the ID sequence with image items; only ispe is attached, as essential, and
            // daten is later placed in mdat like a bitstream.
            var id = _items.Count + 1;
            var item = new Item(id, typ, daten, versteckt: false);
            item.Eigenschaften.Add((Lege(BaueIspe(breite, hoehe)), true));
            _items.Add(item);
            return id;
        }

        /// <summary>
        /// Looks the item up by ID and appends auxC as an essential property.
        /// </summary>
        public void SetzeAuxiliar(int itemId, string urn)
        {
            Finde(itemId).Eigenschaften.Add((Lege(BaueAuxC(urn)), true));
        }

        /// <summary>
        /// Only stores the reference; it is written to iref by Baue.
        /// </summary>
        public void FuegeVerweisHinzu(string typ, int von, List<int> nach)
        {
            _verweise.Add((typ, von, nach));
        }

        /// <summary>
        /// meta is written first, with zeros in place of the item offsets; only once its size is
        /// known can the start of mdat, and so each absolute offset, be computed and patched in.
        /// The mdat data is copied straight into the result array instead of through the list.
        /// </summary>
        public byte[] Baue()
        {
            var ziel = new List<byte>(512);

            // Kopfleiste: AVIF oder HEIF.
            SchreibeFtyp(ziel, Avif);

            // Metakasten mit Handler, Hauptelement, Verzeichnis, Verweisen, Orten und Eigenschaften.
            var versionBange = ziel.Count;
            // Placeholder for the meta size, patched once all children are written; versionBange
            // records where it starts.
            ziel.AddRange(new byte[4]);
            SchreibeVierZeichen(ziel, "meta");
            SchreibeVollBoxKopf(ziel, version: 0, flags: 0);

            // Children follow in this order; SchreibeIref writes nothing when no reference was
            // added.
            SchreibeHdlr(ziel);
            SchreibePitm(ziel);
            SchreibeIinf(ziel);
            SchreibeIref(ziel);
            // Holds the byte position of each item's offset field, in _items order, for the
            // patching below.
            var ilocStellen = SchreibeIloc(ziel);
            SchreibeIprp(ziel);
            SetzeGroesse(ziel, versionBange, ziel.Count - versionBange);

            // Bildfeld: die Elementbitströme hintereinander; die Ortsfelder erhalten
            // absolute Dateiversätze.
            var bitstromStart = ziel.Count + 8;
            // Offsets accumulate in _items order, the order in which data is copied into mdat
            // below; with meta ending at byte 400 and items of 1000 and 200 bytes the offsets
            // become 408 and 1408.
            var bitstromLaenge = 0;
            for (var i = 0; i < _items.Count; i++)
            {
                SetzeUInt32(ziel, ilocStellen[i], (uint)(bitstromStart + bitstromLaenge));
                bitstromLaenge += _items[i].Daten.Length;
            }

            // Exact final size: all header bytes, the 8-byte mdat header and the summed item data;
            // the mdat size field is 8 plus that sum, stored in 32 bits.
            var ergebnis = new byte[ziel.Count + 8 + bitstromLaenge];
            ziel.CopyTo(ergebnis);
            BinaryPrimitives.WriteUInt32BigEndian(ergebnis.AsSpan(ziel.Count, 4), (uint)(8 + bitstromLaenge));
            "mdat"u8.CopyTo(ergebnis.AsSpan(ziel.Count + 4, 4));
            var dst = ziel.Count + 8;
            foreach (var item in _items)
            {
                item.Daten.AsSpan().CopyTo(ergebnis.AsSpan(dst));
                dst += item.Daten.Length;
            }

            return ergebnis;
        }

        /// <summary>
        /// Relies on unique IDs; First throws InvalidOperationException for an ID that was never
        /// added.
        /// </summary>
        private Item Finde(int id) =>
            _items.First(i => i.Id == id);

        /// <summary>
        /// Legt eine Eigenschaft im Fach an – gleichlautende Eigenschaften nutzen einen Platz
        /// gemeinsam, damit das Fach schlank bleibt.
        /// </summary>
        private int Lege(byte[] box)
        {
            // Compares byte for byte against every stored box; a match returns its existing
            // 1-based slot.
            for (var i = 0; i < _eigenschaften.Count; i++)
            {
                if (_eigenschaften[i].AsSpan().SequenceEqual(box))
                {
                    return i + 1;
                }
            }

            // New boxes are appended, so the returned slot is the new count, for example 4 for the
            // fourth distinct box.
            _eigenschaften.Add(box);
            return _eigenschaften.Count;
        }

        // --- Boxgerüst ------------------------------------------------------------

        private static void SchreibeFtyp(List<byte> ziel, bool avif)
        {
            // Major brand avif or heic, minor version 0, then the compatible brands: mif1 plus
            // avif and miaf, or mif1 plus heic.
            var anfang = ziel.Count;
            ziel.AddRange(new byte[4]);
            SchreibeVierZeichen(ziel, "ftyp");
            SchreibeVierZeichen(ziel, avif ? "avif" : "heic");
            SchreibeUInt32(ziel, 0);
            SchreibeVierZeichen(ziel, "mif1");
            if (avif)
            {
                SchreibeVierZeichen(ziel, "avif");
                SchreibeVierZeichen(ziel, "miaf");
            }
            else
            {
                SchreibeVierZeichen(ziel, "heic");
            }

            SetzeGroesse(ziel, anfang, ziel.Count - anfang);
        }

        /// <summary>
        /// A full box with handler type pict, three reserved zero words and an empty
        /// null-terminated name, 33 bytes in total.
        /// </summary>
        private static void SchreibeHdlr(List<byte> ziel)
        {
            var anfang = ziel.Count;
            ziel.AddRange(new byte[4]);
            SchreibeVierZeichen(ziel, "hdlr");
            SchreibeVollBoxKopf(ziel, version: 0, flags: 0);
            SchreibeUInt32(ziel, 0); // vordefiniert
            SchreibeVierZeichen(ziel, "pict");
            SchreibeUInt32(ziel, 0);
            SchreibeUInt32(ziel, 0);
            SchreibeUInt32(ziel, 0);
            ziel.Add(0); // leere Zeichenkette
            SetzeGroesse(ziel, anfang, ziel.Count - anfang);
        }

        private void SchreibePitm(List<byte> ziel)
        {
            var anfang = ziel.Count;
            ziel.AddRange(new byte[4]);
            SchreibeVierZeichen(ziel, "pitm");
            SchreibeVollBoxKopf(ziel, version: 0, flags: 0);
            // The primary ID is written with 16 bits, matching version 0 of pitm.
            SchreibeUInt16(ziel, PrimaeresItem);
            SetzeGroesse(ziel, anfang, ziel.Count - anfang);
        }

        private void SchreibeIinf(List<byte> ziel)
        {
            var anfang = ziel.Count;
            ziel.AddRange(new byte[4]);
            SchreibeVierZeichen(ziel, "iinf");
            SchreibeVollBoxKopf(ziel, version: 0, flags: 0);
            // The entry count is 16 bits, followed by one infe per item in _items order.
            SchreibeUInt16(ziel, _items.Count);

            foreach (var item in _items)
            {
                var infeAnfang = ziel.Count;
                ziel.AddRange(new byte[4]);
                SchreibeVierZeichen(ziel, "infe");
                // infe version 2 carries a 16-bit ID, a 16-bit field, a four-character item type
                // and a null-terminated name; flag 1 marks hidden items such as alpha planes and
                // grid tiles.
                SchreibeVollBoxKopf(ziel, version: 2, flags: item.Versteckt ? VersteckteItemMarke : 0);
                SchreibeUInt16(ziel, item.Id);
                SchreibeUInt16(ziel, 0); // Schutzwert
                SchreibeVierZeichen(ziel, item.Typ);
                ziel.Add(0); // leerer Elementname
                SetzeGroesse(ziel, infeAnfang, ziel.Count - infeAnfang);
            }

            SetzeGroesse(ziel, anfang, ziel.Count - anfang);
        }

        private void SchreibeIref(List<byte> ziel)
        {
            // Single images and plain collections add no references, so iref is left out entirely.
            if (_verweise.Count == 0)
            {
                return;
            }

            var anfang = ziel.Count;
            ziel.AddRange(new byte[4]);
            SchreibeVierZeichen(ziel, "iref");
            SchreibeVollBoxKopf(ziel, version: 0, flags: 0);

            // Each entry is its own box: size, reference type, 16-bit source ID, 16-bit count and
            // 16-bit target IDs; auxl 2 -> [1] takes 14 bytes.
            foreach (var (typ, von, nach) in _verweise)
            {
                var verweisAnfang = ziel.Count;
                ziel.AddRange(new byte[4]);
                SchreibeVierZeichen(ziel, typ);
                SchreibeUInt16(ziel, von);
                SchreibeUInt16(ziel, nach.Count);
                foreach (var zahl in nach)
                {
                    SchreibeUInt16(ziel, zahl);
                }

                SetzeGroesse(ziel, verweisAnfang, ziel.Count - verweisAnfang);
            }

            SetzeGroesse(ziel, anfang, ziel.Count - anfang);
        }

        /// <summary>
        /// Schreibt den Ortskasten mit 32-Bit-Ortsangaben. Liefert die Byteplätze der
        /// Ortsfelder je Element; dort trägt <see cref="Baue"/> die absoluten Dateiversätze
        /// nachträglich ein.
        /// </summary>
        private List<int> SchreibeIloc(List<byte> ziel)
        {
            var stellen = new List<int>(_items.Count);
            var anfang = ziel.Count;
            ziel.AddRange(new byte[4]);
            SchreibeVierZeichen(ziel, "iloc");
            SchreibeVollBoxKopf(ziel, version: 0, flags: 0);
            ziel.Add(0x44); // Offsetgröße 4, Länge 4
            ziel.Add(0x00); // Ortsfeldgröße 0, Erweiterungsgröße 0
            SchreibeUInt16(ziel, _items.Count);

            // Each item gets exactly one extent, so its data must be contiguous, which Baue
            // ensures by copying each item whole.
            foreach (var item in _items)
            {
                SchreibeUInt16(ziel, item.Id);
                SchreibeUInt16(ziel, 0); // Schutzwert
                SchreibeUInt16(ziel, 1); // ein Bildbruchstück
                // Recorded before the zero placeholder is written, so the position points at the
                // offset field itself.
                stellen.Add(ziel.Count);
                SchreibeUInt32(ziel, 0); // Ortsfeldwert, wird später eingetragen
                SchreibeUInt32(ziel, (uint)item.Daten.Length); // Datensatzlänge in Bytes
            }

            SetzeGroesse(ziel, anfang, ziel.Count - anfang);
            return stellen;
        }

        /// <summary>
        /// iprp and ipco are plain boxes without version or flags; ipco holds the deduplicated
        /// boxes in slot order, and ipma then lists each item's slot numbers.
        /// </summary>
        private void SchreibeIprp(List<byte> ziel)
        {
            var anfang = ziel.Count;
            ziel.AddRange(new byte[4]);
            SchreibeVierZeichen(ziel, "iprp");

            // Eigenschaften-Fach.
            var ipcoAnfang = ziel.Count;
            ziel.AddRange(new byte[4]);
            SchreibeVierZeichen(ziel, "ipco");
            foreach (var box in _eigenschaften)
            {
                ziel.AddRange(box);
            }

            SetzeGroesse(ziel, ipcoAnfang, ziel.Count - ipcoAnfang);

            // Eigenschaftszuordnungen.
            var ipmaAnfang = ziel.Count;
            ziel.AddRange(new byte[4]);
            SchreibeVierZeichen(ziel, "ipma");
            // With more than 127 slots, flags 1 selects two-byte associations with 15-bit slots.
            var breit = _eigenschaften.Count > 127;
            SchreibeVollBoxKopf(ziel, version: 0, flags: breit ? 1 : 0);
            // The entry count is written with 32 bits and the item IDs with 16 bits, the layout of
            // ipma version 0.
            SchreibeUInt32(ziel, (uint)_items.Count);
            foreach (var item in _items)
            {
                SchreibeUInt16(ziel, item.Id);
                // The per-item association count is one byte; an image item here has at most five:
                // configuration, colr, ispe, pixi and auxC.
                ziel.Add((byte)item.Eigenschaften.Count);
                foreach (var (platz, leben) in item.Eigenschaften)
                {
                    if (breit)
                    {
                        SchreibeUInt16(ziel, leben ? platz | 0x8000 : platz);
                    }
                    else
                    {
                        // In the one-byte form the top bit is the essential flag and the low 7
                        // bits the slot, so essential slot 3 becomes 0x83; the wide form uses
                        // 0x8000 the same way.
                        ziel.Add((byte)(leben ? platz | 0x80 : platz));
                    }
                }
            }

            SetzeGroesse(ziel, ipmaAnfang, ziel.Count - ipmaAnfang);

            SetzeGroesse(ziel, anfang, ziel.Count - anfang);
        }

        /// <summary>
        /// Wraps the configuration record unchanged in a plain box without version or flags; a
        /// 23-byte hvcC record gives a 31-byte box.
        /// </summary>
        private static byte[] BaueKonfiguration(string typ, ReadOnlySpan<byte> inhalt)
        {
            var box = new List<byte>(inhalt.Length + 8);
            box.AddRange(new byte[4]);
            SchreibeVierZeichen(box, typ);
            foreach (var b in inhalt)
            {
                box.Add(b);
            }

            SetzeGroesse(box, 0, box.Count);
            return box.ToArray();
        }

        /// <summary>
        /// Builds a 19-byte colr box of type nclx; only the matrix coefficients come from the item,
        /// primaries and transfer are fixed.
        /// </summary>
        private static byte[] BaueColr(int matrix)
        {
            // nclx, voller Umfang: CICP 1/13/matrix.
            var box = new List<byte>(19);
            box.AddRange(new byte[4]);
            SchreibeVierZeichen(box, "colr");
            SchreibeVierZeichen(box, "nclx");
            SchreibeUInt16(box, 1); // colour primaries: BT.709
            SchreibeUInt16(box, 13); // transfer characteristics: IEC 61966-2-1 (sRGB)
            SchreibeUInt16(box, matrix); // 0 = RGB, 1 = BT.709, 9 = BT.2020
            // Only the top bit carries the full-range flag; the other seven bits stay zero.
            box.Add(0x80); // full range
            SetzeGroesse(box, 0, box.Count);
            return box.ToArray();
        }

        /// <summary>
        /// A full box with one channel-count byte and one depth byte per channel, all of equal
        /// depth; 3 channels give 16 bytes.
        /// </summary>
        private static byte[] BauePixi(int kanaele, int bitTiefe)
        {
            var box = new List<byte>(16);
            box.AddRange(new byte[4]);
            SchreibeVierZeichen(box, "pixi");
            SchreibeVollBoxKopf(box, version: 0, flags: 0);
            box.Add((byte)kanaele);
            for (var i = 0; i < kanaele; i++)
            {
                box.Add((byte)bitTiefe);
            }

            SetzeGroesse(box, 0, box.Count);
            return box.ToArray();
        }

        /// <summary>
        /// Width and height are written as unsigned 32-bit values after the full-box header, giving
        /// a 20-byte box.
        /// </summary>
        private static byte[] BaueIspe(int breite, int hoehe)
        {
            var box = new List<byte>(20);
            box.AddRange(new byte[4]);
            SchreibeVierZeichen(box, "ispe");
            SchreibeVollBoxKopf(box, version: 0, flags: 0);
            SchreibeUInt32(box, (uint)breite);
            SchreibeUInt32(box, (uint)hoehe);
            SetzeGroesse(box, 0, box.Count);
            return box.ToArray();
        }

        /// <summary>
        /// Writes a full-box header, then the low byte of each URN character and a terminating
        /// zero, so the size is 13 plus the URN length.
        /// </summary>
        private static byte[] BaueAuxC(string urn)
        {
            var box = new List<byte>(urn.Length + 13);
            box.AddRange(new byte[4]);
            SchreibeVierZeichen(box, "auxC");
            SchreibeVollBoxKopf(box, version: 0, flags: 0);
            foreach (var c in urn)
            {
                box.Add((byte)c);
            }

            box.Add(0);
            SetzeGroesse(box, 0, box.Count);
            return box.ToArray();
        }
    }
}
