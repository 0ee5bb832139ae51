using System.Buffers.Binary;
using System.Security.Cryptography;

namespace AlnoTo.Krypto.Noise;

/// <summary>
/// Die fertige Noise-Sitzung: eine Richtung zum Senden, eine zum Empfangen.
/// </summary>
/// <remarks>
/// Bewusst nur ein Nonce-Zähler je Richtung — kein Replay-Fenster, keine
/// Umsortierung: Nachrichten müssen in ihrer Reihenfolge ankommen. Der Zähler
/// steigt nur nach einer gelungenen Ver- oder Entschlüsselung.
/// </remarks>
public sealed class NoiseSitzung : IDisposable
{
    /// <summary>
    /// Each direction has its own key and counter. Teile pairs them crosswise, so one side's send
    /// state matches the other side's receive state.
    /// </summary>
    private readonly Chiffrierzustand _senden;
    private readonly Chiffrierzustand _empfangen;

    internal NoiseSitzung(Chiffrierzustand senden, Chiffrierzustand empfangen)
    {
        _senden = senden;
        _empfangen = empfangen;
    }

    /// <summary>Schlüssel der Senderichtung.</summary>
    public ReadOnlySpan<byte> SendeSchluessel => _senden.Schluessel;
    /// <summary>Schlüssel der Empfangsrichtung.</summary>
    public ReadOnlySpan<byte> EmpfangsSchluessel => _empfangen.Schluessel;

    /// <summary>Verschlüsselt eine Nachricht. <paramref name="ziel"/> muss 16 Bytes länger als <paramref name="klar"/> sein.</summary>
    public void Verschluessele(ReadOnlySpan<byte> klar, Span<byte> ziel)
    {
        if (ziel.Length != klar.Length + 16)
            throw new ArgumentException("Das Ziel muss 16 Bytes länger als der Klartext sein.", nameof(ziel));
        // Uses empty additional data, so a message is bound only by key and counter. Each call
        // uses up one nonce.
        _senden.Verschluessele(default, klar, ziel);
    }

    /// <summary>
    /// Entschlüsselt eine Nachricht. <see langword="false"/> heißt: nicht
    /// authentisch — der Aufrufer verwirft sie, schließt aber nicht zwingend die
    /// Verbindung: Bei UDP kommen verfälschte Rahmen auch ohne Absicht an.
    /// </summary>
    public bool TryEntschluessele(ReadOnlySpan<byte> chiffrat, Span<byte> klar)
    {
        if (chiffrat.Length != klar.Length + 16)
            throw new ArgumentException("Der Klartext muss 16 Bytes kürzer als das Chiffrat sein.", nameof(klar));
        try
        {
            // A failed tag check leaves the counter unchanged. Example: the receiver expects
            // counter 2; if message 2 is lost, message 3 fails and the counter stays at 2.
            _empfangen.Entschluessele(default, chiffrat, klar);
            return true;
        }
        catch (CryptographicException)
        {
            // Leaves no unverified bytes in the caller's buffer.
            klar.Clear();
            return false;
        }
    }

    public void Dispose()
    {
        _senden.Loesche();
        _empfangen.Loesche();
    }
}

/// <summary>Eine Richtung der Verschlüsselung mit eigenem Nonce-Zähler.</summary>
internal sealed class Chiffrierzustand
{
    private readonly byte[] _schluessel = new byte[32];
    public bool HatSchluessel { get; private set; }
    public ulong Nonce { get; private set; }
    private bool _geloescht;

    public ReadOnlySpan<byte> Schluessel => _schluessel;

    public void Setze(ReadOnlySpan<byte> schluessel)
    {
        // Takes the first 32 bytes; a shorter span throws. Every new key restarts its nonces at 0.
        schluessel[..32].CopyTo(_schluessel);
        HatSchluessel = true;
        _geloescht = false;
        Nonce = 0;
    }

    public int Verschluessele(ReadOnlySpan<byte> zusatz, ReadOnlySpan<byte> klar, Span<byte> ziel)
    {
        if (_geloescht)
            throw new ObjectDisposedException(nameof(Chiffrierzustand));
        if (!HatSchluessel) // Unverschlüsselt: schlicht durchreichen.
        {
            klar.CopyTo(ziel);
            return klar.Length;
        }
        Span<byte> nonce = stackalloc byte[12];
        NaechsteNonce(nonce);
        ChaCha20Poly1305Ietf.Verschluessele(_schluessel, nonce, klar, zusatz,
            ziel[..klar.Length], ziel[klar.Length..(klar.Length + 16)]);
        // The counter rises only after success, so a throw leaves it unchanged.
        Nonce++;
        return klar.Length + 16;
    }

    public int Entschluessele(ReadOnlySpan<byte> zusatz, ReadOnlySpan<byte> chiffrat, Span<byte> klar)
    {
        if (!HatSchluessel)
        {
            chiffrat.CopyTo(klar);
            return chiffrat.Length;
        }
        // Ein verschlüsselter Teil kürzer als der Tag taugt nicht.
        if (chiffrat.Length < 16)
            throw new CryptographicException("Noise: verschlüsselter Teil kürzer als der Tag.");

        var laenge = chiffrat.Length - 16;
        Span<byte> nonce = stackalloc byte[12];
        NaechsteNonce(nonce);
        if (!ChaCha20Poly1305Ietf.TryEntschluessele(_schluessel, nonce,
                chiffrat[..laenge], zusatz, chiffrat[laenge..], klar[..laenge]))
            throw new CryptographicException("Noise: Authentisierung fehlgeschlagen.");
        Nonce++;
        return laenge;
    }

    public void Loesche()
    {
        CryptographicOperations.ZeroMemory(_schluessel);
        HatSchluessel = false;
        _geloescht = true;
    }

    private void NaechsteNonce(Span<byte> nonce)
    {
        if (Nonce == ulong.MaxValue) // Erschöpft: weiter nutzen hieße Nonce-Wiederholung.
            throw new CryptographicException("Noise: Nonce erschöpft.");
        nonce[..4].Clear(); // Vier Nullbytes und dann der Zähler, wie Noise es vorschreibt.
        // Example: counter 1 gives the nonce 00 00 00 00 01 00 00 00 00 00 00 00.
        BinaryPrimitives.WriteUInt64LittleEndian(nonce[4..], Nonce);
    }
}
