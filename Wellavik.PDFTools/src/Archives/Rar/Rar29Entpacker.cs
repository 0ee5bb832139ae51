namespace Wellavik.PDFTools.Archives.Rar;

using AlnoTo.Kompression;
using System;
using System.IO;

/// <summary>
/// Entpackt das RAR-Verfahren der Fassung 2.9 (RAR 3.x/4.x).
///
/// Es ist ein LZSS-Wörterbuch mit Huffman-Kodierung, dazu Filter, die Daten vor dem Kodieren umformen und danach 
/// zurückrechnen – die E8/E9-Sprungfilter für Programmdateien sowie Delta-, Farb- und Tonfilter. Die älteren Verfahren
/// der Fassungen 1.5 und 2.0 sind eigene, ganz andere Algorithmen und sind hier nicht umgesetzt.
/// </summary>
internal static class Rar29Entpacker
{
    // Die Huffman-Tabellen: Haupttabelle, Abstandstabelle, Tabelle der unteren Abstandsbits, Längentabelle für wiederholte Abstände und die Hilfstabelle der Bitlängen.

    private const int AnzahlHaupt = 299;
    private const int AnzahlAbstand = 60;
    private const int AnzahlNiederAbstand = 17;
    private const int AnzahlWiederholung = 28;
    private const int AnzahlBitLaengen = 20;
    /// <summary>
    /// All 404 code lengths are sent in one run. The four tables start at offsets 0, 299, 359 and
    /// 376.
    /// </summary>
    private const int TabellenGroesse = AnzahlHaupt + AnzahlAbstand + AnzahlNiederAbstand + AnzahlWiederholung;

    // Der Wert der Tabelle der unteren Abstandsbits, der den vorigen Wert wiederholt.
    private const int NiederAbstandWiederholungen = 16;

    // Längen und Abstände sind gestuft: Jede Stufe hat einen Grundwert und eine Zahl von Zusatzbits.

    private static ReadOnlySpan<byte> LaengenTabelle
    {
        // Base lengths for the 28 length codes, paired index by index with LaengenBits. The named
        // constants inside only supply the numbers 16, 20 and 28.
        get => new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 10, 12, 14, NiederAbstandWiederholungen, AnzahlBitLaengen, 24, AnzahlWiederholung, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224 };
    }
    private static ReadOnlySpan<byte> LaengenBits
    {
        get => new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5 };
    }
    internal static ReadOnlySpan<int> AbstandTabelle
    {
        // Base distances for the 60 distance codes, paired with AbstandBits. The caller adds 1, so
        // index 0 is distance 1.
        get => new int[]
        {
            0, 1, 2, 3, 4, 6, 8, 12, NiederAbstandWiederholungen, 24, 32, 48, 64, 96, 128, 192, 256, 384, 512, 768, 1024, 1536, 2048, 3072,
            4096, 6144, 8192, 12288, 16384, 24576, 32768, 49152, 65536, 98304, 131072, 196608, 262144, 327680, 393216, 458752, 524288,
            589824, 655360, 720896, 786432, 851968, 917504, 983040, 1048576, 1310720, 1572864, 1835008, 2097152, 2359296, 2621440, 2883584,
            3145728, 3407872, 3670016, 3932160,
        };
    }
    internal static ReadOnlySpan<byte> AbstandBits
    {
        get => new byte[]
        {
            0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13, 14, 14, 15, 15, NiederAbstandWiederholungen, NiederAbstandWiederholungen,
            NiederAbstandWiederholungen, NiederAbstandWiederholungen, NiederAbstandWiederholungen, NiederAbstandWiederholungen, NiederAbstandWiederholungen, NiederAbstandWiederholungen, NiederAbstandWiederholungen,
            NiederAbstandWiederholungen, NiederAbstandWiederholungen, NiederAbstandWiederholungen, NiederAbstandWiederholungen, NiederAbstandWiederholungen, 18, 18, 18, 18, 18, 18, 18, 18, 18, 18, 18, 18,
        };
    }
    private static ReadOnlySpan<byte> KurzAbstandTabelle
    {
        // Base distances for the eight short-distance symbols 263 to 270, paired with
        // KurzAbstandBits.
        get => new byte[] { 0, 4, 8, NiederAbstandWiederholungen, 32, 64, 128, 192 };
    }
    private static ReadOnlySpan<byte> KurzAbstandBits
    {
        get => new byte[] { 2, 2, 3, 4, 5, 6, 6, 6 };
    }

    /// <summary>
    /// Unpacks one file into exactly ausgepackt bytes. It throws if the stream ends early, points
    /// before the first output byte, holds PPMd or uses an unknown filter program. A declared size
    /// of zero returns an empty array without reading the stream.
    /// </summary>
    internal static byte[] Entpacke(ReadOnlySpan<byte> gepackt, long ausgepackt, int entpackFassung, string name)
    {
        if (entpackFassung < 29)
        {
            // The version is stored times ten, so 20 is reported as "2.0".
            throw new NotSupportedException(
                $"'{name}' verlangt den RAR-Entpacker der Fassung {entpackFassung / 10.0:0.0}. Hier ist " +
                "nur das Verfahren der Fassung 2.9 (RAR 3 und 4) umgesetzt; die aelteren Verfahren von RAR 1.5 und 2.0 sind eigene Algorithmen.");
        }
        if (ausgepackt == 0)
        {
            return Array.Empty<byte>();
        }

        // Der Zielpuffer wächst mit den tatsächlich ausgepackten Bytes bis zur angegebenen Größe.
        var ziel = new byte[Math.Min(ausgepackt, gepackt.Length * 2L + 1)];
        // The buffer above starts at most at twice the packed size plus one. For example, 1000
        // packed bytes and 1 MB declared give 2001 bytes.
        var leser = new RarBitleser(gepackt.ToArray());
        var haupt = new RarHuffman(AnzahlHaupt);
        var abstand = new RarHuffman(AnzahlAbstand);
        var niederAbstand = new RarHuffman(AnzahlNiederAbstand);
        var wiederholung = new RarHuffman(AnzahlWiederholung);
        // Lengths of the previous block. A table without the keep flag zeroes them, otherwise new
        // lengths are added to them modulo 16.
        var alteLaengen = new byte[TabellenGroesse];

        // Die vier zuletzt genutzten Abstände; die Befehle 259 bis 262 der Haupttabelle greifen auf sie zurück.
        var alteAbstaende = new uint[4];
        uint letzteLaenge = 0;
        uint vorigerNiederAbstand = 0;
        int niederAbstandWiederholt = 0;
        var filter = new Rar29Filter.Zustand();

        // The stream starts with a table block, so tables are read before the first symbol.
        LiesTabellen(leser, haupt, abstand, niederAbstand, wiederholung, alteLaengen, name, ref vorigerNiederAbstand, ref niederAbstandWiederholt);

        int aus = 0;
        while (aus < ausgepackt)
        {
            if (leser.IstUeberDemEnde)
            {
                throw new InvalidDataException($"Der gepackte Strom von '{name}' ist zu Ende, bevor die Datei vollstaendig war.");
            }
            int befehl = haupt.Entschluessle(leser);
            if (befehl < 256)
            {
                Sichere(ref ziel, aus, 1, ausgepackt);
                ziel[aus++] = (byte)befehl;
                continue;
            }
            // Symbols 271 to 298 start a match with a new distance. Example: 279 gives index 8,
            // base 8 + 3 = 11 and one extra bit, so length 11 or 12.
            if (befehl >= 271)
            {
                var nummer = befehl - 271;
                uint wortLaenge = (uint)LaengenTabelle[nummer] + 3;
                var bits = LaengenBits[nummer];
                if (bits > 0)
                {
                    wortLaenge += leser.Hole16() >> (16 - bits);
                    leser.Weiter(bits);
                }
                var abstandNummer = abstand.Entschluessle(leser);
                // Example: distance index 4 gives base 4 + 1 = 5 with one extra bit, so 5 or 6.
                uint wortAbstand = (uint)AbstandTabelle[abstandNummer] + 1;
                var abstandBits = AbstandBits[abstandNummer];
                if (abstandBits > 0)
                {
                    // From index 10 on, the low four bits come from the low-distance table instead
                    // of the stream.
                    if (abstandNummer > 9)
                    {
                        if (abstandBits > 4)
                        {
                            // Only the upper abstandBits - 4 bits come from the stream, shifted
                            // above the four low bits. For index 20 that is 5 bits over the base
                            // 1025.
                            wortAbstand += (leser.Hole16() >> (20 - abstandBits)) << 4;
                            leser.Weiter(abstandBits - 4);
                        }
                        // Die letzten vier Bits des Zusatzwerts kommen aus einer eigenen, kurzen Tabelle. Ihr Wert 16 heißt: den vorigen Wert nehmen
                        // und ihn auch für die nächsten 15 solchen Abstände wiederverwenden, ohne die Tabelle zu lesen.
                        if (niederAbstandWiederholt > 0)
                        {
                            niederAbstandWiederholt--;
                            wortAbstand += vorigerNiederAbstand;
                        }
                        else
                        {
                            var kurz = (uint)niederAbstand.Entschluessle(leser);
                            if (kurz == NiederAbstandWiederholungen)
                            {
                                niederAbstandWiederholt = 15;
                                wortAbstand += vorigerNiederAbstand;
                            }
                            else
                            {
                                wortAbstand += kurz;
                                vorigerNiederAbstand = kurz;
                            }
                        }
                    }
                    else
                    {
                        wortAbstand += leser.Hole16() >> (16 - abstandBits);
                        leser.Weiter(abstandBits);
                    }
                }
                // Far matches carry an implied longer length: one byte more from distance 8192 on,
                // two more from 262144 on, with the distance already including its +1.
                if (wortAbstand >= 8192)
                {
                    wortLaenge++;
                    if (wortAbstand >= 262144)
                    {
                        wortLaenge++;
                    }
                }
                // Only matches with a new distance enter the history; symbol 258 leaves it as it
                // is.
                MerkeAbstand(alteAbstaende, wortAbstand);
                letzteLaenge = wortLaenge;
                // Sichere must run before Kopiere, because Kopiere writes no further than the
                // current buffer end.
                Sichere(ref ziel, aus, wortLaenge, ausgepackt);
                Kopiere(ziel, ref aus, wortLaenge, wortAbstand, name);
                continue;
            }
            if (befehl == 256)
            {
                // Markiert das Ende des Blocks; danach können neue Huffman-Tabellen folgen oder der Strom zu Ende sein.
                bool tabelleDanach;
                if (!LiesBlockEnde(leser, haupt, abstand, niederAbstand, wiederholung, alteLaengen, name, ref vorigerNiederAbstand, ref niederAbstandWiederholt, out tabelleDanach))
                {
                    // The stream counts as finished once the declared size is reached or at most
                    // one input byte remains. Otherwise decoding goes on, with new tables only if
                    // the bit was set.
                    if (aus >= ausgepackt || leser.Adresse >= leser.Laenge - 1)
                    {
                        break;
                    }
                    if (tabelleDanach)
                    {
                        LiesTabellen(leser, haupt, abstand, niederAbstand, wiederholung, alteLaengen, name, ref vorigerNiederAbstand, ref niederAbstandWiederholt);
                    }
                }
                continue;
            }
            if (befehl == 257)
            {
                // Filters are only recorded here with the current output position; they run after
                // the whole file is unpacked.
                Rar29Filter.Lies(leser, filter, aus, name);
                continue;
            }
            if (befehl == 258)
            {
                // Derselbe Abstand und dieselbe Länge wie beim letzten Wort.
                if (letzteLaenge != 0)
                {
                    // Before the first match letzteLaenge is 0, and this symbol then writes
                    // nothing.
                    Sichere(ref ziel, aus, letzteLaenge, ausgepackt);
                    Kopiere(ziel, ref aus, letzteLaenge, alteAbstaende[0], name);
                }
                continue;
            }
            if (befehl < 263)
            {
                // Symbols 259 to 262 pick history entry 0 to 3 and move it to the front. For
                // example, 261 takes entry 2 and shifts entries 0 and 1 down one place.
                var index = befehl - 259;
                uint wortAbstand = alteAbstaende[index];
                for (var i = index; i > 0; i--)
                {
                    alteAbstaende[i] = alteAbstaende[i - 1];
                }
                alteAbstaende[0] = wortAbstand;
                var laengeNummer = wiederholung.Entschluessle(leser);
                // Lengths here use base + 2, one less than for new distances, so index 0 gives 2.
                uint wortLaenge = (uint)LaengenTabelle[laengeNummer] + 2;
                var bits = LaengenBits[laengeNummer];
                if (bits > 0)
                {
                    wortLaenge += leser.Hole16() >> (16 - bits);
                    leser.Weiter(bits);
                }
                letzteLaenge = wortLaenge;
                Sichere(ref ziel, aus, wortLaenge, ausgepackt);
                Kopiere(ziel, ref aus, wortLaenge, wortAbstand, name);
                continue;
            }
            // Ein neuer, kurzer Abstand mit der Länge 2.
            {
                // Symbols 263 to 270 map to index 0 to 7. For example, 264 gives base 4 + 1 = 5
                // plus 2 bits, so 5 to 8.
                var nummer = befehl - 263;
                uint wortAbstand = (uint)KurzAbstandTabelle[nummer] + 1;
                var bits = KurzAbstandBits[nummer];
                if (bits > 0)
                {
                    wortAbstand += leser.Hole16() >> (16 - bits);
                    leser.Weiter(bits);
                }
                MerkeAbstand(alteAbstaende, wortAbstand);
                letzteLaenge = 2;
                Sichere(ref ziel, aus, 2, ausgepackt);
                Kopiere(ziel, ref aus, 2, wortAbstand, name);
                continue;
            }
        }
        if (aus < ausgepackt)
        {
            throw new InvalidDataException($"Der gepackte Strom von '{name}' lieferte nur {aus} von {ausgepackt} Bytes.");
        }
        // Filters run on the complete output, since a filter range may reach past the symbol that
        // announced it.
        Rar29Filter.WendeAn(ziel, filter, name);
        return ziel;
    }

    /// <summary>
    /// Liest die Markierung am Ende des Blocks: Entweder folgen sogleich neue Huffman-Tabellen (dann ist das Ergebnis wahr), oder ein Bit sagt,
    /// ob nach dem Blockende neue Tabellen kommen.
    /// </summary>
    private static bool LiesBlockEnde(RarBitleser leser, RarHuffman haupt, RarHuffman abstand, RarHuffman niederAbstand, RarHuffman wiederholung,
        byte[] alteLaengen, string name, ref uint vorigerNiederAbstand, ref int niederAbstandWiederholt, out bool tabelleDanach)
    {
        // Bit 15 set means tables follow at once and one bit is consumed. Otherwise bit 14 is the
        // flag for tables later, and two bits are consumed.
        var doppelwort = leser.Hole16();
        if ((doppelwort & 0x8000) != 0)
        {
            // Die neuen Huffman-Tabellen folgen unmittelbar.
            tabelleDanach = false;
            leser.Weiter(1);
            LiesTabellen(leser, haupt, abstand, niederAbstand, wiederholung, alteLaengen, name, ref vorigerNiederAbstand, ref niederAbstandWiederholt);
            return true;
        }
        tabelleDanach = (doppelwort & 0x4000) != 0;
        leser.Weiter(2);
        return false;
    }

    private static void LiesTabellen(RarBitleser leser, RarHuffman haupt, RarHuffman abstand, RarHuffman niederAbstand, RarHuffman wiederholung,
        byte[] alteLaengen, string name, ref uint vorigerNiederAbstand, ref int niederAbstandWiederholt)
    {
        leser.AufByteGrenze();
        var kennzeichen = leser.Hole16();
        if ((kennzeichen & 0x8000) != 0)
        {
            throw new NotSupportedException($"'{name}' enthaelt einen mit PPMd gepackten Block. PPMd ist ein vollstaendig anderes Verfahren als LZSS und ist hier nicht umgesetzt.");
        }
        // A new table resets the low-distance repetition, so a count from the old block does not
        // carry over.
        vorigerNiederAbstand = 0;
        niederAbstandWiederholt = 0;
        // Bit 14 clear means lengths are sent in full, so the deltas are added to zero.
        if ((kennzeichen & 0x4000) == 0)
        {
            Array.Clear(alteLaengen);
        }
        leser.Weiter(2);

        // Zuerst die Bitlängen der Hilfstabelle. Jede steht mit vier Bits da; beim Wert 15 sagt ein weiteres Vierbit-Wort,
        // ob es wirklich 15 ist (0) oder wie viele Nullen folgen.
        var laengenBits = new byte[AnzahlBitLaengen];
        for (var i = 0; i < AnzahlBitLaengen; i++)
        {
            var wert = (int)(leser.Hole16() >> 12);
            leser.Weiter(4);
            if (wert != 15)
            {
                laengenBits[i] = (byte)wert;
                continue;
            }
            var leer = (int)(leser.Hole16() >> 12);
            leser.Weiter(4);
            if (leer == 0)
            {
                laengenBits[i] = 15;
            }
            else
            {
                // Example: a run value of 1 writes three zeros. The run is cut at the end of the
                // 20 entries.
                leer += 2;
                while (leer-- > 0 && i < AnzahlBitLaengen)
                {
                    laengenBits[i++] = 0;
                }
                // Steps back one because the for loop increments i again after the run.
                i--;
            }
        }
        var hilfstabelle = new RarHuffman(AnzahlBitLaengen);
        hilfstabelle.Baue(laengenBits);

        // Dann die Längen aller vier großen Tabellen am Stück: Werte unter 16 ändern die alte Länge, 16 und 17 wiederholen die vorige Länge,
        // 18 und 19 schreiben Nullen.
        var neueLaengen = new byte[TabellenGroesse];
        int n = 0;
        while (n < TabellenGroesse)
        {
            if (leser.IstUeberDemEnde)
            {
                throw new InvalidDataException($"Die Huffman-Tabellen von '{name}' reichen ueber das Ende des Stroms hinaus.");
            }
            var zeichen = hilfstabelle.Entschluessle(leser);
            if (zeichen < 16)
            {
                // Example: old length 14 and symbol 5 give 19 & 15 = 3.
                neueLaengen[n] = (byte)((zeichen + alteLaengen[n]) & 15);
                n++;
                continue;
            }
            int zahl;
            byte wiederholen;
            if (zeichen == NiederAbstandWiederholungen)
            {
                // Symbol 16 repeats the previous length 3 to 10 times, and 17 repeats it 11 to 138
                // times.
                zahl = (int)(leser.Hole16() >> 13) + 3;
                leser.Weiter(3);
                if (n == 0)
                {
                    throw new InvalidDataException($"Die Huffman-Tabellen von '{name}' wiederholen eine Laenge, die es nicht gibt.");
                }
                wiederholen = neueLaengen[n - 1];
            }
            else if (zeichen < 18)
            {
                zahl = (int)(leser.Hole16() >> 9) + 11;
                leser.Weiter(7);
                if (n == 0)
                {
                    throw new InvalidDataException($"Die Huffman-Tabellen von '{name}' wiederholen eine Laenge, die es nicht gibt.");
                }
                wiederholen = neueLaengen[n - 1];
            }
            else if (zeichen == 18)
            {
                // Symbol 18 writes 3 to 10 zeros, and 19 writes 11 to 138.
                zahl = (int)(leser.Hole16() >> 13) + 3;
                leser.Weiter(3);
                wiederholen = 0;
            }
            else
            {
                zahl = (int)(leser.Hole16() >> 9) + 11;
                leser.Weiter(7);
                wiederholen = 0;
            }
            while (zahl-- > 0 && n < TabellenGroesse)
            {
                neueLaengen[n++] = wiederholen;
            }
        }
        // Kept for the next block, whose lengths may be sent as deltas to these.
        Array.Copy(neueLaengen, alteLaengen, TabellenGroesse);

        haupt.Baue(neueLaengen);
        abstand.Baue(neueLaengen.AsSpan(AnzahlHaupt));
        niederAbstand.Baue(neueLaengen.AsSpan(AnzahlHaupt + AnzahlAbstand));
        wiederholung.Baue(neueLaengen.AsSpan(AnzahlHaupt + AnzahlAbstand + AnzahlNiederAbstand));
    }

    /// <summary>
    /// Vergrößert den Zielpuffer so weit, dass die nächsten Bytes Platz haben, höchstens aber bis zur Gesamtgröße.
    /// </summary>
    private static void Sichere(ref byte[] ziel, int aus, uint anzahl, long gesamt)
    {
        // Example: total 100, buffer 40, aus 38 and 10 bytes needed give bedarf 48 and a new size
        // of min(max(48, 80), 100) = 80.
        long bedarf = Math.Min(aus + (long)anzahl, gesamt);
        if (bedarf <= ziel.Length)
        {
            return;
        }
        long neu = Math.Min(Math.Max(bedarf, ziel.Length * 2L), gesamt);
        var groesser = new byte[neu];
        Array.Copy(ziel, groesser, aus);
        ziel = groesser;
    }

    /// <summary>
    /// Merkt sich einen neuen Abstand vorn in der kleinen Liste der vier zuletzt genutzten.
    /// </summary>
    private static void MerkeAbstand(uint[] alte, uint abstand)
    {
        alte[3] = alte[2];
        alte[2] = alte[1];
        alte[1] = alte[0];
        alte[0] = abstand;
    }

    /// <summary>
    /// Kopiert das ein Stück weiter vorn Stehende: LZSS, Byte für Byte von vorn nach hinten, also auch, wenn Quell- und Zielbereich sich überschneiden –
    /// so entsteht dabei aus einer kurzen Folge eine lange Wiederholung.
    /// </summary>
    private static void Kopiere(byte[] ziel, ref int aus, uint laenge, uint abstand, string name)
    {
        // Distance 0 and a distance reaching before the first output byte are rejected.
        if (abstand == 0 || abstand > aus)
        {
            throw new InvalidDataException($"'{name}' verweist auf einen Abstand von {abstand} Bytes, aber es sind erst {aus} " +
                "ausgepackt; der Strom ist verfaelscht.");
        }
        int aus_ = aus - (int)abstand;
        // The copy is cut at the buffer end, which never exceeds the declared size.
        int anzahl = (int)Math.Min(laenge, ziel.Length - (uint)aus);
        for (var i = 0; i < anzahl; i++)
        {
            // Example: distance 1 and length 5 after "a" write "aaaaa", because each byte read was
            // written one step earlier.
            ziel[aus++] = ziel[aus_++];
        }
    }
}
