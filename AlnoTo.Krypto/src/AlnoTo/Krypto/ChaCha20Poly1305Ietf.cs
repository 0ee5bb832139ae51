/*
 * Provides authenticated encryption with the RFC 8439 ChaCha20-Poly1305 construction, built on
 * ChaCha20. Keystream block 0 under the given key and nonce supplies the one-time Poly1305 key,
 * and data is XORed from block 1 on. The tag covers the associated data, the ciphertext and their
 * two lengths. Encryption XORs first and then tags the ciphertext; decryption recomputes the tag
 * from the ciphertext and decrypts only after a fixed-time comparison succeeds.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace AlnoTo.Krypto;

/// <summary>
/// ChaCha20-Poly1305 im IETF-Verfahren nach RFC 8439.
/// </summary>
/// <remarks>
/// Beim Entschlüsseln wird das erwartete Tag in konstanter Zeit verglichen,
/// bevor Klartext freigegeben wird.
/// </remarks>
public static class ChaCha20Poly1305Ietf
{
  /// <summary>
  /// Schlüssellänge der ChaCha20-Teil-AEAD-Konstruktion.
  /// </summary>
  public const int SchluesselLaenge = ChaCha20.SchluesselLaenge;

  /// <summary>
  /// Nonce-Länge im standardisierten ChaCha20-Poly1305-Format.
  /// </summary>
  public const int NonceLaenge = ChaCha20.NonceLaenge;

  /// <summary>
  /// Authentifizierungs-Tag-Länge in Bytes.
  /// </summary>
  public const int TagLaenge = 16;

  /// <summary>
  /// Verschlüsselt Klartext und erzeugt ein 16-Byte-Poly1305-Tag.
  /// </summary>
  public static void Verschluessele(
      ReadOnlySpan<byte> schluessel,
      ReadOnlySpan<byte> nonce,
      ReadOnlySpan<byte> klartext,
      ReadOnlySpan<byte> zusatz,
      Span<byte> chiffrat,
      Span<byte> tag)
  {
    // Encryption must come before tagging, because the tag is computed over chiffrat as written by
    // the XOR step.
    PruefeEingabe(schluessel, nonce, klartext.Length, chiffrat.Length, tag.Length);
    // The counter starts at 1 because block 0 supplies the Poly1305 key.
    ChaCha20.Verschluessele(schluessel, nonce, startZaehler: 1, klartext, chiffrat);
    VerschluesseleUND128Haermet(schluessel, nonce, chiffrat, zusatz, tag);
  }

  /// <summary>
  /// Authentifiziert das Tag konstant, bevor Klartext entschlüsselt wird.
  /// </summary>
  public static bool TryEntschluessele(
      ReadOnlySpan<byte> schluessel,
      ReadOnlySpan<byte> nonce,
      ReadOnlySpan<byte> chiffrat,
      ReadOnlySpan<byte> zusatz,
      ReadOnlySpan<byte> tag,
      Span<byte> klartext)
  {
    PruefeEingabe(schluessel, nonce, chiffrat.Length, klartext.Length, tag.Length);

    // The tag is recomputed from the received ciphertext, so no plaintext is produced before
    // authentication.
    Span<byte> erwarteterTag = stackalloc byte[TagLaenge];
    VerschluesseleUND128Haermet(schluessel, nonce, chiffrat, zusatz, erwarteterTag);
    // FixedTimeEquals takes time independent of where the tags differ. On a mismatch klartext is
    // zeroed and false is returned, so the caller never receives unauthenticated data.
    if (!CryptographicOperations.FixedTimeEquals(erwarteterTag, tag))
    {
      klartext.Clear();
      return false;
    }

    ChaCha20.Verschluessele(schluessel, nonce, startZaehler: 1, chiffrat, klartext);
    return true;
  }

  private static void VerschluesseleUND128Haermet(
      ReadOnlySpan<byte> schluessel,
      ReadOnlySpan<byte> nonce,
      ReadOnlySpan<byte> chiffrat,
      ReadOnlySpan<byte> zusatz,
      Span<byte> tag)
  {
    // Only the first 32 bytes of block 0 form the Poly1305 key; the other 32 are unused, and the
    // whole block is wiped at the end.
    Span<byte> erster = stackalloc byte[64];
    ChaCha20.Block(schluessel, zaehler: 0, nonce, erster);
    Span<byte> polySchluessel = erster[..SchluesselLaenge];

    var poly = new Poly1305.Poly1305State(polySchluessel);
    poly.AbsorbBlocks(zusatz);
    poly.AbsorbBlocks(chiffrat);

    // The final 16-byte block holds the associated-data length, then the ciphertext length, each
    // as a 64-bit little-endian byte count. For example, 5 bytes of zusatz and 40 of chiffrat give
    // 05 00… followed by 28 00….
    Span<byte> laengen = stackalloc byte[TagLaenge];
    BinaryPrimitives.WriteUInt64LittleEndian(laengen, (ulong)zusatz.Length);
    BinaryPrimitives.WriteUInt64LittleEndian(laengen[8..], (ulong)chiffrat.Length);
    poly.AbsorbBlocks(laengen);
    poly.Finish(polySchluessel, tag);

    CryptographicOperations.ZeroMemory(erster);
  }

  private static void PruefeEingabe(
      ReadOnlySpan<byte> schluessel,
      ReadOnlySpan<byte> nonce,
      int eingabeLaenge,
      int ausgabeLaenge,
      int tagLaenge)
  {
    // Any mismatch, including input and output lengths that differ, throws the same
    // ArgumentException before any work is done.
    if (schluessel.Length != SchluesselLaenge
        || nonce.Length != NonceLaenge
        || eingabeLaenge != ausgabeLaenge
        || tagLaenge != TagLaenge)
    {
      throw new ArgumentException("ChaCha20-Poly1305-IETF erwartet 32 Byte Schlüssel, 12 Byte Nonce und 16 Byte Tag.");
    }
  }
}
