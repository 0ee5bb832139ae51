namespace AlnoTo.Office.Mail.Mime;

/// <summary>
/// Vollständiges Anhangsobjekt einer MIME-Nachricht.
/// </summary>
public sealed record MimeAnhang(string Dateiname, string Medientyp, byte[] Daten, string? ContentId = null);
