/*
 * Runs one side of a Noise handshake for the XX, IK or XXpsk3 pattern and, once every message has
 * been written or read, turns it into a NoiseSitzung with one AEAD key per direction. The
 * constructor fixes the pattern's token table, checks key and PSK lengths and seeds the shared
 * SymmetricState. SchreibeNachricht and LiesNachricht then each process the next table entry in
 * turn, with even-indexed messages written by the initiator. A message is its tokens, an optional
 * ML-KEM-768 part in the first two messages, then the encrypted payload, all fed through one
 * transcript hash and chaining key. Any exception inside a message disables the object for good,
 * and Teile then refuses to split.
 */
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Text;
using Curve25519Field;

namespace AlnoTo.Krypto.Noise;

/// <summary>Noise-Handshake-Zustand für X25519, ChaCha20-Poly1305 und SHA-256, optional ergänzt um ML-KEM-768.</summary>
public sealed class NoiseHandshake : IDisposable
{
    /// <summary>
    /// Upper bound for one handshake message: when writing it applies to the whole output, when
    /// reading to the received bytes.
    /// </summary>
    public const int MaxNachricht = 4096;
    private readonly Option[][] _nachrichtenfolge;
    private readonly bool _initiator;
    private readonly bool _enthältPsk;
    private readonly bool _mlKem;
    private readonly SymmetricState _symmetrie;
    private readonly byte[] _psk;
    /// <summary>
    /// Fixed ephemeral private key passed to Create; null means a fresh random key each time
    /// Option.Zero is written.
    /// </summary>
    private readonly byte[]? _eErnte;
    private byte[]? _mlKemSchlüssel;
    private byte[]? _mlKemÖffentlich;
    /// <summary>
    /// Set once the peer's static key is known, either given up front to an IK initiator or
    /// decrypted from a message.
    /// </summary>
    private bool _gegenueberStatischBekannt;
    private int _nachrichtenindex;
    /// <summary>
    /// Set by any exception inside SchreibeNachricht or LiesNachricht; afterwards both throw and
    /// Teile refuses.
    /// </summary>
    private bool _sendefehlerAufgetreten;
    private readonly byte[] _statischPrivat = new byte[32];
    private readonly byte[] _statischÖffentlich = new byte[32];
    private readonly byte[] _ephemStatischErnte = new byte[32];
    private readonly byte[] _ephemStatischÖffentlich = new byte[32];
    private readonly byte[] _gegenueberStatisch = new byte[32];
    private readonly byte[] _gegenueberEphemer = new byte[32];

    private NoiseHandshake(NoiseMuster muster, bool initiator, ReadOnlySpan<byte> prolog, ReadOnlySpan<byte> statischPrivat, ReadOnlySpan<byte> gegenueberStatisch, ReadOnlySpan<byte> psk, bool mlKem, ReadOnlySpan<byte> eErnte)
    {
        if (statischPrivat.Length != X25519.Laenge)
        {
            throw new ArgumentException("Der private X25519-Schlüssel muss genau 32 Byte lang sein.", nameof(statischPrivat));
        }
        _nachrichtenfolge = muster switch
        {
            NoiseMuster.XX => _xxNachrichtenfolge,
            NoiseMuster.IK => _ikNachrichtenfolge,
            NoiseMuster.XXpsk3 => _xxpsk3Nachrichtenfolge,
            _ => throw new ArgumentOutOfRangeException(nameof(muster))
        };
        // Only XXpsk3 takes a PSK; every other pattern must pass an empty span.
        _enthältPsk = muster == NoiseMuster.XXpsk3;
        if (psk.Length != (_enthältPsk ? X25519.Laenge : 0))
        {
            throw new ArgumentException(_enthältPsk ? "XXpsk3 erwartet genau einen 32-Byte-PSK." : "Dieses Muster darf keinen PSK erhalten.", nameof(psk));
        }
        // Only an IK initiator knows the responder's static key before the first message. Every
        // other role must pass an empty span and learns the key through Option.One.
        bool statischeAntwortseiteVorhanden = muster == NoiseMuster.IK && initiator;
        if (gegenueberStatisch.Length != (statischeAntwortseiteVorhanden ? X25519.Laenge : 0))
        {
            throw new ArgumentException(statischeAntwortseiteVorhanden ? "Der statische Antwortseiten-Schlüssel ist vorab nötig." : "Der echte Responder muss seinen statischen Schlüssel erst lesen.", nameof(gegenueberStatisch));
        }

        _initiator = initiator;
        _mlKem = mlKem;
        _psk = psk.ToArray();
        // An empty span selects random ephemeral keys; Create passes a fixed one.
        _eErnte = eErnte.IsEmpty ? null : eErnte.ToArray();
        statischPrivat.CopyTo(_statischPrivat);
        X25519.OeffentlicherSchluessel(_statischPrivat, _statischÖffentlich);
        // The pattern part is the enum member's name. Noise_XX_25519_ChaChaPoly_SHA256 (32 bytes)
        // is used as is, while Noise_XX_MLKEM768_25519_ChaChaPoly_SHA256 (41 bytes) gets hashed.
        // Both sides must agree on pattern and ML-KEM flag, or their hashes diverge.
        string protokollname = $"Noise_{muster}{(mlKem ? "_MLKEM768" : "")}_25519_ChaChaPoly_SHA256";
        _symmetrie = new SymmetricState(System.Text.Encoding.ASCII.GetBytes(protokollname));
        // The prolog enters the hash before any key. Both sides must pass the same bytes, or the
        // first authenticated decryption fails.
        _symmetrie.MixHash(prolog);

        // Both IK roles hash the same responder static key before message 0: the initiator hashes
        // its copy of the peer key, the responder its own key.
        if (muster == NoiseMuster.IK)
        {
            if (initiator)
            {
                gegenueberStatisch.CopyTo(_gegenueberStatisch);
                _gegenueberStatischBekannt = true;
                _symmetrie.MixHash(_gegenueberStatisch);
            }
            else
            {
                _symmetrie.MixHash(_statischÖffentlich);
            }
        }
    }

    /// <summary>Erzeugt einen Handshake; bei XXpsk3 muss <paramref name="psk"/> genau 32 Byte enthalten, sonst genau 0 Byte.</summary>
    public static NoiseHandshake Erzeuge(NoiseMuster muster, bool initiator, ReadOnlySpan<byte> prolog, ReadOnlySpan<byte> statischPrivat, ReadOnlySpan<byte> gegenueberStatisch, ReadOnlySpan<byte> psk, bool mlKem)
        => new(muster, initiator, prolog, statischPrivat, gegenueberStatisch, psk, mlKem, default);

    /// <summary>Interner Testeinstieg mit festem ephemerem X25519-Schlüssel; normale Aufrufer nutzen zufällige Schlüssel.</summary>
    internal static NoiseHandshake Create(NoiseMuster muster, bool initiator, ReadOnlySpan<byte> prolog, ReadOnlySpan<byte> statischPrivat, ReadOnlySpan<byte> gegenueberStatisch, ReadOnlySpan<byte> psk, bool mlKem, ReadOnlySpan<byte> eErnte)
        => new(muster, initiator, prolog, statischPrivat, gegenueberStatisch, psk, mlKem, eErnte);

    public bool Fertig => _nachrichtenindex == _nachrichtenfolge.Length;
    /// <summary>
    /// Empty until the peer's static key is known.
    /// </summary>
    public ReadOnlySpan<byte> GegenueberStatisch => _gegenueberStatischBekannt ? _gegenueberStatisch : [];
    /// <summary>Nach Abschluß der symmetrischen Herleitung gleicher Kanal-/Schlüsselbindungswert.</summary>
    public ReadOnlySpan<byte> Hash => _symmetrie.Hash;

    /// <summary>Schreibt die nächste Nachricht samt verschlüsselter Nutzlast und, falls konfiguriert, ML-KEM-Anteil.</summary>
    public int SchreibeNachricht(ReadOnlySpan<byte> nutzlast, Span<byte> ziel)
    {
        // Throws if the object is disabled, already finished, or it is the other side's turn to
        // write.
        PrüfeSendung(true);
        try
        {
            int gesamt = 0;
            foreach (Option token in _nachrichtenfolge[_nachrichtenindex])
            {
                switch (token)
                {
                    case Option.Zero:
                        // Tests may provide a deterministic ephemeral key through Create.
                        if (_eErnte == null) { RandomNumberGenerator.Fill(_ephemStatischErnte); }
                        else { _eErnte.CopyTo(_ephemStatischErnte, 0); }
                        X25519.OeffentlicherSchluessel(_ephemStatischErnte, _ephemStatischÖffentlich);
                        // The public ephemeral key is sent in the clear as 32 bytes.
                        _ephemStatischÖffentlich.CopyTo(ziel.Slice(gesamt));
                        gesamt += X25519.Laenge;
                        MischeEin(_ephemStatischÖffentlich);
                        break;
                    case Option.One:
                        // The static public key takes 32 bytes while no cipher key exists, and 48
                        // bytes with the 16-byte tag once one does.
                        gesamt += _symmetrie.EncryptAndHash(_statischÖffentlich, ziel.Slice(gesamt));
                        break;
                    default:
                        // The remaining tokens are key exchanges or the PSK; they write no bytes.
                        WendeAustauschAn(token);
                        break;
                }
            }
            // The ML-KEM part follows the tokens and appears only in messages 0 and 1.
            gesamt += SendeMlKemNachricht(ziel.Slice(gesamt));
            // Checked only after the tokens have changed the state, so an oversized payload also
            // disables the handshake through the catch below. Sixteen tag bytes are always
            // counted. Example: XX message 1 without ML-KEM and with an empty payload is 32 + 48 +
            // 16 = 96 bytes.
            if (gesamt + nutzlast.Length + 16 > MaxNachricht)
            {
                throw new ArgumentException($"Eine Noise-Transportnachricht darf höchstens {MaxNachricht} Byte enthalten.", nameof(nutzlast));
            }
            // The payload is encrypted with the current hash as associated data, and its output is
            // hashed in.
            gesamt += _symmetrie.EncryptAndHash(nutzlast, ziel.Slice(gesamt));
            // Advances only on success, so the next call handles the next table entry.
            _nachrichtenindex++;
            return gesamt;
        }
        catch
        {
            // Any failure, including a ziel that is too small, marks the handshake unusable before
            // rethrowing.
            _sendefehlerAufgetreten = true;
            throw;
        }
    }

    /// <summary>Liest die nächste Nachricht und liefert die prüfend entschlüsselte Anwendungsnutzlast.</summary>
    public int LiesNachricht(ReadOnlySpan<byte> nachricht, Span<byte> nutzlast)
    {
        PrüfeSendung(false);
        try
        {
            // Checked before anything is parsed.
            if (nachricht.Length > MaxNachricht)
            {
                throw new CryptographicException($"Eine Noise-Transportnachricht darf höchstens {MaxNachricht} Byte enthalten.");
            }
            ReadOnlySpan<byte> verbleibendeNachricht = nachricht;
            foreach (Option token in _nachrichtenfolge[_nachrichtenindex])
            {
                switch (token)
                {
                    case Option.Zero:
                        // LiesBytes throws on a short message, which disables the handshake like
                        // any other failure.
                        LiesBytes(ref verbleibendeNachricht, X25519.Laenge).CopyTo(_gegenueberEphemer);
                        MischeEin(_gegenueberEphemer);
                        break;
                    case Option.One:
                        // Must match what the writer produced at the same point: 32 bytes in the
                        // clear, or 48 once a cipher key exists.
                        ReadOnlySpan<byte> verschlüsselterStaticschlüssel = LiesBytes(ref verbleibendeNachricht, X25519.Laenge + (_symmetrie.Cipher.IsKeyed ? 16 : 0));
                        _symmetrie.DecryptAndHash(verschlüsselterStaticschlüssel, _gegenueberStatisch);
                        _gegenueberStatischBekannt = true;
                        break;
                    default:
                        WendeAustauschAn(token);
                        break;
                }
            }
            LieseMlKemNachricht(ref verbleibendeNachricht);
            // With a cipher key, the rest must hold at least a tag. All remaining bytes count as
            // payload, so nothing can be left over.
            if (_symmetrie.Cipher.IsKeyed && verbleibendeNachricht.Length < 16)
            {
                throw new CryptographicException("Die Noise-Nutzlast ist kürzer als die erforderliche Authentisierung.");
            }
            // nutzlast must have room for the decrypted remainder.
            int geschrieben = _symmetrie.DecryptAndHash(verbleibendeNachricht, nutzlast);
            _nachrichtenindex++;
            return geschrieben;
        }
        catch
        {
            _sendefehlerAufgetreten = true;
            throw;
        }
    }

    /// <summary>Überführt den symmetrischen Zustand nach Abschluss des Handshakes in zwei unabhängige CipherStates.</summary>
    public NoiseSitzung Teile()
    {
        // Refuses unless every message went through and none failed.
        if (!Fertig || _sendefehlerAufgetreten) { throw new InvalidOperationException("Der Noise-Handshake konnte nicht vollständig und vertrauenswürdig abgeschlossen werden."); }
        CipherState führend = new();
        CipherState zuletzt = new();
        _symmetrie.Split(führend, zuletzt);
        // The first Split key is the initiator's sending key and the responder's receiving key;
        // the second is the reverse.
        return _initiator ? new NoiseSitzung(führend, zuletzt) : new NoiseSitzung(zuletzt, führend);
    }
    /// <summary>
    /// Zeroes the static and ephemeral private keys, the PSK, the ML-KEM secret key and the fixed
    /// ephemeral key if present, then the chaining key and cipher key.
    /// </summary>
    public void Dispose(){CryptographicOperations.ZeroMemory(_statischPrivat);CryptographicOperations.ZeroMemory(_ephemStatischErnte);CryptographicOperations.ZeroMemory(_psk);if(_mlKemSchlüssel!=null)CryptographicOperations.ZeroMemory(_mlKemSchlüssel);if(_eErnte!=null)CryptographicOperations.ZeroMemory(_eErnte);_symmetrie.Clear();}

    /// <summary>
    /// Splits off the first länge bytes and moves the caller's span past them. A span that is too
    /// short throws CryptographicException rather than an index error.
    /// </summary>
    private static ReadOnlySpan<byte> LiesBytes(ref ReadOnlySpan<byte> nachricht, int länge)
    {
        if (nachricht.Length < länge)
        {
            throw new CryptographicException("Eine Noise-Nachricht hat ihr erwartetes Format verfehlt.");
        }
        ReadOnlySpan<byte> erg = nachricht[..länge];
        nachricht = nachricht[länge..];
        return erg;
    }
    private void PrüfeSendung(bool sendung)
    {
        if (_sendefehlerAufgetreten) { throw new InvalidOperationException("Ein fehlgeschlagener Noise-Handshake bleibt dauerhaft verworfen."); }
        if (Fertig)
        {
            throw new InvalidOperationException("Der Noise-Handshake hat bereits alle drei Nachrichten geschrieben oder gelesen.");
        }
        // Even indices are the initiator's to write and the responder's to read. For example, a
        // responder at index 0 may read, but a write throws.
        bool eigeneRichtung = _nachrichtenindex % 2 == 0;
        if ((eigeneRichtung == _initiator) != sendung)
        {
            throw new InvalidOperationException(sendung ? "Der MAGPIE-Client muss die erste Noise-Nachricht schreiben." : "Der MAGPIE-Server muss zuerst auf die Noise-Nachricht warten.");
        }
    }

    /// <summary>
    /// Every ephemeral public key enters the hash. With a PSK it also goes through MixKey, which
    /// keys the cipher right after message 0's ephemeral key, so in XXpsk3 even message 0's payload
    /// carries a tag.
    /// </summary>
    private void MischeEin(ReadOnlySpan<byte> öffentlicherSchlüssel)
    {
        _symmetrie.MixHash(öffentlicherSchlüssel);
        if (_enthältPsk) { _symmetrie.MixKey(öffentlicherSchlüssel); }
    }

    /// <summary>
    /// Each side pairs its own private key with the matching peer public key, so both sides derive
    /// the same secret. Option.Three joins the initiator's ephemeral key with the responder's
    /// static key, and Option.Four joins the initiator's static key with the responder's ephemeral
    /// key. Option.Six mixes the PSK into both key and hash.
    /// </summary>
    private void WendeAustauschAn(Option austausch)
    {
        switch (austausch)
        {
            case Option.Two:
                MischeGemeinsam(_ephemStatischErnte, _gegenueberEphemer);
                break;
            case Option.Three:
                if (_initiator)
                {
                    MischeGemeinsam(_ephemStatischErnte, _gegenueberStatisch);
                }
                else
                {
                    MischeGemeinsam(_statischPrivat, _gegenueberEphemer);
                }
                break;
            case Option.Four:
                if (_initiator)
                {
                    MischeGemeinsam(_statischPrivat, _gegenueberEphemer);
                }
                else
                {
                    MischeGemeinsam(_ephemStatischErnte, _gegenueberStatisch);
                }
                break;
            case Option.Five:
                MischeGemeinsam(_statischPrivat, _gegenueberStatisch);
                break;
            case Option.Six:
                _symmetrie.MixKeyAndHash(_psk);
                break;
            default:
                // Any token not handled here or by the callers throws.
                throw new InvalidOperationException($"Der Noise-Austausch {austausch} ist für dieses Muster nicht vorgesehen.");
        }
    }
    private void MischeGemeinsam(ReadOnlySpan<byte> privat, ReadOnlySpan<byte> gegenüber)
    {
        Span<byte> geheimnis = stackalloc byte[X25519.Laenge];
        // An all-zero result is rejected before it can key the cipher, and the stack copy is wiped
        // after use.
        if (!X25519.TryGemeinsamesGeheimnis(privat, gegenüber, geheimnis))
        {
            throw new CryptographicException("Ein X25519-Austausch ergab mathematisch einen verbotenen Nullwert.");
        }
        _symmetrie.MixKey(geheimnis);
        CryptographicOperations.ZeroMemory(geheimnis);
    }

    private int SendeMlKemNachricht(Span<byte> ziel)
    {
        // ML-KEM affects only messages 0 and 1; later messages add nothing.
        if (!_mlKem || _nachrichtenindex > 1)
        {
            return 0;
        }
        // The writer of message 0 creates a fresh key pair (1184-byte public key, 2400-byte secret
        // key), then sends the public key in the clear and hashes it.
        if (_nachrichtenindex == 0)
        {
            _mlKemÖffentlich = new byte[1184];
            _mlKemSchlüssel = new byte[2400];
            MlKem768.ErzeugeSchluessel(_mlKemÖffentlich, _mlKemSchlüssel);
            _mlKemÖffentlich.CopyTo(ziel);
            _symmetrie.MixHash(_mlKemÖffentlich);
            return _mlKemÖffentlich.Length;
        }
        // The writer of message 1 encapsulates against the public key read from message 0. The
        // 1088-byte ciphertext is encrypted under the current key (1104 bytes once keyed), and
        // only then is the shared secret mixed in, so it affects only later keys.
        byte[] chiffrat = new byte[1088];
        Span<byte> geheimnis = stackalloc byte[32];
        if (_mlKemÖffentlich == null || !MlKem768.TryKapsle(_mlKemÖffentlich, chiffrat, geheimnis))
        {
            throw new CryptographicException("Der ML-KEM-768-Austausch ist fehlgeschlagen.");
        }
        int geschrieben = _symmetrie.EncryptAndHash(chiffrat, ziel);
        _symmetrie.MixKey(geheimnis);
        CryptographicOperations.ZeroMemory(geheimnis);
        return geschrieben;
    }

    private void LieseMlKemNachricht(ref ReadOnlySpan<byte> nachricht)
    {
        if (!_mlKem || _nachrichtenindex > 1)
        {
            return;
        }
        if (_nachrichtenindex == 0)
        {
            // Stores the peer's public key for encapsulating when this side writes message 1.
            _mlKemÖffentlich = LiesBytes(ref nachricht, 1184).ToArray();
            _symmetrie.MixHash(_mlKemÖffentlich);
            return;
        }
        // Must consume exactly what the writer produced: 1088 bytes, plus 16 when keyed.
        ReadOnlySpan<byte> verschlüsseltesChiffrat = LiesBytes(ref nachricht, 1088 + (_symmetrie.Cipher.IsKeyed ? 16 : 0));
        byte[] chiffrat = new byte[1088];
        _symmetrie.DecryptAndHash(verschlüsseltesChiffrat, chiffrat);
        Span<byte> geheimnis = stackalloc byte[32];
        // Uses the secret key kept from writing message 0. The order, DecryptAndHash then MixKey,
        // matches the writer.
        MlKem768.Entkapsle(_mlKemSchlüssel!, chiffrat, geheimnis);
        _symmetrie.MixKey(geheimnis);
        CryptographicOperations.ZeroMemory(geheimnis);
    }

    /// <summary>
    /// Token lists per message: entry n is message n. The entry count sets when Fertig becomes
    /// true: three for XX and XXpsk3, two for IK.
    /// </summary>
    private static readonly Option[][] _xxNachrichtenfolge = [[Option.Zero], [Option.Zero, Option.Two, Option.One, Option.Three], [Option.One, Option.Four]];
    private static readonly Option[][] _ikNachrichtenfolge = [[Option.Zero, Option.Three, Option.One, Option.Five], [Option.Zero, Option.Two, Option.Four]];
    /// <summary>
    /// Same as XX, except that Option.Six closes the third message.
    /// </summary>
    private static readonly Option[][] _xxpsk3Nachrichtenfolge = [[Option.Zero], [Option.Zero, Option.Two, Option.One, Option.Three], [Option.One, Option.Four, Option.Six]];
}

/// <summary>Nach abgeschlossenem Noise-Handshake entstehende gerichtete AEAD-Kanäle.</summary>
public sealed class NoiseSitzung : IDisposable
{
    /// <summary>
    /// Each direction keeps its own key and nonce counter.
    /// </summary>
    private readonly CipherState _sendung;
    private readonly CipherState _empfang;

    internal NoiseSitzung(CipherState sendung, CipherState empfang)
    {
        _sendung = sendung;
        _empfang = empfang;
    }

    /// <summary>Sendeschlüssel; nur im Tresor zu halten.</summary>
    public ReadOnlySpan<byte> SendeSchluessel => _sendung.Key;
    public ReadOnlySpan<byte> EmpfangsSchluessel => _empfang.Key;

    public void Verschluessele(ReadOnlySpan<byte> klar, Span<byte> ziel)
    {
        // The length must match exactly: payload plus the 16-byte tag. For example, 100 bytes need
        // a 116-byte target.
        if (ziel.Length != klar.Length + 16)
        {
            throw new ArgumentException("Das Noise-Transportziel muss die Nutzlast plus Datenmarke enthalten.", nameof(ziel));
        }
        // No associated data is used. Each call consumes the next send nonce, so the receiver must
        // decrypt messages in sending order.
        _sendung.Encrypt([], klar, ziel);
    }

    public bool TryEntschluessele(ReadOnlySpan<byte> chiffrat, Span<byte> klar)
    {
        if (chiffrat.Length != klar.Length + 16)
        {
            throw new ArgumentException("Das Noise-Klartextziel muss die um die Datenmarke verkürzte Nutzlast fassen.", nameof(klar));
        }
        try
        {
            // A rejected ciphertext throws before the receive nonce advances, so the next message
            // is checked with the same nonce. The partial plaintext is wiped and false is
            // returned.
            _empfang.Decrypt([], chiffrat, klar);
            return true;
        }
        catch (CryptographicException)
        {
            klar.Clear();
            return false;
        }
    }

    public void Dispose()
    {
        _sendung.ClearKey();
        _empfang.ClearKey();
    }
}
