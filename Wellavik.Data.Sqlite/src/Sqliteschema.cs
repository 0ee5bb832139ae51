/*
 * Builds the DataTable for a GetSchema collection. The collection is found by name, and the
 * restrictions are checked against its allowed count. Then the catalogs of all files in the
 * connection's session are walked, with rows added for objects of the matching kind. Restrictions
 * apply by position: catalog first, then table name, then a collection-specific third.
 */
using System.Data;
using Wellavik.Data.Sqlite.Schema;
using Wellavik.Data.Sqlite.Sql;

namespace Wellavik.Data.Sqlite;

/// <summary>
/// Der Schemakatalog von <see cref="SqliteConnection.GetSchema()"/>: die Sammlungen
/// MetaDataCollections, Tables, Views, Columns und Indexes, gefiltert nach den Beschränkungen.
/// </summary>
internal static class Sqliteschema
{
    /// <summary>
    /// Each collection lists its restriction names in positional order. These lists also supply the
    /// counts in MetaDataCollections.
    /// </summary>
    private static readonly (string Name, string[] Beschraenkungen)[] Sammlungen =
    [
        ("MetaDataCollections", []),
        ("Tables", ["TABLE_CATALOG", "TABLE_NAME", "TABLE_TYPE"]),
        ("Views", ["TABLE_CATALOG", "TABLE_NAME"]),
        ("Columns", ["TABLE_CATALOG", "TABLE_NAME", "COLUMN_NAME"]),
        ("Indexes", ["TABLE_CATALOG", "TABLE_NAME", "INDEX_NAME"]),
    ];

    internal static DataTable Hole(SqliteConnection verbindung, string sammlung, string?[]? beschraenkungen)
    {
        ArgumentNullException.ThrowIfNull(sammlung);
        // Matches the name without regard to case. When no collection matches, Find returns the
        // default tuple, whose Name is null.
        var eintrag = Array.Find(Sammlungen, s => string.Equals(s.Name, sammlung, StringComparison.OrdinalIgnoreCase));
        if (eintrag.Name is null)
            throw new ArgumentException($"Die Sammlung „{sammlung}“ gibt es nicht.", nameof(sammlung));
        // Fewer restrictions than allowed are fine. A missing or null restriction matches every
        // value.
        if (beschraenkungen is not null && beschraenkungen.Length > eintrag.Beschraenkungen.Length)
            throw new ArgumentException($"Die Sammlung {eintrag.Name} nimmt höchstens {eintrag.Beschraenkungen.Length} Beschränkungen.", nameof(beschraenkungen));
        string? B(int i) => beschraenkungen is not null && i < beschraenkungen.Length ? beschraenkungen[i] : null;
        bool Passt(string? b, string wert) => b is null || Namen.Gleich(b, wert);

        var t = new DataTable(eintrag.Name);
        if (eintrag.Name == "MetaDataCollections")
        {
            t.Columns.Add("CollectionName", typeof(string));
            t.Columns.Add("NumberOfRestrictions", typeof(int));
            t.Columns.Add("NumberOfIdentifierParts", typeof(int));
            foreach (var (name, b) in Sammlungen)
                t.Rows.Add(name, b.Length, name == "MetaDataCollections" ? 0 : b.Length - 1);
            return t;
        }

        var verbund = verbindung.Sitzung.Verbund;
        foreach (var s in new[] { "TABLE_CATALOG", "TABLE_NAME" })
            t.Columns.Add(s, typeof(string));
        switch (eintrag.Name)
        {
            case "Tables":
                t.Columns.Add("TABLE_TYPE", typeof(string));
                break;
            case "Views":
                t.Columns.Add("VIEW_DEFINITION", typeof(string));
                break;
            case "Columns":
                t.Columns.Add("COLUMN_NAME", typeof(string));
                t.Columns.Add("ORDINAL_POSITION", typeof(int));
                t.Columns.Add("DATA_TYPE", typeof(string));
                t.Columns.Add("IS_NULLABLE", typeof(bool));
                t.Columns.Add("COLUMN_DEFAULT", typeof(string));
                t.Columns.Add("PRIMARY_KEY", typeof(bool));
                break;
            case "Indexes":
                t.Columns.Add("INDEX_NAME", typeof(string));
                t.Columns.Add("UNIQUE", typeof(bool));
                break;
        }
        // Each file's schema name is the catalog and is filtered by the first restriction.
        foreach (var (schema, _) in verbund.Dateien)
        {
            if (!Passt(B(0), schema))
                continue;
            foreach (var o in verbund.Katalog(schema).Objekte)
            {
                // Indexes are filtered by the name of their table, and all other objects by their
                // own name. So a TABLE_NAME restriction of "t" keeps an index on t.
                if (!Passt(B(1), o.Tabellenname is { Length: > 0 } && o is Indexdefinition ? o.Tabellenname : o.Name))
                    continue;
                // Pairs the collection with the object's type. Objects of another kind fall
                // through and add no row.
                switch (eintrag.Name, o)
                {
                    case ("Tables", Tabellendefinition tab):
                        // Tables whose names start with "sqlite_", in any case, are reported as
                        // SYSTEM_TABLE and can be filtered by the third restriction.
                        string art = tab.Name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase) ? "SYSTEM_TABLE" : "TABLE";
                        if (Passt(B(2), art))
                            t.Rows.Add(schema, tab.Name, art);
                        break;
                    case ("Views", Sichtdefinition v):
                        t.Rows.Add(schema, v.Name, v.Sql);
                        break;
                    case ("Columns", Tabellendefinition tab):
                        for (int i = 0; i < tab.Spalten.Count; i++)
                        {
                            Spalte sp = tab.Spalten[i];
                            if (Passt(B(2), sp.Name))
                                t.Rows.Add(schema, tab.Name, sp.Name, i, sp.Typ, !sp.NichtNull, sp.Vorgabetext, sp.PkStelle > 0);
                        }
                        break;
                    case ("Indexes", Indexdefinition ix):
                        if (Passt(B(2), ix.Name))
                            t.Rows.Add(schema, ix.Tabellenname, ix.Name, ix.Eindeutig);
                        break;
                }
            }
        }
        return t;
    }
}
