namespace AlnoTo.Office.Mail.Mime;

/// <summary>
/// <para>
/// Anzeige&#x2011;Name und Zustelladresse einer Adresse aus einer Kopfzeile,
/// wie sie <see cref="Kopfzeilen.Adressen"/> liefert.
/// </para>
/// </summary>
public sealed record MimeAdresse(string? Name, string Mail);
