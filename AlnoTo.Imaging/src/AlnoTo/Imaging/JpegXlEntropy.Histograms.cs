/*
 * Reads the entropy-code header of a JPEG XL bitstream into a JpegXlAnsCode: LZ77 settings, a
 * context map that picks a histogram for each context, one hybrid-uint split per histogram, and
 * then either a prefix code per histogram or an ANS distribution per histogram, which is expanded
 * into an alias table. ReadHistograms drives every step through one shared JpegXlBitReader, so the
 * helpers must be called in stream order. A context map that is not trivial is itself
 * entropy-coded, so LiesKontextzuordnung calls ReadHistograms again for a single context and
 * decodes the map with a JpegXlAnsReader. Malformed input ends in an InvalidDataException.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Liest die Histogramme eines JPEG-XL-Entropiecodes: die Lempel-Ziv-Angaben, die
/// Kontextzuordnung, die Aufteilung der Ganzzahlen und je Histogramm einen Praefix-Code oder
/// eine ANS-Verteilung mit ihrer Aliastabelle.
/// </summary>
internal static class JpegXlEntropy
{
    /// <summary>
    /// Der Praefix-Code der Verteilungs-Logarithmen, mit sieben Bits von vorn gelesen: je
    /// Eintrag (verbrauchte Bits, Logarithmus + 1). 0 ist die Haeufigkeit null, 13 die Wiederholung.
    /// </summary>
    private static readonly (byte Bits, byte Wert)[] LogZaehlerCode = BaueLogZaehlerCode();

    /// <summary>Der ganzzahlige Zweierlogarithmus, abgerundet; fuer 0 ist er -1.</summary>
    public static int FloorLog2(int wert) => wert <= 0 ? -1 : System.Numerics.BitOperations.Log2((uint)wert);

    /// <summary>
    /// Gives the bits needed to store the values 0 to wert - 1: 9 gives FloorLog2(8) + 1 = 4, and 0
    /// or 1 give 0 bits.
    /// </summary>
    private static int CeilLog2(int wert) => wert <= 1 ? 0 : FloorLog2(wert - 1) + 1;

    /// <summary>Liest den Entropiecode fuer <paramref name="kontexte"/> Kontexte.</summary>
    public static JpegXlAnsCode ReadHistograms(JpegXlBitReader leser, int kontexte, bool ohneLz77)
    {
        var code = new JpegXlAnsCode();
        code.Lz77.Enabled = leser.ReadBool();
        if (code.Lz77.Enabled)
        {
            code.Lz77.MinSymbol = leser.ReadU32(JpegXlU32Distribution.Value(224), JpegXlU32Distribution.Value(512),
                JpegXlU32Distribution.Value(4096), JpegXlU32Distribution.BitsWithOffset(15, 8));
            code.Lz77.MinLength = leser.ReadU32(JpegXlU32Distribution.Value(3), JpegXlU32Distribution.Value(4),
                JpegXlU32Distribution.BitsWithOffset(2, 5), JpegXlU32Distribution.BitsWithOffset(8, 9));
            code.Lz77.LengthConfig = LiesUintConfig(leser, 8);
            // Die Abstaende bekommen einen Kontext hinter den anderen.
            kontexte++;
            // All LZ77 fields are read before this test, so the error is raised only after the
            // whole LZ77 header has been consumed.
            if (ohneLz77)
                throw new InvalidDataException("JPEG XL: Lempel-Ziv ist hier nicht erlaubt.");
        }

        // With a single context no map is read: the array stays all zero and there is one
        // histogram.
        var zuordnung = new byte[kontexte];
        int histogramme = 1;
        if (kontexte > 1)
            histogramme = LiesKontextzuordnung(leser, zuordnung);
        code.ContextMap = zuordnung;
        // When LZ77 is on, the last entry belongs to the distance context added above; otherwise
        // it is just the last ordinary context.
        code.Lz77.DistanceContext = zuordnung[^1];

        code.UsePrefixCode = leser.ReadBool();
        // Prefix codes use a fixed alphabet log of 15. ANS reads 2 bits for a log of 5 to 8, which
        // gives alphabets of 32 to 256 symbols and also sizes each alias table below.
        code.LogAlphaSize = code.UsePrefixCode ? 15 : 5 + (int)leser.Read(2);
        code.UintConfig = new JpegXlHybridUintConfig[histogramme];
        for (int i = 0; i < histogramme; i++)
            code.UintConfig[i] = LiesUintConfig(leser, code.LogAlphaSize);

        int hoechstesAlphabet = 1 << code.LogAlphaSize;
        code.DegenerateSymbols = new int[histogramme];
        if (code.UsePrefixCode)
        {
            var groessen = new int[histogramme];
            for (int i = 0; i < histogramme; i++)
            {
                groessen[i] = 1;
                if (leser.ReadBool())
                {
                    int n = (int)leser.Read(4);
                    // For example, n = 3 with the next 3 bits 5 gives 1 + 8 + 5 = 14 symbols, and
                    // n = 0 reads no extra bits and gives 2.
                    groessen[i] = 1 + (1 << n) + (int)leser.Read(n);
                }
                if (groessen[i] > hoechstesAlphabet)
                    throw new InvalidDataException("JPEG XL: ein Alphabet ist zu gross.");
            }
            code.PrefixCodes = new JpegXlPrefixCode[histogramme];
            for (int i = 0; i < histogramme; i++)
            {
                code.PrefixCodes[i] = JpegXlPrefixCode.Read(leser, groessen[i]);
                // A one-symbol alphabet can only yield symbol 0, so it is marked degenerate; -1
                // means there is no fixed symbol.
                code.DegenerateSymbols[i] = groessen[i] == 1 ? 0 : -1;
            }
        }
        else
        {
            // All alias tables share one flat array, and histogram i owns the 1 << LogAlphaSize
            // entries starting at i << LogAlphaSize.
            code.AliasTables = new JpegXlAliasEntry[histogramme << code.LogAlphaSize];
            for (int i = 0; i < histogramme; i++)
            {
                int[] zaehler = LiesVerteilung(leser);
                if (zaehler.Length > hoechstesAlphabet)
                    throw new InvalidDataException("JPEG XL: ein Alphabet ist zu gross.");
                code.DegenerateSymbols[i] = -1;
                // A symbol whose count equals the full table size is recorded as the degenerate
                // symbol of this histogram; if several matched, the last one would be kept.
                for (int s = 0; s < zaehler.Length; s++)
                    if (zaehler[s] == JpegXlAnsCode.TabSize)
                        code.DegenerateSymbols[i] = s;
                BaueAliasTabelle(zaehler, code.LogAlphaSize,
                    code.AliasTables.AsSpan(i << code.LogAlphaSize, 1 << code.LogAlphaSize));
            }
        }
        return code;
    }

    /// <summary>Die Aufteilung einer Ganzzahl in Kommazahl und Zusatzbits.</summary>
    private static JpegXlHybridUintConfig LiesUintConfig(JpegXlBitReader leser, int logAlphabet)
    {
        // The split exponent gets enough bits for 0 to logAlphabet, so logAlphabet 8 takes
        // CeilLog2(9) = 4 bits. A split equal to logAlphabet leaves no room for msb or lsb bits,
        // so nothing more is read.
        int trenn = (int)leser.Read(CeilLog2(logAlphabet + 1));
        if (trenn == logAlphabet)
            return new JpegXlHybridUintConfig(trenn, 0, 0);
        int msb = (int)leser.Read(CeilLog2(trenn + 1));
        if (msb > trenn)
            throw new InvalidDataException("JPEG XL: unbrauchbare Ganzzahl-Aufteilung.");
        // Each later field is sized by what remains. With trenn 4 and msb 1, lsb takes CeilLog2(4)
        // = 2 bits, and msb + lsb must still fit within trenn.
        int lsb = (int)leser.Read(CeilLog2(trenn - msb + 1));
        if (msb + lsb > trenn)
            throw new InvalidDataException("JPEG XL: unbrauchbare Ganzzahl-Aufteilung.");
        return new JpegXlHybridUintConfig(trenn, msb, lsb);
    }

    /// <summary>Liest die Kontextzuordnung und gibt die Zahl der Histogramme zurueck.</summary>
    private static int LiesKontextzuordnung(JpegXlBitReader leser, byte[] zuordnung)
    {
        if (leser.ReadBool())
        {
            // Die einfache Form: je Kontext eine feste Bitzahl.
            int bits = (int)leser.Read(2);
            // With 0 bits every context maps to histogram 0, and 3 bits allow histograms 0 to 7.
            for (int i = 0; i < zuordnung.Length; i++)
                zuordnung[i] = (byte)leser.Read(bits);
        }
        else
        {
            bool mtf = leser.ReadBool();
            // Mit nur zwei Kontexten verbietet sich Lempel-Ziv, damit keine Zuordnung ihre
            // eigene braucht.
            JpegXlAnsCode code = ReadHistograms(leser, 1, zuordnung.Length <= 2);
            var ans = new JpegXlAnsReader(code, leser, 0);
            for (int i = 0; i < zuordnung.Length; i++)
            {
                // Every entry is decoded with context 0 of the nested code. A value of 256 or more
                // does not fit a byte.
                uint wert = ans.ReadHybridUint(0, leser);
                if (wert >= 256)
                    throw new InvalidDataException("JPEG XL: ein Eintrag der Kontextzuordnung ist zu gross.");
                zuordnung[i] = (byte)wert;
            }
            if (!ans.CheckFinalState())
                throw new InvalidDataException("JPEG XL: der Endzustand der Kontextzuordnung stimmt nicht.");
            // The inverse move-to-front is applied to the decoded indices only after the ANS
            // final-state check.
            if (mtf)
                UmkehrungVorneAnstellen(zuordnung);
        }

        // The histogram count is the largest index plus one. For example, [0, 2, 2] gives 3 but
        // has only two distinct indices, so it fails below.
        int histogramme = 0;
        foreach (byte h in zuordnung)
            histogramme = Math.Max(histogramme, h + 1);
        // Jedes Histogramm muss vorkommen.
        var gesehen = new bool[histogramme];
        int zahl = 0;
        foreach (byte h in zuordnung)
            if (!gesehen[h])
            {
                gesehen[h] = true;
                zahl++;
            }
        if (zahl != histogramme)
            throw new InvalidDataException("JPEG XL: die Kontextzuordnung laesst ein Histogramm aus.");
        return histogramme;
    }

    /// <summary>Macht das Nach-vorn-Stellen rueckgaengig.</summary>
    private static void UmkehrungVorneAnstellen(byte[] werte)
    {
        // The list starts as the identity 0 to 255. Each index picks the entry at that position,
        // which then moves to the front, so [1, 1] becomes [1, 0].
        var liste = new byte[256];
        for (int i = 0; i < 256; i++)
            liste[i] = (byte)i;
        for (int i = 0; i < werte.Length; i++)
        {
            int index = werte[i];
            byte wert = liste[index];
            werte[i] = wert;
            for (int j = index; j > 0; j--)
                liste[j] = liste[j - 1];
            liste[0] = wert;
        }
    }

    /// <summary>Eine kleine Zahl von 0 bis 255 mit vorangestellter Bitzahl.</summary>
    private static int LiesKleineZahl(JpegXlBitReader leser)
    {
        if (!leser.ReadBool())
            return 0;
        int n = (int)leser.Read(3);
        // A clear flag gives 0 and n = 0 gives 1; otherwise the result lies in 2^n to 2^(n+1) - 1.
        // For example, n = 2 with bits 3 gives 7, and n = 7 reaches 255.
        return n == 0 ? 1 : (int)leser.Read(n) + (1 << n);
    }

    /// <summary>Liest eine ANS-Verteilung; die Haeufigkeiten summieren sich zu 4096.</summary>
    private static int[] LiesVerteilung(JpegXlBitReader leser)
    {
        const int genauigkeit = JpegXlAnsCode.LogTabSize;
        const int summe = JpegXlAnsCode.TabSize;
        if (leser.ReadBool())
        {
            // Ein oder zwei Symbole.
            int anzahl = (int)leser.Read(1) + 1;
            var symbole = new int[2];
            int hoechstes = 0;
            for (int i = 0; i < anzahl; i++)
            {
                symbole[i] = LiesKleineZahl(leser);
                hoechstes = Math.Max(hoechstes, symbole[i]);
            }
            // The array ends at the highest symbol named, so lower symbols that are not named get
            // count 0.
            var einfach = new int[hoechstes + 1];
            if (anzahl == 1)
                einfach[symbole[0]] = summe;
            else
            {
                if (symbole[0] == symbole[1])
                    throw new InvalidDataException("JPEG XL: eine Verteilung nennt ein Symbol doppelt.");
                // The first count is read with LogTabSize bits and the second takes the rest, so
                // the pair adds up to the table size.
                einfach[symbole[0]] = (int)leser.Read(genauigkeit);
                einfach[symbole[1]] = summe - einfach[symbole[0]];
            }
            return einfach;
        }

        if (leser.ReadBool())
        {
            // Die flache Verteilung.
            int groesse = LiesKleineZahl(leser) + 1;
            var flach = new int[groesse];
            for (int i = 0; i < groesse; i++)
                flach[i] = summe / groesse + (i < summe % groesse ? 1 : 0);
            return flach;
        }

        // A unary run of at most obergrenze set bits gives log, and then schieben = (Read(log) | 1
        // << log) - 1. So log 0 gives 0, and log 2 with bits 1 gives (1 | 4) - 1 = 4.
        int obergrenze = FloorLog2(genauigkeit + 1);
        int log = 0;
        while (log < obergrenze && leser.ReadBool())
            log++;
        int schieben = (int)((leser.Read(log) | (1u << log)) - 1);
        if (schieben > genauigkeit + 1)
            throw new InvalidDataException("JPEG XL: unbrauchbare Genauigkeit einer Verteilung.");

        int laenge = LiesKleineZahl(leser) + 3;
        var zaehler = new int[laenge];
        var logZaehler = new int[laenge];
        var gleich = new int[laenge];
        int weglassenLog = -1;
        int weglassenStelle = -1;
        for (int i = 0; i < laenge; i++)
        {
            // The seven peeked bits index the table, which says how many of them the code word
            // actually used; only those bits are consumed.
            var (bits, wert) = LogZaehlerCode[leser.PeekBits(7)];
            leser.Consume(bits);
            logZaehler[i] = wert;
            if (wert == genauigkeit + 1)
            {
                // Eine Wiederholung des vorigen Werts.
                int lauf = LiesKleineZahl(leser);
                gleich[i] = lauf + 5;
                // The repeat covers lauf + 4 entries starting at i, because the loop adds one
                // more, so lauf 0 repeats the previous count 4 times. An index past laenge just
                // ends the loop.
                i += lauf + 3;
                continue;
            }
            // The strict > keeps the first symbol with the largest log count as the one whose
            // count is left out.
            if (wert > weglassenLog)
            {
                weglassenLog = wert;
                weglassenStelle = i;
            }
        }
        // The omitted count is filled in last, so a repeat right after it would copy a count that
        // is not yet known.
        if (weglassenStelle < 0
            || (weglassenStelle + 1 < laenge && logZaehler[weglassenStelle + 1] == genauigkeit + 1))
            throw new InvalidDataException("JPEG XL: eine unbrauchbare Verteilung.");

        int gesamt = 0;
        int vorig = 0;
        int nochGleich = 0;
        for (int i = 0; i < laenge; i++)
        {
            if (gleich[i] != 0)
            {
                nochGleich = gleich[i] - 1;
                // A repeat at position 0 copies a count of 0.
                vorig = i > 0 ? zaehler[i - 1] : 0;
            }
            if (nochGleich > 0)
            {
                zaehler[i] = vorig;
                nochGleich--;
            }
            else
            {
                int c = logZaehler[i];
                if (i == weglassenStelle || c == 0)
                    continue;
                if (c == 1)
                    zaehler[i] = 1;
                else
                {
                    // Small counts drop low precision bits. With 12-bit precision and c = 5,
                    // schieben 4 gives min(4, 4 - 4) = 0 extra bits and a count of 16, while
                    // schieben 12 gives 4 bits and a count of 16 to 31.
                    int stellen = Math.Min(c - 1, schieben - ((genauigkeit - (c - 1)) >> 1));
                    if (stellen < 0)
                        stellen = 0;
                    zaehler[i] = (1 << (c - 1)) + ((int)leser.Read(stellen) << (c - 1 - stellen));
                }
            }
            gesamt += zaehler[i];
        }
        // The symbol that was left out takes what the other counts leave of the total, and that
        // remainder must be positive.
        zaehler[weglassenStelle] = summe - gesamt;
        if (zaehler[weglassenStelle] <= 0)
            throw new InvalidDataException("JPEG XL: die Verteilung summiert sich ueber 4096.");
        return zaehler;
    }

    /// <summary>Baut die Aliastabelle einer Verteilung mit 1 &lt;&lt; logAlphabet Feldern.</summary>
    private static void BaueAliasTabelle(int[] verteilung, int logAlphabet, Span<JpegXlAliasEntry> tabelle)
    {
        int laenge = verteilung.Length;
        // Trailing zero counts are dropped, so an all-zero input falls into the single-symbol
        // case.
        while (laenge > 0 && verteilung[laenge - 1] == 0)
            laenge--;
        int felder = 1 << logAlphabet;
        // A 4096 table with logAlphabet 5 gives 32 buckets of 128 states each.
        int feldGroesse = JpegXlAnsCode.TabSize >> logAlphabet;
        if (laenge == 0)
        {
            // Eine leere Verteilung gilt als ein einziges Symbol 0.
            verteilung = [JpegXlAnsCode.TabSize];
            laenge = 1;
        }

        for (int s = 0; s < laenge; s++)
        {
            // Only a symbol holding the full table takes this path: the first such symbol fills
            // every bucket, and the method returns.
            if (verteilung[s] != JpegXlAnsCode.TabSize)
                continue;
            // Ein einziges Symbol: der Zustand bleibt beim Lesen unveraendert.
            for (int i = 0; i < felder; i++)
                tabelle[i] = new JpegXlAliasEntry
                {
                    RightValue = (ushort)s,
                    Cutoff = 0,
                    Offsets1 = (ushort)(feldGroesse * i),
                    Freq0 = 0,
                    Freq1XorFreq0 = JpegXlAnsCode.TabSize
                };
            return;
        }

        var schnitt = new int[felder];
        var unterfuellt = new Stack<int>();
        var ueberfuellt = new Stack<int>();
        for (int i = 0; i < laenge; i++)
        {
            schnitt[i] = verteilung[i];
            if (schnitt[i] > feldGroesse)
                ueberfuellt.Push(i);
            else if (schnitt[i] < feldGroesse)
                unterfuellt.Push(i);
        }
        // Buckets past the last symbol start empty, so overfull symbols must fill them completely.
        for (int i = laenge; i < felder; i++)
            unterfuellt.Push(i);

        while (ueberfuellt.Count > 0)
        {
            int ueber = ueberfuellt.Pop();
            // An overfull symbol with no bucket left to fill means the counts exceed the table
            // size.
            if (unterfuellt.Count == 0)
                throw new InvalidDataException("JPEG XL: die Verteilung summiert sich nicht zu 4096.");
            int unter = unterfuellt.Pop();
            // The donor gives the bucket exactly what it lacks. Offsets1 takes the donor's
            // remaining count at this moment and is later reduced by the bucket's own cutoff.
            schnitt[ueber] -= feldGroesse - schnitt[unter];
            tabelle[unter].RightValue = (ushort)ueber;
            tabelle[unter].Offsets1 = (ushort)schnitt[ueber];
            if (schnitt[ueber] < feldGroesse)
                unterfuellt.Push(ueber);
            else if (schnitt[ueber] > feldGroesse)
                ueberfuellt.Push(ueber);
        }

        // For example, a bucket that kept 40 of its own states and was topped up by a symbol left
        // with 500 ends with Cutoff 40 and Offsets1 460. An exactly full bucket maps only to
        // itself.
        for (int i = 0; i < felder; i++)
        {
            if (schnitt[i] == feldGroesse)
            {
                tabelle[i].RightValue = (ushort)i;
                tabelle[i].Offsets1 = 0;
                tabelle[i].Cutoff = 0;
            }
            else
            {
                tabelle[i].Offsets1 = (ushort)(tabelle[i].Offsets1 - schnitt[i]);
                tabelle[i].Cutoff = (ushort)schnitt[i];
            }
            // Freq0 is the bucket's own count, and the right symbol's count is stored XOR-ed with
            // it; buckets past the symbols count as 0.
            int f0 = i < laenge ? verteilung[i] : 0;
            int rechts = tabelle[i].RightValue;
            int f1 = rechts < laenge ? verteilung[rechts] : 0;
            tabelle[i].Freq0 = (ushort)f0;
            tabelle[i].Freq1XorFreq0 = (ushort)(f1 ^ f0);
        }
    }

    private static (byte, byte)[] BaueLogZaehlerCode()
    {
        // Je Rest modulo 16; der Rest 1 haengt vom Index ab.
        ReadOnlySpan<byte> bits = [3, 0, 3, 4, 3, 3, 3, 4, 3, 4, 3, 4, 3, 3, 3, 4];
        ReadOnlySpan<byte> werte = [10, 0, 7, 3, 6, 8, 9, 5, 10, 4, 7, 1, 6, 8, 9, 2];
        // The 128 entries cover every 7-bit peek. Most entries take their pair from the two
        // 16-entry rows by index mod 16, while indices with remainder 1 are split again by index
        // mod 32 and by a few exact indices.
        var tafel = new (byte, byte)[128];
        for (int i = 0; i < 128; i++)
        {
            if (i % 16 != 1)
                tafel[i] = (bits[i % 16], werte[i % 16]);
            else if (i % 32 == 17)
                tafel[i] = (5, 0);
            else
                tafel[i] = i switch { 1 => (7, 12), 33 => (6, 11), 65 => (7, 13), _ => (6, 11) };
        }
        return tafel;
    }
}
