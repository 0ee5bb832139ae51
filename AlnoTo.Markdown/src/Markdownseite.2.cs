namespace AlnoTo.Markdown;

/// <summary>
/// Eine aufbereitete Markdown-Seite: Titel, HTML für den Browser
/// sowie nach Überschriften gegliederte Abschnitte.
/// </summary>
public sealed record Markdownseite(string Titel, string Html, IReadOnlyList<(string Titel, string Html)> Abschnitte);
