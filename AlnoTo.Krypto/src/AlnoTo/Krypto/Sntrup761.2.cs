/*
 * Implements key generation and encapsulation for the sntrup761 scheme: polynomials of P = 761
 * coefficients modulo x^P - x - 1, with coefficients reduced mod 3 or mod Q = 4591. Key generation
 * draws a small f until it is invertible mod 3 and a short g. It inverts g mod Q, multiplies that
 * inverse by f lifted into [0,Q) and scales the product by the inverse of 3. The result is packed
 * as the public key. Encapsulation draws a short r and passes it with the public key hash to
 * Verberge, which fills the ciphertext. It then hashes to the 32-byte secret. Byte packing runs
 * through the mixed-radix Kodiere/Dekodiere pair.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace AlnoTo.Krypto;

public static partial class Sntrup761
{
    public const int OeffentlicherSchluesselLaenge = 1158;
    public const int PrivaterSchluesselLaenge = 1763;
    public const int ChiffratLaenge = 1039;
    public const int GeheimnisLaenge = 32;
    internal const int P = 761;
    internal const int Q = 4591;
    internal const int W = 286;
    /// <summary>
    /// (Q - 1) / 2; adding it moves a centred coefficient in [-2295, 2295] into [0, 4590].
    /// </summary>
    internal const int Q12 = 2295;
    /// <summary>
    /// ceil(761 / 4): four 2-bit coefficients per byte.
    /// </summary>
    internal const int SmallBytes = 191;
    /// <summary>
    /// Byte count Kodiere produces for 761 values each below 1531.
    /// </summary>
    internal const int RoundedBytes = 1007;
    private const int HashBytes = 32;

    /// <summary>
    /// Private key layout: packed g (191 bytes), packed v (191), the public key (1158), 191 random
    /// bytes, then the 32-byte public key hash; 382 + 1158 + 191 + 32 = 1763.
    /// </summary>
    public static void ErzeugeSchluessel(Span<byte> pk, Span<byte> sk)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(pk.Length, OeffentlicherSchluesselLaenge);
        ArgumentOutOfRangeException.ThrowIfNotEqual(sk.Length, PrivaterSchluesselLaenge);

        int[] f = new int[P], v = new int[P], g = new int[P], gInv = new int[P], gLifted = new int[P];

        // Redraws until Invertiere reports f invertible mod 3; v then holds that inverse.
        do { ZufallKlein(f); }
        while (!Invertiere(f, 3, v));

        ZufallKurz(g);
        Invertiere(g, Q, gInv);
        int drei = 3;
        // Inverse of 3 modulo the prime Q by Fermat's little theorem.
        int vorfaktor = Potenz(drei, Q - 2, Q);
        for (int i = 0; i < P; i++)
            gLifted[i] = Modulo1(Hebe3(f[i]), Q);
        var hQ = Multipliziere(gInv, gLifted, Q);
        for (int i = 0; i < P; i++)
            hQ[i] = Reduziere(hQ[i] * vorfaktor, Q);
        KodiereRq(hQ, pk);

        KodiereKlein(g, sk[..SmallBytes]);
        KodiereKlein(v, sk[SmallBytes..(2 * SmallBytes)]);
        pk.CopyTo(sk.Slice(2 * SmallBytes, OeffentlicherSchluesselLaenge));
        RandomNumberGenerator.Fill(sk.Slice(2 * SmallBytes + OeffentlicherSchluesselLaenge, SmallBytes));
        Hash(4, pk, default, sk[^HashBytes..]);
        Leere(f, v, g, gInv, hQ, gLifted);
    }

    public static void Kapsle(ReadOnlySpan<byte> pk, Span<byte> chiffrat, Span<byte> geheimnis)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(pk.Length, OeffentlicherSchluesselLaenge);
        ArgumentOutOfRangeException.ThrowIfNotEqual(chiffrat.Length, ChiffratLaenge);
        ArgumentOutOfRangeException.ThrowIfNotEqual(geheimnis.Length, GeheimnisLaenge);

        int[] r = new int[P];
        ZufallKurz(r);
        Span<byte> rKlein = stackalloc byte[SmallBytes];
        KodiereKlein(r, rKlein);
        Span<byte> pkHash = stackalloc byte[HashBytes];
        // Same prefix-4 hash of the public key that key generation stores in the last 32 private
        // key bytes.
        Hash(4, pk, default, pkHash);
        Verberge(r, rKlein, pk, pkHash, chiffrat);
        // The secret hashes the packed r together with the finished ciphertext, so Verberge must
        // run first.
        Sitzungshash(1, rKlein, chiffrat, geheimnis);
        CryptographicOperations.ZeroMemory(rKlein);
        Leere(r);
    }

    /// <summary>
    /// Constant-time inversion in (Z/m)[x]/(x^P - x - 1) for prime m (3 or Q). Runs 2P - 1
    /// elimination steps on reversed polynomials and returns true only if delta ends at 0, which
    /// means a is invertible.
    /// </summary>
    internal static bool Invertiere(ReadOnlySpan<int> a, int m, Span<int> ergebnis)
    {
        int[] f = new int[P + 1], g = new int[P + 1], v = new int[2 * P], r = new int[2 * P];
        int[] fNeu = new int[P + 1], rNeu = new int[2 * P];
        // f holds the modulus x^P - x - 1 reversed, with -1 stored as m - 1.
        f[0] = 1;
        f[P - 1] = m - 1;
        f[P] = m - 1;
        for (int i = 0; i < P; i++) g[i] = Modulo1(a[(P - 1) - i], m);
        r[0] = 1;
        int delta = 1;
        for (int schritt = 0; schritt < 2 * P - 1; schritt++)
        {
            int s = f[0], t = g[0];
            // All ones only when delta > 0 and t != 0; otherwise 0, so the swaps below are masked,
            // not branched.
            int tausch = (~(delta - 1) >> 31) & (~(t - 1) >> 31);
            for (int i = 0; i <= P; i++)
                fNeu[i] = Reduziere(s * g[i] + (m - t) * f[i], m);
            int limitR = Math.Min(2 * P - 1, schritt);
            for (int i = 0; i <= limitR; i++)
                rNeu[i] = Reduziere(s * r[i] + (m - t) * v[i], m);
            for (int i = 0; i <= P; i++)
                f[i] ^= tausch & (f[i] ^ g[i]);
            for (int i = limitR; i >= 0; i--)
                v[i] ^= tausch & (v[i] ^ r[i]);
            // Multiplies v by x by shifting one slot upward.
            for (int i = Math.Min(2 * P - 1, limitR + 1); i > 0; i--)
                v[i] = v[i - 1];
            v[0] = 0;
            for (int i = 0; i < P; i++)
            {
                int wert = fNeu[i + 1];
                // g becomes fNeu divided by x, negated when the swap mask is set.
                g[i] = wert ^ (tausch & (wert ^ Reduziere(m - wert, m)));
            }
            g[P] = 0;
            for (int i = 0; i <= limitR; i++)
            {
                int wert = rNeu[i];
                r[i] = wert ^ (tausch & (wert ^ Reduziere(m - wert, m)));
            }
            // delta becomes 1 - delta after a swap, else delta + 1.
            delta = (delta ^ (tausch & (delta ^ -delta))) + 1;
        }
        bool okay = delta == 0;
        int[] reziprok = new int[2 * P];
        for (int i = 0; i <= 2 * P - 1; i++) reziprok[i] = v[(2 * P - 1) - i];
        // Folds degrees P and above with x^P = x + 1: a coefficient at degree i adds to degrees i
        // - P and i - P + 1.
        for (int i = 2 * P - 1; i >= P; i--)
        {
            reziprok[i - P] = Reduziere(reziprok[i - P] + reziprok[i], m);
            reziprok[i - P + 1] = Reduziere(reziprok[i - P + 1] + reziprok[i], m);
            reziprok[i] = 0;
        }
        // Each pass divides by x using x^-1 = x^(P-1) - 1: the constant term moves to degree P - 1
        // and is subtracted from the new constant term.
        for (int i = 0; i < P - 1; i++)
        {
            int oben = reziprok[0];
            for (int j = 0; j < P - 1; j++) reziprok[j] = reziprok[j + 1];
            reziprok[P - 1] = oben;
            reziprok[0] = Reduziere(reziprok[0] + m - oben, m);
        }
        // Scales by the inverse of f[0] via Fermat.
        int faktor = Potenz(f[0], m - 2, m);
        for (int i = 0; i < P; i++)
            ergebnis[i] = Reduziere(reziprok[i] * faktor, m);
        Leere(f, g, v, r, fNeu, rNeu, reziprok);
        return okay;
    }

    /// <summary>
    /// Schoolbook product in longs; one sum stays below 761 * 4590^2 ≈ 1.6e10. It is then reduced
    /// mod m and folded with x^P = x + 1 into P coefficients.
    /// </summary>
    internal static int[] Multipliziere(ReadOnlySpan<int> a, ReadOnlySpan<int> b, int m)
    {
        long[] temp = new long[2 * P - 1];
        for (int i = 0; i < P; i++)
        {
            int unten = a[i];
            for (int j = 0; j < P; j++)
                temp[i + j] += (long)unten * b[j];
        }
        int[] reduziert = new int[2 * P - 1];
        for (int i = 0; i < reduziert.Length; i++)
            reduziert[i] = ReduziereLang(temp[i], m);
        for (int i = 2 * P - 2; i >= P; i--)
        {
            reduziert[i - P] = Reduziere(reduziert[i - P] + reduziert[i], m);
            reduziert[i - P + 1] = Reduziere(reduziert[i - P + 1] + reduziert[i], m);
        }
        var ergebnis = reduziert[..P];
        Leere(reduziert);
        Array.Clear(temp);
        return ergebnis;
    }

    /// <summary>
    /// Hashes y with prefix 3, then hashes that digest with z under prefix b.
    /// </summary>
    private static void Sitzungshash(byte b, ReadOnlySpan<byte> y, ReadOnlySpan<byte> z, Span<byte> ziel)
    {
        Span<byte> yHash = stackalloc byte[HashBytes];
        Hash(3, y, default, yHash);
        Hash(b, yHash, z, ziel);
    }

    /// <summary>
    /// Each coefficient is 30 random bits w mapped to (3w) &gt;&gt; 30, giving 0, 1 or 2; e.g. w =
    /// 2^29 gives 1. The 2 is read as -1 by Hebe3.
    /// </summary>
    private static void ZufallKlein(Span<int> g)
    {
        Span<byte> bytes = stackalloc byte[4 * P];
        RandomNumberGenerator.Fill(bytes);
        for (int i = 0; i < P; i++)
        {
            uint wert = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(4 * i, 4)) & 1073741823U;
            g[i] = (int)((wert * 3UL) >> 30);
        }
        CryptographicOperations.ZeroMemory(bytes);
    }

    /// <summary>
    /// Tags the first W entries with low bits 00 or 10 and the rest with 01, then sorts the random
    /// high bits. Low bits minus 1 give exactly W entries of ±1 at random positions, with zeros
    /// elsewhere.
    /// </summary>
    private static void ZufallKurz(Span<int> r)
    {
        Span<byte> bytes = stackalloc byte[4 * P];
        RandomNumberGenerator.Fill(bytes);
        uint[] unten = new uint[P];
        for (int i = 0; i < P; i++)
        {
            uint wert = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(4 * i, 4));
            unten[i] = i < W ? wert & 0xFFFFFFFEU : (wert & 0xFFFFFFFCU) | 1U;
        }
        for (int i = 0; i < P; i++)
        {
            for (int j = i + 1; j < P; j++)
            {
                uint a = unten[i], b = unten[j];
                // The ulong difference wraps to a set sign bit when b < a; the mask is then a ^ b,
                // swapping so unten[i] <= unten[j].
                uint mask = unchecked((uint)(((long)((ulong)b - a)) >> 63) & (a ^ b));
                unten[i] = a ^ mask;
                unten[j] = b ^ mask;
            }
        }
        for (int i = 0; i < P; i++)
            r[i] = ((int)unten[i] & 3) - 1;
        CryptographicOperations.ZeroMemory(bytes);
        Array.Clear(unten);
    }

    /// <summary>
    /// Stores value + 1 in two bits (-1→0, 0→1, 1→2); the final byte holds only coefficient 760.
    /// </summary>
    internal static void KodiereKlein(ReadOnlySpan<int> r, Span<byte> ziel)
    {
        for (int i = 0; i < SmallBytes; i++)
        {
            int wert = 0;
            for (int j = 0; j < 4 && 4 * i + j < P; j++)
                wert |= (Hebe3(r[4 * i + j]) + 1) << (2 * j);
            ziel[i] = (byte)wert;
        }
    }

    internal static void DekodiereKlein(ReadOnlySpan<byte> quelle, Span<int> r)
    {
        for (int i = 0; i < P; i++)
            r[i] = ((quelle[i >> 2] >> (2 * (i & 3))) & 3) - 1;
    }

    /// <summary>
    /// Centres each coefficient with Hebe and shifts by Q12 into [0, Q), then packs 761 radix-Q
    /// digits into 1158 bytes.
    /// </summary>
    internal static void KodiereRq(ReadOnlySpan<int> h, Span<byte> ziel)
    {
        int[] r3 = new int[P], m3 = new int[P];
        for (int i = 0; i < P; i++)
        {
            r3[i] = Reduziere(Hebe(Modulo1(h[i], Q)) + Q12, Q);
            m3[i] = Q;
        }
        Schreibe(Kodiere(r3, m3), ziel, OeffentlicherSchluesselLaenge);
    }

    internal static void DekodiereRq(ReadOnlySpan<byte> quelle, Span<int> h)
    {
        int[] m = Enumerable.Repeat(Q, P).ToArray();
        int[] r = Dekodiere(quelle, m);
        for (int i = 0; i < P; i++)
            h[i] = Modulo1(r[i] - Q12, Q);
    }

    /// <summary>
    /// (c + 2295) * 10923 &gt;&gt; 15 divides by 3, since 10923/32768 ≈ 1/3. For c = 2295 this
    /// gives 50136570 &gt;&gt; 15 = 1530, the largest of 1531 values.
    /// </summary>
    internal static void KodiereGerundet(ReadOnlySpan<int> c, Span<byte> ziel)
    {
        int[] r3 = new int[P], m3 = new int[P];
        for (int i = 0; i < P; i++)
        {
            r3[i] = ((c[i] + Q12) * 10923) >>> 15;
            m3[i] = 1531;
        }
        Schreibe(Kodiere(r3, m3), ziel, RoundedBytes);
    }

    internal static void DekodiereGerundet(ReadOnlySpan<byte> quelle, Span<int> c)
    {
        int[] m = Enumerable.Repeat(1531, P).ToArray();
        int[] r = Dekodiere(quelle, m);
        for (int i = 0; i < P; i++) c[i] = r[i] * 3 - Q12;
    }

    /// <summary>
    /// Mixed-radix packing: pairs values as r0 + m0*r1 with modulus m0*m1. While that modulus is ≥
    /// 16384 it emits the low byte and sets the modulus to ceil(modulus/256); an odd last value is
    /// carried over. For two 4591s: 21077281 → 82334 → 322, two bytes out.
    /// </summary>
    internal static List<byte> Kodiere(int[] r, int[] m)
    {
        var ausgabe = new List<byte>();
        long[] ro = r.Select(x => (long)x).ToArray();
        long[] mo = m.Select(x => (long)x).ToArray();
        for (; mo.Length > 1; )
        {
            var weiterR = new long[(mo.Length + 1) / 2];
            var weiterM = new long[weiterR.Length];
            for (int i = 0; i + 1 < mo.Length; i += 2)
            {
                long neuM = mo[i] * mo[i + 1];
                long oben = ro[i] + mo[i] * ro[i + 1];
                while (neuM >= 16384)
                {
                    ausgabe.Add((byte)oben);
                    oben >>= 8;
                    neuM = (neuM + 255) >> 8;
                }
                weiterR[i / 2] = oben;
                weiterM[i / 2] = neuM;
            }
            if ((mo.Length & 1) == 1)
            {
                weiterR[^1] = ro[^1];
                weiterM[^1] = mo[^1];
            }
            ro = weiterR;
            mo = weiterM;
        }
        // The last value emits bytes until its modulus reaches 1.
        if (mo.Length == 1)
        {
            long wert = ro[0];
            long rest = mo[0];
            while (rest > 1)
            {
                ausgabe.Add((byte)wert);
                wert >>= 8;
                rest = (rest + 255) >> 8;
            }
        }
        return ausgabe;
    }

    internal static int[] Dekodiere(ReadOnlySpan<byte> quelle, int[] m)
        => DekodiereStufe(quelle.ToArray(), 0, m.Select(x => (long)x).ToArray()).Select(x => (int)x).ToArray();

    /// <summary>
    /// Reads each pair's low bytes in the order Kodiere emitted them, then recurses on the shrunken
    /// moduli. Finally it splits each rebuilt pair value by m[i].
    /// </summary>
    private static long[] DekodiereStufe(byte[] s, int stelle, long[] m)
    {
        if (m.Length == 0) return [];
        if (m.Length == 1)
        {
            long wert = 0, faktor = 1, rest = m[0];
            while (rest > 1)
            {
                wert += s[stelle++] * faktor;
                faktor <<= 8;
                rest = (rest + 255) >> 8;
            }
            // The remainder keeps a single value in range.
            return [wert % m[0]];
        }
        var weniger = new (long wert, long faktor)[m.Length / 2];
        var unten = new long[(m.Length + 1) / 2];
        for (int i = 0; i + 1 < m.Length; i += 2)
        {
            long produkt = m[i] * m[i + 1];
            long wert = 0, faktor = 1;
            while (produkt >= 16384)
            {
                wert += s[stelle++] * faktor;
                faktor <<= 8;
                produkt = (produkt + 255) >> 8;
            }
            weniger[i / 2] = (wert, faktor);
            unten[i / 2] = produkt;
        }
        if ((m.Length & 1) == 1) unten[^1] = m[^1];
        var zahlen = DekodiereStufe(s, stelle, unten);
        var ausgabe = new long[m.Length];
        for (int i = 0; i + 1 < m.Length; i += 2)
        {
            var (wert, faktor) = weniger[i / 2];
            long zahl = wert + faktor * zahlen[i / 2];
            ausgabe[i] = zahl % m[i];
            ausgabe[i + 1] = zahl / m[i] % m[i + 1];
        }
        if ((m.Length & 1) == 1) ausgabe[^1] = zahlen[^1];
        return ausgabe;
    }

    /// <summary>
    /// Throws InvalidOperationException unless the packing has exactly the expected byte count.
    /// </summary>
    private static void Schreibe(List<byte> bytes, Span<byte> ziel, int laenge)
    {
        if (bytes.Count != laenge)
            throw new InvalidOperationException($"sntrup761: Kodierung mit {bytes.Count} statt {laenge} Bytes.");
        for (int i = 0; i < laenge; i++) ziel[i] = bytes[i];
    }

    /// <summary>
    /// Counts nonzero coefficients ((v | -v) has its sign bit set for any v != 0); returns -1 if
    /// the count differs from W, else 0.
    /// </summary>
    private static int GewichtFalschMaske(ReadOnlySpan<int> v)
    {
        int gewicht = 0;
        for (int i = 0; i < P; i++)
            gewicht += (int)(((uint)(v[i] | -v[i])) >> 31);
        return (-(gewicht ^ W)) >> 31;
    }

    /// <summary>
    /// Maps x in [0, Q) to the centred range: values above Q12 lose Q, so 4590 becomes -1.
    /// </summary>
    private static int Hebe(int x)
    {
        int positivFalsch = x - Q12 - 1;
        return x - (Q & ~(positivFalsch >> 31));
    }

    private static int Hebe3(int x) => x == 2 ? -1 : x;

    /// <summary>
    /// Returns a in {-1, 0, 1}: a remainder of 2 loses 3. The +6000 offset keeps the argument
    /// positive for a &gt; -6000.
    /// </summary>
    private static int Modulo3(int a)
    {
        int b = Reduziere(a + 6000, 3);
        return b - (3 & -((b >> 1) & 1));
    }

    private static int Modulo1(int x, int m) => Reduziere(x + m, m);

    private static int[] Modulo(ReadOnlySpan<int> a, int m)
    {
        int[] ergebnis = new int[P];
        for (int i = 0; i < P; i++)
            ergebnis[i] = Modulo1(a[i], m);
        return ergebnis;
    }

    /// <summary>
    /// Barrett-style reduction using floor(2^32/m), stored for m = 3 and m = 4591, followed by two
    /// masked corrections. Example: x = 10000, m = 4591 gives quotient estimate 2, q = -3773,
    /// result 818.
    /// </summary>
    internal static int Reduziere(int x, int m)
    {
        ulong kehr = m == 3 ? 1431655765UL : 935518UL;
        int q = x - (int)(((uint)x * kehr) >> 32) * m - m;
        int q2 = q + ((q >> 31) & m) - m;
        return q2 + ((q2 >> 31) & m);
    }

    /// <summary>
    /// Splits x as hoch * 2^24 + niedrig, reduces both, and recombines them with 2^24 mod m.
    /// </summary>
    private static int ReduziereLang(long x, int m)
    {
        int hoch = (int)(x >> 24);
        int niedrig = (int)(x & 16777215L);
        int produkt = Reduziere(1 << 24, m);
        return Reduziere(Reduziere(hoch, m) * produkt + Reduziere(niedrig, m), m);
    }

    /// <summary>
    /// Square-and-multiply over all 32 exponent bits, always computing both branches and selecting
    /// by mask.
    /// </summary>
    internal static int Potenz(int basis, int exponent, int m)
    {
        int ergebnis = 1, faktoren = Reduziere(basis, m);
        for (int i = 31; i >= 0; i--)
        {
            ergebnis = Reduziere(ergebnis * ergebnis, m);
            int malFaktor = Reduziere(ergebnis * faktoren, m);
            int maske = -((exponent >> i) & 1);
            ergebnis = (malFaktor & maske) | (ergebnis & ~maske);
        }
        return ergebnis;
    }

    private static void Leere(params int[][] felder)
    {
        foreach (var feld in felder)
            Array.Clear(feld);
    }
}
