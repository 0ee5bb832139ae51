// Stand-in for the host program MultiSQL Manager (its assembly Wellavik.MultiSQLManager.Core,
// not in this tree): the plug-in interfaces that the SQLite plug-in (032) implements.
using System.Data.Common;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>Ein Server-Plugin: Verbindung, Objektbaum, Befehle, Skripte und Dialoge.</summary>
public interface IServerPlugin
{
    PluginInfo Info { get; }

    SqlDialekt Dialekt { get; }

    DbConnection ErzeugeVerbindung(Verbindungsprofil profil, string kennwort);

    ValueTask<Faehigkeiten> ErkenneAsync(DbConnection verbindung, CancellationToken ct);

    string? NurLesenGrund(Sitzungskontext kontext);

    ValueTask<IReadOnlyList<Knoten>> KinderAsync(Sitzungskontext kontext, Knoten eltern, CancellationToken ct);

    IReadOnlyList<Befehl> Befehle(Sitzungskontext kontext, Knoten knoten);

    ValueTask<string> SkriptAsync(Sitzungskontext kontext, Knoten objekt, Skriptart art, CancellationToken ct);

    ValueTask<Dialogmodell> DialogAsync(Sitzungskontext kontext, Knoten knoten, Dialogart art, CancellationToken ct);

    ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext kontext, Dialogmodell geaendert, CancellationToken ct);

    IReadOnlyList<Stapel> TeileInStapel(string text);

    IDisposable MeldungenAbonnieren(DbConnection verbindung, Action<Meldung> ziel);
}

/// <summary>Ob eine Ausnahme eine Fehlernummer trägt.</summary>
public interface IFehlernummern
{
    bool TraegtNummer(Exception ausnahme, int nummer);
}

/// <summary>Die Zeile einer Meldung im ganzen Skript.</summary>
public interface IZeilenzuordnung
{
    int ZeileImSkript(Stapel stapel, Meldung meldung);
}

/// <summary>Eine Prüfung der Verbindung nach einem Lauf.</summary>
public interface IZustandspruefung
{
    ValueTask<string?> PruefeNachLaufAsync(DbConnection verbindung, CancellationToken ct);
}

/// <summary>Eine Ausnahme als Meldung.</summary>
public interface IAusnahmemeldung
{
    Meldung? MeldungAus(Stapel stapel, Exception ausnahme);
}

/// <summary>Das Bearbeiten der Zeilen einer Tabelle im Raster.</summary>
public interface ITabellenbearbeitung
{
    ValueTask<IReadOnlyList<Tabellenspalte>> SpaltenAsync(Sitzungskontext kontext, Knoten tabelle, CancellationToken ct);

    string Tabellenname(Knoten tabelle);
}

/// <summary>Der Katalog für die Vervollständigung.</summary>
public interface IKatalog
{
    ValueTask<IReadOnlyList<Katalogspalte>> KatalogAsync(Sitzungskontext kontext, CancellationToken ct);
}

/// <summary>Der Ausführungsplan einer Abfrage.</summary>
public interface IAusfuehrungsplan
{
    string? PlanGrund(Sitzungskontext kontext, Planart art);

    Planlauf Plane(Sitzungskontext kontext, string text, Planart art);

    IReadOnlyList<Ausfuehrungsplan> LiesPlan(Ergebnismenge menge, Planart art);
}
