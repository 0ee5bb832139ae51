/*
 * Checks the cryptographic primitives and protocols against published test vectors. It also
 * cross-checks against .NET's own SHA-3 and SHAKE and against BouncyCastle's ML-KEM and sntrup761.
 * Most groups first reproduce a known output, then change one byte, key, length or sequence number
 * and expect a false result, an exception or zeroed output. The Noise tests build two handshake
 * objects with NoisePaar and pass each written message straight to the other side through
 * Durchlaufe until the initiator reports completion. One test flips the static ChaCha20.OhneSimd
 * switch and restores it in a finally block.
 */
using System.Security.Cryptography;
using System.Text;
using AlnoTo.Krypto;
using AlnoTo.Krypto.Alt;
using AlnoTo.Krypto.Noise;

namespace AlnoTo.Krypto.Tests;

public class KryptoTests
{
    static byte[] Hex(string s) => Convert.FromHexString(s);
    /// <summary>
    /// Lower-case hex, matching how the expected vectors are written.
    /// </summary>
    static string H(ReadOnlySpan<byte> b) => Convert.ToHexString(b).ToLowerInvariant();
    /// <summary>
    /// Plaintext shared by the ChaCha20 stream and AEAD vectors.
    /// </summary>
    static readonly byte[] Sonnencreme = Encoding.ASCII.GetBytes(
        "Ladies and Gentlemen of the class of '99: If I could offer you only one tip for the future, sunscreen would be it.");

    // ---- hashes (RFC 1320, RFC 1321, FIPS 202) ----

    [Theory]
    [InlineData("md4", "abc", "a448017aaf21d8525fc10ae87aa6729d")]
    [InlineData("md5", "abc", "900150983cd24fb0d6963f7d28e17f72")]
    [InlineData("sha3-256", "", "a7ffc6f8bf1ed76651c14756a061d662f580ff4de43b49fa82d80a4b80f8434a")]
    [InlineData("sha3-256", "abc", "3a985da74fe225b2045c172d6bd390bd855f086e3e9d525b46bfe24511431532")]
    [InlineData("shake128", "", "7f9c2ba4e88f827d616045507605853ed73b8093f6efbc88eb1a6eacfa66ef26")]
    public void HashKennwerte(string art, string eingabe, string erwartet)
    {
        var daten = Encoding.ASCII.GetBytes(eingabe);
        // Preset to 32 bytes because Sha3x256 and Shake128 fill a caller buffer, so the SHAKE128
        // output here is 32 bytes. Md4 and Md5 return their own array, which replaces this one.
        byte[] ziel = new byte[32];
        switch (art)
        {
            case "md4": ziel = Md4.Hash(daten); break;
            case "md5": ziel = Md5.Hash(daten); break;
            case "sha3-256": Keccak.Sha3x256(daten, ziel); break;
            case "shake128": Keccak.Shake128(daten, ziel); break;
        }
        Assert.Equal(erwartet, H(ziel));
    }

    [Fact]
    public void KeccakStueckweiseUeberBlockgrenzenWieLaufzeit()
    {
        // 500 input bytes and 400 output bytes cross the 168/136/72-byte rates several times.
        var daten = new byte[500];
        for (int i = 0; i < daten.Length; i++) daten[i] = (byte)(i * 7);
        var schwamm = Keccak.Shake128();
        // 167 is one byte short of the SHAKE128 rate, so the first piece leaves a partly filled
        // block that the second piece must continue.
        schwamm.Fuege(daten.AsSpan(0, 167));
        schwamm.Fuege(daten.AsSpan(167));
        var stueckweise = new byte[400];
        // Reading 100 and then 300 bytes makes the second read start inside an already squeezed
        // block.
        schwamm.Lies(stueckweise.AsSpan(0, 100));
        schwamm.Lies(stueckweise.AsSpan(100));
        Assert.Equal(Shake128.HashData(daten, 400), stueckweise);

        var sha512 = new byte[64];
        // The one-shot SHA3-512 and SHAKE256 paths are compared with .NET's results for the same
        // 500 bytes.
        Keccak.Sha3x512(daten, sha512);
        Assert.Equal(SHA3_512.HashData(daten), sha512);
        var shake256 = new byte[300];
        Keccak.Shake256(daten, shake256);
        Assert.Equal(Shake256.HashData(daten, 300), shake256);
    }

    // ---- RC4 ----

    [Fact]
    public void Rc4Kennwert()
    {
        Assert.Equal("bbf316e8d940af0ad3", H(Rc4.Wandle("Key"u8, "Plaintext"u8)));
        // RC4 is its own inverse: the same call with the same key turns the ciphertext back into
        // the plaintext.
        Assert.Equal("Plaintext"u8.ToArray(), Rc4.Wandle("Key"u8, Hex("bbf316e8d940af0ad3")));
    }

    // ---- ChaCha20, Poly1305, AEAD (RFC 8439) ----

    static readonly byte[] Schluessel00Bis1f = Hex("000102030405060708090a0b0c0d0e0f101112131415161718191a1b1c1d1e1f");

    [Fact]
    public void ChaCha20BlockUndStrom()
    {
        var block = new byte[64];
        // Block function with counter 1 and the nonce of the RFC 8439 block example.
        ChaCha20.Block(Schluessel00Bis1f, 1, Hex("000000090000004a00000000"), block);
        Assert.Equal("10f1e7e4d13b5915500fdd1fa32071c4c7d1f4c733c068030422aa9ac3d46c4ed2826446079faa0914c2d705d98b02a2b5129cd1de164eb9cbd083e8a2503c4e", H(block));

        var chiffrat = new byte[Sonnencreme.Length];
        // The stream starts at block counter 1; only the start and end of the expected ciphertext
        // are compared.
        ChaCha20.Verschluessele(Schluessel00Bis1f, Hex("000000000000004a00000000"), 1, Sonnencreme, chiffrat);
        Assert.StartsWith("6e2e359a2568f98041ba0728dd0d6981e97e7aec1d4360c20a27afccfd9fae0b", H(chiffrat));
        Assert.EndsWith("5af90bbf74a35be6b40b8eedf2785e42874d", H(chiffrat));
    }

    [Fact]
    public void ChaCha20ZaehlerUeberlaufWirdAbgelehnt()
    {
        var nonce = new byte[12];
        var einBlock = new byte[64];
        // Counter uint.MaxValue leaves room for exactly one 64-byte block, and input and output
        // may be the same buffer.
        ChaCha20.Verschluessele(Schluessel00Bis1f, nonce, uint.MaxValue, einBlock, einBlock);
        var zweiBloecke = new byte[65];
        // 65 bytes need a second block whose counter would wrap to 0, which must be refused with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => ChaCha20.Verschluessele(Schluessel00Bis1f, nonce, uint.MaxValue, zweiBloecke, zweiBloecke));
    }

    [Fact]
    public void ChaCha20SimdUndSkalarGleich()
    {
        // 1000 bytes run through the vector paths; the scalar fallback must give the same stream.
        var daten = new byte[1000];
        var mitSimd = new byte[1000];
        var ohneSimd = new byte[1000];
        // 1000 bytes from counter 7 are 15 full blocks plus a 40-byte tail, so the comparison also
        // covers a partial final block.
        ChaCha20.Verschluessele(Schluessel00Bis1f, new byte[12], 7, daten, mitSimd);
        // OhneSimd is static; the finally restores it so later calls use the vector path again
        // even if this call throws.
        ChaCha20.OhneSimd = true;
        try { ChaCha20.Verschluessele(Schluessel00Bis1f, new byte[12], 7, daten, ohneSimd); }
        finally { ChaCha20.OhneSimd = false; }
        Assert.Equal(mitSimd, ohneSimd);
    }

    [Fact]
    public void Poly1305KennwertUndFalscherTag()
    {
        var schluessel = Hex("85d6be7857556d337f4452fe42d506a80103808afb0db2fd4abff6af4149f51b");
        var nachricht = "Cryptographic Forum Research Group"u8;
        var tag = new byte[16];
        Poly1305.Berechne(schluessel, nachricht, tag);
        Assert.Equal("a8061dc1305136c6c22b8baf0c0127a9", H(tag));
        Assert.True(Poly1305.Pruefe(schluessel, nachricht, tag));
        // Flipping the top bit of the last tag byte must make Pruefe fail.
        tag[15] ^= 0x80;
        Assert.False(Poly1305.Pruefe(schluessel, nachricht, tag));
    }

    static readonly byte[] AeadSchluessel = Hex("808182838485868788898a8b8c8d8e8f909192939495969798999a9b9c9d9e9f");
    static readonly byte[] AeadNonce = Hex("070000004041424344454647");
    static readonly byte[] AeadZusatz = Hex("50515253c0c1c2c3c4c5c6c7");

    [Fact]
    public void AeadKennwert()
    {
        var chiffrat = new byte[Sonnencreme.Length];
        var tag = new byte[16];
        ChaCha20Poly1305Ietf.Verschluessele(AeadSchluessel, AeadNonce, Sonnencreme, AeadZusatz, chiffrat, tag);
        Assert.StartsWith("d31a8d34648e60db7b86afbc53ef7ec2a4aded51296e08fea9e2b5a736ee62d6", H(chiffrat));
        Assert.Equal("1ae10b594f09e26a7e902ecbd0600691", H(tag));
        var klar = new byte[chiffrat.Length];
        Assert.True(ChaCha20Poly1305Ietf.TryEntschluessele(AeadSchluessel, AeadNonce, chiffrat, AeadZusatz, tag, klar));
        Assert.Equal(Sonnencreme, klar);
    }

    [Theory]
    [InlineData("tag")]
    [InlineData("chiffrat")]
    [InlineData("zusatz")]
    public void AeadVerfaelschtWirdAbgelehnt(string was)
    {
        var chiffrat = new byte[Sonnencreme.Length];
        var tag = new byte[16];
        // Cloned so that corrupting the additional data leaves the shared static AeadZusatz intact
        // for other tests.
        var zusatz = (byte[])AeadZusatz.Clone();
        ChaCha20Poly1305Ietf.Verschluessele(AeadSchluessel, AeadNonce, Sonnencreme, zusatz, chiffrat, tag);
        (was switch { "tag" => tag, "chiffrat" => chiffrat, _ => zusatz })[3] ^= 1;
        var klar = new byte[chiffrat.Length];
        // Prefilled with 0xAA so the last assertion can show that a failed decryption zeroes the
        // whole output instead of leaving it untouched or partly decrypted.
        klar.AsSpan().Fill(0xAA);
        Assert.False(ChaCha20Poly1305Ietf.TryEntschluessele(AeadSchluessel, AeadNonce, chiffrat, zusatz, tag, klar));
        Assert.All(klar, b => Assert.Equal(0, b));
    }

    [Fact]
    public void OpenSshPaketHinUndZurueckUndVerfaelscht()
    {
        var schluessel = new byte[64];
        for (int i = 0; i < 64; i++) schluessel[i] = (byte)i;
        using var ssh = new ChaCha20Poly1305OpenSsh(schluessel);
        // A packet in SSH layout: a 4-byte big-endian length of 20, followed by 20 bytes.
        var paket = new byte[4 + 20];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(paket, 20);
        "zwanzig Bytes Inhalt"u8.CopyTo(paket.AsSpan(4));
        // The 16 extra bytes receive the tag behind the encrypted packet.
        var ziel = new byte[paket.Length + 16];
        // 3 is the sequence number that keys this packet; every later call for it must pass the
        // same number.
        ssh.Verschluessele(3, paket, ziel);
        Assert.Equal(20u, ssh.EntschluesseleLaenge(3, ziel));

        // The length field is keyed by the second key half, the payload by the first (block 1).
        var laengenStrom = new byte[4];
        // Recomputes the encrypted length field directly from key bytes 32 to 63, with the
        // sequence number as an 8-byte big-endian nonce and counter 0.
        ChaCha20.VerschluesseleUrsprung(schluessel.AsSpan(32), new byte[] { 0, 0, 0, 0, 0, 0, 0, 3 }, 0, paket.AsSpan(0, 4), laengenStrom);
        Assert.Equal(laengenStrom, ziel[..4]);

        // A range on an array yields a copy, so each attempt below works on its own buffer while
        // ziel keeps the tag.
        var verfaelscht = ziel[..paket.Length];
        // Byte 10 lies in the encrypted payload.
        verfaelscht[10] ^= 1;
        Assert.False(ssh.TryEntschluesseleAnOrt(3, verfaelscht, ziel.AsSpan(paket.Length)));
        var echt = ziel[..paket.Length];
        // Same bytes with the wrong sequence number 4 are refused. The next line reuses this copy,
        // so it relies on the failed attempt leaving the buffer as it was.
        Assert.False(ssh.TryEntschluesseleAnOrt(4, echt, ziel.AsSpan(paket.Length)));
        Assert.True(ssh.TryEntschluesseleAnOrt(3, echt, ziel.AsSpan(paket.Length)));
        // After success the buffer holds the original packet, length field included.
        Assert.Equal(paket, echt);
    }

    // ---- X25519 (RFC 7748) ----

    [Fact]
    public void X25519Kennwerte()
    {
        var ergebnis = new byte[32];
        // RFC 7748 scalar-multiplication vector, followed by Alice's public key and her shared
        // secret with Bob's public key.
        X25519.Skalarmultiplikation(Hex("a546e36bf0527c9d3b16154b82465edd62144c0ac1fc5a18506a2244ba449ac4"),
            Hex("e6db6867583030db3594c1a424b15f7c726624ec26b3353b10a903a6d0ab1c4c"), ergebnis);
        Assert.Equal("c3da55379de9c6908e94ea4df28d084f32eccf03491c71f754b4075577a28552", H(ergebnis));

        var alice = Hex("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a");
        X25519.OeffentlicherSchluessel(alice, ergebnis);
        Assert.Equal("8520f0098930a754748b7ddcb43ef75a0dbf3a0d26381af4eba4a98eaa9b4e6a", H(ergebnis));
        Assert.True(X25519.TryGemeinsamesGeheimnis(alice, Hex("de9edb7d7b7dc1b4d35b61c2ece435373f8343c85b78674dadfc7e146f882b4f"), ergebnis));
        Assert.Equal("4a5d9d5ba4ce2de1728e3bf480350f25e07e21c947d19e3376f09b3c1e161742", H(ergebnis));
    }

    [Fact]
    public void X25519PunktNiedrigerOrdnungWirdAbgelehnt()
    {
        var geheimnis = new byte[32];
        // A peer value of 32 zero bytes must make the agreement report failure instead of yielding
        // a secret.
        Assert.False(X25519.TryGemeinsamesGeheimnis(Schluessel00Bis1f, new byte[32], geheimnis));
    }

    // ---- Ed25519 (RFC 8032, 7.1) ----

    const string Seed1 = "9d61b19deffd5a60ba844af492ec2cc44449c5697b326919703bac031cae7f60";
    const string Pub1 = "d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a";
    const string Sig1 = "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b";
    const string Seed2 = "4ccd089b28ff96da9db6c346ec114e0f5b8a319f35aba624da8cf6ed4fb8a6fb";
    const string Pub2 = "3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c";
    const string Sig2 = "92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00";

    [Theory]
    [InlineData(Seed1, Pub1, "", Sig1)]
    [InlineData(Seed2, Pub2, "72", Sig2)]
    public void Ed25519SignierenUndPruefen(string seed, string pub, string nachricht, string sig)
    {
        var oeffentlich = new byte[32];
        var signatur = new byte[64];
        // RFC 8032 signatures are deterministic, so the exact signature bytes can be compared.
        Ed25519.OeffentlicherSchluessel(Hex(seed), oeffentlich);
        Ed25519.Signiere(Hex(seed), Hex(nachricht), signatur);
        Assert.Equal(pub, H(oeffentlich));
        Assert.Equal(sig, H(signatur));
        Assert.True(Ed25519.Pruefe(oeffentlich, Hex(nachricht), signatur));
    }

    [Theory]
    [InlineData("nachricht")]
    [InlineData("r")]
    [InlineData("s")]
    [InlineData("schluessel")]
    [InlineData("s-plus-l")]
    [InlineData("laenge")]
    public void Ed25519GefaelschteSignaturWirdAbgelehnt(string was)
    {
        // Each case changes exactly one thing about the valid second vector.
        byte[] oeffentlich = Hex(Pub2), nachricht = Hex("72"), signatur = Hex(Sig2);
        switch (was)
        {
            case "nachricht": nachricht[0] ^= 1; break;
            case "r": signatur[0] ^= 1; break;
            // Byte 40 lies in S, the second 32 bytes of the signature.
            case "s": signatur[40] ^= 1; break;
            case "schluessel": oeffentlich = Hex(Pub1); break;
            case "s-plus-l":
            {
                // S + l names the same scalar but is not canonical; RFC 8032 demands S < l.
                var l = System.Numerics.BigInteger.Parse("7237005577332262213973186563042994240857116359379907606001950938285454250989");
                // S is read little-endian and unsigned; since S < l < 2^253, S + l stays below
                // 2^254 and still fits the 32 bytes.
                var s = new System.Numerics.BigInteger(signatur.AsSpan(32), isUnsigned: true) + l;
                s.TryWriteBytes(signatur.AsSpan(32), out _, isUnsigned: true);
                break;
            }
            // A 63-byte signature must be refused with false rather than an exception.
            case "laenge": signatur = signatur[..63]; break;
        }
        Assert.False(Ed25519.Pruefe(oeffentlich, nachricht, signatur));
    }

    [Fact]
    public void Ed25519NichtDekodierbarerSchluesselWirdAbgelehnt()
    {
        // y = p (not canonical) cannot be decoded.
        var oeffentlich = Hex("edffffffffffffffffffffffffffffffffffffffffffffffffffffffffffff7f");
        Assert.False(Ed25519.Pruefe(oeffentlich, Hex("72"), Hex(Sig2)));
    }

    // ---- ML-KEM-768 (FIPS 203), cross-checked with BouncyCastle ----

    [Fact]
    public void MlKemWieReferenz()
    {
        var saat = new byte[64];
        // The 64-byte seed is split into d (first 32 bytes) and z (last 32), the layout
        // BouncyCastle's FromSeed reads, so both must derive the same encapsulation key.
        for (int i = 0; i < 64; i++) saat[i] = (byte)(i + 1);
        var ek = new byte[MlKem768.OeffentlicherSchluesselLaenge];
        var dk = new byte[MlKem768.PrivaterSchluesselLaenge];
        MlKem768.ErzeugeSchluessel(saat.AsSpan(0, 32), saat.AsSpan(32), ek, dk);

        var parameter = Org.BouncyCastle.Crypto.Parameters.MLKemParameters.ml_kem_768;
        var referenz = Org.BouncyCastle.Crypto.Parameters.MLKemPrivateKeyParameters.FromSeed(parameter, saat);
        Assert.Equal(referenz.GetPublicKeyEncoded(), ek);

        // Our ciphertext opened by the reference, and the reference's opened by us.
        var kapsel = new byte[MlKem768.ChiffratLaenge];
        var geheim = new byte[32];
        Assert.True(MlKem768.TryKapsle(ek, kapsel, geheim));
        var entkapsler = new Org.BouncyCastle.Crypto.Kems.MLKemDecapsulator(parameter);
        entkapsler.Init(referenz);
        var beiReferenz = new byte[32];
        entkapsler.Decapsulate(kapsel, beiReferenz);
        Assert.Equal(geheim, beiReferenz);

        var kapsler = new Org.BouncyCastle.Crypto.Kems.MLKemEncapsulator(parameter);
        kapsler.Init(referenz.GetPublicKey());
        var fremdeKapsel = new byte[MlKem768.ChiffratLaenge];
        var fremdesGeheim = new byte[32];
        kapsler.Encapsulate(fremdeKapsel, fremdesGeheim);
        var beiUns = new byte[32];
        MlKem768.Entkapsle(dk, fremdeKapsel, beiUns);
        Assert.Equal(fremdesGeheim, beiUns);

        // A changed ciphertext yields the implicit-rejection key J(z ∥ c), as the reference does.
        fremdeKapsel[5] ^= 1;
        MlKem768.Entkapsle(dk, fremdeKapsel, beiUns);
        entkapsler.Decapsulate(fremdeKapsel, beiReferenz);
        Assert.Equal(beiReferenz, beiUns);
        // Also guards against both sides simply returning the real secret, which would pass the
        // previous assertion.
        Assert.NotEqual(fremdesGeheim, beiUns);
    }

    [Fact]
    public void MlKemSchluesselMitKoeffizientUeberQWirdAbgelehnt()
    {
        var ek = new byte[MlKem768.OeffentlicherSchluesselLaenge];
        var dk = new byte[MlKem768.PrivaterSchluesselLaenge];
        MlKem768.ErzeugeSchluessel(ek, dk);
        // First coefficient = 0xFFF = 4095 ≥ q.
        ek[0] = 0xFF;
        ek[1] |= 0x0F;
        var kapsel = new byte[MlKem768.ChiffratLaenge];
        var geheim = new byte[32];
        Assert.False(MlKem768.TryKapsle(ek, kapsel, geheim));
        // The refused encapsulation must leave the ciphertext buffer all zeros.
        Assert.All(kapsel, b => Assert.Equal(0, b));
    }

    [Fact]
    public void MlKemBeschaedigterEntkapselschluesselWirftAusnahme()
    {
        var ek = new byte[MlKem768.OeffentlicherSchluesselLaenge];
        var dk = new byte[MlKem768.PrivaterSchluesselLaenge];
        MlKem768.ErzeugeSchluessel(ek, dk);
        // In FIPS 203 layout the 1152-byte decryption part is followed by a copy of the
        // encapsulation key and its hash. Offset 1200 falls inside that copy, so the stored hash
        // no longer matches and decapsulation throws.
        dk[1200] ^= 1;
        Assert.Throws<ArgumentException>(() => MlKem768.Entkapsle(dk, new byte[MlKem768.ChiffratLaenge], new byte[32]));
    }

    // ---- sntrup761 (NTRU Prime), cross-checked with BouncyCastle ----

    [Fact]
    public void Sntrup761KapselOeffnetBeiReferenz()
    {
        var pk = new byte[Sntrup761.OeffentlicherSchluesselLaenge];
        var sk = new byte[Sntrup761.PrivaterSchluesselLaenge];
        // Keys are random, so the shared secret can only be compared with the reference's
        // decapsulation, not with fixed bytes.
        Sntrup761.ErzeugeSchluessel(pk, sk);
        var chiffrat = new byte[Sntrup761.ChiffratLaenge];
        var geheim = new byte[Sntrup761.GeheimnisLaenge];
        Sntrup761.Kapsle(pk, chiffrat, geheim);

        var parameter = Org.BouncyCastle.Pqc.Crypto.NtruPrime.SNtruPrimeParameters.sntrup761;
        var referenz = new Org.BouncyCastle.Pqc.Crypto.NtruPrime.SNtruPrimeKemExtractor(
            new Org.BouncyCastle.Pqc.Crypto.NtruPrime.SNtruPrimePrivateKeyParameters(parameter, sk));
        Assert.Equal(geheim, referenz.ExtractSecret(chiffrat));

        // A changed confirmation hash makes the reference fall back to its rejection key.
        chiffrat[^1] ^= 1;
        Assert.NotEqual(geheim, referenz.ExtractSecret(chiffrat));
    }

    // ---- CPace ----

    static (bool, byte[], bool, byte[]) CPaceLauf(string kennwortA, string kennwortB)
    {
        // Both sides share the channel and session strings and pass their own identity; each then
        // finishes with the other's message and identity.
        using var a = CPace.Starte(Encoding.UTF8.GetBytes(kennwortA), "kanal"u8, "sitzung"u8, "A"u8);
        using var b = CPace.Starte(Encoding.UTF8.GetBytes(kennwortB), "kanal"u8, "sitzung"u8, "B"u8);
        byte[] iskA = new byte[CPace.IskLaenge], iskB = new byte[CPace.IskLaenge];
        // Each side's message exists as soon as it is started, so neither finishing call depends
        // on the other having finished.
        var okA = a.TryAbschliessen(b.Nachricht, "B"u8, initiator: true, iskA);
        var okB = b.TryAbschliessen(a.Nachricht, "A"u8, initiator: false, iskB);
        return (okA, iskA, okB, iskB);
    }

    [Fact]
    public void CPaceGleichesKennwortGleicherSchluessel()
    {
        var (okA, iskA, okB, iskB) = CPaceLauf("geheim", "geheim");
        Assert.True(okA && okB);
        Assert.Equal(iskA, iskB);
        // With different passwords only the keys are compared; the return values are not checked.
        var (_, iskC, _, iskD) = CPaceLauf("geheim", "anders");
        Assert.NotEqual(iskC, iskD);
    }

    [Fact]
    public void CPaceNachrichtFalscherLaengeWirdAbgelehnt()
    {
        using var a = CPace.Starte("k"u8, "kanal"u8, "sitzung"u8, "A"u8);
        var isk = new byte[CPace.IskLaenge];
        Assert.False(a.TryAbschliessen(new byte[31], "B"u8, true, isk));
        // The right length alone is not enough: 32 zero bytes must also be refused.
        Assert.False(a.TryAbschliessen(new byte[32], "B"u8, true, isk));
    }

    [Fact]
    public void CPaceLvCatLaengenpraefix()
    {
        // 300 bytes get the two-byte prefix 0xac 0x02.
        var ergebnis = CPace.LvCat([new byte[300]]);
        // The length prefix is a 7-bit little-endian varint: 300 = 0x12C, and its low seven bits
        // 0x2C with the continuation bit give 0xAC. Then 300 >> 7 = 2 gives 0x02.
        Assert.Equal(302, ergebnis.Length);
        Assert.Equal(new byte[] { 0xac, 0x02 }, ergebnis[..2]);
    }

    // ---- Noise ----

    static (NoiseHandshake, NoiseHandshake) NoisePaar(NoiseMuster muster, bool mlKem, byte[]? pskI = null, byte[]? pskR = null)
    {
        // Fresh random static keys on each call. Only the responder's public key is derived,
        // because IK needs the initiator to know it up front, while XX learns it during the
        // handshake.
        byte[] sI = RandomNumberGenerator.GetBytes(32), sR = RandomNumberGenerator.GetBytes(32), pubR = new byte[32];
        X25519.OeffentlicherSchluessel(sR, pubR);
        var ini = NoiseHandshake.Erzeuge(muster, true, "prolog"u8, sI, muster == NoiseMuster.IK ? pubR : [], pskI ?? [], mlKem);
        var ant = NoiseHandshake.Erzeuge(muster, false, "prolog"u8, sR, [], pskR ?? [], mlKem);
        return (ini, ant);
    }

    static void Durchlaufe(NoiseHandshake ini, NoiseHandshake ant)
    {
        // Sized to MaxNachricht so every handshake message and its payload fit.
        var puffer = new byte[NoiseHandshake.MaxNachricht];
        var nutz = new byte[NoiseHandshake.MaxNachricht];
        var amZug = true;
        // Alternates writer and reader, starting with the initiator, until the initiator reports
        // completion; each message's payload must arrive unchanged.
        while (!ini.Fertig)
        {
            var (s, l) = amZug ? (ini, ant) : (ant, ini);
            var n = s.SchreibeNachricht("nutzlast"u8, puffer);
            var m = l.LiesNachricht(puffer.AsSpan(0, n), nutz);
            Assert.Equal("nutzlast"u8.ToArray(), nutz[..m]);
            amZug = !amZug;
        }
    }

    [Theory]
    [InlineData(NoiseMuster.XX, false)]
    [InlineData(NoiseMuster.IK, false)]
    [InlineData(NoiseMuster.XXpsk3, false)]
    [InlineData(NoiseMuster.XX, true)]
    [InlineData(NoiseMuster.IK, true)]
    public void NoiseHandshakeUndSitzung(NoiseMuster muster, bool mlKem)
    {
        // Both sides get the same PSK only in the psk3 pattern; other patterns pass null, which
        // NoisePaar turns into an empty key.
        var psk = muster == NoiseMuster.XXpsk3 ? RandomNumberGenerator.GetBytes(32) : null;
        var (ini, ant) = NoisePaar(muster, mlKem, psk, psk);
        using (ini) using (ant)
        {
            Durchlaufe(ini, ant);
            Assert.True(ant.Fertig);
            // Equal handshake hashes show that both sides absorbed the same transcript.
            Assert.Equal(ini.Hash.ToArray(), ant.Hash.ToArray());
            using var si = ini.Teile();
            using var sr = ant.Teile();
            // The initiator's send key must equal the responder's receive key.
            Assert.Equal(si.SendeSchluessel.ToArray(), sr.EmpfangsSchluessel.ToArray());
            var chiffrat = new byte[5 + 16];
            si.Verschluessele("hallo"u8, chiffrat);
            var klar = new byte[5];
            Assert.True(sr.TryEntschluessele(chiffrat, klar));
            Assert.Equal("hallo"u8.ToArray(), klar);
            // The same ciphertext again meets the next nonce and is refused.
            Assert.False(sr.TryEntschluessele(chiffrat, klar));
            // A disposed session sends nothing, not even in clear.
            si.Dispose();
            Assert.Throws<ObjectDisposedException>(() => si.Verschluessele("hallo"u8, chiffrat));
        }
    }

    [Fact]
    public void NoiseErsteXxNachrichtNachSpezifikation()
    {
        // Noise spec 5.2/5.3: h = protocol name (exactly 32 bytes), then MixHash(prolog), MixHash(e),
        // MixHash(payload); with no key the payload goes out in clear after e.
        var e = Schluessel00Bis1f;
        var ePub = new byte[32];
        X25519.OeffentlicherSchluessel(e, ePub);
        // ErzeugeMitEphemeral fixes the ephemeral key, so the first message and the hash become
        // predictable.
        using var ini = NoiseHandshake.ErzeugeMitEphemeral(NoiseMuster.XX, true, "p"u8, RandomNumberGenerator.GetBytes(32), [], [], false, e);
        var puffer = new byte[100];
        var n = ini.SchreibeNachricht("x"u8, puffer);
        Assert.Equal([.. ePub, .. "x"u8.ToArray()], puffer[..n]);
        var h = SHA256.HashData([.. "Noise_XX_25519_ChaChaPoly_SHA256"u8.ToArray(), .. "p"u8.ToArray()]);
        h = SHA256.HashData([.. h, .. ePub]);
        h = SHA256.HashData([.. h, .. "x"u8.ToArray()]);
        Assert.Equal(h, ini.Hash.ToArray());
    }

    [Fact]
    public void NoiseVerfaelschteNachrichtBrichtHandshakeAb()
    {
        var (ini, ant) = NoisePaar(NoiseMuster.XX, false);
        using (ini) using (ant)
        {
            var puffer = new byte[NoiseHandshake.MaxNachricht];
            var nutz = new byte[NoiseHandshake.MaxNachricht];
            var n = ini.SchreibeNachricht([], puffer);
            ant.LiesNachricht(puffer.AsSpan(0, n), nutz);
            n = ant.SchreibeNachricht([], puffer);
            // Byte 50 of the XX reply lies in the encrypted static key, after the 32-byte
            // ephemeral key.
            puffer[50] ^= 1;
            Assert.Throws<CryptographicException>(() => ini.LiesNachricht(puffer.AsSpan(0, n), nutz));
            // After a failed read the handshake refuses further writes and the split into a
            // session.
            Assert.Throws<InvalidOperationException>(() => ini.SchreibeNachricht([], puffer));
            Assert.Throws<InvalidOperationException>(() => ini.Teile());
        }
    }

    [Fact]
    public void NoiseFalscherPskScheitert()
    {
        // Different random PSKs on the two sides must make the handshake fail with
        // CryptographicException.
        var (ini, ant) = NoisePaar(NoiseMuster.XXpsk3, false, RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(32));
        using (ini) using (ant)
            Assert.Throws<CryptographicException>(() => Durchlaufe(ini, ant));
    }

    /// <summary>
    /// Each row gives the key material the pattern cannot take or lacks what it needs: a PSK for
    /// plain XX, no responder key for IK, no PSK for XXpsk3. All three must be refused when the
    /// handshake is created.
    /// </summary>
    [Theory]
    [InlineData(NoiseMuster.XX, 32, 0)]
    [InlineData(NoiseMuster.IK, 0, 0)]
    [InlineData(NoiseMuster.XXpsk3, 0, 0)]
    public void NoiseFalscheSchluesselangabenWerfen(NoiseMuster muster, int pskLaenge, int rsLaenge)
    {
        Assert.Throws<ArgumentException>(() => NoiseHandshake.Erzeuge(muster, true, [], new byte[32], new byte[rsLaenge], new byte[pskLaenge], false));
    }
}
