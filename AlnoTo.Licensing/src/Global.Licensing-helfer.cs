using AlnoTo.Krypto;

namespace AlnoTo.Licensing;

/// <summary>
/// Das Ergebnis einer Lizenzprüfung.
/// </summary>
public sealed record LicenseValidation(
    bool Valid,
    LicenseStatus Status,
    LicenseToken? Token);
