/*
 * Scans a raw disk image for HFS+ and APFS volumes and returns each one's kind, byte offset and
 * length. Finde first tests the image itself as a bare volume; otherwise it chooses one partition
 * scheme and lets Gpt, Apm or Mbr turn each table entry into a byte range. Trage clips every
 * candidate range to the image and keeps it only if Art recognises a volume at its start.
 */
using System.Buffers.Binary;

namespace Wellavik.PDFTools.Archives.Apple;

/// <summary>Ein gefundenes Dateisystem im Abbild: seine Art, Lage und Laenge in Bytes.</summary>
internal readonly record struct AppleDateisystemFund(AppleDateisystemArt Art, long Versatz, long Laenge);

/// <summary>
/// Findet HFS+- und APFS-Dateisysteme in einem Scheibenabbild: ein nacktes Band, die Eintraege einer
/// GUID-Partitionstabelle, einer Apple-Partitionstabelle (APM) oder eines MBR. Erkannt wird jede
/// Partition an ihrer eigenen Kennung (<c>H+</c>/<c>HX</c> an Byte 1024, <c>NXSB</c> an Byte 32).
/// </summary>
internal static class ApplePartitionen
{
    private const int Sektor = 512;

    /// <summary>Die Dateisysteme in Tabellenfolge; leer, wenn keines erkannt wird.</summary>
    public static IReadOnlyList<AppleDateisystemFund> Finde(ReadOnlySpan<byte> abbild)
    {
        var funde = new List<AppleDateisystemFund>();
        // A bare volume is returned alone, and no partition table is consulted.
        if (Art(abbild, 0) is { } nackt)
        {
            funde.Add(new(nackt, 0, abbild.Length));
            return funde;
        }
        // GPT is tried before APM, and APM before MBR; only the first matching scheme is read, so
        // an MBR beside a GPT is not parsed.
        if (abbild.Length >= 2 * Sektor && abbild.Slice(Sektor, 8).SequenceEqual("EFI PART"u8))
        {
            Gpt(abbild, funde);
        }
        else if (abbild.Length >= 2 * Sektor && abbild.Slice(Sektor, 2).SequenceEqual("PM"u8))
        {
            Apm(abbild, funde);
        }
        else if (abbild.Length >= Sektor && abbild[510] == 0x55 && abbild[511] == 0xAA)
        {
            Mbr(abbild, funde);
        }
        return funde;
    }

    /// <summary>Die Art des Dateisystems, das an <paramref name="versatz"/> beginnt, oder null.</summary>
    private static AppleDateisystemArt? Art(ReadOnlySpan<byte> abbild, long versatz)
    {
        // Requires 1026 bytes from the offset because the HFS+ check reads two bytes at 1024; the
        // APFS check at 32 falls inside that range.
        if (versatz < 0 || versatz + 1026 > abbild.Length)
        {
            return null;
        }
        ReadOnlySpan<byte> kennung = abbild.Slice((int)versatz + 1024, 2);
        if (kennung.SequenceEqual("H+"u8) || kennung.SequenceEqual("HX"u8))
        {
            return AppleDateisystemArt.HfsPlus;
        }
        return abbild.Slice((int)versatz + 32, 4).SequenceEqual("NXSB"u8) ? AppleDateisystemArt.Apfs : null;
    }

    private static void Trage(ReadOnlySpan<byte> abbild, long versatz, long laenge, List<AppleDateisystemFund> funde)
    {
        // Example: a 2048-byte partition at offset 1,000,000 in a 1,001,024-byte image is clipped
        // to 1,024 bytes, and Art then returns null because fewer than 1026 bytes remain.
        laenge = Math.Min(laenge, abbild.Length - versatz);
        if (laenge > 0 && Art(abbild, versatz) is { } art)
        {
            funde.Add(new(art, versatz, laenge));
        }
    }

    private static void Gpt(ReadOnlySpan<byte> abbild, List<AppleDateisystemFund> funde)
    {
        ReadOnlySpan<byte> kopf = abbild.Slice(Sektor, Sektor);
        // Reads the little-endian entry start sector at 72, the entry count at 80 (capped at 1024)
        // and the entry size at 84; an entry shorter than 48 bytes cannot hold the sector fields
        // at 32 and 40, so the table is ignored.
        long tabelle = (long)BinaryPrimitives.ReadUInt64LittleEndian(kopf.Slice(72)) * Sektor;
        uint anzahl = Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(kopf.Slice(80)), 1024u);
        uint groesse = BinaryPrimitives.ReadUInt32LittleEndian(kopf.Slice(84));
        if (groesse < 48)
        {
            return;
        }
        for (uint i = 0; i < anzahl; i++)
        {
            long stelle = tabelle + i * groesse;
            if (stelle < 0 || stelle + 48 > abbild.Length)
            {
                break;
            }
            ReadOnlySpan<byte> eintrag = abbild.Slice((int)stelle, 48);
            long erster = (long)BinaryPrimitives.ReadUInt64LittleEndian(eintrag.Slice(32));
            long letzter = (long)BinaryPrimitives.ReadUInt64LittleEndian(eintrag.Slice(40));
            // Skips entries that start at sector 0 or beyond the image, or that end before they
            // start; the last sector is inclusive, hence the plus one.
            if (erster > 0 && letzter >= erster && erster < abbild.Length / Sektor)
            {
                Trage(abbild, erster * Sektor, (letzter - erster + 1) * Sektor, funde);
            }
        }
    }

    private static void Apm(ReadOnlySpan<byte> abbild, List<AppleDateisystemFund> funde)
    {
        // The count is read from the first map entry in the second sector and capped at 256; the
        // walk stops at the first sector that does not begin with PM.
        uint eintraege = Math.Min(BinaryPrimitives.ReadUInt32BigEndian(abbild.Slice(Sektor + 4)), 256u);
        for (uint i = 0; i < eintraege; i++)
        {
            long stelle = (i + 1L) * Sektor;
            if (stelle + Sektor > abbild.Length || !abbild.Slice((int)stelle, 2).SequenceEqual("PM"u8))
            {
                break;
            }
            long erster = BinaryPrimitives.ReadUInt32BigEndian(abbild.Slice((int)stelle + 8));
            long anzahl = BinaryPrimitives.ReadUInt32BigEndian(abbild.Slice((int)stelle + 12));
            Trage(abbild, erster * Sektor, anzahl * Sektor, funde);
        }
    }

    private static void Mbr(ReadOnlySpan<byte> abbild, List<AppleDateisystemFund> funde)
    {
        for (int i = 0; i < 4; i++)
        {
            ReadOnlySpan<byte> eintrag = abbild.Slice(446 + i * 16, 16);
            long erster = BinaryPrimitives.ReadUInt32LittleEndian(eintrag.Slice(8));
            long anzahl = BinaryPrimitives.ReadUInt32LittleEndian(eintrag.Slice(12));
            // A zero type byte marks an unused slot, and a start sector of 0 is skipped.
            if (eintrag[4] != 0 && erster > 0)
            {
                Trage(abbild, erster * Sektor, anzahl * Sektor, funde);
            }
        }
    }
}
