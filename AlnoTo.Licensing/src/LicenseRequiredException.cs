namespace AlnoTo.Licensing;

/// <summary>
/// Thrown by licence-gated code when the requested feature is not currently licensed.
/// </summary>
public sealed class LicenseRequiredException : Exception
{
    /// <summary>The feature that was requested.</summary>
    public string Feature { get; }

    /// <summary>The licence evaluation that refused it.</summary>
    public LicenseStatus Status { get; }

    /// <summary>Where to re-request / install a license.</summary>
    public string? RequestPath { get; }

    /// <summary>Creates the exception.</summary>
    public LicenseRequiredException(string feature)
        : base($"Feature '{feature}' is not licensed on this machine.")
    {
        Feature = feature;
        // This constructor always reports NoLicense and leaves RequestPath null; callers cannot
        // supply either through it.
        Status = LicenseStatus.NoLicense;
    }
}
