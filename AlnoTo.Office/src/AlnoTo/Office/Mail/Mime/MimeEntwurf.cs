/*
 * Immutable draft for MimeSchreiber.Schreibe, which does not write Bcc. The default Wichtigkeit of
 * 1 adds no priority headers, and Lesebestaetigung needs a non-empty sender mail.
 */
namespace AlnoTo.Office.Mail.Mime;

/// <summary>
/// Zu transportierende E-Mail-Nachricht.
/// </summary>
public sealed record MimeEntwurf(
    MimeAdresse Absender,
    IReadOnlyList<MimeAdresse> An,
    IReadOnlyList<MimeAdresse> Cc,
    string Betreff,
    string Text,
    string? Html,
    IReadOnlyList<MimeAnhang> Anhaenge,
    DateTimeOffset Datum,
    string MessageId,
    string? InReplyTo = null)
{
    public IReadOnlyList<MimeAdresse> Bcc { get; init; } = Array.Empty<MimeAdresse>();

    public int Wichtigkeit { get; init; } = 1;

    public bool Lesebestaetigung { get; init; }
}
