/*
 * Decodes a single StuffIt archive entry into a byte array of exactly the stated length. It picks
 * one of six decoders by method number: a plain copy, a 0x90 run-length decoder, an LZW decoder
 * that reuses the .Z codec, a static Huffman tree, the method-13 LZSS decoder, or the Arsenic
 * decoder in another class. The decoders shown here fill a buffer of that length and stop once it
 * is full, so trailing input is ignored. Store, RLE and LZW reject input that ends too early.
 * Methods 3 and 13 read through StuffItBitLeser, and method 13 builds its tables with
 * StuffItPraefixCode.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Wellavik.PDFTools.Archives.Legacy
{
    /// <summary>
    /// Entpackt einzelne Eintraege eines StuffIt-Archivs ueber ihre Kompressionsmethode:
    /// <list type="bullet">
    /// <item>0 unkomprimiert, 1 RLE mit der Wiederholungsmarke 0x90, 2 LZW ueber
    /// <see cref="CompressLzwCodec"/>,</item>
    /// <item>3 statischer Huffman-Baum, 13 LZSS mit Praefixcodes, 15 "Arsenic".</item>
    /// </list>
    /// <para/>
    /// 5 (LZAH), 6 (Fixed Huffman), 8 (MW) und 14 (Installer) werden nicht entpackt.
    /// </summary>
    internal static class StuffItEntpacker
    {
        /// <summary>
        /// Die groesste Eintragslaenge, die hier entpackt wird.
        /// </summary>
        public const long AusgabeDeckel = 512L * 1024 * 1024;

        /// <summary>
        /// Ob die Kompressionsmethode entpackt werden kann.
        /// </summary>
        public static bool Unterstuetzt(int methode)
        {
            // Accepts exactly the methods Entpacke dispatches on; every other value yields false,
            // including 5, 6, 8 and 14, which Name still labels.
            return methode is 0 or 1 or 2 or 3 or 13 or 15;
        }

        /// <summary>
        /// Der Name einer Kompressionsmethode fuer Meldungen und die Detaildarstellung.
        /// </summary>
        public static string Name(int methode)
        {
            // Unknown values fall back to a generic label instead of throwing, so Entpacke can use
            // this inside its own error message.
            return methode switch
            {
                0 => "Store",
                1 => "RLE90",
                2 => "LZW",
                3 => "Huffman",
                5 => "LZAH",
                6 => "Fixed Huffman",
                8 => "MW",
                13 => "LZ+Huffman",
                14 => "Installer",
                15 => "Arsenic",
                _ => $"Methode {methode}"
            };
        }

        /// <summary>
        /// Entpackt einen Eintrag. <paramref name="methode"/> ist das Kompressionsnibble des
        /// Eintrag-Optionsbytes.
        /// </summary>
        public static byte[] Entpacke(int methode, byte[] gepackt, long laenge)
        {
            // The cap keeps the length within int range, so the cast below cannot overflow.
            // Negative lengths are rejected with the same exception type.
            if (laenge < 0 || laenge > AusgabeDeckel)
            {
                throw new NotSupportedException(
                    $"Der StuffIt-Eintrag ist {laenge} Bytes gross — mehr als die {AusgabeDeckel} " +
                    "Bytes, die hier entpackt werden.");
            }
            int n = (int)laenge;
            // A method outside the switch throws NotSupportedException, which callers can tell
            // apart from the InvalidDataException raised for damaged data.
            return methode switch
            {
                0 => Store(gepackt, n),
                1 => Rle90(gepackt, n),
                2 => Lzw(gepackt, n),
                3 => Huffman(gepackt, n),
                13 => StuffIt13(gepackt, n),
                15 => StuffItArsenic.Entpacke(gepackt, n),
                _ => throw new NotSupportedException(
                    $"Die StuffIt-Kompressionsmethode {methode} ({Name(methode)}) ist nicht umgesetzt " +
                    "— entpackt werden die Methoden 0, 1, 2, 3, 13 und 15."),
            };
        }

        private static byte[] Store(byte[] gepackt, int n)
        {
            // Only the first n bytes are returned; extra input bytes are dropped without error.
            if (gepackt.Length < n)
            {
                throw new InvalidDataException("Der unkomprimierte StuffIt-Eintrag ist kuerzer als angegeben.");
            }
            return gepackt.AsSpan(0, n).ToArray();
        }

        private static byte[] Rle90(byte[] gepackt, int n)
        {
            // Die Marke 0x90 kuendigt den Wiederholungszaehler an; 0x90 0x00 steht fuer
            // das Byte 0x90 selbst.
            var ausgabe = new byte[n];
            int ziel = 0;
            int p = 0;
            // Starts at zero, so a repeat marker before any literal repeats zero bytes.
            byte letztes = 0;
            while (ziel < n)
            {
                if (p >= gepackt.Length)
                {
                    throw new InvalidDataException(
                        "Der RLE90-Strom endet, bevor die angegebene Groesse erreicht ist.");
                }
                byte b = gepackt[p++];
                if (b != 0x90)
                {
                    ausgabe[ziel++] = letztes = b;
                    continue;
                }
                if (p >= gepackt.Length)
                {
                    throw new InvalidDataException("Der RLE90-Strom endet mitten in einer Wiederholung.");
                }
                byte faktor = gepackt[p++];
                if (faktor == 0)
                {
                    // The escaped 0x90 also becomes the byte that a later repeat copies.
                    ausgabe[ziel++] = letztes = 0x90;
                    continue;
                }
                if (faktor == 1)
                {
                    // A count of 1 would add no copies and is rejected.
                    throw new InvalidDataException("Der RLE90-Strom traegt die ungueltige Wiederholung 0x90 0x01.");
                }
                // The count includes the byte already written, so only faktor - 1 copies follow.
                // For example, 'A' 0x90 0x04 gives AAAA, and the loop stops early once n bytes are
                // written.
                for (int k = 0; k < faktor - 1 && ziel < n; k++)
                {
                    ausgabe[ziel++] = letztes;
                }
            }
            return ausgabe;
        }

        private static byte[] Lzw(byte[] gepackt, int n)
        {
            // Fuer den Codec wird eine .Z-Kopfzeile vorangestellt (Block-Modus,
            // hoechstens 14-Bit-Codes).
            var mitKopf = new byte[gepackt.Length + 3];
            mitKopf[0] = 0x1f;
            mitKopf[1] = 0x9d;
            mitKopf[2] = 0b1000_1110;
            gepackt.CopyTo(mitKopf, 3);
            // An empty entry skips the codec and yields an empty array.
            byte[] ergebnis = n == 0 ? [] : CompressLzwCodec.Decode(mitKopf, n);
            if (ergebnis.Length < n)
            {
                throw new InvalidDataException("Der LZW-Strom des StuffIt-Eintrags ist kuerzer als angegeben.");
            }
            // Liefert der Codec mehr als angegeben, wird auf die Eintragsgroesse gekuerzt.
            return ergebnis.Length == n ? ergebnis : ergebnis.AsSpan(0, n).ToArray();
        }

        // Der statische Huffman-Baum steht in Preorder vor den Daten: Bit 1 leitet ein Blatt
        // mit einem 8-Bit-Symbol ein, Bit 0 einen inneren Knoten.
        private static byte[] Huffman(byte[] gepackt, int n)
        {
            // Method 3 reads its bits most significant first, unlike method 13.
            var leser = new StuffItBitLeser(gepackt, niedrigstwertigZuerst: false);
            var knoten = new List<int[]>();
            // The whole tree is read before any data bit, so the coded data begins right after the
            // last leaf.
            int wurzel = LiesBaum(leser, knoten, 0);
            var ausgabe = new byte[n];
            // There is no end marker: exactly n symbols are decoded, and each walk starts again at
            // the root.
            for (int i = 0; i < n; i++)
            {
                int k = wurzel;
                // Inner nodes hold child indices, which are never negative, while leaves store a
                // negative value in both slots. The walk therefore ends on the first negative
                // entry.
                for (int schritt = 0; knoten[k][0] >= 0; schritt++)
                {
                    // Bounds the walk at 256 steps, matching the depth limit in LiesBaum.
                    if (schritt >= 256)
                    {
                        throw new InvalidDataException("Der Huffman-Baum des StuffIt-Eintrags ist zu tief.");
                    }
                    k = knoten[k][leser.Bit()];
                }
                // Leaves store -(symbol + 1), so a stored -66 gives back symbol 65.
                ausgabe[i] = (byte)(-knoten[k][0] - 1);
            }
            return ausgabe;
        }

        private static int LiesBaum(StuffItBitLeser leser, List<int[]> knoten, int tiefe)
        {
            // Limits recursion depth and node count so that a corrupt stream cannot grow the tree
            // without bound.
            if (tiefe > 256 || knoten.Count > 1024)
            {
                throw new InvalidDataException(
                    "Der Huffman-Baum des StuffIt-Eintrags ist unbrauchbar (zu tief oder zu gross).");
            }
            // The index is taken before the children are read. Each parent therefore precedes its
            // subtrees in the list, and the root is index 0.
            int index = knoten.Count;
            if (leser.Bit() == 1)
            {
                // Symbol 0 becomes -1, so leaf values lie between -1 and -256 and never collide
                // with child indices.
                int blatt = -(leser.Bits(8) + 1);
                knoten.Add(new int[] { blatt, blatt });
                return index;
            }
            // This placeholder is filled once both subtrees are read. For example, bits 0, 1, 'A',
            // 1, 'B' give node 0 with leaf 1 (A) for bit 0 and leaf 2 (B) for bit 1.
            knoten.Add(new int[2]);
            int links = LiesBaum(leser, knoten, tiefe + 1);
            int rechts = LiesBaum(leser, knoten, tiefe + 1);
            knoten[index][0] = links;
            knoten[index][1] = rechts;
            return index;
        }

        // StuffIt 13: LZSS ueber drei Praefixcodes (zwei fuer Literale und Laengen, einer fuer
        // die Distanzen), entweder dynamisch im Strom oder aus einem von fuenf festen Saetzen.
        private static byte[] StuffIt13(byte[] gepackt, int n)
        {
            // Method 13 reads its bits least significant first.
            var leser = new StuffItBitLeser(gepackt, niedrigstwertigZuerst: true);
            int kennung = leser.Bits(8);
            // The high nibble picks the code set; the low nibble is only used by set 0.
            int codesatz = kennung >> 4;
            StuffItPraefixCode code1; // Literale 0-255, Laengen 256-319, Endmarke 320
            StuffItPraefixCode code2; // dasselbe, nach einer Wiederholung gelesen
            StuffItPraefixCode CodeOffs; // Distanzstellen
            if (codesatz == 0)
            {
                // Satz 0: die Codes stehen dynamisch im Strom, beschrieben mit einem festen Metacode.
                var meta = new StuffItPraefixCode();
                // The metacode covers the 37 symbols that LiesDynamischenCode interprets, each
                // entered with a fixed code from the tables.
                for (int i = 0; i < 37; i++)
                {
                    meta.TrageNiedrigZuerst(i, StuffIt13Tabellen.MetaCodes[i], StuffIt13Tabellen.MetaCodeLengths[i]);
                }
                code1 = LiesDynamischenCode(leser, meta, 321);
                // When bit 3 of the header is set, both literal tables are the same code and only
                // one is stored in the stream.
                code2 = (kennung & 8) != 0 ? code1 : LiesDynamischenCode(leser, meta, 321);
                // The low three bits give 10 to 17 distance symbols.
                CodeOffs = LiesDynamischenCode(leser, meta, (kennung & 7) + 10);
            }
            else if (codesatz <= 5)
            {
                // Saetze 1 bis 5: feste Codelaengen.
                code1 = StuffItPraefixCode.AusLaengen(StuffIt13Tabellen.Laengen(StuffIt13Tabellen.FirstCodeLengths[codesatz - 1]));
                code2 = StuffItPraefixCode.AusLaengen(StuffIt13Tabellen.Laengen(StuffIt13Tabellen.SecondCodeLengths[codesatz - 1]));
                CodeOffs = StuffItPraefixCode.AusLaengen(StuffIt13Tabellen.Laengen(StuffIt13Tabellen.OffsetCodeLengths[codesatz - 1]));
            }
            else
            {
                throw new InvalidDataException($"Der StuffIt-13-Strom nennt den unbekannten Code-Satz {codesatz}.");
            }

            var ausgabe = new byte[n];
            int ziel = 0;
            StuffItPraefixCode code = code1;
            while (ziel < n)
            {
                // Literals switch back to code1 and matches switch to code2, so the table used
                // depends on the kind of the previous symbol.
                int symbol = code.Lies(leser);
                if (symbol < 256)
                {
                    ausgabe[ziel++] = (byte)symbol;
                    code = code1;
                    continue;
                }
                // Nach einer Wiederholung wird das naechste Symbol mit dem zweiten Code gelesen.
                code = code2;
                int baseLaenge;
                if (symbol < 318)
                {
                    // Symbols 256 to 317 encode lengths 3 to 64 directly.
                    baseLaenge = symbol - 256 + 3;
                }
                else if (symbol == 318)
                {
                    // Extra bits extend the range: symbol 318 gives 65 to 1088, and symbol 319
                    // gives 65 to 32832.
                    baseLaenge = leser.Bits(10) + 65;
                }
                else if (symbol == 319)
                {
                    baseLaenge = leser.Bits(15) + 65;
                }
                else
                {
                    // Die Endmarke, erreicht bevor die angegebene Groesse voll ist.
                    throw new InvalidDataException(
                        "Der StuffIt-13-Strom endet (Endmarke), bevor die angegebene Groesse erreicht ist.");
                }
                // Die Distanz: Stelle 0 = 1, Stelle 1 = 2, sonst 2^(Stelle-1) + Restbits + 1.
                int positionsstelle = CodeOffs.Lies(leser);
                // For example, position 4 reads 3 extra bits, giving distances 9 to 16.
                int baseZurueck = positionsstelle switch
                {
                    0 => 1,
                    1 => 2,
                    _ => (1 << (positionsstelle - 1)) + leser.Bits(positionsstelle - 1) + 1
                };
                // Byteweise zurueckkopieren — Quelle und Ziel duerfen sich ueberlappen.
                for (int j = 0; j < baseLaenge && ziel < n; j++, ziel++)
                {
                    int quelle = ziel - baseZurueck;
                    // A distance reaching before the start of the output produces zero bytes
                    // instead of an error.
                    ausgabe[ziel] = quelle >= 0 ? ausgabe[quelle] : (byte)0;
                }
            }
            return ausgabe;
        }

        // Liest die Codelaengen eines dynamischen Codes mit dem Metacode.
        private static StuffItPraefixCode LiesDynamischenCode(StuffItBitLeser leser, StuffItPraefixCode meta, int anzahl)
        {
            var laengen = new int[anzahl];
            // Holds the current code length, which each metacode symbol sets, adjusts or repeats,
            // and which carries over into the next symbol.
            int bHardCheck = 0;
            int zaehler = 0;
            while (zaehler < anzahl)
            {
                int symbol = meta.Lies(leser);
                int wiederholung = 0;
                // Symbols 0 to 30 set the length to symbol + 1. Symbol 31 sets -1, which
                // AusLaengen treats as unused, and 32 and 33 step the length up or down by one.
                switch (symbol)
                {
                    case 31:
                        bHardCheck = -1;
                        break;
                    case 32:
                        bHardCheck++;
                        break;
                    case 33:
                        bHardCheck--;
                        break;
                    case 34:
                        // Symbols 34 to 36 repeat the current length: 34 adds 0 or 1 extra
                        // entries, 35 adds 2 to 9, and 36 adds 10 to 73.
                        wiederholung = leser.Bit();
                        break;
                    case 35:
                        wiederholung = leser.Bits(3) + 2;
                        break;
                    case 36:
                        wiederholung = leser.Bits(6) + 10;
                        break;
                    default:
                        bHardCheck = symbol + 1;
                        break;
                }
                // Each symbol writes wiederholung + 1 entries, for example 8 for symbol 35
                // followed by the bits 5. This check stops them from running past anzahl.
                if (zaehler + wiederholung + 1 > anzahl)
                {
                    throw new InvalidDataException(
                        "Die Codelaengen des StuffIt-13-Stroms laufen ueber die Symbolzahl hinaus.");
                }
                for (int i = 0; i <= wiederholung; i++)
                {
                    laengen[zaehler++] = bHardCheck;
                }
            }
            return StuffItPraefixCode.AusLaengen(laengen);
        }
    }
}
