/*
 * Rebuilds one file's bytes from an RAR5 compressed stream into a buffer whose size is known
 * before decoding starts. Entpacke drives the loop: LiesBlockKopf finds where each block ends,
 * LiesTabellen rebuilds the four Huffman trees when a block brings new ones, and each decoded
 * entry becomes a literal byte, a recorded filter range, or a back-reference copied by Kopiere.
 * The trees, the four most recent distances and the last length persist across blocks. Filter
 * ranges are only collected during decoding and are applied to the finished buffer at the very
 * end.
 */
using Wellavik.PDFTools.Archives;

namespace Wellavik.PDFTools.Archives.Rar;

/// <summary>
/// Entpackt einen Datenstrom des RAR5-Verfahrens.
/// 
/// Der Ablauf im Block: erst die Laengen eines Vorbaums mit 20 Zeichen, mit ihm die Laengen der vier Huffman-Baeume,
/// dann die Eintraege selbst. Ein Eintrag ist 0..255 ein Byte, 256 ein Filter, darueber die letzte Laenge nochmals,
/// ein alter oder ein neu gerechneter Abstand. Ein Abstand zaehlt von hinten im bisher ausgepackten Teil; das Ziel
/// hat von Anfang an die angekuendigte Groesse.
/// </summary>
internal static class Rar5Entpacker
{
    /// <summary>
    /// 306 main symbols: 0..255 literals, 256 filter, 257 repeat, 258..261 the four old distances,
    /// and 262..305 the 44 length slots.
    /// </summary>
    private const int AnzahlHaupt = 306;
    private const int AnzahlAbstand = 0x40;
    private const int AnzahlNiederAbstand = 0x10;
    private const int AnzahlWiederholung = 0x2C;
    private const int AnzahlBitLaengen = 20;
    /// <summary>
    /// 306 + 64 + 16 + 44 = 430 code lengths, read in one run and then cut into the four trees in
    /// this order.
    /// </summary>
    private const int TabellenGroesse = AnzahlHaupt + AnzahlAbstand + AnzahlNiederAbstand + AnzahlWiederholung;

    internal static byte[] Entpacke(ReadOnlySpan<byte> gepackt, long ausgepackt, int woerterbuchBits, string name)
    {
        // A negative size means the size is unknown; the buffer cannot be allocated without it, so
        // decoding is refused.
        if (ausgepackt < 0)
        {
            throw new NotSupportedException("'" + name + "' nennt seine ausgepackte Groesse nicht im Voraus; das wird hier nicht entpackt.");
        }
        if (ausgepackt == 0)
        {
            return [];
        }

        byte[] ziel = new byte[ausgepackt];
        RarBitleser leser = new(gepackt.ToArray());
        // These trees outlive each block. A block whose header lacks the table flag keeps decoding
        // with the previous block's trees.
        RarHuffman haupt = new(AnzahlHaupt), abstand = new(AnzahlAbstand), niederAbstand = new(AnzahlNiederAbstand), wiederholung = new(AnzahlWiederholung);
        List<Rar5Filter.Eintrag> filter = [];
        // All four start at zero, so a stream that uses an old distance before any real one
        // reaches Kopiere with distance 0 and is rejected there.
        uint[] alteAbstaende = new uint[4];
        uint letzteLaenge = 0;
        int aus = 0;

        // The first block must carry tables; otherwise the trees stay unbuilt.
        BlockKopf block = LiesBlockKopf(leser, name);
        LiesTabellen(leser, block, haupt, abstand, niederAbstand, wiederholung, name);
        while (aus < ziel.Length)
        {
            // Am Blockende steht ein neuer Kopf, ausser der letzte Block reicht bis ans Ende des Stroms.
            if (AmBlockEnde(leser, block))
            {
                // Decoding stops only when the last block flag is set and the reader has reached
                // the final byte. Any remaining shortfall is reported after the loop.
                if (block.LetzterDerDatei && leser.Adresse >= leser.Laenge - 1)
                {
                    break;
                }
                block = LiesBlockKopf(leser, name);
                LiesTabellen(leser, block, haupt, abstand, niederAbstand, wiederholung, name);
                continue;
            }
            if (leser.IstUeberDemEnde)
            {
                throw new InvalidDataException("Der gepackte Strom von '" + name + "' ist zu Ende, bevor die Datei vollstaendig war.");
            }

            int eintrag = haupt.Entschluessle(leser);
            // Symbols 0..255 are literal bytes and are written directly.
            if (eintrag < 256)
            {
                ziel[aus++] = (byte)eintrag;
            }
            else if (eintrag == 256)
            {
                LiesFilter(leser, filter, aus, name);
            }
            else
            {
                uint laenge, abstandInBytes;
                if (eintrag == 257)
                {
                    if (letzteLaenge == 0)
                    {
                        // A repeat before any length has been set does nothing and copies no
                        // bytes.
                        continue;
                    }
                    laenge = letzteLaenge;
                    abstandInBytes = alteAbstaende[0];
                }
                else if (eintrag < 262)
                {
                    // Symbols 258..261 select old distance 0..3, and the selected one moves to the
                    // front. For example, with [a,b,c,d], symbol 260 gives [c,a,b,d].
                    int stelle = eintrag - 258;
                    uint abstandAlt = alteAbstaende[stelle];
                    for (int i = stelle; i > 0; i--)
                    {
                        alteAbstaende[i] = alteAbstaende[i - 1];
                    }
                    alteAbstaende[0] = abstandAlt;
                    abstandInBytes = abstandAlt;
                    int stelleLaenge = wiederholung.Entschluessle(leser);
                    laenge = StelleZuLaenge(leser, (uint)stelleLaenge);
                    letzteLaenge = laenge;
                }
                else
                {
                    laenge = StelleZuLaenge(leser, (uint)(eintrag - 262));
                    int stelleAbstand = abstand.Entschluessle(leser);
                    // For slots 0..3 the distance is slot + 1. Otherwise the extra bit count is
                    // slot/2 - 1 and the base is 1 + ((2 | slot&1) << bits). Slot 4 gives 5 plus
                    // one raw bit, so 5 or 6. Slot 10 gives 33 plus four bits.
                    uint abstandGrundwert = (uint)stelleAbstand;
                    abstandInBytes = 1;
                    int zusatzbits = 0;
                    if (abstandGrundwert < 4)
                    {
                        zusatzbits = 0;
                        abstandInBytes += abstandGrundwert;
                    }
                    else
                    {
                        zusatzbits = (int)(abstandGrundwert / 2) - 1;
                        abstandInBytes += (2 | (abstandGrundwert & 1)) << zusatzbits;
                    }
                    if (zusatzbits > 0)
                    {
                        // With four or more extra bits, the lowest four come from the low-distance
                        // tree rather than as raw bits. With exactly four, none are raw.
                        if (zusatzbits >= 4)
                        {
                            if (zusatzbits > 4)
                            {
                                // Takes the top zusatzbits-4 raw bits of the lookahead and places
                                // them above the four bits that the tree supplies.
                                abstandInBytes += (leser.Hole32() >> (36 - zusatzbits)) << 4;
                                leser.Weiter(zusatzbits - 4);
                            }
                            abstandInBytes += (uint)niederAbstand.Entschluessle(leser);
                        }
                        else
                        {
                            abstandInBytes += leser.Hole32() >> (32 - zusatzbits);
                            leser.Weiter(zusatzbits);
                        }
                    }
                    // Longer distances add to the length: +1 above 0x100, +2 above 0x2000, +3
                    // above 0x40000. A distance of 0x3000 turns length 5 into 7.
                    if (abstandInBytes > 0x100)
                    {
                        laenge++;
                        if (abstandInBytes > 0x2000)
                        {
                            laenge++;
                            if (abstandInBytes > 0x40000)
                            {
                                laenge++;
                            }
                        }
                    }
                    MerkeAbstand(alteAbstaende, abstandInBytes);
                    letzteLaenge = laenge;
                }
                Kopiere(ziel, ref aus, laenge, abstandInBytes, name);
            }
        }
        if (aus < ziel.Length)
        {
            throw new InvalidDataException(
                $"Der gepackte Strom von '{name}' lieferte nur {aus} von {ziel.Length} Bytes.");
        }
        // Filter ranges start at aus plus an offset, so they can reach bytes not yet written. They
        // are therefore applied only once the whole buffer is filled.
        Rar5Filter.WendeAn(ziel, filter);
        return ziel;
    }

    /// <summary>Das Blockende: die letzte Adresse des Blocks und die Zahl der gueltigen Bits in ihrem letzten Byte.</summary>
    private static bool AmBlockEnde(RarBitleser leser, BlockKopf block)
        => leser.Adresse > block.EndeAdresse ||
           (leser.Adresse == block.EndeAdresse && !(leser.Bit < block.EndeBits));

    /// <summary>
    /// Block header layout: a flags byte, a check byte, then one to three little-endian size bytes.
    /// The size counts the bytes after the header.
    /// </summary>
    private static BlockKopf LiesBlockKopf(RarBitleser leser, string name)
    {
        // Block headers always start on a byte boundary, so any leftover bits of the previous
        // block are skipped first.
        leser.AufByteGrenze();
        if (leser.IstUeberDemEnde)
        {
            throw new InvalidDataException("Der Strom von '" + name + "' endet vor einem Blockkopf.");
        }

        byte pruefsumme = (byte)(leser.Hole16() >> 8);
        leser.Weiter(8);
        // Bits 3-4 of the first byte give the size byte count minus one. Value 3 would mean four
        // bytes, which is rejected.
        int bytes = (pruefsumme >> 3 & 0x03) + 1;
        if (bytes == 4)
        {
            throw new InvalidDataException("Der Blockkopf in '" + name + "' nennt eine unzulaessige Groesse.");
        }

        byte kopfBytes = (byte)(leser.Hole16() >> 8);
        leser.Weiter(8);
        int groesse = 0;
        for (int i = 0; i < bytes; i++)
        {
            groesse += (int)(leser.Hole16() >>> 8) << (i * 8);
            leser.Weiter(8);
        }
        // The check byte must equal 0x5A xor the first byte xor every size byte. Any difference
        // rejects the stream.
        byte erwartet = (byte)(0x5A ^ pruefsumme ^ groesse ^ (groesse >> 8) ^ (groesse >> 16));
        if (erwartet != kopfBytes)
        {
            throw new InvalidDataException("Die Pruefsumme eines Blockkopfs in '" + name + "' stimmt nicht; der Strom ist verfaelscht.");
        }
        if (groesse < 0)
        {
            throw new InvalidDataException("Der Blockkopf in '" + name + "' nennt eine negative Groesse.");
        }

        // EndeAdresse is the address of the block's last byte. EndeBits (1..8) says how many bits
        // of that byte belong to the block. A first byte of 0xC7 means: last block, tables follow,
        // all 8 bits valid, one size byte.
        int endeAdresse = leser.Adresse + groesse - 1;
        return new BlockKopf
        {
            EndeAdresse = endeAdresse,
            EndeBits = (pruefsumme & 0x07) + 1,
            LetzterDerDatei = (pruefsumme & 0x40) != 0,
            TabelleFolgt = (pruefsumme & 0x80) != 0
        };
    }

    private static void LiesTabellen(RarBitleser leser, BlockKopf block, RarHuffman haupt,
        RarHuffman abstand, RarHuffman niederAbstand, RarHuffman wiederholung, string name)
    {
        if (!block.TabelleFolgt)
        {
            return;
        }

        // Reads 20 four-bit lengths for the precode. The value 15 is an escape: if the next nibble
        // is 0 the length is 15, and if it is n, n + 2 lengths become zero (15 followed by 3 gives
        // five zeros).
        byte[] vorher = new byte[AnzahlBitLaengen];
        for (int i = 0; i < AnzahlBitLaengen; i++)
        {
            int bitzahl = (int)(leser.Hole16() >>> 12);
            leser.Weiter(4);
            if (bitzahl != 15)
            {
                vorher[i] = (byte)bitzahl;
                continue;
            }
            int nullen = (int)(leser.Hole16() >>> 12);
            leser.Weiter(4);
            if (nullen == 0)
            {
                vorher[i] = 15;
                continue;
            }
            nullen += 2;
            while (nullen-- > 0 && i < AnzahlBitLaengen)
            {
                vorher[i++] = 0;
            }
            // Steps back one because the for loop adds one again.
            i--;
        }

        RarHuffman vorher2 = new(AnzahlBitLaengen);
        vorher2.Baue(vorher);

        byte[] laengen = new byte[TabellenGroesse];
        for (int i = 0; i < TabellenGroesse;)
        {
            if (leser.IstUeberDemEnde)
            {
                throw new InvalidDataException("Die Huffman-Tabellen von '" + name + "' reichen ueber das Ende des Stroms hinaus.");
            }
            int zeichen = vorher2.Entschluessle(leser);
            // Precode symbols 0..15 are lengths. 16 and 17 repeat the previous length 3..10 or
            // 11..138 times. 18 and 19 write that many zeros. Every run stops at the table end.
            if (zeichen < 16)
            {
                laengen[i] = (byte)zeichen;
                i++;
                continue;
            }
            int nullen;
            if (zeichen == 16)
            {
                nullen = (int)(leser.Hole16() >>> 13) + 3;   // 3 Bits
                leser.Weiter(3);
                if (i == 0)
                {
                    throw new InvalidDataException("Die Huffman-Tabellen von '" + name + "' wiederholen eine Laenge, die es nicht gibt.");
                }
                while (nullen-- > 0 && i < TabellenGroesse)
                {
                    laengen[i] = laengen[i - 1];
                    i++;
                }
            }
            else if (zeichen < 18)      // 17: sieben Bits
            {
                nullen = (int)(leser.Hole16() >>> 9) + 11;
                leser.Weiter(7);
                // A repeat at position 0 has no previous length to copy.
                if (i == 0)
                {
                    throw new InvalidDataException("Die Huffman-Tabellen von '" + name + "' wiederholen eine Laenge, die es nicht gibt.");
                }
                while (nullen-- > 0 && i < TabellenGroesse)
                {
                    laengen[i] = laengen[i - 1];
                    i++;
                }
            }
            else
            {
                nullen = zeichen == 18 ? (int)(leser.Hole16() >>> 13) + 3 : (int)(leser.Hole16() >>> 9) + 11;
                leser.Weiter(zeichen == 18 ? 3 : 7);
                while (nullen-- > 0 && i < TabellenGroesse)
                {
                    laengen[i++] = 0;
                }
            }
        }
        // Each tree is built from its own slice of the 430 lengths, starting where the previous
        // tree's symbols end.
        haupt.Baue(laengen);
        abstand.Baue(laengen.AsSpan(AnzahlHaupt));
        niederAbstand.Baue(laengen.AsSpan(AnzahlHaupt + AnzahlAbstand));
        wiederholung.Baue(laengen.AsSpan(AnzahlHaupt + AnzahlAbstand + AnzahlNiederAbstand));
    }

    /// <summary>
    /// Slots 0..7 give lengths 2..9. From slot 8 on, the extra bit count is slot/4 - 1 and the base
    /// is 2 + ((4 | slot&amp;3) &lt;&lt; bits). Slot 8 gives 10 plus one raw bit, so 10 or 11.
    /// </summary>
    private static uint StelleZuLaenge(RarBitleser leser, uint stelle)
    {
        uint laenge = 2;
        int zusatzbits;
        if (stelle < 8)
        {
            zusatzbits = 0;
            laenge += stelle;
        }
        else
        {
            zusatzbits = (int)(stelle / 4) - 1;
            laenge += (4 | (stelle & 3)) << zusatzbits;
        }
        if (zusatzbits > 0)
        {
            laenge += leser.Hole32() >> (32 - zusatzbits);
            leser.Weiter(zusatzbits);
        }
        return laenge;
    }

    /// <summary>
    /// Reads the start offset, the length, three bits of type and, only for type 0, five bits
    /// giving 1..32 channels. All these bits are consumed even when the range is then dropped.
    /// </summary>
    private static void LiesFilter(RarBitleser leser, List<Rar5Filter.Eintrag> filter, int aus, string name)
    {
        uint blockStart = LiesFilterZahl(leser);
        uint blockLaenge = LiesFilterZahl(leser);
        // Leere Bereiche und Bereiche ueber 4 Mebibyte werden verworfen.
        if (blockLaenge == 0 || blockLaenge > 4194304)
        {
            blockLaenge = 0;
        }
        int typStelle = (int)(leser.Hole16() >>> 13);
        leser.Weiter(3);
        int kanaele = 0;
        if (typStelle == 0)
        {
            kanaele = (int)(leser.Hole16() >>> 11) + 1;
            leser.Weiter(5);
        }
        // The limit is checked before adding, so the list can still hold up to 8193 entries.
        if (filter.Count > 8192)
        {
            throw new InvalidDataException("'" + name + "' meldet unglaubwuerdig viele Filterbereiche an.");
        }
        if (blockLaenge > 0)
        {
            filter.Add(new Rar5Filter.Eintrag(aus + blockStart, (int)blockLaenge, typStelle, kanaele));
        }
    }

    /// <summary>
    /// Two bits give a byte count of 1..4, followed by that many little-endian bytes. Bits 01 with
    /// bytes 0x34, 0x12 yield 0x1234.
    /// </summary>
    private static uint LiesFilterZahl(RarBitleser leser)
    {
        int byteZahl = (int)(leser.Hole16() >>> 14) + 1;
        leser.Weiter(2);
        uint wert = 0;
        for (int i = 0; i < byteZahl; i++)
        {
            wert += (leser.Hole16() >> 8) << (i * 8);
            leser.Weiter(8);
        }
        return wert;
    }

    /// <summary>Der neu berechnete Abstand kommt vorn in die Liste der vier letzten.</summary>
    private static void MerkeAbstand(uint[] alte, uint abstand)
    {
        alte[3] = alte[2];
        alte[2] = alte[1];
        alte[1] = alte[0];
        alte[0] = abstand;
    }

    private static void Kopiere(byte[] ziel, ref int aus, uint laenge, uint abstand, string name)
    {
        // A distance may reach back at most to the first output byte; zero is invalid too.
        if (abstand == 0 || abstand > (uint)aus)
        {
            throw new InvalidDataException(
                $"'{name}' verweist auf einen Abstand von {abstand} Bytes, aber es sind erst {aus} " +
                $"ausgepackt; der Strom ist verfaelscht.");
        }
        int quelle = aus - (int)abstand;
        int bis = (int)Math.Min(laenge, ziel.Length - aus);
        // Copies forward one byte at a time, so an overlapping reference repeats a pattern.
        // Distance 1 with length 5 writes the last byte five more times. The copy is also clipped
        // at the buffer end.
        for (int i = 0; i < bis; i++)
        {
            ziel[aus++] = ziel[quelle++];
        }
    }

    /// <summary>
    /// Holds where the current block stops and its two flags, as parsed by LiesBlockKopf and
    /// consulted by AmBlockEnde and LiesTabellen.
    /// </summary>
    private sealed class BlockKopf
    {
        internal int EndeAdresse { get; init; }
        internal int EndeBits { get; init; }
        internal bool LetzterDerDatei { get; init; }
        internal bool TabelleFolgt { get; init; }
    }
}
