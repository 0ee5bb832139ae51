/*
 * Holds one ChaCha20-Poly1305 key and a 64-bit counter nonce. Until a key is set, Encrypt and
 * Decrypt only copy data; the Noise handshake relies on this for its early unencrypted parts. Each
 * successful call uses the current nonce once and then increments it.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using AlnoTo.Krypto;

namespace Curve25519Field;

internal sealed class CipherState(){
    public bool IsKeyed { get; private set; }
    public ulong Nonce { get; private set; }
    public ReadOnlySpan<byte> Key => _schlüssel;
    /// <summary>
    /// Takes only the first 32 bytes and restarts the nonce at 0, so every new key starts a fresh
    /// counter.
    /// </summary>
    public void InitializeKey(ReadOnlySpan<byte> k){k[..32].CopyTo(_schlüssel);IsKeyed=true;Nonce=0;}
    /// <summary>
    /// The output is ciphertext followed by the 16-byte tag, so ziel needs klar.Length + 16 bytes;
    /// that count is returned.
    /// </summary>
    public int Encrypt(ReadOnlySpan<byte> zusatz, ReadOnlySpan<byte> klar, Span<byte> ziel){if(!IsKeyed){klar.CopyTo(ziel);return klar.Length;}Span<byte> nonce=stackalloc byte[12];SchreibeNonce(nonce);ChaCha20Poly1305Ietf.Verschluessele(_schlüssel,nonce,klar,zusatz,ziel[..klar.Length],ziel.Slice(klar.Length,16));ulong aktuell=Nonce;Nonce=aktuell+1;return klar.Length+16;}
    /// <summary>
    /// The tag is checked before the nonce advances, so a rejected message leaves the counter
    /// unchanged.
    /// </summary>
    public int Decrypt(ReadOnlySpan<byte> zusatz, ReadOnlySpan<byte> chiffrat, Span<byte> klar){if(!IsKeyed){chiffrat.CopyTo(klar);return chiffrat.Length;}if(chiffrat.Length<16)throw new CryptographicException("Die Noise-Nutzlast ist kürzer als die erforderliche Authentisierung.");int klarlen=chiffrat.Length-16;Span<byte> nonce=stackalloc byte[12];SchreibeNonce(nonce);if(!ChaCha20Poly1305Ietf.TryEntschluessele(_schlüssel,nonce,chiffrat[..klarlen],zusatz,chiffrat[klarlen..],klar[..klarlen]))throw new CryptographicException("Das Noise-Transportsiegel wurde abgelehnt.");ulong aktuell=Nonce;Nonce=aktuell+1;return klarlen;}
    public void ClearKey(){CryptographicOperations.ZeroMemory(_schlüssel);IsKeyed=false;}
    /// <summary>
    /// The 12-byte nonce is four zero bytes, then the counter little-endian; for example, counter 1
    /// gives 00 00 00 00 01 00 00 00 00 00 00 00. ulong.MaxValue itself is never used.
    /// </summary>
    private void SchreibeNonce(Span<byte> nonce){if(Nonce==ulong.MaxValue)throw new CryptographicException("Dieser Noise-CipherState ist erschöpft.");nonce[..4].Clear();BinaryPrimitives.WriteUInt64LittleEndian(nonce[4..],Nonce);}
    private readonly byte[] _schlüssel=new byte[32];
}
