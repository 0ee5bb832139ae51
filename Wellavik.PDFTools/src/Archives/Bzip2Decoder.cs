/*
 * Decompresses a BZIP2 stream. It checks the 'BZh' header and block-size digit, then reads blocks
 * until the end marker, or until the output reaches the requested length. Each block runs through
 * the stages in reverse: Huffman decoding with a table choice every 50 symbols, undoing the
 * zero-run and move-to-front coding into a block array, then inverting the Burrows-Wheeler
 * transform and expanding four-byte runs straight into the output. One Bitleser, reading the most
 * significant bit first, is shared by all stages, so every field must be read in stream order.
 */
namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Entpackt BZIP2.
/// </summary>
public static class Bzip2Decoder
{
    /// <summary>
    /// 48-bit markers compared against the two 24-bit reads in Decode; one opens a block, the other
    /// ends the stream.
    /// </summary>
    private const long BlockKennung = 54156738319193L;
    private const long EndeKennung  = 25779555029136L;
    /// <summary>
    /// Longest Huffman code accepted; it also bounds the bit-by-bit extension in Zeichen, which is
    /// why grenze and basis get MaxCodeLaenge + 2 entries.
    /// </summary>
    private const int MaxCodeLaenge = 23;
    /// <summary>
    /// Upper limit for the declared table count; the per-table arrays are sized with it, so any
    /// accepted count fits.
    /// </summary>
    private const int MaxGruppen = 6;

    /// <summary>Entpackt einen BZIP2-Strom.</summary>
    public static byte[] Decode(ReadOnlySpan<byte> daten)
        { return Decode(daten, int.MaxValue); }

    /// <summary>
    /// Entpackt einen BZIP2-Strom und haelt bei <paramref name="hoechstens"/> Byte ab.
    /// </summary>
    public static byte[] Decode(ReadOnlySpan<byte> daten, int hoechstens)
    {
        // The input is copied to an array because Bitleser keeps it across calls; running out of
        // bits at any read raises InvalidDataException.
        Bitleser leser = new Bitleser(daten.ToArray());

        if (leser.Lies(8) != 'B' || leser.Lies(8) != 'Z' || leser.Lies(8) != 'h')
            throw new System.IO.InvalidDataException("Kein BZIP2-Strom (die Kennung 'BZh' fehlt).");
        // The fourth header byte is an ASCII digit; '9' gives blockNummer 9 and a capacity of
        // 900000 bytes, which each block array is allocated with.
        int blockNummer = leser.Lies(8) - '0';

        if ( blockNummer is < 1 or > 9 )
            throw new System.IO.InvalidDataException($"Unzulaessige BZIP2-Blockgroesse: {blockNummer}.");
        int blockGroesse = blockNummer * 100000;

        System.IO.MemoryStream ziel = new System.IO.MemoryStream();
        try
        {
            // As a do-while, at least one marker is read even when hoechstens is 0, and the limit
            // is checked only between blocks, so the result can be longer than hoechstens by up to
            // one block's output.
            do
            {
                // Lies returns an int, so the 48-bit marker is assembled from a high 24-bit half
                // shifted left by 24 and a low 24-bit half.
                long kennung = ((long) leser.Lies(24) << 24) | (uint) leser.Lies(24);
                if ( kennung == EndeKennung )
                {
                    // The trailing 32-bit combined checksum is consumed without comparison; any
                    // bytes after it are not read.
                    leser.Lies(32);                       // Kombinationspruefsumme
                    break;
                }
                if ( kennung != BlockKennung )
                    throw new System.IO.InvalidDataException("Unerwartete Blockkennung im BZIP2-Strom.");
                EntpackeBlock(leser, blockGroesse, ziel);
            }
            while ( ziel.Length < hoechstens );

            return ziel.ToArray();
        }
        finally
        {
            ziel?.Dispose();
        }
    }

    /// <summary>
    /// Decodes one block from the current reader position, in the order the encoder writes it:
    /// checksum, randomised flag, start index, symbol bitmap, tables, selectors, code lengths, then
    /// Huffman symbols up to end-of-block, whose bytes are appended to ziel.
    /// </summary>
    private static void EntpackeBlock(Bitleser leser, int blockGroesse, System.IO.MemoryStream ziel)
    {
        // Skips the 32-bit block checksum so the following fields line up.
        leser.Lies(32);                                  // Pruefsumme
        if (leser.Lies(1) != 0)
            throw new System.NotSupportedException("Der Block nutzt die veraltete BZIP2-Zufallsmischung; sie wird nicht entpackt.");
        // Row of the original data among the sorted rotations; checked against the decoded length
        // before the inverse transform.
        int startIndex = leser.Lies(24);

        // Benutzte Zeichen.
        int hoechsterBereich = leser.Lies(16);
        // kaml collects the used byte values in ascending order and becomes the starting
        // move-to-front list.
        var kaml = new byte[256];
        int alphabet = 0;
        // Two-level bitmap: bit 15 - i of the first word marks range i, and only marked ranges
        // send a 16-bit word whose bit 15 - j marks byte i*16 + j. Example: a block of only 65
        // sets range 4 and bit 1 of its word.
        for (int i = 0; i < 16; i++)
            if ((hoechsterBereich & (1 << (15 - i))) != 0)
            {
                int teilbereich = leser.Lies(16);
                for (int j = 0; j < 16; j++)
                    if ((teilbereich & (1 << (15 - j))) != 0)
                        kaml[alphabet++] = (byte) (i * 16 + j);
            }
        if (alphabet == 0)
            throw new System.IO.InvalidDataException("Der BZIP2-Block benennt kein einziges Zeichen.");
        // Symbol numbering: RUN_A is 0, RUN_B is 1, move-to-front positions 1..alphabet-1 are
        // 2..alphabet, and end-of-block is alphabet + 1.
        int afp = alphabet + 2;      // RUN_A/RUN_B

        // Tabellen, Wahl und Codelaengen.
        int tabellen = leser.Lies(3);
        if ( tabellen is < 2 or > MaxGruppen )
            throw new System.IO.InvalidDataException($"Unzulaessige Zahl von Huffman-Tabellen: {tabellen}.");
        // Number of 50-symbol groups; each group gets one selector.
        int wechsel = leser.Lies(15);
        if (wechsel < 1)
            throw new System.IO.InvalidDataException("Der BZIP2-Block nennt keine Tabellenwahl.");

        var tabellennr = new byte[wechsel];
        var liste = new byte[MaxGruppen];
        for (int i = 0; i < tabellen; i++)
            liste[i] = (byte) i;
        // Each selector is a unary count of 1 bits ended by a 0, naming a position in a
        // move-to-front list of table numbers. Example: with liste [0,1,2], bits 1,1,0 give wert
        // 2, table 2 is chosen and liste becomes [2,0,1].
        for (int i = 0; i < wechsel; i++)
        {
            int wert = 0;
            while ( leser.Lies(1) == 1 )
                if ( ++wert >= tabellen )
                    throw new System.IO.InvalidDataException("Die Tabellenwahl zeigt ueber die Tabellen hinaus.");
            byte vorn = liste[wert];
            System.Array.Copy(liste, 0, liste, 1, wert);
            liste[0] = vorn;
            tabellennr[i] = vorn;
        }

        var codeLaengen = new byte[MaxGruppen][];
        // Each table starts from a 5-bit length; per symbol, the bit pair 10 adds one and 11
        // subtracts one until a single 0 fixes that symbol's length, which then carries over as
        // the start for the next symbol.
        for (int tabelle = 0; tabelle < tabellen; tabelle++)
        {
            codeLaengen[tabelle] = new byte[afp];
            int laenge = leser.Lies(5);
            for (int i = 0; i < afp; i++)
            {
                while ( leser.Lies(1) == 1 )
                    laenge += leser.Lies(1) == 0 ? 1 : -1;
                if ( laenge is < 1 or > MaxCodeLaenge )
                    throw new System.IO.InvalidDataException($"Unzulaessige Huffman-Codelaenge: {laenge}.");
                codeLaengen[tabelle][i] = (byte) laenge;
            }
        }

        // Kanonische Codes aus den Laengen.
        var grenze    = new int[MaxGruppen][];
        var basis     = new int[MaxGruppen][];
        var folge     = new int[MaxGruppen][];
        var minLaenge = new int[MaxGruppen];
        for (int tabelle = 0; tabelle < tabellen; tabelle++)
        {
            grenze[tabelle] = new int[MaxCodeLaenge + 2];
            basis[tabelle]  = new int[MaxCodeLaenge + 2];
            folge[tabelle]  = new int[afp];
            BaueTabelle(grenze[tabelle], basis[tabelle], folge[tabelle], codeLaengen[tabelle], afp, out minLaenge[tabelle]);
        }

        // Move To Front und Laeufe aus RUN_A/RUN_B.
        var block = new byte[blockGroesse];
        // zaehler counts each byte value written to block; the inverse transform needs these
        // totals.
        var zaehler = new int[256];
        int blockLaenge = 0;
        int eof = afp - 1;
        var folgeliste = new byte[alphabet];
        System.Array.Copy(kaml, folgeliste, alphabet);

        // State kept across Zeichen calls: gruppeNr is the current group, gruppeRest the symbols
        // left in it, aktiv its table.
        int gruppeNr = -1, gruppeRest = 0, aktiv = 0;
        // Decodes one symbol, moving to the next selector's table every 50 calls. It reads
        // minLaenge bits, then appends one bit at a time while the value exceeds grenze for the
        // current length; at the first length where it fits, abac - basis[s] is the rank in folge.
        // Passing MaxCodeLaenge or running out of selectors throws.
        int Zeichen()
        {
            if (gruppeRest == 0)
            {
                if ( ++gruppeNr >= wechsel )
                    throw new System.IO.InvalidDataException("Der BZIP2-Block endet mitten in einer Gruppe.");
                gruppeRest = 50;
                aktiv = tabellennr[gruppeNr];
            }
            gruppeRest--;
            int s = minLaenge[aktiv];
            int abac = leser.Lies(s);
            while ( s <= MaxCodeLaenge && abac > grenze[aktiv][s] )
            {
                s++;
                abac = (abac << 1) | leser.Lies(1);
            }
            if (s > MaxCodeLaenge)
                throw new System.IO.InvalidDataException("Unaufloesbarer Huffman-Code im BZIP2-Block.");
            int pos = abac - basis[aktiv][s];
            if (pos < 0 || pos >= afp)
                throw new System.IO.InvalidDataException("Huffman-Code zeigt aus dem Alphabet heraus.");
            return folge[aktiv][pos];
        }

        int n = Zeichen();
        while (n != eof)
        {
            if ( n is 0 or 1 )                            // RUN_A zaehlt 1, RUN_B zaehlt 2.
            {
                // The count is written in bijective base 2 with stelle doubling per symbol.
                // Example: RUN_B then RUN_A gives 2·1 + 1·2 = 4 copies.
                long groesse = 0, stelle = 1;
                do
                {
                    groesse += (n + 1) * stelle;
                    stelle *= 2;
                    // The first non-run symbol stays in n, so the outer loop handles it without
                    // another read.
                    n = Zeichen();
                }
                while ( n is 0 or 1 );
                // Checked before writing so block never overflows; groesse is long because each
                // further run symbol doubles its weight.
                if (blockLaenge + groesse > blockGroesse)
                    throw new System.IO.InvalidDataException("Der BZIP2-Block laeuft ueber seine Groesse hinaus.");
                // A run repeats the front of the list and leaves the list unchanged.
                byte folgeb = folgeliste[0];
                zaehler[folgeb] += (int) groesse;
                for (long j = 0; j < groesse; j++)
                    block[blockLaenge++] = folgeb;
            }
            else
            {
                if (blockLaenge >= blockGroesse)
                    throw new System.IO.InvalidDataException("Der BZIP2-Block laeuft ueber seine Groesse hinaus.");
                // Symbol n stands for position n - 1; that byte moves to the front and is written
                // once.
                int pos = n - 1;
                if (pos >= alphabet)
                    throw new System.IO.InvalidDataException("Der Zeichenindex zeigt aus der Liste heraus.");
                byte zeichen = folgeliste[pos];
                System.Array.Copy(folgeliste, 0, folgeliste, 1, pos);
                folgeliste[0] = zeichen;
                zaehler[zeichen]++;
                block[blockLaenge++] = zeichen;
                n = Zeichen();
            }
        }

        // The start index must name a row of the decoded block, which also rejects an empty block.
        if (startIndex >= blockLaenge)
            throw new System.IO.InvalidDataException("Der BZIP2-Startindex zeigt aus dem Block heraus.");
        RueckabbildungUndLauflaengen(block, blockLaenge, zaehler, startIndex, ziel);
    }

    // Burrows-Wheeler rueckwaerts, danach die Lauflaengenstufe 1.
    private static void RueckabbildungUndLauflaengen(byte[] block, int laenge, int[] haeufigkeit, int startIndex, System.IO.MemoryStream ziel)
    {
        // t[c] becomes the number of bytes smaller than c, the row where c's rows begin in the
        // sorted first column. Example: block [b,a] gives t['a'] = 0 and t['b'] = 1.
        var t = new int[256];
        int summe = 0;
        for (int i = 0; i < 256; i++)
        {
            t[i] = summe;
            summe += haeufigkeit[i];
        }
        // Stable counting sort of positions: tadb[r] is the last-column position holding the same
        // occurrence as row r's first byte, so following tadb walks the original text forward.
        var tadb = new int[laenge];
        for (int i = 0; i < laenge; i++)
            tadb[t[block[i]]++] = i;

        // Example: original 'ab' has sorted rows 'ab' and 'ba', block [b,a] and start index 0;
        // tadb is [1,0], so the walk reads block[1] = 'a', then block[0] = 'b'.
        int zeiger = tadb[startIndex];
        // With aktuell 0 and lauf 0, the first byte counts as a run of 1 whatever its value.
        byte aktuell = 0;
        int lauf = 0;
        for (int i = 0; i < laenge; i++)
        {
            byte zeichen = block[zeiger];
            zeiger = tadb[zeiger];
            // lauf counts equal bytes just written; after a count byte it is reset to 0, so a
            // following byte equal to aktuell starts again at 1.
            if (lauf == 4)
            {
                // Nach vier gleichen Zeichen folgt die Zahl der Wiederholungen.
                for (int j = 0; j < zeichen; j++)
                    ziel.WriteByte(aktuell);
                lauf = 0;
            }
            else
            {
                lauf = zeichen == aktuell ? lauf + 1 : 1;
                aktuell = zeichen;
                ziel.WriteByte(zeichen);
            }
        }
    }

    /// <summary>Kanonische Huffman-Codes nach bzip2 CreateDecodeTables.</summary>
    private static void BaueTabelle(int[] grenze, int[] basis, int[] folge, byte[] laengen, int alphabet, out int minLaenge)
    {
        // Lengths outside kleinste..groesste keep grenze 0 after the clear, so Zeichen steps past
        // them.
        int kleinste = MaxCodeLaenge, groesste = 0;
        foreach ( byte l in laengen.AsSpan(0, alphabet) )
        {
            if (l < kleinste) kleinste = l;
            if (l > groesste) groesste = l;
        }
        // folge lists symbols by length, then by symbol number, the same order in which the
        // canonical codes are handed out.
        int index = 0;
        for (int k = kleinste; k <= groesste; k++)
            for (int i = 0; i < alphabet; i++)
                if (laengen[i] == k)
                    folge[index++] = i;
        // After counting at laengen + 1 and the prefix sum, basis[k] holds the number of symbols
        // shorter than k.
        System.Array.Clear(basis, 0, basis.Length);
        for (int i = 0; i < alphabet; i++)
            basis[laengen[i] + 1]++;
        for (int i = 1; i < basis.Length; i++)
            basis[i] += basis[i - 1];
        System.Array.Clear(grenze, 0, grenze.Length);
        int code = 0;
        // The k-bit codes follow the shorter ones shifted left by one; grenze[k] is the last k-bit
        // code, and empty lengths in between still double code.
        for (int k = kleinste; k <= groesste; k++)
        {
            code += basis[k + 1] - basis[k];
            grenze[k] = code - 1;
            code <<= 1;
        }
        // basis[k] becomes the first k-bit code minus the count of shorter symbols, so a k-bit
        // code minus basis[k] is its rank in folge. Example: lengths [1,2,3,3] give codes 0, 10,
        // 110, 111, grenze 0, 2, 7 and basis[2], basis[3] = 1, 4, so code 111 = 7 gives rank 3.
        for (int k = kleinste + 1; k <= groesste; k++)
            basis[k] = ((grenze[k - 1] + 1) << 1) - basis[k];
        minLaenge = kleinste;
    }

    /// <summary>Liest Bits, das hoechstwertige jedes Bytes zuerst.</summary>
    private sealed class Bitleser
    {
        private readonly byte[] _daten;
        private int _bit;
        public Bitleser(byte[] daten) { _daten = daten; }
        /// <summary>
        /// Returns anzahl bits with the first bit highest; _bit is an overall bit offset, so bit 0
        /// is the top bit of byte 0, and reading 0 bits returns 0.
        /// </summary>
        public int Lies(int anzahl)
        {
            int wert = 0;
            for (int i = 0; i < anzahl; i++)
            {
                int zeiger = _bit >> 3;
                if (zeiger >= _daten.Length)
                    throw new System.IO.InvalidDataException("Der BZIP2-Strom endet mitten in einem Code.");
                int bit = (_daten[zeiger] >> (7 - (_bit & 7))) & 1;
                wert = (wert << 1) | bit;
                _bit++;
            }
            return wert;
        }
    }
}
