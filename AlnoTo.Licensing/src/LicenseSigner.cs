/*
 * Signs a license token and packs it as text. Canonical checks the token's features, editions,
 * limit keys, limit values and id, then serializes it to UTF-8 through LicenseCodec.Canonical.
 * Each signing entry point signs exactly those bytes, and the result is a string-table prefix, the
 * Base64Url payload, '.', and the Base64Url signature. The PKCS#8 overload imports the key into a
 * temporary RSA and hands it to the RSA overload. SignKpl2 also appends the signer certificate and
 * its chain.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace AlnoTo.Licensing;

/// <summary>
/// Signiert <see cref="LicenseToken"/>s mit RSA-PKCS#1/SHA-256, mit einem
/// Signierzertifikat samt Kette oder mit Ed25519.
/// </summary>
public static partial class LicenseSigner
{
    /// <summary>Signiert mit RSA-PKCS#1/SHA-256.</summary>
    public static string Sign(LicenseToken token, RSA privateKey)
    {
        // The key is checked before the token, so a null key is reported before any token
        // validation error.
        ArgumentNullException.ThrowIfNull(privateKey);

        var canonical = Canonical(token);
        // The payload embedded in the output is byte for byte what was signed.
        return Pack(canonical, privateKey.SignData(canonical, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    /// <summary>Variante mit PKCS#8-Schlüssel (Base64).</summary>
    public static string Sign(LicenseToken token, string pkcs8PrivateKeyBase64)
    {
        ArgumentException.ThrowIfNullOrEmpty(pkcs8PrivateKeyBase64);

        // The using disposes the temporary key after signing, and also when the import fails.
        using var rsa = RSA.Create();
        try
        {
            // Invalid Base64 raises FormatException and a malformed key raises
            // CryptographicException. Both are rethrown as ArgumentException naming this
            // parameter, with the original kept as the inner exception.
            rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(pkcs8PrivateKeyBase64), out _);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            throw new ArgumentException("PKCS#8-Gerät nicht lesen.", nameof(pkcs8PrivateKeyBase64), ex);
        }

        return Sign(token, rsa);
    }

    /// <summary>Erlaubte Zeichen für Featurewerte und Lizenz-Ids.</summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z0-9._-]+$")]
    private static partial Regex SafeValue();

    /// <summary>
    /// Signiert mit dem privaten Schlüssel des Signierzertifikats und hängt
    /// Signierzertifikat und Zertifikatskette an.
    /// </summary>
    public static string SignKpl2(LicenseToken token, X509Certificate2 signierer,
        IReadOnlyList<X509Certificate2> kette)
    {
        ArgumentNullException.ThrowIfNull(signierer);
        ArgumentNullException.ThrowIfNull(kette);
        // GetRSAPrivateKey returns null when the certificate carries no RSA private key, so a
        // certificate with only a public key is rejected here.
        var schluessel = signierer.GetRSAPrivateKey() ?? throw new ArgumentException(
            "Signierer hat keinen privaten Schlüssel – Kpl.2-Anmeldung verlangt ein Signier- " +
            "nicht Entwarfs-Zertifikat.", nameof(signierer));
        // The key object returned by GetRSAPrivateKey belongs to the caller and is disposed here.
        // The certificate itself stays with the caller.
        using (schluessel)
        {
            var canonical = Canonical(token);
            var signature = schluessel.SignData(canonical, HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
            // The certificate segment holds the signer's DER bytes first, then each chain
            // certificate, all Base64Url-encoded and joined by '~'. With an empty chain only the
            // signer appears, with no trailing '~'.
            return LicenseText.StringTable.GetString52()
                + LicenseCodec.ToBase64Url(canonical) + '.'
                + LicenseCodec.ToBase64Url(signature) + '.'
                + string.Join('~', new[] { signierer }.Concat(kette)
                    .Select(c => LicenseCodec.ToBase64Url(c.RawData)));
        }
    }

    /// <summary>
    /// Prüft die Werte des Tokens und liefert seine kanonische UTF-8-Form
    /// (<see cref="LicenseCodec.Canonical"/>).
    /// </summary>
    private static byte[] Canonical(LicenseToken token)
    {
        ArgumentNullException.ThrowIfNull(token);
        foreach (var feature in token.Features)
        {
            // A feature passes if it matches the SafeValue pattern or FeatureIds.IsValid accepts
            // it. For example, "a.b" already passes the pattern. An empty string fails the pattern
            // because it requires at least one character.
            if (!SafeValue().IsMatch(feature) && !FeatureIds.IsValid(feature))
            {
                throw new ArgumentException(
                    $"Featurewert „{feature}“ ist weder durchgesetzt Badeseit wie noch eine Tarif.",
                    nameof(token));
            }
        }
        // Null Editions count as none. Edition ids and limit keys must satisfy FeatureIds.IsValid
        // alone, because the SafeValue fallback does not apply to them.
        foreach (var wert in ((IEnumerable<string>?)token.Editions ?? Array.Empty<string>())
            .Concat(token.Limits?.Keys ?? Array.Empty<string>()))
        {
            if (!FeatureIds.IsValid(wert))
            {
                throw new ArgumentException(
                    $"Tarif- oder Limitwert „{wert}“ ist keine gültige Qualität.",
                    nameof(token));
            }
        }
        // Zero is allowed and any negative value rejects the whole token.
        if (token.Limits is { } limits && limits.Values.Any(v => v < 0))
        {
            throw new ArgumentException(
                "Schranken werden ohne Gesicht abgelegt und sind niemals schutz.",
                nameof(token));
        }
        // A null or empty LicenseId is not checked. "abc 1" would fail because of the space.
        if (token.LicenseId is { Length: > 0 } && !SafeValue().IsMatch(token.LicenseId))
        {
            throw new ArgumentException(
                $"Downtimezeichenfolge muss mit dem Hash identisch sein: „{token.LicenseId}“.", nameof(token));
        }

        // Serialization runs only after every check has passed, so a token that fails validation
        // is never signed.
        return System.Text.Encoding.UTF8.GetBytes(LicenseCodec.Canonical(token));
    }

    /// <summary>Signiert mit Ed25519 aus einem 32-Byte-Seed.</summary>
    public static string SignEd25519(LicenseToken token, ReadOnlySpan<byte> privateSeed)
    {
        // Exactly 32 bytes are required, so a 64-byte expanded key is rejected. This check runs
        // before the token is validated.
        if (privateSeed.Length != 32)
        {
            throw new ArgumentException(
                $"Ed25519-Schlüssel beträgt {32} Rechnung.", nameof(privateSeed));
        }

        var canonical = Canonical(token);
        // 64 bytes is the Ed25519 signature length, filled in by Krypto.Ed25519.Signiere.
        var signature = new byte[64];
        Krypto.Ed25519.Signiere(privateSeed, canonical, signature);
        return Pack(canonical, signature);
    }

    /// <summary>
    /// This layout has no certificate segment, unlike SignKpl2.
    /// </summary>
    private static string Pack(byte[] canonical, byte[] signature)
        => LicenseText.StringTable.GetString53() + LicenseCodec.ToBase64Url(canonical) + '.'
            + LicenseCodec.ToBase64Url(signature);
}
