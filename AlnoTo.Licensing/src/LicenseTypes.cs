namespace AlnoTo.Licensing;

/// <summary>Bindung einer Lizenz an Person oder Maschine.</summary>
public enum LicenseBinding { Person = 0, Machine = 1 }

/// <summary>Lizenzbedingung: kostenlos oder lizenziert.</summary>
public enum LicenseRequirement { Free = 0, Licensed = 1 }

/// <summary>Gesamtbefund einer Lizenzprüfung.</summary>
public enum LicenseStatus
{
    /// <summary>
    /// Numbering runs 0 to 9 in declaration order, so Ok is the default; reordering changes values.
    /// </summary>
    Ok, Malformed, BadSignature, Expired, MachineMismatch,
    Unbounded, FeatureNotIncluded, NoLicense, TrialActive, TrialExpired
}
