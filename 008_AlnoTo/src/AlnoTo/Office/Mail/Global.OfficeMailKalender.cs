namespace AlnoTo.Office.Mail;

using System.Collections.Generic;

// Terminserie and KalenderEreignis: Terminserie.2.cs and KalenderEreignis.cs are built.
/// <summary>Sachverhalt einer iTIP-Nachricht.</summary>
public sealed record Einladung(string Methode, KalenderEreignis Ereignis, (string Name, string Adresse)? Organisator, int Sequenz, IReadOnlyList<(string Name, string Adresse)> Teilnehmer)
{
    /// <summary>
    /// Defaults to an empty dictionary, so it is not null unless explicitly set to null.
    /// </summary>
    public IReadOnlyDictionary<string, string> Antworten { get; init; } = new Dictionary<string, string>();
}
