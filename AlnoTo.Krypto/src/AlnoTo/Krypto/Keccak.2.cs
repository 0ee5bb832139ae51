namespace AlnoTo.Krypto;

using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

/// <summary>
/// Keccak-f[1600] mit den Schwammfunktionen aus FIPS 202:
/// SHA3-256, SHA3-512, SHAKE128 und SHAKE256.
/// </summary>
/// <remarks>
/// Eigene Umsetzung der Permutation mit inkrementellem Saugen, SHAKE-Ausgabe beliebiger Länge
/// und löschbarem Zustand [<see cref="Leere"/>]. Zustand ist enthalten, also nicht nebenläufig
/// benutzen.
/// </remarks>
public sealed class Keccak
{
    /// <summary>Anzahl der Rundendurchläufe in Keccak-f[1600].</summary>
    const int Runden = 24;

    static readonly ulong[] Rundenkonstanten = BerechneRundenkonstanten();
    static readonly int[] Drehweiten = BerechneDrehweiten();

    /// <summary>
    /// Lanes are indexed x + 5·y, and each lane holds 8 state bytes read little-endian.
    /// </summary>
    readonly ulong[] _zustand = new ulong[25];
    /// <summary>
    /// The length is the rate: 136 = 200 − 2·32, 72 = 200 − 2·64 and 168 = 200 − 2·16. All three
    /// are multiples of 8, which Sauge and Presse rely on.
    /// </summary>
    readonly byte[] _block;
    readonly byte _anhang;
    /// <summary>
    /// While absorbing, this counts the buffered input bytes and stays below the rate. While
    /// squeezing, it counts the bytes of _block already handed out.
    /// </summary>
    int _stelle;
    bool _gibtAus;

    Keccak(int rate, byte anhang)
    {
        _block = new byte[rate];
        _anhang = anhang;
    }

    /// <summary>SHA3-256 (Domänenfaktor 0x06, Rate 136).</summary>
    public static Keccak Sha3x256() => new(rate: 136, anhang: 0x06);

    /// <summary>SHA3-512 (Domänenfaktor 0x06, Rate 72); für G.</summary>
    public static Keccak Sha3x512() => new(rate: 72, anhang: 0x06);

    /// <summary>SHAKE128 (Domänenfaktor 0x1F, Rate 168); für XOF im Matrix-Sampling.</summary>
    public static Keccak Shake128() => new(rate: 168, anhang: 0x1F);

    /// <summary>SHAKE256 (Domänenfaktor 0x1F, Rate 136); für J und PRF.</summary>
    public static Keccak Shake256() => new(rate: 136, anhang: 0x1F);

    /// <summary>SHA3-256 einer Eingabe in ein 32 Byte langes Ziel.</summary>
    public static void Sha3x256(ReadOnlySpan<byte> eingabe, Span<byte> ziel)
    {
        AmStueck(Sha3x256(), eingabe, ziel, 32);
    }

    /// <summary>SHA3-512 einer Eingabe in ein 64 Byte langes Ziel.</summary>
    public static void Sha3x512(ReadOnlySpan<byte> eingabe, Span<byte> ziel)
    {
        AmStueck(Sha3x512(), eingabe, ziel, 64);
    }

    /// <summary>SHAKE128 einer Eingabe mit Ausgabe der Länge von <paramref name="ziel"/>.</summary>
    public static void Shake128(ReadOnlySpan<byte> eingabe, Span<byte> ziel)
    {
        AmStueck(Shake128(), eingabe, ziel, ziel.Length);
    }

    /// <summary>SHAKE256 einer Eingabe mit Ausgabe der Länge von <paramref name="ziel"/>.</summary>
    public static void Shake256(ReadOnlySpan<byte> eingabe, Span<byte> ziel)
    {
        AmStueck(Shake256(), eingabe, ziel, ziel.Length);
    }

    /* ----------------------------- Schwammschicht -------------------------- */

    /// <summary>
    /// Saugt Eingabe auf. Erlaubt, bis die erste Ausgabe gepresst wurde.
    /// </summary>
    public void Fuege(ReadOnlySpan<byte> daten)
    {
        // More input after squeezing would have to change bytes already emitted, so absorption
        // stays closed.
        if (_gibtAus)
        {
            throw new InvalidOperationException(
                "Nach der ersten Ausgabe nimmt der Schwamm nichts mehr auf.");
        }

        while (!daten.IsEmpty)
        {
            var teil = Math.Min(daten.Length, _block.Length - _stelle);
            daten[..teil].CopyTo(_block.AsSpan(_stelle));
            _stelle += teil;
            daten = daten[teil..];

            // A full block is absorbed at once, so _stelle is never equal to the rate when Lies
            // pads.
            if (_stelle == _block.Length)
            {
                Sauge();
                _stelle = 0;
            }
        }
    }

    /// <summary>
    /// Presst beliebig viele Bytes aus dem Schwamm; der erste Aufruf schließt
    /// die Saugphase ab. Aufeinanderfolgende Aufrufe ergeben den Gesamtstrom.
    /// </summary>
    public void Lies(Span<byte> ziel)
    {
        if (!_gibtAus)
        {
            // Rest des Eingabeblocks mit dem Anhang und der Endemarke füllen.
            _block.AsSpan(_stelle).Clear();
            // _stelle is at most rate − 1, so both markers fit. At rate − 1 they share the last
            // byte, giving 0x06 ^ 0x80 = 0x86.
            _block[_stelle] ^= _anhang;
            _block[^1] ^= 0x80;
            Sauge();
            Presse();
            _gibtAus = true;
        }

        while (!ziel.IsEmpty)
        {
            // Once every byte of a block has been handed out, the state is permuted again to give
            // the next rate bytes.
            if (_stelle == _block.Length)
            {
                Permutation(_zustand);
                Presse();
            }

            var teil = Math.Min(ziel.Length, _block.Length - _stelle);
            _block.AsSpan(_stelle, teil).CopyTo(ziel);
            _stelle += teil;
            ziel = ziel[teil..];
        }
    }

    /// <summary>Löscht Zustand und Block.</summary>
    public void Leere()
    {
        CryptographicOperations.ZeroMemory(
            System.Runtime.InteropServices.MemoryMarshal.AsBytes(_zustand.AsSpan()));
        CryptographicOperations.ZeroMemory(_block);
    }

    /* --------------------------- Permutation ------------------------------- */

    /// <summary>Keccak-f[1600]: 24 Runden aus θ, ρ, π, χ und ι.</summary>
    internal static void Permutation(Span<ulong> a)
    {
        Span<ulong> spalten = stackalloc ulong[5];
        Span<ulong> korb = stackalloc ulong[25];

        for (int runde = 0; runde < Runden; runde++)
        {
            // θ
            for (int i = 0; i < 5; i++)
            {
                spalten[i] = a[i] ^ a[i + 5] ^ a[i + 10] ^ a[i + 15] ^ a[i + 20];
            }

            for (int i = 0; i < 5; i++)
            {
                // D[x] = C[x−1] ^ rot(C[x+1], 1). Using +4 mod 5 keeps the index nonnegative.
                var t = spalten[(i + 4) % 5] ^ BitOperations.RotateLeft(spalten[(i + 1) % 5], 1);
                for (int j = 0; j < 25; j += 5)
                {
                    a[i + j] ^= t;
                }
            }

            // ρ und π.
            for (int i = 0; i < 5; i++)
            {
                for (int j = 0; j < 5; j++)
                {
                    // Lane (x, y) = (i, j) is rotated by its offset and moved to (y, 2x + 3y mod
                    // 5).
                    korb[j + (5 * ((2 * i + (3 * j)) % 5))] =
                        BitOperations.RotateLeft(a[i + (5 * j)], Drehweiten[i + (5 * j)]);
                }
            }

            // χ
            for (int j = 0; j < 25; j += 5)
            {
                for (int i = 0; i < 5; i++)
                {
                    // This reads only korb, so lanes of a can be overwritten in place.
                    a[i + j] = korb[i + j] ^ (~korb[((i + 1) % 5) + j] & korb[((i + 2) % 5) + j]);
                }
            }

            // ι
            a[0] ^= Rundenkonstanten[runde];
        }
    }

    /* ---------------------------- innere Helfer ---------------------------- */

    static void AmStueck(Keccak schwamm, ReadOnlySpan<byte> eingabe, Span<byte> ziel, int laenge)
    {
        // SHA3 fixes the output length. The SHAKE callers pass ziel.Length, so for them the check
        // always passes.
        ArgumentOutOfRangeException.ThrowIfNotEqual(ziel.Length, laenge, nameof(ziel.Length));
        schwamm.Fuege(eingabe);
        schwamm.Lies(ziel);
        schwamm.Leere();
    }

    void Sauge()
    {
        for (int i = 0; i < _block.Length / 8; i++)
        {
            _zustand[i] ^= BinaryPrimitives.ReadUInt64LittleEndian(_block.AsSpan(8 * i));
        }

        // Only rate/8 lanes (17, 9 or 21) take input. The remaining capacity lanes change only
        // through the permutation.
        Permutation(_zustand);
    }

    void Presse()
    {
        for (int i = 0; i < _block.Length / 8; i++)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(_block.AsSpan(8 * i), _zustand[i]);
        }

        _stelle = 0;
    }

    /* Die ι-Konstanten entstehen aus einem LFSR über Polynom 0x71; je Runde steuern
       sieben Folgestellen die Bits 2^j - 1. Die Drehweiten folgen dem (x, y)-Umlauf. */

    static ulong[] BerechneRundenkonstanten()
    {
        ulong[] konstanten = new ulong[Runden];
        int lfsr = 1;
        for (int i = 0; i < 7 * Runden; i++)
        {
            if ((lfsr & 1) != 0)
            {
                // Step i sets bit 2^(i mod 7) − 1 of round i / 7, so only positions 0, 1, 3, 7,
                // 15, 31 and 63 can be set. Because lfsr starts at 1, round 0 has bit 0 set.
                konstanten[i / 7] |= 1UL << ((1 << (i % 7)) - 1);
            }

            // This shifts left and, if bit 7 was set, feeds back 0x71. The mask keeps lfsr at 8
            // bits.
            lfsr = ((lfsr << 1) ^ ((lfsr >> 7) * 0x71)) & 0xFF;
        }

        return konstanten;
    }

    static int[] BerechneDrehweiten()
    {
        int[] weiten = new int[25];
        // The 24 steps from (1, 0) visit every lane except (0, 0), whose offset stays 0. For
        // example, t = 0 gives lane 1 offset 1, then (0, 2) gives lane 10 offset 3.
        int x = 1, y = 0;
        for (int t = 0; t < Runden; t++)
        {
            weiten[x + (5 * y)] = ((t + 1) * (t + 2) / 2) % 64;
            (x, y) = (y, ((2 * x) + (3 * y)) % 5);
        }

        return weiten;
    }
}
