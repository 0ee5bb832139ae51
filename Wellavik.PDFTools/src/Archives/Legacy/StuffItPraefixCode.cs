using System;
using System.Collections.Generic;
using System.IO;

namespace Wellavik.PDFTools.Archives.Legacy
{
    /// <summary>
    /// Ein bitweise gelesener StuffIt-Praefixcode, gebraucht in <see cref="StuffItEntpacker"/>.
    /// <para/>
    /// Ein Code wird entweder kanonisch aus Bit-Laengen aufgebaut (<see cref="AusLaengen"/>:
    /// kuerzere Codes zuerst, gleichlange der Symbolreihenfolge nach) oder Symbol fuer Symbol
    /// eingetragen (<see cref="TrageNiedrigZuerst"/>).
    /// </summary>
    internal sealed class StuffItPraefixCode
    {
        private const int GroessteLaenge = 32;

        // Der Decodierbaum: je Knoten ein Paar mit den Kindknoten fuer Bit 0 und Bit 1
        // (-1 = kein Kind). Ein Eintrag mit einem ersten Wert unter -1 ist ein Blatt;
        // der Wert kodiert das Symbol.
        private readonly List<int[]> _knoten;

        public StuffItPraefixCode()
        {
            // Node 0 is the root. A code with no symbols rejects the first bit it reads.
            _knoten = [new int[] { -1, -1 }];
        }

        private static int Blatt(int symbol)
        {
            // Leaves store -(symbol + 2) so that -1 stays free to mean "no child". Symbol 0
            // becomes -2.
            return -(symbol + 2);
        }

        /// <summary>
        /// Baut den kanonischen Praefixcode mit den gegebenen Bit-Laengen (Laengen ausserhalb
        /// von 1 bis 32 = Symbol unbenutzt); Canonical-Huffman-Logik wie in Deflate.
        /// </summary>
        public static StuffItPraefixCode AusLaengen(ReadOnlySpan<int> laengen)
        {
            StuffItPraefixCode code = new StuffItPraefixCode();

            // Example: lengths {2, 1, 2} give symbol 1 the code 0, symbol 0 the code 10 and symbol
            // 2 the code 11. Codes that leave gaps are accepted, and an unused bit pattern fails
            // only when it is read.
            long wert = 0;
            for (int bits = 1; bits <= GroessteLaenge; bits++)
            {
                for (int s = 0; s < laengen.Length; s++)
                {
                    if (laengen[s] != bits)
                    {
                        continue;
                    }
                    // If this length has more codes than there are free patterns, the lengths are
                    // overfull.
                    if (wert >= (1L << bits))
                    {
                        throw new InvalidDataException(
                            "Die StuffIt-Codelaengen ergeben keinen gueltigen Praefixcode (ueberbelegt).");
                    }
                    code.Trage(s, wert, bits, hoechstesZuerst: true);
                    wert++;
                }
                // Moving to the next length appends a 0 bit to the next free code.
                wert <<= 1;
            }
            return code;
        }

        /// <summary>
        /// Traegt ein Symbol mit einem festen Code ein, dessen niedrigstwertiges Bit zuerst
        /// gelesen wird.
        /// </summary>
        public void TrageNiedrigZuerst(int symbol, int wert, int laenge)
        {
            Trage(symbol, wert, laenge, hoechstesZuerst: false);
        }

        private void Trage(int symbol, long wert, int laenge, bool hoechstesZuerst)
        {
            if (laenge < 1 || laenge > GroessteLaenge)
            {
                throw new InvalidDataException("Eine StuffIt-Codelaenge liegt ausserhalb von 1 bis 32.");
            }

            int knoten = 0;
            for (int i = 0; i < laenge; i++)
            {
                int bit = (int)(hoechstesZuerst ? ((wert >> (laenge - 1 - i)) & 1) : ((wert >> i) & 1));
                int[] n = _knoten[knoten];
                // Passing through a leaf means a shorter code is a prefix of this one.
                if (n[0] < -1)
                {
                    throw new InvalidDataException("Der StuffIt-Praefixcode ist nicht praefixfrei.");
                }
                if (i == laenge - 1)
                {
                    // An occupied slot holds either an equal code or the start of a longer one.
                    if (n[bit] != -1)
                    {
                        throw new InvalidDataException("Der StuffIt-Praefixcode ist nicht praefixfrei.");
                    }
                    int blatt = _knoten.Count;
                    _knoten.Add([Blatt(symbol), Blatt(symbol)]);
                    n[bit] = blatt;
                }
                else
                {
                    if (n[bit] == -1)
                    {
                        n[bit] = _knoten.Count;
                        _knoten.Add([-1, -1]);
                    }
                    knoten = n[bit];
                }
            }
        }

        /// <summary>
        /// Liest das naechste Symbol aus dem Bit-Strom.
        /// </summary>
        public int Lies(StuffItBitLeser leser)
        {
            int knoten = 0;
            // Ein Code ist nie laenger als 32 Bit.
            for (int i = 0; i <= GroessteLaenge; i++)
            {
                int[] n = _knoten[knoten];
                if (n[0] < -1)
                {
                    return -n[0] - 2;
                }
                int naechstes = n[leser.Bit()];
                if (naechstes == -1)
                {
                    throw new InvalidDataException(
                        "Der StuffIt-Datenstrom enthaelt einen Code, den die Codetabelle nicht kennt.");
                }
                knoten = naechstes;
            }
            throw new InvalidDataException("Der StuffIt-Praefixcode ist tiefer als 32 Bit.");
        }
    }
}
