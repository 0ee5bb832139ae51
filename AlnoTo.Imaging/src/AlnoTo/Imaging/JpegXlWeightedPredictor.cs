namespace AlnoTo.Imaging;

/// <summary>
/// Der gewichtete Vorhersager des JPEG-XL-Bitstroms: vier Vorhersagen
/// aus den Nachbarn eines Bildpunktes, gemittelt nach den Fehlern, die
/// jede von ihnen an den benachbarten Bildpunkten gemacht hat.
/// </summary>
internal sealed class JpegXlWeightedPredictor
{
    #region Kehrwerte der ganzen Zahlen
    // Kehrwerte fuer die Zaehler 1..64, als Q24-Kommazahlen.
    private static readonly uint[] Kehrwerte =
    [
        16777216, 8388608, 5592405, 4194304, 3355443, 2796202, 2396745, 2097152,
        1864135, 1677721, 1525201, 1398101, 1290555, 1198372, 1118481, 1048576,
        986895, 932067, 883011, 838860, 798915, 762600, 729444, 699050,
        671088, 645277, 621378, 599186, 578524, 559240, 541200, 524288,
        508400, 493447, 479349, 466033, 453438, 441505, 430185, 419430,
        409200, 399457, 390167, 381300, 372827, 364722, 356962, 349525,
        342392, 335544, 328965, 322638, 316551, 310689, 305040, 299593,
        294337, 289262, 284359, 279620, 275036, 270600, 266305, 262144
    ];
    #endregion

    #region Konstanten
    /// <summary>
    /// Values carry three fraction bits, so one sample unit is 8 here. Rounding adds 3 before the
    /// shift: 20 (2.5) gives 2, and 21 gives 3.
    /// </summary>
    private const int ZusatzBits = 3;
    /// <summary>
    /// Die Rundung vor dem Entfernen der Zusatzbits.
    /// </summary>
    private const int Rundung = 3;
    /// <summary>Die Zahl der gemischten Vorhersagen.</summary>
    private const int ZahlVorhersagen = 4;
    #endregion

    // Der Kopf mit den Beiwerten und Gewichten.
    private readonly JpegXlWeightedHeader _kopf;
    // Die Laenge einer Zeile der Fehlerpuffer (Bildbreite + 2).
    private readonly int _zeilenGroesse;
    // Die vorzeichenbehafteten Fehler der gemischten Vorhersage, zwei Zeilen.
    private readonly int[] _fehler;
    // Die zuletzt gemischte Vorhersage, mit Zusatzbits.
    private long _pred;
    /// <summary>
    /// Absolute errors of each of the four predictions, in whole units, over two rows of breite + 2
    /// entries. The spare entry takes the x + 1 addition at the last column.
    /// </summary>
    private readonly uint[][] _fehlerJeVorhersage = new uint[ZahlVorhersagen][];
    private readonly long[] _vorhersage = new long[ZahlVorhersagen];

    public JpegXlWeightedPredictor(JpegXlWeightedHeader kopf, int breite)
    {
        _kopf = kopf;
        _zeilenGroesse = breite + 2;
        for (int p = 0; p < ZahlVorhersagen; p++)
            _fehlerJeVorhersage[p] = new uint[_zeilenGroesse * 2];
        _fehler = new int[_zeilenGroesse * 2];
    }

    /// <summary>
    /// Die Vorhersage des Bildpunktes (<c>x</c>, <c>y</c>) aus den
    /// <c>W</c>, <c>N</c>, <c>NE</c>, <c>NW</c>, <c>NN</c>-Nachbarn.
    /// <paramref name="eigenschaften"/><c>[<paramref name="stelle"/>]</c>
    /// bekommt den betragsgroessten Nachbarfehler.
    /// </summary>
    public long Predict(int x, int y, int breite,
        long n, long w, long ne, long nw, long nn,
        int[] eigenschaften, int stelle)
    {
        // Die aktuelle und die vorige Fehlerzeile.
        int zeile = (y & 1) != 0 ? 0 : _zeilenGroesse;
        // hier indexes the previous row (N) and zeile the current one. The two buffers swap roles
        // with each row, so rows must be decoded in order.
        int hier = ((y & 1) != 0 ? _zeilenGroesse : 0) + x;
        // At the right and left edges, NE and NW fall back to the N entry.
        int rechts = x < breite - 1 ? hier + 1 : hier;
        int links = x > 0 ? hier - 1 : hier;
        Span<uint> gewichte = stackalloc uint[ZahlVorhersagen];
        for (int p = 0; p < ZahlVorhersagen; p++)
        {
            // Die Summe der drei Fehler.
            ulong mischfaktor = (ulong)_fehlerJeVorhersage[p][hier]
                + _fehlerJeVorhersage[p][rechts]
                + _fehlerJeVorhersage[p][links];
            // Besides N, NE and NW, the sum also covers W and WW, because UpdateErrors adds each
            // error to the x + 1 entry of the previous row.
            gewichte[p] = Fehlergewicht(mischfaktor, _kopf.W[p]);
        }
        // Die Zusatzbits.
        n = MitZusatzbits(n);
        w = MitZusatzbits(w);
        ne = MitZusatzbits(ne);
        nw = MitZusatzbits(nw);
        nn = MitZusatzbits(nn);
        // There is no W neighbour at x = 0, so its error counts as zero.
        long wFehler = x == 0 ? 0 : _fehler[zeile + x - 1];
        long nFehler = _fehler[hier];
        long nwFehler = _fehler[links];
        long neFehler = _fehler[rechts];
        long summeFehlerWN = nFehler + wFehler;
        // Das betragsgroesste Fehlerglied (W vor N vor NW vor NE).
        long grossterFehler = wFehler;
        // Strict comparisons keep the earlier term on ties.
        if (Math.Abs(nFehler) > Math.Abs(grossterFehler)) grossterFehler = nFehler;
        if (Math.Abs(nwFehler) > Math.Abs(grossterFehler)) grossterFehler = nwFehler;
        if (Math.Abs(neFehler) > Math.Abs(grossterFehler)) grossterFehler = neFehler;
        eigenschaften[stelle] = (int)grossterFehler;

        _vorhersage[0] = w + ne - n;
        // Coefficients are in 1/32. With the default P1C of 16, N is corrected by half the summed
        // errors; the shift rounds toward negative infinity.
        _vorhersage[1] = n - ((summeFehlerWN + neFehler) * _kopf.P1C >> 5);
        _vorhersage[2] = w - ((summeFehlerWN + nwFehler) * _kopf.P2C >> 5);
        // The shift applies to the whole sum, since + binds tighter than >>.
        _vorhersage[3] = n - (nwFehler * _kopf.P3Ca
            + nFehler * _kopf.P3Cb
            + neFehler * _kopf.P3Cc
            + (nn - n) * _kopf.P3Cd
            + (nw - w) * _kopf.P3Ce >> 5);
        // _pred and _vorhersage are kept for UpdateErrors, which must run for the same pixel
        // before the next Predict.
        _pred = GewichtetesMittel(gewichte);

        // Haben die Fehler nicht alle dasselbe Vorzeichen, bleibt die
        // Vorhersage ungeklammert.
        if (((nFehler ^ wFehler) | (nFehler ^ nwFehler)) > 0)
            return (_pred + Rundung) >> ZusatzBits;
        // Reached when the sign bits of the N, W and NW errors differ, or when all three errors
        // are equal so that both XORs are zero. The blend is then clamped to the range of W, NE
        // and N.
        long max = Math.Max(w, Math.Max(ne, n));
        long min = Math.Min(w, Math.Min(ne, n));
        _pred = Math.Max(min, Math.Min(max, _pred));
        return (_pred + Rundung) >> ZusatzBits;
    }

    /// <summary>
    /// Die Fehlerwerte des entschluesselten Bildpunktes: je Vorhersager
    /// sein Fehler sowie der Zuschlag auf den <c>x + 1</c>-Eintrag der
    /// anderen Zeile.
    /// </summary>
    public void UpdateErrors(long wert, int x, int y)
    {
        int zeile = (y & 1) != 0 ? 0 : _zeilenGroesse;
        int anders = (y & 1) != 0 ? _zeilenGroesse : 0;
        wert = MitZusatzbits(wert);
        // Signed error of the blend, in eighths.
        _fehler[zeile + x] = (int)(_pred - wert);
        for (int p = 0; p < ZahlVorhersagen; p++)
        {
            // Absolute error of each prediction, back in whole units with the same rounding.
            uint fehler = (uint)((Math.Abs(_vorhersage[p] - wert) + Rundung) >> ZusatzBits);
            _fehlerJeVorhersage[p][zeile + x] = fehler;
            // Added to the previous-row buffer at x + 1. When x + 1 is predicted, its N entry then
            // already holds this pixel's error as the W error.
            _fehlerJeVorhersage[p][anders + x + 1] += fehler;
        }
    }

    /// <summary>Die drei Zusatzbits (<c>x &lt;&lt; 3</c>).</summary>
    private static long MitZusatzbits(long x) => x << ZusatzBits;

    /// <summary>
    /// Das Gewicht eines Vorhersagers aus der Summe seiner drei
    /// Nachbarfehler, berechnet mit der Kehrwert-Tafel.
    /// </summary>
    private static uint Fehlergewicht(ulong x, uint hoechstgewicht)
    {
        // Shifts the error sum down until it fits the 64-entry table. For x = 1000: log = 9 - 5 =
        // 4, and the index is 1000 >> 4 = 62.
        int log = JpegXlEntropy.FloorLog2((int)Math.Min(x + 1, int.MaxValue)) - 5;
        if (log < 0) log = 0;
        int kehrwertAnzahl = (int)(x >> log);
        if (kehrwertAnzahl > 63) kehrwertAnzahl = 63;
        // The added 4 keeps every weight at 4 or more, even for a zero W. The weighted mean
        // therefore always sees a sum of at least 16.
        return 4 + (uint)(((ulong)hoechstgewicht * Kehrwerte[kehrwertAnzahl]) >> log);
    }

    /// <summary>
    /// Die vier Vorhersagen mit ihren Gewichten gemittelt: die Gewichte
    /// auf vier signifikante Bits gekuerzt, die Summe gerundet und durch
    /// die Kehrwert-Tafel geteilt.
    /// </summary>
    private long GewichtetesMittel(Span<uint> gewichte)
    {
        ulong summe = 0UL;
        for (int p = 0; p < ZahlVorhersagen; p++)
            summe += gewichte[p];
        int bits = JpegXlEntropy.FloorLog2((int)Math.Min(summe, int.MaxValue));
        summe = 0UL;
        for (int p = 0; p < ZahlVorhersagen; p++)
        {
            // After this shift the weights sum to at most 31, so the table index stays in range.
            gewichte[p] >>= bits - 4;
            summe += gewichte[p];
        }
        // Half the divisor minus one, for rounding. With four weights of 4: bits = 4, there is no
        // shift, summe = 16, and the result is (4·Σ + 7)·2^20 >> 24, the rounded mean of the four
        // predictions.
        long mischung = unchecked((long)summe >>> 1) - 1;
        for (int p = 0; p < ZahlVorhersagen; p++)
            mischung += _vorhersage[p] * gewichte[p];
        int kehrwertAnzahl = (int)summe - 1;
        if (kehrwertAnzahl < 0) kehrwertAnzahl = 0;
        if (kehrwertAnzahl > 63) kehrwertAnzahl = 63;
        return mischung * Kehrwerte[kehrwertAnzahl] >> 24;
    }
}
