/*
 * Runs one side of a CPace-style password-authenticated exchange on Curve25519. A generator is
 * derived from a length-prefixed transcript of a domain string, the password, zero padding, the
 * channel id and the session id. The transcript is hashed with SHA-512 and the hash is mapped to a
 * curve point. The party's secret scalar times that generator becomes the public Nachricht. Starte
 * draws the scalar at random and Create takes one from the caller; both run the same constructor.
 * Dispose wipes the scalar, and the static helpers build the length-prefixed encodings.
 */
using System;
using System.Security.Cryptography;
using Curve25519Field;

namespace AlnoTo.Krypto;

public sealed class CPace : IDisposable
{
    public const int NachrichtLaenge = 32;
    public const int IskLaenge = 64;

    const int HashBlockLaenge = 128;

    static ReadOnlySpan<byte> Dsi() => "CPace255"u8;
    static ReadOnlySpan<byte> IskDsi() => "CPace255_ISK"u8;

    /// <summary>
    /// Holds a copy of the caller's scalar; Dispose is the only place that clears it.
    /// </summary>
    readonly byte[] geheimerSkalar = new byte[32];
    readonly byte[] nachricht = new byte[32];
    readonly byte[] sitzungKennung;
    readonly byte[] zusatzDaten;

    CPace(
        ReadOnlySpan<byte> kennwortGeheimnis,
        ReadOnlySpan<byte> kanalKennung,
        ReadOnlySpan<byte> sitzung,
        ReadOnlySpan<byte> zusatz,
        ReadOnlySpan<byte> skalar)
    {
        skalar.CopyTo(geheimerSkalar);
        // Session id and additional data are kept as copies, so later changes to the caller's
        // buffers do not reach them.
        sitzungKennung = sitzung.ToArray();
        zusatzDaten = zusatz.ToArray();

        Span<byte> generator = stackalloc byte[NachrichtLaenge];
        DeriveGenerator(kennwortGeheimnis, kanalKennung, sitzung, generator);
        // Nachricht = scalar · generator; the generator is wiped once the message exists.
        X25519.Skalarmultiplikation(geheimerSkalar, generator, nachricht);
        CryptographicOperations.ZeroMemory(generator);
    }

    public ReadOnlySpan<byte> Nachricht => nachricht;

    public static CPace Starte(
        ReadOnlySpan<byte> kennwortGeheimnis,
        ReadOnlySpan<byte> kanalKennung,
        ReadOnlySpan<byte> sitzung,
        ReadOnlySpan<byte> zusatz)
    {
        Span<byte> skalar = stackalloc byte[NachrichtLaenge];
        // Each call draws a fresh 32-byte scalar from the cryptographic random generator. Two
        // Starte calls with identical inputs therefore send different messages.
        RandomNumberGenerator.Fill(skalar);
        var ergebnis = new CPace(kennwortGeheimnis, kanalKennung, sitzung, zusatz, skalar);
        CryptographicOperations.ZeroMemory(skalar);
        return ergebnis;
    }

    internal static CPace Create(
        ReadOnlySpan<byte> kennwortGeheimnis,
        ReadOnlySpan<byte> kanalKennung,
        ReadOnlySpan<byte> sitzung,
        ReadOnlySpan<byte> zusatz,
        ReadOnlySpan<byte> skalar)
        => new(kennwortGeheimnis, kanalKennung, sitzung, zusatz, skalar);

    public void Dispose() => CryptographicOperations.ZeroMemory(geheimerSkalar);

    internal static void DeriveGenerator(
        ReadOnlySpan<byte> kennwortGeheimnis,
        ReadOnlySpan<byte> kanalKennung,
        ReadOnlySpan<byte> sitzung,
        Span<byte> ziel)
    {
        var transkript = BuildTranscript(kennwortGeheimnis, kanalKennung, sitzung);
        Span<byte> hash = stackalloc byte[IskLaenge];
        SHA512.HashData(transkript, hash);
        ref var letztes = ref hash[31];
        // Clearing bit 7 of byte 31 keeps the 32-byte input below 2^255 (0xFF becomes 0x7F). Only
        // the first 32 of the 64 hash bytes are used.
        letztes = (byte)(letztes & 0x7F);
        // This call maps the 32 bytes to a curve x-coordinate; the result is not a scalar product.
        X25519Ladder.Multiply(hash[..NachrichtLaenge], ziel);
        CryptographicOperations.ZeroMemory(hash);
        CryptographicOperations.ZeroMemory(transkript);
    }

    internal static byte[] BuildTranscript(
        ReadOnlySpan<byte> kennwortGeheimnis,
        ReadOnlySpan<byte> kanalKennung,
        ReadOnlySpan<byte> sitzung)
    {
        // Pads so that the first three fields fill exactly one 128-byte SHA-512 block. With a
        // 16-byte password there are 127 − 1 − 16 − 1 − 8 = 101 zero bytes, and 9 + 17 + (1 + 101)
        // = 128. A password long enough to make the sum negative gets no padding and only a
        // one-byte zero prefix.
        var fuellung = Math.Max(0, 127 - PraefixLaenge(kennwortGeheimnis.Length) - kennwortGeheimnis.Length - PraefixLaenge(Dsi().Length) - Dsi().Length);
        var kennwort = kennwortGeheimnis.ToArray();
        var ergebnis = LengthPrefixAll(new[] { Dsi().ToArray(), kennwort, new byte[fuellung], kanalKennung.ToArray(), sitzung.ToArray() });
        // Only the temporary copy is wiped here; the returned transcript still holds the password
        // until DeriveGenerator clears it after hashing.
        CryptographicOperations.ZeroMemory(kennwort);
        return ergebnis;
    }

    internal static void ScalarMultiply(
        ReadOnlySpan<byte> skalar,
        ReadOnlySpan<byte> punkt,
        Span<byte> ziel)
        => X25519.Skalarmultiplikation(skalar, punkt, ziel);

    /// <summary>
    /// Each pair is length-prefixed as one unit, and the two encodings are joined left then right.
    /// </summary>
    internal static byte[] ConcatenatePairs(
        ReadOnlySpan<byte> links1,
        ReadOnlySpan<byte> links2,
        ReadOnlySpan<byte> rechts1,
        ReadOnlySpan<byte> rechts2)
        => Verbinde(LengthPrefixAll(new[] { links1.ToArray(), links2.ToArray() }), LengthPrefixAll(new[] { rechts1.ToArray(), rechts2.ToArray() }));

    /// <summary>
    /// Writes each part as a base-128 length followed by its bytes. The low 7 bits go first, and
    /// the high bit marks that more length bytes follow. A 300-byte part gets 0xAC 0x02 (44 | 0x80,
    /// then 2); an empty part gets a single 0x00.
    /// </summary>
    internal static byte[] LengthPrefixAll(byte[][] teile)
    {
        // The first pass sizes the array with PraefixLaenge, and the second writes into it. Both
        // passes must count the same number of prefix bytes, or the copy overruns.
        var gesamt = 0;
        foreach (var teil in teile)
            gesamt += PraefixLaenge(teil.Length) + teil.Length;

        var ergebnis = new byte[gesamt];
        var position = 0;
        foreach (var teil in teile)
        {
            var laenge = teil.Length;
            do
            {
                var siebenBits = laenge & 0x7F;
                laenge >>= 7;
                ergebnis[position++] = (byte)(laenge == 0 ? siebenBits : siebenBits | 0x80);
            } while (laenge != 0);

            teil.CopyTo(ergebnis, position);
            position += teil.Length;
        }

        return ergebnis;
    }

    /// <summary>
    /// Counts 7-bit groups: lengths up to 127 need 1 byte, 128 needs 2, and 16384 needs 3.
    /// </summary>
    static int PraefixLaenge(int laenge)
    {
        var anzahl = 1;
        while (laenge >= 128)
        {
            laenge >>= 7;
            anzahl++;
        }

        return anzahl;
    }

    static byte[] Verbinde(byte[] links, byte[] rechts)
    {
        var ergebnis = new byte[links.Length + rechts.Length];
        links.CopyTo(ergebnis, 0);
        rechts.CopyTo(ergebnis, links.Length);
        return ergebnis;
    }
}
