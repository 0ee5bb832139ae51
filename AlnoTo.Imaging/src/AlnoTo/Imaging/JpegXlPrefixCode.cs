/*
 * Reads a JPEG XL prefix code from a JpegXlBitReader and then decodes symbols through a two-level
 * lookup table. Read picks one of three forms: a trivial alphabet that reads no bits, the simple
 * code with one to four explicit symbols, or the full form. In the full form, a fixed 4-bit code
 * gives the lengths of 18 code-length symbols, LiesCodeLaengen expands those into one length per
 * symbol, and BaueTabelle turns the lengths into a canonical table with an 8-bit root and linked
 * subtables. ReadSymbol follows the root entry into a subtable when needed. The reader is the only
 * state shared between calls, and its position advances with every read.
 */
using System.Runtime.CompilerServices;

namespace AlnoTo.Imaging;

/// <summary>
/// Der Praefix-Code einer Haeufigkeitsverteilung im JPEG-XL-Bitstrom.
///
/// <para>
/// Gelesen werden der einfache Code (bis vier Symbole) und der Code,
/// dessen Laengen ueber 18 Code-Laengen-Symbole uebertragen werden.
/// Die Tabelle ist zweistufig mit einer Wurzel von <see cref="TableBits"/> Bits.
/// </para>
/// </summary>
internal sealed class JpegXlPrefixCode
{
    /// <summary>
    /// Die Bits der Wurzeltabelle.
    /// </summary>
    public const int TableBits = 8;

    // Die groesste Codelaenge.
    private const int MaxBits = 15;

    // Die Zahl der Code-Laengen-Symbole und ihre Uebertragungsreihenfolge.
    private const int CodeLengthCodes = 18;
    /// <summary>
    /// The transmission position indexes this array and yields the code-length symbol whose length
    /// is read there; for example, position 4 belongs to symbol 0 and position 6 to symbol 17.
    /// </summary>
    private static ReadOnlySpan<byte> CodeLengthCodeOrder => [1, 2, 3, 4, 0, 5, 17, 6, 16, 7, 8, 9, 10, 11, 12, 13, 14, 15];

    // Die Nachschlagetabelle: je Eintrag die Bitzahl und das Symbol bzw.
    // bei laengeren Codes der Abstand zur Untertabelle.
    private JpegXlHuffmanCode[] _tabelle = [];

    /// <summary>
    /// Liest einen Praefix-Code fuer ein Alphabet der Groesse
    /// <paramref name="alphabetGroesse"/>.
    /// </summary>
    public static JpegXlPrefixCode Read(JpegXlBitReader leser, int alphabetGroesse)
    {
        JpegXlPrefixCode ergebnis = new JpegXlPrefixCode();
        // An alphabet of at most one symbol reads nothing from the stream; the table stays at 256
        // default entries.
        if (alphabetGroesse <= 1)
        {
            ergebnis._tabelle = new JpegXlHuffmanCode[256];
            return ergebnis;
        }
        if (alphabetGroesse > 32768)
            throw new InvalidDataException($"JPEG XL: ein Alphabet der Groesse {alphabetGroesse} ist unzulaessig.");

        // The value 1 selects the simple code; otherwise the value 0, 2 or 3 becomes nachVorn, the
        // number of leading positions in CodeLengthCodeOrder that are skipped and keep length
        // zero.
        uint bhBy = leser.ReadLenient(2);
        if (bhBy == 1)
        {
            ergebnis._tabelle = new JpegXlHuffmanCode[256];
            LiesEinfachenCode(leser, alphabetGroesse, ergebnis._tabelle);
            return ergebnis;
        }

        // Der feste Code der Code-Laengen-Laengen (vier Bits Vorschau).
        ReadOnlySpan<JpegXlHuffmanCode> codeLaengenCode =
        [
            new JpegXlHuffmanCode { Bits = 2, Value = 0 },
            new JpegXlHuffmanCode { Bits = 2, Value = 4 },
            new JpegXlHuffmanCode { Bits = 2, Value = 3 },
            new JpegXlHuffmanCode { Bits = 3, Value = 2 },
            new JpegXlHuffmanCode { Bits = 2, Value = 0 },
            new JpegXlHuffmanCode { Bits = 2, Value = 4 },
            new JpegXlHuffmanCode { Bits = 2, Value = 3 },
            new JpegXlHuffmanCode { Bits = 4, Value = 1 },
            new JpegXlHuffmanCode { Bits = 2, Value = 0 },
            new JpegXlHuffmanCode { Bits = 2, Value = 4 },
            new JpegXlHuffmanCode { Bits = 2, Value = 3 },
            new JpegXlHuffmanCode { Bits = 3, Value = 2 },
            new JpegXlHuffmanCode { Bits = 2, Value = 0 },
            new JpegXlHuffmanCode { Bits = 2, Value = 4 },
            new JpegXlHuffmanCode { Bits = 2, Value = 3 },
            new JpegXlHuffmanCode { Bits = 4, Value = 5 },
        ];

        // Die Code-Laengen-Laengen; der gelesene Wert gibt die Zahl der
        // uebersprungenen ersten Eintraege an.
        byte[] codeLaengenLaengen = new byte[CodeLengthCodes];
        // bisFrueher is the free code space in units of 1/32, and a nonzero length l takes 32 >>
        // l; for example, four lengths of 2 take 8 each and reach exactly 0, which ends the loop
        // early.
        int bisFrueher = 32;
        int aussteigendeSymbole = 0;
        int nachVorn = (int)bhBy;
        while (nachVorn < CodeLengthCodes && bisFrueher > 0)
        {
            // The 4-bit peek indexes the fixed table, but only that entry's own 2 to 4 bits are
            // consumed; for example, indexes 0, 4, 8 and 12 all give length 0 and consume two
            // bits.
            JpegXlHuffmanCode eintrag = codeLaengenCode[(int)leser.PeekBits(4)];
            leser.Consume(eintrag.Bits);
            byte werty = (byte)eintrag.Value;
            codeLaengenLaengen[CodeLengthCodeOrder[nachVorn]] = werty;
            if (werty != 0)
            {
                bisFrueher -= 32 >> werty;
                aussteigendeSymbole++;
            }
            nachVorn++;
        }
        // Accepted are either exactly one nonzero length, whatever space remains, or a space used
        // up exactly; an overfull space leaves bisFrueher negative and also throws.
        if (aussteigendeSymbole != 1 && bisFrueher != 0)
            throw new InvalidDataException("JPEG XL: die Code-Laengen-Laengen ergeben keinen gueltigen Code.");

        byte[] codeLaengen = LiesCodeLaengen(leser, codeLaengenLaengen, alphabetGroesse);

        // Die Zahl der Symbole je Codelaenge.
        int[] einLaengenZeiger = new int[16];
        // Index 0 counts the unused symbols; BaueTabelle looks only at lengths 1 to 15 and
        // decrements these counts while it fills the table.
        foreach (byte laenge in codeLaengen)
            einLaengenZeiger[laenge]++;

        // Die zweistufige Tabelle.
        JpegXlHuffmanCode[] tabelle = new JpegXlHuffmanCode[alphabetGroesse + 376];
        uint entstandeneLaenge = BaueTabelle(tabelle, TableBits, codeLaengen, einLaengenZeiger);
        if (entstandeneLaenge == 0)
            throw new InvalidDataException("JPEG XL: der Praefix-Code laesst sich nicht aufbauen.");
        Array.Resize(ref tabelle, (int)entstandeneLaenge);

        ergebnis._tabelle = tabelle;
        return ergebnis;
    }

    /// <summary>
    /// Peeks eight bits as the root index. An entry with more than eight bits is a link: the eight
    /// root bits are consumed, Value is added as the offset from that root entry to its subtable,
    /// and the remaining code bits select the subtable entry. At the end, only the bits stored in
    /// the entry that was hit are consumed.
    /// </summary>
    public ushort ReadSymbol(JpegXlBitReader leser)
    {
        int index = (int)leser.PeekBits(TableBits);
        int anzahl = _tabelle[index].Bits;
        if (anzahl > TableBits)
        {
            leser.Consume(TableBits);
            int zusatz = anzahl - TableBits;
            index += _tabelle[index].Value; // Sprung in die Untertabelle.
            index += (int)leser.PeekBits(zusatz);
        }
        leser.Consume(_tabelle[index].Bits);
        return _tabelle[index].Value;
    }

    #region Einlesen
    /// <summary>
    /// Liest den einfachen Code mit ein bis vier Symbolen und fuellt die
    /// Tabelle auf 256 Eintraege auf.
    /// </summary>
    private static void LiesEinfachenCode(JpegXlBitReader leser, int alphabetGroesse, JpegXlHuffmanCode[] tabelle)
    {
        // The width is the bit count of the largest symbol; for example, an alphabet of 256 gives
        // FloorLog2(255) + 1 = 8 bits, and an alphabet of 5 gives 3 bits.
        int bitsJeSymbol = alphabetGroesse > 1 ? FloorLog2(alphabetGroesse - 1) + 1 : 0;
        int codeVariante = (int)leser.ReadLenient(2) + 1;
        ushort[] symbol = new ushort[4];
        for (int i = 0; i < codeVariante; i++)
        {
            ushort wert = (ushort)leser.ReadLenient(bitsJeSymbol);
            if (wert >= alphabetGroesse)
                throw new InvalidDataException("JPEG XL: ein Symbol des einfachen Codes liegt ausserhalb des Alphabets.");
            symbol[i] = wert;
        }
        for (int i = 0; i < codeVariante - 1; i++)
            for (int j = i + 1; j < codeVariante; j++)
                if (symbol[i] == symbol[j])
                    throw new InvalidDataException("JPEG XL: der einfache Code nennt ein Symbol doppelt.");

        // Bei vier Symbolen waehlt ein weiteres Bit zwischen den Laengen
        // 2/2/2/2 und 1/2/3/3.
        if (codeVariante == 4)
            codeVariante += (int)leser.ReadLenient(1);

        // belegt is the number of leading entries the pattern occupies; the table index is the
        // peeked bits, least significant bit first, so each pattern repeats every belegt entries.
        int belegt = 1;
        switch (codeVariante)
        {
            case 1:
                // With Bits 0, the one symbol is returned without consuming any bit.
                tabelle[0] = new JpegXlHuffmanCode { Bits = 0, Value = symbol[0] };
                break;
            case 2:
                Tausche(symbol, 0, 1, symbol[0] > symbol[1]);
                tabelle[0] = new JpegXlHuffmanCode { Bits = 1, Value = symbol[0] };
                tabelle[1] = new JpegXlHuffmanCode { Bits = 1, Value = symbol[1] };
                belegt = 2;
                break;
            case 3:
                // The first symbol gets code 0 at entries 0 and 2; the other two, in ascending
                // order, get codes 01 and 11 at entries 1 and 3.
                Tausche(symbol, 1, 2, symbol[1] > symbol[2]);
                tabelle[0] = new JpegXlHuffmanCode { Bits = 1, Value = symbol[0] };
                tabelle[2] = new JpegXlHuffmanCode { Bits = 1, Value = symbol[0] };
                tabelle[1] = new JpegXlHuffmanCode { Bits = 2, Value = symbol[1] };
                tabelle[3] = new JpegXlHuffmanCode { Bits = 2, Value = symbol[2] };
                belegt = 4;
                break;
            case 4:
                // All four are sorted ascending and placed at the bit-reversed keys 0, 2, 1 and 3,
                // so the codes 00, 01, 10 and 11 go to increasing symbols.
                for (int i = 0; i < 3; i++)
                    for (int j = i + 1; j < 4; j++)
                        Tausche(symbol, i, j, symbol[i] > symbol[j]);
                tabelle[0] = new JpegXlHuffmanCode { Bits = 2, Value = symbol[0] };
                tabelle[2] = new JpegXlHuffmanCode { Bits = 2, Value = symbol[1] };
                tabelle[1] = new JpegXlHuffmanCode { Bits = 2, Value = symbol[2] };
                tabelle[3] = new JpegXlHuffmanCode { Bits = 2, Value = symbol[3] };
                belegt = 4;
                break;
            case 5:
                // For lengths 1/2/3/3, symbol 0 fills every even entry, symbol 1 fills entries 1
                // and 5, and the sorted last two fill entries 3 and 7.
                Tausche(symbol, 2, 3, symbol[2] > symbol[3]);
                tabelle[0] = new JpegXlHuffmanCode { Bits = 1, Value = symbol[0] };
                tabelle[1] = new JpegXlHuffmanCode { Bits = 2, Value = symbol[1] };
                tabelle[2] = new JpegXlHuffmanCode { Bits = 1, Value = symbol[0] };
                tabelle[3] = new JpegXlHuffmanCode { Bits = 3, Value = symbol[2] };
                tabelle[4] = new JpegXlHuffmanCode { Bits = 1, Value = symbol[0] };
                tabelle[5] = new JpegXlHuffmanCode { Bits = 2, Value = symbol[1] };
                tabelle[6] = new JpegXlHuffmanCode { Bits = 1, Value = symbol[0] };
                tabelle[7] = new JpegXlHuffmanCode { Bits = 3, Value = symbol[3] };
                belegt = 8;
                break;
            default:
                throw new InvalidDataException("JPEG XL: unerreichbare Symbolzahl im einfachen Code.");
        }
        // Auf die vollen 256 Eintraege der Wurzeltabelle auffuellen.
        for (int dichte = 256; belegt != dichte; belegt <<= 1)
            Array.Copy(tabelle, 0, tabelle, belegt, belegt);
    }

    /// <summary>
    /// Vertauscht zwei Werte, wenn <paramref name="wenn"/> gilt.
    /// </summary>
    private static void Tausche(ushort[] werte, int i, int j, bool wenn)
    {
        if (wenn)
            (werte[i], werte[j]) = (werte[j], werte[i]);
    }

    /// <summary>
    /// Liest die Codelaengen der Symbole mit dem Code der
    /// Code-Laengen-Laengen; die Symbole 16 und 17 wiederholen die
    /// vorige Laenge bzw. die Null.
    /// </summary>
    private static byte[] LiesCodeLaengen(JpegXlBitReader leser, byte[] laengenLaengen, int zahlSymbole)
    {
        byte[] laengen = new byte[zahlSymbole];
        int i = 0;
        // Symbol 16 repeats the last nonzero length, and that is 8 while none has been read yet.
        byte bisherigeLaenge = 8;
        int wiederholungsAbstand = 0;
        byte wiederholtesSymbol = 0;
        // Each nonzero length l takes 32768 >> l; a complete code brings this value to exactly 0.
        int bisEintreffen = 1 << MaxBits; // Der noch freie Coderaum.

        int[] zaehler = new int[16];
        foreach (byte laenge in laengenLaengen)
            zaehler[laenge]++;
        JpegXlHuffmanCode[] codeLaengenTabelle = new JpegXlHuffmanCode[32];
        // A 5-bit table suffices because the code-length lengths from the fixed table are at most
        // 5.
        if (BaueTabelle(codeLaengenTabelle, 5, laengenLaengen, zaehler) == 0)
            throw new InvalidDataException("JPEG XL: die Tabelle der Code-Laengen laesst sich nicht aufbauen.");

        // Reading stops as soon as the space is used up; all later symbols keep length 0.
        while (i < zahlSymbole && bisEintreffen > 0)
        {
            JpegXlHuffmanCode eintrag = codeLaengenTabelle[(int)leser.PeekBits(5)];
            leser.Consume(eintrag.Bits);
            byte symbol = (byte)eintrag.Value;
            if (symbol < 16)
            {
                wiederholungsAbstand = 0;
                laengen[i++] = symbol;
                if (symbol != 0) { bisherigeLaenge = symbol; bisEintreffen -= 32768 >> symbol; }
            }
            else
            {
                // Symbol 16 reads 2 extra bits and symbol 17 reads 3.
                int schieberichtlingYstück = symbol - 14;
                byte symbolWert = symbol == 16 ? bisherigeLaenge : (byte)0;
                // A repeat of a different value starts a new run, and a literal length also resets
                // the run.
                if (wiederholtesSymbol != symbolWert)
                {
                    wiederholungsAbstand = 0;
                    wiederholtesSymbol = symbolWert;
                }
                // Consecutive repeats of the same value extend one run: the new count is ((old -
                // 2) << extra) + read + 3, and only the difference is written. For example, a 16
                // that reads 1 gives 4; a following 16 that reads 2 gives (2 << 2) + 2 + 3 = 13,
                // which adds 9.
                int alterAbstand = wiederholungsAbstand;
                if (wiederholungsAbstand > 0)
                {
                    wiederholungsAbstand -= 2;
                    wiederholungsAbstand <<= schieberichtlingYstück;
                }
                wiederholungsAbstand += (int)leser.ReadLenient(schieberichtlingYstück) + 3;
                int folge = wiederholungsAbstand - alterAbstand;
                if (i + folge > zahlSymbole)
                    throw new InvalidDataException("JPEG XL: eine Wiederholung ueberschreitet das Alphabet.");
                for (int j = 0; j < folge; j++)
                    laengen[i + j] = wiederholtesSymbol;
                i += folge;
                if (wiederholtesSymbol != 0)
                    bisEintreffen -= folge * (32768 >> wiederholtesSymbol);
            }
        }
        if (bisEintreffen != 0)
            throw new InvalidDataException("JPEG XL: die Code-Laengen ergeben keinen vollstaendigen Code.");
        return laengen;
    }
    #endregion

    #region Aufbau
    /// <summary>
    /// Baut die zweistufige Nachschlagetabelle aus den Codelaengen: Codes
    /// bis <paramref name="wurzelBits"/> Bits stehen in der Wurzeltabelle,
    /// laengere in Untertabellen, auf die der Wurzeleintrag verweist.
    /// </summary>
    /// <returns>Die Tabellengroesse; <c>0</c> bei unaufbaubarem Code.</returns>
    private static uint BaueTabelle(JpegXlHuffmanCode[] tabelle, int wurzelBits, byte[] codeLaengen, int[] zaehler)
    {
        // This is the only case in which 0 is returned.
        if (codeLaengen.Length > 1 << MaxBits)
            return 0;

        // Die Startstellen je Codelaenge und die groesste Codelaenge.
        int[] nextSymbol = new int[16];
        // nextSymbol[len] becomes the start offset of that length in the sorted order; for
        // example, the counts 1, 2 for lengths 1 and 2 give offsets 0, 1 and 3 onward.
        int maxCodeLen = 1;
        int uvo = 0;
        for (int len = 1; len <= MaxBits; len++)
        {
            nextSymbol[len] = uvo;
            if (zaehler[len] != 0)
            {
                uvo += zaehler[len];
                maxCodeLen = len;
            }
        }

        // Die Symbole, nach Codelaenge sortiert.
        ushort[] folge = new ushort[codeLaengen.Length];
        // Each placement advances nextSymbol, so afterwards nextSymbol[MaxBits] equals the number
        // of all coded symbols; within one length, symbols stay in ascending order.
        for (int i = 0; i < codeLaengen.Length; i++)
        {
            if (codeLaengen[i] != 0)
                folge[nextSymbol[codeLaengen[i]]++] = (ushort)i;
        }

        // Die Wurzeltabelle.
        int tabellenBits = 0;
        int tabellenBreite = wurzelBits;
        int tabellenTabelle = 1 << tabellenBreite;
        int tabellenGroesse = tabellenTabelle;

        // With exactly one coded symbol, the whole root holds it with Bits 0, so it is read
        // without consuming bits.
        if (nextSymbol[MaxBits] == 1)
        {
            JpegXlHuffmanCode code = new JpegXlHuffmanCode { Bits = 0, Value = folge[0] };
            for (int i = 0; i < tabellenGroesse; i++)
                tabelle[i] = code;
            return (uint)tabellenGroesse;
        }

        // Die Wurzeltabelle nicht breiter als der laengste Code.
        if (tabellenBreite > maxCodeLen)
        {
            tabellenBreite = maxCodeLen;
            tabellenTabelle = 1 << tabellenBreite;
        }

        // Die Codes, die in die Wurzeltabelle passen.
        int key = 0;
        int viel = 0;
        int len2 = 1;
        int schritt = 2;
        while (len2 <= tabellenBreite)
        {
            while (zaehler[len2] > 0)
            {
                JpegXlHuffmanCode code = new JpegXlHuffmanCode { Bits = (byte)len2, Value = folge[viel++] };
                // For example, a length-2 code with key 2 in a width-3 root fills entries 2 and 6.
                Streue(tabelle, tabellenBits + key, schritt, tabellenTabelle, code);
                key = NaechsterSchluessel(key, len2);
                zaehler[len2]--;
            }
            len2++;
            schritt <<= 1;
        }

        // Die Wurzeltabelle auf ihre volle Groesse vervielfaeltigen.
        while (tabellenGroesse != tabellenTabelle)
        {
            Array.Copy(tabelle, tabellenBits, tabelle, tabellenBits + tabellenTabelle, tabellenTabelle);
            tabellenTabelle <<= 1;
        }

        // Die Untertabellen der laengeren Codes.
        int kapazitaet = tabellenGroesse - 1;
        int schlussZeiger = -1;
        int unterSchritt = 2;
        // Subtables only arise when maxCodeLen exceeds wurzelBits, in which case the root was not
        // narrowed and tabellenTabelle equals the root size on entry.
        for (int flaeche = wurzelBits + 1; flaeche <= maxCodeLen; flaeche++)
        {
            while (zaehler[flaeche] != 0)
            {
                if ((key & kapazitaet) != schlussZeiger)
                {
                    // Each new subtable starts directly after the previous table.
                    tabellenBits += tabellenTabelle;
                    tabellenBreite = NaechsteTabellenBreite(zaehler, flaeche, wurzelBits);
                    tabellenTabelle = 1 << tabellenBreite;
                    tabellenGroesse += tabellenTabelle;
                    schlussZeiger = key & kapazitaet;
                    // Bits above wurzelBits mark the entry as a link for ReadSymbol, and Value is
                    // the distance from this root entry to the start of the subtable.
                    tabelle[schlussZeiger] = new JpegXlHuffmanCode
                    {
                        Bits = (byte)(tabellenBreite + wurzelBits),
                        Value = (ushort)(tabellenBits - schlussZeiger),
                    };
                }
                JpegXlHuffmanCode code = new JpegXlHuffmanCode { Bits = (byte)(flaeche - wurzelBits), Value = folge[viel++] };
                // key >> wurzelBits holds the bits that remain after the root, and the step
                // 2^(flaeche - wurzelBits) repeats the code across the subtable.
                Streue(tabelle, tabellenBits + (key >> wurzelBits), unterSchritt, tabellenTabelle, code);
                key = NaechsterSchluessel(key, flaeche);
                zaehler[flaeche]--;
            }
            unterSchritt <<= 1;
        }
        return (uint)tabellenGroesse;
    }

    /// <summary>
    /// Schreibt <paramref name="code"/> in jeden <paramref name="schritt"/>-ten
    /// Eintrag ab <paramref name="anfang"/> bis vor <paramref name="ende"/>.
    /// </summary>
    private static void Streue(JpegXlHuffmanCode[] tabelle, int anfang, int schritt, int ende, JpegXlHuffmanCode code)
    {
        // Fills from the highest position downward and always writes at least the entry at anfang.
        ende -= schritt;
        do
        {
            tabelle[anfang + ende] = code;
            ende -= schritt;
        } while (ende >= 0);
    }

    /// <summary>
    /// Der naechste bitumgekehrte Schluessel der Laenge <paramref name="laenge"/>.
    /// </summary>
    private static int NaechsterSchluessel(int zeiger, int laenge)
    {
        // Adds one at the top bit and carries downward; for length 2 the keys run 0, 2, 1, 3,
        // which is 00, 01, 10, 11 reversed.
        int hinten = 1 << (laenge - 1);
        while ((zeiger & hinten) != 0)
            hinten >>= 1;
        return (zeiger & (hinten - 1)) + hinten;
    }

    /// <summary>
    /// Die Bitbreite der naechsten Untertabelle, ab der Codelaenge
    /// <paramref name="startWert"/>.
    /// </summary>
    private static int NaechsteTabellenBreite(int[] zaehler, int startWert, int wurzelBits)
    {
        // The capacity in entries shrinks by the codes of each length and doubles per extra bit
        // until one length fills it; for example, with a root of 8, one 9-bit code and two 10-bit
        // codes give 2, then 1 left, doubled to 2 and filled, so the width is 2.
        int kapazitaet = 1 << (startWert - wurzelBits);
        while (startWert < MaxBits)
        {
            if (kapazitaet <= zaehler[startWert])
                break;
            kapazitaet -= zaehler[startWert];
            startWert++;
            kapazitaet <<= 1;
        }
        return startWert - wurzelBits;
    }
    #endregion

    /// <summary>
    /// Der ganzzahlige Zweierlogarithmus, abgerundet.
    /// </summary>
    private static int FloorLog2(int wert) => 31 - System.Numerics.BitOperations.LeadingZeroCount((uint)wert);
}
