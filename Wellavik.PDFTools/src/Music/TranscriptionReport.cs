namespace Wellavik.PDFTools.Music;

/// <summary>Eine Notiz der Umschreibung: Kennung und Meldung.</summary>
public sealed record TranscriptionNote(string Code, string Message);

/// <summary>
/// Der Bericht einer Umschreibung: die Notizen in der Reihenfolge ihrer Entstehung.
/// </summary>
public sealed record TranscriptionReport(IReadOnlyList<TranscriptionNote> Notes)
{
    /// <summary>Gibt es eine Notiz mit der Kennung <paramref name="code"/>.</summary>
    public bool Has(string code) => this.Notes.Any(n => n.Code == code);
}

/// <summary>
/// Das Ergebnis einer Umschreibung: die Stimm-Partitur samt Bericht.
/// </summary>
public sealed record TranscriptionResult(Score Score, TranscriptionReport Report);
