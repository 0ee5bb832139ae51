namespace AlnoTo.Krypto;

using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

/// <summary>
/// ML-KEM-768 (Modul-Gitter-Schlüsselkapselung, FIPS 203): Schlüsselerzeugung,
/// [Kapseln] und [Entkapseln] mitsamt K-PKE und der verpackten Arithmetik.
/// </summary>
/// <remarks>
/// Schlüsselerzeugung: G(d∥k) = (Saat ρ, Rausch-Saat σ). Vollständig deterministischer
/// Kernpfad; geheime Zwischenstände werden nach Gebrauch gelöscht.
/// </remarks>
public static partial class MlKem768
{
    /* --------------------------- Parametersatz ----------------------------- */

    /// <summary>Länge des Tauschschlüssels <c>ek</c>.</summary>
    public const int OeffentlicherSchluesselLaenge = 1184;

    /// <summary>Länge des Entkapselschlüssels <c>dk</c>; er schließt <c>ek</c> ein.</summary>
    public const int PrivaterSchluesselLaenge = 2400;

    /// <summary>Länge des übertragenen Chiffrats.</summary>
    public const int ChiffratLaenge = 1088;

    /// <summary>Länge des Kapselgeheimnisses und der Saaten.</summary>
    public const int GeheimnisLaenge = 32;

    /// <summary>Modul-Rang k = 3 (NIST-Sicherheitsstufe 3).</summary>
    const int K = 3;

    /// <summary>Ringdimension n = 256 über Z_q[x]/(x^256+1).</summary>
    const int N = 256;

    /// <summary>Primmodul q = 3329.</summary>
    const int Q = 3329;

    /// <summary>Bitbreite der Komprimierung von u (c1).</summary>
    const int Du = 10;

    /// <summary>Bitbreite der Komprimierung von v (c2).</summary>
    const int Dv = 4;

    /// <summary>Bytes eines mit 12 Bit je Koeffizient kodierten Polynoms.</summary>
    const int PolyBytes = 384;

    /// <summary>Barrett-Faktor ⌈2^36/q⌉ für Komprimierung und Rundung.</summary>
    const ulong Durch = 20642679;

    /* ------------------------------ Öffentliche KEM ------------------------ */

    /// <summary>Erzeugt ein Schlüsselpaar mit zufälliger 64‑Byte‑Saat aus <c>d∥z</c>.</summary>
    public static void ErzeugeSchluessel(Span<byte> ek, Span<byte> dk)
    {
        // The first 32 random bytes become d and the last 32 become z.
        Span<byte> saat = stackalloc byte[2 * GeheimnisLaenge];
        RandomNumberGenerator.Fill(saat);
        ErzeugeSchluessel(
            saat[..GeheimnisLaenge], saat[GeheimnisLaenge..], ek, dk);
        CryptographicOperations.ZeroMemory(saat);
    }

    /// <summary>
    /// Erzeugt <c>(ek, dk)</c> deterministisch aus <c>d</c> (Schlüsselsaat)
    /// und <c>z</c> (Entkapsel-Geheimnis).
    /// </summary>
    public static void ErzeugeSchluessel(
        ReadOnlySpan<byte> d, ReadOnlySpan<byte> z, Span<byte> ek, Span<byte> dk)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(d.Length, GeheimnisLaenge, nameof(d.Length));
        ArgumentOutOfRangeException.ThrowIfNotEqual(z.Length, GeheimnisLaenge, nameof(z.Length));
        ArgumentOutOfRangeException.ThrowIfNotEqual(ek.Length, OeffentlicherSchluesselLaenge, nameof(ek.Length));
        ArgumentOutOfRangeException.ThrowIfNotEqual(dk.Length, PrivaterSchluesselLaenge, nameof(dk.Length));
        Span<byte> h = stackalloc byte[2 * GeheimnisLaenge];
        Span<byte> kduennerung = stackalloc byte[GeheimnisLaenge + 1];
        d.CopyTo(kduennerung);
        // G hashes the 33 bytes d ∥ k with k = 3, so that key generation for this parameter set is
        // kept apart.
        kduennerung[GeheimnisLaenge] = K;
        Keccak.Sha3x512(kduennerung, h);
        ErzeugeAusRhoSigma(h[..GeheimnisLaenge], h[GeheimnisLaenge..], z, ek, dk);
        CryptographicOperations.ZeroMemory(h);
        CryptographicOperations.ZeroMemory(kduennerung);
    }

    /* -------------------------- Schlüsselerzeugung K-PKE ------------------- */

    /// <summary>
    /// Erzeugt <c>ek</c> und <c>dk</c> aus der Matrixsaat <c>ρ</c>, der Rausch-Saat <c>σ</c>
    /// und dem Entkapsel-Geheimnis <c>z</c>.
    /// </summary>
    /// <remarks>
    /// Ausgabelängen fest gemäß ML-KEM-768. <paramref name="dk"/> enthält
    /// <c>(dk_PKE, ek, H(ek), z)</c>, <paramref name="ek"/> den Tauschschlüssel.
    /// </remarks>
    internal static void ErzeugeAusRhoSigma(
        ReadOnlySpan<byte> rho, ReadOnlySpan<byte> sigma,
        ReadOnlySpan<byte> z, Span<byte> ek, Span<byte> dk)
    {
        var s = new int[K * N];
        var e = new int[K * N];
        var t = new int[K * N];
        var f = new int[N];
        // Counters 0..2 are used for s and 3..5 for e. The same σ and counter always give the same
        // polynomial, so no value may repeat.
        byte zaehler = 0;

        for (int i = 0; i < K; i++)
        {
            Rauschen(sigma, zaehler++, Poly(s, i));
        }

        for (int i = 0; i < K; i++)
        {
            Rauschen(sigma, zaehler++, Poly(e, i));
        }

        for (int i = 0; i < K; i++)
        {
            Ntt(Poly(s, i));
            Ntt(Poly(e, i));
        }

        // ŝ und ê liegen im NTT-Bereich; t̂ = Â∘ŝ + ê wird zeilenweise gebildet.
        for (int zeile = 0; zeile < K; zeile++)
        {
            // t starts zeroed from its allocation, so MalPlus can accumulate into it directly.
            var zeileT = Poly(t, zeile);
            for (int spalte = 0; spalte < K; spalte++)
            {
                // Â[zeile][spalte] wird mit den Bytes (spalte, zeile) gezogen.
                SampleNtt(rho, (byte)spalte, (byte)zeile, f);
                MalPlus(f, Poly(s, spalte), zeileT);
            }

            for (int j = 0; j < N; j++)
            {
                // Both terms are below q, so the sum stays below 2q, inside Reduziere's range.
                zeileT[j] = Reduziere(zeileT[j] + e[(zeile * N) + j]);
            }
        }

        // ek = ByteEncode12(t̂) ∥ ρ, dk_PKE = ByteEncode12(ŝ).
        for (int i = 0; i < K; i++)
        {
            // ek is 3·384 bytes of t̂ followed by 32 bytes of ρ, 1184 in all.
            Kodiere(Poly(t, i), 12, ek.Slice(i * PolyBytes, PolyBytes));
            Kodiere(Poly(s, i), 12, dk.Slice(i * PolyBytes, PolyBytes));
        }

        // Layout(dk) = (dk_PKE, ek, H(ek), z)
        rho.CopyTo(ek[(K * PolyBytes)..]);

        // dk is 1152 (ŝ) + 1184 (ek) + 32 (H(ek)) + 32 (z) = 2400 bytes.
        var dkNy = dk[(K * PolyBytes)..];
        ek.CopyTo(dkNy);
        Keccak.Sha3x256(ek, dkNy.Slice(OeffentlicherSchluesselLaenge, GeheimnisLaenge));
        z.CopyTo(dkNy[(OeffentlicherSchluesselLaenge + GeheimnisLaenge)..]);

        Leere(s);
        Leere(e);
    }

    /* ------------------------ Kapselung und Entkapselung ------------------- */

    /// <summary>
    /// Kapselt mit zufälligem <c>m</c>. Liefert <c>false</c>, ohne Chiffrat oder Geheimnis
    /// zu schreiben, wenn <c>ek</c> die Längen- oder Modulprüfung nicht besteht.
    /// </summary>
    public static bool TryKapsle(ReadOnlySpan<byte> ek, Span<byte> chiffrat, Span<byte> geheimnis)
    {
        Span<byte> m = stackalloc byte[GeheimnisLaenge];
        RandomNumberGenerator.Fill(m);
        bool ok = TryKapsle(ek, m, chiffrat, geheimnis);
        CryptographicOperations.ZeroMemory(m);
        return ok;
    }

    /// <summary>Kapselkern mit Saatnachricht <c>m</c> (deterministische Tests).</summary>
    internal static bool TryKapsle(
        ReadOnlySpan<byte> ek, ReadOnlySpan<byte> m, Span<byte> chiffrat, Span<byte> geheimnis)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(chiffrat.Length, ChiffratLaenge, nameof(chiffrat.Length));
        ArgumentOutOfRangeException.ThrowIfNotEqual(geheimnis.Length, GeheimnisLaenge, nameof(geheimnis.Length));
        // The length is checked first because ModulGeprueft reads 1152 bytes of ek. A rejected ek
        // returns false and leaves chiffrat and geheimnis untouched, while wrong output sizes
        // throw instead.
        if (ek.Length != OeffentlicherSchluesselLaenge || !ModulGeprueft(ek))
        {
            return false;
        }

        Span<byte> eingabe = stackalloc byte[2 * GeheimnisLaenge];
        Span<byte> teilschluessel = stackalloc byte[2 * GeheimnisLaenge];

        // M = (m, H(ek)); (K, r) = G(M).
        m.CopyTo(eingabe);
        // H(ek) forms the second half of the G input.
        Keccak.Sha3x256(ek, eingabe[GeheimnisLaenge..]);
        Keccak.Sha3x512(eingabe, teilschluessel);

        // The second half of G(m ∥ H(ek)) is the encryption randomness r, and the first half
        // becomes the shared secret.
        Verschluessle(ek, m, teilschluessel[GeheimnisLaenge..], chiffrat);

        teilschluessel[..GeheimnisLaenge].CopyTo(geheimnis);
        CryptographicOperations.ZeroMemory(eingabe);
        CryptographicOperations.ZeroMemory(teilschluessel);

        return true;
    }

    /// <summary>
    /// Entkapselt konstantzeitig: statt bei falschem Chiffrat abzubrechen,
    /// wird das Chiffrat aus der entschlüsselten Botschaft nachgerechnet und per
    /// branchloser Bitmaske zwischen dem gewünschten <c>K</c> und <c>K′ = J(z ∥ c)</c>
    /// gewählt.
    /// </summary>
    public static void Entkapsle(ReadOnlySpan<byte> dk, ReadOnlySpan<byte> chiffrat, Span<byte> geheimnis)
    {
        if (dk.Length != PrivaterSchluesselLaenge
            || chiffrat.Length != ChiffratLaenge
            || geheimnis.Length != GeheimnisLaenge)
        {
            throw new ArgumentException("Falsche Länge von Schlüssel, Chiffrat oder Ziel.");
        }

        // These offsets follow the dk layout: dk_PKE at 0..1151, ek at 1152..2335, H(ek) at
        // 2336..2367 and z at 2368..2399.
        var dkPke = dk[..(K * PolyBytes)];
        var ek = dk.Slice(K * PolyBytes, OeffentlicherSchluesselLaenge);
        var hEk = dk.Slice(K * PolyBytes + OeffentlicherSchluesselLaenge, GeheimnisLaenge);
        var z = dk[^GeheimnisLaenge..];

        // Integritätsprüfung von H(ek) mit konstantzeitigem Vergleich.
        Span<byte> hEkPruefen = stackalloc byte[GeheimnisLaenge];
        Keccak.Sha3x256(ek, hEkPruefen);
        // A dk with a mismatching H(ek) throws instead of yielding K′.
        if (!CryptographicOperations.FixedTimeEquals(hEkPruefen, hEk))
        {
            throw new ArgumentException(
                "Entkapselschlüssel ist beschädigt (H(ek) stimmt nicht).");
        }

        Span<byte> eingabe = stackalloc byte[2 * GeheimnisLaenge];
        Span<byte> teilschluessel = stackalloc byte[2 * GeheimnisLaenge];
        Span<byte> kStrich = stackalloc byte[GeheimnisLaenge];
        var nachrechnung = new byte[ChiffratLaenge];

        // The first half of eingabe receives the decrypted m′, and the second half takes H(ek)
        // from dk.
        Entschluessle(dkPke, chiffrat, eingabe[..GeheimnisLaenge]);
        hEk.CopyTo(eingabe[GeheimnisLaenge..]);
        Keccak.Sha3x512(eingabe, teilschluessel);

        // K′ = J(z ∥ c) für ein gefälschtes Chiffrat.
        var kStrichXof = Keccak.Shake256();
        // K′ is computed on every call, whether the ciphertext matches or not, so the work done
        // does not depend on the outcome of the comparison.
        kStrichXof.Fuege(z);
        kStrichXof.Fuege(chiffrat);
        kStrichXof.Lies(kStrich);
        kStrichXof.Leere();

        Verschluessle(
            ek, eingabe[..GeheimnisLaenge], teilschluessel[GeheimnisLaenge..], nachrechnung);

        // dieselbe is 0xFF on a match and 0 otherwise. The loop below then picks K or K′ byte by
        // byte without branching on it.
        byte dieselbe = CryptographicOperations.FixedTimeEquals(nachrechnung, chiffrat)
            ? (byte)0xFF : (byte)0;
        for (int i = 0; i < GeheimnisLaenge; i++)
        {
            geheimnis[i] = (byte)(
                (teilschluessel[i] & dieselbe) | (kStrich[i] & ~dieselbe));
        }

        CryptographicOperations.ZeroMemory(eingabe);
        CryptographicOperations.ZeroMemory(teilschluessel);
        CryptographicOperations.ZeroMemory(kStrich);
        CryptographicOperations.ZeroMemory(nachrechnung);
    }
}

/// <summary>K-PKE-Kern: Verschlüsselung und Entschlüsselung.</summary>
public static partial class MlKem768
{
    /// <summary>Verschlüsselt die 32-Byte-Saat <paramref name="m"/> unter <paramref name="ek"/>.</summary>
    /// <remarks><paramref name="r"/> ist der Rauschvektorsamen; <paramref name="c"/> ist <see cref="ChiffratLaenge"/> lang.</remarks>
    static void Verschluessle(
        ReadOnlySpan<byte> ek, ReadOnlySpan<byte> m, ReadOnlySpan<byte> r, Span<byte> c)
    {
        var rho = ek[(K * PolyBytes)..];           // Matrixsaat ρ am Ende von ek
        var s = new int[K * N];
        var e = new int[K * N];
        var u = new int[K * N];
        var mstrich = new int[N];
        var f = new int[N];
        byte zaehler;

        // t̂ aus ek
        for (int i = 0; i < K; i++)
        {
            // In this method s holds t̂.
            Dekodiere(ek.Slice(i * PolyBytes, PolyBytes), 12, Poly(s, i));
        }

        // Counters 0..2 give ŷ, 3..5 give e1 (one per row below) and 6 gives e2. These values must
        // not repeat.
        zaehler = 0;
        for (int i = 0; i < K; i++)
        {
            Rauschen(r, zaehler++, Poly(e, i));
        }

        for (int i = 0; i < K; i++)
        {
            Ntt(Poly(e, i));
        }

        // u = InverseNTT(Âᵀ∘ŷ) + e1; Zeile j zieht Â mit den Bytes (j, i).
        for (int j = 0; j < K; j++)
        {
            var uj = Poly(u, j);
            for (int i = 0; i < K; i++)
            {
                SampleNtt(rho, (byte)j, (byte)i, f);
                // f is scratch space: SampleNtt refills it for each matrix entry, and after the
                // row product Rauschen overwrites it with e1.
                MalPlus(f, Poly(e, i), uj);
            }

            // e1 is added in the normal domain, so the inverse transform has to come first.
            InverseNtt(uj);

            Rauschen(r, zaehler++, f);
            Addiere(f, uj);                          // u = InverseNTT(Âᵀ∘ŷ) + e1
        }

        // v = InverseNTT(t̂ᵀ∘ŷ) + e2
        for (int i = 0; i < K; i++)
        {
            MalPlus(Poly(s, i), Poly(e, i), mstrich);
        }

        InverseNtt(mstrich);

        Rauschen(r, zaehler, f);
        Addiere(f, mstrich);

        // Botschaftsbit auf ⌈q/2⌉ = 1665 heben
        for (int i = 0; i < N; i++)
        {
            int bit = (m[i >> 3] >> (i & 7)) & 1;
            // For example, a 1 bit turns coefficient 100 into 1765, while a 0 bit leaves it
            // unchanged.
            mstrich[i] = Reduziere(mstrich[i] + (bit * 1665));
        }

        for (int i = 0; i < K; i++)
        {
            var ui = Poly(u, i);
            Komprimiere(ui, Du);
            // ByteEncode_d yields 32·d bytes, which is 320 per u polynomial at d = 10. So c holds
            // 3·320 = 960 bytes of u and 128 bytes of v, 1088 in all.
            Kodiere(ui, Du, c.Slice(i * GeheimnisLaenge * Du, 320));
        }

        Komprimiere(mstrich, Dv);
        Kodiere(mstrich, Dv, c[(GeheimnisLaenge * K * Du)..]);

        Leere(e);
        Leere(u);
        Leere(f);
        Leere(mstrich);
    }

    /// <summary>Entschlüsselt die 32-Byte-Saat aus <paramref name="c"/> mit <paramref name="dkPke"/>.</summary>
    /// <remarks>Jedes Bit ist Compress_1(v − InverseNTT(ŝᵀ∘û)).</remarks>
    static void Entschluessle(ReadOnlySpan<byte> dkPke, ReadOnlySpan<byte> c, Span<byte> m)
    {
        var s = new int[K * N];
        var u = new int[K * N];
        var faktor = new int[N];
        var vgestrich = new int[N];

        for (int i = 0; i < K; i++)
        {
            Dekodiere(dkPke.Slice(i * PolyBytes, PolyBytes), 12, Poly(s, i));
            var ui = Poly(u, i);
            Dekodiere(c.Slice(i * GeheimnisLaenge * Du, 320), Du, ui);
            Dekomprimiere(ui, Du);
            Ntt(ui);
        }

        for (int i = 0; i < K; i++)
        {
            MalPlus(Poly(s, i), Poly(u, i), faktor);
        }

        InverseNtt(faktor);

        Dekodiere(c[(GeheimnisLaenge * (K * Du))..], Dv, vgestrich);
        Dekomprimiere(vgestrich, Dv);

        // Bits are ORed into m, so it must start zeroed.
        m.Clear();
        for (int i = 0; i < N; i++)
        {
            // This is Compress_1 of w = v − ŝᵀu mod q: (2w + 1664)·⌈2^36/q⌉ >> 36 rounds 2w/q, and
            // bit 0 of the result is the message bit. For example, w = 1665 gives 4994/3329 ≈ 1.5
            // → 1, w = 3000 gives 7664/3329 ≈ 2.3 → 2, whose bit 0 is 0, and w = 0 gives 0.
            int bit = (int)(((Reduziere(vgestrich[i] - faktor[i] + Q) << 1) + (Q >> 1))
                      * (long)Durch >>> 36) & 1;
            m[i >> 3] |= (byte)(bit << (i & 7));
        }

        Leere(s);
        Leere(u);
        Leere(faktor);
        Leere(vgestrich);
    }

    /// <summary>
    /// Prüft, dass alle 12-Bit-Koeffizienten von <c>t̂</c> in <c>ek</c> kleiner als q sind;
    /// je drei Bytes tragen zwei Koeffizienten.
    /// </summary>
    static bool ModulGeprueft(ReadOnlySpan<byte> ek)
    {
        for (int i = 0; i < K * PolyBytes; i += 3)
        {
            // Three bytes hold two little-endian 12-bit values: x takes b0 plus the low nibble of
            // b1, and y takes the high nibble of b1 plus b2. The 1152 bytes give 768 coefficients.
            int x = ek[i] | ((ek[i + 1] & 0x0F) << 8);
            int y = (ek[i + 1] >> 4) | (ek[i + 2] << 4);
            if (x >= Q || y >= Q)
            {
                return false;
            }
        }

        return true;
    }
}

/// <summary>Polynom-Arithmetik, Transporte und Hilfsroutinen von K-PKE.</summary>
public static partial class MlKem768
{
    /// <summary>CBD mit η = 2 aus 128 Byte SHAKE256(saat ∥ zaehler).</summary>
    static void Rauschen(ReadOnlySpan<byte> saat, byte zaehler, Span<int> f)
    {
        Span<byte> bytes = stackalloc byte[64 * 2];
        var prg = Keccak.Shake256();
        prg.Fuege(saat);
        byte z = zaehler;
        prg.Fuege(new ReadOnlySpan<byte>(in z));
        prg.Lies(bytes);
        prg.Leere();

        for (int i = 0; i < N; i++)
        {
            // Byte i/2 supplies two coefficients, low nibble first. Each is (b0 + b1) − (b2 + b3),
            // in [−2, 2], and adding Q keeps it nonnegative. For example, nibble 0b1100 gives −2 →
            // 3327.
            int acht = bytes[i >> 1] >> (4 * (i & 1));      // 4-Bit-Muster je Koeffizient
            int aFolge = (acht & 1) + ((acht >> 1) & 1);
            int bFolge = ((acht >> 2) & 1) + ((acht >> 3) & 1);
            f[i] = Reduziere(aFolge - bFolge + Q);
        }

        CryptographicOperations.ZeroMemory(bytes);
    }

    /// <summary>Algorithmus 9: NTT mit Koeffizienten in [0, q).</summary>
    static void Ntt(Span<int> f)
    {
        // Zetas[0] is never used. The seven layers, with 1, 2, ..., 64 blocks, consume
        // Zetas[1..127] in order.
        int k = 1;
        for (int l = 128; l >= 2; l >>= 1)
        {
            for (int start = 0; start < N; start += 2 * l)
            {
                int z = Zetas[k++];
                for (int j = start; j < start + l; j++)
                {
                    int t = Reduziere(z * f[j + l]);
                    // Adding Q keeps the difference nonnegative, which Reduziere requires.
                    f[j + l] = Reduziere(f[j] - t + Q);
                    f[j] = Reduziere(f[j] + t);
                }
            }
        }
    }

    /// <summary>
    /// Algorithmus 10: Inverse NTT, abschließend mit 128⁻¹ mod q multipliziert.
    /// </summary>
    static void InverseNtt(Span<int> f)
    {
        // This walks the same zetas in reverse, from 127 down to 1.
        int k = 127;
        for (int l = 2; l <= 128; l <<= 1)
        {
            for (int start = 0; start < N; start += 2 * l)
            {
                int z = Zetas[k--];
                for (int j = start; j < start + l; j++)
                {
                    int t = f[j];
                    f[j] = Reduziere(t + f[j + l]);
                    f[j + l] = Reduziere(z * (f[j + l] - t + Q));
                }
            }
        }

        for (int i = 0; i < N; i++)
        {
            // 128 · 3303 = 422784 = 127 · 3329 + 1.
            f[i] = Reduziere(f[i] * 3303);           // 3303 = 128^-1 mod q
        }
    }

    /// <summary>Algorithmen 11 und 12: NTT-Produkt aus BaseCaseMultiply, auf <paramref name="h"/> aufaddiert.</summary>
    static void MalPlus(ReadOnlySpan<int> f, ReadOnlySpan<int> g, Span<int> h)
    {
        for (int i = 0; i < 128; i++)
        {
            int a0 = f[2 * i], a1 = f[2 * i + 1];
            int b0 = g[2 * i], b1 = g[2 * i + 1];
            // The product is (a0 + a1X)(b0 + b1X) modulo X² − γ. With operands below q, the sum
            // stays below 2·3329² ≈ 2.2·10^7, inside int.
            int r0 = Reduziere((a0 * b0) + (Reduziere(a1 * b1) * Gammas[i]));
            int r1 = Reduziere((a0 * b1) + (a1 * b0));
            h[2 * i] = Reduziere(h[2 * i] + r0);
            h[2 * i + 1] = Reduziere(h[2 * i + 1] + r1);
        }
    }

    /// <summary>Addiert <paramref name="f"/> elementweise modulo q auf <paramref name="h"/>.</summary>
    static void Addiere(ReadOnlySpan<int> f, Span<int> h)
    {
        for (int i = 0; i < N; i++)
        {
            h[i] = Reduziere(h[i] + f[i]);
        }
    }

    /// <summary>Koeffizienten komprimieren: je Koeffizient <c>Compress_d(x) = ⌈(2^d/q)·x⌋ mod 2^d</c>.</summary>
    static void Komprimiere(Span<int> f, int d)
    {
        int maske = (1 << d) - 1;
        // For example, with d = 4 and x = 1665: ⌊(26640 + 1664)/3329⌋ = 8. At d = 10 the product
        // stays below 2^47, so the long multiplication cannot overflow.
        for (int i = 0; i < N; i++)
        {
            // (x·2^d + ⌊q/2⌋)·⌈2^36/q⌉ / 2^36 rundet x·2^d/q; die Maske reduziert mod 2^d.
            f[i] = (int)(((f[i] << d) + (Q >> 1)) * (long)Durch >>> 36) & maske;
        }
    }

    /// <summary>Koeffizienten dekomprimieren: je Koeffizient <c>Decompress_d(m) = ⌈(q/2^d)·m⌋</c>.</summary>
    static void Dekomprimiere(Span<int> f, int d)
    {
        for (int i = 0; i < N; i++)
        {
            // Adding 2^(d−1) before >> d rounds to the nearest value. For example, with d = 4 and
            // m = 8: (26632 + 8) >> 4 = 1665.
            f[i] = (f[i] * Q + (1 << (d - 1))) >> d;
        }
    }

    /// <summary>
    /// ByteEncode_d: packt je Koeffizient <c>d</c> Bit little-endian; bei <c>d = 12</c>
    /// entstehen 384 Byte.
    /// </summary>
    static void Kodiere(ReadOnlySpan<int> f, int d, Span<byte> ziel)
    {
        ulong puffer = 0;
        int bits = 0;
        int stelle = 0;
        for (int i = 0; i < N; i++)
        {
            // Inputs must already lie in [0, 2^d), because nothing is masked. Since bits is below
            // 8 before the OR, the shifted value fits in 19 bits.
            puffer |= (uint)f[i] << bits;
            bits += d;
            while (bits >= 8)
            {
                ziel[stelle++] = (byte)puffer;
                puffer >>= 8;
                bits -= 8;
            }
        }
    }

    /// <summary>Umkehrung von <see cref="Kodiere"/>; jeder <c>d</c>-Bit-Block wird gelesen.</summary>
    static void Dekodiere(ReadOnlySpan<byte> quelle, int d, Span<int> f)
    {
        ulong puffer = 0;
        int bits = 0;
        int stelle = 0;
        ulong maske = (1UL << d) - 1;
        for (int i = 0; i < N; i++)
        {
            while (bits < d)
            {
                puffer |= (ulong)quelle[stelle++] << bits;
                bits += 8;
            }

            int wert = (int)(puffer & maske);
            // Only 12-bit fields can reach q or more; 10- and 4-bit values stay below 1024.
            f[i] = d == 12 ? Reduziere(wert) : wert;   // bei d = 12 modulo q
            puffer >>= d;
            bits -= d;
        }
    }

    /// <summary>
    /// Barrett-Reduktion für nichtnegative Eingaben: <c>⌊a·1290167/2^32⌋</c> schätzt <c>⌊a/q⌋</c>;
    /// das bedingte Addieren von q über die Vorzeichenmaske bringt das Ergebnis
    /// ohne Verzweigung nach <c>[0, q)</c>.
    /// </summary>
    internal static int Reduziere(int a)
    {
        // The shift count is GeheimnisLaenge, which is 32. With 1290167 = ⌊2^32/q⌋, the estimate
        // for 0 ≤ a < 2^31 is ⌊a/q⌋ or one less. Subtracting one more Q then leaves t in [−q, q).
        // For example, a = 3329 estimates 0, giving t = 0.
        int t = a - (int)((uint)a * 1290167UL >> GeheimnisLaenge) * Q - Q;
        return t + (t >> 31 & Q);
    }

    /// <summary>Sicht auf Polynom <paramref name="i"/> eines Vektors aus je 256 Koeffizienten.</summary>
    static Span<int> Poly(int[] vektor, int i) => vektor.AsSpan(i * N, N);

    /// <summary>Löscht die Werte aus dem Speicher.</summary>
    static void Leere(int[] werte) =>
        CryptographicOperations.ZeroMemory(
            System.Runtime.InteropServices.MemoryMarshal.AsBytes(werte.AsSpan()));

    /// <summary>
    /// Potenzen von ζ = 17 in Bitumkehr-Reihenfolge: <c>17^BitRev7(i) mod q</c> für die NTT,
    /// bzw. <c>17^(2·BitRev7(i)+1) mod q</c> für BaseCaseMultiply.
    /// </summary>
    static int[] BerechneZetas(bool gamma)
    {
        var werte = new int[128];
        for (int i = 0; i < 128; i++)
        {
            int reversal = 0;
            for (int j = 0; j < 7; j++)
            {
                // This is a 7-bit reversal, so for example i = 1 gives 64.
                reversal |= ((i >> j) & 1) << (6 - j);
            }

            int exponent = gamma ? (2 * reversal) + 1 : reversal;
            int ergebnis = 1;
            // The exponent reaches at most 255 for gamma (2·127 + 1). Each step stays below
            // 3329·17, well inside int.
            for (int j = 0; j < exponent; j++)
            {
                ergebnis = ergebnis * 17 % Q;
            }

            werte[i] = ergebnis;
        }

        return werte;
    }

    static readonly int[] Zetas = BerechneZetas(gamma: false);
    static readonly int[] Gammas = BerechneZetas(gamma: true);
}
