namespace AlnoTo.Krypto;

using System;

/// <summary>Matrix-Ziehung von K-PKE.</summary>
public static partial class MlKem768
{
    /// <summary>
    /// Algorithmus 7 (SampleNTT): zieht einen Eintrag von <c>Â</c> im NTT-Bereich aus
    /// SHAKE128(ρ ∥ <paramref name="erstes"/> ∥ <paramref name="zweites"/>).
    /// </summary>
    static void SampleNtt(ReadOnlySpan<byte> rho, byte erstes, byte zweites, Span<int> f)
    {
        Span<byte> saat = stackalloc byte[GeheimnisLaenge + 2];
        rho[..GeheimnisLaenge].CopyTo(saat);
        saat[GeheimnisLaenge] = erstes;
        saat[GeheimnisLaenge + 1] = zweites;
        var xof = Keccak.Shake128();
        xof.Fuege(saat);

        Span<byte> c = stackalloc byte[3];
        int j = 0;
        while (j < N)
        {
            // Three bytes give two 12-bit candidates; a candidate of q or more is rejected.
            xof.Lies(c);
            int d1 = c[0] | ((c[1] & 0x0F) << 8);
            int d2 = (c[1] >> 4) | (c[2] << 4);
            if (d1 < Q)
            {
                f[j++] = d1;
            }

            if (d2 < Q && j < N)
            {
                f[j++] = d2;
            }
        }

        xof.Leere();
    }
}
