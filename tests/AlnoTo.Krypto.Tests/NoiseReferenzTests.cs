/*
 * Builds the expected bytes of a three-message XX handshake with a small reference symmetric state
 * and fixed keys. It then runs two NoiseHandshake objects with the same static and ephemeral keys.
 * Each sent message, the final handshake hash, the responder's static key as learned by the
 * initiator, and both split keys are compared with the reference. The reference calls must follow
 * the exact order of the pattern tokens, because every MixHash and MixKey feeds into later hashes,
 * keys and nonces.
 */
using System.Security.Cryptography;
using AlnoTo.Krypto.Noise;

namespace AlnoTo.Krypto.Tests;

/// <summary>
/// Replays Noise_XX_25519_ChaChaPoly_SHA256 from the Noise specification (sections 4, 5 and 7)
/// with the runtime's HMAC-SHA256 and ChaCha20-Poly1305, and compares every message byte and the
/// split keys with the part's handshake.
/// </summary>
public class NoiseReferenzTests
{
    /// <summary>
    /// H is the running handshake hash and Ck the chaining key. _k stays null until the first
    /// MixKey, so payloads before it are hashed in clear text. _n counts nonces under the current
    /// key.
    /// </summary>
    sealed class Referenz
    {
        public byte[] H = new byte[32], Ck = new byte[32];
        byte[]? _k;
        ulong _n;

        public Referenz(string name)
        {
            // The protocol name is exactly 32 bytes, the hash length, so it is copied into H as it
            // is rather than hashed. A longer name would make CopyTo throw.
            System.Text.Encoding.ASCII.GetBytes(name).CopyTo(H, 0);
            H.CopyTo(Ck, 0);
        }

        /// <summary>
        /// Each mix hashes the old hash followed by the data, so the result depends on every
        /// earlier call and its order.
        /// </summary>
        public void MixHash(byte[] d) => H = SHA256.HashData([.. H, .. d]);

        public static (byte[], byte[]) Hkdf(byte[] ck, byte[] ikm)
        {
            // This is HKDF with two outputs. temp is the HMAC of the input under the chaining key.
            // The first output is the HMAC of byte 1 under temp, and the second is the HMAC of the
            // first output followed by byte 2.
            var temp = HMACSHA256.HashData(ck, ikm);
            var o1 = HMACSHA256.HashData(temp, new byte[] { 1 });
            var o2 = HMACSHA256.HashData(temp, (byte[])[.. o1, 2]);
            return (o1, o2);
        }

        public void MixKey(byte[] ikm)
        {
            (Ck, _k) = Hkdf(Ck, ikm);
            // A new key restarts the nonce counter at zero.
            _n = 0;
        }

        public byte[] EncryptAndHash(byte[] p)
        {
            byte[] c = p;
            if (_k is not null)
            {
                var nonce = new byte[12];
                // The 12-byte nonce is four zero bytes followed by the 8-byte counter in the
                // machine's byte order. The counter advances after each encryption.
                BitConverter.GetBytes(_n++).CopyTo(nonce, 4);
                c = new byte[p.Length + 16];
                using var aead = new ChaCha20Poly1305(_k);
                // Ciphertext and the 16-byte tag share one array, tag last. The current hash is
                // the associated data, which binds the transcript so far to this message.
                aead.Encrypt(nonce, p, c.AsSpan(0, p.Length), c.AsSpan(p.Length), H);
            }
            // The value is hashed in after encryption, so the next encryption runs under a hash
            // that already covers this one.
            MixHash(c);
            return c;
        }
    }

    static byte[] Pub(byte[] priv) { var p = new byte[32]; X25519.OeffentlicherSchluessel(priv, p); return p; }
    static byte[] Dh(byte[] priv, byte[] pub) { var g = new byte[32]; X25519.Skalarmultiplikation(priv, pub, g); return g; }
    /// <summary>
    /// Returns 32 consecutive bytes, e.g. 1 to 32 for start 1. Starts 1, 40, 80 and 120 keep the
    /// four private keys distinct.
    /// </summary>
    static byte[] Bytes(byte start) => Enumerable.Range(start, 32).Select(i => (byte)i).ToArray();

    [Fact]
    public void XxWieSpezifikation()
    {
        Assert.True(ChaCha20Poly1305.IsSupported);
        byte[] sI = Bytes(1), eI = Bytes(40), sR = Bytes(80), eR = Bytes(120);
        byte[] prolog = "prolog"u8.ToArray(), p1 = "eins"u8.ToArray(), p2 = "zwei"u8.ToArray(), p3 = "drei"u8.ToArray();

        var r = new Referenz("Noise_XX_25519_ChaChaPoly_SHA256");
        r.MixHash(prolog);
        // -> e
        r.MixHash(Pub(eI));
        // No key exists yet, so m1 is 32 key bytes plus the 4 payload bytes in clear: 36 bytes.
        byte[] m1 = [.. Pub(eI), .. r.EncryptAndHash(p1)];
        // <- e, ee, s, es
        r.MixHash(Pub(eR));
        // ee is computed from the responder's side. The initiator reaches the same secret with its
        // own ephemeral private key.
        r.MixKey(Dh(eR, Pub(eI)));
        // This is the first encryption, nonce 0 under the ee key, so the 32-byte key grows to 48.
        var sRc = r.EncryptAndHash(Pub(sR));
        r.MixKey(Dh(sR, Pub(eI)));
        byte[] m2 = [.. Pub(eR), .. sRc, .. r.EncryptAndHash(p2)];
        // -> s, se
        var sIc = r.EncryptAndHash(Pub(sI));
        r.MixKey(Dh(sI, Pub(eR)));
        byte[] m3 = [.. sIc, .. r.EncryptAndHash(p3)];
        // Split uses empty key material. The first key must be the initiator's sending key and the
        // second its receiving key.
        var (k1, k2) = Referenz.Hkdf(r.Ck, []);

        using var ini = NoiseHandshake.ErzeugeMitEphemeral(NoiseMuster.XX, true, prolog, sI, [], [], false, eI);
        using var ant = NoiseHandshake.ErzeugeMitEphemeral(NoiseMuster.XX, false, prolog, sR, [], [], false, eR);
        // The largest message is m2: 32 + 48 + (4 + 16) = 100 bytes, well inside 256.
        var puffer = new byte[256];
        var nutz = new byte[256];
        var n = ini.SchreibeNachricht(p1, puffer);
        Assert.Equal(m1, puffer[..n]);
        ant.LiesNachricht(puffer.AsSpan(0, n), nutz);
        n = ant.SchreibeNachricht(p2, puffer);
        Assert.Equal(m2, puffer[..n]);
        ini.LiesNachricht(puffer.AsSpan(0, n), nutz);
        n = ini.SchreibeNachricht(p3, puffer);
        Assert.Equal(m3, puffer[..n]);
        // The initiator wrote the last message, so after m3 its hash must equal the reference
        // hash.
        Assert.Equal(r.H, ini.Hash.ToArray());
        Assert.Equal(Pub(sR), ini.GegenueberStatisch.ToArray());

        using var sitzung = ini.Teile();
        Assert.Equal(k1, sitzung.SendeSchluessel.ToArray());
        Assert.Equal(k2, sitzung.EmpfangsSchluessel.ToArray());
    }
}
