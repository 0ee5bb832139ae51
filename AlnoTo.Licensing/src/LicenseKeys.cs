/*
 * Holds fixed values used to check licenses: a hexadecimal SHA-256 fingerprint for a root
 * certificate, an OID string that identifies license signatures, and a public key as Base64
 * SubjectPublicKeyInfo text.
 */
namespace AlnoTo.Licensing;

/// <summary>
/// All members are const, so their values are copied into each calling assembly at compile time;
/// after changing one, callers in other assemblies keep the old value until they are rebuilt.
/// </summary>
public static class LicenseKeys
{
    /// <summary>Stelle-Root SHA-256 des Standard-Wurzelzertifikats.</summary>
    public const string StelleRootSha256 = "68F0091C3E0CAA66C2A8479233A35055333645733EAD5F8830BD909E9C60D843";

    /// <summary>
    /// Lizenzsignatur-OID (Kennung für die Lizenz-Handlung).
    /// </summary>
    public const string LizenzsignaturOid = "2.25.147696104456295304205526185024949017709";

    /// <summary>
    /// Öffentlicher RSA-4096-Schlüssel des Lizenz-Autors, Base64/SPKI (X.509-SubjectPublicKeyInfo).
    /// </summary>
    public const string AuthorPublicKeySpki =
        "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEApkdsA2NaGc+/AZPnpzF/0vElkohGrlmhXwFe1YKRhZf3UD8rQjEG5hIJDgI34kgvHV8eCx9dYUqIO9uWNBmx8iU/g59X4VbBB04SePs/A537KgLMyKaLqOvsiXn+kOf+L6xyISe6KpfyovEWS/iJitks+r3MNFo8/AQRSmGvt1TXHq0hnKj0knEXh57l36aB3VKyKpINIWA3Q1SUeDRDTnm4XmEapnsBvWMNEcs+vDIXbrqxR1LdKbIVmDWVnNRB3wck/j/YKayyyx1EiZcZy1ZvHTlLx9SSf/jsYw4vB9HXa4errz2LauVAoybNiFgMoKbC9Y7zi/N7PP/+wYfRfxmP5zVhHNP4x4gDIoLPRDpezXwtGAzc2LpQb7t/ZTyHyHHe+ZTDjBdzEZKt6AgwFI+l3mMY3A2kmZWZbJ2xAOC25il0IyuGg3wGAasRooy00L8IMOz6Bg5v4jNXjzfPC0rMzw8iSPMIItKtE0I0JcUtdy1OrAqs4qMFRAAkQrGxbKJetmemDEDObJ2Ku1l5/kUm6VUSUvwwYn2QUC1JCBP1dtEN+j3VKstSwZ7NYP8F4S0BqCGEfTDP0RIKwPNakV6t11PwWShjKSt4mosn5owLlVQg5q/5B7U1LfxJPG1tAN3aWv7rX9t/K2Fi1Xf7eJHC41mAhPRO90rp7Ueq4iMCAwEAAQ==";
}
