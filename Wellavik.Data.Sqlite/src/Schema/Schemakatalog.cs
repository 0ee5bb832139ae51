/*
 * Reads the schema table of a database file, whose B-tree starts at page 1, turns each row into a
 * schema object and then links these objects into lookups by name. Lade walks the table B-tree row
 * by row and bounds both the row count and the total text length. It decodes each row with
 * LiesZeile and builds an object with Baue, or a typed unreadable placeholder with Leer when the
 * row or its DDL cannot be used. Verknuepfe then runs in a fixed order: it registers tables and
 * views, checks table roots, matches key conditions to their automatic index rows, resolves CREATE
 * INDEX texts against their tables and marks shadow tables. Objects that fail are kept with a
 * reason in Unlesbar instead of being dropped, so each object's position in Objekte stays equal to
 * its Stelle.
 */
using System.Buffers.Binary;
using System.Globalization;
using Wellavik.Data.Sqlite.Auswertung;
using Wellavik.Data.Sqlite.BBaum;
using Wellavik.Data.Sqlite.Datei;
using Wellavik.Data.Sqlite.Sql;

namespace Wellavik.Data.Sqlite.Schema;


    /// <summary>
    /// Der Schemakatalog eines Schemas, gelesen aus <c>sqlite_schema</c> der Datei.
    /// </summary>
    internal sealed class Schemakatalog
    {
        /// <summary>Höchstzahl der Zeilen von <c>sqlite_schema</c>.</summary>
        internal const int HoechstZeilen = 1000000;

        /// <summary>Höchstlänge eines Textwerts in <c>sqlite_schema</c> in Byte (<c>SQLITE_MAX_SQL_LENGTH</c>).</summary>
        internal const int HoechstSqlLaenge = 1000000;

        /// <summary>Das Cookie des Schemas von der Kopfseite.</summary>
        internal uint Cookie { get; private init; }

        /// <summary>Die Pseudotabelle <c>sqlite_schema</c> des Schemas.</summary>
        internal Tabellendefinition Schematabelle { get; private init; }

        /// <summary>Name des Schemas.</summary>
        internal string Schema { get; private init; } = "main";

        /// <summary>Die Objekte in der Reihenfolge ihrer Zeilen in <c>sqlite_schema</c>.</summary>
        internal List<Schemaobjekt> Objekte { get; } = new();

        /// <summary>
        /// Lädt den Schemakatalog einer Datei, indem der B-Baum von <c>sqlite_schema</c> durchlaufen wird.
        /// </summary>
        internal static Schemakatalog Lade(Seitenleser seiten, string schema, int hoechstZeilen = HoechstZeilen)
        {
            // Cookie is taken from the file header even for an empty file, and the schema table is
            // always built under the name sqlite_schema.
            var katalog = new Schemakatalog
            {
                Schema = schema,
                Cookie = seiten.Kopf.SchemaCookie,
                Schematabelle = Schemadefinition("sqlite_schema"),
            };
            // An empty file returns before Verknuepfe, so every name lookup except the built-in
            // schema table names returns null.
            if (seiten.Kopf.Leer)
                return katalog;

            // Die Texte aller Zeilen zusammen können nicht länger sein als die Datei.
            long deckel = (long)seiten.Deckel * seiten.Seitengroesse;

            // Running total of text and blob bytes over the first five columns of every row read
            // so far, compared against deckel after each row.
            long laenge = 0;
            // Walks the table B-tree rooted at page 1, where the schema table lives.
            using (var schritt = new BBaumzeiger(seiten, 1, 1))
            {
                if (!schritt.IstTabelle)
                    throw Dateifehler.Korrupt(1, "sqlite_schema ist kein Tabellen-B-Baum.");

                // Erster and Naechster report whether the cursor stands on a row; an empty tree
                // ends the loop at once and leaves Objekte empty.
                bool noch = schritt.Erster();
                while (noch)
                {
                    // The check comes before the row is added, so exactly hoechstZeilen rows are
                    // accepted: with hoechstZeilen 2, the third row throws TooBig.
                    if (katalog.Objekte.Count >= hoechstZeilen)
                        throw new SqliteException(string.Create(
                            CultureInfo.InvariantCulture, $"sqlite_schema hat mehr als {hoechstZeilen} Zeilen."),
                            Fehler.TooBig, null, -1);

                    var satz = schritt.Datensatz;
                    // Only the five defined columns are counted; extra columns in a longer record
                    // are ignored, and a shorter record counts only the columns it has.
                    for (int i = 0; i < Math.Min(5, satz.Spaltenzahl); i++)
                    {
                        var klasse = satz.Klasse(i);
                        if (klasse is Speicherklasse.Text or Speicherklasse.Blob)
                            laenge += satz.Laenge(i);
                    }
                    // Because laenge accumulates over all rows, overflow chains that are reused
                    // show up as a total beyond the file size even when each single value looks
                    // plausible.
                    if (laenge > deckel)
                        throw Dateifehler.Korrupt(schritt.Seite,
                            $"die Texte in sqlite_schema sind zusammen länger ({laenge} Byte) als die Datei "
                            + $"({deckel} Byte); Overflow-Seiten werden mehrfach verwendet.");

                    (var zeile, string? schlecht) = LiesZeile(satz, seiten.Kopf.Kodierung, katalog.Objekte.Count);
                    // Objekte.Count before adding is the row's Stelle, which Verknuepfe later uses
                    // to replace the object at exactly that position; a row with a read problem
                    // skips DDL parsing and becomes a typed unreadable object.
                    katalog.Objekte.Add(schlecht == null ? Baue(zeile) : Leer(zeile, schlecht));

                    noch = schritt.Naechster();
                }
            }

            // Linking waits until every row is loaded, since automatic index rows and CREATE INDEX
            // rows may come before or after their table.
            katalog.Verknuepfe(seiten);
            return katalog;
        }

        /// <summary>Ein leerer Schemakatalog.</summary>
        internal static Schemakatalog Leer(string schema)
        {
            // A catalog without a file: Cookie stays 0, there are no objects, and the schema table
            // carries the temp name; only the built-in names resolve in Tabelle.
            return new Schemakatalog
            {
                Schema = schema,
                Schematabelle = Schemadefinition("sqlite_temp_schema"),
            };
        }

        /// <summary>Die Tabelle nach ihrem Namen. Der eingebaute Schemakatalog (<c>sqlite_schema</c>, <c>sqlite_master</c>, im Temp-Schema auch <c>sqlite_temp_schema</c> und <c>sqlite_temp_master</c>) ist immer zu haben.</summary>
        internal Tabellendefinition? Tabelle(string name)
        {
            // && binds tighter than ||, so the temp names match only when Schema is exactly temp,
            // while sqlite_schema and sqlite_master match in every schema.
            if (Namen.Gleich(name, "sqlite_schema") || Namen.Gleich(name, "sqlite_master")
                || Schema == "temp" && (Namen.Gleich(name, "sqlite_temp_schema") || Namen.Gleich(name, "sqlite_temp_master")))
                return Schematabelle;
            // Everything else goes through the dictionary filled by Verknuepfe; when several rows
            // share a name, the first one wins.
            return _tabellen.GetValueOrDefault(name);
        }

        /// <summary>Der Index nach seinem Namen; die automatischen unter ihrem erzeugten Namen.</summary>
        internal Indexdefinition? Index(string name) => _indizes.GetValueOrDefault(name);

        /// <summary>Die Sicht nach ihrem Namen.</summary>
        internal Sichtdefinition? Sicht(string name) => _sichten.GetValueOrDefault(name);

        #region Einlesen

        /// <summary>
        /// The three lookups are keyed with Namen.Vergleicher and filled only by Verknuepfe, always
        /// through TryAdd, so an existing entry is never replaced.
        /// </summary>
        private readonly Dictionary<string, Tabellendefinition> _tabellen = new(Namen.Vergleicher);
        private readonly Dictionary<string, Indexdefinition> _indizes = new(Namen.Vergleicher);
        private readonly Dictionary<string, Sichtdefinition> _sichten = new(Namen.Vergleicher);

        /// <summary>
        /// Der eingebaute Schemakatalog mit seinen fünf Spalten.
        /// </summary>
        private static Tabellendefinition Schemadefinition(string name)
        {
            // Root page 1 matches the page where Lade starts its cursor.
            Tabellendefinition t = new()
            {
                Typ = "table",
                Name = name,
                Tabellenname = name,
                Wurzel = 1,
            };
            // Datensatzstelle numbers the columns 0 to 4, the record positions LiesZeile reads
            // them from; each column's affinity is derived from its declared type.
            int satzstelle = 0;
            foreach ((string ziel, string typ) in new[] { ("type", "TEXT"), ("name", "TEXT"), ("tbl_name", "TEXT"), ("rootpage", "INT"), ("sql", "TEXT") })
            {
                t.Spalten.Add(new Spalte
                {
                    Name = ziel,
                    Typ = typ,
                    Affinitaet = Affinitaet.Aus(typ),
                    Datensatzstelle = satzstelle++,
                });
            }
            return t;
        }

        /// <summary>Liest eine Zeile von <c>sqlite_schema</c>; dazu der erste Grund, warum sie nicht lesbar ist, oder <c>null</c>.</summary>
        private static (Schemazeile, string?) LiesZeile(Datensatz satz, int kodierung, int stelle)
        {
            // Only the first problem is kept, because every assignment uses ??=; the reason
            // therefore names the earliest failing column in the order type, name, tbl_name,
            // rootpage, sql.
            string? schlecht = null;
            string typ = Text(0), name = Text(1), tabelle = Text(2), sql;
            long wurzel = 0;
            // A NULL rootpage leaves wurzel at 0; any class other than NULL or integer marks the
            // row bad while wurzel stays 0.
            switch (satz.Klasse(3))
            {
                case Speicherklasse.Null:
                    break;
                case Speicherklasse.Ganzzahl:
                    wurzel = satz.Ganzzahl(3);
                    break;
                default:
                    schlecht ??= "rootpage ist keine ganze Zahl.";
                    break;
            }
            // A NULL sql becomes null, the form an automatic index row has; any other non-text
            // class is reported by Text and yields an empty string.
            sql = satz.Klasse(4) == Speicherklasse.Null ? null! : Text(4, darfNull: true);
            // In a bad row an empty sql, such as the empty string Text returns on error, is stored
            // as null rather than passed on as CREATE text.
            if (schlecht != null && sql != null && sql.Length == 0)
                sql = null!;
            return (new Schemazeile(typ, name, tabelle, wurzel, sql, stelle), schlecht);

            // Returns the decoded text, or an empty string after noting a reason when the value is
            // too long or has another storage class; darfNull only suppresses the reason for a
            // NULL value.
            string Text(int i, bool darfNull = false)
            {
                var klasse = satz.Klasse(i);
                if (klasse == Speicherklasse.Text)
                {
                    // The length is checked in bytes before decoding, so a longer value is never
                    // decoded; a value of exactly HoechstSqlLaenge bytes still passes.
                    if (satz.Laenge(i) > HoechstSqlLaenge)
                    {
                        schlecht ??= string.Create(CultureInfo.InvariantCulture, $"der Text ist zu lang ({satz.Laenge(i)} Byte, SQLITE_MAX_SQL_LENGTH {HoechstSqlLaenge}).");
                        return string.Empty;
                    }
                    // Decoded with the text encoding taken from the file header.
                    return Textkodierung.Dekodiere(satz.Bytes(i), kodierung);
                }
                // The message numbers columns from 1, so column index 4 is reported as column 5.
                if (!darfNull || klasse != Speicherklasse.Null)
                    schlecht ??= string.Create(CultureInfo.InvariantCulture, $"Spalte {i + 1} von sqlite_schema hat die falsche Speicherklasse ({klasse}).");
                return string.Empty;
            }
        }

        /// <summary>Baut aus einer Zeile das Schemaobjekt. Eine Zeile, die der DDL-Parser nicht versteht, wird als unlesbar geführt.</summary>
        private static Schemaobjekt Baue(Schemazeile z)
        {
            // Ddlfehler and SqliteException raised while parsing become an unreadable object
            // carrying the exception message; other exception types propagate out of Lade.
            try
            {
                // The comparison is exact, so a type spelled in another letter case falls to
                // default and is unreadable.
                switch (z.Typ)
                {
                    case "table":
                        if (z.Sql == null)
                            return Leer(z, "kein CREATE-Text.");
                        string art = Ddlparser.Art(z.Sql);
                        // A virtual table gets columns only from a known module; with an unknown
                        // module Spalten stays empty and HatSpalten is false.
                        if (art == "VIRTUAL")
                        {
                            (string wurde, List<Modulargument> worte) = Ddlparser.VirtuelleTabelle(z.Sql);
                            bool bekannt = Module.Bekannt(wurde);
                            Tabellendefinition vt = new()
                            {
                                Typ = z.Typ,
                                Name = z.Name,
                                Tabellenname = z.Tabellenname,
                                Wurzel = z.Wurzel,
                                Sql = z.Sql,
                                Stelle = z.Stelle,
                                Virtuell = true,
                                Modul = wurde,
                                ModulBekannt = bekannt,
                            };
                            if (bekannt)
                                vt.Spalten.AddRange(Module.Spalten(wurde, z.Name, worte));
                            return vt;
                        }
                        // Any kind other than VIRTUAL or TABLE makes the row unreadable.
                        return art == "TABLE"
                            ? Ddlparser.Tabelle(z)
                            : Leer(z, "der Text ist kein CREATE TABLE.");
                    case "index":
                        // Ohne CREATE-Text ist es ein automatischer Index einer Bedingung.
                        if (z.Sql == null)
                            return new Indexdefinition
                            {
                                Typ = z.Typ,
                                Name = z.Name,
                                Tabellenname = z.Tabellenname,
                                Wurzel = z.Wurzel,
                                Stelle = z.Stelle,
                            };
                        if (Ddlparser.Art(z.Sql) != "INDEX")
                            return Leer(z, "der Text ist kein CREATE INDEX.");
                        // The parsed parts cannot be resolved yet because the table may appear in
                        // a later row, so Rohindex holds them until Verknuepfe replaces it.
                        Indexroh roh = Ddlparser.Index(z.Sql);
                        return new Rohindex
                        {
                            Typ = z.Typ,
                            Name = z.Name,
                            Tabellenname = z.Tabellenname,
                            Wurzel = z.Wurzel,
                            Sql = z.Sql,
                            Stelle = z.Stelle,
                            Roh = roh,
                        };
                    case "view":
                        // A view or trigger with null sql is unreadable; otherwise the parser
                        // builds the object from the whole row.
                        return z.Sql != null && Ddlparser.Art(z.Sql) == "VIEW"
                            ? Ddlparser.Sicht(z)
                            : Leer(z, "der Text ist kein CREATE VIEW.");
                    case "trigger":
                        return z.Sql != null && Ddlparser.Art(z.Sql) == "TRIGGER"
                            ? Ddlparser.Trigger(z)
                            : Leer(z, "der Text ist kein CREATE TRIGGER.");
                    default:
                        return Leer(z, "unbekannte Art „" + z.Typ + "“.");
                }
            }
            catch (Ddlfehler fehler)
            {
                return Leer(z, fehler.Message);
            }
            catch (SqliteException fehler)
            {
                return Leer(z, fehler.Message);
            }
        }

        /// <summary>Ein Schemaobjekt, das nicht lesbar ist, mit dem Grund dafür.</summary>
        private static Schemaobjekt Leer(Schemazeile z, string grund)
        {
            // The placeholder keeps the row's type, so a broken table still takes its name in
            // _tabellen and a broken view in _sichten; unknown types become Unbekanntesobjekt.
            Schemaobjekt objekt = z.Typ switch
            {
                "table" => new Tabellendefinition { Typ = z.Typ, Name = z.Name, Tabellenname = z.Tabellenname, Wurzel = z.Wurzel, Sql = z.Sql, Stelle = z.Stelle },
                "index" => new Indexdefinition { Typ = z.Typ, Name = z.Name, Tabellenname = z.Tabellenname, Wurzel = z.Wurzel, Sql = z.Sql, Stelle = z.Stelle },
                "view" => new Sichtdefinition { Typ = z.Typ, Name = z.Name, Tabellenname = z.Tabellenname, Wurzel = z.Wurzel, Sql = z.Sql, Stelle = z.Stelle },
                "trigger" => new Triggerdefinition { Typ = z.Typ, Name = z.Name, Tabellenname = z.Tabellenname, Wurzel = z.Wurzel, Sql = z.Sql, Stelle = z.Stelle },
                _ => new Unbekanntesobjekt { Typ = z.Typ, Name = z.Name, Tabellenname = z.Tabellenname, Wurzel = z.Wurzel, Sql = z.Sql, Stelle = z.Stelle },
            };
            // Unlesbar is settable rather than init-only, so it is assigned after construction;
            // PruefeLesbar turns this reason into a Korrupt exception.
            objekt.Unlesbar = grund;
            return objekt;
        }

        /// <summary>
        /// Ein Index aus seinem <c>CREATE INDEX</c>-Text, aufgelöst gegen die Spalten seiner Tabelle.
        /// </summary>
        private Indexdefinition AusCreateIndex(Rohindex r, Seitenleser seiten)
        {
            Indexroh roh = r.Roh;
            // Erzeugung puts the row position in the upper 32 bits and 0 below, so Stelle 3 gives
            // 12884901888, which sorts after every condition index of an earlier row.
            Indexdefinition index = new()
            {
                Typ = r.Typ,
                Name = r.Name,
                Tabellenname = r.Tabellenname,
                Wurzel = r.Wurzel,
                Sql = r.Sql,
                Stelle = r.Stelle,
                Eindeutig = roh.Eindeutig,
                Herkunft = "c",
                Bedingung = roh.Bedingung,
                Erzeugung = (long)r.Stelle << 32,
            };
            // A missing, virtual or unreadable table leaves the index unreadable and unattached to
            // any table; Verknuepfe still registers it by name.
            if (!_tabellen.TryGetValue(r.Tabellenname, out Tabellendefinition? tabelle) || tabelle.Virtuell || tabelle.Unlesbar != null)
            {
                index.Unlesbar = "die Tabelle „" + r.Tabellenname + "“ fehlt oder ist nicht lesbar.";
                return index;
            }

            // Table column numbers already in the key, so that Hilfsspalten does not append a
            // primary key column twice.
            List<int> schluessel = [];
            foreach (Indexteil teil in roh.Teile)
            {
                // -2 steht für einen Ausdruck.
                int cid = teil.Spalte == null ? -2 : tabelle.Spalten.FindIndex(s => Namen.Gleich(s.Name, teil.Spalte));
                // FindIndex returns -1 when no column has that name; a plain name makes the index
                // unreadable and stops with the columns added so far, while a double-quoted name
                // is kept as an expression with cid -2.
                if (cid == -1)
                {
                    if (!teil.DoppeltAngefuehrt)
                    {
                        index.Unlesbar = $"die Spalte „{teil.Spalte}“ gibt es in „{tabelle.Name}“ nicht.";
                        return index;
                    }
                    cid = -2;
                }
                // Only real columns are recorded, since an expression cannot match a primary key
                // column.
                if (cid >= 0)
                    schluessel.Add(cid);
                // The collation falls back from the explicit clause to the column's collation, and
                // to BINARY for an expression.
                index.Spalten.Add(new Indexspalte
                {
                    Cid = cid,
                    Name = cid >= 0 ? tabelle.Spalten[cid].Name : null,
                    Absteigend = teil.Absteigend,
                    Kollation = teil.Kollation ?? (cid >= 0 ? tabelle.Spalten[cid].Kollation : "BINARY"),
                    Schluessel = true,
                    Ausdruck = cid == -2 ? teil.Ausdruck : null,
                });
            }

            // Appended after all key parts, so the key columns come first as the order of Spalten
            // requires.
            Hilfsspalten(tabelle, index, schluessel);

            // The root must be an index tree; a bad root only sets the reason, and the index is
            // still added to the table.
            index.Unlesbar = PruefeWurzel(seiten, r.Wurzel, tabelle: false);
            tabelle.Indizes.Add(index);
            return index;
        }

        /// <summary>
        /// Die an einen Schlüssel angehängten Hilfsspalten: die <c>rowid</c> hinter einem gewöhnlichen Index, die noch fehlenden <c>PRIMARY KEY</c>-Spalten hinter einem Index einer Tabelle ohne <c>rowid</c>.</summary>
        private static void Hilfsspalten(Tabellendefinition t, Indexdefinition index, List<int> schluessel)
        {
            // A rowid table gets one trailing entry with Cid -1 and Schluessel false, marking the
            // rowid.
            if (!t.OhneRowid)
            {
                index.Spalten.Add(new Indexspalte { Cid = -1 });
                return;
            }
            // Precondition: a table without rowid has a primary key condition in Bedingungen;
            // without one, pk.Teile throws.
            Schluesselbedingung pk = t.Bedingungen.Find(b => b.Primaer)!;
            foreach (Schluesselteil teil in pk.Teile)
            {
                // schluessel grows as parts are appended, so a column repeated in the primary key
                // is added only once; an index on b in a table with primary key (a, b) gets b,
                // then a.
                if (schluessel.Contains(teil.Cid))
                    continue;
                schluessel.Add(teil.Cid);
                index.Spalten.Add(new Indexspalte { Cid = teil.Cid, Name = t.Spalten[teil.Cid].Name, Absteigend = teil.Absteigend, Kollation = teil.Kollation });
            }
        }

        /// <summary>Prüft die Wurzelseite eines Baums: sie muss in der Datei liegen, darf nicht die Sperrseite sein und muss von der erwarteten Art sein. <c>null</c>, wenn sie stimmt, sonst der Grund.</summary>
        private static string? PruefeWurzel(Seitenleser seiten, long wurzel, bool tabelle)
        {
            // The range check runs before the cast to uint; a NULL rootpage, read as 0, fails
            // here.
            if (wurzel < 1 || wurzel > seiten.Seitenzahl || wurzel == seiten.Kopf.Sperrseite)
                return $"die Wurzelseite {wurzel} gibt es nicht (die Datei hat {seiten.Seitenzahl} Seiten).";
            try
            {
                // Only the page header is read, to tell a table tree from an index tree; read
                // errors become the returned reason.
                BBaumseite kopf = BBaumseite.Lies(seiten, (uint)wurzel, 1);
                if (kopf.IstTabelle != tabelle)
                    return $"die Wurzelseite {wurzel} ist kein {(tabelle ? "Tabellen" : "Index")}-B-Baum.";
                return null;
            }
            catch (SqliteException fehler)
            {
                return fehler.Message;
            }
        }

        /// <summary>Verknüpft die Objekte des Katalogs: Tabellen und Sichten nach Namen, die automatischen Indexe mit ihren Bedingungen, die Indexe aus <c>CREATE INDEX</c> mit ihren Tabellen und die Schattentabellen der virtuellen Tabellen.</summary>
        private void Verknuepfe(Seitenleser seiten)
        {
            // Bei wiederholten Namen gilt der erste.
            foreach (Schemaobjekt o in Objekte)
            {
                // Unreadable tables and views are registered as well, so a broken row still takes
                // its name; indexes follow later, and triggers are never registered.
                switch (o)
                {
                    case Tabellendefinition tab:
                        _tabellen.TryAdd(tab.Name, tab);
                        break;
                    case Sichtdefinition s:
                        _sichten.TryAdd(s.Name, s);
                        break;
                }
            }

            // Roots are checked before conditions and CREATE INDEX texts are linked, because both
            // skip tables whose Unlesbar is set; a table without rowid must have an index tree as
            // its root.
            foreach (Tabellendefinition tabelle in _tabellen.Values)
            {
                if (tabelle.Unlesbar == null && !tabelle.Virtuell)
                    tabelle.Unlesbar = PruefeWurzel(seiten, tabelle.Wurzel, tabelle: !tabelle.OhneRowid);
            }

            // Automatic index rows are recognised by a null sql; only readable ones are
            // candidates, and the first row of each name wins.
            Dictionary<string, Indexdefinition> automatisch = new(Namen.Vergleicher);
            foreach (Schemaobjekt objekt in Objekte)
            {
                if (objekt is Indexdefinition index && objekt.Sql == null && objekt.Unlesbar == null)
                    automatisch.TryAdd(index.Name, index);
            }

            // Names of automatic rows that matched a condition; the remaining ones get flagged in
            // the CREATE INDEX pass.
            HashSet<string> verwendet = new(Namen.Vergleicher);
            foreach (Tabellendefinition t in _tabellen.Values)
            {
                if (t.Unlesbar == null && !t.Virtuell)
                {
                    for (int i = 0; i < t.Bedingungen.Count; i++)
                    {
                        Schluesselbedingung bedingung = t.Bedingungen[i];
                        // The name counts the condition's position in Bedingungen from 1: the
                        // second condition of table t is sqlite_autoindex_t_2.
                        string erzeugt = "sqlite_autoindex_" + t.Name + "_" + (i + 1).ToString(CultureInfo.InvariantCulture);

                        if (t.OhneRowid && bedingung.Primaer)
                        {
                            // Bei einer Tabelle ohne rowid ist der B-Baum der Tabelle der Index des PRIMARY KEY.
                            Indexdefinition primaer = AusBedingung(t, bedingung, erzeugt, t.Wurzel, t.Stelle, i + 1);
                            // The primary index uses the table's own root and Stelle and is not
                            // written into Objekte, because it has no row of its own.
                            t.Primaerindex = primaer;
                            t.Indizes.Add(primaer);
                            _indizes.TryAdd(erzeugt, primaer);
                            continue;
                        }
                        if (!automatisch.TryGetValue(erzeugt, out Indexdefinition? da))
                        {
                            // Without a matching row, the index is attached to the table with root
                            // 0 and a reason, but it is not registered in _indizes.
                            Indexdefinition unlesbar = AusBedingung(t, bedingung, erzeugt, 0, t.Stelle, i + 1);
                            unlesbar.Unlesbar = "der automatische Index fehlt in sqlite_schema.";
                            t.Indizes.Add(unlesbar);
                            continue;
                        }
                        verwendet.Add(erzeugt);

                        // The row supplies root and Stelle, and the condition supplies the
                        // columns; writing to Objekte[da.Stelle] relies on Stelle equalling the
                        // list position, which Lade ensures.
                        Indexdefinition verbunden = AusBedingung(t, bedingung, erzeugt, da.Wurzel, da.Stelle, i + 1);
                        verbunden.Unlesbar = PruefeWurzel(seiten, da.Wurzel, tabelle: false);
                        Objekte[da.Stelle] = verbunden;
                        _indizes.TryAdd(erzeugt, verbunden);
                        t.Indizes.Add(verbunden);
                    }
                }
            }

            // Die Indexe aus CREATE INDEX und die übrigen automatischen Indexe.
            for (int stelle = 0; stelle < Objekte.Count; stelle++)
            {
                Schemaobjekt objekt = Objekte[stelle];
                // This pass relies on _tabellen and the root checks above, and replaces each
                // Rohindex in place, so none remains in Objekte after Lade.
                if (objekt is Rohindex r)
                {
                    Indexdefinition index = AusCreateIndex(r, seiten);
                    Objekte[stelle] = index;
                    _indizes.TryAdd(index.Name, index);
                }
                else if (objekt is Indexdefinition index)
                {
                    // ??= keeps an earlier reason such as a bad row; the index is registered
                    // either way, and TryAdd leaves a name already taken, for example by a primary
                    // index, unchanged.
                    if (objekt.Sql == null && !verwendet.Contains(index.Name))
                    {
                        index.Unlesbar ??= "zu diesem automatischen Index gibt es keine Bedingung in der Tabelle.";
                        _indizes.TryAdd(index.Name, index);
                        continue;
                    }
                    // Reached by matched automatic indexes, which are already registered, and by
                    // unreadable indexes that have a CREATE text.
                    _indizes.TryAdd(index.Name, index);
                }
            }

            // Die Schattentabellen der virtuellen Tabellen mit bekanntem Modul.
            foreach (Tabellendefinition t in _tabellen.Values)
            {
                // Only readable virtual tables with a known module mark shadows: for an ending e,
                // the table named name_e is marked if it exists and is not virtual.
                if (t.Virtuell && t.ModulBekannt && t.Unlesbar == null)
                {
                    foreach (string endung in Module.Schattenendungen(t.Modul))
                    {
                        if (_tabellen.GetValueOrDefault(t.Name + "_" + endung) is { Virtuell: false } schatten)
                            schatten.Schatten = true;
                    }
                }
            }
        }

        /// <summary>Der Index einer Schlüsselbedingung: die Schlüsselteile, dahinter die <c>rowid</c> beziehungsweise bei einer Tabelle ohne <c>rowid</c> die übrigen Spalten.</summary>
        private static Indexdefinition AusBedingung(Tabellendefinition t, Schluesselbedingung b, string name, long wurzel, int stelle, int nummer)
        {
            // Erzeugung combines row position and condition number: stelle 2 and nummer 1 give
            // 2·2^32 + 1 = 8589934593.
            Indexdefinition index = new()
            {
                Typ = "index",
                Name = name,
                Tabellenname = t.Name,
                Wurzel = wurzel,
                Stelle = stelle,
                Eindeutig = true,
                Herkunft = b.Primaer ? "pk" : "u",
                Ersetzen = b.Ersetzen,
                Erzeugung = ((long)stelle << 32) | (uint)nummer,
            };
            List<int> hinzu = [];
            foreach (Schluesselteil teil in b.Teile)
            {
                // Repeated columns are skipped only in the primary key of a table without rowid;
                // other conditions keep every part as written.
                if (t.OhneRowid && b.Primaer && hinzu.Contains(teil.Cid))
                    continue;
                hinzu.Add(teil.Cid);
                index.Spalten.Add(new Indexspalte
                {
                    Cid = teil.Cid,
                    Name = t.Spalten[teil.Cid].Name,
                    Absteigend = teil.Absteigend,
                    Kollation = teil.Kollation,
                    Schluessel = true,
                });
            }
            // The primary index of a table without rowid holds the whole row: every other column
            // except virtual generated ones follows the key, with Schluessel false.
            if (t.OhneRowid && b.Primaer)
            {
                for (int s = 0; s < t.Spalten.Count; s++)
                {
                    if (!hinzu.Contains(s) && t.Spalten[s].Berechnung != Berechnung.Virtuell)
                        index.Spalten.Add(new Indexspalte { Cid = s, Name = t.Spalten[s].Name });
                }
            }
            else
            {
                // Otherwise this appends the rowid, or, for a UNIQUE condition on a table without
                // rowid, the primary key columns still missing.
                Hilfsspalten(t, index, hinzu);
            }
            return index;
        }

        #endregion

        /// <summary>Ein Index, dessen <c>CREATE INDEX</c>-Text gelesen, aber noch nicht mit seiner Tabelle verknüpft ist.</summary>
        private sealed class Rohindex : Schemaobjekt
        {
            /// <summary>
            /// The parsed CREATE INDEX text, read by AusCreateIndex once the table is known.
            /// </summary>
            internal required Indexroh Roh { get; init; }
        }
    }
