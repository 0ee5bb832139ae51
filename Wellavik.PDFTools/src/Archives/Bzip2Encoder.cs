/*
 * Compresses data into a BZIP2 stream in the layout Bzip2Decoder reads. Encode writes the header
 * and cuts the input into blocks through the stage-1 run coding; for each block it computes a
 * checksum over the consumed input with Bzip2Crc, folds it into the combined checksum and passes
 * the raw block to SchreibeBlock. SchreibeBlock applies the Burrows-Wheeler transform,
 * move-to-front with zero-run coding, and picks Huffman tables per 50-symbol group before writing
 * header, bitmap, selectors, lengths and codes. All output goes through one Bitschreiber, so
 * fields are written in stream order and Abschliessen must run before Fertig.
 */
namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Verpackt Daten als BZIP2.
/// </summary>
public static class Bzip2Encoder
{
    /// <summary>Verpackt Daten als BZIP2.</summary>
    /// <remarks>
    /// Stufe 9 = hoechste Blockgroesse.
    /// </remarks>
    public static byte[] Encode(ReadOnlySpan<byte> daten, int stufe = 9)
    {
        // Levels 1 to 9 give block capacities of 100000 to 900000 bytes; the same digit goes into
        // the header and sets the decoder's block array size.
        ArgumentOutOfRangeException.ThrowIfLessThan(stufe, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(stufe, 9);
        int groesse = stufe * 100000;
        var s = new Bitschreiber();
        s.Schreibe('B', 8);
        s.Schreibe('Z', 8);
        s.Schreibe('h', 8);
        s.Schreibe('0' + stufe, 8);

        // Empty input writes no block: only the header, the end marker and a combined checksum of
        // 0.
        uint kombiniert = 0;
        int pos = 0;
        while (pos < daten.Length)
        {
            (byte[] roh, int verbraucht) = LauflaengenEins(daten[pos..], groesse - 19);
            // The checksum covers the consumed input bytes, not the run-coded roh.
            uint berechnet = Bzip2Crc.Berechne(daten.Slice(pos, verbraucht));
            // Combined checksum: rotate left by one bit, then XOR the block checksum.
            kombiniert = (kombiniert << 1) | (kombiniert >> 31);
            kombiniert ^= berechnet;
            SchreibeBlock(s, roh, berechnet);
            // verbraucht is at least 1, so the loop always advances.
            pos += verbraucht;
        }
        s.Schreibe48(EndeKennung);
        s.Schreibe(kombiniert, 32);
        s.Abschliessen();
        return s.Fertig();
    }

    /// <summary>
    /// Lauflaengenstufe 1: auf vier Gleiche folgt ein Byte mit der Zahl der weiteren Wiederholungen.
    /// </summary>
    private static (byte[] Roh, int Verbraucht) LauflaengenEins(ReadOnlySpan<byte> quelle, int platz)
    {
        var roh = new System.Collections.Generic.List<byte>(System.Math.Min(platz, quelle.Length) + 8);
        int i = 0;
        while (i < quelle.Length)
        {
            byte wert = quelle[i];
            int lauf = 1;
            // Runs are capped at 255 so the count byte, lauf - 4, stays within 0..251; longer runs
            // continue as a new run.
            while (i + lauf < quelle.Length && quelle[i + lauf] == wert && lauf < 255)
                lauf++;
            // Example: seven 'x' give x x x x 3, five bytes; three 'x' stay three bytes.
            int ausgabe = lauf >= 4 ? 5 : lauf;
            // A run that would not fit ends the block as a whole, so it is never split between
            // blocks; the next call starts with it.
            if (roh.Count + ausgabe > platz)
                break;
            if (lauf >= 4)
            {
                roh.Add(wert); roh.Add(wert); roh.Add(wert); roh.Add(wert);
                roh.Add(checked((byte) (lauf - 4)));
                i += lauf;
            }
            else
            {
                for (int j = 0; j < lauf; j++)
                    roh.Add(wert);
                i += lauf;
            }
        }
        // Ensures progress when not even the first run fits; quelle is non-empty because Encode
        // only calls with bytes left.
        if (i == 0)
        {
            roh.Add(quelle[0]);
            i = 1;
        }
        return ([.. roh], i);
    }

    /// <summary>Schreibt einen Block: Burrows-Wheeler, MTF, Lauflaengenstufe 2 und Huffman.</summary>
    private static void SchreibeBlock(Bitschreiber s, byte[] roh, uint summe)
    {
        int n = roh.Length;
        // block is the last column; ursprung is the row holding the unrotated input and is written
        // as the decoder's start index.
        var (block, ursprung) = BurrowsWheeler(roh);

        // Benutzte Zeichen, in Bereichen zu 16 ausgelegt.
        var vorhanden = new bool[256];
        foreach (byte b in block) vorhanden[b] = true;
        var alphabetListe = new System.Collections.Generic.List<byte>(256);
        for (int i = 0; i < 256; i++)
            if (vorhanden[i]) alphabetListe.Add((byte) i);
        // Symbol space: RUN_A and RUN_B, positions 1..Count-1 as 2..Count, plus end-of-block,
        // numbered as in the decoder.
        int alphabet = alphabetListe.Count + 2;
        int eof = alphabet - 1;

        // Move To Front und Lauflaengenstufe 2.
        var folge = new System.Collections.Generic.List<int>(n + 2);
        // The move-to-front list starts as the used bytes in ascending order, matching the
        // decoder's starting list.
        var liste = alphabetListe.ToArray();
        int nullen = 0;
        foreach (byte zeichen in block)
        {
            // Position 0 repeats the previous byte and is only counted; the run goes out as
            // RUN_A/RUN_B before the next non-zero position.
            int pos = System.Array.IndexOf(liste, zeichen);
            if (pos == 0)
            {
                nullen++;
                continue;
            }
            SchreibeNullen(folge, ref nullen);
            byte vorn = liste[pos];
            System.Array.Copy(liste, 0, liste, 1, pos);
            liste[0] = vorn;
            // Position pos is written as pos + 1 because 0 and 1 are taken by the run symbols.
            folge.Add(pos + 1);
        }
        // Flushes a trailing run before end-of-block.
        SchreibeNullen(folge, ref nullen);
        folge.Add(eof);

        // Tabellengruppen zu je 50 Zeichen.
        int abschnitte = (folge.Count + Gruppengroesse - 1) / Gruppengroesse;
        int tabellen = TabellenZahl(folge.Count);
        var (laengenliste, wahl) = WaehleTabellen(folge, alphabet, tabellen, abschnitte);
        var codes = new uint[tabellen][];
        for (int t = 0; t < tabellen; t++)
            codes[t] = KanonischeCodes(laengenliste[t], alphabet);

        // Blockkopf: Kennung, Pruefsumme, Zufallsbit null, Startstelle.
        s.Schreibe48(BlockKennung);
        s.Schreibe(summe, 32);
        s.Schreibe(0, 1);
        s.Schreibe((uint) ursprung, 24);

        // Benutzte Zeichen als zweistufige Bitmaske.
        uint hoechster = 0;
        // Range i is flagged as soon as one of its 16 byte values occurs.
        for (int i = 0; i < 16; i++)
            for (int j = 0; j < 16; j++)
                if (vorhanden[i * 16 + j]) { hoechster |= 1u << (15 - i); break; }
        s.Schreibe(hoechster, 16);
        for (int i = 0; i < 16; i++)
            if ((hoechster & (1 << (15 - i))) != 0)
            {
                uint t = 0;
                for (int j = 0; j < 16; j++)
                    if (vorhanden[i * 16 + j]) t |= 1u << (15 - j);
                s.Schreibe(t, 16);
            }

        s.Schreibe((uint) tabellen, 3);
        s.Schreibe((uint) abschnitte, 15);
        // Tabellenwahl unaer, der Reihenfolge nach MTF.
        var tabellenListe = new byte[tabellen];
        for (int i = 0; i < tabellen; i++)
            tabellenListe[i] = (byte) i;
        // Each selector is the table's position in a move-to-front list of table numbers, written
        // as that many 1 bits and a 0; the table then moves to the front, as the decoder does.
        foreach (int t in wahl)
        {
            int pos = System.Array.IndexOf(tabellenListe, (byte) t);
            for (int i = 0; i < pos; i++)
                s.Schreibe(1, 1);
            s.Schreibe(0, 1);
            for (int i = pos; i > 0; i--)
                tabellenListe[i] = tabellenListe[i - 1];
            tabellenListe[0] = (byte) t;
        }

        // Codelaengen als Differenzen.
        for (int t = 0; t < tabellen; t++)
        {
            var laenge = laengenliste[t];
            // The start length fits the 5-bit field. Each step up is 10, each step down 11, and 0
            // closes the symbol; e.g. going from 5 to 7 writes 10 10 0.
            int aktuell = laenge[0];
            s.Schreibe(aktuell, 5);
            for (int i = 0; i < alphabet; i++)
            {
                while (aktuell < laenge[i])
                {
                    s.Schreibe(1, 1);
                    s.Schreibe(0, 1);
                    aktuell++;
                }
                while (aktuell > laenge[i])
                {
                    s.Schreibe(1, 1);
                    s.Schreibe(1, 1);
                    aktuell--;
                }
                s.Schreibe(0, 1);
            }
        }

        // Die Folge mit den kanonischen Codes.
        for (int i = 0; i < folge.Count; i++)
        {
            // Symbol i lies in group i / 50 and is written with that group's table.
            int t = wahl[i / Gruppengroesse];
            s.Schreibe(codes[t][folge[i]], laengenliste[t][folge[i]]);
        }
    }

    /// <summary>
    /// The table count rises with the symbol count and stays within 2..6, the range the decoder
    /// accepts and the 3-bit field holds.
    /// </summary>
    private static int TabellenZahl(int symbole) => symbole switch
    {
        < 200 => 2,
        < 600 => 3,
        < 1200 => 4,
        < 2400 => 5,
        _ => 6,
    };

    /// <summary>Bildet die Huffman-Tabellen und waehlt je Gruppe die billigste.</summary>
    private static (byte[][] Laengen, int[] Wahl) WaehleTabellen(System.Collections.Generic.List<int> folge, int alphabet, int tabellen, int abschnitte)
    {
        // Symbol counts over the whole block drive the initial split into tables.
        var anzahl = new int[alphabet];
        foreach ( int v in folge )
            anzahl[v]++;
        var laengenliste = new byte[tabellen][];
        int rest = folge.Count;
        int symbol = 0;
        // Initial tables, from the last down: each takes the next contiguous symbols until their
        // counts reach about an equal share of what remains, and table 0 takes the rest. Symbols
        // in range cost 0 and others 15; this only steers the first group assignment.
        for ( int t = tabellen - 1; t >= 0; t-- )
        {
            int noch = rest / (t + 1);
            int vorrat = 0;
            int ende = symbol;
            while (ende < alphabet && (vorrat < noch || t == 0))
                vorrat += anzahl[ende++];
            // Gives a table at least one symbol while any remain.
            if (ende == symbol && symbol < alphabet)
            {
                ende = symbol + 1;
                vorrat = anzahl[symbol];
            }
            var laenge = new byte[alphabet];
            for (int i = 0; i < alphabet; i++)
                laenge[i] = (byte) (i >= symbol && i < ende ? 0 : 15);
            laengenliste[t] = laenge;
            rest -= vorrat;
            symbol = ende;
        }

        // Vier Durchgaenge verbessern die Tabellen.
        var wahl = new int[abschnitte];
        // Each pass assigns every group to its cheapest table, counts symbols per table and
        // rebuilds each table's lengths from those counts.
        for (int aufbesserung = 0; aufbesserung < 4; aufbesserung++)
        {
            var haeufig = new int[tabellen][];
            for (int t = 0; t < tabellen; t++)
                haeufig[t] = new int[alphabet];
            for (int a = 0; a < abschnitte; a++)
            {
                int bestes = BilligsteTabelle(folge, laengenliste, tabellen, a);
                wahl[a] = bestes;
                int anfang = a * Gruppengroesse;
                for (int i = anfang; i < System.Math.Min(anfang + Gruppengroesse, folge.Count); i++)
                    haeufig[bestes][folge[i]]++;
            }
            for (int t = 0; t < tabellen; t++)
            {
                for (int i = 0; i < alphabet; i++)
                    if (haeufig[t][i] == 0) haeufig[t][i] = 1;
                laengenliste[t] = HuffmanLaengen(haeufig[t], alphabet);
            }
        }
        // The final choice uses the last pass's lengths, so wahl matches the codes written.
        for (int a = 0; a < abschnitte; a++)
            wahl[a] = BilligsteTabelle(folge, laengenliste, tabellen, a);
        return (laengenliste, wahl);
    }

    /// <summary>
    /// Cost is the sum of code lengths over the group's symbols; on a tie the lower table number
    /// wins, since only a strictly smaller sum replaces it.
    /// </summary>
    private static int BilligsteTabelle(System.Collections.Generic.List<int> folge, byte[][] laengen, int tabellen, int abschnitt)
    {
        int anfang = abschnitt * Gruppengroesse;
        int ende = System.Math.Min(anfang + Gruppengroesse, folge.Count);
        int bestes = 0;
        long summe = long.MaxValue;
        for (int t = 0; t < tabellen; t++)
        {
            long s = 0;
            for (int i = anfang; i < ende; i++)
                s += laengen[t][folge[i]];
            if (s < summe)
            {
                summe = s;
                bestes = t;
            }
        }
        return bestes;
    }

    /// <summary>Schreibt einen Nullenlauf als RUN_A/RUN_B.</summary>
    private static void SchreibeNullen(System.Collections.Generic.List<int> folge, ref int nullen)
    {
        // Writes the count in bijective base 2, low digit first: 0 for a digit of 1 (RUN_A), 1 for
        // a digit of 2 (RUN_B). Example: 4 zeros give 1, then 0, i.e. RUN_B, RUN_A, which decodes
        // to 2 + 2 = 4; nullen ends at 0.
        while (nullen > 0)
        {
            nullen--;
            folge.Add(nullen & 1);
            nullen >>= 1;
        }
    }

    /// <summary>
    /// Burrows-Wheeler-Transformation durch Praefixverdopplung.
    /// </summary>
    private static (byte[] Block, int Ursprung) BurrowsWheeler(byte[] block)
    {
        // Sorts cyclic rotations by prefix doubling: tmp holds each rotation's rank on its first k
        // bytes, and pairing it with the rank k positions later ranks the first 2k bytes.
        int n = block.Length;
        var rang = new int[n];
        var tmp = new int[n];
        var neuerRang = new int[n];
        var vergleich = new long[n];
        for (int i = 0; i < n; i++)
        {
            rang[i] = i;
            tmp[i] = block[i];
        }
        for (int k = 1; ; k *= 2)
        {
            for (int i = 0; i < n; i++)
            {
                int zw = tmp[(i + k) % n];
                // Both ranks are non-negative ints, so packing them into a long orders by first
                // rank, then second.
                vergleich[i] = ((long) tmp[i] << 32) | (uint) zw;
            }
            var schluessel = new long[n];
            for (int i = 0; i < n; i++)
                schluessel[i] = vergleich[rang[i]];
            // rang holds rotation start positions in sorted order.
            System.Array.Sort(schluessel, rang);

            // Rotations whose first 2k bytes match share a class number.
            neuerRang[rang[0]] = 0;
            int klassen = 1;
            for (int i = 1; i < n; i++)
            {
                if (vergleich[rang[i]] != vergleich[rang[i - 1]])
                    klassen++;
                neuerRang[rang[i]] = klassen - 1;
            }
            System.Array.Copy(neuerRang, tmp, n);
            // Stops when all rotations differ or k has reached n; for a periodic input such as
            // 'abab' the classes never reach n and the k limit ends the loop.
            if (klassen == n || k >= n)
                break;
        }

        var ausgabe = new byte[n];
        int ursprung = 0;
        for (int i = 0; i < n; i++)
        {
            // The last column is the byte before each rotation's start. Example: 'ab' sorts to
            // rows 'ab' and 'ba', giving [b,a] and ursprung 0.
            ausgabe[i] = block[(rang[i] + n - 1) % n];
            if (rang[i] == 0)
                ursprung = i;
        }
        return (ausgabe, ursprung);
    }

    /// <summary>
    /// Huffman-Laengen, bis keine ist laenger als 20.
    /// </summary>
    /// <remarks>
    /// Beim Wiederholen werden die Gewichte halbiert.
    /// </remarks>
    private static byte[] HuffmanLaengen(int[] haeufigkeit, int alphabet)
    {
        // Halving with rounding up keeps every weight at least 1, so repeated rounds flatten the
        // tree until the longest code is at most 20.
        var gewicht = new long[alphabet];
        for (int i = 0; i < alphabet; i++)
            gewicht[i] = haeufigkeit[i];
        for (; ;)
        {
            var laenge = BaueLaengen(gewicht, alphabet);
            int hoechste = 0;
            foreach ( byte l in laenge )
                if (l > hoechste) hoechste = l;
            if (hoechste <= MaxCodeLaenge)
                return laenge;
            for (int i = 0; i < alphabet; i++)
                gewicht[i] = (gewicht[i] + 1) / 2;
        }
    }

    private static byte[] BaueLaengen(long[] gewicht, int alphabet)
    {
        var laengen = new byte[alphabet];
        // A lone symbol still gets a 1-bit code.
        if (alphabet == 1)
        {
            laengen[0] = 1;
            return laengen;
        }
        // Leaves are nodes 0..alphabet-1 and merged nodes are numbered from alphabet; a full
        // binary tree has 2·alphabet - 1 nodes.
        var links = new int[2 * alphabet - 1];
        var rechts = new int[2 * alphabet - 1];
        var gewichtAlle = new long[2 * alphabet - 1];
        for (int i = 0; i < alphabet; i++)
        {
            links[i] = -1;
            rechts[i] = -1;
            gewichtAlle[i] = gewicht[i];
        }
        // Priority is weight, then node number, so equal weights merge in a fixed order.
        var warteschlange = new System.Collections.Generic.PriorityQueue<int, (long G, int K)>();
        for (int i = 0; i < alphabet; i++)
            warteschlange.Enqueue(i, (gewichtAlle[i], i));
        int naechster = alphabet;
        while (warteschlange.Count > 1)
        {
            int a = warteschlange.Dequeue();
            int b = warteschlange.Dequeue();
            gewichtAlle[naechster] = gewichtAlle[a] + gewichtAlle[b];
            links[naechster] = a;
            rechts[naechster] = b;
            warteschlange.Enqueue(naechster, (gewichtAlle[naechster], naechster));
            naechster++;
        }
        int wurzel = warteschlange.Dequeue();
        // A leaf's depth is its code length.
        void Tiefe(int knoten, int tiefe)
        {
            if (links[knoten] < 0)
            {
                laengen[knoten] = (byte) System.Math.Max(tiefe, 1);
                return;
            }
            Tiefe(links[knoten], tiefe + 1);
            Tiefe(rechts[knoten], tiefe + 1);
        }
        Tiefe(wurzel, 0);
        return laengen;
    }

    /// <summary>Kanonische Codes: je Laenge der Reihe nach.</summary>
    private static uint[] KanonischeCodes(byte[] laengen, int alphabet)
    {
        // Codes are assigned in the decoder's folge order, by length then symbol number, shifting
        // left once per length step. Example: lengths [1,2,3,3] give 0, 10, 110, 111.
        var codes = new uint[alphabet];
        uint code = 0;
        int kurz = MaxCodeLaenge, lang = 1;
        foreach ( byte l in laengen )
        {
            kurz = System.Math.Min(kurz, l);
            lang = System.Math.Max(lang, l);
        }
        for (int laenge = kurz; laenge <= lang; laenge++)
        {
            for (int i = 0; i < alphabet; i++)
                if (laengen[i] == laenge)
                    codes[i] = code++;
            code <<= 1;
        }
        return codes;
    }

    /// <summary>
    /// Must equal the decoder's markers; Schreibe48 writes each as two 24-bit halves.
    /// </summary>
    private const long BlockKennung = 54156738319193L;
    private const long EndeKennung  = 25779555029136L;

    /// <summary>
    /// Stays within the decoder's limit of 23 and the 5-bit start length field.
    /// </summary>
    private const int MaxCodeLaenge = 20;

    /// <summary>
    /// Symbols per selector; the decoder also switches tables every 50 symbols.
    /// </summary>
    private const int Gruppengroesse = 50;

    /// <summary>Schreibt Bits MSB-first, wie es BZIP2 fordert.</summary>
    private sealed class Bitschreiber
    {
        private readonly System.IO.MemoryStream _ziel = new System.IO.MemoryStream();
        /// <summary>
        /// _puffer collects pending bits and _bits counts them; a full byte is flushed and both are
        /// reset, so _puffer stays below 256 and the checked cast holds.
        /// </summary>
        private uint _puffer;
        private int _bits;

        public void Schreibe(int wert, int anzahl) => Schreibe((uint) wert, anzahl);
        public void Schreibe(uint wert, int anzahl)
        {
            // Writes the low anzahl bits of wert, highest first.
            for (int i = anzahl - 1; i >= 0; i--)
            {
                _puffer = (_puffer << 1) | ((wert >> i) & 1);
                _bits++;
                if (_bits == 8)
                {
                    _ziel.WriteByte(checked((byte) _puffer));
                    _puffer = 0;
                    _bits = 0;
                }
            }
        }

        /// <summary>Schreibt 48 Bit als zwei Haelften zu 24 Bit.</summary>
        public void Schreibe48(long wert)
        {
            // Schreibe takes a uint, so the 48 bits go as the top 24 and the bottom 24.
            Schreibe((uint) (wert >> 24) & 0xFFFFFF, 24);
            Schreibe((uint) (wert & 0xFFFFFF), 24);
        }

        public void Abschliessen()
        {
            // Pads with zero bits to a byte boundary; on an already aligned writer it adds
            // nothing.
            while (_bits != 0)
                Schreibe(0, 1);
        }

        /// <summary>
        /// Bits still in _puffer are left out unless Abschliessen ran first.
        /// </summary>
        public byte[] Fertig() => _ziel.ToArray();
    }
}

/// <summary>
/// Blockpruefsumme von BZIP2.
/// </summary>
internal static class Bzip2Crc
{
    /// <summary>
    /// Lookup table for a byte-at-a-time CRC that shifts left, top bit first, using the polynomial
    /// in Baue.
    /// </summary>
    private static readonly uint[] Tabelle = Baue();

    private static uint[] Baue()
    {
        var t = new uint[256];
        for (uint idx = 0; idx < 256; idx++)
        {
            // Each entry is the byte placed in the top 8 bits and run through 8 shift-and-XOR
            // steps.
            uint wert = idx << 24;
            for (int i = 0; i < 8; i++)
                wert = (wert & 0x80000000u) != 0 ? (wert << 1) ^ 0x04C11DB7u : wert << 1;
            t[idx] = wert;
        }
        return t;
    }

    public static uint Berechne(ReadOnlySpan<byte> daten)
    {
        // Starts from all ones, folds each byte into the top byte of crc and returns the
        // complement; an empty span gives 0.
        uint crc = 0xFFFFFFFF;
        foreach ( byte b in daten )
            crc = (crc << 8) ^ Tabelle[((crc >> 24) ^ b) & 0xFF];
        return ~crc;
    }
}
