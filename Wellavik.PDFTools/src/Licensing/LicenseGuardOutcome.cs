namespace Wellavik.PDFTools.Licensing;

/// <summary>
/// Ergebnis einer Lizenzwächter-Prüfung: bewilligt, Anfrage nötig oder verweigert.
/// </summary>
public enum LicenseGuardOutcome
{
    Granted,
    /// <summary>
    /// RequestNeeded lies between the two ends: access is neither given nor refused yet.
    /// </summary>
    RequestNeeded,
    Denied,
}
