/*
 * Holds one mail attachment: filename, media type, raw bytes and optional Content-ID.
 */
namespace AlnoTo.Office.Mail.Mime;

public sealed record MimeAnhang(string Dateiname, string Medientyp, byte[] Daten, string? ContentId = null);
