using System;
using System.Security.Cryptography;

namespace AlnoTo.Krypto;

/// <summary>
/// ChaCha20 + Poly1305 als AEAD (RFC 8439, Abschnitt 2.8). Der Schlüsselstrom kommt aus
/// ChaCha20, das Tag aus Poly1305.
/// </summary>
public static class ChaCha20Poly1305Ietf
{
    /// <summary>256-Bit-Schlüssel; eine Verletzung ist ein Programmfehler.</summary>
    public const int SchluesselLaenge = 32;

    /// <summary>96-Bit-Nonce der IETF-Variante in Bytes.</summary>
    public const int NonceLaenge = 12;

    /// <summary>Länge des Tags in Bytes.</summary>
    public const int TagLaenge = 16;

    /// <summary>
    /// Verschlüsselt <paramref name="klartext"/> und schreibt Chiffrat und Tag
    /// (RFC 8439, Abschnitt 2.8.1).
    /// </summary>
    public static void Verschluessele(
        ReadOnlySpan<byte> schluessel, ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> klartext, ReadOnlySpan<byte> zusatz,
        Span<byte> chiffrat, Span<byte> tag)
    {
        PruefeLaengen(schluessel, nonce, klartext.Length, chiffrat.Length, tag.Length);
        // The counter starts at 1 because block 0 is reserved for the Poly1305 key in BerechneTag.
        ChaCha20.Verschluessele(schluessel, nonce, 1, klartext, chiffrat);
        // The tag covers the ciphertext, so encryption must run first.
        BerechneTag(schluessel, nonce, chiffrat, zusatz, tag);
    }

    /// <summary>
    /// Prüft das Tag und entschlüsselt erst danach; bei Abweichung wird nichts geliefert
    /// (<paramref name="klartext"/> geleert) und <c>false</c> gemeldet.
    /// </summary>
    public static bool TryEntschluessele(
        ReadOnlySpan<byte> schluessel, ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> chiffrat, ReadOnlySpan<byte> zusatz, ReadOnlySpan<byte> tag,
        Span<byte> klartext)
    {
        PruefeLaengen(schluessel, nonce, chiffrat.Length, klartext.Length, tag.Length);

        Span<byte> erwartet = stackalloc byte[TagLaenge];
        BerechneTag(schluessel, nonce, chiffrat, zusatz, erwartet);
        // FixedTimeEquals takes the same time wherever the bytes differ, so the check does not
        // reveal how much of the tag matched.
        if (!CryptographicOperations.FixedTimeEquals(erwartet, tag))
        {
            // If klartext and chiffrat share memory, this also wipes the ciphertext.
            klartext.Clear();
            return false;                      // Tag stimmt nicht -> nichts liefern
        }

        // Decryption runs only after the tag matches, so tampered data never yields plaintext.
        ChaCha20.Verschluessele(schluessel, nonce, 1, chiffrat, klartext);
        return true;
    }

    /// <summary>Die Tag-Rechnung (RFC 8439, Abschnitt 2.8).</summary>
    private static void BerechneTag(
        ReadOnlySpan<byte> schluessel, ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> chiffrat, ReadOnlySpan<byte> zusatz, Span<byte> tag)
    {
        Span<byte> block = stackalloc byte[64];
        ChaCha20.Block(schluessel, 0, nonce, block);   // Block 0: der Poly1305-Schlüssel (RFC 8439)
        // Only the first 32 bytes of block 0 form the one-time key; the other 32 are wiped with
        // the block.
        Span<byte> probe = block[..32];

        var messer = new Poly1305.Zustand(probe);
        messer.Bloecke(zusatz);                           // Zusatzdaten
        messer.Bloecke(chiffrat);                         // das Chiffrat

        Span<byte> laengen = stackalloc byte[16];
        // Both lengths are written as 64-bit little-endian. For example, 12 bytes of associated
        // data and 114 bytes of ciphertext give 0C 00 00 00 00 00 00 00 72 00 00 00 00 00 00 00.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(laengen, (ulong)zusatz.Length);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(laengen[8..], (ulong)chiffrat.Length);
        messer.Bloecke(laengen);

        messer.Beende(probe, tag);
        CryptographicOperations.ZeroMemory(block);
    }

    private static void PruefeLaengen(
        ReadOnlySpan<byte> schluessel, ReadOnlySpan<byte> nonce, int eingabe, int ausgabe, int tag)
    {
        if (schluessel.Length != SchluesselLaenge || nonce.Length != NonceLaenge
            || eingabe != ausgabe || tag != TagLaenge)
            throw new ArgumentException(
                "ChaCha20-Poly1305 erwartet 32 Bytes Schlüssel, 12 Bytes Nonce, "
                + "gleich lange Ein- und Ausgabe und 16 Bytes Tag.");
    }
}
