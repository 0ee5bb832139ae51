/*
 * Reads cpio archives from memory in four header variants. The signature at offset 0 fixes the
 * format. `Lies` then walks the archive header by header, hands each header to the parser for its
 * variant and stops at the `TRAILER!!!` entry. Only after that does it link hardlink groups.
 * `List` turns the parsed entries into `ArchiveEntry` records, and `Extract` returns the bytes of
 * the first entry whose name matches. Both calls parse the whole archive again, and nothing is
 * kept between calls. A truncated archive, a bad signature, mixed header forms, a malformed number
 * field or a wrong crc sum throws `InvalidDataException`.
 */
using System.Globalization;
using System.Text;

namespace Wellavik.PDFTools.Archives.Legacy;

/// <summary>Liest newc-, crc-, odc- und binaere cpio-Archive.</summary>
/// <remarks>
///     cpio ist unter anderem das Format des Linux-Initramfs. Diese Klasse listet Eintraege
///     und gibt ihren Inhalt zurueck; Schreiben wird nicht unterstuetzt.
/// </remarks>
public static class CpioReader
{
    /// <summary>
    /// The type sits in the upper four mode bits: 0x8000 is a regular file, 0x4000 a directory and
    /// 0xA000 a symlink.
    /// </summary>
    private const int TypMaske = 0xF000, TypRegulaer = 0x8000, TypVerzeichnis = 0x4000, TypSymlink = 0xA000;
    private const string Schlussname = "TRAILER!!!";

    /// <summary>Erkennt die cpio-Spielart eines Kopfes — <c>null</c> bei anderen Bytes.</summary>
    public static CpioFormat? ErkenneFormat(ReadOnlySpan<byte> bytes)
    {
        // The three ASCII magics need six bytes, but the binary magic needs only two, so input
        // shorter than six bytes can still be detected as binary.
        if (bytes.Length >= 6)
        {
            if (bytes.Slice(0, 6).SequenceEqual("070701"u8)) return CpioFormat.NewAscii;
            if (bytes.Slice(0, 6).SequenceEqual("070702"u8)) return CpioFormat.NewCrc;
            if (bytes.Slice(0, 6).SequenceEqual("070707"u8)) return CpioFormat.OldAscii;
        }
        // Both byte orders of the 16-bit magic are accepted; `LiesBinaer` later reads the byte
        // order of all fields from which byte comes first.
        if (bytes.Length >= 2 && ((bytes[0] == 0xC7 && bytes[1] == 0x71) || (bytes[0] == 0x71 && bytes[1] == 0xC7)))
        {
            return CpioFormat.Binary;
        }
        return null;
    }

    /// <summary>Listet alle Eintraege eines cpio-Archivs.</summary>
    public static IReadOnlyList<ArchiveEntry> List(ReadOnlyMemory<byte> daten)
    {
        List<ArchiveEntry> liste = new List<ArchiveEntry>();
        foreach (Eintrag e in Lies(daten.Span))
        {
            // For example, mode 0x81A4 gives type 0x8000 (regular) and permission bits 0x1A4,
            // which is octal 644.
            int typ = e.Mode & TypMaske;
            bool istLink = typ == TypSymlink;
            // A symlink's data is its target path, so its size is reported as 0 and the decoded
            // bytes become the link target. Other entries take the target from `HardlinkZiel`. Uid
            // and gid are clamped because hex fields can reach `uint.MaxValue`.
            liste.Add(new ArchiveEntry(e.Name, istLink ? 0 : e.Daten.Length,
                DateTimeOffset.FromUnixTimeSeconds(e.Mtime),
                typ == TypVerzeichnis, e.Daten.Length, null, false, null, "Store",
                null, (UnixFileMode)(e.Mode & 0xFFF), null, null,
                (int)Math.Min(e.Uid, int.MaxValue), (int)Math.Min(e.Gid, int.MaxValue),
                istLink ? Encoding.UTF8.GetString(e.Daten) : e.HardlinkZiel, istLink));
        }
        return liste;
    }

    /// <summary>Gibt den Inhalt eines Eintrags zurueck — <c>null</c>, wenn er fehlt.</summary>
    /// <exception cref="NotSupportedException">Geraeteknoten, FIFO und Socket haben keinen Inhalt.</exception>
    public static byte[]? Extract(ReadOnlyMemory<byte> daten, string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        foreach (Eintrag eintrag in Lies(daten.Span))
        {
            // The comparison is exact and ordinal, and the first match wins, so a later entry with
            // the same name cannot be extracted.
            if (eintrag.Name != name) continue;
            int typ = eintrag.Mode & TypMaske;
            // A mode with no type bits is handled like plain data rather than rejected.
            if (typ is not (TypRegulaer or TypVerzeichnis or TypSymlink or 0))
            {
                // Shifting by 12 keeps only the type nibble, so a character device with type
                // 0x2000 is reported as "Typ 02".
                throw new NotSupportedException($"Der cpio-Eintrag \"{name}\" ist eine Geraetedatei, ein FIFO oder ein Socket (Typ 0{Convert.ToString(typ >> 12, 8)}) — so etwas hat keinen extrahierbaren Inhalt.");
            }
            return eintrag.Daten;
        }
        return null;
    }

    private sealed class Eintrag
    {
        public required string Name { get; init; }
        /// <summary>
        /// This property stays settable because merging hardlinks hands the carrier's array to
        /// linked entries that are empty.
        /// </summary>
        public required byte[] Daten { get; set; }
        public required int Mode { get; init; }
        public required long Mtime { get; init; }
        public required long Uid { get; init; }
        public required long Gid { get; init; }
        public required long Nlink { get; init; }
        /// <summary>
        /// newc packs major and minor as (major &lt;&lt; 32) | minor, while odc and binary store
        /// the raw dev field here.
        /// </summary>
        public required long Geraet { get; init; }
        public required long Inode { get; init; }
        public string? HardlinkZiel { get; set; }
    }

    private static List<Eintrag> Lies(ReadOnlySpan<byte> bytes)
    {
        // Erst alles einsammeln, dann Hardlinks zusammenfuehren — die Nutzdaten kann jeder Eintrag einer Hardlink-Gruppe tragen.
        CpioFormat format = ErkenneFormat(bytes) ?? throw new System.IO.InvalidDataException("Die Bytes tragen keine gueltige cpio-Signatur.");
        List<Eintrag> liste = new List<Eintrag>();
        // The offset is a `long`, so sums such as start plus length from header fields cannot
        // overflow before `Pruefe` checks them.
        long offset = 0;
        while (true)
        {
            if (offset >= bytes.Length)
            {
                throw new System.IO.InvalidDataException("Das cpio-Archiv endet ohne den Schlusseintrag TRAILER!!! (abgeschnitten).");
            }

            // Every header must carry a valid signature again; without one, a bad length in the
            // previous header would go unnoticed.
            CpioFormat? artHier = ErkenneFormat(bytes[(int)offset..]);
            if (artHier is null)
            {
                throw new System.IO.InvalidDataException($"Bei Versatz {offset} steht keine cpio-Kopfsignatur — das Archiv ist beschaedigt.");
            }
            // The enum order puts `Binary` before `OldAscii`, so binary and odc headers may
            // alternate. newc and crc headers must match the first header exactly.
            if (artHier != format && !(format <= CpioFormat.OldAscii && artHier <= CpioFormat.OldAscii))
            {
                throw new System.IO.InvalidDataException($"Bei Versatz {offset} wechselt die cpio-Kopfform — das Archiv ist beschaedigt.");
            }

            (Eintrag? eintrag, long weiter, bool schluss) = artHier switch
            {
                CpioFormat.NewAscii => LiesNeu(bytes, offset, false),
                CpioFormat.NewCrc => LiesNeu(bytes, offset, true),
                CpioFormat.OldAscii => LiesOdc(bytes, offset),
                _ => LiesBinaer(bytes, offset)
            };
            // The trailer itself is not listed, and any bytes after it are ignored.
            if (schluss)
            {
                break;
            }
            liste.Add(eintrag!);
            offset = weiter;
        }

        // Merging has to wait until all entries are read, because the entry that carries the data
        // may come after its links.
        FuehreHardlinksZusammen(liste);
        return liste;
    }

    private static void FuehreHardlinksZusammen(List<Eintrag> eintraege)
    {
        // Regulaere Dateien mit gleichem Geraet und Inode und mindestens zwei Links sind Hardlinks.
        Dictionary<(long, long), List<Eintrag>> gruppen = new Dictionary<(long, long), List<Eintrag>>();
        foreach (Eintrag eintrag in eintraege)
        {
            // Only regular files with a link count of at least 2 are grouped, keyed by device and
            // inode.
            if ((eintrag.Mode & TypMaske) == TypRegulaer && eintrag.Nlink >= 2)
            {
                if (!gruppen.TryGetValue((eintrag.Geraet, eintrag.Inode), out List<Eintrag>? gruppe))
                {
                    gruppe = new List<Eintrag>();
                    gruppen[(eintrag.Geraet, eintrag.Inode)] = gruppe;
                }
                gruppe.Add(eintrag);
            }
        }
        foreach (List<Eintrag> gruppe in gruppen.Values)
        {
            // An inode that appears only once in this archive is left unchanged.
            if (gruppe.Count < 2)
            {
                continue;
            }
            // The first entry with data becomes the carrier; if none has data, the first entry
            // does. For example, with a and b empty and c holding 10 bytes, a and b both get c's
            // bytes and `HardlinkZiel` "c".
            Eintrag traeger = gruppe.FirstOrDefault(x => x.Daten.Length > 0) ?? gruppe[0];
            foreach (Eintrag eintrag in gruppe)
            {
                if (ReferenceEquals(eintrag, traeger)) continue;
                // An entry that has its own bytes keeps them, but it is still marked as a link to
                // the carrier.
                if (eintrag.Daten.Length == 0) eintrag.Daten = traeger.Daten;
                eintrag.HardlinkZiel = traeger.Name;
            }
        }
    }

    // --- das newc-Format: 110 Bytes Hex-Kopf, Name und Inhalt je 4-ausgerichtet ---
    private static (Eintrag? Eintrag, long Weiter, bool Schluss) LiesNeu(ReadOnlySpan<byte> bytes, long offset, bool mitCrc)
    {
        // magic[6] ino[8] mode[8] uid[8] gid[8] nlink[8] mtime[8] filesize[8] devmajor devminor rdevmajor rdevminor
        // namesize[8] check[8] — Felder relativ zum Kopfbeginn.
        Pruefe(bytes, offset, 110, "Der cpio-Kopf (newc/crc)");
        // The 110 bytes are the 6-byte magic plus 13 fields of 8 hex digits each, so field k
        // starts at 6 + 8k. The rdev fields at 78 and 86 are not read.
        ReadOnlySpan<byte> kopf = bytes.Slice((int)offset, 110);
        long ino = HexFeld(kopf, 6), mode = HexFeld(kopf, 14), uid = HexFeld(kopf, 22), gid = HexFeld(kopf, 30);
        long nlink = HexFeld(kopf, 38), mtime = HexFeld(kopf, 46), filesize = HexFeld(kopf, 54);
        long devmaj = HexFeld(kopf, 62), devmin = HexFeld(kopf, 70);
        long namesize = HexFeld(kopf, 94), check = HexFeld(kopf, 102);
        long nameStart = offset + 110;
        string name = LiesName(bytes, nameStart, namesize);
        // Header plus name is padded to a multiple of 4, measured as an absolute offset. With the
        // header at 0 and a namesize of 5, the name ends at 115, so the data starts at 116.
        long dataStart = Ausrichten(nameStart + namesize, 4), dataLen = filesize;
        // The trailer is detected before the data bounds check, so its filesize field is never
        // validated.
        if (name == Schlussname)
        {
            return (null, 0, true);
        }
        Pruefe(bytes, dataStart, dataLen, $"Der cpio-Eintrag \"{name}\"");
        byte[] daten = bytes.Slice((int)dataStart, (int)dataLen).ToArray();
        // The sum is checked only for regular files in the crc variant.
        if (mitCrc && (mode & TypMaske) == TypRegulaer)
        {
            // Bytesumme (32-Bit-Ueberlauf) — das prueft cpio beim crc-Format.
            uint summe = 0;
            foreach (byte b in daten)
            {
                // A `uint` wraps modulo 2^32. The check field is read as an 8-digit hex `uint`, so
                // both sides of the comparison have the same range.
                summe += b;
            }
            if (summe != (uint)check)
            {
                throw new System.IO.InvalidDataException($"Die cpio-Pruefsumme des Eintrags \"{name}\" stimmt nicht — das Archiv ist beschaedigt.");
            }
        }
        // The next header starts after the data, rounded up to 4; data ending at 121 puts it at
        // 124.
        return (new Eintrag
        {
            Name = name, Daten = daten, Mode = (int)mode, Mtime = mtime, Uid = uid, Gid = gid,
            Nlink = nlink, Geraet = (devmaj << 32) | devmin, Inode = ino
        }, Ausrichten(dataStart + dataLen, 4), false);
    }

    // --- das odc-Format (portables ASCII, POSIX cpio): 76 Bytes Oktal-Kopf ---
    private static (Eintrag? Eintrag, long Weiter, bool Schluss) LiesOdc(ReadOnlySpan<byte> bytes, long offset)
    {
        // magic[6] dev[6] ino[6] mode[6] uid[6] gid[6] nlink[6] rdev[6] mtime[11] namesize[6] filesize[11]
        Pruefe(bytes, offset, 76, "Der cpio-Kopf (odc)");
        // Six 6-digit fields follow the magic (dev through nlink), then an unread rdev field at
        // 42, then mtime (11 digits) at 48, namesize at 59 and filesize (11 digits) at 65, for 76
        // bytes in total.
        ReadOnlySpan<byte> kopf = bytes.Slice((int)offset, 76);
        long dev = OktalFeld(kopf, 6, 6), ino = OktalFeld(kopf, 12, 6), mode = OktalFeld(kopf, 18, 6);
        long uid = OktalFeld(kopf, 24, 6), gid = OktalFeld(kopf, 30, 6), nlink = OktalFeld(kopf, 36, 6);
        long mtime = OktalFeld(kopf, 48, 11), namesize = OktalFeld(kopf, 59, 6), filesize = OktalFeld(kopf, 65, 11);
        long nameStart = offset + 76;
        string name = LiesName(bytes, nameStart, namesize);
        // odc has no padding: the data follows the name directly, and the next header follows the
        // data.
        long dataStart = nameStart + namesize;
        if (name == Schlussname)
        {
            return (null, 0, true);
        }
        Pruefe(bytes, dataStart, filesize, $"Der cpio-Eintrag \"{name}\"");
        // Six octal digits can reach 0o777777, which is above 16 bits, so the mode is masked to
        // its lower 16 bits.
        return (new Eintrag
        {
            Name = name, Daten = bytes.Slice((int)dataStart, (int)filesize).ToArray(), Mode = (int)(mode & 0xFFFF),
            Mtime = mtime, Uid = uid, Gid = gid, Nlink = nlink, Geraet = dev, Inode = ino
        }, dataStart + filesize, false);
    }

    // --- das alte binaere Format: magic 070707 (0x71C7) als 16-Bit-Wort, Felder als 16-Bit-Woerter ---
    private static (Eintrag? Eintrag, long Weiter, bool Schluss) LiesBinaer(ReadOnlySpan<byte> bytes, long offset)
    {
        // magic dev ino mode uid gid nlink rdev mtime(Hi,Lo) namesize filesize(Hi,Lo) — 13 16-Bit-Felder.
        Pruefe(bytes, offset, 26, "Der binaere cpio-Kopf");
        // The binary header is 13 16-bit words, 26 bytes in all. The rdev word at offset 14 is
        // skipped.
        ReadOnlySpan<byte> k = bytes.Slice((int)offset, 26);
        bool gross = k[0] == 0x71; // 0x71 zuerst: die Woerter sind big-endian geschrieben
        long dev = Wort16(k, 2, gross), ino = Wort16(k, 4, gross), mode = Wort16(k, 6, gross);
        long uid = Wort16(k, 8, gross), gid = Wort16(k, 10, gross), nlink = Wort16(k, 12, gross);
        long mtime = Wort32(k, 16, gross);
        long namesize = Wort16(k, 20, gross);
        long filesize = Wort32(k, 22, gross);
        long nameStart = offset + 26;
        string name = LiesName(bytes, nameStart, namesize);
        // Header plus name is padded to an even offset. With the header at 0 and a namesize of 5,
        // the name ends at 31, so the data starts at 32.
        long dataStart = Ausrichten(nameStart + namesize, 2);
        if (name == Schlussname)
        {
            return (null, 0, true);
        }
        Pruefe(bytes, dataStart, filesize, $"Der binaere cpio-Eintrag \"{name}\"");
        return (new Eintrag
        {
            Name = name, Daten = bytes.Slice((int)dataStart, (int)filesize).ToArray(), Mode = (int)(mode & 0xFFFF),
            Mtime = mtime, Uid = uid, Gid = gid, Nlink = nlink, Geraet = dev, Inode = ino
        }, Ausrichten(dataStart + filesize, 2), false);
    }

    private static void Pruefe(ReadOnlySpan<byte> bytes, long start, long laenge, string was)
    {
        // All three values are `long`s taken from header fields of at most 32 bits, so this sum
        // cannot overflow.
        if (laenge < 0 || start < 0 || start + laenge > bytes.Length)
        {
            throw new System.IO.InvalidDataException($"{was} ist laenger angegeben, als das Archiv Bytes traegt (abgeschnitten oder beschaedigt).");
        }
    }

    private static string LiesName(ReadOnlySpan<byte> bytes, long start, long laenge)
    {
        // The name length cannot be zero, and the 65536 cap bounds the slice taken from the header
        // value.
        if (laenge <= 0 || laenge > 65536)
        {
            throw new System.IO.InvalidDataException("Der cpio-Kopf traegt eine ungueltige Namenslaenge.");
        }
        Pruefe(bytes, start, laenge, "Der cpio-Name");
        ReadOnlySpan<byte> roh = bytes.Slice((int)start, (int)laenge);
        // The name is cut at its first NUL; a name without a NUL uses all of its bytes.
        int nul = roh.IndexOf((byte)0); // die Laenge rechnet die abschliessende NUL mit (POSIX) kommt aber auch ohne sie aus
        return Encoding.UTF8.GetString(nul >= 0 ? roh[..nul] : roh);
    }

    private static long Ausrichten(long offset, int vielfaches)
    {
        // For example, offset 115 with a multiple of 4 leaves a remainder of 3, so the result is
        // 116.
        long rest = offset % vielfaches;
        return rest == 0 ? offset : offset + (vielfaches - rest);
    }

    private static long HexFeld(ReadOnlySpan<byte> kopf, int versatz)
    {
        ReadOnlySpan<byte> feld = kopf.Slice(versatz, 8);
        // `AllowHexSpecifier` rejects signs and whitespace, so each field must be exactly 8 hex
        // digits, which gives a range of 0 to 0xFFFFFFFF.
        return uint.TryParse(Encoding.ASCII.GetString(feld), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint wert)
            ? wert
            : throw new System.IO.InvalidDataException($"Das cpio-Feld \"{Encoding.ASCII.GetString(feld)}\" ist keine gueltige Hexadezimalzahl.");
    }

    private static long OktalFeld(ReadOnlySpan<byte> kopf, int versatz, int laenge)
    {
        long wert = 0;
        ReadOnlySpan<byte> feld = kopf.Slice(versatz, laenge);
        for (int i = 0; i < feld.Length; i++)
        {
            byte b = feld[i];
            // Spaces, signs and NULs are rejected as well, so every byte of the field must be an
            // octal digit.
            if (b is < (byte)'0' or > (byte)'7')
            {
                throw new System.IO.InvalidDataException($"Das odc-Feld \"{Encoding.ASCII.GetString(kopf.Slice(versatz, laenge))}\" ist keine gueltige Oktalzahl.");
            }
            // For example, "000644" gives 6×64 + 4×8 + 4 = 420.
            wert = (wert * 8) + (b - (byte)'0');
        }
        return wert;
    }

    private static long Wort16(ReadOnlySpan<byte> kopf, int versatz, bool gross)
    {
        byte hoch = kopf[versatz], tief = kopf[versatz + 1];
        // For the bytes 0x01 0xA4, big-endian reading gives 0x01A4 (420), and the other order
        // gives 0xA401.
        return gross ? ((long)hoch << 8) | tief : ((long)tief << 8) | hoch;
    }

    private static long Wort32(ReadOnlySpan<byte> kopf, int versatz, bool gross)
    {
        // The high word always comes first; only the bytes inside each word follow `gross`. For
        // example, the words 0x6000 and 0x1234 give 0x60001234.
        return (Wort16(kopf, versatz, gross) << 16) | Wort16(kopf, versatz + 2, gross);
    }
}

/// <summary>Die cpio-Spielart.</summary>
public enum CpioFormat
{
    /// <summary>Die alte binaere Form — Magic 0x71C7 in beliebiger Bytereihenfolge.</summary>
    Binary,
    /// <summary>Portables ASCII-Format (odc) mit Oktalfeldern — Magic "070707".</summary>
    OldAscii,
    /// <summary>newc ohne Pruefsumme — Magic "070701".</summary>
    NewAscii,
    /// <summary>newc mit Pruefsumme — Magic "070702".</summary>
    NewCrc
}
