namespace Wellavik.PDFTools.MusicOcr;

/// <summary>Eine Notiz der Notenerkennung: Kennung (<see cref="MusicOcrCodes"/>) und Meldung.</summary>
public sealed record MusicRecognitionNote(string Code, string Message);

/// <summary>Die Notizen der Notenerkennung in der Reihenfolge ihrer Entstehung.</summary>
public sealed class MusicRecognitionReport
{
    private readonly List<MusicRecognitionNote> _notes = new();

    public IReadOnlyList<MusicRecognitionNote> Notes => _notes;

    public void Add(string code, string message) => _notes.Add(new MusicRecognitionNote(code, message));

    /// <summary>Gibt es eine Notiz mit der Kennung <paramref name="code"/>.</summary>
    public bool Has(string code) => _notes.Any(n => n.Code == code);
}
