using System;

namespace AlnoTo.Krypto;

/// <summary>
/// Punkt auf der Twisted-Edwards-Kurve Ed25519 in erweiterten Koordinaten (X, Y, Z, T) ueber
/// GF(2^255 - 19): neutraler Punkt, Addition, Verdopplung, Vielfaches, Kodierung und Dekodierung.
/// </summary>
internal readonly struct Punkt25519
{
    /// <summary>Kurvenparameter d = -121665 / 121666 (Edwards-Notation).</summary>
    private static readonly Feld25519 D;

    /// <summary>2 * d, Hilfsgroesse der Additionsformel.</summary>
    private static readonly Feld25519 ZweiD;

    /// <summary>sqrt(-1) mod p, Hilfsgroesse der Wurzelextraktion beim Dekodieren.</summary>
    private static readonly Feld25519 WurzelMinusEins;

    private readonly Feld25519 _x;
    private readonly Feld25519 _y;
    private readonly Feld25519 _z;
    private readonly Feld25519 _t;

    private Punkt25519(Feld25519 x, Feld25519 y, Feld25519 z, Feld25519 t)
    {
        _x = x;
        _y = y;
        _z = z;
        _t = t;
    }

    /// <summary>Neutraler Punkt (0, 1).</summary>
    public static Punkt25519 Neutral => new(Feld25519.Null, Feld25519.Eins, Feld25519.Eins, Feld25519.Null);

    /// <summary>Basispunkt von Ed25519 (y = 4/5), abgeleitet durch Dekodieren der kanonischen Bytedarstellung.</summary>
    public static Punkt25519 Basis { get; }

    /// <summary>
    /// Dekodiert einen Punkt (y als 32-Byte-Block, 256. Bit = Vorzeichenbit von x). Scheitert, wenn y nicht
    /// kanonisch kodiert ist oder kein Punkt der Kurve zu y und dem Vorzeichenbit gehoert.
    /// </summary>
    public static bool TryDekodiere(ReadOnlySpan<byte> bytes, out Punkt25519 punkt)
    {
        punkt = default;
        // The encoding holds y in the low 255 bits and the parity of x in bit 255.
        int vorzeichen = bytes[31] >> 7;
        Feld25519 y = Feld25519.AusBytes(bytes);

        // Kanonische Kodierung (y < p) pruefen.
        Span<byte> rueck = stackalloc byte[32];
        // Re-encoding y and restoring the sign bit must reproduce the input, which rejects y >= p.
        y.InBytes(rueck);
        rueck[31] |= (byte)(vorzeichen << 7);
        if (!rueck.SequenceEqual(bytes))
        {
            return false;
        }

        // Solves x^2 = u / v with u = y^2 - 1 and v = d*y^2 + 1. The candidate
        // u*v^3*(u*v^7)^((p-5)/8) is a square root of either u/v or -u/v.
        Feld25519 yy = Feld25519.Quadriere(y);
        Feld25519 u = Feld25519.Subtrahiere(yy, Feld25519.Eins);
        Feld25519 v = Feld25519.Addiere(Feld25519.Multipliziere(D, yy), Feld25519.Eins);
        Feld25519 v2 = Feld25519.Quadriere(v);
        Feld25519 v3 = Feld25519.Multipliziere(v2, v);
        Feld25519 v7 = Feld25519.Multipliziere(Feld25519.Quadriere(v3), v);
        Feld25519 kandidat = Feld25519.Multipliziere(Feld25519.Multipliziere(u, v3), Feld25519.PotenzPMinus5Durch8(Feld25519.Multipliziere(u, v7)));
        Feld25519 pruefung = Feld25519.Multipliziere(Feld25519.Quadriere(kandidat), v);

        // If v*x^2 = -u, multiplying by sqrt(-1) corrects the root. If it matches neither, no
        // curve point has this y.
        if (!Feld25519.Gleich(pruefung, u))
        {
            if (!Feld25519.Gleich(pruefung, Feld25519.Negiere(u)))
            {
                return false;
            }

            kandidat = Feld25519.Multipliziere(kandidat, WurzelMinusEins);
        }

        int xUngerade = kandidat.IstUngerade();
        // x = 0 has no odd counterpart, so a set sign bit together with x = 0 is rejected.
        if (Feld25519.Gleich(kandidat, Feld25519.Null) && vorzeichen == 1)
        {
            return false;
        }

        // Chooses the root whose parity matches the sign bit.
        if (xUngerade != vorzeichen)
        {
            kandidat = Feld25519.Negiere(kandidat);
        }

        // With Z = 1, T = X*Y/Z reduces to x*y.
        punkt = new Punkt25519(kandidat, y, Feld25519.Eins, Feld25519.Multipliziere(kandidat, y));
        return true;
    }

    /// <summary>Kodiert den Punkt (y, 256. Bit = Vorzeichenbit von x).</summary>
    public void Kodiere(Span<byte> ziel)
    {
        // Converts back to Z = 1 before encoding. ziel must hold 32 bytes.
        Feld25519 zInvers = Feld25519.Invertiere(_z);
        Feld25519 x = Feld25519.Multipliziere(_x, zInvers);
        Feld25519.Multipliziere(_y, zInvers).InBytes(ziel);
        ziel[31] |= (byte)(x.IstUngerade() << 7);
    }

    /// <summary>Spiegelbild entlang der y-Achse (-(x, y) = (-x, y)).</summary>
    public Punkt25519 Negiert() => new(Feld25519.Negiere(_x), _y, _z, Feld25519.Negiere(_t));

    /// <summary>Additionsformel add-2008-hwcd-3 fuer a = -1 (Hisil et al., Explicit-Formulas Database).</summary>
    public static Punkt25519 Addiere(in Punkt25519 p, in Punkt25519 q)
    {
        // For Ed25519, d is a non-square, so these formulas hold for every input pair, including p
        // == q and the neutral point. The ladder relies on this.
        Feld25519 a = Feld25519.Multipliziere(Feld25519.Subtrahiere(p._y, p._x), Feld25519.Subtrahiere(q._y, q._x));
        Feld25519 b = Feld25519.Multipliziere(Feld25519.Addiere(p._y, p._x), Feld25519.Addiere(q._y, q._x));
        Feld25519 c = Feld25519.Multipliziere(Feld25519.Multipliziere(p._t, ZweiD), q._t);
        Feld25519 d = Feld25519.Multipliziere(p._z, q._z);
        Feld25519 dd = Feld25519.Addiere(d, d);
        Feld25519 e = Feld25519.Subtrahiere(b, a);
        Feld25519 f = Feld25519.Subtrahiere(dd, c);
        Feld25519 g = Feld25519.Addiere(dd, c);
        Feld25519 h = Feld25519.Addiere(b, a);
        return new Punkt25519(
            Feld25519.Multipliziere(e, f),
            Feld25519.Multipliziere(g, h),
            Feld25519.Multipliziere(f, g),
            Feld25519.Multipliziere(e, h));
    }

    /// <summary>Verdopplungsformel dbl-2008-hwcd fuer a = -1 (Hisil et al., Explicit-Formulas Database).</summary>
    public static Punkt25519 Verdopple(in Punkt25519 p)
    {
        // The input's T is not read. e, g, f and aaBb are each the negation of the textbook E, G,
        // F and H, and the signs cancel in pairs in every output coordinate.
        Feld25519 a = Feld25519.Quadriere(p._x);
        Feld25519 b = Feld25519.Quadriere(p._y);
        Feld25519 c = Feld25519.Quadriere(p._z);
        Feld25519 cc = Feld25519.Addiere(c, c);
        Feld25519 aaBb = Feld25519.Addiere(a, b);
        Feld25519 ein = Feld25519.Addiere(p._x, p._y);
        Feld25519 zwei = Feld25519.Quadriere(ein);
        Feld25519 e = Feld25519.Subtrahiere(aaBb, zwei);
        Feld25519 g = Feld25519.Subtrahiere(a, b);
        Feld25519 f = Feld25519.Addiere(cc, g);
        return new Punkt25519(
            Feld25519.Multipliziere(e, f),
            Feld25519.Multipliziere(g, aaBb),
            Feld25519.Multipliziere(f, g),
            Feld25519.Multipliziere(e, aaBb));
    }

    /// <summary>
    /// Vielfaches eines Punktes (skalar ist ein 32-Byte-Block in Little-Endian): Montgomery-Leiter ueber alle
    /// 256 Bits mit bedingtem Vertauschen je Bit, ohne vom Skalar abhaengige Verzweigungen.
    /// </summary>
    public static Punkt25519 Vielfaches(in Punkt25519 p, ReadOnlySpan<byte> skalar)
    {
        // Invariant: q1 - q0 = p after every iteration. Example with scalar 3: after bit 1, (q0,
        // q1) = (P, 2P); after bit 0, (3P, 4P), so 3P is returned.
        Punkt25519 q0 = Neutral;
        Punkt25519 q1 = p;
        for (int bit = 255; bit >= 0; bit--)
        {
            // Bit 255 is processed too, so skalar needs at least 32 bytes. Every bit costs one
            // addition and one doubling, whatever its value.
            ulong tauscheBit = (ulong)((skalar[bit >> 3] >> (bit & 7)) & 1);
            VertauscheWenn(ref q0, ref q1, tauscheBit);
            q1 = Addiere(in q0, in q1);
            q0 = Verdopple(in q0);
            VertauscheWenn(ref q0, ref q1, tauscheBit);
        }

        return q0;
    }

    /// <summary>Vertauscht beide Punkte bedingt durch bit (X-, Y-, Z- und T-Koordinate getrennt).</summary>
    private static void VertauscheWenn(ref Punkt25519 p, ref Punkt25519 q, ulong bit)
    {
        Feld25519 p0 = p._x, p1 = p._y, p2 = p._z, p3 = p._t;
        Feld25519 q0 = q._x, q1 = q._y, q2 = q._z, q3 = q._t;
        Feld25519.VertauscheWenn(ref p0, ref q0, bit);
        Feld25519.VertauscheWenn(ref p1, ref q1, bit);
        Feld25519.VertauscheWenn(ref p2, ref q2, bit);
        Feld25519.VertauscheWenn(ref p3, ref q3, bit);
        p = new Punkt25519(p0, p1, p2, p3);
        q = new Punkt25519(q0, q1, q2, q3);
    }

    /// <summary>Leitet den Basispunkt (y = 4/5, x gerade) aus der gegebenen y-Koordinate ab.</summary>
    private static Punkt25519 BerechneBasis()
    {
        Span<byte> ziel = stackalloc byte[32];
        Feld25519 zaehler = Feld25519.Klein(4);
        Feld25519 nenner = Feld25519.Klein(5);
        Feld25519 nennerInvers = Feld25519.Invertiere(nenner);
        Feld25519 y = Feld25519.Multipliziere(zaehler, nennerInvers);
        y.InBytes(ziel);
        // Decoding picks the x whose parity matches the sign bit that InBytes left in the
        // encoding.
        if (!TryDekodiere(ziel, out Punkt25519 punkt))
        {
            throw new InvalidOperationException("Basispunkt von Ed25519 nicht dekodierbar.");
        }

        return punkt;
    }

    static Punkt25519()
    {
        Feld25519 minusEinhunderteinundzwanzigfuenfundsechzigtausendsechshundertfuenfundsechzig = Feld25519.Negiere(Feld25519.Klein(121665));
        Feld25519 einhunderteinundzwanzigtausendsechshundertsechsundsechzig = Feld25519.Klein(121666);
        Feld25519 einhunderteinundzwanzigtausendsechshundertsechsundsechzigInvers = Feld25519.Invertiere(einhunderteinundzwanzigtausendsechshundertsechsundsechzig);
        // D and ZweiD must be set before BerechneBasis runs, because TryDekodiere reads D.
        D = Feld25519.Multipliziere(minusEinhunderteinundzwanzigfuenfundsechzigtausendsechshundertfuenfundsechzig, einhunderteinundzwanzigtausendsechshundertsechsundsechzigInvers);
        ZweiD = Feld25519.Addiere(D, D);
        WurzelMinusEins = Feld25519.WurzelMinusEins;
        Basis = BerechneBasis();
    }
}
