namespace Wellavik.Studio.Erweiterungen.TypeScript;

/// <summary>Eine gelesene «package.json»: ihr Name, ihre Skripte, «main» und die Fehler beim Lesen.</summary>
internal sealed record PaketDatei(string Pfad, string Name, IReadOnlyList<PaketSkript> Skripte, string? Main,
    IReadOnlyList<string> Fehler)
{
    /// <summary>Der Ordner der Datei; dort laufen ihre Skripte.</summary>
    public string Ordner => Path.GetDirectoryName(Pfad) ?? "";
}

/// <summary>Ein Skript der «package.json»: Name und Befehl.</summary>
internal sealed record PaketSkript(string Name, string Befehl);
