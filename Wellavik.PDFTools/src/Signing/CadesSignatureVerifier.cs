namespace Wellavik.PDFTools.Signing;

/// <summary>Die Zertifizierungsstufe einer Signatur.</summary>
public enum CertificationLevel
{
    /// <summary>Keine Aenderungen erlaubt.</summary>
    NoChangesAllowed = 1,

    /// <summary>Formularausfuellen und Signieren erlaubt.</summary>
    FormFillingAndSigning = 2,

    /// <summary>Formularausfuellen, Signieren und Anmerkungen erlaubt.</summary>
    FormFillingSigningAndAnnotations = 3,
}

/// <summary>Ergebnis einer OCSP-Pruefung.</summary>
public enum OcspStatus
{
    /// <summary>
    /// Only Good confirms the certificate is not revoked. Unknown is what the responder answered,
    /// while Unreadable means the response could not be parsed.
    /// </summary>
    Good,
    Revoked,
    Unknown,
    ResponseNotSuccessful,
    SignatureInvalid,
    NoMatchingResponse,
    Unreadable,
}
