/*
 * Builds a complete 7z archive in memory from a list of entries. Entries with content are grouped
 * into folders: one folder for all of them when solid, otherwise one per entry. Each folder's
 * bytes are concatenated, optionally BCJ-filtered, compressed and optionally AES-encrypted. A file
 * record is then made for every entry in its original order, and the header is written from the
 * folders and records. SetzeZusammen joins the start header, the data streams and the header into
 * one array, compressing the header when that makes it smaller.
 */
using System.Buffers.Binary;
using AlnoTo.Kompression;
using LzmaVerfahren = Wellavik.PDFTools.Archives.SevenZip.SevenZipKennungen;

namespace Wellavik.PDFTools.Archives.SevenZip;

/// <summary>
/// Ein Eintrag, der in ein <c>.7z</c> kommt.
/// </summary>
public sealed class SevenZipSchreibEintrag
{

    public required string Name
    {
        get; init;
    }

    /// <summary>
    /// On a non-folder entry, an empty Inhalt gives an empty file that has no data stream.
    /// </summary>
    public ReadOnlyMemory<byte> Inhalt
    {
        get; init;
    }

    /// <summary>
    /// Folder entries never store data, even when Inhalt is set.
    /// </summary>
    public bool IstOrdner
    {
        get; init;
    }

    public DateTimeOffset? Geaendert
    {
        get; init;
    }

}

/// <summary>
/// Wie ein <c>.7z</c> gepackt werden soll.
/// </summary>
public sealed class SevenZipSchreibOptionen
{

    /// <summary>
    /// Only Speichern and Lzma are handled by name; every other value is packed as LZMA2.
    /// </summary>
    public SevenZipVerfahren Verfahren
    {
        get; init;
    } = SevenZipVerfahren.Lzma2;

    /// <summary>
    /// Alle Dateien in einen einzigen Block. Das packt am besten, weil das Woerterbuch
    /// ueber die ganzen Dateigrenzen hinweg arbeitet.
    /// </summary>
    public bool Solide
    {
        get; init;
    } = true;

    /// <summary>BCJ-x86-Filter davor. Lohnt sich bei ausfuehrbaren Dateien.</summary>
    public bool BcjX86
    {
        get; init;
    }

    /// <summary>
    /// AES-256 fuer die Datenstroeme. <c>null</c> oder leer laesst sie offen.
    /// </summary>
    public string? Passwort
    {
        get; init;
    }
}

/// <summary>
/// Schreibt ein <c>.7z</c>.
/// </summary>
public static class SevenZipSchreiber
{
    /// <summary>
    /// Written as each record's attributes: folder entries get AttributOrdner, all other entries
    /// get AttributArchiv.
    /// </summary>
    private const uint AttributOrdner = 0x10u;
    private const uint AttributArchiv = 0x20u;

    /// <summary>
    /// Headers shorter than this many bytes are stored uncompressed, and no LZMA attempt is made.
    /// </summary>
    private const int KopfPackenAb = 96;

    /// <summary>
    /// Every name must be non-blank, and backslashes in names become slashes. The whole archive is
    /// returned as a single array.
    /// </summary>
    public static byte[] Schreibe(
        IEnumerable<SevenZipSchreibEintrag> eintraege, SevenZipSchreibOptionen? optionen = null)
    {

        ArgumentNullException.ThrowIfNull(eintraege);
        optionen ??= new SevenZipSchreibOptionen();

        var liste = eintraege.ToList();

        foreach (var eintrag in liste)
        {
            if (string.IsNullOrWhiteSpace(eintrag.Name))
            {
                throw new ArgumentException("7z: ein Eintrag ohne Namen laesst sich nicht schreiben.", nameof(eintraege));
            }
        }

        var mitInhalt = new List<SevenZipSchreibEintrag>();

        foreach (var eintrag in liste)
        {
            if (!eintrag.IstOrdner && eintrag.Inhalt.Length > 0)
            {
                mitInhalt.Add(eintrag);
            }
        }

        // Entries without content take no part in packing, so an archive of only folders and empty
        // files has no folders and no data streams.
        var gruppen = Gruppiere(mitInhalt, optionen.Solide);

        var datenStroeme = new List<byte[]>(gruppen.Count);
        var ordner = new List<SevenZipSchreibOrdner>(gruppen.Count);

        foreach (var gruppe in gruppen)
        {
            var (inhalt, schreib) = PackeGruppe(gruppe, optionen);
            datenStroeme.Add(inhalt);
            ordner.Add(schreib);
        }

        var dateien = new List<SevenZipSchreibDatei>(liste.Count);

        foreach (var eintrag in liste)
        {

            // Uses the same condition as the filter above. This keeps the records marked HatStrom
            // in the same order as the substreams packed into the folders.
            var mitDaten = !eintrag.IstOrdner && eintrag.Inhalt.Length > 0;

            dateien.Add(new SevenZipSchreibDatei
            {
                Name = eintrag.Name.Replace('\\', '/'),
                HatStrom = mitDaten,
                IstLeereDatei = !mitDaten && !eintrag.IstOrdner,
                GeaendertAm = eintrag.Geaendert?.ToFileTime(),
                Attribute = eintrag.IstOrdner ? AttributOrdner : AttributArchiv
            });
        }

        var kopf = SevenZipKopfSchreiber.SchreibeKopf(ordner, dateien);

        return SetzeZusammen(datenStroeme, kopf);
    }

    /// <summary>
    /// No entries give no groups. In solid mode the given list itself is the single group;
    /// otherwise each entry becomes a one-element group.
    /// </summary>
    private static List<List<SevenZipSchreibEintrag>> Gruppiere(
        List<SevenZipSchreibEintrag> mitInhalt, bool solide)
    {

        var gruppen = new List<List<SevenZipSchreibEintrag>>();

        if (mitInhalt.Count == 0)
        {
            return gruppen;
        }

        if (solide)
        {
            gruppen.Add(mitInhalt);
            return gruppen;
        }

        foreach (var eintrag in mitInhalt)
        {
            gruppen.Add(new List<SevenZipSchreibEintrag> { eintrag });
        }

        return gruppen;
    }

    /// <summary>
    /// Concatenates the group's contents into one raw block. Each entry's size and CRC are recorded
    /// as a substream, and the CRC of the whole unfiltered block becomes the folder checksum.
    /// </summary>
    private static (byte[] Inhalt, SevenZipSchreibOrdner Ordner) PackeGruppe(
        List<SevenZipSchreibEintrag> gruppe, SevenZipSchreibOptionen optionen)
    {

        long rohGroesse = 0;

        foreach (var eintrag in gruppe)
        {
            rohGroesse += eintrag.Inhalt.Length;
        }

        var roh = new byte[rohGroesse];
        var teilGroessen = new long[gruppe.Count];
        var teilPruefsummen = new uint[gruppe.Count];

        var position = 0;

        for (var i = 0; i < gruppe.Count; i++)
        {

            var inhalt = gruppe[i].Inhalt.Span;
            inhalt.CopyTo(roh.AsSpan(position));

            teilGroessen[i] = inhalt.Length;
            teilPruefsummen[i] = Crc32.Compute(inhalt);

            position += inhalt.Length;
        }

        var gesamtCrc = Crc32.Compute(roh);

        var vorFilter = roh;
        byte[] gepackt;
        SevenZipKodierer lzmaKodierer;

        if (optionen.BcjX86)
        {
            // The filter works in place, so it runs on a clone and roh keeps the unfiltered bytes.
            vorFilter = (byte[])roh.Clone();
            BcjX86Filter.Kodiere(vorFilter);
        }

        (gepackt, lzmaKodierer) = Packe(vorFilter, optionen.Verfahren);

        // The compressor comes first, the BCJ filter is appended after it, and AES is inserted at
        // the front. AusgangsGroessen stays parallel to this list. Example with all three coders
        // and 1000 raw bytes compressed to 400: sizes 400, 1000, 1000.
        var kodierer = new List<SevenZipKodierer> { lzmaKodierer };
        var ausgaenge = new List<long> { rohGroesse };

        if (optionen.BcjX86)
        {
            kodierer.Add(new SevenZipKodierer
            {
                Kennung = SevenZipKennungen.VerfahrenBcjX86.ToArray(),
                EingangsStroeme = 1,
                AusgangsStroeme = 1,
                Eigenschaften = Array.Empty<byte>()
            });

            ausgaenge.Add(rohGroesse);
        }

        if (!string.IsNullOrEmpty(optionen.Passwort))
        {

            var (salt, aes) = SevenZipAes.Verschluessele(gepackt, optionen.Passwort, 19);

            kodierer.Insert(0, new SevenZipKodierer
            {
                Kennung = SevenZipKennungen.VerfahrenAes256.ToArray(),
                EingangsStroeme = 1,
                AusgangsStroeme = 1,
                Eigenschaften = salt
            });

            // The compressed length is recorded before gepackt is replaced by the ciphertext. The
            // AES output size is therefore the compressed size, while PackGroesse becomes the
            // encrypted size.
            ausgaenge.Insert(0, gepackt.Length);
            gepackt = aes;
        }

        var schreib = new SevenZipSchreibOrdner
        {
            Kodierer = kodierer,
            AusgangsGroessen = ausgaenge.ToArray(),
            PackGroesse = gepackt.Length,
            Pruefsumme = gesamtCrc,
            TeilstromGroessen = teilGroessen,
            TeilstromPruefsummen = teilPruefsummen
        };

        return (gepackt, schreib);
    }

    /// <summary>
    /// Returns the coded bytes together with the coder record that describes how to decode them.
    /// For Speichern, the input array itself is returned without a copy.
    /// </summary>
    private static (byte[] Daten, SevenZipKodierer Kodierer) Packe(byte[] daten, SevenZipVerfahren verfahren)
    {

        switch (verfahren)
        {

            case SevenZipVerfahren.Speichern:
                return (daten, new SevenZipKodierer
                    {
                        Kennung = LzmaVerfahren.VerfahrenSpeichern.ToArray(),
                        EingangsStroeme = 1,
                        AusgangsStroeme = 1,
                        Eigenschaften = Array.Empty<byte>()
                    });

            case SevenZipVerfahren.Lzma:
                // This default instance only supplies the property byte. The options passed to
                // PackeRoh differ from it only in the dictionary, so both use the same default
                // property byte.
                var optionen = new LzmaOptionen();

                var woerterbuchLzma = Lzma2Packer.WoerterbuchFuer(daten.Length);

                var gepacktLzma = LzmaCodec.PackeRoh(daten, new LzmaOptionen
                {
                    Woerterbuch = woerterbuchLzma
                }, false);

                return (gepacktLzma, new SevenZipKodierer
                {
                    Kennung = LzmaVerfahren.VerfahrenLzma.ToArray(),
                    EingangsStroeme = 1,
                    AusgangsStroeme = 1,
                    Eigenschaften = SevenZipOrdnerCodec.LzmaEigenschaften(
                        optionen.Eigenschaftsbyte, woerterbuchLzma)
                });

            default:
                var roh = Lzma2Packer.Packe(daten);

                // The LZMA2 property byte is derived from the dictionary size that WoerterbuchFuer
                // gives for this data length.
                var woerterbuch = Lzma2Packer.WoerterbuchFuer(daten.Length);

                return (roh, new SevenZipKodierer
                {
                    Kennung = LzmaVerfahren.VerfahrenLzma2.ToArray(),
                    EingangsStroeme = 1,
                    AusgangsStroeme = 1,
                    Eigenschaften = new[] { Lzma2Packer.EigenschaftsbyteFuer(woerterbuch) }
                });
        }
    }

    /// <summary>
    /// Lays out the file as the 32-byte start header, the data streams, the packed header if there
    /// is one, and then either the plain header or the encoded-header record.
    /// </summary>
    private static byte[] SetzeZusammen(List<byte[]> datenStroeme, byte[] kopf)
    {

        long datenGroesse = 0;

        foreach (var strom in datenStroeme)
        {
            datenGroesse += strom.Length;
        }

        byte[] kopfPack;
        byte[] kopfTlv;

        if (kopf.Length >= KopfPackenAb)
        {

            // The header is packed with LZMA. The record describing it places its packed stream
            // directly after the data streams, at offset datenGroesse.
            var woerterbuch = Lzma2Packer.WoerterbuchFuer(kopf.Length);

            kopfPack = LzmaCodec.PackeRoh(kopf, new LzmaOptionen
            {
                Woerterbuch = woerterbuch
            }, false);

            var kodierter = new SevenZipSchreibOrdner
            {
                Kodierer = new List<SevenZipKodierer>
                {
                    new SevenZipKodierer
                    {
                        Kennung = LzmaVerfahren.VerfahrenLzma.ToArray(),
                        EingangsStroeme = 1,
                        AusgangsStroeme = 1,
                        Eigenschaften = SevenZipOrdnerCodec.LzmaEigenschaften(
                            new LzmaOptionen().Eigenschaftsbyte, woerterbuch)
                    }
                },
                AusgangsGroessen = new[] { (long)kopf.Length },
                PackGroesse = kopfPack.Length,
                Pruefsumme = Crc32.Compute(kopf),
                TeilstromGroessen = new[] { (long)kopf.Length },
                TeilstromPruefsummen = new[] { Crc32.Compute(kopf) }
            };

            kopfTlv = SevenZipKopfSchreiber.SchreibeKodiertenKopf(kodierter, datenGroesse);

            // The compressed form is kept only if the packed header plus its record is smaller
            // than the plain header. Example with a 200-byte plain header packed to 150: a 40-byte
            // record totals 190 and is kept, while a 50-byte record totals 200 and falls back.
            if (kopfPack.Length + kopfTlv.Length >= kopf.Length)
            {
                kopfPack = Array.Empty<byte>();
                kopfTlv = kopf;
            }

        }
        else
        {
            kopfPack = Array.Empty<byte>();
            kopfTlv = kopf;
        }

        var ergebnis = new byte[32 + datenGroesse + kopfPack.Length + kopfTlv.Length];

        LzmaVerfahren.Signatur.CopyTo(ergebnis);

        ergebnis[6] = 0;
        // Bytes 6 and 7 after the signature hold the 7z format version pair 0 and 4.
        ergebnis[7] = 4;

        var position = 32;

        foreach (var strom in datenStroeme)
        {
            strom.CopyTo(ergebnis, position);
            position += strom.Length;
        }

        kopfPack.CopyTo(ergebnis, position);
        position += kopfPack.Length;

        kopfTlv.CopyTo(ergebnis, position);

        // Offsets count from the end of the start header at byte 32. Example: 500 data bytes and a
        // 60-byte packed header put the record at file position 592, and the stored offset is 560.
        var kopfOffset = datenGroesse + kopfPack.Length;

        // Bytes 12 to 31 hold the offset, length and CRC of the block written at the end.
        var ende = ergebnis.AsSpan(12, 20);

        BinaryPrimitives.WriteUInt64LittleEndian(ende, (ulong)kopfOffset);
        BinaryPrimitives.WriteUInt64LittleEndian(ende[8..], (ulong)kopfTlv.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(ende[16..], Crc32.Compute(kopfTlv));

        // The CRC in bytes 8 to 11 covers those 20 bytes, so it must be computed after they are
        // filled.
        BinaryPrimitives.WriteUInt32LittleEndian(ergebnis.AsSpan(8, 4), Crc32.Compute(ende));

        return ergebnis;
    }
}
