/*
 * Checks signed license tokens in two formats and returns a status plus, where it was parsed, the
 * license. Three-part tokens are checked by VerifyCore with an injected RSA or Ed25519 verifier.
 * Four-part chain tokens go through VerifyKpl2. It loads the certificates, finds the trusted root
 * by SHA-256 fingerprint and rebuilds a three-part token. It then calls VerifyCore with the
 * issuer's RSA key and a chain check at the license's issue date. VerifyCore runs its checks in a
 * fixed order (format, signature, parse, chain, expiry, machine binding), and the first failing
 * step decides the status.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using App.Strings;
using AlnoTo.Krypto;

namespace AlnoTo.Licensing;

/// <summary>Prüft signierte Lizenz-Tokens. <c>Verify</c> erkennt das Format am Präfix
/// (KPL2 = RSA-Signatur eines Ausstellerzertifikats mit Kette, sonst RSA mit eingebettetem Schlüssel); die öffentlichen Schlüssel sind eingebettet.</summary>
public static class LicenseVerifier
{
    /// <summary>Prüft ein Token: Signatur gegen den eingebetteten öffentlichen Schlüssel,
    /// Ablaufdatum gegen <paramref name="today"/> und die Maschinenbindung gegen den aktuellen Fingerabdruck.</summary>
    public static LicenseValidation Verify(string tokenString, DateOnly today) => Verify(tokenString, today, MachineFingerprint.Current());

    public static LicenseValidation Verify(string tokenString, DateOnly today, string machineId)
    {
        // The prefix test is ordinal. A null token is not treated as chain format, so it falls
        // through to the RSA path, where VerifyCore rejects it as Malformed.
        if (IstKpl2(tokenString)) return VerifyKpl2(tokenString, StringTable.GetString50(), today, machineId);

        RSA pub;
        // If the embedded key fails to decode or import, the result is BadSignature rather than
        // Malformed, because the token itself was never inspected.
        try
        {
            pub = RSA.Create();
            pub.ImportSubjectPublicKeyInfo(Convert.FromBase64String(StringTable.GetString138()), out _);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return new(false, LicenseStatus.BadSignature, null);
        }
        using (pub) return Verify(tokenString, pub, today, machineId);
    }

    /// <summary>Variante mit explizitem öffentlichen RSA-Schlüssel; nützlich für Tests.</summary>
    public static LicenseValidation Verify(string tokenString, RSA publicKey, DateOnly today) => Verify(tokenString, publicKey, today, MachineFingerprint.Current());

    public static LicenseValidation Verify(string tokenString, RSA publicKey, DateOnly today, string machineId)
    {
        // A null key throws before the token is read. Signatures are RSA PKCS#1 v1.5 over the
        // SHA-256 hash of the decoded payload bytes.
        ArgumentNullException.ThrowIfNull(publicKey);

        return VerifyCore(tokenString, (payload, signature) =>
                publicKey.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
            today, machineId);
    }

    /// <summary>Token mit explizit gegebenem Ed25519-Schlüssel prüfen (Entwickler-/Testpfad ohne Kette).</summary>
    public static LicenseValidation VerifyEd25519(string tokenString, ReadOnlySpan<byte> publicKey, DateOnly today)
        => VerifyEd25519(tokenString, publicKey, today, MachineFingerprint.Current());

    public static LicenseValidation VerifyEd25519(string tokenString, ReadOnlySpan<byte> publicKey, DateOnly today, string machineId)
    {
        // ReadOnlySpan is a ref struct and cannot be captured by the lambda, so the key is copied
        // into an array first.
        var schlüssel = publicKey.ToArray();
        return VerifyCore(tokenString, (nutzlast, signatur) => Ed25519.Pruefe(schlüssel, nutzlast, signatur),
            today, machineId);
    }

    /// <summary><c>KPL2</c>: Token mit Zertifikatskette prüfen. Die Wurzel wird über ihren SHA-256-Fingerabdruck
    /// in der Kette gefunden; das erste Zertifikat (Aussteller) signiert die Lizenz mit RSA.</summary>
    public static LicenseValidation VerifyKpl2(string tokenString, string rootSha256, DateOnly today, string machineId)
    {
        if (string.IsNullOrEmpty(tokenString)) return new(false, LicenseStatus.Malformed, null);
        var teile = tokenString.Split('.');
        // The expected layout is prefix, payload, signature and certificate list, separated by
        // dots; any other part count is Malformed.
        if (teile.Length != 4 || teile[0] != StringTable.GetString140()) return new(false, LicenseStatus.Malformed, null);

        var ketteDer = new List<X509Certificate2>();
        try
        {
            // Certificates are Base64Url-encoded blobs joined by '~'. Index 0 is the issuer; later
            // entries hold intermediates and the root.
            foreach (var raw in teile[3].Split('~'))
                ketteDer.Add(X509CertificateLoader.LoadCertificate(LicenseCodec.FromBase64Url(raw)));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // Certificates loaded before the failure are disposed here, because the finally block
            // below does not yet cover them.
            foreach (var z in ketteDer) z.Dispose();
            return new(false, LicenseStatus.Malformed, null);
        }

        try
        {
            // Two string-table separators are stripped from the expected fingerprint. An empty
            // result means no root can match.
            var wurzelErwartet = (rootSha256 ?? string.Empty)
                .Replace(StringTable.GetString142(), string.Empty, StringComparison.Ordinal)
                .Replace(StringTable.GetString143(), string.Empty, StringComparison.Ordinal);
            // Only entries after index 0 are searched, comparing the uppercase hex SHA-256 of each
            // raw certificate case-insensitively, so the issuer can never serve as its own root.
            var wurzelGefunden = wurzelErwartet.Length == 0 ? null
                : ketteDer.Skip(1).FirstOrDefault(z => string.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(z.RawData)), wurzelErwartet, StringComparison.OrdinalIgnoreCase));
            var aussteller = ketteDer[0];
            // If no root matches or the issuer lacks the required EKU, undecodable payload or
            // signature parts still report Malformed; only well-formed tokens get BadSignature.
            if (wurzelGefunden == null || !HatCodesignSignatur(aussteller))
                return VorabPruefenFormat(teile) ?? new(false, LicenseStatus.BadSignature, null);

            using var ausstellerPub = aussteller.GetRSAPublicKey();
            if (ausstellerPub == null) return new(false, LicenseStatus.BadSignature, null);

            // The token is rebuilt as a three-part token with the prefix VerifyCore expects, so
            // its format check and decoding apply unchanged.
            var nutzlast = string.Join('.', StringTable.GetString144(), teile[1], teile[2]);
            // The chain check receives the license's issue date, not today, and runs only after
            // the signature has verified and the payload has parsed.
            return VerifyCore(nutzlast,
                (naht, signatur) => ausstellerPub.VerifyData(naht, signatur, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
                today, machineId, kette: lizenz => LizenzKetteGilt(aussteller, wurzelGefunden, ketteDer, lizenz.IssuedAt));
        }
        finally { foreach (var z in ketteDer) z.Dispose(); }
    }

    private static bool IstKpl2(string? tokenString) => tokenString?.StartsWith(StringTable.GetString52(), StringComparison.Ordinal) == true;

    /// <summary>
    /// Returns null when both parts decode, which leaves the caller to report BadSignature;
    /// otherwise returns Malformed.
    /// </summary>
    private static LicenseValidation? VorabPruefenFormat(string[] teile)
    {
        try { LicenseCodec.FromBase64Url(teile[1]); LicenseCodec.FromBase64Url(teile[2]); return null; }
        catch (FormatException) { return new(false, LicenseStatus.Malformed, null); }
    }

    /// <summary>Trägt das Zertifikat die erwartete erweiterte Schlüsselverwendung (EKU)?</summary>
    private static bool HatCodesignSignatur(X509Certificate2 zert) => zert.Extensions
        .OfType<X509EnhancedKeyUsageExtension>()
        .Any(e => e.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value == StringTable.GetString165()));

    /// <summary>Kette Wurzel >> Aussteller (<paramref name="zertAussteller"/>) zum Ausstellungsdatum prüfen:
    /// das Datum muss in <c>[NotBefore, NotAfter]</c> des Ausstellers liegen; Prüfzeit ist der UTC-Mittag,
    /// in die Gültigkeit geklemmt. Ohne Sperrprüfung.</summary>
    private static bool LizenzKetteGilt(X509Certificate2 zertAussteller, X509Certificate2 wurzel, List<X509Certificate2> ketteDer, DateOnly today)
    {
        // The parameter carries the license issue date. It must fall within the issuer's validity
        // period as UTC calendar days, inclusive at both ends.
        var datenNb = DateOnly.FromDateTime(zertAussteller.NotBefore.ToUniversalTime());
        var datenNa = DateOnly.FromDateTime(zertAussteller.NotAfter.ToUniversalTime());
        if (today < datenNb || today > datenNa) return false;

        var ausstellzeit = new DateTime(today, new TimeOnly(12, 0), DateTimeKind.Utc);
        var nbUtc = zertAussteller.NotBefore.ToUniversalTime();
        var naUtc = zertAussteller.NotAfter.ToUniversalTime();
        // Example: if NotBefore is 15:00 UTC on the issue day, noon lies before it, so the chain
        // is built at 15:00. Inside the range, noon is used as is.
        var verificationTime = ausstellzeit < nbUtc ? nbUtc : ausstellzeit > naUtc ? naUtc : ausstellzeit;

        using var chain = new X509Chain();
        // Only the root found by fingerprint is trusted. The remaining certificates, excluding the
        // root, go to ExtraStore and serve only for path building.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(wurzel);
        foreach (var z in ketteDer.Skip(1)) if (!ReferenceEquals(z, wurzel)) chain.ChainPolicy.ExtraStore.Add(z);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationTime = verificationTime;
        // Build errors show up as false, and a CryptographicException is also treated as an
        // invalid chain.
        try { return chain.Build(zertAussteller); }
        catch (CryptographicException) { return false; }
    }

    /// <summary>Gemeinsamer Kern: Basis64 >> Signatur prüfen (Wahrheit = Payload-Bytes), Signatur-Check injizierbar.</summary>
    private static LicenseValidation VerifyCore(string? tokenString, Func<byte[], byte[], bool> signiert, DateOnly today, string machineId, Func<LicenseToken, bool>? kette = null)
    {
        if (string.IsNullOrEmpty(tokenString)) return new(false, LicenseStatus.Malformed, null);

        var teile = tokenString.Split('.');
        // Exactly three dot-separated parts with the string-table prefix are required, so an extra
        // dot makes the token Malformed.
        if (teile.Length != 3 || teile[0] != StringTable.GetString144()) return new(false, LicenseStatus.Malformed, null);

        byte[] pfad, signatur;
        bool signaturOk;
        try
        {
            pfad = LicenseCodec.FromBase64Url(teile[1]);
            signatur = LicenseCodec.FromBase64Url(teile[2]);
        }
        catch (FormatException) { return new(false, LicenseStatus.Malformed, null); }

        // The verifier checks the decoded payload bytes, which are the same bytes parsed below. A
        // CryptographicException counts as a failed signature.
        try { signaturOk = signiert(pfad, signatur); }
        catch (CryptographicException) { signaturOk = false; }
        if (!signaturOk) return new(false, LicenseStatus.BadSignature, null);

        // The payload text is parsed only after its signature has verified.
        if (!LicenseCodec.TryParseCanonical(System.Text.Encoding.UTF8.GetString(pfad), out var lizenz))
            return new(false, LicenseStatus.Malformed, null);

        if (kette is not null && !kette(lizenz))
            return new(false, LicenseStatus.BadSignature, null);

        // The expiry day itself is still valid: with expiry D, today D passes and D+1 yields
        // Expired. Expired and MachineMismatch return the parsed license; earlier failures return
        // null.
        if (lizenz.Expiry is { } gültigBis && today > gültigBis)
            return new(false, LicenseStatus.Expired, lizenz);

        // Only machine-bound licenses compare IDs, using an ordinal, case-sensitive comparison. An
        // expired license reports Expired even if the machine also differs.
        if (lizenz.Binding == LicenseBinding.Machine && !string.Equals(lizenz.MachineId, machineId, StringComparison.Ordinal))
            return new(false, LicenseStatus.MachineMismatch, lizenz);

        return new(true, LicenseStatus.Ok, lizenz);
    }
}
