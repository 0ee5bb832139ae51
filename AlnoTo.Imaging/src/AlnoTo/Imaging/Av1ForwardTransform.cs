using System;

namespace AlnoTo.Imaging;

/// <summary>
/// Die Vorwärtsrichtung der AV1-Transformation für den Codierer: die verlustfreie
/// Walsh-Hadamard-Transformation und die Vorwärtstransformation eines Blockes,
/// deren Matrizen als Inverse der Rückrichtung
/// (<see cref="Av1InverseTransform"/>) berechnet werden.
///
/// <para>
/// Gespiegelte Transformationsarten setzt der Codierer nicht ein.
/// </para>
/// </summary>
internal static class Av1ForwardTransform
{
    /// <summary>
    /// Unit inputs to the integer inverse transforms are scaled by 2^16 so the measured matrix
    /// entries keep fractional precision after dividing back.
    /// </summary>
    private const int Abtastskala = 65536;

    /// <summary>
    /// Die verlustfreie Vorwärtstransformation (Walsh-Hadamard, 4×4): zuerst die
    /// Spalten, danach die Zeilen, jeweils mit <see cref="Vorwaerts1D"/>.
    /// </summary>
    internal static int[] LosslessWalshHadamard(ReadOnlySpan<int> residual)
    {
        // residual is a row-major 4×4 block and needs at least 16 entries. Intermediate sums are
        // held in long, and only the final values are cast to int.
        var zwischen = new long[16];
        Span<long> teil = stackalloc long[4];
        for (int s = 0; s < 4; s++)
        {
            // This gathers column s, whose element e sits at index e*4+s.
            for (int e = 0; e < 4; e++)
                teil[e] = residual[e * 4 + s];
            Vorwaerts1D(teil);
            for (int z = 0; z < 4; z++)
                zwischen[z * 4 + s] = teil[z];
        }

        var ergebnis = new int[16];
        for (int z = 0; z < 4; z++)
        {
            for (int s = 0; s < 4; s++)
                teil[s] = zwischen[z * 4 + s];
            Vorwaerts1D(teil);
            for (int s = 0; s < 4; s++)
                ergebnis[z * 4 + s] = (int)teil[s];
        }
        return ergebnis;
    }

    /// <summary>
    /// Die Vorwärtstransformation eines Blockes: zuerst alle Zeilen über ihre ganze
    /// Breite, danach die Spalten; das Ergebnis ist in Breite und Höhe auf
    /// <c>Min(32, ·)</c> begrenzt.
    ///
    /// <para>
    /// Jeder Koeffizient wird durch die Verstärkung (<see cref="Gain"/>) geteilt.
    /// </para>
    /// </summary>
    internal static double[] Forward2D(ReadOnlySpan<int> residual, Av1TransformSize size, Av1TransformType typ)
    {
        // Mirrored types are rejected before any work is done. ZeilenArt and SpaltenArt have no
        // case for them and would otherwise map them to identity.
        if (Av1InverseTransform.FlipUpDown(typ) || Av1InverseTransform.FlipLeftRight(typ))
            throw new NotSupportedException(
                "AV1: gespiegelte Transformationsarten setzt der Codierer nicht ein.");

        int breite = Av1TransformSizeInfo.Width(size), hoehe = Av1TransformSizeInfo.Height(size);
        int log2b = Av1TransformSizeInfo.WidthLog2(size), log2h = Av1TransformSizeInfo.HeightLog2(size);

        // Zeilen- und Spaltenmatrix nach der Transformationsart
        double[,] zeile = Matrix(ZeilenArt(typ), log2b);
        double[,] spalte = Matrix(SpaltenArt(typ), log2h);

        // Stufe 1 — Zeilen: T1 = S·Zᵀ
        var zeit = new double[hoehe * breite];
        // residual is row-major with breite entries per row. zeile[j, p] is the weight of input p
        // in output j.
        for (int i = 0; i < hoehe; i++)
            for (int j = 0; j < breite; j++)
            {
                double summe = 0;
                for (int p = 0; p < breite; p++)
                    summe += residual[i * breite + p] * zeile[j, p];
                zeit[i * breite + j] = summe;
            }

        // Stufe 2 — Spalten, auf höchstens 32×32 begrenzt, geteilt durch die Verstärkung
        int ergebnisBreite = Math.Min(32, breite), ergebnisHoehe = Math.Min(32, hoehe);
        // For 64-point sides only the first 32 coefficients in each direction are computed. Stage
        // 1 still transforms all breite columns.
        var ergebnis = new double[ergebnisHoehe * ergebnisBreite];
        double gain = Gain(size);
        for (int i = 0; i < ergebnisHoehe; i++)
            for (int j = 0; j < ergebnisBreite; j++)
            {
                double summe = 0;
                for (int p = 0; p < hoehe; p++)
                    summe += spalte[i, p] * zeit[p * breite + j];
                // Dividing by gain undoes the inverse's scaling. For example, a gain of 1/32
                // multiplies the sum by 32.
                ergebnis[i * ergebnisBreite + j] = summe / gain;
            }
        return ergebnis;
    }

    /// <summary>
    /// Die Verstärkung der Rückrichtung für eine Blockgröße: bei einem Seitenverhältnis
    /// von 2:1 der Faktor 181/256, geteilt durch zwei hoch (Zeilenverschiebung + 4).
    /// </summary>
    private static double Gain(Av1TransformSize size)
    {
        int log2b = Av1TransformSizeInfo.WidthLog2(size), log2h = Av1TransformSizeInfo.HeightLog2(size);
        // 0.70703125 is exactly 181/256 and exact in a double. A 4:1 ratio (log2 difference 2)
        // gets the factor 1.
        double rechteck = Math.Abs(log2b - log2h) == 1 ? 0.70703125 : 1.0; // abs(log2W-log2H)==1: 181/256
        // The shift is done in long so the power of two cannot overflow int.
        return rechteck / (1L << (Av1InverseTransform.RowShiftOf(size) + 4));
    }

    /// <summary>
    /// Die eindimensionale Transformationsart der Zeilen: 0 = DCT, 1 = ADST, 2 = Identität.
    /// </summary>
    private static int ZeilenArt(Av1TransformType typ) => typ switch
    {
        Av1TransformType.DctDct or Av1TransformType.AdstDct or Av1TransformType.HDct => 0, // dct
        Av1TransformType.DctAdst or Av1TransformType.AdstAdst or Av1TransformType.HAdst => 1, // adst
        _ => 2, // identity
    };

    /// <summary>Gegenstück zu ZeilenArt: die Transformationsart der Spalten.</summary>
    private static int SpaltenArt(Av1TransformType typ) => typ switch
    {
        Av1TransformType.DctDct or Av1TransformType.DctAdst or Av1TransformType.VDct => 0,
        Av1TransformType.AdstDct or Av1TransformType.AdstAdst or Av1TransformType.VAdst => 1,
        _ => 2,
    };

    /// <summary>
    /// Die Vorwärtsmatrix einer eindimensionalen Transformation: die Rückrichtung wird
    /// spaltenweise auf die Einheitsvektoren (skaliert mit <see cref="Abtastskala"/>)
    /// angewandt und die so entstandene Matrix invertiert. Das Ergebnis wird je Art und
    /// Größe zwischengespeichert.
    /// </summary>
    private static double[,] Matrix(int art, int log2)
    {
        // GetOrAdd may run this factory more than once for the same key under concurrent calls.
        // Only one result is stored and returned to all callers.
        return Matrizen.GetOrAdd((art, log2), static schluessel =>
        {
            int groesse = 1 << schluessel.log2;
            var matrix = new double[groesse, groesse];
            var basis = new long[groesse]; // eine Spalte der Einheit
            for (int spalte = 0; spalte < groesse; spalte++)
            {
                // basis is reused for every column and transformed in place, so it must be cleared
                // before each new unit vector.
                Array.Clear(basis);
                basis[spalte] = Abtastskala;
                switch (schluessel.art)
                {
                    case 0:
                        Av1InverseTransform.InverseDct(basis, schluessel.log2, 48);
                        break;
                    case 1:
                        Av1InverseTransform.InverseAdst(basis, schluessel.log2, 48);
                        break;
                    // identity
                    default:
                        Av1InverseTransform.InverseIdentity(basis, schluessel.log2);
                        break;
                }
                for (int zeile = 0; zeile < groesse; zeile++)
                    matrix[zeile, spalte] = basis[zeile] / (double)Abtastskala;
            }
            return Invertiere(matrix);
        });
    }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(int art, int log2), double[,]> Matrizen = new();

    /// <summary>
    /// Matrixinversion nach Gauss-Jordan mit Teilpivotisierung.
    /// </summary>
    private static double[,] Invertiere(double[,] a)
    {
        int n = a.GetLength(0);
        // The work happens on a copy, so a stays unchanged. ergebnis starts as the identity and
        // receives the same row operations.
        var m = (double[,])a.Clone();
        var ergebnis = new double[n, n];
        for (int i = 0; i < n; i++)
            ergebnis[i, i] = 1;
        for (int p = 0; p < n; p++)
        {
            // Partial pivoting picks the largest magnitude in column p at or below the diagonal to
            // limit rounding error.
            int pivot = p;
            for (int i = p + 1; i < n; i++)
                if (Math.Abs(m[i, p]) > Math.Abs(m[pivot, p]))
                    pivot = i;
            if (pivot != p)
                for (int j = 0; j < n; j++)
                {
                    (m[p, j], m[pivot, j]) = (m[pivot, j], m[p, j]);
                    (ergebnis[p, j], ergebnis[pivot, j]) = (ergebnis[pivot, j], ergebnis[p, j]);
                }
            // a must be invertible. A zero pivot is not checked and yields infinities or NaN.
            double teiler = m[p, p];
            for (int j = 0; j < n; j++)
            {
                m[p, j] /= teiler;
                ergebnis[p, j] /= teiler;
            }
            for (int i = 0; i < n; i++)
            {
                if (i == p) continue;
                double faktor = m[i, p];
                // A zero factor means the row has nothing to eliminate in column p.
                if (faktor == 0) continue;
                for (int j = 0; j < n; j++)
                {
                    m[i, j] -= faktor * m[p, j];
                    ergebnis[i, j] -= faktor * ergebnis[p, j];
                }
            }
        }
        return ergebnis;
    }

    // Eindimensionale Walsh-Hadamard-Vorwärtsstufe auf vier Werten (Lifting-Form).
    private static void Vorwaerts1D(Span<long> t)
    {
        long begleiterx = t[0], starek = t[1], stalk = t[2], bourru = t[3];

        // Example: (4,0,0,0) gives (2,2,2,2), and (1,1,1,1) gives (2,0,0,0).
        begleiterx += starek;
        bourru -= stalk;
        // >> 1 is an arithmetic shift and rounds toward negative infinity, so -3 >> 1 is -2.
        long astrein = (begleiterx - bourru) >> 1;
        long galk = astrein - starek;
        long follet = astrein - stalk;
        begleiterx -= follet;
        bourru += galk;

        t[0] = begleiterx;
        t[1] = follet;
        t[2] = bourru;
        t[3] = galk;
    }
}
