/*
 * Seals and opens packets in the OpenSSH ChaCha20-Poly1305 style. The first four bytes, which hold
 * the packet length, are enciphered under one ChaCha20 state and the rest under a second. A
 * 16-byte Poly1305 tag covers the whole enciphered packet. Both states are set once from the two
 * halves of the 64-byte key and shared by every call, and each call passes in the packet sequence
 * number. The Poly1305 key comes from the payload state's first keystream block, so payload
 * encryption starts at the next block. Opening checks the tag before deciphering anything.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace AlnoTo.Krypto;

public sealed class ChaCha20Poly1305OpenSsh : IDisposable
{
    public const int SchluesselLaenge = 64;
    public const int TagLaenge = 16;
    public const int LaengenFeld = 4;

    /// <summary>
    /// Keyed from the second key half and used only for the four-byte length field.
    /// </summary>
    readonly uint[] laengenZustand = new uint[8];
    /// <summary>
    /// Keyed from the first key half; it covers the payload and also yields each packet's Poly1305
    /// key.
    /// </summary>
    readonly uint[] nutzlastZustand = new uint[8];

    public ChaCha20Poly1305OpenSsh(ReadOnlySpan<byte> schluessel)
    {
        if (schluessel.Length != SchluesselLaenge)
            throw new ArgumentException("OpenSSH verlangt einen 64-Byte-Schlüssel.", nameof(schluessel));

        ChaCha20.Versorge(schluessel[..32], nutzlastZustand);
        ChaCha20.Versorge(schluessel[32..], laengenZustand);
    }

    public void Verschluessele(uint sequenz, ReadOnlySpan<byte> klar, Span<byte> ziel)
    {
        // ziel must hold the ciphertext followed by exactly one tag: a 100-byte packet needs a
        // 116-byte target.
        if (klar.Length < LaengenFeld || ziel.Length != klar.Length + TagLaenge)
            throw new ArgumentException("Paketlänge ungültig.", StringTables.StringTable.GetString19());

        Span<byte> verschluesselt = ziel[..klar.Length];
        ChaCha20.PrepareStateAndEncrypt(laengenZustand, sequenz, 0, klar[..LaengenFeld], verschluesselt[..LaengenFeld]);
        ChaCha20.PrepareStateAndEncrypt(nutzlastZustand, sequenz, 1, klar[LaengenFeld..], verschluesselt[LaengenFeld..]);

        Span<byte> polySchluessel = stackalloc byte[SchluesselLaenge];
        PolySchluessel(sequenz, polySchluessel);
        // The tag covers the enciphered bytes, length field included, so it can only be computed
        // after both encryptions.
        Poly1305.Berechne(polySchluessel[..32], verschluesselt, ziel[klar.Length..]);
        CryptographicOperations.ZeroMemory(polySchluessel);
    }

    public uint EntschluesseleLaenge(uint sequenz, ReadOnlySpan<byte> verschluesselteLaenge)
    {
        Span<byte> nutzlast = stackalloc byte[LaengenFeld];
        // Only the length field is deciphered, leaving payload and tag untouched; the big-endian
        // result is not range-checked, and an input shorter than four bytes makes the slice throw.
        ChaCha20.PrepareStateAndEncrypt(laengenZustand, sequenz, 0, verschluesselteLaenge[..LaengenFeld], nutzlast);
        return BinaryPrimitives.ReadUInt32BigEndian(nutzlast);
    }

    public void VerschluesseleAnOrt(uint sequenz, Span<byte> paket, Span<byte> tag)
    {
        if (paket.Length < LaengenFeld || tag.Length != TagLaenge)
            throw new ArgumentException("Paketlänge ungültig.", StringTables.StringTable.GetString30());

        // Works in place, and the tag goes to a separate span rather than after the packet.
        ChaCha20.PrepareStateAndEncrypt(laengenZustand, sequenz, 0, paket[..LaengenFeld], paket[..LaengenFeld]);
        ChaCha20.PrepareStateAndEncrypt(nutzlastZustand, sequenz, 1, paket[LaengenFeld..], paket[LaengenFeld..]);

        Span<byte> polySchluessel = stackalloc byte[SchluesselLaenge];
        PolySchluessel(sequenz, polySchluessel);
        Poly1305.Berechne(polySchluessel[..32], paket, tag);
        CryptographicOperations.ZeroMemory(polySchluessel);
    }

    public bool TryEntschluesseleAnOrt(uint sequenz, Span<byte> paket, ReadOnlySpan<byte> tag)
    {
        if (paket.Length < LaengenFeld || tag.Length != TagLaenge)
            return false;

        Span<byte> polySchluessel = stackalloc byte[SchluesselLaenge];
        PolySchluessel(sequenz, polySchluessel);
        var gueltig = Poly1305.Pruefe(polySchluessel[..32], paket, tag);
        CryptographicOperations.ZeroMemory(polySchluessel);

        // On a mismatch the method returns before deciphering, so paket still holds its enciphered
        // bytes.
        if (!gueltig)
            return false;

        ChaCha20.PrepareStateAndEncrypt(laengenZustand, sequenz, 0, paket[..LaengenFeld], paket[..LaengenFeld]);
        ChaCha20.PrepareStateAndEncrypt(nutzlastZustand, sequenz, 1, paket[LaengenFeld..], paket[LaengenFeld..]);
        return true;
    }

    public void Dispose()
    {
        Array.Clear(laengenZustand);
        Array.Clear(nutzlastZustand);
    }

    void PolySchluessel(uint sequenz, Span<byte> ziel)
    {
        // Cleared first because the call XORs keystream into whatever the buffer holds; leftover
        // bytes would change the key. Only the first 32 of the 64 keystream bytes become the
        // Poly1305 key.
        ziel.Clear();
        ChaCha20.PrepareStateAndEncrypt(nutzlastZustand, sequenz, 0, ziel, ziel);
    }
}
