using System.Buffers.Binary;
using System.Security.Cryptography;

namespace AlnoTo.Krypto.Noise;

/// <summary>
/// Noise-Handshake: der aktive Teil des Schlüsselaustauschs. Bewusst nicht brav
/// in seine Aufrufe gelegt — damit das Protokoll seinen eigenen Ablauf kann,
/// ohne dass Rahmenbau und Verbindung mitreden.
///
/// Der Ablauf ist immer derselbe: der am Zug seiende Teil schreibt seine
/// Nachricht, die Gegenstelle liest sie, dann umgekehrt. Welches Token in
/// welchem Schritt kommt, steht im Muster. Nach dem letzten Schritt liefert
/// <see cref="Teile"/> die zwei Richtungsschlüssel.
/// </summary>
public sealed class NoiseHandshake : IDisposable
{
    /// <summary>
    /// Sehr großzügige Obergrenze einer Handshake-Nachricht — deutlich über
    /// dem, was hier je vorkommt (mit ML-KEM ist die erste Nachricht ~1,2 KiB).
    /// Gilt beim Schreiben wie beim Lesen.
    /// </summary>
    public const int MaxNachricht = 4096;

    /// <summary>Länge eines X25519-Schlüssels.</summary>
    private const int Dh = 32;

    // -----------------------------------------------------------------------
    // Muster. Jedes ist die Liste der Schritte; ein Schritt ist die Liste der
    // Tokens, die der jeweils am Zug seiende Teil in seine Nachricht legt.
    // Spiegelbildlich kommt die Nachricht beim anderen an.
    // -----------------------------------------------------------------------

    private static readonly NoiseToken[][] Xx = new[]
    {
        new[] { NoiseToken.E },
        new[] { NoiseToken.E, NoiseToken.EE, NoiseToken.S, NoiseToken.ES },
        new[] { NoiseToken.S, NoiseToken.SE },
    };

    /// <summary>
    /// IK has only two steps. The initiator's first message already carries its encrypted static
    /// key, because it knows the responder's static key from the premessage.
    /// </summary>
    private static readonly NoiseToken[][] Ik = new[]
    {
        new[] { NoiseToken.E, NoiseToken.ES, NoiseToken.S, NoiseToken.SS },
        new[] { NoiseToken.E, NoiseToken.EE, NoiseToken.SE },
    };

    /// <summary>
    /// This is the same as XX, except that the psk token closes the third message. In this mode
    /// every e token also goes through MixKey (see MischeEphemeral), so this table and _pskModus
    /// must agree.
    /// </summary>
    private static readonly NoiseToken[][] Xxpsk3 = new[]
    {
        new[] { NoiseToken.E },
        new[] { NoiseToken.E, NoiseToken.EE, NoiseToken.S, NoiseToken.ES },
        new[] { NoiseToken.S, NoiseToken.SE, NoiseToken.Psk },
    };

    private readonly NoiseToken[][] _muster;
    private readonly bool _initiator;
    private readonly bool _pskModus;
    private readonly bool _mlKem;

    private readonly SymmetrischerZustand _zustand;

    private readonly byte[] _s = new byte[Dh];
    private readonly byte[] _sOeffentlich = new byte[Dh];
    private readonly byte[] _e = new byte[Dh];
    private readonly byte[] _eOeffentlich = new byte[Dh];
    private readonly byte[] _rs = new byte[Dh];
    private readonly byte[] _re = new byte[Dh];
    private readonly byte[] _psk;

    /// <summary>
    /// Feste Ephemeral nur für die Test-Vektoren; im normalen Betrieb null.
    /// </summary>
    private readonly byte[]? _festeEphemeral;

    /// <summary>ML-KEM-Schlüsselpaar, wenn das Muster es braucht.</summary>
    private byte[]? _kemPrivat;
    private byte[]? _kemOeffentlich;
    /// <summary>
    /// Set once _rs has been filled, either from the IK premessage or from a decrypted s token.
    /// </summary>
    private bool _hatRs;

    /// <summary>
    /// _schritt indexes _muster and advances only after a message has been fully written or read.
    /// _kaputt is sticky: once it is set, every later call throws.
    /// </summary>
    private int _schritt;
    private bool _kaputt;

    private NoiseHandshake(NoiseMuster muster, bool initiator, ReadOnlySpan<byte> prolog,
        ReadOnlySpan<byte> statischPrivat, ReadOnlySpan<byte> gegenueberStatisch,
        ReadOnlySpan<byte> psk, bool mlKem, ReadOnlySpan<byte> festeEphemeral)
    {
        if (statischPrivat.Length != Dh)
            throw new ArgumentException("Der statische Schlüssel muss 32 Bytes lang sein.", nameof(statischPrivat));

        _muster = muster switch
        {
            NoiseMuster.XX => Xx,
            NoiseMuster.IK => Ik,
            NoiseMuster.XXpsk3 => Xxpsk3,
            _ => throw new ArgumentOutOfRangeException(nameof(muster)),
        };
        _pskModus = muster == NoiseMuster.XXpsk3;

        // The PSK must be exactly 32 bytes for XXpsk3 and empty otherwise. A key passed to another
        // pattern is rejected rather than ignored.
        if (psk.Length != (_pskModus ? Dh : 0))
            throw new ArgumentException(_pskModus ? "XXpsk3 braucht einen PSK von 32 Bytes."
                : "Nur XXpsk3 nimmt einen PSK.", nameof(psk));

        // Bei IK ist die Initiator-Seite die einzige, die den statischen
        // Schlüssel der Gegenstelle vorher kennt und ihn im Muster vormischt.
        var erwartetRs = muster == NoiseMuster.IK && initiator;
        if (gegenueberStatisch.Length != (erwartetRs ? Dh : 0))
            throw new ArgumentException(erwartetRs
                ? "IK braucht beim Initiator den statischen Schlüssel der Gegenstelle."
                : "Nur der IK-Initiator kennt den statischen Schlüssel der Gegenstelle vorher.",
                    nameof(gegenueberStatisch));

        _initiator = initiator;
        _mlKem = mlKem;
        _psk = psk.ToArray();
        // An empty span means a random ephemeral key. A non-empty one is copied into _e for every
        // e token this side writes.
        _festeEphemeral = festeEphemeral.IsEmpty ? null : festeEphemeral.ToArray();

        statischPrivat.CopyTo(_s);
        X25519.OeffentlicherSchluessel(_s, _sOeffentlich);

        // Der Protokollname trägt ML-KEM mit, damit nur Seiten mit derselben
        // Variante einen gemeinsamen Zustand erreichen.
        var name = $"Noise_{muster}{(mlKem ? "+MLKEM768" : "")}_25519_ChaChaPoly_SHA256";
        // Pattern and ML-KEM choice both enter h through this name, so the two sides reach the
        // same state only with identical settings.
        _zustand = new SymmetrischerZustand(System.Text.Encoding.ASCII.GetBytes(name));
        // The prolog is mixed even when empty. Both sides must pass identical bytes, or the first
        // decryption under a key fails.
        _zustand.MischeHash(prolog);

        // Die Vormischung kommt direkt nach dem Prolog. Bei IK mischen beide
        // Seiten den statischen Schlüssel der Antwortseite ein, sonst liefen
        // die Zustände auseinander.
        if (muster == NoiseMuster.IK)
        {
            if (initiator)
            {
                gegenueberStatisch.CopyTo(_rs);
                _hatRs = true;
                _zustand.MischeHash(_rs);
            }
            else
            {
                // The responder mixes its own public key, which is the value the initiator mixed
                // as _rs.
                _zustand.MischeHash(_sOeffentlich);
            }
        }
    }

    public bool Fertig => _schritt == _muster.Length;

    /// <summary>
    /// Der statische Schlüssel der Gegenstelle, sobald er übermittelt ist.
    /// Erst <em>nach</em> <see cref="Fertig"/> unbedingt vertrauenswürdig — ob
    /// man ihn annimmt, entscheidet der Aufrufer.
    /// </summary>
    public ReadOnlySpan<byte> GegenueberStatisch => _hatRs ? _rs : Array.Empty<byte>();

    /// <summary>
    /// Handshake-Hash (Noise: <c>h</c>): öffentliche Transkript-Bindung.
    /// Bindet alle Handshake-Nachrichten ohne Schlüsselmaterial; für
    /// out-of-band Fingerprint-Vergleich auf der Oberfläche.
    /// </summary>
    public ReadOnlySpan<byte> Hash => _zustand.H;

    /// <summary>
    /// Requires a 32-byte static private key. The PSK is accepted only for XXpsk3, and the peer's
    /// static key only for the IK initiator.
    /// </summary>
    public static NoiseHandshake Erzeuge(NoiseMuster muster, bool initiator,
        ReadOnlySpan<byte> prolog, ReadOnlySpan<byte> statischPrivat,
        ReadOnlySpan<byte> gegenueberStatisch, ReadOnlySpan<byte> psk, bool mlKem)
        => new(muster, initiator, prolog, statischPrivat, gegenueberStatisch, psk, mlKem, default);

    /// <summary>Nur für die Test-Vektoren: fehlt die feste Ephemeral beim Schreiben, wird sie zufällig gezogen.</summary>
    internal static NoiseHandshake ErzeugeMitEphemeral(NoiseMuster muster, bool initiator,
        ReadOnlySpan<byte> prolog, ReadOnlySpan<byte> statischPrivat,
        ReadOnlySpan<byte> gegenueberStatisch, ReadOnlySpan<byte> psk, bool mlKem,
        ReadOnlySpan<byte> ephemeral)
        => new(muster, initiator, prolog, statischPrivat, gegenueberStatisch, psk, mlKem, ephemeral);

    // -----------------------------------------------------------------------
    // Nachrichten
    // -----------------------------------------------------------------------

    /// <summary>Schreibt die nächste Handshake-Nachricht samt <paramref name="nutzlast"/>.</summary>
    public int SchreibeNachricht(ReadOnlySpan<byte> nutzlast, Span<byte> ziel)
    {
        // Checked outside the try, so a call out of turn throws without marking the handshake as
        // broken.
        PruefeZug(schreiben: true);
        var pos = 0;
        try
        {
            foreach (var token in _muster[_schritt])
            {
                switch (token)
                {
                    case NoiseToken.E:
                        // Mit fester Ephemeral nur für die Test-Vektoren;
                        // im Betrieb wird sie zufällig gezogen.
                        if (_festeEphemeral is null)
                            RandomNumberGenerator.Fill(_e);
                        else
                            _festeEphemeral.CopyTo(_e, 0);

                        X25519.OeffentlicherSchluessel(_e, _eOeffentlich);
                        // ziel must hold every token, the KEM part and the payload with its tag. A
                        // short span throws inside the try and breaks the handshake.
                        _eOeffentlich.CopyTo(ziel[pos..]);
                        pos += Dh;
                        MischeEphemeral(_eOeffentlich);
                        break;

                    case NoiseToken.S:
                        // Once a key exists, this gains a 16-byte tag: 48 bytes in XX message 2
                        // and in IK message 1.
                        pos += _zustand.VerschluesseleUndHash(_sOeffentlich, ziel[pos..]);
                        break;

                    default:
                        Verarbeite(token);
                        break;
                }
            }
            // The KEM part always comes after the pattern tokens and before the payload. LiesKem
            // reads it from the same place, so moving it on one side breaks every exchange.
            pos += SchreibeKem(ziel[pos..]);

            // Counts 16 tag bytes even before a key exists. Example: XX message 1 with ML-KEM is
            // 32 + 1184 = 1216 bytes before the payload, which leaves at most 2864 payload bytes.
            if (pos + nutzlast.Length + 16 > MaxNachricht)
                throw new ArgumentException($"Die Handshake-Nachricht wäre länger als {MaxNachricht} Bytes.", nameof(nutzlast));
            pos += _zustand.VerschluesseleUndHash(nutzlast, ziel[pos..]);

            // Advanced only after the payload, so a throw anywhere above leaves _schritt on this
            // step.
            _schritt++;
            return pos;
        }
        catch
        {
            // Der Zustand steht mittendrin still — mit ihm ist der Versuch
            // verbraucht; still weiterzumachen hieße, einen kaputten Handshake zu tarnen.
            _kaputt = true;
            throw;
        }
    }

    /// <summary>Nimmt die nächste Handshake-Nachricht entgegen und gibt deren Nutzlast zurück.</summary>
    public int LiesNachricht(ReadOnlySpan<byte> nachricht, Span<byte> nutzlast)
    {
        // Checked outside the try, like in SchreibeNachricht.
        PruefeZug(schreiben: false);
        try
        {
            if (nachricht.Length > MaxNachricht)
                throw new CryptographicException($"Noise: Handshake-Nachricht länger als {MaxNachricht} Bytes.");
            var rest = nachricht;
            foreach (var token in _muster[_schritt])
            {
                switch (token)
                {
                    case NoiseToken.E:
                        Nimm(ref rest, Dh).CopyTo(_re);
                        MischeEphemeral(_re);
                        break;

                    case NoiseToken.S:
                        // The s part is 32 bytes in clear, or 48 once a key exists.
                        var chiffre = Nimm(ref rest, Dh + (_zustand.Chiffre.HatSchluessel ? 16 : 0));
                        _zustand.EntschluesseleUndHash(chiffre, _rs);
                        // _hatRs is set before the payload tag is checked. A later failure in this
                        // message sets _kaputt, but GegenueberStatisch still returns the key.
                        _hatRs = true;
                        break;

                    default:
                        Verarbeite(token);
                        break;
                }
            }
            LiesKem(ref rest);

            // Ein verschlüsselter Rest muss mindestens den Tag tragen.
            if (_zustand.Chiffre.HatSchluessel && rest.Length < 16)
                throw new CryptographicException("Noise: Handshake-Nachricht zu kurz.");

            // nutzlast must hold rest minus 16 bytes once a key exists, and all of rest before
            // that. A shorter span throws and breaks the handshake.
            var n = _zustand.EntschluesseleUndHash(rest, nutzlast);
            _schritt++;
            return n;
        }
        catch
        {
            _kaputt = true;
            throw;
        }
    }

    /// <summary>Teilt nach dem letzten Schritt die zwei Richtungsschlüssel ab.</summary>
    public NoiseSitzung Teile()
    {
        // Refuses after any failed step too, so no session comes from a half-run handshake.
        if (!Fertig || _kaputt)
            throw new InvalidOperationException("Der Handshake ist nicht abgeschlossen.");

        // Fresh cipher states are created here; the handshake's own Chiffre is not handed out.
        // This is why Dispose below cannot wipe the session keys.
        var c1 = new Chiffrierzustand();
        var c2 = new Chiffrierzustand();
        _zustand.Teile(c1, c2);

        // c1 gilt vom Initiator in Richtung Antwortseite.
        return _initiator ? new NoiseSitzung(c1, c2) : new NoiseSitzung(c2, c1);
    }

    /// <summary>
    /// Räumt das flüchtige Material weg. Die Sitzung aus <see cref="Teile"/>
    /// führt ihr Material selbst und räumt es alleine ab.
    /// </summary>
    public void Dispose()
    {
        // Only secret material is wiped. Public keys and h stay as they are.
        CryptographicOperations.ZeroMemory(_s);
        CryptographicOperations.ZeroMemory(_e);
        CryptographicOperations.ZeroMemory(_psk);
        if (_kemPrivat is not null) CryptographicOperations.ZeroMemory(_kemPrivat);
        if (_festeEphemeral is not null) CryptographicOperations.ZeroMemory(_festeEphemeral);
        _zustand.Loesche();
    }

    // -----------------------------------------------------------------------

    private static ReadOnlySpan<byte> Nimm(ref ReadOnlySpan<byte> rest, int laenge)
    {
        if (rest.Length < laenge)
            throw new CryptographicException("Noise: Handshake-Nachricht zu kurz.");
        var teil = rest[..laenge];
        rest = rest[laenge..];
        return teil;
    }

    private void PruefeZug(bool schreiben)
    {
        if (_kaputt) throw new InvalidOperationException("Der Handshake ist nach einem Fehler unbrauchbar.");
        if (Fertig) throw new InvalidOperationException("Der Handshake ist schon abgeschlossen.");

        // The initiator writes on even steps and the responder on odd ones. In XX the initiator
        // writes steps 0 and 2, and the responder writes step 1.
        var dranMitSchreiben = (_schritt % 2 == 0) == _initiator;
        if (dranMitSchreiben != schreiben)
            throw new InvalidOperationException(schreiben ? "Jetzt ist die Gegenstelle am Zug." : "Jetzt ist diese Seite am Zug.");
    }

    private void MischeEphemeral(ReadOnlySpan<byte> oeffentlich)
    {
        _zustand.MischeHash(oeffentlich);
        // In psk mode every ephemeral public key also goes through MixKey, on both the writing and
        // the reading side.
        if (_pskModus) _zustand.MischeSchluessel(oeffentlich);
    }

    private void Verarbeite(NoiseToken token)
    {
        switch (token)
        {
            case NoiseToken.EE: MischeDh(_e, _re); break;
            // ES and SE name the initiator's key first, so each side picks its own private key and
            // the peer's public key. Both ends then mix the same DH value.
            case NoiseToken.ES: if (_initiator) MischeDh(_e, _rs); else MischeDh(_s, _re); break;
            case NoiseToken.SE: if (_initiator) MischeDh(_s, _re); else MischeDh(_e, _rs); break;
            case NoiseToken.SS: MischeDh(_s, _rs); break;
            case NoiseToken.Psk: _zustand.MischeSchluesselUndHash(_psk); break;
            default: throw new InvalidOperationException($"Unerwartetes Token {token}.");
        }
    }

    private void MischeDh(ReadOnlySpan<byte> privat, ReadOnlySpan<byte> oeffentlich)
    {
        Span<byte> gm = stackalloc byte[Dh];
        // A false result throws inside the caller's try, which makes this handshake unusable.
        if (!X25519.TryGemeinsamesGeheimnis(privat, oeffentlich, gm))
            throw new CryptographicException("Noise: Schlüssel der Gegenstelle ist ein Punkt niedriger Ordnung.");
        _zustand.MischeSchluessel(gm);
        CryptographicOperations.ZeroMemory(gm);
    }

    private int SchreibeKem(Span<byte> ziel)
    {
        // ML-KEM only touches the first two messages. Step 0 carries the initiator's encapsulation
        // key and step 1 the responder's ciphertext; XX step 2 carries nothing extra.
        if (!_mlKem || _schritt > 1) return 0;

        if (_schritt == 0)
        {
            // These are the ML-KEM-768 sizes of the encapsulation key, the decapsulation key and
            // the ciphertext.
            _kemOeffentlich = new byte[1184];
            _kemPrivat = new byte[2400];
            MlKem768.ErzeugeSchluessel(_kemOeffentlich, _kemPrivat);
            _kemOeffentlich.CopyTo(ziel);
            // Mixed in clear even when a key already exists (IK message 1). The key is sent
            // unencrypted but is still bound into h.
            _zustand.MischeHash(_kemOeffentlich);
            return _kemOeffentlich.Length;
        }

        var kapsel = new byte[1088];
        Span<byte> geheim = stackalloc byte[Dh];
        // _kemOeffentlich here is the peer's key, read by LiesKem in step 0.
        if (_kemOeffentlich is null || !MlKem768.TryKapsle(_kemOeffentlich, kapsel, geheim))
            throw new CryptographicException("Noise: ML-KEM-Schlüssel der Gegenstelle ungültig.");

        // The ciphertext is encrypted under the current key before the secret is mixed. The
        // payload then uses the new key, with its nonce back at 0.
        var n = _zustand.VerschluesseleUndHash(kapsel, ziel);
        _zustand.MischeSchluessel(geheim);
        CryptographicOperations.ZeroMemory(geheim);
        return n;
    }

    private void LiesKem(ref ReadOnlySpan<byte> rest)
    {
        if (!_mlKem || _schritt > 1) return;

        if (_schritt == 0)
        {
            _kemOeffentlich = Nimm(ref rest, 1184).ToArray();
            _zustand.MischeHash(_kemOeffentlich);
            return;
        }

        var chiffre = Nimm(ref rest, 1088 + (_zustand.Chiffre.HatSchluessel ? 16 : 0));
        var kapsel = new byte[1088];
        _zustand.EntschluesseleUndHash(chiffre, kapsel);

        Span<byte> geheim = stackalloc byte[Dh];
        // Only the initiator reads step 1, and it created _kemPrivat when it wrote step 0.
        MlKem768.Entkapsle(_kemPrivat!, kapsel, geheim);
        _zustand.MischeSchluessel(geheim);
        CryptographicOperations.ZeroMemory(geheim);
    }
}
