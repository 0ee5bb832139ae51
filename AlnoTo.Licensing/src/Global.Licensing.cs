using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using AlnoTo.Krypto;

namespace AlnoTo.Licensing;

/// <summary>
/// Beurteilt einen Lizenzcode. <see cref="Verify(string, RSA, DateOnly)"/> ist die reine
/// Prüfung gegen einen gegebenen Schlüssel; <see cref="Verify(string, DateOnly)"/> hält den
/// eingebetteten Schlüssel vor.
/// </summary>
public static class LicenseVerifier
{
    /// <summary>Beurteilt <paramref name="tokenString"/> gegen den eingebetteten Schlüssel.</summary>
    public static LicenseValidation Verify(string tokenString, DateOnly today)
    {
        return Verify(tokenString, today, MachineFingerprint.Current());
    }

    /// <summary>Beurteilt <paramref name="tokenString"/> gegen den eingebetteten Schlüssel und eine gegebene Geräte-Kennung.</summary>
    public static LicenseValidation Verify(string tokenString, DateOnly today, string machineId)
    {
        // Der v2-Pfad entscheidet allein am Lizenzcode-Format.
        if (IstKpl2(tokenString))
        {
            return VerifyKpl2(
                tokenString, "68F0091C3E0CAA66C2A8479233A35055333645733EAD5F8830BD909E9C60D843", today, machineId);
        }

        RSA key;
        try
        {
            key = RSA.Create();
            key.ImportSubjectPublicKeyInfo(
                Convert.FromBase64String("MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEApkdsA2NaGc+/AZPnpzF/0vElkohGrlmhXwFe1YKRhZf3UD8rQjEG5hIJDgI34kgvHV8eCx9dYUqIO9uWNBmx8iU/g59X4VbBB04SePs/A537KgLMyKaLqOvsiXn+kOf+L6xyISe6KpfyovEWS/iJitks+r3MNFo8/AQRSmGvt1TXHq0hnKj0knEXh57l36aB3VKyKpINIWA3Q1SUeDRDTnm4XmEapnsBvWMNEcs+vDIXbrqxR1LdKbIVmDWVnNRB3wck/j/YKayyyx1EiZcZy1ZvHTlLx9SSf/jsYw4vB9HXa4errz2LauVAoybNiFgMoKbC9Y7zi/N7PP/+wYfRfxmP5zVhHNP4x4gDIoLPRDpezXwtGAzc2LpQb7t/ZTyHyHHe+ZTDjBdzEZKt6AgwFI+l3mMY3A2kmZWZbJ2xAOC25il0IyuGg3wGAasRooy00L8IMOz6Bg5v4jNXjzfPC0rMzw8iSPMIItKtE0I0JcUtdy1OrAqs4qMFRAAkQrGxbKJetmemDEDObJ2Ku1l5/kUm6VUSUvwwYn2QUC1JCBP1dtEN+j3VKstSwZ7NYP8F4S0BqCGEfTDP0RIKwPNakV6t11PwWShjKSt4mosn5owLlVQg5q/5B7U1LfxJPG1tAN3aWv7rX9t/K2Fi1Xf7eJHC41mAhPRO90rp7Ueq4iMCAwEAAQ=="), out _);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            // An unusable embedded key is reported as a signature failure, not as a broken code.
            return new LicenseValidation(false, LicenseStatus.BadSignature, null);
        }

        // The key is released after the check; the overloads taking a key leave disposal to the
        // caller.
        using (key)
        {
            return Verify(tokenString, key, today, machineId);
        }
    }

    /// <summary>
    /// Beurteilt einen Lizenzcode anhand eines beliebigen RSA-Schlüssels. Ungültige Signaturen liefern
    /// <see cref="LicenseStatus.BadSignature"/>; kaputte Codes <see cref="LicenseStatus.Malformed"/>; abgelaufene
    /// <see cref="LicenseStatus.Expired"/>. Der gelesene Code liegt als <see cref="LicenseValidation.Token"/> vor,
    /// sobald die Signatur gilt und der Inhalt lesbar ist.
    /// </summary>
    public static LicenseValidation Verify(string tokenString, RSA publicKey, DateOnly today)
    {
        return Verify(tokenString, publicKey, today, MachineFingerprint.Current());
    }

    /// <summary>
    /// Beurteilt einen Lizenzcode anhand eines beliebigen RSA-Schlüssels und einer gegebenen Geräte-Kennung. Eine nicht
    /// passende Kennung liefert <see cref="LicenseStatus.MachineMismatch"/>.
    /// </summary>
    public static LicenseValidation Verify(string tokenString, RSA publicKey, DateOnly today, string machineId)
    {
        // A missing key is a caller error and throws rather than producing a status.
        ArgumentNullException.ThrowIfNull(publicKey);

        return Pruefe(
            tokenString,
            (daten, signatur) => publicKey.VerifyData(
                daten, signatur, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
            today,
            machineId);
    }

    /// <summary>Beurteilt einen Lizenzcode anhand eines gegebenen Ed25519-Schlüssels.</summary>
    public static LicenseValidation VerifyEd25519(
        string tokenString, ReadOnlySpan<byte> publicKey, DateOnly today)
    {
        return VerifyEd25519(tokenString, publicKey, today, MachineFingerprint.Current());
    }

    /// <summary>Wie <see cref="VerifyEd25519(string, ReadOnlySpan{byte}, DateOnly)"/>, aber gegen eine gegebene Geräte-Kennung.</summary>
    public static LicenseValidation VerifyEd25519(
        string tokenString, ReadOnlySpan<byte> publicKey, DateOnly today, string machineId)
    {
        // A ReadOnlySpan cannot be captured by a lambda, so the key is copied to an array first.
        byte[] schluessel = publicKey.ToArray();

        return Pruefe(
            tokenString,
            (daten, signatur) => Ed25519.Pruefe(schluessel, daten, signatur),
            today,
            machineId);
    }

    private static bool IstKpl2(string tokenString)
    {
        // A null code is not KPL2, so it takes the RSA path and ends as Malformed there.
        return tokenString?.StartsWith("KPL2.", StringComparison.Ordinal) ?? false;
    }

    /// <summary>
    /// Beurteilt einen Lizenzcode der Stufe 2 ("KPL2") samt Zertifikatskette: Die Kette muss an der
    /// Wurzel mit dem gegebenen SHA-256-Fingerprint hängen, das signierende Zertifikat die
    /// Lizenzverwendung tragen und am Ausstellungstag des Codes gelten.
    /// </summary>
    public static LicenseValidation VerifyKpl2(
        string tokenString, string rootSha256, DateOnly today, string machineId)
    {
        if (string.IsNullOrEmpty(tokenString))
        {
            return new LicenseValidation(false, LicenseStatus.Malformed, null);
        }

        string[] parts = tokenString.Split('.');
        // Exactly four dot-separated parts: prefix, payload, signature and the "~"-separated
        // chain.
        if (parts.Length != 4 || parts[0] != "KPL2")
        {
            return new LicenseValidation(false, LicenseStatus.Malformed, null);
        }

        // Geladene Zertifikate werden in jedem Fall wieder freigegeben.
        List<X509Certificate2> kette = [];
        try
        {
            foreach (string teil in parts[3].Split('~'))
            {
                kette.Add(X509CertificateLoader.LoadCertificate(LicenseCodec.FromBase64Url(teil)));
            }
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            // Eine defekte Kette ist ein defekter Code — nicht der Prüfer, der fehlgeschlagen ist.
            foreach (X509Certificate2 z in kette) { z.Dispose(); }
            return new LicenseValidation(false, LicenseStatus.Malformed, null);
        }

        try
        {
            // Das erste Zertifikat ist der Signierer; die Wurzel wird unter den übrigen
            // über ihren SHA-256-Fingerprint gesucht.
            string soll = (rootSha256 ?? "").Replace(":", "", StringComparison.Ordinal).Replace(" ", "", StringComparison.Ordinal);
            // The root is looked up only among certificates after the first, so the signer can
            // never be its own anchor. An empty or null fingerprint means no root is found.
            X509Certificate2? root = soll.Length == 0 ? null : kette.Skip(1).FirstOrDefault(
                z => string.Equals(
                    Convert.ToHexString(SHA256.HashData(z.RawData)), soll, StringComparison.OrdinalIgnoreCase));

            // Split always yields at least one element, so once loading succeeded the list is
            // never empty.
            X509Certificate2 signierer = kette[0];
            if (root == null || !TraegtLizenzverwendung(signierer))
            {
                // Ohne bekannte Wurzel oder Lizenzverwendung gilt die Signatur nicht.
                return Malformed(parts) ?? new LicenseValidation(false, LicenseStatus.BadSignature, null);
            }

            using RSA? schluessel = signierer.GetRSAPublicKey();
            // A signer without an RSA key cannot check the signature.
            if (schluessel is null)
            {
                return new LicenseValidation(false, LicenseStatus.BadSignature, null);
            }

            // Code und Signatur werden als "KPL1" mit dem Schlüssel des Signierers geprüft.
            return Pruefe(
                string.Join('.', ["KPL1", parts[1], parts[2]]),
                (daten, signatur) => schluessel.VerifyData(
                    daten, signatur, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
                today,
                machineId,
                token => KetteGilt(signierer, root, kette, token.IssuedAt));
        }
        finally
        {
            // KetteGilt runs synchronously inside Pruefe, so the certificates are still usable
            // when it reads them.
            foreach (X509Certificate2 z in kette) { z.Dispose(); }
        }
    }

    private static LicenseValidation? Malformed(string[] parts)
    {
        try
        {
            LicenseCodec.FromBase64Url(parts[1]);
            LicenseCodec.FromBase64Url(parts[2]);
            return null;
        }
        catch (FormatException)
        {
            return new LicenseValidation(false, LicenseStatus.Malformed, null);
        }
    }

    /// <summary>
    /// Trägt das Blatt die Lizenz-Verwendungserweiterung — ohne sie gilt es nicht,
    /// auch wenn es sonst in die Kette passt (ein Signierzertifikat mit anderem
    /// Zweck darf Lizenzen nicht ausstellen).
    /// </summary>
    private static bool TraegtLizenzverwendung(X509Certificate2 z)
    {
        // The signer must carry this specific enhanced key usage; other usages on the same
        // certificate do not count.
        return z.Extensions.OfType<X509EnhancedKeyUsageExtension>().Any(
            e => e.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value == "2.25.147696104456295304205526185024949017709"));
    }

    /// <summary>
    /// Gilt die Kette an dem Tag, an dem der Code ausgestellt wurde — nicht an dem
    /// Tag, an dem geprüft wird: ein Code von gestern darf nicht an einem inzwischen
    /// abgelaufenen Zertifikat scheitern.
    /// </summary>
    private static bool KetteGilt(
        X509Certificate2 signierer, X509Certificate2 root,
        List<X509Certificate2> kette, DateOnly ausgestellt)
    {
        DateOnly ab = DateOnly.FromDateTime(signierer.NotBefore.ToUniversalTime());
        DateOnly bis = DateOnly.FromDateTime(signierer.NotAfter.ToUniversalTime());
        if (ausgestellt < ab || ausgestellt > bis)
        {
            return false;
        }

        DateTime zu = new DateTime(ausgestellt, new TimeOnly(12, 0), DateTimeKind.Utc);
        // The date check above works in whole days, so noon UTC on the issue day can still fall
        // outside the signer's exact validity instant; clamping keeps the chain time inside it.
        // Example: a signer valid from 15:00 UTC on the issue day gets checked at 15:00 rather
        // than noon.
        DateTime zeit = zu < signierer.NotBefore.ToUniversalTime() ? signierer.NotBefore.ToUniversalTime()
            : zu > signierer.NotAfter.ToUniversalTime() ? signierer.NotAfter.ToUniversalTime()
            : zu;

        using var kette2 = new X509Chain();
        kette2.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        kette2.ChainPolicy.CustomTrustStore.Add(root);
        // The signer is the chain's leaf and the root is the only trust anchor; every other
        // supplied certificate may serve only as an intermediate.
        foreach (X509Certificate2 z in kette.Skip(1).Where(z => !ReferenceEquals(z, root)))
        {
            kette2.ChainPolicy.ExtraStore.Add(z);
        }
        // The chain is checked without revocation lookups, so it works offline.
        kette2.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck; // kein Netz am Kunden
        kette2.ChainPolicy.VerificationTime = zeit;

        try
        {
            // Any chain problem, including time validity, yields false.
            return kette2.Build(signierer);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private static LicenseValidation Pruefe(
        string tokenString, Func<byte[], byte[], bool> signaturGilt, DateOnly today, string machineId,
        Func<LicenseToken, bool>? ketteGilt = null)
    {
        if (string.IsNullOrEmpty(tokenString))
        {
            return new LicenseValidation(false, LicenseStatus.Malformed, null);
        }

        string[] teile = tokenString.Split('.');
        // Exactly three parts: prefix, payload and signature.
        if (teile.Length != 3 || teile[0] != "KPL1")
        {
            return new LicenseValidation(false, LicenseStatus.Malformed, null);
        }

        // Form: "KPL1.<Payload>.<Signatur>".
        byte[] signedBytes;
        byte[] sig;
        try
        {
            signedBytes = LicenseCodec.FromBase64Url(teile[1]);
            sig = LicenseCodec.FromBase64Url(teile[2]);
        }
        catch (FormatException)
        {
            return new LicenseValidation(false, LicenseStatus.Malformed, null);
        }

        bool gueltig;
        try
        {
            // Malformed signature input can make the verifier throw; that counts as an invalid
            // signature.
            gueltig = signaturGilt(signedBytes, sig);
        }
        catch (CryptographicException)
        {
            // Zu kurze oder defekte Signaturblöcke dürfen nicht über die Bibliothek heraus.
            gueltig = false;
        }

        if (!gueltig)
        {
            return new LicenseValidation(false, LicenseStatus.BadSignature, null);
        }

        // The payload is decoded only after the signature holds, so unverified bytes are never
        // parsed.
        string json = Encoding.UTF8.GetString(signedBytes);
        if (!LicenseCodec.TryParseCanonical(json, out LicenseToken payload))
        {
            return new LicenseValidation(false, LicenseStatus.Malformed, null);
        }

        // The chain check runs only after the payload is parsed because it needs IssuedAt; a
        // failing chain is reported as BadSignature, not as Expired.
        if (ketteGilt != null && !ketteGilt(payload))
        {
            return new LicenseValidation(false, LicenseStatus.BadSignature, null);
        }

        // The expiry day itself is still valid; only a later day counts as expired. Expiry is
        // checked before the machine, so an expired code for another machine reports Expired.
        if (payload.Expiry is { } expiry && today > expiry)
        {
            // The parsed token is still returned so the caller can show what expired.
            return new LicenseValidation(false, LicenseStatus.Expired, payload);
        }

        if (payload.Binding == LicenseBinding.Machine &&
            !string.Equals(payload.MachineId, machineId, StringComparison.Ordinal))
        {
            // Unbound codes skip this comparison and are valid on any machine.
            return new LicenseValidation(false, LicenseStatus.MachineMismatch, payload);
        }

        return new LicenseValidation(true, LicenseStatus.Ok, payload);
    }
}

/// <summary>Das Ergebnis einer Zertifikatsstellen-Anfrage.</summary>
public sealed record Lizenzantwort(bool Gelungen, string? Lizenz, string? Meldung);

/// <summary>
/// Fordert Lizenzcodes bei der Zertifikatsstelle an: Aktivierung mit einem Code und Erneuerung
/// eines vorhandenen Lizenzcodes. Die Adressen werden der Reihe nach versucht.
/// </summary>
public static class Lizenzabruf
{
    /// <summary>Tage vor dem Ablauf, ab denen ein Lizenzcode erneuert werden soll.</summary>
    public const int Vorlauftage = 30;

    /// <summary>
    /// Die Adressen der Zertifikatsstelle, in der Reihenfolge, in der sie versucht werden.
    /// </summary>
    public static readonly IReadOnlyList<string> Adressen =
        ["https://cert.lizenzstelle.example", "https://cert.ersatzstelle.example"];

    /// <summary>Aktiviert einen Code für diesen Arbeitsplatz.</summary>
    public static Task<Lizenzantwort> AktivierenAsync(
        HttpClient http, IReadOnlyList<string> adressen, string code, LicenseRequest anfrage,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(anfrage);
        return SendeAsync(http, adressen, "/lizenz/aktivieren",
            w =>
            {
                // A null code is sent as an empty string; surrounding whitespace is removed.
                w.WriteString("code", (code ?? "").Trim());
                w.WriteString("machineId", anfrage.MachineId);
                w.WriteString("machineName", anfrage.MachineName);
            },
            ct);
    }

    /// <summary>Bittet um einen neuen Code für diesen Arbeitsplatz.</summary>
    public static Task<Lizenzantwort> ErneuernAsync(
        HttpClient http, IReadOnlyList<string> adressen, string lizenz, string machineId,
        CancellationToken ct = default)
    {
        return SendeAsync(http, adressen, "/lizenz/erneuern",
            w =>
            {
                w.WriteString("lizenz", (lizenz ?? "").Trim());
                w.WriteString("machineId", machineId);
            },
            ct);
    }

    /// <summary>
    /// Läuft der Code in <see cref="Vorlauftage"/> ab oder schon? Nur Codes der Stufe 2
    /// mit Ablaufdatum werden betrachtet.
    /// </summary>
    public static bool BrauchtErneuerung(string lizenz, DateOnly heute)
    {
        // Only KPL2 codes are considered; KPL1 codes and codes without an expiry never report a
        // renewal.
        string[] teile = (lizenz ?? "").Trim().Split('.');
        if (teile.Length != 4 || teile[0] != "KPL2")
        {
            return false;
        }
        try
        {
            if (LicenseCodec.TryParseCanonical(
                    Encoding.UTF8.GetString(LicenseCodec.FromBase64Url(teile[1])), out LicenseToken token)
                && token.Expiry is { } ablauf)
            {
                // Negative when already expired, so overdue codes also need renewal. Example: 30
                // days left gives true, 31 days left gives false.
                return ablauf.DayNumber - heute.DayNumber <= Vorlauftage;
            }
            return false;
        }
        catch (Exception e) when (e is FormatException or ArgumentException)
        {
            return false;
        }
    }

    private static async Task<Lizenzantwort> SendeAsync(
        HttpClient http, IReadOnlyList<string> adressen, string pfad, Action<Utf8JsonWriter> koerper,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(adressen);
        // The body is serialized once and reused; each attempt needs its own request message
        // because one cannot be sent twice.
        string json = Json(koerper);
        var fehler = new List<string>();
        foreach (string adresse in adressen)
        {
            using var anfrage = new HttpRequestMessage(HttpMethod.Post, adresse.TrimEnd('/') + pfad)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            HttpResponseMessage antwort;
            try
            {
                antwort = await http.SendAsync(anfrage, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
            {
                fehler.Add(adresse + ": " + e.Message);
                continue;
            }

            using (antwort)
            {
                // Only 5xx responses fall through to the next address; any other status is treated
                // as the final answer.
                if ((int)antwort.StatusCode >= 500)
                {
                    // Ein Serverfehler ist keine Ablehnung: die nächste Adresse wird versucht.
                    fehler.Add($"{adresse}: {(int)antwort.StatusCode}");
                    continue;
                }

                (string? lizenz, string? meldung) = Lies(await antwort.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                // Success needs both status 200 and a non-empty "lizenz"; any other 2xx is
                // reported as a rejection.
                return antwort.StatusCode == HttpStatusCode.OK && lizenz is { Length: > 0 }
                    ? new Lizenzantwort(true, lizenz, null)
                    : new Lizenzantwort(false, null, meldung ?? $"Die Stelle lehnt ab ({(int)antwort.StatusCode}).");
            }
        }
        // Reached only when every address failed to answer or answered with 5xx; an empty address
        // list also ends here.
        return new Lizenzantwort(false, null, "Die Zertifikatsstelle ist nicht erreichbar: " + string.Join("; ", fehler));
    }

    private static string Json(Action<Utf8JsonWriter> koerper)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            koerper(w);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static (string? Lizenz, string? Meldung) Lies(string text)
    {
        try
        {
            using JsonDocument dok = JsonDocument.Parse(text);
            if (dok.RootElement.ValueKind != JsonValueKind.Object)
            {
                // Without a message the caller falls back to the generic rejection text with the
                // status code.
                return (null, null);
            }
            return (dok.RootElement.TryGetProperty("lizenz", out JsonElement l) ? l.GetString() : null,
                    dok.RootElement.TryGetProperty("fehler", out JsonElement f) ? f.GetString() : null);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }
}

/// <summary>
/// Geräte-Kennung aus Rechnername, Betriebssystem, Architektur und physischen MAC-Adressen.
/// </summary>
public static class MachineFingerprint
{
    /// <summary>Umgebungsvariable, die die Geräte-Kennung festlegt.</summary>
    public const string PinnedIdVariable = "WELLAVIK_PDFTOOLS_MACHINE_ID";

    /// <summary>Die Geräte-Kennung der laufenden Maschine.</summary>
    public static string Current() => Resolve(Environment.GetEnvironmentVariable(PinnedIdVariable), CollectSignals());

    /// <summary>Die festgelegte Kennung hat Vorrang vor den gemessenen Signalen.</summary>
    internal static string Resolve(string? pinnedId, IEnumerable<string> signals)
    {
        if (!string.IsNullOrWhiteSpace(pinnedId))
        {
            // A pinned id is used as given (trimmed and lowercased), not hashed, so it must
            // already match the MachineId in the code.
            return pinnedId.Trim().ToLowerInvariant();
        }
        return FromSignals(signals);
    }

    /// <summary>
    /// Berechnet die Kennung aus einer Menge von Signal-Zeichenketten: Leere ausgelassen, ordinal sortiert,
    /// mit SHA256 gehasht und anschließend von links auf 32 Hex-Zeichen gekürzt. Umgebungs- und
    /// betriebssystemunabhängig deterministisch.
    /// </summary>
    public static string FromSignals(IEnumerable<string> signals)
    {
        ArgumentNullException.ThrowIfNull(signals);
        // Sorting makes the result independent of interface enumeration order; empty signals are
        // dropped so an unknown host name does not shift the hash.
        string joined = string.Join("\u001F", signals.Where(s => !string.IsNullOrEmpty(s)).OrderBy(s => s, StringComparer.Ordinal));
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(joined));
        // Only the first 16 bytes of the 32-byte hash are kept, giving 32 lowercase hex
        // characters.
        return Convert.ToHexStringLower(hash.AsSpan(0, 16));
    }

    private static List<string> CollectSignals()
    {
        var signals = new List<string>
        {
            "host=" + SafeMachineName(),
            "os=" + System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            "arch=" + System.Runtime.InteropServices.RuntimeInformation.OSArchitecture,
        };
        foreach (string mac in PhysicalMacAddresses())
        {
            signals.Add("mac=" + mac);
        }

        return signals;
    }

    private static string SafeMachineName()
    {
        try
        {
            return Environment.MachineName;
        }
        catch (InvalidOperationException)
        {
            // ohne Namen bleibt immer noch Betriebssystem und die MAC-Adresse.
            return string.Empty;
        }
    }

    private static IEnumerable<string> PhysicalMacAddresses()
    {
        System.Net.NetworkInformation.NetworkInterface[] interfaces;
        try
        {
            interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            // Without interface data the identifier rests on host, OS and architecture alone, so
            // it differs from one computed with MACs.
            yield break;
        }

        foreach (var ni in interfaces)
        {
            // Loopback and tunnel interfaces are skipped.
            if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                || ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            string mac = ni.GetPhysicalAddress().ToString();
            // Interfaces without an address or with the all-zero address add no signal.
            if (string.IsNullOrEmpty(mac) || mac == "000000000000")
            {
                continue;
            }
            yield return mac;
        }
    }
}
