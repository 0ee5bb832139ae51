/*
 * Reads a UDIF disk image, whose last 512 bytes hold a koly header, and rebuilds the raw disk from
 * the chunk tables stored as base64 inside its XML property list. LiesUdif checks the trailer,
 * locates the XML and the sector count, and allocates the whole disk buffer. BlkxTabellen extracts
 * the mish tables, and LiesTabelle copies or decompresses each chunk into that buffer. List and
 * Extract rebuild the image on each call, then choose the HFS+ or APFS reader by what
 * ApplePartitionen finds.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Xml;

namespace Wellavik.PDFTools.Archives.Apple;

/// <summary>
/// Liest Apple-Scheibenabbilder (.dmg im UDIF-Format): der 512-Byte-Kopf <c>koly</c> am Dateiende nennt
/// die XML-Eigenschaftsliste, deren <c>blkx</c>-Tabellen (<c>mish</c>) die Stuecke des Abbilds
/// beschreiben (null, roh, ADC, zlib, bzip2, LZFSE, LZMA). Das zusammengesetzte Abbild wird dann als
/// HFS+ oder APFS gelesen.
/// </summary>
internal static class AppleDiskImage
{
    private const int KolyLaenge = 512;
    private const int Sektor = 512;
    /// <summary>
    /// Caps the rebuilt disk at 2^30 bytes, since the whole image is held in one byte array; a
    /// larger sector count is refused before anything is allocated.
    /// </summary>
    private const long HoechsteGroesse = 1L << 30;

    /// <summary>Ob die Bytes mit einem UDIF-Kopf <c>koly</c> enden.</summary>
    public static bool IstAppleAbbild(ReadOnlySpan<byte> daten)
        => daten.Length >= KolyLaenge && daten.Slice(daten.Length - KolyLaenge, 4).SequenceEqual("koly"u8);

    /// <summary>Die Eintraege des Dateisystems im Abbild.</summary>
    public static IReadOnlyList<ArchiveEntry> List(ReadOnlyMemory<byte> daten)
    {
        byte[] roh = LiesUdif(daten.Span).Rohdaten;
        return Art(roh) == AppleDateisystemArt.HfsPlus ? HfsPlusVolume.Liste(roh) : ApfsContainer.Liste(roh);
    }

    /// <summary>Der Inhalt des Eintrags; null, wenn es ihn nicht gibt oder er ein Ordner ist.</summary>
    public static byte[]? Extract(ReadOnlyMemory<byte> daten, string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        byte[] roh = LiesUdif(daten.Span).Rohdaten;
        bool hfs = Art(roh) == AppleDateisystemArt.HfsPlus;
        var eintraege = hfs ? HfsPlusVolume.Liste(roh) : ApfsContainer.Liste(roh);
        // Returns null unless a non-directory entry with exactly this ordinal name exists, so Hole
        // is only called for a listed file.
        if (!eintraege.Any(e => !e.IsDirectory && string.Equals(e.Name, name, StringComparison.Ordinal)))
        {
            return null;
        }
        return hfs ? HfsPlusVolume.Hole(roh, name) : ApfsContainer.Hole(roh, name);
    }

    private static AppleDateisystemArt Art(byte[] roh)
    {
        var funde = ApplePartitionen.Finde(roh);
        if (funde.Count == 0)
        {
            throw new InvalidDataException("Im Abbild wurde weder HFS+ noch APFS gefunden.");
        }
        // If both kinds are found, HFS+ wins; APFS is chosen only when no find is HFS+. An image
        // with no recognised file system is rejected with InvalidDataException.
        return funde.Any(f => f.Art == AppleDateisystemArt.HfsPlus) ? AppleDateisystemArt.HfsPlus : AppleDateisystemArt.Apfs;
    }

    /// <summary>Setzt das Abbild aus den Stuecken der blkx-Tabellen zusammen.</summary>
    internal static UdifAbbild LiesUdif(ReadOnlySpan<byte> daten)
    {
        if (!IstAppleAbbild(daten))
        {
            throw new InvalidDataException("Das ist kein UDIF-Abbild (der Kopf 'koly' am Dateiende fehlt).");
        }
        // The trailer is read big-endian at fixed offsets: the value at 24 is added to every
        // chunk's source offset, 216 and 224 locate the XML, and 492 gives the sector count that
        // sizes the output.
        ReadOnlySpan<byte> koly = daten[^KolyLaenge..];
        long datenzweig = (long)BinaryPrimitives.ReadUInt64BigEndian(koly.Slice(24));
        long xmlStelle = (long)BinaryPrimitives.ReadUInt64BigEndian(koly.Slice(216));
        long xmlLaenge = (long)BinaryPrimitives.ReadUInt64BigEndian(koly.Slice(224));
        long sektoren = (long)BinaryPrimitives.ReadUInt64BigEndian(koly.Slice(492));
        if (xmlStelle < 0 || xmlLaenge <= 0 || xmlStelle + xmlLaenge > daten.Length)
        {
            throw new InvalidDataException("Die Eigenschaftsliste des UDIF-Abbilds liegt ausserhalb der Datei.");
        }
        // Example: 2,097,152 sectors times 512 is exactly 2^30 and still passes; one more sector
        // is refused.
        if (sektoren < 0 || sektoren * Sektor > HoechsteGroesse)
        {
            throw new NotSupportedException($"Das Abbild ist mit {sektoren} Sektoren groesser als die hier gelesenen {HoechsteGroesse} Bytes.");
        }
        // Sectors that no copied chunk covers stay zero in this buffer.
        var roh = new byte[sektoren * Sektor];
        var arten = new HashSet<UdifBlockArt>();
        foreach (byte[] mish in BlkxTabellen(daten.Slice((int)xmlStelle, (int)xmlLaenge)))
        {
            LiesTabelle(daten, datenzweig, mish, roh, arten);
        }
        return new UdifAbbild(roh, sektoren, arten);
    }

    private static IEnumerable<byte[]> BlkxTabellen(ReadOnlySpan<byte> xml)
    {
        // The XML is loaded with no resolver and with DTDs ignored, so loading fetches no external
        // resource.
        var dokument = new XmlDocument { XmlResolver = null };
        using (var strom = new MemoryStream(xml.ToArray()))
        using (var leser = XmlReader.Create(strom, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
        {
            dokument.Load(leser);
        }
        var tabellen = new List<byte[]>();
        // Any key element whose text is blkx and whose next sibling element is an array is used,
        // wherever it sits in the plist.
        foreach (XmlElement schluessel in dokument.GetElementsByTagName("key").OfType<XmlElement>())
        {
            if (schluessel.InnerText != "blkx" || NaechstesElement(schluessel) is not { LocalName: "array" } liste)
            {
                continue;
            }
            foreach (XmlElement eintrag in liste.ChildNodes.OfType<XmlElement>())
            {
                // Within each array entry, the element after a key named Data must be a data
                // element; its text is base64-decoded once all whitespace is removed.
                foreach (XmlElement k in eintrag.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "key" && e.InnerText == "Data"))
                {
                    if (NaechstesElement(k) is { LocalName: "data" } wert)
                    {
                        tabellen.Add(Convert.FromBase64String(string.Concat(wert.InnerText.Where(c => !char.IsWhiteSpace(c)))));
                    }
                }
            }
        }
        return tabellen;
    }

    private static XmlElement? NaechstesElement(XmlNode knoten)
    {
        for (XmlNode? n = knoten.NextSibling; n is not null; n = n.NextSibling)
        {
            if (n is XmlElement e)
            {
                return e;
            }
        }
        return null;
    }

    private static void LiesTabelle(ReadOnlySpan<byte> daten, long datenzweig, byte[] mish, byte[] roh, HashSet<UdifBlockArt> arten)
    {
        // Chunk entries start at byte 204 and are 40 bytes each, so a shorter table cannot hold
        // even the header.
        if (mish.Length < 204 || !mish.AsSpan(0, 4).SequenceEqual("mish"u8))
        {
            throw new InvalidDataException("Eine blkx-Tabelle des Abbilds beginnt nicht mit 'mish'.");
        }
        // The table's first sector shifts every chunk's sector number, its data offset shifts
        // every chunk's source offset, and the count at 200 gives how many entries follow.
        long ersterSektor = (long)BinaryPrimitives.ReadUInt64BigEndian(mish.AsSpan(8));
        long datenStelle = (long)BinaryPrimitives.ReadUInt64BigEndian(mish.AsSpan(24));
        uint stuecke = BinaryPrimitives.ReadUInt32BigEndian(mish.AsSpan(200));
        for (uint i = 0; i < stuecke; i++)
        {
            int p = 204 + (int)i * 40;
            if (p + 40 > mish.Length)
            {
                throw new InvalidDataException("Eine blkx-Tabelle ist kuerzer als ihre Stueckzahl.");
            }
            ReadOnlySpan<byte> stueck = mish.AsSpan(p, 40);
            uint art = BinaryPrimitives.ReadUInt32BigEndian(stueck);
            // Example: with a first sector of 100, a chunk at sector 8 spanning 4 sectors fills
            // output bytes 55,296 to 57,343.
            long sektor = ersterSektor + (long)BinaryPrimitives.ReadUInt64BigEndian(stueck.Slice(8));
            long anzahl = (long)BinaryPrimitives.ReadUInt64BigEndian(stueck.Slice(16));
            long quelle = datenzweig + datenStelle + (long)BinaryPrimitives.ReadUInt64BigEndian(stueck.Slice(24));
            long gepackt = (long)BinaryPrimitives.ReadUInt64BigEndian(stueck.Slice(32));
            // An entry of kind 0xFFFFFFFF ends the table, and no entry after it is read.
            if (art == 0xFFFFFFFF)
            {
                break;
            }
            if (art == 0x7FFFFFFE)
            {
                continue; // Kommentar
            }
            long ziel = sektor * Sektor;
            long laenge = anzahl * Sektor;
            // The output range is checked before the kind, so even zero-fill chunks must lie
            // within the sector count.
            if (ziel < 0 || laenge < 0 || ziel + laenge > roh.Length)
            {
                throw new InvalidDataException("Ein Stueck des Abbilds liegt ausserhalb seiner Sektorzahl.");
            }
            // Kinds 0 and 2 carry no data and are only recorded, because the buffer is already
            // zero.
            if (art is 0 or 2)
            {
                arten.Add(art == 0 ? UdifBlockArt.Null : UdifBlockArt.Frei);
                continue; // bleibt null
            }
            if (quelle < 0 || gepackt < 0 || quelle + gepackt > daten.Length)
            {
                throw new InvalidDataException("Ein Stueck des Abbilds reicht ueber das Dateiende hinaus.");
            }
            ReadOnlySpan<byte> ein = daten.Slice((int)quelle, (int)gepackt);
            // Each decoder receives the expected unpacked size. LZFSE always throws, and kind
            // 0x80000008 is decoded only when the input starts with the six-byte signature tested
            // in the switch; otherwise it reaches the NotSupportedException.
            int soll = (int)laenge;
            (UdifBlockArt blockArt, byte[] aus) = art switch
            {
                1 => (UdifBlockArt.Roh, ein.ToArray()),
                0x80000004 => (UdifBlockArt.Adc, AdcDecoder.Decode(ein, soll)),
                0x80000005 => (UdifBlockArt.Zlib, Zlib(ein, soll)),
                0x80000006 => (UdifBlockArt.Bzip2, Bzip2Decoder.Decode(ein, soll)),
                0x80000007 => (UdifBlockArt.Lzfse, LzfseDecoder.Decode(ein, soll)),
                0x80000008 when ein.StartsWith((ReadOnlySpan<byte>)[0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00])
                    => (UdifBlockArt.Lzma, XzDecoder.Decode(ein, soll)),
                _ => throw new NotSupportedException($"Das Abbild nutzt die Stueckart 0x{art:X8}, die hier nicht entpackt wird."),
            };
            // Output longer than the chunk is cut to its sector length, and shorter output leaves
            // the rest of the range zero.
            arten.Add(blockArt);
            aus.AsSpan(0, Math.Min(aus.Length, soll)).CopyTo(roh.AsSpan((int)ziel));
        }
    }

    private static byte[] Zlib(ReadOnlySpan<byte> ein, int soll)
    {
        using var quelle = new MemoryStream(ein.ToArray(), writable: false);
        using var z = new ZLibStream(quelle, CompressionMode.Decompress);
        var aus = new byte[soll];
        int gelesen = 0;
        // Reads until the expected size is reached or the stream ends; a short stream leaves the
        // tail of the returned array zero.
        while (gelesen < soll)
        {
            int n = z.Read(aus, gelesen, soll - gelesen);
            if (n == 0)
            {
                break;
            }
            gelesen += n;
        }
        return aus;
    }
}
