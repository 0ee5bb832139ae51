/*
 * Restores AV1 loop-filtered planes, held as one int per sample in row-major order with stride
 * `breite`, using either a separable 7-tap Wiener filter or a self-guided filter built from two
 * box-filter passes. Each public filter first validates the rectangle x, y, w, h and returns false
 * without writing if it is invalid. Otherwise it writes only that rectangle of `ziel`, reading
 * neighbours outside it. The plain variants replicate plane-edge samples. The stripe variants read
 * in-stripe rows from the CDEF output and rows beyond the stripe from the pre-CDEF plane. The
 * self-guided path calls the box filter once per pass and blends both results with the unfiltered
 * sample using three weights that sum to 128.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Bildberechnungen der AV1-Schleifenrestaurierung (Wiener- und selbstgeführter Filter).
/// </summary>
public static class Av1LoopRestoration
{
    /// <summary>
    /// Wiener taps sum to 1 &lt;&lt; 7 = 128, and the self-guided blend weights g0, g1 and g2 also
    /// sum to 128, so 7-bit shifts normalise both.
    /// </summary>
    public const int Filterbits = 7;
    /// <summary>
    /// Scale of the rounded reciprocal `darstellung`, removed again when `variationswert` is
    /// computed.
    /// </summary>
    private const int SgrTabellenbits = 20;
    private const int SgrGenauigkeit = 8;
    /// <summary>
    /// Also serves as the upper clamp for bit depth, so depths 8 to 12 are accepted. `rohNorm` is a
    /// reciprocal scaled by 4096 = 1 &lt;&lt; 12.
    /// </summary>
    private const int SgrKehrwertbits = 12;
    /// <summary>
    /// Box-filter outputs carry these extra fractional bits, which is why the blends shift the
    /// input left by 4.
    /// </summary>
    private const int SgrZusatzbits = 4;
    private const int SgrMischbits = 7;

    // r0, eps0, r1, eps1 je Satz.
    private static readonly int[][] SgrParameter =
    [
        [2, 12, 1, 4], [2, 15, 1, 6], [2, 18, 1, 8], [2, 21, 1, 9],
        [2, 24, 1, 10], [2, 29, 1, 11], [2, 36, 1, 12], [2, 45, 1, 13],
        [2, 56, 1, 14], [2, 68, 1, 15], [0, 0, 1, 5], [0, 0, 1, 8],
        [0, 0, 1, 11], [0, 0, 1, 14], [2, 30, 0, 0], [2, 75, 0, 0],
    ];

    /// <summary>Wandelt drei selektierbare Seitenkoeffizienten in das 7-Tap-Feld.</summary>
    /// <remarks>Die Seiten sind spiegelgleich und der Mittelpunkt gleicht die 128-Einheitsumme aus.</remarks>
    public static int[] WienerKoeffizienten(ReadOnlySpan<int> drei)
    {
        // Unset outer taps stay zero. With no input, the result is just 128 at the centre, an
        // identity filter.
        var koeffizienten = new int[7];
        koeffizienten[3] = 1 << Filterbits;
        for (var i = 0; i < 3; i++)
        {
            // A span shorter than three treats the missing side coefficients as 0.
            var wert = i < drei.Length ? drei[i] : 0;
            koeffizienten[i] = wert;
            koeffizienten[6 - i] = wert;
            // Keeps the seven taps summing to 128. For [3, -7, 15] the centre becomes 128 - 2·11 =
            // 106, giving [3, -7, 15, 106, 15, -7, 3].
            koeffizienten[3] -= 2 * wert;
        }
        return koeffizienten;
    }

    /// <summary>Liefert r und eps der Satzwertreihe für den gewählten Durchgang.</summary>
    public static (int r, int eps) Satzparameter(int satz, int durchgang)
    {
        // Out-of-range indices are clamped rather than rejected. Set 20 reads row 15, [2, 75, 0,
        // 0], and any pass above 1 reads the second pair.
        var zeile = SgrParameter[Klemme(satz, 0, SgrParameter.Length - 1)];
        var index = Klemme(durchgang, 0, 1) * 2;
        return (zeile[index], zeile[index + 1]);
    }

    /// <summary>Rechnet einen Wiener-Filterbereich aus dem waagerechten Zwischenergebnis und dem senkrechten Filter.</summary>
    public static bool Wiener(
        ReadOnlySpan<int> quelle, int breite, int hoehe, Span<int> ziel,
        int x, int y, int w, int h,
        ReadOnlySpan<int> senkrechterFilter, ReadOnlySpan<int> waagerechterFilter,
        int bitTiefe)
    {
        // The validity check runs before the filters are touched, so an invalid region returns
        // false even with well-formed taps.
        if (!BereichGueltig(quelle, ziel, breite, hoehe, x, y, w, h))
        {
            return false;
        }
        if (senkrechterFilter.Length < 7 || waagerechterFilter.Length < 7)
        {
            return false;
        }
        // Depths below 8 act as 8 and depths above 12 act as 12, which keeps every shift below
        // non-negative.
        var tiefe = Klemme(bitTiefe, 8, SgrKehrwertbits);
        // hSchub + vSchub is 14 in both branches, removing the two 7-bit tap scales. Depth 12
        // moves two bits from the horizontal stage to the vertical one.
        var hSchub = tiefe == SgrKehrwertbits ? Filterbits - 2 : 3;
        var vSchub = tiefe == SgrKehrwertbits ? Filterbits + 2 : 2 * Filterbits - 3;
        // Bounds for the intermediate values. At depth 8, senkrechtMin = 2048 and senkrechtMax =
        // 8191, so values are clamped to [-2048, 6143].
        var senkrechtMin = 1L << (tiefe + Filterbits - hSchub - 1);
        var senkrechtMax = (1L << (tiefe + 1 + Filterbits - hSchub)) - 1;
        var maxWert = (1 << tiefe) - 1;
        // Three extra rows above and below feed the vertical taps. Intermediate row `zeile` holds
        // image row y + zeile - 3.
        var zwischen = new long[(h + 6) * w];
        for (var zeile = 0; zeile < h + 6; zeile++)
        {
            for (var spalte = 0; spalte < w; spalte++)
            {
                long summe = 0;
                for (var tap = 0; tap < 7; tap++)
                {
                    summe += (long)waagerechterFilter[tap] * Quellwert(quelle, breite, hoehe, x + spalte + tap - 3, y + zeile - 3);
                }
                // Horizontal taps reach three samples left and right. Samples outside the plane
                // come from the nearest edge sample via Quellwert.
                zwischen[zeile * w + spalte] = Klemme(Runde2(summe, hSchub), -senkrechtMin, senkrechtMax - senkrechtMin);
            }
        }
        // Output row `zeile` combines intermediate rows zeile..zeile+6, which are image rows
        // y+zeile-3..y+zeile+3, centred on the output row.
        for (var zeile = 0; zeile < h; zeile++)
        {
            for (var spalte = 0; spalte < w; spalte++)
            {
                long summe = 0;
                for (var tap = 0; tap < 7; tap++)
                {
                    summe += senkrechterFilter[tap] * zwischen[(zeile + tap) * w + spalte];
                }
                // The final value is clamped to 0..2^depth-1, for example 0..1023 at depth 10.
                ziel[(y + zeile) * breite + x + spalte] = (int)Klemme(Runde2(summe, vSchub), 0, maxWert);
            }
        }
        return true;
    }

    /// <summary>Rechnet die Box-Teilrekonstruktionen für den selbstgeführten Filter.</summary>
    public static int[] Boxfilter(
        ReadOnlySpan<int> quelle, int breite, int hoehe,
        int x, int y, int w, int h, int satz, int durchgang, int bitTiefe)
    {
        // Checked here as well because the method is public and can be called without
        // BereichGueltig.
        if (breite <= 0 || hoehe <= 0 || (long)breite * hoehe > quelle.Length)
        {
            return Array.Empty<int>();
        }
        if (w <= 0 || h <= 0)
        {
            return Array.Empty<int>();
        }
        var (r, eps) = Satzparameter(satz, durchgang);
        // A radius of 0 disables this pass, as in sets 10 to 15. The empty array tells the caller
        // to use the input sample instead.
        if (r == 0)
        {
            return Array.Empty<int>();
        }
        var tiefe = Klemme(bitTiefe, 8, SgrKehrwertbits);
        // Number of samples in the box: 25 for r = 2, 9 for r = 1.
        var fenster = (2 * r + 1) * (2 * r + 1);
        var kehrwert = (long)fenster * fenster * eps;
        if (kehrwert <= 0)
        {
            return Array.Empty<int>();
        }
        // Rounded 2^20 / (n²·eps). For r = 2 and eps = 12: (1048576 + 3750) / 7500 = 140.
        var darstellung = ((1L << SgrTabellenbits) + kehrwert / 2) / kehrwert;
        // Rounded 4096 / n, which is 164 for n = 25 and 455 for n = 9.
        var rohNorm = (int)((4096L + fenster / 2) / fenster);
        var nachbarBreite = w + 2;
        // Per-position values for the region plus a one-sample border, stored at (ry + 1) and (rx
        // + 1) so that index 0 covers row or column -1.
        var leistungRand = new long[(h + 2) * nachbarBreite];
        var momentRand = new long[(h + 2) * nachbarBreite];
        // Box sums are taken around every position of the bordered area, with plane-edge
        // replication for samples outside the plane.
        for (var ry = -1; ry <= h; ry++)
        {
            for (var rx = -1; rx <= w; rx++)
            {
                long leistung = 0, summe = 0;
                for (var dy = -r; dy <= r; dy++)
                {
                    for (var dx = -r; dx <= r; dx++)
                    {
                        var wert = Quellwert(quelle, breite, hoehe, x + rx + dx, y + ry + dy);
                        leistung += (long)wert * wert;
                        summe += wert;
                    }
                }
                // Brings sums of squares and sums back to an 8-bit scale. At depth 10, squares
                // shift by 4 and sums by 2. At depth 8 the shift is 0 and Runde2 leaves them
                // unchanged.
                var leistungAngeglichen = Runde2(leistung, 2 * (tiefe - 8));
                var summeAngeglichen = Runde2(summe, tiefe - 8);
                // Approximates (n·Σx² − (Σx)²) / (n²·eps), roughly variance over eps. Negative
                // differences from rounding are floored at 0.
                var variationswert = Runde2(Math.Max(0L, leistungAngeglichen * fenster - summeAngeglichen * summeAngeglichen) * darstellung, SgrTabellenbits);
                long a;
                // Maps variationswert p to a = round(256·p / (p + 1)), limited to 1..256. p = 3
                // gives (768 + 1) / 4 = 192, and p ≥ 255 saturates at 256.
                if (variationswert >= 255)
                {
                    a = 256;
                }
                else if (variationswert == 0)
                {
                    a = 1;
                }
                else
                {
                    a = ((variationswert << SgrGenauigkeit) + variationswert / 2) / (variationswert + 1);
                }
                // rohNorm / 4096 approximates 1/n. After the 12-bit shift this is (256 − a) times
                // the box mean, so flat areas (small a) lean on the mean.
                var moment = (256L - a) * summe * rohNorm;
                leistungRand[(ry + 1) * nachbarBreite + rx + 1] = a;
                momentRand[(ry + 1) * nachbarBreite + rx + 1] = Runde2(moment, SgrKehrwertbits);
            }
        }
        var teil = new int[w * h];
        for (var zeile = 0; zeile < h; zeile++)
        {
            // Pass 0 uses 4 bits on odd rows and 5 bits otherwise; pass 1 always uses 5. The shift
            // below is then 8 or 9, matching the weight totals of 16 or 32.
            var durchgangsBits = durchgang == 0 && (zeile & 1) != 0 ? SgrGenauigkeit - 4 : SgrGenauigkeit - SgrZusatzbits + 1;
            for (var spalte = 0; spalte < w; spalte++)
            {
                long sa = 0, sb = 0;
                for (var dy = -1; dy <= 1; dy++)
                {
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        int gewicht;
                        if (durchgang == 0)
                        {
                            // Pass 0 weights only neighbour rows with odd index, 5-6-5. Even rows
                            // sum both odd neighbour rows to 32, while odd rows use only their own
                            // row, summing to 16.
                            gewicht = ((zeile + dy) & 1) != 0 ? dx == 0 ? 6 : 5 : 0;
                        }
                        else
                        {
                            // Pass 1 uses 4 on the centre cross and 3 on the corners: 5·4 + 4·3 =
                            // 32.
                            gewicht = dx == 0 || dy == 0 ? 4 : 3;
                        }
                        // Offset by one because the neighbour arrays start at row and column -1.
                        var quellindex = ((zeile + dy + 1) * nachbarBreite) + spalte + dx + 1;
                        sa += gewicht * leistungRand[quellindex];
                        sb += gewicht * momentRand[quellindex];
                    }
                }
                var eingabe = Quellwert(quelle, breite, hoehe, x + spalte, y + zeile);
                var summe = sa * eingabe + sb;
                // Removes the 8-bit scale of a and the weight total but keeps 4 extra bits. The
                // result is roughly 16 times the filtered sample.
                teil[zeile * w + spalte] = (int)Runde2(summe, SgrGenauigkeit + durchgangsBits - SgrZusatzbits);
            }
        }
        return teil;
    }

    /// <summary>
    /// Self-guided restoration for a region of a single plane. Both box passes read the same
    /// `quelle`, and the blend writes only `ziel`.
    /// </summary>
    public static bool SelbstgefuehrterFilter(
        ReadOnlySpan<int> quelle, int breite, int hoehe, Span<int> ziel,
        int x, int y, int w, int h, int satz, int gewicht0, int gewicht1, int bitTiefe)
    {
        if (!BereichGueltig(quelle, ziel, breite, hoehe, x, y, w, h))
        {
            return false;
        }
        var teil0 = Boxfilter(quelle, breite, hoehe, x, y, w, h, satz, 0, bitTiefe);
        var teil1 = Boxfilter(quelle, breite, hoehe, x, y, w, h, satz, 1, bitTiefe);
        // g2 takes the remainder of 128. With g0 = 40 and g1 = 20, g2 = 68.
        long g0 = gewicht0, g1 = gewicht1, g2 = (1L << Filterbits) - g0 - g1;
        var maxWert = (1 << Klemme(bitTiefe, 8, SgrKehrwertbits)) - 1;
        for (var zeile = 0; zeile < h; zeile++)
        {
            for (var spalte = 0; spalte < w; spalte++)
            {
                // Shifted by 4 to match the extra fractional bits of the box outputs.
                var eingabe = (long)quelle[(y + zeile) * breite + x + spalte] << 4;
                long u = g1 * eingabe;
                // A disabled pass (empty array) contributes the unfiltered input in its place, so
                // its weight still counts toward 128.
                u += g0 * (teil0.Length != 0 ? teil0[zeile * w + spalte] : eingabe);
                u += g2 * (teil1.Length != 0 ? teil1[zeile * w + spalte] : eingabe);
                // The 11-bit shift removes the 7-bit weights and 4 fractional bits, then the
                // result is clamped to the depth range.
                ziel[(y + zeile) * breite + x + spalte] = (int)Klemme(Runde2(u, Filterbits + SgrZusatzbits), 0, maxWert);
            }
        }
        return true;
    }

    /// <summary>
    /// Same Wiener computation as above, but neighbour samples come from Streifenwert, so rows
    /// beyond the stripe are read from the pre-CDEF plane.
    /// </summary>
    public static bool WienerImStreifen(
        ReadOnlySpan<int> cdef, ReadOnlySpan<int> vorCdef,
        int breite, int hoehe, Span<int> ziel,
        int x, int y, int w, int h,
        ReadOnlySpan<int> senkrechterFilter, ReadOnlySpan<int> waagerechterFilter,
        int bitTiefe, Av1Streifen streifen)
    {
        if (!BereichGueltig(cdef, ziel, breite, hoehe, x, y, w, h))
        {
            return false;
        }
        // The pre-CDEF plane must hold the full plane, because Streifenwert indexes it with the
        // same stride.
        if ((long)breite * hoehe > vorCdef.Length)
        {
            return false;
        }
        if (senkrechterFilter.Length < 7 || waagerechterFilter.Length < 7)
        {
            return false;
        }
        var tiefe = Klemme(bitTiefe, 8, SgrKehrwertbits);
        var hSchub = tiefe == SgrKehrwertbits ? Filterbits - 2 : 3;
        var vSchub = tiefe == SgrKehrwertbits ? Filterbits + 2 : 2 * Filterbits - 3;
        var senkrechtMin = 1L << (tiefe + Filterbits - hSchub - 1);
        var senkrechtMax = (1L << (tiefe + 1 + Filterbits - hSchub)) - 1;
        var maxWert = (1 << tiefe) - 1;
        var zwischen = new long[(h + 6) * w];
        for (var zeile = 0; zeile < h + 6; zeile++)
        {
            for (var spalte = 0; spalte < w; spalte++)
            {
                long summe = 0;
                for (var tap = 0; tap < 7; tap++)
                {
                    summe += (long)waagerechterFilter[tap] * Streifenwert(
                        cdef, vorCdef, breite, x + spalte + tap - 3, y + zeile - 3, streifen);
                }
                zwischen[zeile * w + spalte] = Klemme(Runde2(summe, hSchub), -senkrechtMin, senkrechtMax - senkrechtMin);
            }
        }
        for (var zeile = 0; zeile < h; zeile++)
        {
            for (var spalte = 0; spalte < w; spalte++)
            {
                long summe = 0;
                for (var tap = 0; tap < 7; tap++)
                {
                    summe += senkrechterFilter[tap] * zwischen[(zeile + tap) * w + spalte];
                }
                ziel[(y + zeile) * breite + x + spalte] = (int)Klemme(Runde2(summe, vSchub), 0, maxWert);
            }
        }
        return true;
    }

    /// <summary>
    /// Self-guided blend whose box passes read through Streifenwert, while the centre sample comes
    /// from the CDEF plane.
    /// </summary>
    public static bool SelbstgefuehrterFilterImStreifen(
        ReadOnlySpan<int> cdef, ReadOnlySpan<int> vorCdef,
        int breite, int hoehe, Span<int> ziel,
        int x, int y, int w, int h,
        int satz, int gewicht0, int gewicht1, int bitTiefe, Av1Streifen streifen)
    {
        if (!BereichGueltig(cdef, ziel, breite, hoehe, x, y, w, h))
        {
            return false;
        }
        if ((long)breite * hoehe > vorCdef.Length)
        {
            return false;
        }
        // Both passes get the same stripe, so rows beyond the stripe match the Wiener stripe
        // variant.
        var teil0 = BoxfilterImStreifen(cdef, vorCdef, breite, hoehe, x, y, w, h, satz, 0, bitTiefe, streifen);
        var teil1 = BoxfilterImStreifen(cdef, vorCdef, breite, hoehe, x, y, w, h, satz, 1, bitTiefe, streifen);
        long g0 = gewicht0, g1 = gewicht1, g2 = (1L << Filterbits) - g0 - g1;
        var maxWert = (1 << Klemme(bitTiefe, 8, SgrKehrwertbits)) - 1;
        for (var zeile = 0; zeile < h; zeile++)
        {
            for (var spalte = 0; spalte < w; spalte++)
            {
                var eingabe = (long)cdef[(y + zeile) * breite + x + spalte] << 4;
                long u = g1 * eingabe;
                u += g0 * (teil0.Length != 0 ? teil0[zeile * w + spalte] : eingabe);
                u += g2 * (teil1.Length != 0 ? teil1[zeile * w + spalte] : eingabe);
                ziel[(y + zeile) * breite + x + spalte] = (int)Klemme(Runde2(u, Filterbits + SgrZusatzbits), 0, maxWert);
            }
        }
        return true;
    }

    /// <summary>
    /// Mirrors Boxfilter, except that box samples go through Streifenwert and the centre sample is
    /// read directly from `cdef` without edge clamping.
    /// </summary>
    private static int[] BoxfilterImStreifen(
        ReadOnlySpan<int> cdef, ReadOnlySpan<int> vorCdef,
        int breite, int hoehe, int x, int y, int w, int h, int satz, int durchgang,
        int bitTiefe, Av1Streifen streifen)
    {
        if (breite <= 0 || hoehe <= 0 || (long)breite * hoehe > cdef.Length)
        {
            return Array.Empty<int>();
        }
        if (w <= 0 || h <= 0)
        {
            return Array.Empty<int>();
        }
        var (r, eps) = Satzparameter(satz, durchgang);
        if (r == 0)
        {
            return Array.Empty<int>();
        }
        var tiefe = Klemme(bitTiefe, 8, SgrKehrwertbits);
        var fenster = (2 * r + 1) * (2 * r + 1);
        var kehrwert = (long)fenster * fenster * eps;
        if (kehrwert <= 0)
        {
            return Array.Empty<int>();
        }
        var darstellung = ((1L << SgrTabellenbits) + kehrwert / 2) / kehrwert;
        var rohNorm = (int)((4096L + fenster / 2) / fenster);
        var nachbarBreite = w + 2;
        var leistungRand = new long[(h + 2) * nachbarBreite];
        var momentRand = new long[(h + 2) * nachbarBreite];
        for (var ry = -1; ry <= h; ry++)
        {
            for (var rx = -1; rx <= w; rx++)
            {
                long leistung = 0, summe = 0;
                for (var dy = -r; dy <= r; dy++)
                {
                    for (var dx = -r; dx <= r; dx++)
                    {
                        var wert = Streifenwert(cdef, vorCdef, breite, x + rx + dx, y + ry + dy, streifen);
                        leistung += (long)wert * wert;
                        summe += wert;
                    }
                }
                var leistungAngeglichen = Runde2(leistung, 2 * (tiefe - 8));
                var summeAngeglichen = Runde2(summe, tiefe - 8);
                var variationswert = Runde2(Math.Max(0L, leistungAngeglichen * fenster - summeAngeglichen * summeAngeglichen) * darstellung, SgrTabellenbits);
                long a;
                if (variationswert >= 255)
                {
                    a = 256;
                }
                else if (variationswert == 0)
                {
                    a = 1;
                }
                else
                {
                    a = ((variationswert << SgrGenauigkeit) + variationswert / 2) / (variationswert + 1);
                }
                var moment = (256L - a) * summe * rohNorm;
                leistungRand[(ry + 1) * nachbarBreite + rx + 1] = a;
                momentRand[(ry + 1) * nachbarBreite + rx + 1] = Runde2(moment, SgrKehrwertbits);
            }
        }
        var teil = new int[w * h];
        for (var zeile = 0; zeile < h; zeile++)
        {
            var durchgangsBits = durchgang == 0 && (zeile & 1) != 0 ? SgrGenauigkeit - 4 : SgrGenauigkeit - SgrZusatzbits + 1;
            for (var spalte = 0; spalte < w; spalte++)
            {
                long sa = 0, sb = 0;
                for (var dy = -1; dy <= 1; dy++)
                {
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var gewicht = durchgang == 0
                            ? ((zeile + dy) & 1) != 0 ? dx == 0 ? 6 : 5 : 0
                            : dx == 0 || dy == 0 ? 4 : 3;
                        var quellindex = ((zeile + dy + 1) * nachbarBreite) + spalte + dx + 1;
                        sa += gewicht * leistungRand[quellindex];
                        sb += gewicht * momentRand[quellindex];
                    }
                }
                // Read directly because the earlier validation keeps the region inside the plane.
                var eingabe = cdef[(y + zeile) * breite + x + spalte];
                var summe = sa * eingabe + sb;
                teil[zeile * w + spalte] = (int)Runde2(summe, SgrGenauigkeit + durchgangsBits - SgrZusatzbits);
            }
        }
        return teil;
    }

    // Zeilen außerhalb des Streifens kommen aus dem Bild vor CDEF, höchstens zwei Zeilen über den Streifen hinaus;
    // Koordinaten klemmen an das Ebenenende.
    private static int Streifenwert(
        ReadOnlySpan<int> cdef, ReadOnlySpan<int> vorCdef,
        int breite, int x, int y, Av1Streifen streifen)
    {
        // Clamping to the plane end comes first, so the stripe tests see coordinates inside the
        // plane.
        x = Math.Max(0, Math.Min(streifen.EbeneEndeX, x));
        y = Math.Max(0, Math.Min(streifen.EbeneEndeY, y));
        // Above the stripe, at most two rows are read. With a stripe starting at 64, y = 60 reads
        // row 62 of the pre-CDEF plane.
        if (y < streifen.StreifenAnfang)
        {
            y = Math.Max(streifen.StreifenAnfang - 2, y);
            return vorCdef[y * breite + x];
        }
        // Below the stripe, rows are likewise capped at StreifenEnde + 2 and read from the
        // pre-CDEF plane.
        if (y > streifen.StreifenEnde)
        {
            y = Math.Min(streifen.StreifenEnde + 2, y);
            return vorCdef[y * breite + x];
        }
        return cdef[y * breite + x];
    }

    /// <summary>
    /// Replicates edge samples: x = -3 reads column 0, and y = hoehe + 1 reads the last row.
    /// </summary>
    private static int Quellwert(ReadOnlySpan<int> quelle, int breite, int hoehe, int x, int y)
    {
        var a = x < 0 ? 0 : x >= breite ? breite - 1 : x;
        var b = y < 0 ? 0 : y >= hoehe ? hoehe - 1 : y;
        return quelle[b * breite + a];
    }

    /// <summary>
    /// Requires positive sizes, both planes at least breite·hoehe long, and the region lying inside
    /// the plane. The long arithmetic keeps the products and x + w from overflowing int.
    /// </summary>
    private static bool BereichGueltig(
        ReadOnlySpan<int> quelle, ReadOnlySpan<int> ziel,
        int breite, int hoehe, int x, int y, int w, int h)
    {
        if (breite <= 0 || hoehe <= 0)
        {
            return false;
        }
        if ((long)breite * hoehe > quelle.Length)
        {
            return false;
        }
        if ((long)breite * hoehe > ziel.Length)
        {
            return false;
        }
        if (w <= 0 || h <= 0)
        {
            return false;
        }
        if (x < 0 || y < 0)
        {
            return false;
        }
        if ((long)x + w > breite || (long)y + h > hoehe)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Rounds half up by adding 2^(stellen−1) before an arithmetic shift, so Runde2(13, 3) = 2 and
    /// Runde2(-13, 3) = -2. A shift of 0 or less returns the value unchanged.
    /// </summary>
    private static long Runde2(long wert, int stellen)
        => stellen > 0 ? (wert + (1L << (stellen - 1))) >> stellen : wert;

    /// <summary>
    /// Lower bound first; the result is only meaningful when unten ≤ oben.
    /// </summary>
    private static long Klemme(long wert, long unten, long oben) => wert < unten ? unten : wert > oben ? oben : wert;

    private static int Klemme(int wert, int unten, int oben) => wert < unten ? unten : wert > oben ? oben : wert;
}
