using System.Globalization;
using Wellavik.Data.Sqlite.BBaum;
using Wellavik.Data.Sqlite.Datei;
using Wellavik.Data.Sqlite.Schema;

namespace Wellavik.Data.Sqlite.Sql;

/// <summary>
/// Führt die Anweisungen aus, die kein SELECT sind: PRAGMA, ATTACH, DETACH und VACUUM INTO.
/// Schreibende Anweisungen weist der nur lesende Treiber ab.
/// </summary>
internal static class Ausfuehrer
{
    /// <summary>Führt eine Anweisung ohne Abfrage aus; ein Ergebnis ohne Spalten heisst: keine Ausgabe.</summary>
    internal static Ergebnis Fuehre(Datenbankverbund verbund, Anweisung a, Kontext k)
    {
        // Each case either returns an Ergebnis or throws; an Ergebnis without columns tells the
        // caller there is nothing to output.
        switch (a)
        {
            case Pragmaanweisung p:
                if (p.Zuweisung)
                    throw new SqliteException($"PRAGMA {p.Name} = … schreibt; der Treiber liest nur.", Sqlitecode.Readonly, null, a.Start + 1);
                Pragmaergebnis pe = Pragma(verbund, p.Name, p.Argument, p.Schema);
                Ergebnis e = new(pe.Spalten);
                e.Zeilen.AddRange(pe.Zeilen);
                return e;
            case Anhaengen h:
                // The path is an expression, so it is bound and then evaluated against context k,
                // which carries the statement's parameters.
                Wert pfad = h.Pfad.Binde(new Binder()).Werte(k);
                if (pfad.IstNull)
                    throw new SqliteException("ATTACH braucht einen Dateinamen.", Sqlitecode.Error, null, a.Start + 1);
                // A missing schema name becomes the empty string. Haenge then rejects main, temp,
                // duplicate names and more than ten attached files.
                verbund.Haenge(h.Name ?? string.Empty, Funktionen.Zeige(Umwandlung.AlsText(pfad)));
                return new Ergebnis();
            case Loesen l:
                verbund.Loese(l.Name);
                return new Ergebnis();
            case VacuumInto v:
                Wert ziel = v.Ziel.Binde(new Binder()).Werte(k);
                if (ziel.IstNull)
                    throw new SqliteException("VACUUM INTO braucht einen Dateinamen.", Sqlitecode.Error, null, a.Start + 1);
                string schema = v.Schema ?? "main";
                // If the schema is unknown, FirstOrDefault yields a default tuple with a null
                // path, but Lies below throws for that schema before its callback runs.
                string? quelle = verbund.Dateien.FirstOrDefault(d => Namen.Gleich(d.Name, schema)).Pfad;
                // The copy runs inside one read transaction on the source file. The bool result
                // only satisfies Lies' generic signature.
                verbund.Lies<bool>(schema, (seiten, _) =>
                {
                    Sicherung.Schreibe(seiten, quelle!, Funktionen.Zeige(Umwandlung.AlsText(ziel)));
                    return true;
                });
                return new Ergebnis();
            case Schreibanweisung s:
                throw new SqliteException($"{s.Verb} schreibt; Wellavik.Data.Sqlite liest nur.", Sqlitecode.Readonly, null, a.Start + 1);
            default:
                throw new SqliteException("Diese Anweisung wird nicht ausgeführt.", Sqlitecode.Error, null, a.Start + 1);
        }
    }

    /// <summary>
    /// Führt einen ganzen SQL-Text auf dem Verbund aus und liefert je Anweisung mit Ausgabe ihr
    /// vollständiges Ergebnis.
    /// </summary>
    internal static List<Ergebnis> Fuehre(Datenbankverbund verbund, string sql, Wert[]? parameter, Abbruchsignal? abbruch)
    {
        // The session is not disposed: it would dispose the connection's Verbund with it.
        Sitzung sitzung = new(verbund);
        Kontext k = new() { Abbruch = abbruch!, Parameter = parameter ?? [] };
        Anweisungslauf lauf = new(sitzung, new Parser(sql), k);
        List<Ergebnis> ergebnisse = [];
        // NaechsteMenge returns null once the SQL text has no further statement with output, which
        // ends the loop.
        while (lauf.NaechsteMenge() is { } menge)
        {
            using (menge)
            {
                Ergebnis e = new(menge.Namen);
                while (menge.Naechste())
                {
                    Wert[] zeile = menge.Zeile!;
                    for (int i = 0; i < zeile.Length; i++)
                    {
                        // Outsourced values are replaced by the full value from Hole, because the
                        // rows outlive the set that is disposed at the end of the using block.
                        if (zeile[i].IstAusgelagert)
                            zeile[i] = menge.Hole(i);
                    }
                    // The row array was just changed in place, so a copy is stored rather than the
                    // set's own array.
                    e.Zeilen.Add((Wert[])zeile.Clone());
                }
                ergebnisse.Add(e);
            }
        }
        return ergebnisse;
    }

    /// <summary>Ein lesendes Pragma; <paramref name="arg2"/> ist das Schema.</summary>
    internal static Pragmaergebnis Pragma(Datenbankverbund verbund, string name, string? arg, string? arg2)
    {
        string schema = arg2 ?? "main";
        switch (name.ToLowerInvariant())
        {
            case "table_info":
            case "table_xinfo":
            {
                // The name decides the variant by length: "table_xinfo" has 11 characters and
                // "table_info" has 10.
                bool x = name.Length == 11;
                Pragmaergebnis e = x
                    ? new("cid", "name", "type", "notnull", "dflt_value", "pk", "hidden")
                    : new("cid", "name", "type", "notnull", "dflt_value", "pk");
                // Without a table name, only the column headers are returned.
                if (arg is null)
                    return e;
                Tabellendefinition? t = Tabelle(verbund, arg, arg2, out _);
                if (t is not null)
                {
                    int cid = 0;
                    foreach (Spalte s in t.Spalten)
                    {
                        // table_info skips hidden columns, and cid counts only the rows it emits.
                        // table_xinfo lists them all with the hidden flag as an extra column.
                        if (!x && s.Versteckt != 0)
                            continue;
                        Wert[] z = [Wert.Ganzzahl(cid++), Wert.Text(s.Name), Wert.Text(s.Typ), Wert.Merkmal(s.NichtNull),
                            Wert.TextOderNull(s.Vorgabetext), Wert.Ganzzahl(s.PkStelle)];
                        e.Zeile(x ? [.. z, Wert.Ganzzahl(s.Versteckt)] : z);
                    }
                }
                else if (arg is not null && Sicht(verbund, arg, arg2, out Schemakatalog? katalog) is { } v)
                {
                    int cid = 0;
                    foreach (string n in Sichtspalten.Namen(katalog!, v))
                    {
                        Wert[] z = [Wert.Ganzzahl(cid++), Wert.Text(n), Wert.Text(string.Empty), Wert.Ganzzahl(0), Wert.Null, Wert.Ganzzahl(0)];
                        e.Zeile(x ? [.. z, Wert.Ganzzahl(0)] : z);
                    }
                }
                return e;
            }
            case "index_list":
            {
                Pragmaergebnis e = new("seq", "name", "unique", "origin", "partial");
                if (arg is not null && Tabelle(verbund, arg, arg2, out _) is { } t)
                {
                    // The newest index comes first, as SQLite lists them.
                    int seq = 0;
                    foreach (Indexdefinition i in Enumerable.Reverse(t.Indizes))
                    {
                        // The primary index of a table flagged OhneRowid is not listed, and seq
                        // counts only the listed indexes.
                        if (ReferenceEquals(i, t.Primaerindex) && t.OhneRowid)
                            continue;
                        e.Zeile(Wert.Ganzzahl(seq++), Wert.Text(i.Name), Wert.Merkmal(i.Eindeutig), Wert.Text(i.Herkunft), Wert.Merkmal(i.Bedingung is not null));
                    }
                }
                return e;
            }
            case "index_info":
            case "index_xinfo":
            {
                // "index_xinfo" has 11 characters and "index_info" has 10.
                bool x = name.Length == 11;
                Pragmaergebnis e = x
                    ? new("seqno", "cid", "name", "desc", "coll", "key")
                    : new("seqno", "cid", "name");
                if (arg is null)
                    return e;
                Indexdefinition? index = null;
                // The first schema whose catalog knows the index wins.
                foreach (string s in Schemata(verbund, arg2))
                {
                    index = verbund.Katalog(s).Index(arg);
                    if (index is not null)
                        break;
                }
                if (index is not null)
                {
                    int seq = 0;
                    foreach (Indexspalte s in index.Spalten)
                    {
                        // index_info shows only key columns. index_xinfo also shows the other
                        // columns and adds desc, coll and key.
                        if (!x && !s.Schluessel)
                            continue;
                        // A negative Cid yields NULL as the column name.
                        Wert n = s.Cid >= 0 ? Wert.TextOderNull(s.Name) : Wert.Null;
                        if (x)
                            e.Zeile(Wert.Ganzzahl(seq++), Wert.Ganzzahl(s.Cid), n, Wert.Merkmal(s.Absteigend), Wert.Text(s.Kollation), Wert.Merkmal(s.Schluessel));
                        else
                            e.Zeile(Wert.Ganzzahl(seq++), Wert.Ganzzahl(s.Cid), n);
                    }
                }
                return e;
            }
            case "foreign_key_list":
            {
                Pragmaergebnis e = new("id", "seq", "table", "from", "to", "on_update", "on_delete", "match");
                if (arg is not null && Tabelle(verbund, arg, arg2, out _) is { } t)
                {
                    for (int id = 0; id < t.Fremdschluessel.Count; id++)
                    {
                        // Ids run backward over the list: with three foreign keys, id 0 is the
                        // last one declared. Each column pair gives one row numbered by seq.
                        Fremdschluessel f = t.Fremdschluessel[t.Fremdschluessel.Count - 1 - id];
                        for (int seq = 0; seq < f.Von.Count; seq++)
                        {
                            // Without target columns (Nach null), the to column is NULL; match is
                            // always NONE.
                            e.Zeile(Wert.Ganzzahl(id), Wert.Ganzzahl(seq), Wert.Text(f.Zieltabelle), Wert.Text(f.Von[seq]),
                                f.Nach is { } nach ? Wert.Text(nach[seq]) : Wert.Null,
                                Wert.TextOderNull(f.BeiAenderung), Wert.TextOderNull(f.BeiLoeschung), Wert.Text("NONE"));
                        }
                    }
                }
                return e;
            }
            case "table_list":
            {
                Pragmaergebnis e = new("schema", "name", "type", "ncol", "wr", "strict");
                foreach (string s in Schemata(verbund, arg2))
                {
                    Schemakatalog katalog = verbund.Katalog(s);
                    foreach (Schemaobjekt o in katalog.Objekte)
                    {
                        if (arg is not null && !Namen.Gleich(o.Name, arg))
                            continue;
                        if (o is Tabellendefinition t)
                            e.Zeile(Wert.Text(s), Wert.Text(t.Name), Wert.Text(t.Virtuell ? "virtual" : t.Schatten ? "shadow" : "table"),
                                Wert.Ganzzahl(t.Spalten.Count), Wert.Merkmal(t.OhneRowid), Wert.Merkmal(t.Strikt));
                        else if (o is Sichtdefinition v)
                            e.Zeile(Wert.Text(s), Wert.Text(v.Name), Wert.Text("view"), Wert.Ganzzahl(v.Spaltennamen?.Count ?? 0), Wert.Ganzzahl(0), Wert.Ganzzahl(0));
                    }
                    // Each listed schema gets a row for sqlite_schema with 5 columns, unless a
                    // filter names another object.
                    if (arg is null || Namen.Gleich(arg, "sqlite_schema"))
                        e.Zeile(Wert.Text(s), Wert.Text("sqlite_schema"), Wert.Text("table"), Wert.Ganzzahl(5), Wert.Ganzzahl(0), Wert.Ganzzahl(0));
                }
                return e;
            }
            case "database_list":
            {
                Pragmaergebnis e = new("seq", "name", "file");
                int seq = 0;
                foreach ((string n, string? pfad) in verbund.Dateien)
                {
                    e.Zeile(Wert.Ganzzahl(seq), Wert.Text(n), Wert.Text(pfad ?? string.Empty));
                    // seq skips 1: main gets 0 and the attached files get 2, 3 and so on.
                    seq += seq == 0 ? 2 : 1;
                }
                return e;
            }
            case "collation_list":
            {
                Pragmaergebnis e = new("seq", "name");
                // A fixed list, numbered 0 to 2 in this order.
                string[] namen = ["RTRIM", "NOCASE", "BINARY"];
                for (int i = 0; i < namen.Length; i++)
                    e.Zeile(Wert.Ganzzahl(i), Wert.Text(namen[i]));
                return e;
            }
            case "function_list":
            {
                Pragmaergebnis e = new("name", "builtin", "type", "enc", "narg", "flags");
                foreach (Funktionsdefinition f in Funktionen.Alle)
                {
                    // type is a for aggregates and s otherwise. narg is -1 when the minimum and
                    // maximum argument counts differ.
                    e.Zeile(Wert.Text(f.Name.ToLowerInvariant()), Wert.Ganzzahl(1), Wert.Text(f.Aggregat is null ? "s" : "a"),
                        Wert.Text("utf8"), Wert.Ganzzahl(f.MinArgumente == f.MaxArgumente ? f.MinArgumente : -1), Wert.Ganzzahl(0));
                }
                return e;
            }
            case "page_size":
                return Kopfwert(verbund, schema, name, k => k.Seitengroesse);
            case "page_count":
                return Kopfwert(verbund, schema, name, k => k.Seitenzahl);
            case "freelist_count":
                return Kopfwert(verbund, schema, name, k => k.Freilistenseiten);
            case "user_version":
                return Kopfwert(verbund, schema, name, k => (int)k.UserVersion);
            case "application_id":
                return Kopfwert(verbund, schema, name, k => (int)k.ApplicationId);
            case "schema_version":
                return Kopfwert(verbund, schema, name, k => k.SchemaCookie);
            case "auto_vacuum":
                // 0 when GroessteWurzelseite is 0, otherwise 2 if Inkrementell is set and 1 if
                // not.
                return Kopfwert(verbund, schema, name, k => k.GroessteWurzelseite == 0 ? 0 : k.Inkrementell != 0 ? 2 : 1);
            case "encoding":
            {
                Pragmaergebnis e = new("encoding");
                int kodierung = verbund.Lies(schema, (seiten, _) => seiten.Kopf.Kodierung);
                // Header value 2 is UTF-16le and 3 is UTF-16be. Any other value is reported as
                // UTF-8.
                e.Zeile(Wert.Text(kodierung switch { 2 => "UTF-16le", 3 => "UTF-16be", _ => "UTF-8" }));
                return e;
            }
            case "journal_mode":
            {
                Pragmaergebnis e = new("journal_mode");
                byte fassung = verbund.Lies(schema, (seiten, _) => seiten.Kopf.Lesefassung);
                // Only Lesefassung 2 counts as wal; every other value is reported as delete.
                e.Zeile(Wert.Text(fassung == 2 ? "wal" : "delete"));
                return e;
            }
            case "integrity_check":
            case "quick_check":
            {
                Pragmaergebnis e = new(name.ToLowerInvariant());
                // The argument is the most messages to report; the whole file is always checked.
                int hoechst = Integritaet.VorgabeMeldungen;
                // An argument that is missing, not an integer or not above 0 keeps the default
                // limit.
                if (arg is not null && int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 0)
                    hoechst = n;
                // "quick_check" has 11 characters and "integrity_check" has 15, so the length
                // picks the quick mode.
                bool schnell = name.Length == 11;
                List<string> meldungen = verbund.Lies(schema, (seiten, katalog) => Integritaet.Pruefe(seiten, katalog, schnell, hoechst));
                // A single "ok" row appears only when the check returns no messages.
                if (meldungen.Count == 0)
                    e.Zeile(Wert.Text("ok"));
                foreach (string m in meldungen)
                    e.Zeile(Wert.Text(m));
                return e;
            }
            default:
                return new Pragmaergebnis();
        }
    }

    private static Pragmaergebnis Kopfwert(Datenbankverbund verbund, string schema, string name, Func<Dateikopf, long> wert)
    {
        Pragmaergebnis e = new(name.ToLowerInvariant());
        e.Zeile(Wert.Ganzzahl(verbund.Lies(schema, (seiten, _) => wert(seiten.Kopf))));
        return e;
    }

    /// <summary>
    /// An explicit schema restricts the search to that one. Otherwise all files are searched in
    /// Dateien order, main first.
    /// </summary>
    private static IEnumerable<string> Schemata(Datenbankverbund verbund, string? schema)
        => schema is not null ? [schema] : verbund.Dateien.Select(d => d.Name);

    /// <summary>
    /// Returns the first table found in schema order. The catalog it came from is passed out, or
    /// null when no schema has the table.
    /// </summary>
    private static Tabellendefinition? Tabelle(Datenbankverbund verbund, string name, string? schema, out Schemakatalog? katalog)
    {
        foreach (string s in Schemata(verbund, schema))
        {
            katalog = verbund.Katalog(s);
            if (katalog.Tabelle(name) is { } t)
                return t;
        }
        katalog = null;
        return null;
    }

    /// <summary>
    /// Works like Tabelle, but looks up views.
    /// </summary>
    private static Sichtdefinition? Sicht(Datenbankverbund verbund, string name, string? schema, out Schemakatalog? katalog)
    {
        foreach (string s in Schemata(verbund, schema))
        {
            katalog = verbund.Katalog(s);
            if (katalog.Sicht(name) is { } v)
                return v;
        }
        katalog = null;
        return null;
    }
}
