namespace AlnoTo.Pdf.Rendering.Schwaerzung;

/// <summary>
/// Beschreibt das Ergebnis einer Ueberpruefung auf unkenntlich gemachten Text:
/// die Funde und die Texte der Seiten.
/// </summary>
public sealed record Schwaerzungsbericht(
    IReadOnlyList<string> Funde,
    IReadOnlyList<string> Seitentexte);
