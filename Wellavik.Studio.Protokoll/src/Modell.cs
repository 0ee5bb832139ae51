using System.Text.Json;

namespace Wellavik.Studio.Protokoll;

/// <summary>Die Art einer Meldung.</summary>
public enum MeldungsArt { Information, Warnung, Fehler }

/// <summary>Ein Fehlermuster, mit dem die IDE die Ausgabe einer Aufgabe ausliest (etwa <c>$msbuild</c>).</summary>
public sealed record Fehlermuster(string Name);

/// <summary>Eine Aufgabe: ein Programm mit Argumenten in einer Gruppe (erstellen, neuErstellen, bereinigen, testen …).</summary>
public sealed record Aufgabe(string Id, string Titel, string Gruppe, string? Programm, IReadOnlyList<string> Argumente)
{
    /// <summary>Der Ordner, in dem das Programm läuft.</summary>
    public string? Arbeitsordner { get; init; }

    /// <summary>Die Fehlermuster der Ausgabe.</summary>
    public IReadOnlyList<Fehlermuster> Fehlermuster { get; init; } = [];

    /// <summary>Ob es die Vorgabe ihrer Gruppe ist.</summary>
    public bool Vorgabe { get; set; }

    /// <summary>Umgebungsvariablen je Name.</summary>
    public IReadOnlyDictionary<string, string>? Umgebung { get; init; }
}

/// <summary>Ein Startprofil: ein Programm mit Argumenten, das die IDE startet oder debuggt.</summary>
public sealed record Startprofil(string Id, string Titel, string? Programm, IReadOnlyList<string> Argumente, bool ImTerminal = false)
{
    /// <summary>Der Ordner, in dem das Programm läuft.</summary>
    public string? Arbeitsordner { get; init; }

    /// <summary>Die Aufgabe, die vorher läuft.</summary>
    public string? VorherAufgabe { get; init; }

    /// <summary>Umgebungsvariablen je Name.</summary>
    public IReadOnlyDictionary<string, string>? Umgebung { get; init; }

    /// <summary>Die Startkonfiguration für den Debugger; <c>null</c>, wenn es keine gibt.</summary>
    public DebugKonfiguration? Debuggen { get; init; }
}

/// <summary>Ein Knoten einer Baumansicht.</summary>
public sealed record BaumKnoten(string Id, string Text, string? Symbol, bool HatKinder,
    string? Befehl = null, IReadOnlyList<string>? Argumente = null, string? Kontextwerte = null);

/// <summary>Eine Startkonfiguration für einen Debug-Adapter: Art, Anfrage (launch, attach) und ihre Angaben.</summary>
public sealed record DebugKonfiguration(string Typ, string Anfrage, JsonElement Argumente)
{
    /// <summary>Eine Konfiguration aus Werten (siehe <see cref="DatenWerte.ZuJson"/>).</summary>
    public static DebugKonfiguration Aus(string typ, string anfrage, IReadOnlyDictionary<string, object?> werte) =>
        new(typ, anfrage, DatenWerte.ZuJson(werte));
}

/// <summary>Der Start eines Debug-Adapters: ein Programm mit Argumenten oder ein Port, an dem er schon lauscht.</summary>
public sealed record DebugAdapterStart(string Programm, IReadOnlyList<string>? Argumente = null)
{
    /// <summary>Der Port auf diesem Rechner, an dem der Adapter lauscht; <c>null</c>: über Standardein- und -ausgabe.</summary>
    public int? Port { get; init; }

    /// <summary>Die Startkonfiguration, die der Adapter bekommt.</summary>
    public DebugKonfiguration? Konfiguration { get; init; }
}
