/*
 * Reads and writes El Torito boot data in an ISO 9660 image made of 2048-byte sectors. Lies uses
 * FindeKatalogSektor to find the boot record among the volume descriptors from sector 16 on, then
 * turns the catalog sector's 32-byte rows into IsoBootEntry values. Writing is split:
 * SchreibeDeskriptor fills the boot record that names the catalog sector, and SchreibeKatalog
 * fills that sector through SchreibeEintrag and SchreibeKennung. Bytes these writers do not set
 * keep the block's prior contents.
 */
namespace Wellavik.PDFTools.Archives.Iso
{
    using System;
    using System.Buffers.Binary;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /// <summary>
    /// El-Torito-Startverfahren. Schreibt den Boot-Record-Deskriptor und den Boot-Katalog; gelesen
    /// wird der Katalog ueber die Volumen-Deskriptoren ab Sektor 16 gesucht.
    /// </summary>
    internal static class ElTorito
    {
        /// <summary>Logische Blockgroesse eines CD-ROM-Abbilds.</summary>
        internal const int SektorGroesse = 2048;

        private const int ErsterDeskriptor = 16;
        /// <summary>
        /// Caps the descriptor scan, so an image without a terminator is searched over at most 64
        /// sectors.
        /// </summary>
        private const int HoechstensDeskriptoren = 64;
        private const string Kennung = "EL TORITO SPECIFICATION";

        /// <summary>Vorgabe der Sektorenzahl ohne Emulation.</summary>
        internal const ushort VorgabeSektoren = 4;

        /// <summary>
        /// Liest den Boot-Katalog aus einem fertigen ISO-9660-Abbild; ohne ihn liefert die Ausgabe
        /// eine nicht bootfaehige <see cref="IsoBootInfo.IsBootable"/>-Einlage.
        /// </summary>
        public static IsoBootInfo Lies(System.ReadOnlySpan<byte> abbild)
        {
            // A result of 0 means no El Torito boot record was found, and the image is reported as
            // not bootable.
            var katalog = FindeKatalogSektor(abbild);
            if (katalog == 0)
            {
                return new IsoBootInfo(false, IsoBootPlatform.X86, string.Empty, 0, System.Array.Empty<IsoBootEntry>());
            }

            // The catalog sector becomes a byte offset, so sector 20 starts at 20 * 2048 = 40960.
            var offset = (long)katalog * SektorGroesse;
            if (offset + SektorGroesse > abbild.Length)
            {
                throw new InvalidDataException($"El Torito: der Boot-Katalog soll bei Sektor {katalog} liegen, das Abbild ist aber kuerzer.");
            }

            var zeilen = abbild.Slice((int)offset, SektorGroesse);
            // Only the header byte and the 0x55 0xAA key bytes are checked; the checksum word at
            // 28 is not.
            if (zeilen[0] != 0x01 || zeilen[30] != 0x55 || zeilen[31] != 0xAA)
            {
                throw new InvalidDataException("El Torito: die Gueltigkeitszeile des Boot-Katalogs traegt nicht die vorgeschriebene Kopfkennung 1 und Schlussmarke 0x55AA.");
            }

            var bootPlatform = (IsoBootPlatform)zeilen[1];
            var idString = Encoding.ASCII.GetString(zeilen.Slice(4, 24)).TrimEnd('\0', ' ');
            var eintraege = new List<IsoBootEntry>();
            // Entries before any section header take the validation row's platform; each header
            // replaces it for the entries that follow.
            var plattform = bootPlatform;
            // The value -1 lets the initial entry at offset 32 through; afterwards it drops to 0,
            // so the next row must be a section header or the scan stops.
            var weitere = -1;

            for (var position = 32; position + 32 <= SektorGroesse; position += 32)
            {
                var zeile = zeilen.Slice(position, 32);
                var kopf = zeile[0];

                // 0x90 announces more sections and 0x91 the last one; bytes 2 and 3 give the
                // section's entry count.
                if (kopf is 0x90 or 0x91)
                {
                    plattform = (IsoBootPlatform)zeile[1];
                    weitere = BinaryPrimitives.ReadUInt16LittleEndian(zeile[2..]);
                    // A final header with no entries ends the catalog, while a 0x90 header with
                    // none moves on to the next row, which must then be another header.
                    if (weitere is 0 && kopf is 0x91)
                    {
                        break;
                    }

                    continue;
                }

                if (weitere is 0)
                {
                    break;
                }

                // Only bootable (0x88) and non-bootable (0x00) entry rows are accepted; any other
                // value ends the scan.
                if (kopf is not (0x00 or 0x88))
                {
                    break;
                }

                // A non-bootable row with zero media, sector count and load block is taken as
                // empty padding and ends the list.
                if (kopf is 0x00 && zeile[0] is 0 && zeile[1] is 0 && zeile[6] is 0 && zeile[7] is 0 &&
                    BinaryPrimitives.ReadUInt32LittleEndian(zeile[8..]) is 0)
                {
                    break;
                }

                eintraege.Add(new IsoBootEntry(
                    kopf is 0x88,
                    (IsoBootMedia)(zeile[1] & 0x0F),
                    BinaryPrimitives.ReadUInt16LittleEndian(zeile[2..]),
                    zeile[4],
                    BinaryPrimitives.ReadUInt16LittleEndian(zeile[6..]),
                    BinaryPrimitives.ReadUInt32LittleEndian(zeile[8..]),
                    plattform));

                // A header announcing 2 entries counts down to 0 after two rows, so a third
                // non-header row stops the scan.
                weitere = weitere > 0 ? weitere - 1 : 0;
            }

            // Any parsed entry, even one marked non-bootable, makes the image count as bootable.
            return new IsoBootInfo(eintraege.Count > 0, bootPlatform, idString, katalog, eintraege);
        }

        private static uint FindeKatalogSektor(System.ReadOnlySpan<byte> abbild)
        {
            for (var index = 0; index < HoechstensDeskriptoren; index++)
            {
                // Descriptor number index lies in sector 16 + index, so index 0 starts at byte
                // 32768.
                var offset = (ErsterDeskriptor + index) * 2048L;
                if (offset + SektorGroesse > abbild.Length)
                {
                    break;
                }

                var deskriptor = abbild.Slice((int)offset, SektorGroesse);
                // Stops at the first sector that lacks the standard identifier CD001.
                if (!deskriptor.Slice(1, 5).SequenceEqual("CD001"u8))
                {
                    break;
                }

                // Type 0xFF is the descriptor set terminator.
                if (deskriptor[0] is 0xFF)
                {
                    break;
                }

                // A boot record has type 0 and carries the El Torito system identifier at byte 7;
                // the little-endian catalog sector follows at byte 71.
                if (deskriptor[0] is 0 && deskriptor.Slice(7, Kennung.Length).SequenceEqual(Encoding.ASCII.GetBytes(Kennung)))
                {
                    return BinaryPrimitives.ReadUInt32LittleEndian(deskriptor[71..]);
                }
            }

            return 0;
        }

        /// <summary>Der El-Torito-Deskriptor aus ECMA-119 §8.2.</summary>
        public static void SchreibeDeskriptor(System.Span<byte> block, uint katalogSektor)
        {
            block[0] = 0x00;
            "CD001"u8.CopyTo(block[1..]);
            block[6] = 0x01;
            Encoding.ASCII.GetBytes(Kennung).CopyTo(block[7..]);
            BinaryPrimitives.WriteUInt32LittleEndian(block[71..], katalogSektor);
        }

        /// <summary>
        /// Bootkatalog mit Check-Zeile, Initial Entry und je einem Abschnitt aus Kopf- und Eintragszeile
        /// pro weiterem Booteintrag.
        /// </summary>
        public static void SchreibeKatalog(
            System.Span<byte> block,
            IReadOnlyList<(IsoBootOptions Eintrag, uint Sektor, long Groesse)> eintraege)
        {
            ArgumentNullException.ThrowIfNull(eintraege);
            if (eintraege.Count is 0)
            {
                throw new ArgumentException("El Torito: ein Boot-Katalog braucht mindestens einen Eintrag.", nameof(eintraege));
            }

            // The validation row and initial entry take 64 bytes, and each further entry adds a
            // 64-byte section: 32 entries need exactly 2048 bytes, while 33 need 2112 and are
            // rejected.
            var noetig = 64 + ((eintraege.Count - 1) * 64);
            if (noetig > SektorGroesse)
            {
                throw new ArgumentException(
                    $"El Torito: {eintraege.Count} Booteintraege brauchen {noetig} Bytes, ein Boot-Katalog " +
                    $"fasst aber nur {SektorGroesse}. Mehr als 32 Abschnitte gehen nicht.",
                    nameof(eintraege));
            }

            var (optionen, sektor, groesse) = eintraege[0];

            block[0] = 0x01;
            block[1] = (byte)optionen.Platform;
            SchreibeKennung(block.Slice(4, 24), optionen.IdString);
            block[30] = 0x55;
            block[31] = 0xAA;

            // The sum covers all 16 words, including bytes 28 and 29 as they stand now, so the
            // whole row adds up to 0 modulo 65536 only if that field starts out zero.
            ushort summe = 0;
            for (var index = 0; index < 32; index += 2)
            {
                summe = (ushort)(summe + BinaryPrimitives.ReadUInt16LittleEndian(block[index..]));
            }

            // If the sum is 0, 0x10000 truncates to a stored checksum of 0.
            BinaryPrimitives.WriteUInt16LittleEndian(block[28..], (ushort)(0x10000 - summe));
            SchreibeEintrag(block.Slice(32, 32), (optionen, sektor, groesse));

            var position = 64;
            for (var index = 1; index < eintraege.Count; index++)
            {
                var kopf = block.Slice(position, 32);
                // The last section header is marked 0x91 so that readers stop after it.
                kopf[0] = index == eintraege.Count - 1 ? (byte)0x91 : (byte)0x90;
                kopf[1] = (byte)eintraege[index].Eintrag.Platform;
                // Every section holds exactly one entry.
                BinaryPrimitives.WriteUInt16LittleEndian(kopf[2..], 1);
                SchreibeKennung(kopf.Slice(4, 28), eintraege[index].Eintrag.IdString);
                SchreibeEintrag(block.Slice(position + 32, 32), eintraege[index]);
                position += 64;
            }
        }

        private static void SchreibeEintrag(System.Span<byte> zeile, (IsoBootOptions Eintrag, uint Sektor, long Groesse) eintrag)
        {
            (var optionen, var sektor, var groesse) = eintrag;
            // An explicit count wins. Otherwise no-emulation uses 4 sectors, and emulated media
            // use the file size in 512-byte sectors rounded up and capped at 65535, so 1474560
            // bytes give 2880.
            var anzahl = optionen.SectorCount is not 0
                ? optionen.SectorCount
                : optionen.Media is IsoBootMedia.NoEmulation
                    ? VorgabeSektoren
                    : (ushort)Math.Min((groesse + 511) / 512, ushort.MaxValue);

            zeile[0] = 0x88;
            zeile[1] = (byte)optionen.Media;
            BinaryPrimitives.WriteUInt16LittleEndian(zeile[2..], optionen.LoadSegment);
            // The system type byte is always written as 0.
            zeile[4] = 0x00;
            BinaryPrimitives.WriteUInt16LittleEndian(zeile[6..], anzahl);
            BinaryPrimitives.WriteUInt32LittleEndian(zeile[8..], sektor);
        }

        private static void SchreibeKennung(System.Span<byte> feld, string kennung)
        {
            var bytes = Encoding.ASCII.GetBytes(kennung ?? string.Empty);
            // Longer IDs are cut to the field length; shorter ones leave the rest of the field as
            // it was.
            bytes.AsSpan(0, Math.Min(bytes.Length, feld.Length)).CopyTo(feld);
        }
    }
}
