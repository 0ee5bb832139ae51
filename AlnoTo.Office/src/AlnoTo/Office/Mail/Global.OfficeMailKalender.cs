namespace AlnoTo.Office.Mail;

using System.Collections.Generic;

// The enum Terminserie that stood here is a simpler model of the class built from Terminserie.2.cs.
/// <summary>Kalenderereignis.</summary>
public sealed record KalenderEreignis
{
    /// <summary>UID.</summary>
    public required string Uid { get; init; }
    public string Betreff { get; init; } = "";
    public string Ort { get; init; } = "";
    public string Beschreibung { get; init; } = "";
    public DateTime Beginn { get; init; }
    public DateTime Ende { get; init; }
    public bool Ganztaegig { get; init; }
    /// <summary>
    /// The recurrence; null for a single event.
    /// </summary>
    public Terminserie? Serie { get; init; }
    public TimeSpan? Erinnerung { get; init; }
    /// <summary>
    /// Defaults to an empty list.
    /// </summary>
    public IReadOnlyList<string> Kategorien { get; init; } = [];
}
/// <summary>Sachverhalt einer iTIP-Nachricht.</summary>
public sealed record Einladung(string Methode, KalenderEreignis Ereignis, (string Name, string Adresse)? Organisator, int Sequenz, IReadOnlyList<(string Name, string Adresse)> Teilnehmer)
{
    /// <summary>
    /// Defaults to an empty dictionary, so it is not null unless explicitly set to null.
    /// </summary>
    public IReadOnlyDictionary<string, string> Antworten { get; init; } = new Dictionary<string, string>();
}
