/*
 * Provides an SSH-style authenticated packet cipher, a password-based key exchange, Ed25519
 * signing and verification, and the field arithmetic behind a hash-to-curve map.
 * ChaCha20Poly1305OpenSsh keeps two expanded ChaCha20 keys for its lifetime and seals or opens
 * packets by sequence number. CPace keeps its secret scalar and outgoing message from Starte until
 * TryAbschliessen turns the peer's message into a 64-byte shared key, and Dispose then wipes the
 * scalar. The generator it uses is hashed, mapped by Elligator25519, and computed in Feld25519.
 * Ed25519 is stateless and works through Punkt25519 and Skalar25519.
 */
using System;

namespace AlnoTo.Krypto;

public sealed class ChaCha20Poly1305OpenSsh : IDisposable
{
    /// <summary>
    /// The 64-byte key is split in two: bytes 0..31 expand into _k2, which encrypts the payload and
    /// yields the Poly1305 key, and bytes 32..63 expand into _k1, which only encrypts the 4-byte
    /// length field.
    /// </summary>
    public ChaCha20Poly1305OpenSsh(ReadOnlySpan<byte> schluessel)
    {
        if (schluessel.Length != SchluesselLaenge)
            throw new ArgumentException("chacha20-poly1305@openssh.com braucht 64 Bytes Schlüssel.", nameof(schluessel));
        ChaCha20.LiesSchluessel(schluessel[..32], _k2);
        ChaCha20.LiesSchluessel(schluessel[32..], _k1);
    }

    public const int SchluesselLaenge = 64;
    public const int TagLaenge = 16;
    public const int LaengenFeld = 4;

    private readonly uint[] _k1 = new uint[8];
    private readonly uint[] _k2 = new uint[8];

    /// <summary>
    /// Writes the ciphertext into the first klar.Length bytes of ziel and the 16-byte tag after it.
    /// The tag covers the encrypted length field as well as the encrypted payload, so both are
    /// authenticated. Example: a 36-byte packet needs a 52-byte ziel, with the tag at bytes 36..51.
    /// </summary>
    public void Verschluessele(uint sequenz, ReadOnlySpan<byte> klar, Span<byte> ziel)
    {
        if (klar.Length < LaengenFeld || ziel.Length != klar.Length + TagLaenge)
            throw new ArgumentException("Paket braucht mindestens das Längenfeld, Ziel genau 16 Bytes mehr.", nameof(ziel));
        var verschluesselt = ziel[..klar.Length];
        // The length field and the payload use different keys, so a reader can decrypt the length
        // with _k1 alone before the whole packet has arrived.
        ChaCha20.StromUrsprung(_k1, sequenz, 0, klar[..LaengenFeld], verschluesselt[..LaengenFeld]);
        ChaCha20.StromUrsprung(_k2, sequenz, 1, klar[LaengenFeld..], verschluesselt[LaengenFeld..]);
        Span<byte> schluessel = stackalloc byte[2 * 32];
        // A 64-byte keystream block is generated, but only its first 32 bytes become the one-time
        // Poly1305 key. The block is wiped right after use.
        PolySchluessel(sequenz, schluessel);
        Poly1305.Berechne(schluessel[..32], verschluesselt, ziel[klar.Length..]);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(schluessel);
    }

    /// <summary>
    /// Decrypts only the 4-byte length prefix so that the caller can learn how many bytes to read
    /// next. Nothing here is authenticated, so the value must not be trusted until
    /// TryEntschluesseleAnOrt succeeds on the full packet. A span shorter than 4 bytes throws when
    /// it is sliced.
    /// </summary>
    public uint EntschluesseleLaenge(uint sequenz, ReadOnlySpan<byte> verschluesselteLaenge)
    {
        Span<byte> klar = stackalloc byte[LaengenFeld];
        ChaCha20.StromUrsprung(_k1, sequenz, 0, verschluesselteLaenge[..LaengenFeld], klar);
        return System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(klar);
    }

    /// <summary>
    /// Does the same as Verschluessele but overwrites paket in place, with the tag going to a
    /// separate span. The tag is computed over paket only after both encryption steps have run.
    /// </summary>
    public void VerschluesseleAnOrt(uint sequenz, Span<byte> paket, Span<byte> tag)
    {
        if (paket.Length < LaengenFeld || tag.Length != TagLaenge)
            throw new ArgumentException("Paket braucht mindestens das Längenfeld, Tag genau 16 Bytes.", nameof(paket));
        ChaCha20.StromUrsprung(_k1, sequenz, 0, paket[..LaengenFeld], paket[..LaengenFeld]);
        ChaCha20.StromUrsprung(_k2, sequenz, 1, paket[LaengenFeld..], paket[LaengenFeld..]);
        Span<byte> schluessel = stackalloc byte[2 * 32];
        PolySchluessel(sequenz, schluessel);
        Poly1305.Berechne(schluessel[..32], paket, tag);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(schluessel);
    }

    /// <summary>
    /// Checks the tag over the still-encrypted packet before decrypting anything. On a wrong length
    /// or a bad tag it returns false and leaves paket unchanged. The packet is decrypted in place
    /// only when the tag matches.
    /// </summary>
    public bool TryEntschluesseleAnOrt(uint sequenz, Span<byte> paket, ReadOnlySpan<byte> tag)
    {
        if (paket.Length < LaengenFeld || tag.Length != TagLaenge)
            return false;
        Span<byte> schluessel = stackalloc byte[2 * 32];
        PolySchluessel(sequenz, schluessel);
        var gültig = Poly1305.Pruefe(schluessel[..32], paket, tag);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(schluessel);
        if (!gültig)
            return false;
        ChaCha20.StromUrsprung(_k1, sequenz, 0, paket[..LaengenFeld], paket[..LaengenFeld]);
        ChaCha20.StromUrsprung(_k2, sequenz, 1, paket[LaengenFeld..], paket[LaengenFeld..]);
        return true;
    }

    /// <summary>
    /// Runs the _k2 keystream with argument 0 over a cleared block. Encrypting zeros yields the
    /// keystream itself, which then serves as key material. The payload uses the same key and
    /// sequence number but argument 1.
    /// </summary>
    private void PolySchluessel(uint sequenz, Span<byte> block)
    {
        block.Clear();
        ChaCha20.StromUrsprung(_k2, sequenz, 0, block, block);
    }

    /// <summary>
    /// Wipes both expanded keys, after which the instance produces output under all-zero keys and
    /// should not be used.
    /// </summary>
    public void Dispose()
    {
        Array.Clear(_k1);
        Array.Clear(_k2);
    }
}

public sealed class CPace : IDisposable
{
    public const int NachrichtLaenge = 32;
    public const int IskLaenge = 64;
    private const int HashBlockLaenge = 128;

    /// <summary>
    /// _skalar is the secret exponent and _nachricht the public message derived from it. _sitzung
    /// and _zusatz are private copies of the caller's session and associated data, so later changes
    /// to the caller's buffers cannot affect TryAbschliessen.
    /// </summary>
    private readonly byte[] _skalar = new byte[32];
    private readonly byte[] _nachricht = new byte[NachrichtLaenge];
    private readonly byte[] _sitzung;
    private readonly byte[] _zusatz;

    /// <summary>
    /// Derives the generator from the password secret, the channel and the session, then multiplies
    /// it by the scalar to form the message that is sent to the peer. The generator is wiped once
    /// the message exists.
    /// </summary>
    private CPace(ReadOnlySpan<byte> kennwortGeheimnis, ReadOnlySpan<byte> kanalKennung, ReadOnlySpan<byte> sitzung, ReadOnlySpan<byte> zusatz, ReadOnlySpan<byte> skalar)
    {
        skalar.CopyTo(_skalar);
        _sitzung = sitzung.ToArray();
        _zusatz = zusatz.ToArray();
        Span<byte> generator = stackalloc byte[NachrichtLaenge];
        Generator(kennwortGeheimnis, kanalKennung, sitzung, generator);
        X25519.Skalarmultiplikation(_skalar, generator, _nachricht);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(generator);
    }

    public ReadOnlySpan<byte> Nachricht => _nachricht;

    /// <summary>
    /// Draws a fresh random 32-byte scalar for each exchange and wipes the stack copy once the
    /// constructor has copied it.
    /// </summary>
    public static CPace Starte(ReadOnlySpan<byte> kennwortGeheimnis, ReadOnlySpan<byte> kanalKennung, ReadOnlySpan<byte> sitzung, ReadOnlySpan<byte> zusatz)
    {
        Span<byte> skalar = stackalloc byte[32];
        System.Security.Cryptography.RandomNumberGenerator.Fill(skalar);
        var ergebnis = new CPace(kennwortGeheimnis, kanalKennung, sitzung, zusatz, skalar);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(skalar);
        return ergebnis;
    }

    /// <summary>
    /// Same as Starte, but the caller supplies the scalar, so the resulting message is
    /// reproducible.
    /// </summary>
    internal static CPace StarteMitSkalar(ReadOnlySpan<byte> kennwortGeheimnis, ReadOnlySpan<byte> kanalKennung, ReadOnlySpan<byte> sitzung, ReadOnlySpan<byte> zusatz, ReadOnlySpan<byte> skalar)
        => new(kennwortGeheimnis, kanalKennung, sitzung, zusatz, skalar);

    /// <summary>
    /// Both sides must pass the same session and opposite initiator flags. The flag fixes which
    /// message and associated data come first in the transcript, so both peers hash identical
    /// bytes. A peer message of the wrong length, or one that X25519 rejects, clears isk and
    /// returns false. A wrong isk length is a usage error and throws instead.
    /// </summary>
    public bool TryAbschliessen(ReadOnlySpan<byte> nachrichtGegenueber, ReadOnlySpan<byte> zusatzGegenueber, bool initiator, Span<byte> isk)
    {
        if (isk.Length != IskLaenge)
            throw new ArgumentException($"CPace liefert {IskLaenge} Bytes ISK.", nameof(isk));
        if (nachrichtGegenueber.Length != NachrichtLaenge)
        {
            isk.Clear();
            return false;
        }
        Span<byte> geheimnis = stackalloc byte[NachrichtLaenge];
        if (!X25519.TryGemeinsamesGeheimnis(_skalar, nachrichtGegenueber, geheimnis))
        {
            isk.Clear();
            return false;
        }
        var ir = initiator
            ? TranskriptIr(_nachricht, _zusatz, nachrichtGegenueber, zusatzGegenueber)
            : TranskriptIr(nachrichtGegenueber, zusatzGegenueber, _nachricht, _zusatz);
        var gemeinsam = geheimnis.ToArray();
        // The key is SHA-512 over LvCat(DsiIsk, session, shared secret) followed by the ordered
        // transcript. All intermediate copies are wiped afterwards.
        var adIsk = LvCat([DsiIsk.ToArray(), _sitzung, gemeinsam]);
        var isktranskript = Verbinde(adIsk, ir);
        System.Security.Cryptography.SHA512.HashData(isktranskript, isk);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(isktranskript);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(adIsk);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(gemeinsam);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(geheimnis);
        return true;
    }

    /// <summary>
    /// Only the scalar is wiped. The message and the copied session and associated data remain
    /// readable.
    /// </summary>
    public void Dispose() => System.Security.Cryptography.CryptographicOperations.ZeroMemory(_skalar);

    private static ReadOnlySpan<byte> Dsi => "CPace255"u8;
    private static ReadOnlySpan<byte> DsiIsk => "CPace255_ISK"u8;

    /// <summary>
    /// Hashes the generator string with SHA-512 and clears the top bit of byte 31, so the 32 bytes
    /// passed to the map are below 2^255. The Elligator map then turns them into a u-coordinate
    /// written to g.
    /// </summary>
    internal static void Generator(ReadOnlySpan<byte> kennwortGeheimnis, ReadOnlySpan<byte> kanalKennung, ReadOnlySpan<byte> sitzung, Span<byte> g)
    {
        var zeichenKette = GeneratorString(kennwortGeheimnis, kanalKennung, sitzung);
        Span<byte> hash = stackalloc byte[64];
        System.Security.Cryptography.SHA512.HashData(zeichenKette, hash);
        hash[31] &= 0x7f;
        Elligator25519.AbbildungU(hash[..NachrichtLaenge], g);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(hash);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(zeichenKette);
    }

    /// <summary>
    /// The padding field makes the first three length-prefixed fields fill exactly one 128-byte
    /// hash block. Example: for a 32-byte password, the padding is 128 − 1 − 1 − 32 − 1 − 8 = 85
    /// zero bytes. The fields then take 9 + 33 + 86 = 128 bytes, because the subtracted 1 reserves
    /// the padding field's own one-byte prefix. For longer passwords Math.Max clamps the padding at
    /// 0.
    /// </summary>
    internal static byte[] GeneratorString(ReadOnlySpan<byte> kennwortGeheimnis, ReadOnlySpan<byte> kanalKennung, ReadOnlySpan<byte> sitzung)
    {
        var polsterung = Math.Max(0, HashBlockLaenge - 1 - LaengenPraefix(kennwortGeheimnis.Length) - kennwortGeheimnis.Length - LaengenPraefix(Dsi.Length) - Dsi.Length);
        var kennwort = kennwortGeheimnis.ToArray();
        var ergebnis = LvCat([Dsi.ToArray(), kennwort, new byte[polsterung], kanalKennung.ToArray(), sitzung.ToArray()]);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(kennwort);
        return ergebnis;
    }

    internal static void SkalarMultVfy(ReadOnlySpan<byte> skalar, ReadOnlySpan<byte> u, Span<byte> ergebnis)
        => X25519.Skalarmultiplikation(skalar, u, ergebnis);

    /// <summary>
    /// Concatenates the two length-value encodings (ya, ada) and (yb, adb), with no separator
    /// beyond the length prefixes.
    /// </summary>
    internal static byte[] TranskriptIr(ReadOnlySpan<byte> ya, ReadOnlySpan<byte> ada, ReadOnlySpan<byte> yb, ReadOnlySpan<byte> adb)
        => Verbinde(LvCat([ya.ToArray(), ada.ToArray()]), LvCat([yb.ToArray(), adb.ToArray()]));

    /// <summary>
    /// Concatenates the fields, prefixing each with its length in 7-bit groups, low group first and
    /// the high bit set on every group except the last. Example: length 200 gives 200 &amp; 0x7f =
    /// 72 with 1 remaining, so the prefix is 0xC8 followed by 0x01. An empty field still gets the
    /// single prefix byte 0x00, because the do-while runs at least once.
    /// </summary>
    internal static byte[] LvCat(byte[][] felder)
    {
        var länge = 0;
        foreach (var feld in felder) länge += LaengenPraefix(feld.Length) + feld.Length;
        var ergebnis = new byte[länge];
        var schreiber = 0;
        foreach (var feld in felder)
        {
            var rest = feld.Length;
            do
            {
                var stelle = rest & 0x7f;
                rest >>= 7;
                ergebnis[schreiber++] = (byte)(rest == 0 ? stelle : stelle | 0x80);
            } while (rest != 0);
            feld.CopyTo(ergebnis, schreiber);
            schreiber += feld.Length;
        }
        return ergebnis;
    }

    /// <summary>
    /// Counts the prefix bytes LvCat writes for a given length. Comparing against HashBlockLaenge
    /// works because 128 is also the 7-bit group size. Example: 200 gives 2 bytes and 127 gives 1.
    /// </summary>
    private static int LaengenPraefix(int laenge)
    {
        var ergebnis = 1;
        while (laenge >= HashBlockLaenge)
        {
            laenge >>= 7;
            ergebnis++;
        }
        return ergebnis;
    }

    private static byte[] Verbinde(byte[] a, byte[] b)
    {
        var ergebnis = new byte[a.Length + b.Length];
        a.CopyTo(ergebnis, 0);
        b.CopyTo(ergebnis, a.Length);
        return ergebnis;
    }
}

public static class Ed25519
{
    public const int SchluesselLaenge = 32;
    public const int SignaturLaenge = SchluesselLaenge * 2;
    public const int HashLaenge = SchluesselLaenge * 2;

    /// <summary>
    /// The public key is the clamped first half of SHA-512(privat) times the base point, in its
    /// 32-byte encoding.
    /// </summary>
    public static void OeffentlicherSchluessel(ReadOnlySpan<byte> privat, Span<byte> oeffentlich)
    {
        PruefeLaenge(privat.Length, SchluesselLaenge, nameof(privat));
        PruefeLaenge(oeffentlich.Length, SchluesselLaenge, nameof(oeffentlich));
        Span<byte> hash = stackalloc byte[HashLaenge];
        System.Security.Cryptography.SHA512.HashData(privat, hash);
        OeffentlicherSchluesselAusHash(hash, oeffentlich);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(hash);
    }

    /// <summary>
    /// Accepts an already expanded 64-byte hash. Only its first 32 bytes are used, after clamping.
    /// </summary>
    public static void OeffentlicherSchluesselAusHash(ReadOnlySpan<byte> hash, Span<byte> oeffentlich)
    {
        PruefeLaenge(hash.Length, HashLaenge, nameof(hash));
        PruefeLaenge(oeffentlich.Length, SchluesselLaenge, nameof(oeffentlich));
        Span<byte> skalar = stackalloc byte[SchluesselLaenge];
        Klemme(hash, skalar);
        var basis = Punkt25519.Basis;
        Punkt25519.Vielfaches(basis, skalar).Kodiere(oeffentlich);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(skalar);
    }

    public static void Signiere(ReadOnlySpan<byte> privat, ReadOnlySpan<byte> nachricht, Span<byte> signatur)
    {
        PruefeLaenge(privat.Length, SchluesselLaenge, nameof(privat));
        PruefeLaenge(signatur.Length, SignaturLaenge, nameof(signatur));
        Span<byte> hash = stackalloc byte[HashLaenge];
        System.Security.Cryptography.SHA512.HashData(privat, hash);
        SigniereMitHash(hash, nachricht, signatur);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(hash);
    }

    /// <summary>
    /// Despite its name, the span seed receives the encoded public key A = skalar·B. The nonce
    /// scalar intern comes from SHA-512(second half of hash ∥ message) and gives R = intern·B,
    /// stored in signature[0..32]. R must be written before the second hash, because that hash
    /// covers R ∥ A ∥ message. The resulting k lands in aussen, and S = k·skalar + intern is
    /// written to signature[32..64].
    /// </summary>
    public static void SigniereMitHash(ReadOnlySpan<byte> hash, ReadOnlySpan<byte> nachricht, Span<byte> signatur)
    {
        PruefeLaenge(hash.Length, HashLaenge, nameof(hash));
        PruefeLaenge(signatur.Length, SignaturLaenge, nameof(signatur));
        Span<byte> skalar = stackalloc byte[SchluesselLaenge];
        Span<byte> seed = stackalloc byte[SchluesselLaenge];
        Span<byte> hashHash = stackalloc byte[HashLaenge];
        Span<byte> intern = stackalloc byte[SchluesselLaenge];
        Span<byte> aussen = stackalloc byte[SchluesselLaenge];
        Klemme(hash, skalar);
        var zufallsPraefix = hash[SchluesselLaenge..];
        var basis = Punkt25519.Basis;
        Punkt25519.Vielfaches(basis, skalar).Kodiere(seed);
        using (var h = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA512))
        {
            h.AppendData(zufallsPraefix);
            h.AppendData(nachricht);
            // GetHashAndReset leaves h empty, so the same instance can compute the second hash.
            h.GetHashAndReset(hashHash);
            Skalar25519.Reduziere(hashHash, intern);
            basis = Punkt25519.Basis;
            Punkt25519.Vielfaches(basis, intern).Kodiere(signatur[..SchluesselLaenge]);
            h.AppendData(signatur[..SchluesselLaenge]);
            h.AppendData(seed);
            h.AppendData(nachricht);
            h.GetHashAndReset(hashHash);
            Skalar25519.Reduziere(hashHash, aussen);
        }
        Skalar25519.MultipliziereAddiere(aussen, skalar, intern, signatur[SchluesselLaenge..]);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(skalar);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(intern);
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(hashHash);
    }

    /// <summary>
    /// RFC 8032, 5.1.7: R and A must decode, S must lie below l, and [8][S]B = [8]R + [8][k]A
    /// with k = SHA-512(R ∥ A ∥ M) mod l. Wrong lengths give false.
    /// </summary>
    public static bool Pruefe(ReadOnlySpan<byte> oeffentlich, ReadOnlySpan<byte> nachricht, ReadOnlySpan<byte> signatur)
    {
        if (oeffentlich.Length != SchluesselLaenge || signatur.Length != SignaturLaenge)
            return false;
        var r = signatur[..SchluesselLaenge];
        var s = signatur[SchluesselLaenge..];
        // S is checked first and must be canonical, below l, so a second encoding of the same S
        // cannot also verify.
        if (!Skalar25519.IstKanonisch(s))
            return false;
        if (!Punkt25519.TryDekodiere(oeffentlich, out var a) || !Punkt25519.TryDekodiere(r, out var rPunkt))
            return false;
        Span<byte> hash = stackalloc byte[HashLaenge];
        Span<byte> k = stackalloc byte[SchluesselLaenge];
        using (var h = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA512))
        {
            h.AppendData(r);
            h.AppendData(oeffentlich);
            h.AppendData(nachricht);
            h.GetHashAndReset(hash);
        }
        Skalar25519.Reduziere(hash, k);
        // [S]B − R − [k]A, times the cofactor 8, must be the neutral point.
        var sB = Punkt25519.Vielfaches(Punkt25519.Basis, s);
        var kA = Punkt25519.Vielfaches(a, k);
        var differenz = Punkt25519.Addiere(sB, Punkt25519.Addiere(rPunkt, kA).Negiert());
        // Three doublings multiply the difference by 8, which removes any small-order component
        // before it is compared with the neutral point.
        for (var i = 0; i < 3; i++)
            differenz = Punkt25519.Verdopple(differenz);
        Span<byte> kodiert = stackalloc byte[SchluesselLaenge];
        Span<byte> neutral = stackalloc byte[SchluesselLaenge];
        differenz.Kodiere(kodiert);
        Punkt25519.Neutral.Kodiere(neutral);
        return kodiert.SequenceEqual(neutral);
    }

    /// <summary>
    /// Clears the low three bits of byte 0 and the top bit of byte 31, and sets bit 6 of byte 31.
    /// Example: byte 0 = 0xff becomes 0xf8, and byte 31 = 0x00 becomes 0x40.
    /// </summary>
    private static void Klemme(ReadOnlySpan<byte> hash, Span<byte> s)
    {
        hash[..SchluesselLaenge].CopyTo(s);
        s[0] &= 0xf8;
        s[31] &= 0x7f;
        s[31] |= 0x40;
    }

    private static void PruefeLaenge(int laenge, int erwartet, string name)
    {
        if (laenge != erwartet)
            throw new ArgumentException($"Ed25519 erwartet hier genau {erwartet} Bytes.", name);
    }
}

internal static class Elligator25519
{
    private const ulong J = 486662;

    /// <summary>
    /// Interprets the 32 bytes as a field element r, with bit 255 dropped by AusBytes. It returns
    /// one of two candidates divided by u1 = 1 + 2r², either −J or −J·2r². A square-root test picks
    /// the candidate with VertauscheWenn instead of branches. The variables u2 and gradKubik are
    /// reused for several unrelated intermediate values.
    /// </summary>
    public static void AbbildungU(ReadOnlySpan<byte> feldelement, Span<byte> u)
    {
        if (feldelement.Length != 32 || u.Length != 32)
            throw new ArgumentException("Elligator2 erwartet 32 Bytes Ein- und Ausgabe.");
        var r = Feld25519.AusBytes(feldelement);
        var rQuadrat = Feld25519.Quadriere(r);
        var bZweimal = Feld25519.Addiere(rQuadrat, rQuadrat);
        var u1 = Feld25519.Addiere(bZweimal, Feld25519.Eins);
        var minusJ = Feld25519.Negiere(Feld25519.Klein(J));
        var u2 = Feld25519.Quadriere(u1);
        var gz = Feld25519.Multipliziere(u2, u1);
        var cxv = Feld25519.Multipliziere(Feld25519.Multipliziere(Feld25519.Klein(J), bZweimal), minusJ);
        cxv = Feld25519.Multipliziere(Feld25519.Addiere(cxv, u2), minusJ);
        u2 = Feld25519.Quadriere(gz);
        var gradKubik = Feld25519.Quadriere(u2);
        u2 = Feld25519.Multipliziere(u2, gz);
        u2 = Feld25519.Multipliziere(u2, cxv);
        gradKubik = Feld25519.Multipliziere(gradKubik, u2);
        // wv1 is a candidate root, and wv2 is the same value times WurzelMinusEins. e1 is 1 when
        // wv1²·gz equals cxv, and then VertauscheWenn makes wv equal to wv1; otherwise wv stays
        // wv2.
        var wv1 = Feld25519.Multipliziere(Feld25519.PotenzPMinus5Durch8(gradKubik), u2);
        var wv2 = Feld25519.Multipliziere(wv1, Feld25519.WurzelMinusEins);
        gradKubik = Feld25519.Quadriere(wv1);
        gradKubik = Feld25519.Multipliziere(gradKubik, gz);
        var e1 = Bit(Feld25519.Gleich(gradKubik, cxv));
        var wv = wv2;
        Feld25519.VertauscheWenn(ref wv, ref wv1, e1);
        var s2 = Feld25519.Multipliziere(minusJ, bZweimal);
        gradKubik = Feld25519.Quadriere(wv);
        gradKubik = Feld25519.Multipliziere(gradKubik, gz);
        // e2 tests whether the chosen root actually satisfies wv²·gz = cxv. If it does, s becomes
        // −J; otherwise s keeps −J·2r².
        var e2 = Bit(Feld25519.Gleich(gradKubik, cxv));
        var s = s2;
        Feld25519.VertauscheWenn(ref s, ref minusJ, e2);
        var inverAddU1 = Feld25519.Invertiere(u1);
        Feld25519.Multipliziere(s, inverAddU1).InBytes(u);
    }

    /// <summary>
    /// Converts the comparison into the 0-or-1 word that VertauscheWenn requires.
    /// </summary>
    private static ulong Bit(bool wert) => wert ? 1UL : 0UL;
}

/// <summary>
/// Holds a field element as five unsigned 64-bit limbs, with value g0 + g1·2^51 + g2·2^102 +
/// g3·2^153 + g4·2^204. Limbs may exceed 51 bits slightly between operations, and only InBytes
/// produces the unique reduced form.
/// </summary>
internal readonly struct Feld25519
{
    private const ulong Maske51 = 0x7_ffff_ffff_ffff;
    private const ulong ZweiP0 = 0xf_ffff_ffff_ffda;
    private const ulong ZweiPRest = 0xf_ffff_ffff_fffe;
    private readonly ulong _g0, _g1, _g2, _g3, _g4;

    private Feld25519(ulong g0, ulong g1, ulong g2, ulong g3, ulong g4)
        => (_g0, _g1, _g2, _g3, _g4) = (g0, g1, g2, g3, g4);

    public static Feld25519 Null => default;
    public static Feld25519 Eins => new(1, 0, 0, 0, 0);
    /// <summary>
    /// Computed once at type initialization by raising 2 to the fixed exponent in the table.
    /// Elligator25519 uses it to form its second candidate root.
    /// </summary>
    public static readonly Feld25519 WurzelMinusEins = Potenz(Klein(2), [
        0xfb, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
        0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
        0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
        0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0x1f,
    ]);

    /// <summary>
    /// Masks the value to 51 bits, so only small constants survive intact.
    /// </summary>
    public static Feld25519 Klein(ulong wert) => new(wert & Maske51, 0, 0, 0, 0);

    /// <summary>
    /// Reads the four little-endian 64-bit words and regroups them into 51-bit limbs. The last limb
    /// takes bits 204..254, so bit 255 of the input is ignored. The input must be at least 32 bytes
    /// long.
    /// </summary>
    public static Feld25519 AusBytes(ReadOnlySpan<byte> bytes)
    {
        var b0 = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes);
        var b1 = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes[8..]);
        var b2 = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes[16..]);
        var b3 = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes[24..]);
        return new(
            b0 & Maske51,
            ((b0 >> 51) | (b1 << 13)) & Maske51,
            ((b1 >> 38) | (b2 << 26)) & Maske51,
            ((b2 >> 25) | (b3 << 39)) & Maske51,
            (b3 >> 12) & Maske51);
    }

    /// <summary>
    /// Two carry passes bring every limb to 51 bits. Adding 19 to the value and following the carry
    /// chain shows whether the value is at least 2^255 − 19. If so, the carry is 1, and adding 19
    /// before dropping bit 255 subtracts that modulus. The output is always the reduced 32-byte
    /// little-endian form.
    /// </summary>
    public void InBytes(Span<byte> ziel)
    {
        var (h0, h1, h2, h3, h4) = Uebertrage(_g0, _g1, _g2, _g3, _g4);
        (h0, h1, h2, h3, h4) = Uebertrage(h0, h1, h2, h3, h4);
        ulong carry = (h0 + 19) >> 51;
        carry = (h1 + carry) >> 51;
        carry = (h2 + carry) >> 51;
        carry = (h3 + carry) >> 51;
        carry = (h4 + carry) >> 51;
        h0 += 19 * carry;
        h1 += h0 >> 51;
        h0 &= Maske51;
        h2 += h1 >> 51;
        h1 &= Maske51;
        h3 += h2 >> 51;
        h2 &= Maske51;
        h4 += h3 >> 51;
        h3 &= Maske51;
        h4 &= Maske51;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(ziel, h0 | (h1 << 51));
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(ziel[8..], (h1 >> 13) | (h2 << 38));
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(ziel[16..], (h2 >> 26) | (h3 << 25));
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(ziel[24..], (h3 >> 39) | (h4 << 12));
    }

    /// <summary>
    /// Adds limb by limb and then runs one carry pass. The sum of two limbs of about 52 bits each
    /// fits easily in a ulong.
    /// </summary>
    public static Feld25519 Addiere(in Feld25519 a, in Feld25519 b)
    {
        var (h0, h1, h2, h3, h4) = Uebertrage(
            a._g0 + b._g0,
            a._g1 + b._g1,
            a._g2 + b._g2,
            a._g3 + b._g3,
            a._g4 + b._g4);
        return new(h0, h1, h2, h3, h4);
    }

    /// <summary>
    /// A constant is added to each limb before b's limb is subtracted, which keeps every limb from
    /// wrapping below zero as long as b's limbs are below those constants.
    /// </summary>
    public static Feld25519 Subtrahiere(in Feld25519 a, in Feld25519 b)
    {
        var (h0, h1, h2, h3, h4) = Uebertrage(
            a._g0 + ZweiP0 - b._g0,
            a._g1 + ZweiPRest - b._g1,
            a._g2 + ZweiPRest - b._g2,
            a._g3 + ZweiPRest - b._g3,
            a._g4 + ZweiPRest - b._g4);
        return new(h0, h1, h2, h3, h4);
    }

    public static Feld25519 Negiere(in Feld25519 a)
    {
        var nullElement = Null;
        return Subtrahiere(nullElement, a);
    }

    /// <summary>
    /// Schoolbook 5×5 limb product accumulated in UInt128. Terms whose limb position would reach 5
    /// or more are folded down by multiplying the b limb by 19, since 2^255 ≡ 19 modulo 2^255 − 19.
    /// Example: t0 takes a1·b4 as a1·(19·b4).
    /// </summary>
    public static Feld25519 Multipliziere(in Feld25519 a, in Feld25519 b)
    {
        var b1_19 = b._g1 * 19;
        var b2_19 = b._g2 * 19;
        var b3_19 = b._g3 * 19;
        var b4_19 = b._g4 * 19;
        var t0 = Mal(a._g0, b._g0) + Mal(a._g1, b4_19) + Mal(a._g2, b3_19) + Mal(a._g3, b2_19) + Mal(a._g4, b1_19);
        var t1 = Mal(a._g0, b._g1) + Mal(a._g1, b._g0) + Mal(a._g2, b4_19) + Mal(a._g3, b3_19) + Mal(a._g4, b2_19);
        var t2 = Mal(a._g0, b._g2) + Mal(a._g1, b._g1) + Mal(a._g2, b._g0) + Mal(a._g3, b4_19) + Mal(a._g4, b3_19);
        var t3 = Mal(a._g0, b._g3) + Mal(a._g1, b._g2) + Mal(a._g2, b._g1) + Mal(a._g3, b._g0) + Mal(a._g4, b4_19);
        var t4 = Mal(a._g0, b._g4) + Mal(a._g1, b._g3) + Mal(a._g2, b._g2) + Mal(a._g3, b._g1) + Mal(a._g4, b._g0);
        return Reduziere(t0, t1, t2, t3, t4);
    }

    /// <summary>
    /// Uses the symmetry of a·a to halve the products. Example: t0 = a0² + 2·a1·19·a4 + 2·a2·19·a3,
    /// with the cross terms doubled instead of computed twice.
    /// </summary>
    public static Feld25519 Quadriere(in Feld25519 a)
    {
        var a0Doppelt = a._g0 * 2;
        var a1Doppelt = a._g1 * 2;
        var a3_19 = a._g3 * 19;
        var a4_19 = a._g4 * 19;
        var a4_38 = a4_19 * 2;
        var t0 = Mal(a._g0, a._g0) + Mal(a1Doppelt, a4_19) + Mal(a._g2 * 2, a3_19);
        var t1 = Mal(a0Doppelt, a._g1) + Mal(a._g2, a4_38) + Mal(a._g3, a3_19);
        var t2 = Mal(a0Doppelt, a._g2) + Mal(a._g1, a._g1) + Mal(a._g3, a4_38);
        var t3 = Mal(a0Doppelt, a._g3) + Mal(a1Doppelt, a._g2) + Mal(a._g4, a4_19);
        var t4 = Mal(a0Doppelt, a._g4) + Mal(a1Doppelt, a._g3) + Mal(a._g2, a._g2);
        return Reduziere(t0, t1, t2, t3, t4);
    }

    public static Feld25519 Invertiere(in Feld25519 a) => Potenz(a, ExponentPMinus2);
    public static Feld25519 PotenzPMinus5Durch8(in Feld25519 a) => Potenz(a, ExponentPMinus5Durch8);

    /// <summary>
    /// Left-to-right square-and-multiply over 256 exponent bits, read from byte stelle &gt;&gt; 3
    /// and bit stelle &amp; 7 of a little-endian exponent. It always performs 256 squarings, but
    /// whether it multiplies depends on each exponent bit, so it is meant for the fixed exponents
    /// in this type. The exponent span must be at least 32 bytes long.
    /// </summary>
    public static Feld25519 Potenz(in Feld25519 a, ReadOnlySpan<byte> exponent)
    {
        var ergebnis = Eins;
        for (var stelle = 8 * 32 - 1; stelle >= 0; stelle--)
        {
            ergebnis = Quadriere(ergebnis);
            if (((exponent[stelle >> 3] >> (stelle & 7)) & 1) != 0)
                ergebnis = Multipliziere(ergebnis, a);
        }
        return ergebnis;
    }

    /// <summary>
    /// bit must be exactly 0 or 1. The value 0 − bit gives an all-zero or all-ones mask, and XOR
    /// with the masked difference then either leaves both values alone or swaps them, with no
    /// branch taken on bit.
    /// </summary>
    public static void VertauscheWenn(ref Feld25519 a, ref Feld25519 b, ulong bit)
    {
        var maske = (ulong)(0 - bit);
        var x0 = maske & (a._g0 ^ b._g0);
        var x1 = maske & (a._g1 ^ b._g1);
        var x2 = maske & (a._g2 ^ b._g2);
        var x3 = maske & (a._g3 ^ b._g3);
        var x4 = maske & (a._g4 ^ b._g4);
        a = new Feld25519(a._g0 ^ x0, a._g1 ^ x1, a._g2 ^ x2, a._g3 ^ x3, a._g4 ^ x4);
        b = new Feld25519(b._g0 ^ x0, b._g1 ^ x1, b._g2 ^ x2, b._g3 ^ x3, b._g4 ^ x4);
    }

    /// <summary>
    /// Parity is read from the fully reduced encoding, so equal values always report the same
    /// parity.
    /// </summary>
    public int IstUngerade()
    {
        Span<byte> ziel = stackalloc byte[32];
        InBytes(ziel);
        return ziel[0] & 1;
    }

    /// <summary>
    /// Compares the reduced encodings, so two different limb representations of one value are
    /// equal. FixedTimeEquals keeps the comparison from stopping at the first differing byte.
    /// </summary>
    public static bool Gleich(in Feld25519 a, in Feld25519 b)
    {
        Span<byte> ziel = stackalloc byte[32];
        Span<byte> ziel2 = stackalloc byte[32];
        a.InBytes(ziel);
        b.InBytes(ziel2);
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(ziel, ziel2);
    }

    private static ReadOnlySpan<byte> ExponentPMinus2 =>
    [
        0xeb, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
        0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
        0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
        0xff, 0x7f,
    ];

    private static ReadOnlySpan<byte> ExponentPMinus5Durch8 =>
    [
        0xfd, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
        0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
        0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
        0xff, 0x0f,
    ];

    /// <summary>
    /// Returns the full 128-bit product of two 64-bit limbs, so the partial products in
    /// Multipliziere never lose high bits.
    /// </summary>
    private static System.UInt128 Mal(ulong a, ulong b)
    {
        var hoch = Math.BigMul(a, b, out var tief);
        return new System.UInt128(hoch, tief);
    }

    /// <summary>
    /// Carries each UInt128 accumulator into the next and keeps the low 51 bits. The carry out of
    /// r4 is multiplied by 19 and added to g0, and one more carry moves g0's overflow into g1,
    /// which may end a little above 51 bits.
    /// </summary>
    private static Feld25519 Reduziere(System.UInt128 r0, System.UInt128 r1, System.UInt128 r2, System.UInt128 r3, System.UInt128 r4)
    {
        r1 += (ulong)(r0 >> 51);
        ulong g0 = (ulong)r0 & Maske51;
        r2 += (ulong)(r1 >> 51);
        ulong g1 = (ulong)r1 & Maske51;
        r3 += (ulong)(r2 >> 51);
        ulong g2 = (ulong)r2 & Maske51;
        r4 += (ulong)(r3 >> 51);
        ulong g3 = (ulong)r3 & Maske51;
        ulong carry = (ulong)(r4 >> 51);
        ulong g4 = (ulong)r4 & Maske51;
        g0 += carry * 19;
        g1 += g0 >> 51;
        g0 &= Maske51;
        return new(g0, g1, g2, g3, g4);
    }

    /// <summary>
    /// A single carry pass. The overflow from g4 comes back into g0 times 19, and the final step
    /// pushes g0's new overflow into g1.
    /// </summary>
    private static (ulong, ulong, ulong, ulong, ulong) Uebertrage(ulong g0, ulong g1, ulong g2, ulong g3, ulong g4)
    {
        g1 += g0 >> 51; g0 &= Maske51;
        g2 += g1 >> 51; g1 &= Maske51;
        g3 += g2 >> 51; g2 &= Maske51;
        g4 += g3 >> 51; g3 &= Maske51;
        g0 += (g4 >> 51) * 19; g4 &= Maske51;
        g1 += g0 >> 51; g0 &= Maske51;
        return (g0, g1, g2, g3, g4);
    }
}
