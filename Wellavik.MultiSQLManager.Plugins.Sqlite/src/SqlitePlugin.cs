using System.Data;
using System.Data.Common;

using Wellavik.Data.Sqlite;

using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.Sqlite;

/// <summary>
/// Das SQLite-Plugin: Verbindung, Objektbaum, Skripte, Meldungen, Katalog und Ausführungsplan
/// für SQLite-Dateien, die nur gelesen werden.
/// </summary>
public sealed class SqlitePlugin : IServerPlugin, IFehlernummern, IZeilenzuordnung, IZustandspruefung, IAusnahmemeldung, ITabellenbearbeitung, IKatalog, IAusfuehrungsplan
{
    /// <summary>
    /// Supplies the time shown in the script header.
    /// </summary>
    private readonly TimeProvider _zeit;

    public SqlitePlugin() : this(TimeProvider.System) { }

    public SqlitePlugin(TimeProvider zeit)
    {
        ArgumentNullException.ThrowIfNull(zeit);
        _zeit = zeit;
    }

    /// <summary>Die Vorstellung des Plugins für Auswahldialog und Verbindungsart.</summary>
    public PluginInfo Info => SqliteBeschreibung.Info;

    /// <summary>Der SQL-Dialekt von SQLite.</summary>
    public SqlDialekt Dialekt => Bearbeitung.Dialekt;

    /// <summary>Spalten einer Tabelle.</summary>
    public ValueTask<IReadOnlyList<Tabellenspalte>> SpaltenAsync(Sitzungskontext kontext, Knoten tabelle, CancellationToken ct) =>
        Bearbeitung.SpaltenAsync(kontext, tabelle, ct);

    /// <summary>Der Name der Tabelle zum Knoten.</summary>
    public string Tabellenname(Knoten tabelle) => Bearbeitung.Tabellenname(tabelle);

    /// <summary>Die Sperre der Verbindung im Wortlaut: die Datei ist nur lesend geöffnet.</summary>
    public string? NurLesenGrund(Sitzungskontext kontext) =>
        "Die Datei ist nur lesend geöffnet (Stufe 1).";

    /// <summary>Katalog der Datei.</summary>
    public ValueTask<IReadOnlyList<Katalogspalte>> KatalogAsync(Sitzungskontext kontext, CancellationToken ct) =>
        Bearbeitung.KatalogAsync(kontext, ct);

    /// <summary>Den Ausführungsplan gibt es nur als EXPLAIN QUERY PLAN.</summary>
    public string? PlanGrund(Sitzungskontext kontext, Planart art) =>
        art == Planart.Explain ? null : "SQLite kennt nur EXPLAIN QUERY PLAN.";

    /// <inheritdoc/>
    public Planlauf Plane(Sitzungskontext kontext, string text, Planart art)
    {
        // Matches PlanGrund, where only Explain has no reason against it.
        if (art != Planart.Explain)
            throw new NotSupportedException("SQLite kennt nur EXPLAIN QUERY PLAN.");
        return Plan.Plane(text);
    }

    /// <inheritdoc/>
    public IReadOnlyList<Ausfuehrungsplan> LiesPlan(Ergebnismenge menge, Planart art) => Plan.Lies(menge);

    /// <summary>
    /// Erzeugt die SQLite-Verbindung aus dem Profil. Gibt es weitere Datenbanken zum Anhängen,
    /// werden sie nach dem Öffnen angehängt.
    /// </summary>
    public DbConnection ErzeugeVerbindung(Verbindungsprofil profil, string kennwort)
    {
        var (karte, anhaenge) = Profilabbildung.Baue(profil, kennwort);
        // Attaching waits until the caller opens the connection.
        var verbindung = new SqliteConnection(karte.ConnectionString);
        if (anhaenge.Count > 0)
            verbindung.StateChange += (_, e) =>
            {
                if (e.CurrentState == ConnectionState.Open && e.OriginalState != ConnectionState.Open)
                    Haenge(verbindung, anhaenge);
            };
        return verbindung;
    }

    /// <summary>Hängt die weiteren Datenbanken an; scheitert ein Anhang, wird die Verbindung geschlossen.</summary>
    private static void Haenge(SqliteConnection verbindung, IReadOnlyList<(string Name, string Pfad)> anhaenge)
    {
        try
        {
            foreach (var (name, pfad) in anhaenge)
            {
                using SqliteCommand befehl = verbindung.CreateCommand();
                befehl.CommandText = "ATTACH DATABASE " + SqliteText.Literal(pfad) + " AS " + SqliteText.Bezeichner(name);
                befehl.ExecuteNonQuery();
            }
        }
        catch
        {
            // Closing means the connection is not left open without its attached databases; the
            // original exception is then rethrown.
            verbindung.Close();
            throw;
        }
    }

    /// <inheritdoc/>
    public ValueTask<Faehigkeiten> ErkenneAsync(DbConnection verbindung, CancellationToken ct) =>
        Erkennung.ErkenneAsync(verbindung, ct);

    /// <summary>
    /// Das ganze Skript als ein einziger Stapel; führende Leerzeilen fallen weg und verschieben
    /// die Startzeile.
    /// </summary>
    public IReadOnlyList<Stapel> TeileInStapel(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        int anfang = 0;
        int zeile = 1;
        for (int i = 0; i < text.Length && char.IsWhiteSpace(text[i]); i++)
            if (text[i] == '\n')
            {
                zeile++;
                anfang = i + 1;
            }
        string ganz = text[anfang..].TrimEnd();
        // A script of only whitespace yields no batch at all.
        if (ganz.Trim().Length == 0)
            return [];
        return [new Stapel(ganz, zeile, 1)];
    }

    /// <summary>
    /// SQLite meldet keine separaten Nachrichten; das Abonnement tut nichts.
    /// </summary>
    public IDisposable MeldungenAbonnieren(DbConnection verbindung, Action<Meldung> ziel)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        ArgumentNullException.ThrowIfNull(ziel);
        // Arguments are still checked even though nothing is subscribed.
        return KeinAbo.Instanz;
    }

    /// <summary>
    /// Ob eine SQLite-Ausnahme die Fehlernummer (SqliteErrorCode) oder erweiterte Nummer
    /// (SqliteExtendedErrorCode) trägt.
    /// </summary>
    public bool TraegtNummer(Exception ausnahme, int nummer) =>
        ausnahme is SqliteException fehler && (fehler.SqliteErrorCode == nummer || fehler.SqliteExtendedErrorCode == nummer);

    /// <summary>
    /// Zeile im Skript zur Meldung: die Zeile im Stapel zuzüglich Startzeile, ohne Zeile die Startzeile.
    /// </summary>
    public int ZeileImSkript(Stapel stapel, Meldung meldung)
    {
        ArgumentNullException.ThrowIfNull(stapel);
        ArgumentNullException.ThrowIfNull(meldung);
        return meldung.Zeile > 0 ? stapel.Startzeile + meldung.Zeile - 1 : stapel.Startzeile;
    }

    /// <summary>
    /// Eine SQLite-Ausnahme in ihre Meldung; jede andere Ausnahme ergibt keine.
    /// </summary>
    public Meldung? MeldungAus(Stapel stapel, Exception ausnahme)
    {
        ArgumentNullException.ThrowIfNull(stapel);
        return ausnahme is SqliteException fehler ? Sqlitemeldungen.AusFehler(stapel.Text, fehler) : null;
    }

    /// <summary>
    /// Meldet eine nach dem Lauf noch offene Lesetransaktion; solange sie offen ist, liest jede
    /// weitere Abfrage denselben Stand der Datei.
    /// </summary>
    public ValueTask<string?> PruefeNachLaufAsync(DbConnection verbindung, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        SqliteConnection? v = verbindung as SqliteConnection;
        // A closed or non-SQLite connection yields no warning.
        return ValueTask.FromResult(v is not null && v.State == ConnectionState.Open && v.Sitzung.InTransaktion
            ? "Das Skript hat eine Lesetransaktion offen gelassen. Bis COMMIT, END oder ROLLBACK liest die Verbindung denselben Stand der Datei; Änderungen von aussen sieht sie nicht."
            : null);
    }

    /// <inheritdoc/>
    public ValueTask<IReadOnlyList<Knoten>> KinderAsync(Sitzungskontext kontext, Knoten eltern, CancellationToken ct)
        => Baum.KinderAsync(kontext, eltern, ct);

    /// <inheritdoc/>
    public IReadOnlyList<Befehl> Befehle(Sitzungskontext kontext, Knoten knoten)
        => Befehlsbau.Fuer(kontext, knoten);

    /// <summary>
    /// Skript zum Objekt: die ersten Zeilen von Tabelle oder Sicht als Abfrage, sonst die Skripte
    /// aus dem gespeicherten Text oder als Vorlage.
    /// </summary>
    public ValueTask<string> SkriptAsync(Sitzungskontext kontext, Knoten objekt, Skriptart art, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        ArgumentNullException.ThrowIfNull(objekt);
        // Select Top returns 1000 rows and Edit returns 200, and Edit is offered only for tables.
        // Every other combination goes to Skripte, which rejects kinds it does not offer.
        return art switch
        {
            Skriptart.ErsteZeilenAuswaehlen when objekt.Art is Knotenart.Tabelle or Knotenart.Sicht
                => Befehlsbau.ErsteZeilenAsync(kontext, objekt, 1000, ct),
            Skriptart.ErsteZeilenBearbeiten when objekt.Art == Knotenart.Tabelle
                => Befehlsbau.ErsteZeilenAsync(kontext, objekt, 200, ct),
            _ => Skripte.ErzeugeAsync(kontext, objekt, art, _zeit, ct),
        };
    }

    /// <summary>
    /// Dialog nach Art: Eigenschaften für jeden Knoten, Sichern für die Datenbank.
    /// </summary>
    public ValueTask<Dialogmodell> DialogAsync(Sitzungskontext kontext, Knoten knoten, Dialogart art, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        // Properties exist for every node kind and Backup only for the database node; anything
        // else throws.
        return (art, knoten.Art) switch
        {
            (Dialogart.Eigenschaften, _) => ValueTask.FromResult(Eigenschaften.Erzeuge(kontext, knoten)),
            (Dialogart.Sichern, Knotenart.Datenbank) => ValueTask.FromResult(Eigenschaften.Sichern(knoten)),
            _ => throw new NotSupportedException($"Den Dialog {art} für {knoten.Art} gibt es beim SQLite-Plugin nicht (Stufe 1 liest nur: SQLite-Dateien werden nicht verändert.)"),
        };
    }

    /// <summary>
    /// Anwenden eines Dialogs: Sichern ergibt sein Skript, sonst ein leeres Skript mit Hinweis,
    /// da die Datei nur lesend geöffnet ist.
    /// </summary>
    public ValueTask<Aenderungsskript> AnwendenAsync(Sitzungskontext kontext, Dialogmodell geaendert, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(geaendert);
        // Only Backup yields a script; every other dialog returns empty text with the read-only
        // note.
        return ValueTask.FromResult(geaendert.Art == Dialogart.Sichern
            ? Eigenschaften.SichernSkript(geaendert)
            : new Aenderungsskript(string.Empty, ["Die Datei ist nur lesend geöffnet (Stufe 1); Eigenschaften lassen sich nicht ändern."], null));
    }

    /// <summary>Kein Abonnement: der Abbau darf nichts tun.</summary>
    private sealed class KeinAbo : IDisposable
    {
        public void Dispose() { }

        public KeinAbo() { }

        /// <summary>
        /// One shared instance serves every subscription; its Dispose does nothing, so disposing it
        /// repeatedly has no effect.
        /// </summary>
        public static readonly KeinAbo Instanz = new();
    }
}
