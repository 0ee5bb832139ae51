// Stand-in for the host program MultiSQL Manager (its assembly Wellavik.MultiSQLManager.Core,
// not in this tree): the records and enums the SQLite plug-in (032) receives and returns.
using System.Data.Common;

namespace Wellavik.MultiSQLManager.Core;

/// <summary>Die Vorstellung eines Plugins.</summary>
public sealed record PluginInfo(string Kennung, string Anzeigename, string Anbieter, int Standardport, string Skriptsprache);

/// <summary>Wie eine Abfrage die Zeilenzahl begrenzt.</summary>
public enum Zeilenbegrenzung
{
    LimitSuffix,
}

/// <summary>Der SQL-Dialekt eines Servers.</summary>
public sealed record SqlDialekt(
    Func<string, string> Bezeichner,
    Func<string?, Tabellenspalte, string> Literal,
    Zeilenbegrenzung Zeilenbegrenzung,
    string LeereZeile);

/// <summary>Die Anmeldeart eines Profils.</summary>
public enum Anmeldeart
{
    Keine,
}

/// <summary>Ein Verbindungsprofil.</summary>
public sealed record Verbindungsprofil
{
    public string Server { get; init; } = string.Empty;

    public string? Datenbank { get; init; }

    public string? Benutzer { get; init; }

    public Anmeldeart Anmeldeart { get; init; }

    public IReadOnlyDictionary<string, string> Optionen { get; init; } = new Dictionary<string, string>();
}

/// <summary>Was der Host einem Plugin zu einer offenen Verbindung gibt.</summary>
public sealed record Sitzungskontext(DbConnection Verbindung, Faehigkeiten Faehigkeiten);

/// <summary>Die Fähigkeiten eines Servers.</summary>
[Flags]
public enum Faehigkeit : long
{
    Keine = 0,
    Tabellen = 1L << 0,
    Views = 1L << 1,
    Indizes = 1L << 2,
    Trigger = 1L << 3,
    Constraints = 1L << 4,
    Sicherung = 1L << 5,
    Abfragen = 1L << 6,
    Schemas = 1L << 7,
    Prozeduren = 1L << 8,
    Funktionen = 1L << 9,
    Sequenzen = 1L << 10,
    Synonyme = 1L << 11,
    Statistiken = 1L << 12,
    Benutzer = 1L << 13,
    Rollen = 1L << 14,
    Annahmen = 1L << 15,
    Rechte = 1L << 16,
    Anmeldungen = 1L << 17,
    Wiederherstellung = 1L << 18,
    Sitzungen = 1L << 19,
    Sperren = 1L << 20,
    Anfrageauswertung = 1L << 21,
    Auftraege = 1L << 22,
    Datenverlaufstabelle = 1L << 23,
    Vektoren = 1L << 24,
    JsonIndex = 1L << 25,
    Designer = 1L << 26,
    Sitzungsbeobachtung = 1L << 27,
    Sichern = 1L << 28,
    Wiederherstellen = 1L << 29,
    Sicherheit = 1L << 30,
    Entwerfen = 1L << 31,
}

/// <summary>Produkt, Fassung und Merkmale eines Servers.</summary>
public sealed record Serverkennung(string Produkt, string Fassung, int Hauptfassung, string? Edition, IReadOnlyDictionary<string, string> Merkmale);

/// <summary>Was ein Server kann, und je fehlender Fähigkeit der Grund.</summary>
public sealed record Faehigkeiten(Serverkennung Server, Faehigkeit Vorhanden, IReadOnlyDictionary<Faehigkeit, string> Gruende, IReadOnlyList<string> Hinweise)
{
    public bool Hat(Faehigkeit f) => (Vorhanden & f) == f;
}

/// <summary>Die Art eines Knotens im Objektbaum.</summary>
/// <remarks>Der Wurzelknoten der Verbindung steht unter drei Namen: der Baum legt ihn als <see cref="Server"/> an,
/// Befehle und Eigenschaften fragen ihn als <see cref="Verbindung"/> und <see cref="Ziel"/> ab.</remarks>
public enum Knotenart
{
    Server,
    Verbindung = Server,
    Ziel = Server,
    Datenbank,
    Ordner,
    OrdnerTabellen,
    OrdnerSichten,
    OrdnerSysTab,
    OrdnerSpalten,
    OrdnerSchluessel,
    OrdnerPruefungen,
    OrdnerTrigger,
    OrdnerIndizes,
    Tabelle,
    Sicht,
    Spalte,
    Schluessel,
    Pruefung,
    Trigger,
    Index,
}

/// <summary>Der Name eines Objekts: Datenbank, Schema, Name und das Objekt, an dem es hängt.</summary>
public sealed class Objektname(string datenbank, string? schema = null, string? name = null, string? eltern = null)
{
    public string Datenbank { get; } = datenbank;

    public string? Schema { get; } = schema;

    public string? Name { get; } = name;

    public string? Eltern { get; } = eltern;
}

/// <summary>Ein Knoten im Objektbaum.</summary>
public sealed class Knoten(Knotenart art, string kennung, string anzeigename, Objektname? objekt, bool erweiterbar = false,
    string? untertitel = null, IReadOnlyDictionary<string, string>? merkmale = null)
{
    public Knotenart Art { get; } = art;

    public string Kennung { get; } = kennung;

    public string Anzeigename { get; } = anzeigename;

    public Objektname? Objekt { get; } = objekt;

    public bool HatKinder { get; } = erweiterbar;

    public string? Untertitel { get; } = untertitel;

    public IReadOnlyDictionary<string, string>? Merkmale { get; } = merkmale;
}

/// <summary>Die Arten von „Skript als“.</summary>
public enum Skriptart
{
    Erstellen,
    Aendern,
    Loeschen,
    LoeschenUndErstellen,
    DatenAuswaehlen,
    Einfuegen,
    Aktualisieren,
    Entfernen,
    ErsteZeilenAuswaehlen,
    ErsteZeilenBearbeiten,
}

/// <summary>Die Dialoge des Hosts.</summary>
public enum Dialogart
{
    Eigenschaften,
    Aktivitaet,
    Sichern,
    Wiederherstellen,
    Berechtigungen,
    Neu,
    Entwerfen,
    Loeschen,
}

/// <summary>Was ein Befehl des Kontextmenüs tut.</summary>
public abstract record Befehlsziel;

/// <summary>Öffnet ein Abfragefenster mit dem Text, auf Wunsch gleich ausgeführt.</summary>
public sealed record AbfrageZiel(string Text, bool Ausfuehren) : Befehlsziel;

/// <summary>Lädt die Kinder des Knotens neu.</summary>
public sealed record AktualisierenZiel() : Befehlsziel;

/// <summary>Öffnet einen Dialog.</summary>
public sealed record DialogZiel(Dialogart Art) : Befehlsziel;

/// <summary>Zeigt ein Skript.</summary>
public sealed record SkriptZiel(Skriptart Art) : Befehlsziel;

/// <summary>Öffnet ein Skript als Abfrage, auf Wunsch gleich ausgeführt.</summary>
public sealed record SkriptAbfrageZiel(Skriptart Art, bool Ausfuehren) : Befehlsziel;

/// <summary>Ein Befehl des Kontextmenüs; ein inaktiver trägt seinen Grund.</summary>
public sealed record Befehl(string Kennung, string Text, Befehlsziel Ziel, bool Aktiv, string? Grund = null);

/// <summary>Die Art eines Dialogfelds.</summary>
public enum Feldart
{
    Text,
    Nurlesen,
}

/// <summary>Ein Feld eines Dialogs.</summary>
public sealed record Dialogfeld(string Kennung, string Beschriftung, Feldart Art, string? Wert, string? Ursprung,
    IReadOnlyList<string>? Auswahl, string? Hilfe, string? Einheit, bool Pflicht);

/// <summary>Eine Seite eines Dialogs.</summary>
public sealed record Dialogseite(string Kennung, string Titel, IReadOnlyList<Dialogfeld> Felder);

/// <summary>Ein Dialog mit seinen Seiten und dem Knoten, auf den er sich bezieht.</summary>
public sealed record Dialogmodell(Dialogart Art, string Titel, Knoten? Bezug, IReadOnlyList<Dialogseite> Seiten);

/// <summary>Das Skript, das ein Dialog ergibt, mit Hinweisen.</summary>
public sealed record Aenderungsskript(string Text, IReadOnlyList<string> Hinweise, string? Warnung = null);

/// <summary>Eine Spalte einer Tabelle für das Bearbeiten im Raster.</summary>
public sealed record Tabellenspalte(string Name, string Datentyp, bool Nullbar, bool Schluessel, bool Berechnet);

/// <summary>Eine Spalte im Katalog der Vervollständigung.</summary>
public sealed record Katalogspalte(string Datenbank, string Objekt, string Spalte, string Typ);

/// <summary>Ein Stapel eines Skripts mit seiner Startzeile und der Zahl der Wiederholungen.</summary>
public sealed record Stapel(string Text, int Startzeile, int Wiederholungen);

/// <summary>Eine Meldung des Servers.</summary>
public sealed record Meldung(string Text, int Nummer, int Schwere, int Zusatz, int Zeile, string? Quelle, bool IstFehler, string? Server);

/// <summary>Die Art eines Ausführungsplans.</summary>
public enum Planart
{
    Explain,
}

/// <summary>Die Stapel, die ein Plan ausführt, und die Anweisungen, zu denen sie gehören.</summary>
public sealed record Planlauf(IReadOnlyList<Stapel> Stapel, IReadOnlyList<string> Vorlauf, IReadOnlyList<string> Anweisungen);

/// <summary>Ein Knoten eines Ausführungsplans.</summary>
public sealed record Planknoten(string Operator, string Detail, double? Kosten, double? Zeilen, double? Zeit, string? Objekt,
    string? Index, IReadOnlyList<string> Warnungen, IReadOnlyList<Planknoten> Kinder);

/// <summary>Ein Ausführungsplan mit seinem Baum und seinem Rohtext.</summary>
public sealed record Ausfuehrungsplan(string Anweisung, double? Kosten, Planknoten Wurzel, string Format, string Rohtext, string? Warnung);

/// <summary>Eine Spalte einer Ergebnismenge.</summary>
public sealed record Ergebnisspalte(string Name, string? Typ);

/// <summary>Eine vom Host gelesene Ergebnismenge.</summary>
public sealed record Ergebnismenge(IReadOnlyList<Ergebnisspalte> Spalten, IReadOnlyList<object?[]> Zeilen);
