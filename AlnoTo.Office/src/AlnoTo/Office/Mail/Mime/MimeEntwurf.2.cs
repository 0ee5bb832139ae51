namespace AlnoTo.Office.Mail.Mime;

/// <summary>Eine ausgehende Nachricht, wie sie Mail-Clients heute versenden: im Kern HTML,
/// danebenstehend ein Text-Teil für Clients ohne HTML-Ansicht, mit den Anhängen daneben.</summary>
/// <param name="Absender">Der Kopf »From«.</param>
/// <param name="An">Die Empfänger.</param>
/// <param name="Cc">Die Kopien.</param>
/// <param name="Betreff">Der Kopf »Subject«.</param>
/// <param name="Text">Der Text-Teil. Clients, die kein HTML anzeigen, nehmen ihn.</param>
/// <param name="Html">Der HTML-Teil, falls vorhanden.</param>
/// <param name="Anhaenge">Dateien, die der Nachricht beiliegen; solche mit Inhalt-ID gehören, wenn es
/// einen HTML-Teil gibt, zum HTML (ein eingebettetes Bild) und werden dort eingehängt, nicht als Anhang
/// aufgeführt.</param>
/// <param name="Datum">Der Kopf »Date«.</param>
/// <param name="MessageId">Der Kopf »Message-ID«.</param>
/// <param name="InReplyTo">Eine Antwort bezieht sich auf diese Nachricht; sonst ohne Wert.</param>
public sealed record MimeEntwurf(
    MimeAdresse Absender, IReadOnlyList<MimeAdresse> An, IReadOnlyList<MimeAdresse> Cc,
    string? Betreff, string? Text, string? Html, IReadOnlyList<MimeAnhang> Anhaenge,
    DateTimeOffset Datum, string MessageId, string? InReplyTo = null)
{
    /// <summary>Die Blindkopien.</summary>
    public IReadOnlyList<MimeAdresse> Bcc { get; init; } = Array.Empty<MimeAdresse>();

    /// <summary>Wichtigkeit: 1 — die übliche — setzt keinen Kopf, darüber gilt sie als hoch, darunter
    /// als niedrig.</summary>
    public int Wichtigkeit { get; init; } = 1;

    /// <summary>Fragt nach einer Lesebestätigung.</summary>
    public bool Lesebestaetigung { get; init; }
}
