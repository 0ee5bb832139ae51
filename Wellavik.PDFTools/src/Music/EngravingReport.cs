namespace Wellavik.PDFTools.Music;

/// <summary>Eine Notiz des Notensatzes: Kennung (<see cref="EngravingCodes"/>) und Meldung.</summary>
public sealed record EngravingNote(string Code, string Message);

/// <summary>Die Notizen des Notensatzes in der Reihenfolge ihrer Entstehung.</summary>
public sealed class EngravingReport
{
    private readonly List<EngravingNote> _notes = new();

    public IReadOnlyList<EngravingNote> Notes => _notes;

    public void Add(string code, string message) => _notes.Add(new EngravingNote(code, message));

    /// <summary>Gibt es eine Notiz mit der Kennung <paramref name="code"/>.</summary>
    public bool Has(string code) => _notes.Any(n => n.Code == code);
}
