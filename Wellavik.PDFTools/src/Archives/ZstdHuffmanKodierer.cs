/*
 * Turns symbol counts for up to 129 literal values into a Zstandard Huffman encoder. Baue derives
 * code lengths capped at twelve bits, converts them to weights, assigns canonical codes and packs
 * the weights into the direct four-bit description; it returns null when the section cannot be
 * coded this way. Lengths, codes and description are fixed after construction, and KodiereStrom
 * uses Codes and Laengen to write a block of literals backwards. Codes are assigned in the same
 * order in which ZstdHuffmanTabelle.Lies fills its table, so reading the description back yields
 * the same codes.
 */
using System;

namespace Wellavik.PDFTools.Archives;

/// <summary>Baut aus Haeufigkeiten einen Huffman-Code und schreibt ihn nach RFC 8878.</summary>
internal sealed class ZstdHuffmanKodierer
{
    private const int MaxLaenge = 12;
    private const int MaxSymbolFuerDirekteGewichte = 128;

    private ZstdHuffmanKodierer(int maxBits, byte[] laengen, ushort[] codes, byte[] beschreibung)
    {
        MaxBits = maxBits;
        Laengen = laengen;
        Codes = codes;
        Beschreibung = beschreibung;
    }

    internal int MaxBits { get; }

    internal byte[] Laengen { get; }

    internal ushort[] Codes { get; }

    internal byte[] Beschreibung { get; }

    /// <summary>Baut den Code. Null: zu wenige oder zu viele Symbole, der Abschnitt kommt woanders hin.</summary>
    internal static ZstdHuffmanKodierer? Baue(int[] zaehler)
    {
        // Finds the highest used symbol and counts the used ones. The description lists weights up
        // to the highest index, so that index, not the count, limits its size.
        var hoechstes = -1;
        var verschiedene = 0;
        for (var i = 0; i < zaehler.Length; i++)
        {
            if (zaehler[i] > 0)
            {
                hoechstes = i;
                verschiedene++;
            }
        }
        // One symbol cannot form a two-leaf tree, and a highest index above 128 would push the
        // header byte 127 + hoechstes past 255.
        if (verschiedene < 2 || hoechstes > MaxSymbolFuerDirekteGewichte)
        {
            return null;
        }
        var symbolzahl = hoechstes + 1;
        var laengen = Codelaengen(zaehler, symbolzahl);
        var maxBits = 0;
        foreach (var laenge in laengen)
        {
            if (laenge > maxBits)
            {
                maxBits = laenge;
            }
        }
        if (maxBits is < 1 or > MaxLaenge)
        {
            return null;
        }

        // Gewicht = hoechste Laenge + 1 - Bitzahl, null fuer unbenutzte Symbole.
        var huellwerte = new byte[symbolzahl];
        for (var i = 0; i < symbolzahl; i++)
        {
            // Example: counts 5, 3, 1, 1 for symbols 0 to 3 give lengths 1, 2, 3, 3, so maxBits is
            // 3 and the weights are 3, 2, 1, 1.
            huellwerte[i] = laengen[i] == 0 ? (byte)0 : (byte)(maxBits + 1 - laengen[i]);
        }

        // Kanonische Codes: laengste Codes zuerst vergeben, innerhalb einer Laenge aufsteigend nach Symbol.
        var codes = new ushort[symbolzahl];
        // naechster counts slots of maxBits-bit width. A code of length L takes 2^(maxBits-L)
        // slots and is the slot start shifted right. In the example symbols 2 and 3 get 000 and
        // 001, symbol 1 gets 01 (slot 2 >> 1), symbol 0 gets 1 (slot 4 >> 2), and naechster ends
        // at 8.
        var naechster = 0;
        for (var laenge = maxBits; laenge >= 1; laenge--)
        {
            var huellwert = maxBits + 1 - laenge;
            for (var symbol = 0; symbol < symbolzahl; symbol++)
            {
                if (huellwerte[symbol] != huellwert)
                {
                    continue;
                }
                var beschnittenBits = maxBits - laenge;
                codes[symbol] = (ushort)(naechster >> beschnittenBits);
                naechster += 1 << beschnittenBits;
            }
        }
        // Only a complete prefix code fills exactly 2^maxBits slots, and the reader infers the
        // last weight on that assumption.
        if (naechster != 1 << maxBits)
        {
            return null;
        }
        var hoechstes2 = hoechstes;
        // The header 127 + hoechstes announces hoechstes weights, two per byte with the even index
        // in the high nibble. The highest symbol's weight is left out because the reader infers it
        // from the remaining slots. In the example the bytes are 130, 0x32, 0x10.
        var beschreibung = new byte[1 + ((hoechstes2 + 1) / 2)];
        beschreibung[0] = (byte)(127 + hoechstes2);
        for (var i = 0; i < hoechstes2; i++)
        {
            if (i % 2 == 0)
            {
                beschreibung[1 + (i / 2)] |= (byte)(huellwerte[i] << 4);
            }
            else
            {
                beschreibung[1 + (i / 2)] |= huellwerte[i];
            }
        }
        return new ZstdHuffmanKodierer(maxBits, laengen, codes, beschreibung);
    }

    /// <summary>Kodiert die Literale in den rueckwaerts laufenden Strom.</summary>
    internal byte[] KodiereStrom(ReadOnlySpan<byte> literale)
    {
        var schreiber = new ZstdBitschreiber();
        // Literals are written last to first so that a reader consuming the stream from its end
        // gets them in original order. Every literal must have had a nonzero count when the code
        // was built. Otherwise the lookup falls outside Codes or finds a zero length.
        for (var i = literale.Length - 1; i >= 0; i--)
        {
            var symbol = literale[i];
            schreiber.Schreibe(Codes[symbol], Laengen[symbol]);
        }
        return schreiber.Beende();
    }

    /// <summary>Huffmanbaum mit Begrenzung auf zwoelf Bit; ohne Begrenzung gaebe es zu weitschweifige Codes.</summary>
    private static byte[] Codelaengen(int[] zaehler, int symbolzahl)
    {
        // The counts are copied to longs so that the halving below leaves the caller's array
        // untouched.
        var gewichte = new long[symbolzahl];
        for (var i = 0; i < symbolzahl; i++)
        {
            gewichte[i] = zaehler[i];
        }
        while (true)
        {
            var baum = BaueBaum(gewichte, symbolzahl);
            var maxBits = 0;
            foreach (var bits in baum)
            {
                if (bits > maxBits)
                {
                    maxBits = bits;
                }
            }
            if (maxBits <= MaxLaenge)
            {
                return baum;
            }
            // The tree is too deep, so every count above 1 is halved and the tree is rebuilt.
            // Counts of 1 stay at 1, so no used symbol disappears. Once all counts reach 1, a tree
            // over at most 129 symbols is at most eight deep, so the loop ends.
            for (var i = 0; i < symbolzahl; i++)
            {
                if (gewichte[i] > 1)
                {
                    gewichte[i] /= 2;
                }
            }
        }
    }

    /// <summary>
    /// Huffman merge over index arrays. Leaves occupy 0 to symbolzahl-1, each merge creates a node
    /// at naechster, and eltern links each node to its parent. 2 * symbolzahl + 1 slots cover the
    /// at most symbolzahl - 1 inner nodes. Each round scans linearly for the two lightest active
    /// nodes.
    /// </summary>
    private static byte[] BaueBaum(long[] f, int symbolzahl)
    {
        var gesamt = 2 * symbolzahl + 1;
        var gewicht = new long[gesamt];
        var eltern = new int[gesamt];
        var aktiv = new bool[gesamt];
        Array.Fill(eltern, -1);
        var naechster = symbolzahl;
        var anzahl = 0;
        for (var i = 0; i < symbolzahl; i++)
        {
            if (f[i] > 0)
            {
                gewicht[i] = f[i];
                aktiv[i] = true;
                anzahl++;
            }
        }
        while (anzahl > 1)
        {
            var kleinstes = -1;
            var zweitkleinstes = -1;
            for (var i = 0; i < naechster; i++)
            {
                if (!aktiv[i])
                {
                    continue;
                }
                // Strict comparisons keep the lower index when weights tie, so the resulting
                // lengths are deterministic.
                if (kleinstes < 0 || gewicht[i] < gewicht[kleinstes])
                {
                    zweitkleinstes = kleinstes;
                    kleinstes = i;
                }
                else if (zweitkleinstes < 0 || gewicht[i] < gewicht[zweitkleinstes])
                {
                    zweitkleinstes = i;
                }
            }
            aktiv[kleinstes] = false;
            aktiv[zweitkleinstes] = false;
            gewicht[naechster] = gewicht[kleinstes] + gewicht[zweitkleinstes];
            aktiv[naechster] = true;
            eltern[kleinstes] = naechster;
            eltern[zweitkleinstes] = naechster;
            naechster++;
            anzahl--;
        }
        var tiefe = new byte[symbolzahl];
        for (var symbol = 0; symbol < symbolzahl; symbol++)
        {
            if (f[symbol] == 0)
            {
                continue;
            }
            // The depth is the number of parent hops up to the root. A symbol without a parent
            // would have depth 0 and is given length 1.
            var niveau = 0;
            var knoten = symbol;
            while (eltern[knoten] >= 0)
            {
                knoten = eltern[knoten];
                niveau++;
            }
            tiefe[symbol] = (byte)Math.Max(1, niveau);
        }
        return tiefe;
    }
}
