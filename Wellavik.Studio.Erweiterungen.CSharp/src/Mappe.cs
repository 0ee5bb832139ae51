namespace Wellavik.Studio.Erweiterungen.CSharp;

/// <summary>Eine gelesene Lösungsdatei mit ihren Projekten, Ordnern und Fehlern.</summary>
internal sealed record Mappe(
    string Pfad,
    string Name,
    IReadOnlyList<MappenProjekt> Projekte,
    /// <summary>Ordner der Lösung, als Pfade mit / von oben.</summary>
    IReadOnlyList<string> Ordner,
    IReadOnlyList<string> Fehler);

/// <summary>Eine gelesene Projektdatei.</summary>
internal sealed record ProjektInfo(
    string Pfad,
    string Name,
    /// <summary>Exe, WinExe oder Library; null, wenn das Projekt die Angabe nicht hat.</summary>
    string? Ausgabeart,
    /// <summary>Vollständige Pfade der referenzierten Projekte.</summary>
    IReadOnlyList<string> Verweise,
    /// <summary>Bezeichner mit Version, wie sie in der Datei stehen.</summary>
    IReadOnlyList<string> Pakete,
    IReadOnlyList<string> Fehler)
{
    /// <summary>
    /// Only Exe and WinExe count as a program, compared without regard to case; a missing output
    /// kind or Library gives false.
    /// </summary>
    public bool IstProgramm =>
        Ausgabeart is not null
        && (Ausgabeart.Equals("Exe", StringComparison.OrdinalIgnoreCase)
            || Ausgabeart.Equals("WinExe", StringComparison.OrdinalIgnoreCase));
}
