using System.Buffers.Binary;
using System.Security.Cryptography;

namespace AlnoTo.Krypto.Noise;

/// <summary>
/// Der Noise-Zustand aus Abschnitt 5 der Noise-Spezifikation: ein laufender Hash
/// <c>h</c>, eine Schlüsselkette <c>ck</c> und ein Chiffrierzustand.
/// Der Handshake mischt die ausgetauschten Werte hinein und am Ende teilt sich
/// die Kette in die zwei Schlüssel der fertigen Sitzung.
/// </summary>
internal sealed class SymmetrischerZustand
{
    public const int HashLaenge = 32;

    private readonly byte[] _ck = new byte[HashLaenge];
    private readonly byte[] _h = new byte[HashLaenge];

    public Chiffrierzustand Chiffre { get; } = new();

    /// <summary>
    /// Regel aus Noise: Ein Protokollname bis 32 Bytes wird mit Nullen aufgefüllt
    /// in den Hash geschrieben — längere werden gehasht.
    /// </summary>
    public SymmetrischerZustand(ReadOnlySpan<byte> protokollName)
    {
        // Example: Noise_XX_25519_ChaChaPoly_SHA256 has exactly 32 bytes and is copied as is.
        // Noise_XXpsk3_25519_ChaChaPoly_SHA256 has 36 bytes and is hashed. Shorter names keep the
        // zero tail of the fresh _h.
        if (protokollName.Length <= HashLaenge)
            protokollName.CopyTo(_h);
        else
            SHA256.HashData(protokollName, _h);
        _h.CopyTo(_ck, 0);
    }

    public ReadOnlySpan<byte> H => _h;

    public void MischeHash(ReadOnlySpan<byte> daten)
    {
        // h becomes SHA-256(h || daten); even an empty span changes h.
        var neu = new byte[HashLaenge + daten.Length];
        _h.CopyTo(neu, 0);
        daten.CopyTo(neu.AsSpan(HashLaenge));
        SHA256.HashData(neu, _h);
    }

    /// <summary><c>MixKey</c>: die Ausgabe des Schlüsselaustauschs in die Kette.</summary>
    public void MischeSchluessel(ReadOnlySpan<byte> material)
    {
        Span<byte> schluessel = stackalloc byte[32];
        // _ck is both input and first output. Hkdf reads ck completely before it writes aus1, so
        // the input is not overwritten.
        Hkdf(_ck, material, _ck, schluessel, []);
        // Replacing the key also resets the nonce to 0.
        Chiffre.Setze(schluessel);
        CryptographicOperations.ZeroMemory(schluessel);
    }

    /// <summary>
    /// PSK aus XXpsk3: drei Ausgaben — die neue Kette, ein Wert für den Hash
    /// und der neue Chiffrierschlüssel.
    /// </summary>
    public void MischeSchluesselUndHash(ReadOnlySpan<byte> material)
    {
        Span<byte> temp = stackalloc byte[32];
        Span<byte> schluessel = stackalloc byte[32];
        Hkdf(_ck, material, _ck, temp, schluessel);
        MischeHash(temp);
        Chiffre.Setze(schluessel);
        CryptographicOperations.ZeroMemory(schluessel);
    }

    public int VerschluesseleUndHash(ReadOnlySpan<byte> klar, Span<byte> ziel)
    {
        // Der Handshake-Hash h dient als Zusatzdaten der Verschlüsselung.
        var n = Chiffre.Verschluessele(_h, klar, ziel);
        MischeHash(ziel[..n]); // Der Chiffretext wird in den Hash geschrieben.
        return n;
    }

    public int EntschluesseleUndHash(ReadOnlySpan<byte> chiffrat, Span<byte> klar)
    {
        // A tag failure throws before MischeHash, so h stays unchanged.
        var n = Chiffre.Entschluessele(_h, chiffrat, klar);
        MischeHash(chiffrat); // Immer den Chiffretext, nie den Klartext.
        return n;
    }

    /// <summary><c>Split</c>: die zwei Richtungsschlüssel der fertigen Sitzung.</summary>
    public void Teile(Chiffrierzustand c1, Chiffrierzustand c2)
    {
        Span<byte> k1 = stackalloc byte[32];
        Span<byte> k2 = stackalloc byte[32];
        // Empty input material: the chain key alone yields both session keys.
        Hkdf(_ck, [], k1, k2, []);
        c1.Setze(k1);
        c2.Setze(k2);
        CryptographicOperations.ZeroMemory(k1);
        CryptographicOperations.ZeroMemory(k2);
    }

    public void Loesche()
    {
        // h is kept, because it is the public transcript value read through H.
        CryptographicOperations.ZeroMemory(_ck);
        Chiffre.Loesche();
    }

    /// <summary>
    /// Noise-HKDF mit Kettenschlüssel als Salt. Liefert zwei oder drei
    /// 32-Byte-Ausgaben — mehr braucht Noise nie, und weniger Code ist hier die
    /// bessere Tugend als Allgemeinheit.
    /// </summary>
    private static void Hkdf(ReadOnlySpan<byte> ck, ReadOnlySpan<byte> material,
        Span<byte> aus1, Span<byte> aus2, Span<byte> aus3)
    {
        Span<byte> temp = stackalloc byte[32];
        // ck is not read after this call, which is why aus1 may be the same buffer as ck.
        HMACSHA256.HashData(ck, material, temp);

        Span<byte> eingabe = stackalloc byte[33];
        eingabe[0] = 0x01;
        HMACSHA256.HashData(temp, eingabe[..1], aus1);
        aus1.CopyTo(eingabe);
        eingabe[32] = 0x02;
        HMACSHA256.HashData(temp, eingabe, aus2);
        if (!aus3.IsEmpty)
        {
            aus2.CopyTo(eingabe);
            eingabe[32] = 0x03;
            HMACSHA256.HashData(temp, eingabe, aus3);
        }
        CryptographicOperations.ZeroMemory(temp);
        CryptographicOperations.ZeroMemory(eingabe);
    }
}
