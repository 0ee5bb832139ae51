/*
 * Turns a classic StuffIt archive into a flat list of entries, each with the file offset and
 * method of its packed data fork. List and Extract both call Lies, which checks the signature and
 * then walks the 112-byte entry headers from byte 22. The walk stops at the archive length stored
 * in the main header. A stack of open folder names turns the folder start and end markers into
 * '/'-joined paths. Extract repeats the whole walk on every call and passes the data fork of the
 * first matching file to StuffItEntpacker.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Wellavik.PDFTools.Archives.Legacy
{
    /// <summary>
    /// Liest klassische StuffIt-Archive (Kennung <c>SIT!</c> u. a. mit <c>rLau</c>): nach dem 22-Byte-Kopf
    /// folgt je Eintrag ein 112-Byte-Kopf, dahinter der gepackte Ressourcen- und dann der Datenzweig.
    /// Ordner stehen als Anfangs- (Methode 32) und Endmarke (Methode 33). Gelesen wird der Datenzweig.
    /// StuffIt-X-Archive (<c>StuffIt!</c>) werden erkannt, aber nicht gelesen.
    /// </summary>
    public static class StuffItReader
    {
        private const int ArchivKopf = 22;
        private const int EintragKopf = 112;
        private const int OrdnerAnfang = 32;
        private const int OrdnerEnde = 33;
        /// <summary>
        /// The first four bytes must equal one of these, and bytes 10 to 13 must also read rLau.
        /// </summary>
        private static readonly string[] Kennungen = ["SIT!", "ST46", "ST50", "ST60", "ST65", "STin", "STi2", "STi3", "STi4"];
        /// <summary>
        /// Header times count seconds from this point, so a stored 86400 becomes 1904-01-02 UTC.
        /// </summary>
        private static readonly DateTimeOffset MacEpoche = new(1904, 1, 1, 0, 0, 0, TimeSpan.Zero);

        /// <summary>Ob die Bytes ein klassisches StuffIt-Archiv sind.</summary>
        public static bool IstStuffIt(ReadOnlySpan<byte> daten)
        {
            // The length check comes before the slices, so short input returns false and does not
            // throw.
            if (daten.Length < ArchivKopf || !daten.Slice(10, 4).SequenceEqual("rLau"u8))
            {
                return false;
            }
            foreach (string kennung in Kennungen)
            {
                if (daten[..4].SequenceEqual(Encoding.ASCII.GetBytes(kennung)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Ob die Bytes ein StuffIt-X-Archiv sind.</summary>
        public static bool IstStuffItX(ReadOnlySpan<byte> daten)
            => daten.Length >= 8 && (daten[..8].SequenceEqual("StuffIt!"u8) || daten[..8].SequenceEqual("StuffIt?"u8));

        /// <summary>Die Eintraege: Ordner und die Datenzweige der Dateien.</summary>
        public static IReadOnlyList<ArchiveEntry> List(byte[] daten)
        {
            var ergebnis = new List<ArchiveEntry>();
            foreach (var fund in Lies(daten))
            {
                ergebnis.Add(fund.Eintrag);
            }
            return ergebnis;
        }

        /// <summary>Der entpackte Datenzweig des Eintrags; null, wenn es ihn nicht gibt oder er ein Ordner ist.</summary>
        public static byte[]? Extract(byte[] daten, string name)
        {
            ArgumentNullException.ThrowIfNull(name);
            foreach (var fund in Lies(daten))
            {
                // Folders are never extracted, and the name must match the full path exactly and
                // ordinally, case included.
                if (fund.Eintrag.IsDirectory || !string.Equals(fund.Eintrag.Name, name, StringComparison.Ordinal))
                {
                    continue;
                }
                if (fund.Eintrag.IsEncrypted)
                {
                    throw new NotSupportedException($"Der StuffIt-Eintrag '{name}' ist verschluesselt; das wird hier nicht entpackt.");
                }
                // The offset and length were already checked against the array in Lies, so this
                // slice stays in range.
                byte[] gepackt = daten.AsSpan((int)fund.DatenVersatz, (int)fund.Eintrag.PackedSize).ToArray();
                return StuffItEntpacker.Entpacke(fund.Methode, gepackt, fund.Eintrag.Size);
            }
            return null;
        }

        /// <summary>
        /// Methode holds only the low four bits of the data fork method, which is the value the
        /// unpacker switches on.
        /// </summary>
        private readonly record struct Fund(ArchiveEntry Eintrag, long DatenVersatz, int Methode);

        private static List<Fund> Lies(byte[] daten)
        {
            if (IstStuffItX(daten))
            {
                throw new NotSupportedException("StuffIt-X-Archive werden nicht gelesen.");
            }
            if (!IstStuffIt(daten))
            {
                throw new InvalidDataException("Das ist kein StuffIt-Archiv (Kennung 'SIT!'/'rLau' fehlt).");
            }
            // Names are read with Mac Roman (code page 10000), and Latin1 is used if the provider
            // returns no encoding.
            Encoding macRoman = CodePagesEncodingProvider.Instance.GetEncoding(10000) ?? Encoding.Latin1;
            // The end is the big-endian length at offset 6, capped at the real byte count, so a
            // larger stated length cannot push reads past the array.
            long ende = Math.Min(BinaryPrimitives.ReadUInt32BigEndian(daten.AsSpan(6)), daten.Length);
            var ordner = new List<string>();
            var funde = new List<Fund>();
            long p = ArchivKopf;
            while (p + EintragKopf <= ende)
            {
                ReadOnlySpan<byte> kopf = daten.AsSpan((int)p, EintragKopf);
                int ressourcenMethode = kopf[0];
                int datenMethode = kopf[1];
                // The name length at offset 2 is capped at 63, and '/' becomes ':' so a name
                // cannot split the path built below.
                string name = macRoman.GetString(kopf.Slice(3, Math.Min((int)kopf[2], 63))).Replace('/', ':');
                var geaendert = MacEpoche.AddSeconds(BinaryPrimitives.ReadUInt32BigEndian(kopf.Slice(80)));
                string pfad = ordner.Count == 0 ? name : string.Join('/', ordner) + "/" + name;
                // A folder start has no fork data, so only the header is skipped, and its name
                // stays open until the matching end marker.
                if (ressourcenMethode == OrdnerAnfang || datenMethode == OrdnerAnfang)
                {
                    funde.Add(new Fund(new ArchiveEntry(pfad + "/", 0, geaendert, IsDirectory: true), 0, 0));
                    ordner.Add(name);
                    p += EintragKopf;
                    continue;
                }
                if (ressourcenMethode == OrdnerEnde || datenMethode == OrdnerEnde)
                {
                    // An end marker with no folder open is ignored.
                    if (ordner.Count > 0)
                    {
                        ordner.RemoveAt(ordner.Count - 1);
                    }
                    p += EintragKopf;
                    continue;
                }
                // The header stores the unpacked data length at offset 88, the packed resource
                // length at 92 and the packed data length at 96.
                long datenLaenge = BinaryPrimitives.ReadUInt32BigEndian(kopf.Slice(88));
                long ressourcenGepackt = BinaryPrimitives.ReadUInt32BigEndian(kopf.Slice(92));
                long datenGepackt = BinaryPrimitives.ReadUInt32BigEndian(kopf.Slice(96));
                // The resource fork is skipped. For example, a header at 22 with 100 resource
                // bytes puts the data fork at 22 + 112 + 100 = 234.
                long datenVersatz = p + EintragKopf + ressourcenGepackt;
                if (datenVersatz + datenGepackt > daten.Length)
                {
                    throw new InvalidDataException($"Der StuffIt-Eintrag '{pfad}' reicht ueber das Archivende hinaus.");
                }
                // Bit 0x10 of the method byte marks encryption, and the low nibble selects the
                // compression method.
                int methode = datenMethode & 0x0F;
                funde.Add(new Fund(new ArchiveEntry(pfad, datenLaenge, geaendert, false, datenGepackt,
                    IsEncrypted: (datenMethode & 0x10) != 0, CompressionMethod: StuffItEntpacker.Name(methode)),
                    datenVersatz, methode));
                // The next header starts right after this entry's data fork.
                p = datenVersatz + datenGepackt;
            }
            return funde;
        }
    }
}
