namespace Wellavik.PDFTools.Signing;

/// <summary>Der Widerrufsstatus eines Unterzeichners anhand des DSS.</summary>
public enum LtvRevocationStatus
{
    /// <summary>Keine Widerrufsinformation vorhanden.</summary>
    NoInformation,
    NotRevoked,
    Revoked,
    /// <summary>
    /// Unlike NoInformation, this means revocation data exists but gives no decision.
    /// </summary>
    Undetermined,
}
