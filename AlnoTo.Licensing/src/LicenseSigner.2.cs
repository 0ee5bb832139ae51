/*
 * Builds signed license key strings from a LicenseToken. Every public signing path first runs the
 * token through CanonicalBytes, which checks feature, edition, limit and activation identifiers
 * and returns the UTF-8 bytes of LicenseCodec.Canonical. Those exact bytes are signed and embedded
 * as the Base64url body. RSA (SHA-256, PKCS#1) and Ed25519 signatures become dot-joined KPL1 keys
 * via Zusammensetzen. SignKpl2 adds a fourth section carrying the certificate chain. The PKCS#8
 * overload only imports the key and delegates to the RSA Sign.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using AlnoTo.Krypto;

namespace AlnoTo.Licensing;

/// <summary>Erstellt Lizenz-Schluessel (KPL1 oder KPL2).</summary>
public static partial class LicenseSigner
{
    /// <summary>Signiert mit dem privaten RSA-Schluessel: <c>KPL1.&lt;body&gt;.&lt;sig&gt;</c>.</summary>
    public static string Sign(LicenseToken token, RSA privateKey)
    {
        // The key is checked before the token, so a null key is reported even when the token is
        // also null.
        ArgumentNullException.ThrowIfNull(privateKey);
        var canonical = CanonicalBytes(token);
        var signature = privateKey.SignData(canonical, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Zusammensetzen(canonical, signature);
    }

    /// <summary>
    /// Signiert mit einem Ed25519-Schluessel: <c>KPL1.&lt;body&gt;.&lt;sig&gt;</c>. Der Samen ist <c>32</c> Bytes
    /// lang, die Signatur <c>64</c> Bytes.
    /// </summary>
    public static string SignEd25519(LicenseToken token, ReadOnlySpan<byte> privateSeed)
    {
        // Only a seed of exactly 32 bytes passes; a 64-byte expanded key is rejected here, before
        // any canonicalization.
        if (privateSeed.Length != 32)
            throw new ArgumentException($"Ein Ed25519-Samen hat {32} Bytes.", nameof(privateSeed));
        var canonical = CanonicalBytes(token);
        // The output buffer matches the 64-byte signature length and is passed to Signiere as its
        // target.
        var signature = new byte[64];
        Ed25519.Signiere(privateSeed, canonical, signature);
        return Zusammensetzen(canonical, signature);
    }

    /// <summary>
    /// Signiert mit dem PKCS#12-Zertifikat (PFX): <c>KPL2.&lt;body&gt;.&lt;sig&gt;.&lt;kette&gt;</c>.
    /// Die Kette geht vom Signierer aufwaerts (Zwischenstelle, ggf. Stamm) und wird im Schluessel mitgefuehrt.
    /// </summary>
    public static string SignKpl2(LicenseToken token,
        System.Security.Cryptography.X509Certificates.X509Certificate2 signierer,
        System.Collections.Generic.IReadOnlyList<System.Security.Cryptography.X509Certificates.X509Certificate2> kette)
    {
        ArgumentNullException.ThrowIfNull(signierer);
        ArgumentNullException.ThrowIfNull(kette);
        // The using disposes the RSA instance after signing. A null result, as for a certificate
        // without an RSA private key, becomes an ArgumentException.
        using var rsa = signierer.GetRSAPrivateKey()
            ?? throw new ArgumentException("Das Lizenz-Signaturzertifikat braucht einen privaten RSA-Schluessel.", nameof(signierer));
        var canonical = CanonicalBytes(token);
        var signature = rsa.SignData(canonical, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Prepend puts the signer first, followed by kette in its given order. With a two-entry
        // chain, the fourth section holds three '~'-separated DER certificates, and an empty chain
        // leaves only the signer.
        var dateien = kette.Prepend(signierer).Select(z => LicenseCodec.ToBase64Url(z.RawData));
        return "KPL2." + LicenseCodec.ToBase64Url(canonical) + "." + LicenseCodec.ToBase64Url(signature) + "." + string.Join('~', dateien);
    }

    /// <summary>Prueft die Kennungen des Auszugs und liefert seine kanonische Form als UTF-8.</summary>
    private static byte[] CanonicalBytes(LicenseToken token)
    {
        // All signing overloads reach this null check for the token.
        ArgumentNullException.ThrowIfNull(token);
        foreach (var feature in token.Features)
        {
            // "export" matches the pattern. "sql:agent" fails it because of the ':' and is
            // accepted only through FeatureIds.IsValid.
            if (!FeaturePattern().IsMatch(feature) && !FeatureIds.IsValid(feature))
                throw new ArgumentException($"Ungueltige Feature-Kennung '{feature}' (erlaubt: [A-Za-z0-9._-]+, mit Produkt-Praefix wie sql:agent).", nameof(token));
        }
        // Ausgaben und Grenzwerte nur mit gueltiger Kennung
        foreach (var kennung in (token.Editions ?? System.Linq.Enumerable.Empty<string>()).Concat(token.Limits?.Keys ?? System.Linq.Enumerable.Empty<string>()))
            if (!FeatureIds.IsValid(kennung))
                throw new ArgumentException($"Ungueltige Kennung einer Ausgabe oder eines Grenzwerts: '{kennung}'.", nameof(token));
        // Zero is allowed as a limit; only values below zero are rejected.
        if (token.Limits is { } limits && limits.Values.Any(w => w < 0))
            throw new ArgumentException("Ein Grenzwert darf nicht negativ sein.", nameof(token));
        // A null or empty LicenseId skips the check.
        if (token.LicenseId is { Length: > 0 } id && !FeaturePattern().IsMatch(id))
            throw new ArgumentException($"Ungueltige Kennung der Aktivierung '{id}' (erlaubt: [A-Za-z0-9._-]+).", nameof(token));
        return System.Text.Encoding.UTF8.GetBytes(LicenseCodec.Canonical(token));
    }

    /// <summary>Fuegt den Schluesselkopf mit Base64url-Koerper und -Signatur zusammen.</summary>
    private static string Zusammensetzen(byte[] canonicalBytes, byte[] signature)
        => "KPL1." + LicenseCodec.ToBase64Url(canonicalBytes) + "." + LicenseCodec.ToBase64Url(signature);

    /// <summary>Bequem fuer den Anbieter: Privatschluessel als PKCS#8-Base64.</summary>
    public static string Sign(LicenseToken token, string pkcs8PrivateKeyBase64)
    {
        ArgumentException.ThrowIfNullOrEmpty(pkcs8PrivateKeyBase64);
        using var rsa = RSA.Create();
        try
        {
            // The out parameter reports bytes read and is discarded.
            rsa.ImportPkcs8PrivateKey(Convert.FromBase64String(pkcs8PrivateKeyBase64), out _);
        }
        catch (Exception roh) when (roh is FormatException or CryptographicException)
        {
            // Bad Base64 and unreadable key data both surface as ArgumentException, keeping the
            // original error as the inner exception.
            throw new ArgumentException("Kein gueltiger PKCS#8-RSA-Privatschluessel (Base64).", nameof(pkcs8PrivateKeyBase64), roh);
        }
        return Sign(token, rsa);
    }

    /// <summary>Erlaubte Zeichen einer einfachen Kennung.</summary>
    [GeneratedRegex("^[A-Za-z0-9._-]+$")]
    private static partial Regex FeaturePattern();
}
