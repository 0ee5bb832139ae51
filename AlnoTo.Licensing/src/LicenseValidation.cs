namespace AlnoTo.Licensing;

/// <summary>Outcome of a licence validation: whether it is valid, its <see cref="LicenseStatus"/> and the
/// decoded <see cref="LicenseToken"/>, if any.</summary>
public sealed record LicenseValidation(bool Valid, LicenseStatus Status, LicenseToken? Token);
