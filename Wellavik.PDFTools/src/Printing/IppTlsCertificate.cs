using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Wellavik.PDFTools.Printing;

/// <summary>
/// Selbstsigniertes TLS-Zertifikat für den IPP-Druckdienst über HTTPS.
/// </summary>
public static class IppTlsCertificate
{
    /// <summary>
    /// Erzeugt ein selbstsigniertes TLS-Zertifikat (RSA-2048, SHA-256, Server-Authentifizierung;
    /// <c>CN=<paramref name="subjectName"/></c>), gültig ab fünf Minuten vor dem Erzeugen und
    /// ohne Angabe von <paramref name="validity"/> für 825 Tage.
    /// </summary>
    public static X509Certificate2 CreateSelfSigned(string subjectName, TimeSpan? validity = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectName);
        using RSA key = RSA.Create(2048);
        CertificateRequest request = new(
            $"CN={subjectName}",
            key,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, critical: true));

        Oid[] serverAuthentication = [new("1.3.6.1.5.5.7.3.1")];

        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { serverAuthentication[0] }, critical: false));
        DateTimeOffset now = DateTimeOffset.UtcNow;
        DateTimeOffset notBefore = now.AddMinutes(-5);
        DateTimeOffset notAfter = notBefore + (validity ?? TimeSpan.FromDays(825));
        using X509Certificate2 certificate = request.CreateSelfSigned(notBefore, notAfter);
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null,
            X509KeyStorageFlags.Exportable);
    }
}
