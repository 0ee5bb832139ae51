using Wellavik.Data.Sqlite.Auswertung;
using Wellavik.Data.Sqlite.Sql;

namespace Wellavik.Data.Sqlite.Schema;


    /// <summary>
    /// Ein Schemaobjekt, wie es aus einer Zeile von <c>sqlite_schema</c> folgt.
    /// </summary>
    internal abstract class Schemaobjekt
    {
        /// <summary>Art (Spalte <c>type</c>): <c>table</c>, <c>index</c>, <c>view</c> oder <c>trigger</c>.</summary>
        internal required string Typ { get; init; }

        /// <summary>Name des Objekts im Schema.</summary>
        internal required string Name { get; init; }

        /// <summary>Name der zugehörigen Tabelle.</summary>
        internal required string Tabellenname { get; init; }

        /// <summary>Nummer der Wurzelseite; 0, wo das Objekt keinen B-Baum hat.</summary>
        internal long Wurzel { get; init; }

        /// <summary>Der <c>CREATE</c>-Text, oder <c>null</c> beim automatischen Index.</summary>
        internal string? Sql { get; init; }

        /// <summary>Stelle der Zeile in <c>sqlite_schema</c>.</summary>
        internal int Stelle { get; init; }

        /// <summary>
        /// <c>null</c>, solange das Objekt lesbar ist; sonst der Grund, warum nicht.
        /// </summary>
        internal string? Unlesbar { get; set; }

        /// <summary>Wirft, wenn das Objekt nicht lesbar ist.</summary>
        internal void PruefeLesbar()
        {
            // Unlesbar is settable because linking marks objects after they are built. Any
            // non-null reason, even an empty one, makes this throw with Korrupt. Sql is also null
            // for rows whose sql was NULL or unreadable, and Wurzel 0 also stands for a NULL
            // rootpage.
            if (Unlesbar != null)
                throw new SqliteException(
                    "Das Objekt „" + Name + "“ im Schema ist nicht lesbar: " + Unlesbar,
                    Fehler.Korrupt, null, -1);
        }
    }

    /// <summary>
    /// Eine Tabellenspalte.
    /// </summary>
    internal sealed class Spalte
    {
        /// <summary>Spaltenname.</summary>
        internal required string Name { get; init; }

        /// <summary>Der angegebene Typ (leer, wo keiner angegeben ist).</summary>
        internal string Typ { get; init; } = string.Empty;

        /// <summary>Affinität der Spalte.</summary>
        internal Affinitaetsart Affinitaet { get; init; }

        /// <summary>Die Spalte trägt eine <c>NOT NULL</c>-Bedingung.</summary>
        internal bool NichtNull { get; set; }

        /// <summary>Der Vorgabetext (<c>dflt_value</c>).</summary>
        internal string? Vorgabetext { get; init; }

        /// <summary>Wörtliche Vorgabe, oder <c>null</c>.</summary>
        internal Wert? Vorgabe { get; init; }

        /// <summary>Grund, warum die Vorgabe nicht lesbar ist, oder <c>null</c>.</summary>
        internal string? Vorgabefehler { get; init; }

        /// <summary>Stelle im <c>PRIMARY KEY</c> (<c>1</c> ist die erste), sonst <c>0</c>.</summary>
        internal int PkStelle { get; set; }

        /// <summary>Art der Versteckung; <c>0</c> für eine sichtbare Spalte.</summary>
        internal int Versteckt { get; init; }

        /// <summary>Berechnung der Spalte.</summary>
        internal Berechnung Berechnung { get; init; }

        /// <summary>Ausdruck einer berechneten Spalte.</summary>
        internal string? Ausdruck { get; init; }

        /// <summary>Die Kollation der Spalte.</summary>
        internal string Kollation { get; init; } = "BINARY";

        /// <summary>Stelle im Datensatz, oder <c>-1</c>.</summary>
        internal int Datensatzstelle { get; set; } = -1;
    }

    /// <summary>Eine Spalte eines Index.</summary>
    internal sealed class Indexspalte
    {
        /// <summary>Stelle der Tabellenspalte; <c>-1</c> für die <c>rowid</c>, <c>-2</c> für einen Ausdruck.</summary>
        internal int Cid { get; init; }

        /// <summary>Spaltenname.</summary>
        internal string? Name { get; init; }

        /// <summary>Absteigend sortiert.</summary>
        internal bool Absteigend { get; init; }

        /// <summary>Teil des Schlüssels (nicht eine angehängte Hilfsspalte).</summary>
        internal bool Schluessel { get; init; }

        /// <summary>Kollation.</summary>
        internal string Kollation { get; init; } = "BINARY";

        /// <summary>Ausdruck, falls die Indexspalte ein Ausdruck ist.</summary>
        internal string? Ausdruck { get; init; }
    }

    /// <summary>
    /// Ein Index.
    /// </summary>
    internal sealed class Indexdefinition : Schemaobjekt
    {
        /// <summary><c>true</c> beim <c>UNIQUE</c>-Index.</summary>
        internal bool Eindeutig { get; init; }

        /// <summary>Herkunft: <c>c</c> für <c>CREATE INDEX</c>, <c>u</c> für eine <c>UNIQUE</c>-Bedingung, <c>pk</c> für den <c>PRIMARY KEY</c>.</summary>
        internal string Herkunft { get; init; } = "c";

        /// <summary>Die <c>WHERE</c>-Bedingung eines Teilindex.</summary>
        internal string? Bedingung { get; init; }

        /// <summary><c>true</c>, wenn die Bedingung <c>ON CONFLICT REPLACE</c> trägt.</summary>
        internal bool Ersetzen { get; init; }

        /// <summary>Reihenfolge der Erzeugung: Stelle der Zeile in den oberen 32 Bit, Nummer der Bedingung in den unteren.</summary>
        internal long Erzeugung { get; init; }

        /// <summary>Spalten des Index: zuerst die Schlüsselspalten, dann die Hilfsspalten.</summary>
        internal List<Indexspalte> Spalten { get; } = new();
    }

    /// <summary>Ein Fremdschlüssel einer Tabelle.</summary>
    internal sealed class Fremdschluessel
    {
        /// <summary>Die angesprochene Tabelle.</summary>
        internal required string Zieltabelle { get; init; }

        /// <summary>Spaltennamen der eigenen Tabelle.</summary>
        internal List<string> Von { get; } = new();

        /// <summary>Spaltennamen der angesprochenen Tabelle, oder <c>null</c>, wo sie fehlen.</summary>
        internal List<string>? Nach { get; init; }

        /// <summary>Aktion bei Änderung.</summary>
        internal string? BeiAenderung { get; set; } = "NO ACTION";

        /// <summary>Aktion bei Löschung.</summary>
        internal string? BeiLoeschung { get; set; } = "NO ACTION";
    }

    /// <summary>
    /// Eine Tabelle.
    /// </summary>
    internal sealed class Tabellendefinition : Schemaobjekt
    {
        /// <summary><c>CREATE TABLE ... WITHOUT ROWID</c>.</summary>
        internal bool OhneRowid { get; init; }

        /// <summary><c>CREATE TABLE ... STRICT</c>.</summary>
        internal bool Strikt { get; init; }

        /// <summary>Virtuelle Tabelle.</summary>
        internal bool Virtuell { get; init; }

        /// <summary>Modul der virtuellen Tabelle.</summary>
        internal string? Modul { get; init; }

        /// <summary>Das Modul der virtuellen Tabelle ist bekannt.</summary>
        internal bool ModulBekannt { get; init; }

        /// <summary>Schattentabelle einer virtuellen Tabelle.</summary>
        internal bool Schatten { get; set; }

        /// <summary>Der Index des <c>PRIMARY KEY</c> einer Tabelle ohne <c>rowid</c>.</summary>
        internal Indexdefinition? Primaerindex { get; set; }

        /// <summary>Die Spalten der Tabelle sind bekannt.</summary>
        internal bool HatSpalten => !Virtuell || ModulBekannt;

        /// <summary>Die Spalten der Tabelle.</summary>
        internal List<Spalte> Spalten { get; } = new();

        /// <summary>Stelle der <c>INTEGER PRIMARY KEY</c>-Spalte als Alias der <c>rowid</c>, sonst <c>-1</c>.</summary>
        internal int RowidAlias { get; set; } = -1;

        /// <summary>Indexe der Tabelle.</summary>
        internal List<Indexdefinition> Indizes { get; } = new();

        /// <summary>Fremdschlüssel der Tabelle.</summary>
        internal List<Fremdschluessel> Fremdschluessel { get; } = new();

        /// <summary>Die <c>PRIMARY KEY</c>- und <c>UNIQUE</c>-Bedingungen.</summary>
        internal List<Schluesselbedingung> Bedingungen { get; } = new();

        /// <summary>Die <c>CHECK</c>-Bedingungen.</summary>
        internal List<Pruefbedingung> Pruefungen { get; } = new();
    }
