/*
 * Keeps the Noise chaining key, the transcript hash and a CipherState, and derives new keys with
 * an HMAC-SHA256 expansion. MixHash folds data into the hash, while MixKey and MixKeyAndHash
 * replace the chaining key and rekey the cipher. EncryptAndHash and DecryptAndHash use the hash as
 * associated data and then hash the ciphertext, so both sides stay in step only if they make the
 * same calls in the same order with the same bytes. Split ends the handshake by deriving two fresh
 * keys from the chaining key.
 */
using System.Security.Cryptography;

namespace Curve25519Field;

internal sealed class SymmetricState{
    public const int HashLength=SHA256.HashSizeInBytes;const int _länge=32;private readonly byte[] _ck=new byte[32];private readonly byte[] _h=new byte[32];private readonly CipherState _cipher=new();
    /// <summary>
    /// Names of up to 32 bytes are copied into the zero-filled hash; longer ones are hashed. For
    /// example, Noise_XX_25519_ChaChaPoly_SHA256 is exactly 32 bytes and is copied. The chaining
    /// key starts equal to the hash.
    /// </summary>
    public SymmetricState(ReadOnlySpan<byte> protokollname){if(protokollname.Length<=_länge)protokollname.CopyTo(_h);else SHA256.HashData(protokollname,_h);_h.CopyTo(_ck,0);}public CipherState Cipher=>_cipher;
    public ReadOnlySpan<byte> Hash=>_h;
    /// <summary>
    /// Sets h = SHA-256(h || daten).
    /// </summary>
    public void MixHash(ReadOnlySpan<byte> daten){byte[] eingabe=new byte[_länge+daten.Length];_h.CopyTo(eingabe,0);daten.CopyTo(eingabe.AsSpan(_länge));SHA256.HashData(eingabe,_h);}
    /// <summary>
    /// Produces two outputs, the new chaining key and the cipher key. Writing into _ck while it is
    /// also the input works because it is read into the temporary key first.
    /// </summary>
    public void MixKey(ReadOnlySpan<byte> eingabeSchlüsselmaterial){Span<byte> schlüssel=stackalloc byte[_länge];SchreibeHkdf(_ck,eingabeSchlüsselmaterial,_ck,schlüssel,Span<byte>.Empty);_cipher.InitializeKey(schlüssel);CryptographicOperations.ZeroMemory(schlüssel);}
    /// <summary>
    /// Produces three outputs: the chaining key, a value mixed into the hash, and the cipher key.
    /// </summary>
    public void MixKeyAndHash(ReadOnlySpan<byte> eingabeSchlüsselmaterial){Span<byte> hash=stackalloc byte[_länge];Span<byte> schlüssel=stackalloc byte[_länge];SchreibeHkdf(_ck,eingabeSchlüsselmaterial,_ck,hash,schlüssel);MixHash(hash);_cipher.InitializeKey(schlüssel);CryptographicOperations.ZeroMemory(schlüssel);}
    public int EncryptAndHash(ReadOnlySpan<byte> ungesiegelt,Span<byte> ziel){int geschrieben=_cipher.Encrypt(_h,ungesiegelt,ziel);MixHash(ziel[..geschrieben]);return geschrieben;}
    /// <summary>
    /// Decrypts with the hash from before this message as associated data, then hashes the received
    /// bytes, matching what EncryptAndHash hashed on the sending side.
    /// </summary>
    public int DecryptAndHash(ReadOnlySpan<byte> gesiegelt,Span<byte> ungesiegelt){int geöffnet=_cipher.Decrypt(_h,gesiegelt,ungesiegelt);MixHash(gesiegelt);return geöffnet;}
    /// <summary>
    /// Uses empty input key material; the first key goes to erster and the second to zweiter.
    /// </summary>
    public void Split(CipherState erster,CipherState zweiter){Span<byte> schlüssel1=stackalloc byte[_länge];Span<byte> schlüssel2=stackalloc byte[_länge];SchreibeHkdf(_ck,ReadOnlySpan<byte>.Empty,schlüssel1,schlüssel2,Span<byte>.Empty);erster.InitializeKey(schlüssel1);zweiter.InitializeKey(schlüssel2);CryptographicOperations.ZeroMemory(schlüssel1);CryptographicOperations.ZeroMemory(schlüssel2);}
    public void Clear(){CryptographicOperations.ZeroMemory(_ck);_cipher.ClearKey();}
    /// <summary>
    /// Computes temp = HMAC(ck, ikm), out1 = HMAC(temp, 0x01), out2 = HMAC(temp, out1 || 0x02),
    /// and, only when third is non-empty, out3 = HMAC(temp, out2 || 0x03).
    /// </summary>
    private static void SchreibeHkdf(ReadOnlySpan<byte> ck,ReadOnlySpan<byte> eingabeSchlüsselmaterial,Span<byte>first,Span<byte>second,Span<byte>third){Span<byte>tempKey=stackalloc byte[_länge];HMACSHA256.HashData(ck,eingabeSchlüsselmaterial,tempKey);Span<byte>output=stackalloc byte[_länge+1];output[0]=1;HMACSHA256.HashData(tempKey,output[..1],first);first.CopyTo(output);output[_länge]=2;HMACSHA256.HashData(tempKey,output,second);if(!third.IsEmpty){second.CopyTo(output);output[_länge]=3;HMACSHA256.HashData(tempKey,output,third);}CryptographicOperations.ZeroMemory(tempKey);CryptographicOperations.ZeroMemory(output);}
}
