/*
 * Parses the Huffman tree description of a Zstandard literals section into a flat decoding table.
 * Lies reads the weights either as direct four-bit values or, through ZstdFseTabelle and two
 * interleaved FSE states, from a compressed stream. It then infers the last symbol's weight and
 * fills 2^MaxBits entries, each holding a symbol and its code length. Entnimm decodes one literal
 * per call by peeking MaxBits bits from a ZstdRueckwaertsleser and consuming only the real code
 * length.
 */
using System;
using System.IO;

namespace Wellavik.PDFTools.Archives;

/// <summary>Liest die Huffman-Beschreibung eines Zstandard-Blocks und dekodiert Literale damit.</summary>
internal sealed class ZstdHuffmanTabelle
{
    private const int MaxBitsGrenze = 12;

    internal byte[] Symbole { get; private init; } = Array.Empty<byte>();

    internal byte[] Bits { get; private init; } = Array.Empty<byte>();

    internal int MaxBits { get; private init; }

    /// <summary>Liest die Huffman-Beschreibung und liefert die Zahl der verbrauchten Bytes.</summary>
    internal static ZstdHuffmanTabelle Lies(ReadOnlySpan<byte> daten, out int verbraucht)
    {
        if (daten.Length < 1)
        {
            throw new InvalidDataException("Die Huffman-Beschreibung ist leer.");
        }

        var kopf = daten[0];
        // The 256 slots hold up to 255 listed weights plus the inferred last one.
        var gewichte = new byte[256];
        int anzahl;
        // A header of 128 or more means direct weights: 130 announces 3 weights in 2 bytes. Below
        // 128 the header is the byte size of the FSE-compressed weights.
        if (kopf >= 128)
        {
            // Direkte Darstellung: vier Bit je Gewicht, das erste im oberen Halbbyte.
            anzahl = kopf - 127;
            var belegt = (anzahl + 1) / 2;
            if (1 + belegt > daten.Length)
            {
                throw new InvalidDataException("Die direkten Huffman-Gewichte reichen ueber den Abschnitt hinaus.");
            }
            for (var i = 0; i < anzahl; i++)
            {
                var schal = daten[1 + (i / 2)];
                gewichte[i] = (byte)(i % 2 == 0 ? schal >> 4 : schal & 0b1111);
            }
            verbraucht = 1 + belegt;
        }
        else
        {
            var gepackt = kopf;
            if (1 + gepackt > daten.Length)
            {
                throw new InvalidDataException("Die gepackten Huffman-Gewichte reichen ueber den Abschnitt hinaus.");
            }
            anzahl = LiesGepackteGewichte(daten.Slice(1, gepackt), gewichte);
            verbraucht = 1 + gepackt;
        }
        if (anzahl is < 1 or > 255)
        {
            throw new InvalidDataException($"Unbrauchbare Zahl Huffman-Gewichte: {anzahl}.");
        }

        // Das letzte Gewicht ergibt sich aus dem Rest bis zur naechsten Zweierpotenz.
        var summe = 0;
        // Each weight w > 0 stands for 2^(w-1) entries of the final table. The listed weights must
        // leave a power-of-two gap, which the implicit last symbol fills.
        for (var i = 0; i < anzahl; i++)
        {
            if (gewichte[i] > MaxBitsGrenze)
            {
                throw new InvalidDataException($"Huffman-Gewicht {gewichte[i]} ueberschreitet die Grenze.");
            }
            if (gewichte[i] > 0)
            {
                summe += 1 << (gewichte[i] - 1);
            }
        }
        if (summe == 0)
        {
            throw new InvalidDataException("Alle Huffman-Gewichte sind null.");
        }
        // The table width is one above the highest set bit of the sum, which is the smallest width
        // whose table size exceeds the sum. Example: weights 3, 2, 1 sum to 7, giving width 3 and
        // rest 1, so the last symbol gets weight 1. A sum of 4 would give width 3, rest 4 and
        // weight 3.
        var laengeGesamt = ZstdRueckwaertsleser.HoechstesBit((uint)summe) + 1;
        if (laengeGesamt > MaxBitsGrenze)
        {
            throw new InvalidDataException($"Die Huffman-Codelaenge {laengeGesamt} ueberschreitet die Grenze.");
        }
        var rest = (1 << laengeGesamt) - summe;
        // A rest that is not a power of two cannot be one symbol's share, so the tree could not be
        // completed.
        if (rest <= 0 || (rest & (rest - 1)) != 0)
        {
            throw new InvalidDataException("Die Huffman-Gewichte ergeben keinen vollstaendigen Baum.");
        }
        gewichte[anzahl] = (byte)(ZstdRueckwaertsleser.HoechstesBit((uint)rest) + 1);
        var symbolzahl = anzahl + 1;

        // Kanonische Codes der Laenge nach vergeben, danach in eine Schnelltabelle.
        var tabellenGroesse = 1 << laengeGesamt;
        var symbole = new byte[tabellenGroesse];
        var bits = new byte[tabellenGroesse];
        var position = 0;
        // The loop counter is a weight: weight w gives a code of width + 1 - w bits and 2^(w-1)
        // table entries. Low weights come first, so long codes sit at the low indices. In the
        // example symbols 2 and 3 take entries 0 and 1 with 3 bits, symbol 1 takes entries 2 and 3
        // with 2 bits, and symbol 0 takes entries 4 to 7 with 1 bit.
        for (var laenge = 1; laenge <= laengeGesamt; laenge++)
        {
            for (var symbol = 0; symbol < symbolzahl; symbol++)
            {
                if (gewichte[symbol] != laenge)
                {
                    continue;
                }
                var bitsEchterCode = laengeGesamt + 1 - laenge;
                var eintraege = 1 << (laengeGesamt - bitsEchterCode);
                if (position + eintraege > tabellenGroesse)
                {
                    throw new InvalidDataException("Die Huffman-Codes ueberfuellen die Tabelle.");
                }
                for (var j = 0; j < eintraege; j++)
                {
                    symbole[position + j] = (byte)symbol;
                    bits[position + j] = (byte)bitsEchterCode;
                }
                position += eintraege;
            }
        }
        // Together with the rest check, this makes every possible MaxBits-bit index map to a
        // symbol, which Entnimm relies on.
        if (position != tabellenGroesse)
        {
            throw new InvalidDataException("Die Huffman-Codes fuellen die Tabelle nicht aus.");
        }
        return new ZstdHuffmanTabelle { Symbole = symbole, Bits = bits, MaxBits = laengeGesamt };
    }

    /// <summary>Dekodiert das naechste Symbol aus einem rueckwaerts laufenden Strom.</summary>
    internal byte Entnimm(ZstdRueckwaertsleser leser)
    {
        // The peeked bits select the entry, and the code occupies their top bits. Skipping only
        // the code length leaves the remaining peeked bits for the next symbol.
        var index = (int)leser.Schau(MaxBits);
        leser.Ueberspringe(Bits[index]);
        return Symbole[index];
    }

    /// <summary>Liest gepackte Huffman-Gewichte, die hinter einer FSE-Tabelle im selben Abschnitt liegen.</summary>
    private static int LiesGepackteGewichte(ReadOnlySpan<byte> daten, byte[] gewichte)
    {
        var haeufigkeiten = new short[256];
        // The FSE header comes first and reports how many bytes it used. The rest of the slice is
        // the weight bitstream.
        var verbraucht = ZstdFseTabelle.LiesHaeufigkeiten(daten, MaxBitsGrenze, 6, haeufigkeiten, out var tablog, out var symbolzahl);
        var tabelle = ZstdFseTabelle.Baue(haeufigkeiten, symbolzahl, tablog);

        // Zwei FSE-Zustaende teilen sich einen rueckwaerts gelesenen Bitstrom.
        var restlaenge = daten.Length - verbraucht;
        if (restlaenge <= 0)
        {
            throw new InvalidDataException("Hinter der FSE-Tabelle der Huffman-Gewichte fehlt der Bitstrom.");
        }
        var leser = new ZstdRueckwaertsleser(daten.ToArray(), verbraucht, restlaenge);
        // The initial states are read in order, state 1 then state 2, each tablog bits wide.
        var zustand1 = (int)leser.Lies(tablog);
        var zustand2 = (int)leser.Lies(tablog);

        var anzahl = 0;
        while (true)
        {
            // One pass can add up to three weights, so stopping at 254 keeps all writes inside the
            // 256-slot array. Lies rejects counts above 255.
            if (anzahl >= 254)
            {
                throw new InvalidDataException("Zu viele Huffman-Gewichte im Strom.");
            }
            gewichte[anzahl++] = tabelle.Eintraege[zustand1].Symbol;
            zustand1 = Fortschreibe(tabelle, zustand1, leser);
            // Once Rest is negative the bits are used up. The other state still holds one
            // undelivered weight, which is emitted before stopping.
            if (leser.Rest < 0)
            {
                gewichte[anzahl++] = tabelle.Eintraege[zustand2].Symbol;
                break;
            }
            gewichte[anzahl++] = tabelle.Eintraege[zustand2].Symbol;
            zustand2 = Fortschreibe(tabelle, zustand2, leser);
            if (leser.Rest < 0)
            {
                gewichte[anzahl++] = tabelle.Eintraege[zustand1].Symbol;
                break;
            }
        }
        return anzahl;
    }

    private static int Fortschreibe(ZstdFseTabelle tabelle, int zustand, ZstdRueckwaertsleser leser)
    {
        var eintrag = tabelle.Eintraege[zustand];
        // The next state is the entry's base plus Bits freshly read bits.
        return eintrag.NeuerZustand + (int)leser.Lies(eintrag.Bits);
    }
}
