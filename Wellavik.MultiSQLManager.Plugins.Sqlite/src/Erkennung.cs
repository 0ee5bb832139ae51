/*
 * Probes an opened connection for its capabilities. It requires this library's SqliteConnection,
 * asks the engine for sqlite_version() and reads the main database header and the file size. It
 * packs these into a server description with string features. The capability set is the fixed
 * Vorhanden flags, and each absent capability is paired with a reason from Gruende. Kodierung is
 * also used by the properties dialog, which shows the same header values.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Wellavik.Data.Sqlite;
using Wellavik.Data.Sqlite.Datei;
using Wellavik.MultiSQLManager.Core;

namespace Wellavik.MultiSQLManager.Plugins.Sqlite;

/// <summary>
/// Die Erkennung: Fähigkeiten des eröffneten SQLite-Zugriffs samt Merkmalen aus dem Dateikopf
/// und Gründen je fehlender Fähigkeit.
/// </summary>
internal static class Erkennung
{
    /// <summary>
    /// A fixed set that depends neither on the file nor on the detected version.
    /// </summary>
    internal const Faehigkeit Vorhanden = Faehigkeit.Tabellen | Faehigkeit.Views | Faehigkeit.Indizes
        | Faehigkeit.Trigger | Faehigkeit.Constraints | Faehigkeit.Sicherung | Faehigkeit.Abfragen;

    internal const string GrundSchemas =
        "Bei SQLite fallen Schemas mit den Datenbanken zusammen (main, angehängte Dateien).";
    internal const string GrundRechte = "SQLite hat keine Benutzer und Rechte; den Zugriff regelt das Dateisystem.";
    internal const string GrundSitzungen = "Eine SQLite-Datei hat keinen Server und keine Sitzungen.";
    internal const string GrundWiederherstellung = "Würde die Datei überschreiben; Stufe 1 liest nur.";
    internal const string GrundDesigner = "Der Neuaufbau einer Tabelle schreibt; kommt mit Teilprojekt 3.";
    internal const string GrundNurLesen = "Stufe 1 liest nur: SQLite-Dateien werden nicht verändert.";

    /// <summary>
    /// Fähigkeiten einer eröffneten SQLite-Verbindung.
    /// </summary>
    internal static async ValueTask<Faehigkeiten> ErkenneAsync(DbConnection verbindung, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(verbindung);
        // The type is checked before any work, since the header access below exists only on
        // SqliteConnection.
        if (verbindung is not SqliteConnection sqlite)
            throw new ArgumentException("Das SQLite-Plugin erkennt nur Verbindungen von Wellavik.Data.Sqlite.", nameof(verbindung));

        string fassung;
        await using (SqliteCommand befehl = sqlite.CreateCommand())
        {
            befehl.CommandText = "SELECT sqlite_version()";
            object? ergebnis = await befehl.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // A null result becomes empty text, which then falls back to major version 3 below.
            fassung = Convert.ToString(ergebnis, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        // Only the main database header feeds the features; attached databases do not affect them.
        Dateikopf kopf = sqlite.Dateikopf("main");
        long groesse;
        // The size comes from the file at DataSource; an I/O or access failure is recorded as -1
        // rather than aborting detection, while other exceptions still propagate.
        try { groesse = new FileInfo(sqlite.DataSource).Length; }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException) { groesse = -1; }

        // Values are invariant-culture strings under ordinal keys; dateigroesse is what the
        // properties page shows as the file size.
        Dictionary<string, string> merkmale = new(StringComparer.Ordinal)
        {
            ["seitengroesse"] = kopf.Seitengroesse.ToString(CultureInfo.InvariantCulture),
            ["kodierung"] = Kodierung(kopf.Kodierung),
            ["journal"] = kopf.Schreibfassung == 2 ? "wal" : "rollback",
            ["schreiberfassung"] = kopf.Schreibfassung.ToString(CultureInfo.InvariantCulture),
            ["schemaformat"] = kopf.Schemaformat.ToString(CultureInfo.InvariantCulture),
            ["dateigroesse"] = groesse.ToString(CultureInfo.InvariantCulture),
            ["nur_lesen"] = "1",
        };
        // The major version is the text before the first dot, digits only: "3.45.1" gives 3, and
        // an empty or non-numeric string also gives 3.
        int hauptfassung = int.TryParse(fassung.Split('.')[0], NumberStyles.None, CultureInfo.InvariantCulture, out int gelesen) ? gelesen : 3;

        Serverkennung server = new("SQLite", fassung, hauptfassung, null, merkmale);
        return new Faehigkeiten(server, Vorhanden, Gruende, []);
    }

    /// <summary>Die Textkodierung aus dem Dateikopf (Offset 56) in SQLite-Schreibweise.</summary>
    internal static string Kodierung(int kodierung) => kodierung switch
    {
        2 => "UTF-16le",
        3 => "UTF-16be",
        _ => "UTF-8",
    };

    /// <summary>
    /// Several capabilities share one text: all five user and rights capabilities map to
    /// GrundRechte, and the four session-related ones to GrundSitzungen.
    /// </summary>
    internal static readonly IReadOnlyDictionary<Faehigkeit, string> Gruende = new Dictionary<Faehigkeit, string>
    {
        [Faehigkeit.Schemas] = GrundSchemas,
        [Faehigkeit.Prozeduren] = "SQLite kennt keine gespeicherten Prozeduren.",
        [Faehigkeit.Funktionen] = "SQLite kennt keine in der Datei gespeicherten Funktionen.",
        [Faehigkeit.Sequenzen] = "SQLite kennt keine Sequenzen (AUTOINCREMENT führt sqlite_sequence).",
        [Faehigkeit.Synonyme] = "SQLite kennt keine Synonyme.",
        [Faehigkeit.Statistiken] = "SQLite kennt keine Statistikobjekte (sqlite_stat1 bis sqlite_stat4 stehen unter den Systemtabellen).",
        [Faehigkeit.Benutzer] = GrundRechte,
        [Faehigkeit.Rollen] = GrundRechte,
        [Faehigkeit.Annahmen] = GrundRechte,
        [Faehigkeit.Rechte] = GrundRechte,
        [Faehigkeit.Anmeldungen] = GrundRechte,
        [Faehigkeit.Wiederherstellung] = GrundWiederherstellung,
        [Faehigkeit.Sitzungen] = GrundSitzungen,
        [Faehigkeit.Sperren] = GrundSitzungen,
        [Faehigkeit.Anfrageauswertung] = GrundSitzungen,
        [Faehigkeit.Auftraege] = GrundSitzungen,
        [Faehigkeit.Datenverlaufstabelle] = "SQLite kennt keine Ledger-Tabellen.",
        [Faehigkeit.Vektoren] = "SQLite kennt keinen Vektortyp.",
        [Faehigkeit.JsonIndex] = "SQLite kennt keinen JSON-Index (nur Indizes auf Ausdrücken).",
        [Faehigkeit.Designer] = GrundDesigner,
    };
}
