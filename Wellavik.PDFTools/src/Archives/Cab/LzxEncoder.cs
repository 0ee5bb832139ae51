namespace Wellavik.PDFTools.Archives.Cab;

/// <summary>
/// Packt einen Strom in LZX-Bloecke (verbatim) – der Packpart zu <see cref="LzxDecoder"/>. Jeder
/// Block bekommt eigene Huffman-Baeume und endet an einer Grenze der 32-KiB-Rahmen.
/// </summary>
internal static class LzxEncoder
{
    private const int RahmenGroesse = 32768;
    private const int VorbaumElemente = 20;
    private const int LaengenbaumElemente = 249;
    private const int MindestUebereinstimmung = 2;
    private const int KuerzesteUebereinstimmung = 3;
    private const int LaengsteUebereinstimmung = 257;
    private const int HoechsteBlockLaenge = 0xFFFFFF;
    private const int HoechstesBlockende = 0xFE7FFF;
    private const int SuchTiefe = 48;

    /// <summary>Basiswerte der Abstandsschlitze, wie sie der Entpacker erwartet.</summary>
    private static readonly uint[] SchlitzBasis =
        [
            0, 1, 2, 3, 4, 6, 8, 12, 16, 24, 32, 48, 64, 96, 128, 192, 256, 384, 512, 768, 1024, 1536,
            2048, 3072, 4096, 6144, 8192, 12288, 16384, 24576, 32768, 49152, 65536, 98304, 131072,
            196608, 262144, 393216, 524288, 655360, 786432, 917504, 1048576, 1179648, 1310720,
            1441792, 1572864, 1703936, 1835008, 1966080, 2097152,
        ];

    /// <summary>Die Zusatzbits, die zu <see cref="SchlitzBasis"/> gehoeren.</summary>
    private static readonly byte[] SchlitzZusatzbits =
        [
            0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12,
            12, 13, 13, 14, 14, 15, 15, 16, 16, 17, 17, 17, 17, 17, 17, 17, 17, 17, 17, 17, 17, 17,
            17, 17,
        ];

    /// <summary>
    /// Kleinste Fensterbreite in Bits (15 bis 21), deren Fenster den Strom ganz fasst; laengere
    /// Stroeme bekommen 21 Bits.
    /// </summary>
    internal static int FensterBitsFuer(long laenge) =>
        Enumerable.Range(15, 6).FirstOrDefault(bits => 1L << bits >= laenge, 21);

    /// <summary>Schlitzanzahl von <see cref="SchlitzBasis"/> fuer den Rahmen aus
    /// <paramref name="fensterBits"/>.</summary>
    private static int SchlitzeFuer(int fensterBits) => fensterBits switch
    {
        15 => 30,
        16 => 32,
        17 => 34,
        18 => 36,
        19 => 38,
        20 => 42,
        _ => 50,
    };

    /// <summary>Packt den Strom in LZX-Bloecke und liefert die Bytes je 32-KiB-Rahmen.</summary>
    internal static List<byte[]> PackeStrom(ReadOnlySpan<byte> roh, int fensterBits)
    {
        if (fensterBits is < 15 or > 21)
            throw new ArgumentOutOfRangeException(nameof(fensterBits), fensterBits,
                "LZX kennt nur 2^15 bis 2^21.");
        // An empty stream still yields one frame, which is empty.
        if (roh.Length == 0)
            return [[]];

        int schlitze = SchlitzeFuer(fensterBits);
        // A distance is stored as distance + 2 and must stay below the base of the first unused
        // slot, hence the minus 3. With 15 bits there are 30 slots and SchlitzBasis[30] is 32768,
        // so the limit is 32765.
        int hoechsterAbstand = Math.Min(1 << fensterBits, (int)SchlitzBasis[schlitze] - 3);

        var tokens = FindeTokens(roh, hoechsterAbstand);
        var schreiber = new Rahmenschreiber();

        // Kopf: die E8-Uebersetzung bleibt aus.
        schreiber.SchreibeBits(0, 1);

        // The main tree holds 256 literals plus 8 length headers per slot. With 15 bits that is
        // 256 + 240 = 496 symbols.
        int elemente = 256 + (schlitze << 3);
        // The previous tree lengths start at zero and carry over between blocks, because each
        // block writes its lengths as differences to them.
        byte[] hauptAlt = new byte[elemente];
        byte[] laengenAlt = new byte[LaengenbaumElemente];
        // R0 starts at 1 and carries over all blocks, like the decoder's repeated distance.
        uint aktuellerR0 = 1;

        for (int ab = 0; ab < tokens.Count;)
        {
            var (bis, laenge) = Blockgrenze(tokens, ab);
            SchreibeBlock(schreiber, tokens, ab, bis, laenge, elemente,
                hauptAlt, laengenAlt, ref aktuellerR0);
            ab = bis;
        }

        return schreiber.Fertig();
    }

    /// <summary>Sucht im Strom lange Treffer und macht daraus Bezuege, den Rest als Byte.</summary>
    private static List<Token> FindeTokens(ReadOnlySpan<byte> roh, int hoechsterAbstand)
    {
        var tokens = new List<Token>();
        // There is one head per 16-bit hash value. kette links each position to the previous one
        // with the same hash, so chains run from near to far.
        int[] kopf = new int[65536];
        int[] kette = new int[roh.Length];
        Array.Fill(kopf, -1);
        uint letzterAbstand = 1;

        int pos = 0;
        while (pos < roh.Length)
        {
            // Ein Treffer darf nicht ueber das Ende seines Rahmens hinausreichen.
            int rahmenEnde = (pos / RahmenGroesse + 1) * RahmenGroesse;
            // Matches are capped at 257 bytes and at the end of the current 32 KiB frame. This
            // keeps every frame boundary on a token boundary, which the block cut and the frame
            // writer rely on.
            int laenge = Math.Min(LaengsteUebereinstimmung, Math.Min(roh.Length, rahmenEnde) - pos);

            int besteLaenge = 0;
            uint besterAbstand = 0;
            if (laenge >= KuerzesteUebereinstimmung)
            {
                for (int kandidat = kopf[Hash(roh, pos)], tiefe = 0;
                     kandidat >= 0 && tiefe < SuchTiefe; tiefe++)
                {
                    int abstand = pos - kandidat;
                    // Chains run toward older positions, so once a candidate is too far, all
                    // following ones are too.
                    if (abstand <= 0 || abstand > hoechsterAbstand)
                        break;

                    int m = 0;
                    // Hash collisions are filtered here by comparing the bytes. The match may
                    // overlap the current position.
                    while (m < laenge && roh[kandidat + m] == roh[pos + m])
                        m++;

                    // Bei gleicher Laenge gewinnt der wiederholte Abstand, er kostet keine Zusatzbits.
                    if (m > besteLaenge ||
                        (m == besteLaenge && m >= KuerzesteUebereinstimmung &&
                         abstand == (int)letzterAbstand))
                    {
                        besteLaenge = m;
                        besterAbstand = (uint)abstand;
                    }

                    kandidat = kette[kandidat];
                }
            }

            if (besteLaenge >= KuerzesteUebereinstimmung)
            {
                tokens.Add(new Token(0, besteLaenge, besterAbstand));
                letzterAbstand = besterAbstand;
                // Every position inside the match enters the chain, so later matches can start
                // within it.
                for (int n = 0; n < besteLaenge; n++)
                    MerkeStelle(roh, kopf, kette, pos + n);
                pos += besteLaenge;
            }
            else
            {
                tokens.Add(new Token(roh[pos], 0, 0));
                MerkeStelle(roh, kopf, kette, pos);
                pos++;
            }
        }

        return tokens;
    }

    /// <summary>Traegt die Stelle in die Hashkette ein, damit spaetere Bezuege sie finden.</summary>
    private static void MerkeStelle(ReadOnlySpan<byte> roh, int[] kopf, int[] kette, int pos)
    {
        // The hash reads three bytes, so the last two positions are never entered.
        if (pos + 3 > roh.Length)
            return;

        int h = Hash(roh, pos);
        kette[pos] = kopf[h];
        kopf[h] = pos;
    }

    /// <summary>Hash ueber die drei Bytes ab <paramref name="pos"/>.</summary>
    private static int Hash(ReadOnlySpan<byte> roh, int pos) =>
        ((roh[pos] << 10) ^ (roh[pos + 1] << 5) ^ roh[pos + 2]) & 0xFFFF;

    /// <summary>Bestimmt das Ende des Blocks ab <paramref name="ab"/>: ein Block schliesst an einer
    /// Rahmengrenze, bevor er <see cref="HoechstesBlockende"/> ueberschreitet.</summary>
    private static (int Bis, int Laenge) Blockgrenze(List<Token> tokens, int ab)
    {
        int laenge = 0;         // Byteweite im Block
        int schnitt = -1;       // letzter Einschnitt an einer Rahmengrenze
        int gewaehltesEnde = 0; // Byteweite beim Einschnitt
        for (int i = ab; i < tokens.Count; i++)
        {
            int neu = laenge + tokens[i].Bytes;
            // A block is only cut where its byte count is a multiple of 32768. Until such a point
            // exists, it keeps growing past the limit. The last block may end inside a frame.
            if (neu > HoechstesBlockende && schnitt >= 0)
                return (schnitt, gewaehltesEnde);

            laenge = neu;
            if (laenge % RahmenGroesse == 0)
            {
                schnitt = i + 1;
                gewaehltesEnde = laenge;
            }
        }

        return (tokens.Count, laenge);
    }

    /// <summary>Schreibt einen Verbatim-Block: Kopf, die Huffman-Baeume und die Tokens.</summary>
    private static void SchreibeBlock(
        Rahmenschreiber schreiber, List<Token> tokens, int ab, int bis, int laenge, int elemente,
        byte[] hauptAlt, byte[] laengenAlt, ref uint r0)
    {
        // Symbolhaeufigkeiten fuer die Huffman-Baeume zaehlen
        int[] zaehlerHaupt = new int[elemente];
        int[] zaehlerLaenge = new int[LaengenbaumElemente];
        // Counting runs on a copy of R0 so it classifies each reference exactly as the writing
        // pass below does. Otherwise a symbol could be written that got no code.
        uint naechsterR0 = r0;
        for (int i = ab; i < bis; i++)
        {
            var token = tokens[i];
            if (token.IstLiteral)
            {
                zaehlerHaupt[token.Literal]++;
            }
            else
            {
                int schlitz = SchlitzFuer(token.Abstand, naechsterR0).Schlitz;
                // The length header is length minus 2. From 9 bytes on, the header is 7 and the
                // rest goes to the length tree. Length 20 gives header 7 and length symbol 11;
                // length 257 gives symbol 248, the last of 249.
                int kopf = token.Laenge - 2;
                if (kopf >= 7)
                {
                    zaehlerLaenge[kopf - 7]++;
                    kopf = 7;
                }
                zaehlerHaupt[256 + (schlitz << 3) + kopf]++;
                // SchlitzFuer returns slot 0 for the repeated distance and 3 or more otherwise, so
                // only a new distance replaces R0.
                if (schlitz > 2)
                    naechsterR0 = token.Abstand;
            }
        }

        byte[] haupt = Codelaengen(zaehlerHaupt, 16);
        byte[] laengen = Codelaengen(zaehlerLaenge, 16);
        // A block without references of 9 bytes or more leaves the length tree with no length set.
        SorgeFuerBelegung(laengen);

        // Blockkopf: Typ 1 (verbatim), dann die Blocklaenge in 24 Bits
        schreiber.SchreibeBits(1u, 3);
        // The 24-bit block length goes out as the high 16 bits, then the low 8.
        schreiber.SchreibeBits((uint)(laenge >> 8), 16);
        schreiber.SchreibeBits((uint)(laenge & 0xFF), 8);
        // The main tree is sent in two parts, literals first and then references, each with its
        // own pretree.
        SchreibeLaengen(schreiber, hauptAlt, haupt, 0, 256);
        SchreibeLaengen(schreiber, hauptAlt, haupt, 256, elemente);
        SchreibeLaengen(schreiber, laengenAlt, laengen, 0, LaengenbaumElemente);

        var codesHaupt = KanonischeCodes(haupt);
        var codesLaenge = KanonischeCodes(laengen);

        for (int i = ab; i < bis; i++)
        {
            var token = tokens[i];
            if (token.IstLiteral)
            {
                schreiber.SchreibeBits(codesHaupt[token.Literal], haupt[token.Literal]);
                // Advancing after each token lets the writer cut a frame exactly when the token
                // that fills it has been written.
                schreiber.Vorrueckung(1);
            }
            else
            {
                var (schlitz, zusatz, anzahlZusatzbits) = SchlitzFuer(token.Abstand, r0);
                int kopf = token.Laenge - 2;
                bool lang = kopf >= 7;
                int symbol = 256 + (schlitz << 3) + (lang ? 7 : kopf);
                schreiber.SchreibeBits(codesHaupt[symbol], haupt[symbol]);
                if (lang)
                    schreiber.SchreibeBits(codesLaenge[kopf - 7], laengen[kopf - 7]);
                if (anzahlZusatzbits > 0)
                    schreiber.SchreibeBits(zusatz, anzahlZusatzbits);
                // This must match the counting pass above.
                if (schlitz > 2)
                    r0 = token.Abstand;
                schreiber.Vorrueckung(token.Laenge);
            }
        }
    }

    /// <summary>Ein Baum ganz ohne belegte Laenge bekommt zwei Einsen: ohne das
    /// lehnt der Reader den Baum ab und steigt aus.</summary>
    private static void SorgeFuerBelegung(byte[] laengen)
    {
        foreach (byte l in laengen)
            if (l != 0)
                return;

        laengen[0] = 1;
        laengen[1] = 1;
    }

    /// <summary>Sucht den Abstandsschlitz. Schlitz 0 steht fuer den wiederholten Abstand R0,
    /// sonst wird der Abstand um 2 versetzt ab Schlitz 3 eingeordnet.</summary>
    private static (int Schlitz, uint Zusatz, int Zusatzbits) SchlitzFuer(uint abstand, uint r0)
    {
        if (abstand == r0)
            return (0, 0, 0);

        // Distance 100 becomes 102, lies in slot 13 (base 96) and is sent as 6 in 5 extra bits.
        uint formatiert = abstand + 2;
        int schlitz = 3;
        while (schlitz + 1 < SchlitzBasis.Length && SchlitzBasis[schlitz + 1] <= formatiert)
            schlitz++;

        return (schlitz, formatiert - SchlitzBasis[schlitz], SchlitzZusatzbits[schlitz]);
    }

    /// <summary>Schreibt die Codelaengen von <paramref name="ab"/> bis <paramref name="bis"/> als
    /// Differenz zum vorigen Baum ueber einen Vorbaum und merkt sie sich als neuen Stand.</summary>
    private static void SchreibeLaengen(Rahmenschreiber schreiber, byte[] alt, byte[] neu, int ab, int bis)
    {
        var folge = BaueLaengenfolge(alt, neu, ab, bis);
        int[] zaehler = new int[VorbaumElemente];
        foreach (var (symbol, _, _) in folge)
            zaehler[symbol]++;

        // Pretree lengths are written in 4 bits, so they must stay at 15 or below.
        byte[] vorbaum = Codelaengen(zaehler, 15);
        SorgeFuerBelegung(vorbaum);
        var codes = KanonischeCodes(vorbaum);

        for (int i = 0; i < VorbaumElemente; i++)
            schreiber.SchreibeBits(vorbaum[i], 4);

        foreach (var (symbol, zusatz, zusatzbits) in folge)
        {
            schreiber.SchreibeBits(codes[symbol], vorbaum[symbol]);
            if (zusatzbits > 0)
                schreiber.SchreibeBits(zusatz, zusatzbits);
        }

        // The next block writes its differences against these lengths.
        Array.Copy(neu, ab, alt, ab, bis - ab);
    }

    /// <summary>Uebersetzt die Codelaengen in Vorbaum-Symbole: 17 und 18 fassen Nullen zusammen,
    /// sonst zaehlt die Differenz zum alten Stand modulo 17.</summary>
    private static List<(int Symbol, uint Zusatz, int Zusatzbits)> BaueLaengenfolge(
        byte[] alt, byte[] neu, int ab, int bis)
    {
        var folge = new List<(int Symbol, uint Zusatz, int Zusatzbits)>();
        int i = ab;
        while (i < bis)
        {
            if (neu[i] == 0)
            {
                int nullen = 0;
                // A run is capped at 51 zeros, the most symbol 18 can hold with 5 extra bits (20 +
                // 31).
                while (i + nullen < bis && neu[i + nullen] == 0 && nullen < 51)
                    nullen++;

                if (nullen >= 20)
                {
                    folge.Add((18, (uint)(nullen - 20), 5));
                    i += nullen;
                    continue;
                }

                // Symbol 17 covers 4 to 19 zeros with 4 extra bits. Runs of 1 to 3 zeros are sent
                // one by one below.
                if (nullen >= 4)
                {
                    folge.Add((17, (uint)(nullen - 4), 4));
                    i += nullen;
                    continue;
                }
            }

            // Old length 0 and new length 5 give (0 - 5 + 17) % 17 = 12.
            folge.Add(((alt[i] - neu[i] + 17) % 17, 0, 0));
            i++;
        }

        return folge;
    }

    /// <summary>Vergibt kanonische Huffman-Codes zu den Codelaengen.</summary>
    private static uint[] KanonischeCodes(byte[] laengen)
    {
        uint[] codes = new uint[laengen.Length];
        uint code = 0;
        int hoechste = 0;
        foreach (byte l in laengen)
            if (l > hoechste)
                hoechste = l;

        // Within one length, codes follow symbol order, and the code doubles when moving to the
        // next length. Lengths {2, 1, 2} give symbol 1 the code 0, and symbols 0 and 2 the codes
        // 10 and 11.
        for (int l = 1; l <= hoechste; l++)
        {
            for (int s = 0; s < laengen.Length; s++)
                if (laengen[s] == l)
                    codes[s] = code++;
            code <<= 1;
        }

        return codes;
    }

    /// <summary>Berechnet Huffman-Codelaengen; sind sie zu lang, werden die Haeufigkeiten halbiert
    /// und der Baum neu gebaut.</summary>
    private static byte[] Codelaengen(int[] zaehler, int hoechstlaenge)
    {
        int n = zaehler.Length;
        long[] haeufigkeiten = new long[n];
        for (int i = 0; i < n; i++)
            haeufigkeiten[i] = zaehler[i];

        while (true)
        {
            byte[] laengen = BaueBaum(haeufigkeiten);
            bool zuLang = false;
            foreach (byte l in laengen)
            {
                if (l > hoechstlaenge)
                {
                    zuLang = true;
                    break;
                }
            }

            if (!zuLang)
                return laengen;

            // Counts of 1 stay 1, so no used symbol drops out. The loop ends at the latest when
            // all used counts are 1, since even 656 main symbols then need only 10 bits.
            for (int i = 0; i < n; i++)
                if (haeufigkeiten[i] > 1)
                    haeufigkeiten[i] /= 2;
        }
    }

    /// <summary>Baut einen Huffman-Baum und liefert die Tiefe jedes Symbols.</summary>
    private static byte[] BaueBaum(long[] haeufigkeiten)
    {
        int n = haeufigkeiten.Length;
        byte[] laengen = new byte[n];
        var belegt = new List<int>();
        for (int i = 0; i < n; i++)
            if (haeufigkeiten[i] > 0)
                belegt.Add(i);

        if (belegt.Count == 0)
            return laengen;
        // A single used symbol still gets length 1, so it has a code to be written with. A second
        // symbol gets length 1 as well, so the tree is complete.
        if (belegt.Count == 1)
        {
            laengen[belegt[0]] = 1;
            laengen[belegt[0] == 0 ? 1 : 0] = 1;
            return laengen;
        }

        var knoten = new List<(long Gewicht, List<int> Symbole)>();
        foreach (int s in belegt)
            knoten.Add((haeufigkeiten[s], [s]));

        while (knoten.Count > 1)
        {
            int k = KleinsterKnoten(knoten, -1);
            int l = KleinsterKnoten(knoten, k);
            // Each merge puts both nodes one level deeper, so every symbol in them gains one bit.
            foreach (int s in knoten[k].Symbole)
                laengen[s]++;
            foreach (int s in knoten[l].Symbole)
                laengen[s]++;

            var symbole = new List<int>(knoten[k].Symbole);
            symbole.AddRange(knoten[l].Symbole);
            long gewicht = knoten[k].Gewicht + knoten[l].Gewicht;
            // The higher index is removed first, so the lower one still points to the right node.
            knoten.RemoveAt(Math.Max(k, l));
            knoten.RemoveAt(Math.Min(k, l));
            knoten.Add((gewicht, symbole));
        }

        return laengen;
    }

    /// <summary>Index des leichtesten Knotens, <paramref name="ausser"/> ausgenommen.</summary>
    private static int KleinsterKnoten(List<(long Gewicht, List<int> Symbole)> knoten, int ausser)
    {
        int kleinster = -1;
        for (int i = 0; i < knoten.Count; i++)
        {
            if (i == ausser)
                continue;
            // On equal weight, the node with the lower index wins.
            if (kleinster < 0 || knoten[i].Gewicht < knoten[kleinster].Gewicht)
                kleinster = i;
        }

        return kleinster;
    }

    private readonly record struct Token(int Literal, int Laenge, uint Abstand)
    {
        internal bool IstLiteral => Laenge == 0;

        /// <summary>Byteweite des Tokens im Strom.</summary>
        internal int Bytes => Laenge == 0 ? 1 : Laenge;
    }

    /// <summary>Sammelt Bits in 16-Bit-Woertern und schneidet nach jedem 32-KiB-Rahmen ein
    /// Stueck ab.</summary>
    private sealed class Rahmenschreiber {
        private readonly List<byte[]> _rahmen   = new();
        private readonly List<byte> _laufend     = new();
        private uint _puffer;
        private int _bits;
        private int _ausgabe;

        internal void SchreibeBits(uint wert, int anzahl)
        {
            for (int i = anzahl - 1; i >= 0; i--)
            {
                // Bits go in most significant first.
                _puffer = (_puffer << 1) | ((wert >> i) & 1);
                _bits++;
                if (_bits == 16)
                    Wort();
            }
        }

        internal void Vorrueckung(int bytes)
        {
            _ausgabe += bytes;
            if (_ausgabe % RahmenGroesse == 0)
                Rahmenende();
        }

        internal List<byte[]> Fertig()
        {
            // The last frame may be shorter than 32 KiB and is closed here.
            if (_bits > 0 || _laufend.Count > 0)
                Rahmenende();
            return _rahmen;
        }

        private void Wort()
        {
            // Each 16-bit word is stored little-endian.
            _laufend.Add((byte)(_puffer & 0xFF));
            _laufend.Add((byte)((_puffer >> 8) & 0xFF));
            _puffer = 0;
            _bits   = 0;
        }

        private void Rahmenende()
        {
            if (_bits > 0)
            {
                // The last word of a frame is padded with zero bits, so every frame ends on a
                // 16-bit boundary.
                _puffer <<= 16 - _bits;
                _bits     = 16;
                Wort();
            }
            _rahmen.Add(_laufend.ToArray());
            _laufend.Clear();
        }
    }
}
