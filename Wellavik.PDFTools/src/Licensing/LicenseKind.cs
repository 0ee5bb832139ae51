namespace Wellavik.PDFTools.Licensing;

/// <summary>
/// Verdict of a license inspection.
/// </summary>
public enum LicenseKind
{
    /// <summary>License loading is not enforced in this host.</summary>
    NotEnforced,

    /// <summary>A valid license is present.</summary>
    Licensed,

    /// <summary>No license file yet, but the trial period is still running.</summary>
    Trial,

    /// <summary>The trial period has ended.</summary>
    TrialExpired,

    /// <summary>No license file found at any candidate path.</summary>
    NoLicense,

    /// <summary>The license has expired.</summary>
    Expired,

    /// <summary>The license has no expiry date — treated as permanent.</summary>
    Unbounded,

    /// <summary>License node-locked to a machine fingerprint that doesn't match this host.</summary>
    MachineMismatch,

    /// <summary>Decryption failed or the file content is malformed.</summary>
    Invalid,
}
