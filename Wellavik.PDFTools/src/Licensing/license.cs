namespace Wellavik.PDFTools.Licensing;

/// <summary>
/// Produktklassen für Lizenzprüfungen: frei, lizenziert oder an eine Maschine gebunden lizenziert.
/// </summary>
public enum FeatureClass
{
    /// <summary>
    /// Same members and order as CapabilityClass; keep both in step when adding one.
    /// </summary>
    Free,
    Licensed,
    MachineLicensed,
}

/// <summary>
/// Lizenzklasse einer Fähigkeit: frei, lizenziert oder an eine Maschine gebunden lizenziert.
/// </summary>
public enum CapabilityClass
{
    Free,
    Licensed,
    MachineLicensed,
}
