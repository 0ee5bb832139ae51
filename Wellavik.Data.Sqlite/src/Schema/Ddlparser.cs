/*
 * Parses the CREATE statements of SQLite schema rows into definitions for tables, virtual tables,
 * indexes, views and triggers. Each static entry point builds a fresh instance. Its constructor
 * lexes the text up to the first NUL, rejects lexer errors and unbalanced or too deep parentheses,
 * and trims trailing semicolons. One Lies… method then walks the tokens with the cursor _stelle;
 * the helpers Wort, Zeichen, Name and Erwarte advance it only on a match. For tables, the parse
 * first gathers raw columns, key constraints, foreign keys and CHECK texts, and Baue then resolves
 * the names to column positions and derives affinity, rowid alias and record positions.
 */
using System.Globalization;
using System.Text;
using Wellavik.Data.Sqlite.Sql;
namespace Wellavik.Data.Sqlite.Schema;
/// <summary>
/// Die von SQLite akzeptierte Untermenge des DDL-Textes: „CREATE TABLE“,
/// „CREATE VIRTUAL TABLE“, „CREATE INDEX“, „CREATE VIEW“ und „CREATE TRIGGER“.
/// </summary>
internal sealed class Ddlparser
{
    // SQLITE_MAX_EXPR_DEPTH: die höchste zulässige Klammertiefe.
    internal const int HoechstTiefe = 1000;

    /// <summary>
    /// Keywords that end a column's type and start its constraint list; while the current word is
    /// in this set, the constraint loop in LiesSpalte keeps running.
    /// </summary>
    private static readonly HashSet<string> Spaltenbedingungen = new(Namen.Vergleicher)
        {
            "CONSTRAINT", "PRIMARY", "NOT", "NULL", "UNIQUE", "CHECK",
            "DEFAULT", "COLLATE", "REFERENCES", "GENERATED", "AS"
        };

    // Die Typmarken, die in ihrer Großschreibung übernommen werden.
    private static readonly string[] StandardTypen = ["INT", "INTEGER", "REAL", "TEXT", "BLOB", "ANY"];

    /// <summary>
    /// Keywords that, at the start of an item inside the parentheses, end the column definitions
    /// and begin the table constraints.
    /// </summary>
    private static readonly HashSet<string> Tabellenbedingungen = new(Namen.Vergleicher)
        { "CONSTRAINT", "PRIMARY", "UNIQUE", "CHECK", "FOREIGN" };

    private readonly string _sql;
    /// <summary>
    /// CHECK texts gathered during the parse, from both column and table level; LiesTabelle appends
    /// them to the result after Baue.
    /// </summary>
    private readonly List<Pruefbedingung> _pruefungen = [];
    /// <summary>
    /// Name from a pending CONSTRAINT clause, read by LiesPruefung; it is cleared after each column
    /// constraint and by LiesPruefung, and each table constraint sets it anew.
    /// </summary>
    private string? _bedingungsname;
    private readonly List<Token> _token;
    private readonly int _ende; // Ende der Token ohne abschließende Semikolons
    private int _stelle;

    private Ddlparser(string sql)
    {
        // Everything after the first NUL is dropped before lexing, so the token offsets index this
        // shortened text.
        sql = BisNul(sql);
        _sql = sql;
        _token = Lexer.Zerlege(sql);
        // This pass rejects unbalanced text up front, so later Klammerende calls find a matching
        // ')' for each '(': "f((x)" ends at depth 1 and fails below, and "a)(" drops below zero
        // and fails at once.
        var tiefe = 0;
        foreach (var tk in _token)
        {
            if (tk.Art == Tokenart.Fehler)
                throw new Ddlfehler($"unbekanntes Zeichen {Lexer.Zeige(tk)}.");
            if (tk.IstZeichen("("))
            {
                if (++tiefe > HoechstTiefe)
                    throw new Ddlfehler(
                        $"der Text ist zu tief geschachtelt (mehr als "
                        + $"{HoechstTiefe} Klammerebenen, SQLITE_MAX_EXPR_DEPTH).");
            }
            else if (tk.IstZeichen(")") && --tiefe < 0)
                throw new Ddlfehler("eine Klammer wird geschlossen, die nicht offen ist.");
        }
        if (tiefe != 0) throw new Ddlfehler("eine Klammer wird nicht geschlossen.");
        // Trailing semicolons are excluded, so AmEnde holds right after the statement: for "CREATE
        // TABLE t(a);;" _ende stops after the ')'.
        _ende = _token.Count;
        while (_ende > 0 && _token[_ende - 1].IstZeichen(";")) _ende--;
    }

    /// <summary>
    /// Past the end, an empty Zeichen token positioned at the text length is returned, so callers
    /// can inspect Jetzt without a range check.
    /// </summary>
    private Token Jetzt => _stelle < _ende ? _token[_stelle] : new Token(Tokenart.Zeichen, _sql.Length, 0, "");
    private bool AmEnde => _stelle >= _ende;

    // Die Schemaart (CREATE … <wort>) einer DDL-Zeile, ohne sie voll zu
    // analysieren.
    internal static string? Art(string sql)
    {
        sql = BisNul(sql);
        // Only the leading keywords matter here, so at most the first 200 characters are lexed,
        // and no syntax or parenthesis checks run.
        var t = Lexer.Zerlege(sql.Length > 200
            ? sql[..200] : sql);
        var i = 0;
        if (i >= t.Count || !t[i++].Ist("CREATE")) return null;
        if (i < t.Count && (t[i].Ist("TEMP") || t[i].Ist("TEMPORARY"))) i++;
        if (i < t.Count && t[i].Ist("UNIQUE")) i++;
        // The word after CREATE, an optional TEMP or TEMPORARY and an optional UNIQUE, in upper
        // case: "create unique index i on t(a)" gives "INDEX", and "CREATE VIRTUAL TABLE v USING
        // m" gives "VIRTUAL". The result is null when the text does not start with CREATE or the
        // next token is not a word.
        return i < t.Count && t[i].Art == Tokenart.Wort ? t[i].Wert.ToUpperInvariant() : null;
    }

    // Der SQL-Text gilt nur bis zum ersten NUL-Zeichen.
    internal static string BisNul(string sql)
    {
        var nul = sql.IndexOf('\0');
        return nul < 0 ? sql : sql[..nul];
    }

    /// <summary>
    /// Each entry point parses one statement with a new instance, so the cursor, the CHECK list and
    /// the pending constraint name start empty.
    /// </summary>
    internal static Tabellendefinition Tabelle(Schemazeile zeile)
        => new Ddlparser(zeile.Sql).LiesTabelle(zeile);

    internal static (string, List<Modulargument>) VirtuelleTabelle(string sql)
        => new Ddlparser(sql).LiesVirtuell();

    internal static Indexroh Index(string sql) => new Ddlparser(sql).LiesIndex();

    internal static Sichtdefinition Sicht(Schemazeile zeile) => new Ddlparser(zeile.Sql).LiesSicht(zeile);

    internal static Triggerdefinition Trigger(Schemazeile zeile) => new Ddlparser(zeile.Sql).LiesTrigger(zeile);

    // ---------------------------------------------------------------- Tabellen

    private Tabellendefinition LiesTabelle(Schemazeile zeile)
    {
        Erwarte("CREATE");
        var temporaer = Wort("TEMP") || Wort("TEMPORARY");
        Erwarte("TABLE");
        WennNichtVorhanden();
        // The optional schema name and the table name are read only to move past them; the result
        // takes its names from the schema row.
        QualifizierterName();
        ErwarteZeichen("(");

        var roh = new List<Rohspalte>();
        var bedingungen = new List<Rohbedingung>();
        var fremd = new List<Rohfremd>();
        var gesehen = new HashSet<string>(Namen.Vergleicher);
        // Columns are read until an item starts with a table-constraint keyword, or until a column
        // is not followed by a comma; duplicate names are caught through gesehen.
        while (!IstTabellenbedingung())
        {
            var spalte = LiesSpalte(bedingungen, fremd);
            if (!gesehen.Add(spalte.Name))
                throw new Ddlfehler($"die Spalte „{spalte.Name}“ kommt zweimal vor.");
            roh.Add(spalte);
            if (!Zeichen(",")) break;
        }
        // Table constraints may follow each other with or without a separating comma, because the
        // comma is consumed when present but not required.
        while (!Jetzt.IstZeichen(")"))
        {
            LiesTabellenbedingung(bedingungen, fremd);
            Zeichen(",");
        }
        ErwarteZeichen(")");

        var ohneRowid = false;
        var strikt = false;
        // Options after ')' form a comma-separated list such as "WITHOUT ROWID, STRICT"; any other
        // word is a syntax error.
        if (!AmEnde)
            do
            {
                if (Wort("WITHOUT")) { Erwarte("ROWID"); ohneRowid = true; }
                else if (Wort("STRICT")) strikt = true;
                else throw Unerwartet();
            } while (Zeichen(","));
        ErwarteEnde();
        // This is checked only after the whole text has been read, so a syntax error is reported
        // first; the count is zero when the first item is already a table constraint.
        if (roh.Count == 0) throw new Ddlfehler("die Tabelle hat keine Spalten.");

        var tabelle = Baue(zeile, roh, bedingungen, fremd, ohneRowid, strikt);
        tabelle.Pruefungen.AddRange(_pruefungen);
        return tabelle;
    }

    private Rohspalte LiesSpalte(List<Rohbedingung> bedingungen, List<Rohfremd> fremd)
    {
        var s = new Rohspalte { Name = Name() };
        // Der Typ reicht bis zur ersten Spaltenbedingung.
        var von = _stelle;
        while (!AmEnde && Jetzt.IstName && !(Jetzt.Art == Tokenart.Wort && Spaltenbedingungen.Contains(Jetzt.Wert)))
            _stelle++;
        // A '(' counts as part of the type only after at least one type word; the cursor then
        // jumps past the matching ')', so "price DECIMAL(10, 2) NOT NULL" gets the type
        // "DECIMAL(10, 2)".
        if (_stelle > von && Jetzt.IstZeichen("(")) _stelle = Klammerende(_stelle) + 1; // z. B. VARCHAR(10)

        if (_stelle > von)
        {
            // The type is sliced from the source, from the first to the last type token, keeping
            // the spacing. If it starts with a quote or bracket, only the first token's value is
            // kept. A type that Namen.Gleich equates with an entry of StandardTypen takes that
            // entry's spelling.
            var d = _sql[_token[von].Start.._token[_stelle - 1].Ende];
            s.Typ = d[0] is '"' or '\'' or '[' or '`' ? _token[von].Wert : d;
            foreach (var std in StandardTypen)
                if (Namen.Gleich(s.Typ, std)) s.Typ = std;
        }

        // Constraints repeat until a non-constraint token. CONSTRAINT stores its name and
        // continues past the reset below, so the name reaches the constraint that follows.
        while (!AmEnde && Jetzt.Art == Tokenart.Wort && Spaltenbedingungen.Contains(Jetzt.Wert))
        {
            if (Wort("CONSTRAINT")) { _bedingungsname = Name(); continue; }
            if (Wort("PRIMARY"))
            {
                Erwarte("KEY");
                var absteigend = Wort("DESC");
                if (!absteigend) Wort("ASC");
                var ersetzen = Konflikt();
                Wort("AUTOINCREMENT");
                // A column-level key is flagged SpaltenPk, which Baue uses for the rowid alias
                // rule. Konflikt yields true only for ON CONFLICT REPLACE, and AUTOINCREMENT is
                // accepted without being recorded.
                bedingungen.Add(new Rohbedingung(true, Einzeln(s.Name, absteigend), ersetzen, true));
            }
            else if (Wort("NOT"))
            {
                Erwarte("NULL");
                Konflikt();
                s.NichtNull = true;
            }
            else if (Wort("NULL")) { Konflikt(); }
            else if (Wort("UNIQUE"))
            {
                bedingungen.Add(new Rohbedingung(false, Einzeln(s.Name, false), Konflikt(), false));
            }
            else if (Wort("CHECK")) { LiesPruefung(s.Name); }
            else if (Wort("DEFAULT")) { LiesVorgabe(s); }
            else if (Wort("COLLATE")) { s.Kollation = Name(); }
            else if (Wort("REFERENCES"))
            {
                fremd.Add(LiesFremdschluessel(new List<string> { s.Name }));
            }
            else if (Jetzt.Ist("GENERATED") || Jetzt.Ist("AS"))
            {
                // Both "GENERATED ALWAYS AS (expr)" and "AS (expr)" are accepted. The inner text
                // becomes Ausdruck. The column counts as stored only with STORED; otherwise it is
                // virtual, with an optional VIRTUAL keyword.
                if (Wort("GENERATED")) Erwarte("ALWAYS");
                Erwarte("AS");
                var auf = ErwarteZeichenStelle("(");
                var zu = Klammerende(auf);
                s.Ausdruck = Innen(auf, zu);
                _stelle = zu + 1;
                s.Berechnung = Wort("STORED") ? Berechnung.Gespeichert : Berechnung.Virtuell;
                if (s.Berechnung == Berechnung.Virtuell) Wort("VIRTUAL");
            }
            else
                throw Unerwartet();
            _bedingungsname = null;
        }
        return s;
    }

    private void LiesVorgabe(Rohspalte s)
    {
        // Two forms are read: a parenthesized expression, whose inner text is kept, or an optional
        // '+' or '-' followed by exactly one token that is neither a symbol nor an error. For
        // example, "DEFAULT -1" gives "-1", sliced from the source.
        var von = _stelle;
        if (Jetzt.IstZeichen("("))
        {
            var ende = Klammerende(_stelle);
            s.Vorgabetext = Innen(_stelle, ende);
            _stelle = ende + 1;
        }
        else
        {
            if (Jetzt.IstZeichen("+") || Jetzt.IstZeichen("-")) _stelle++;
            var tk = Jetzt;
            if (AmEnde || tk.Art is Tokenart.Zeichen or Tokenart.Fehler)
                throw Unerwartet();
            _stelle++;
            s.Vorgabetext = _sql[_token[von].Start..tk.Ende];
        }
        // The token range [VorgabeVon, VorgabeBis) is kept so that Baue can hand those tokens to
        // Vorgabewert.Werte.
        s.VorgabeVon = von;
        s.VorgabeBis = _stelle;
    }

    private void LiesTabellenbedingung(List<Rohbedingung> bedingungen, List<Rohfremd> fremd)
    {
        _bedingungsname = Wort("CONSTRAINT") ? Name() : null;
        if (Wort("PRIMARY"))
        {
            Erwarte("KEY");
            var teile = LiesSchluesselteile();
            bedingungen.Add(new Rohbedingung(true, teile, Konflikt(), false));
        }
        else if (Wort("UNIQUE"))
        {
            var teile = LiesSchluesselteile();
            bedingungen.Add(new Rohbedingung(false, teile, Konflikt(), false));
        }
        else if (Wort("CHECK"))
        {
            // A table-level CHECK gets no column name, and its conflict clause is read but not
            // stored.
            LiesPruefung(null);
            Konflikt();
        }
        else if (Wort("FOREIGN"))
        {
            Erwarte("KEY");
            ErwarteZeichen("(");
            var von = new List<string>();
            // Local columns are kept as written; Baue verifies that each one exists.
            do { von.Add(Name()); } while (Zeichen(","));
            ErwarteZeichen(")");
            Erwarte("REFERENCES");
            fremd.Add(LiesFremdschluessel(von));
        }
        else
            throw Unerwartet();
    }

    /// <summary>
    /// Each key part is a plain column name with an optional COLLATE and ASC or DESC; AUTOINCREMENT
    /// is skipped here as well, and expressions are not accepted.
    /// </summary>
    private List<(string Name, string? Kollation, bool Absteigend)> LiesSchluesselteile()
    {
        ErwarteZeichen("(");
        var teile = new List<(string, string?, bool)>();
        do
        {
            var name = Name();
            string? kollation = null;
            if (Wort("COLLATE")) kollation = Name();
            var absteigend = Wort("DESC");
            if (!absteigend) Wort("ASC");
            Wort("AUTOINCREMENT");
            teile.Add((name, kollation, absteigend));
        } while (Zeichen(","));
        ErwarteZeichen(")");
        return teile;
    }

    private Rohfremd LiesFremdschluessel(List<string> von)
    {
        var f = new Rohfremd { Ziel = Name(), Von = von };
        if (Zeichen("("))
        {
            f.Nach = [];
            do { f.Nach.Add(Name()); } while (Zeichen(","));
            ErwarteZeichen(")");
        }
        // The clauses after the target may come in any order and may repeat, and a later ON DELETE
        // or ON UPDATE overwrites an earlier one. The loop stops at the first token that starts
        // none of them and leaves that token to the caller.
        while (!AmEnde)
        {
            if (Wort("ON"))
            {
                var bei = Wort("DELETE");
                if (!bei) Erwarte("UPDATE");
                string aktion;
                if (Wort("SET")) aktion = Wort("NULL") ? "SET NULL" :
                    Wort("DEFAULT") ? "SET DEFAULT" : throw Unerwartet();
                else if (Wort("CASCADE")) aktion = "CASCADE";
                else if (Wort("RESTRICT")) aktion = "RESTRICT";
                else if (Wort("NO")) { Erwarte("ACTION"); aktion = "NO ACTION"; }
                else throw Unerwartet();
                if (bei) f.BeiLoeschung = aktion; else f.BeiAenderung = aktion;
            }
            else if (Wort("MATCH")) Name();
            else if (Jetzt.Ist("NOT") && _stelle + 1 < _ende && _token[_stelle + 1].Ist("DEFERRABLE"))
            {
                _stelle += 2;
                Aufschub();
            }
            else if (Wort("DEFERRABLE")) Aufschub();
            else break;
        }
        // The count check applies only when target columns were named: FOREIGN KEY (a, b)
        // REFERENCES p(x) fails, while REFERENCES p alone passes.
        if (f.Nach is not null && f.Nach.Count != f.Von.Count)
            throw new Ddlfehler($"der Fremdschlüssel auf „{f.Ziel}“ hat ungleich viele Spalten.");
        return f;
    }

    private void Aufschub()
    {
        // Reads an optional INITIALLY DEFERRED or INITIALLY IMMEDIATE; the mode is not stored.
        if (Wort("INITIALLY") && !Wort("DEFERRED")) Erwarte("IMMEDIATE");
    }

    private bool Konflikt()
    {
        // ON is consumed only together with CONFLICT, so a following foreign-key ON DELETE or ON
        // UPDATE stays untouched. The result is true only for REPLACE; the other four actions give
        // false.
        if (!Jetzt.Ist("ON") || _stelle + 1 >= _ende || !_token[_stelle + 1].Ist("CONFLICT")) return false;
        _stelle += 2;
        var tk = Nimm();
        if (!tk.Ist("ROLLBACK") && !tk.Ist("ABORT") && !tk.Ist("FAIL")
            && !tk.Ist("IGNORE") && !tk.Ist("REPLACE"))
            throw new Ddlfehler($"unbekannte Konfliktbehandlung {Lexer.Zeige(tk)}.");
        return tk.Ist("REPLACE");
    }

    private (string, List<Modulargument>) LiesVirtuell()
    {
        Erwarte("CREATE");
        Erwarte("VIRTUAL");
        Erwarte("TABLE");
        WennNichtVorhanden();
        QualifizierterName();
        Erwarte("USING");
        var modul = Name();
        var argumente = new List<Modulargument>();
        // Arguments are split at commas on nesting depth zero, and each keeps its source text and
        // its token sublist. For "USING m(x, f(1,2))" the arguments are "x" and "f(1,2)". Empty
        // pieces, as in "m(a,,b)", are dropped.
        if (Jetzt.IstZeichen("("))
        {
            var ende = Klammerende(_stelle);
            for (int i = _stelle + 1; i < ende; i++)
            {
                var von = i;
                var tiefe = 0;
                while (i < ende && (tiefe != 0 || !_token[i].IstZeichen(","))) { tiefe += _token[i].IstZeichen("(") ? 1 : _token[i].IstZeichen(")") ? -1 : 0; i++; }
                if (i > von) argumente.Add(new Modulargument(_sql[_token[von].Start.._token[i - 1].Ende], _token.GetRange(von, i - von)));
            }
            _stelle = ende + 1;
        }
        ErwarteEnde();
        return (modul, argumente);
    }

    // ------------------------------------------------------- Index, Sicht, Trigger

    private Indexroh LiesIndex()
    {
        Erwarte("CREATE");
        var eindeutig = Wort("UNIQUE");
        Erwarte("INDEX");
        WennNichtVorhanden();
        QualifizierterName();
        Erwarte("ON");
        // The table name is read unqualified, so a dot after it fails at the '(' check.
        var tabelle = Name();
        var auf = ErwarteZeichenStelle("(");
        var zu = Klammerende(auf);

        var teile = new List<Indexteil>();
        // Items are split at top-level commas. Each item first loses a trailing ASC or DESC, then
        // a trailing COLLATE name: "lower(b) COLLATE NOCASE DESC" keeps "lower(b)" with collation
        // NOCASE, descending.
        for (var p = auf + 1; p < zu; p++)
        {
            var von = p;
            var tiefe = 0;
            while (p < zu && (tiefe != 0 || !_token[p].IstZeichen(",")))
            {
                tiefe += _token[p].IstZeichen("(") ? 1 : _token[p].IstZeichen(")") ? -1 : 0;
                p++;
            }
            var bis = p;
            if (bis == von) throw new Ddlfehler("eine Indexspalte ist leer.");
            var absteigend = false;
            if (_token[bis - 1].Ist("DESC") || _token[bis - 1].Ist("ASC")) { absteigend = _token[bis - 1].Ist("DESC"); bis--; }
            string? kollation = null;
            // Requiring three tokens means COLLATE is stripped only when an expression remains
            // before it.
            if (bis - von >= 3 && _token[bis - 2].Ist("COLLATE") && _token[bis - 1].IstName)
            { kollation = _token[bis - 1].Wert; bis -= 2; }
            if (bis == von) throw new Ddlfehler("eine Indexspalte ist leer.");

            // Only a single name token counts as a plain column; otherwise the name is null and
            // only the expression text is kept. The second flag records whether the name was
            // written in double quotes.
            var einfach = bis - von == 1 && _token[von].IstName;
            teile.Add(new Indexteil(einfach ? _token[von].Wert : null,
                einfach && _sql[_token[von].Start] == '"', _sql[_token[von].Start.._token[bis - 1].Ende], kollation, absteigend));
        }
        _stelle = zu + 1;

        string? wo = null;
        // The WHERE clause is kept as source text, from the next token to the last token before
        // the trailing semicolons; an empty clause is a syntax error.
        if (Wort("WHERE"))
        {
            if (AmEnde) throw Unerwartet();
            wo = _sql[_token[_stelle].Start.._token[_ende - 1].Ende];
            _stelle = _ende;
        }
        ErwarteEnde();
        return new Indexroh(eindeutig, tabelle, teile, wo);
    }

    private Sichtdefinition LiesSicht(Schemazeile zeile)
    {
        Erwarte("CREATE");
        var temporaer = Wort("TEMP") || Wort("TEMPORARY");
        Erwarte("VIEW");
        WennNichtVorhanden();
        QualifizierterName();
        // A null list means that no column names were given, which differs from an empty list.
        List<string>? spalten = null;
        if (Zeichen("("))
        {
            spalten = [];
            do { spalten.Add(Name()); } while (Zeichen(","));
            ErwarteZeichen(")");
        }
        Erwarte("AS");
        // A view needs a body after AS. The rest of the text is taken as Auswahl without being
        // parsed.
        if (AmEnde) throw Unerwartet();
        return new Sichtdefinition
        {
            Typ = zeile.Typ, Name = zeile.Name, Tabellenname = zeile.Tabellenname,
            Wurzel = zeile.Wurzel, Sql = zeile.Sql, Stelle = zeile.Stelle,
            Spaltennamen = spalten,
            Auswahl = _sql[_token[_stelle].Start.._token[_ende - 1].Ende]
        };
    }

    private Triggerdefinition LiesTrigger(Schemazeile zeile)
    {
        Erwarte("CREATE");
        var temporaer = Wort("TEMP") || Wort("TEMPORARY");
        Erwarte("TRIGGER");
        WennNichtVorhanden();
        QualifizierterName();
        // The timing defaults to BEFORE when none is written.
        var zeit = "BEFORE";
        if (Wort("BEFORE")) zeit = "BEFORE";
        else if (Wort("AFTER")) zeit = "AFTER";
        else if (Wort("INSTEAD")) { Erwarte("OF"); zeit = "INSTEAD OF"; }
        string ereignis;
        var spalten = new List<string>();
        if (Wort("DELETE")) ereignis = "DELETE";
        else if (Wort("INSERT")) ereignis = "INSERT";
        else if (Wort("UPDATE"))
        {
            ereignis = "UPDATE";
            if (Wort("OF")) do { spalten.Add(Name()); } while (Zeichen(","));
        }
        else throw Unerwartet();
        Erwarte("ON");
        QualifizierterName();
        var hatKoerper = false;
        // The body is not parsed; it only has to contain a BEGIN somewhere after the table name.
        for (int i = _stelle; i < _ende && !hatKoerper; i++) hatKoerper = _token[i].Ist("BEGIN");
        if (!hatKoerper) throw new Ddlfehler("der Trigger hat keinen Körper (BEGIN … END).");
        var trigger = new Triggerdefinition
        {
            Typ = zeile.Typ, Name = zeile.Name, Tabellenname = zeile.Tabellenname,
            Wurzel = zeile.Wurzel, Sql = zeile.Sql, Stelle = zeile.Stelle, Zeit = zeit, Ereignis = ereignis
        };
        trigger.Spalten.AddRange(spalten);
        return trigger;
    }

    // ------------------------------------------------------------- Aufbau

    private Tabellendefinition Baue(Schemazeile zeile, List<Rohspalte> roh, List<Rohbedingung> bedingungen,
        List<Rohfremd> fremd, bool ohneRowid, bool strikt)
    {
        var t = new Tabellendefinition
        {
            Typ = zeile.Typ, Name = zeile.Name, Tabellenname = zeile.Tabellenname,
            Wurzel = zeile.Wurzel, Sql = zeile.Sql, Stelle = zeile.Stelle,
            OhneRowid = ohneRowid, Strikt = strikt
        };
        // Maps each column name to its position in declaration order; key and foreign-key columns
        // are resolved through Cid, which throws on an unknown name.
        var cids = new Dictionary<string, int>(Namen.Vergleicher);
        foreach (var s in roh)
        {
            // STRICT tables derive the affinity through AusStrikt, all others through Aus, both
            // from the declared type text.
            Affinitaetsart aff = strikt ? Affinitaet.AusStrikt(s.Typ) : Affinitaet.Aus(s.Typ);
            var v = Wert.Null;
            string? fehler = null;
            // Nur einfache Konstanten werden als Vorgabe gelesen; sonst bleibt
            // ein Vorgabefehler stehen.
            if (s.Vorgabetext is not null)
            {
                // A generated column with a default throws. A non-constant default only records
                // text in Vorgabefehler and leaves Vorgabe as Null, and MitAffinitaet can also
                // report through fehler.
                if (s.Berechnung != Berechnung.Keine)
                    throw new Ddlfehler($"die berechnete Spalte „{s.Name}“ hat eine Vorgabe.");
                var werte = Vorgabewert.Werte(_token, s.VorgabeVon, s.VorgabeBis);
                if (werte is { } k) v = Vorgabewert.MitAffinitaet(k, aff, out fehler);
                else fehler = "die Vorgabe „" + s.Vorgabetext
                    + "“ ist keine einfache Konstante; Ausdrücke werden in Stufe 1 noch nicht ausgewertet";
            }
            cids[s.Name] = t.Spalten.Count;
            // Virtual generated columns get Versteckt 2, stored ones get 3, and ordinary columns
            // get 0; a missing collation becomes BINARY.
            t.Spalten.Add(new Spalte
            {
                Name = s.Name, Typ = s.Typ, Affinitaet = aff, NichtNull = s.NichtNull,
                Vorgabetext = s.Vorgabetext, Vorgabe = v, Vorgabefehler = fehler,
                Kollation = s.Kollation ?? "BINARY",
                Versteckt = s.Berechnung switch
                {
                    Berechnung.Virtuell => 2,
                    Berechnung.Gespeichert => 3,
                    _ => 0
                },
                Berechnung = s.Berechnung,
                Ausdruck = s.Ausdruck
            });
        }
        // At least one ordinary column is required, so a table made only of AS (...) columns is
        // rejected.
        if (t.Spalten.TrueForAll(static s => s.Berechnung != Berechnung.Keine))
            throw new Ddlfehler("die Tabelle hat nur berechnete Spalten.");

        Rohbedingung? prim = null;
        // Only one PRIMARY KEY is allowed, whether it is written at column level or at table
        // level.
        foreach (var b in bedingungen)
        {
            if (!b.Primaer) continue;
            if (prim is not null)
                throw new Ddlfehler($"die Tabelle „{zeile.Name}“ hat mehr als einen Primärschlüssel.");
            prim = b;
        }
        if (ohneRowid && prim is null)
            throw new Ddlfehler($"die WITHOUT-ROWID-Tabelle „{zeile.Name}“ hat keinen Primärschlüssel.");

        // Schlüsselspalten in der Reihenfolge der Bedingung; die Feldstellen folgen erst danach
        var pk = new List<int>();
        if (prim is not null)
        {
            foreach (var (name, _, _) in prim.Teile)
            {
                // PkStelle is 1-based in key order, and a column named twice keeps its first
                // place: PRIMARY KEY (b, a, b) gives b=1 and a=2.
                var c = Cid(cids, name);
                if (t.Spalten[c].Berechnung != Berechnung.Keine)
                    throw new Ddlfehler($"die berechnete Spalte „{name}“ ist Teil des Primärschlüssels.");
                if (!pk.Contains(c))
                {
                    pk.Add(c);
                    t.Spalten[c].PkStelle = pk.Count;
                }
            }
            // A rowid alias needs a rowid table, exactly one key column whose declared type is
            // INTEGER (INT does not qualify), and no DESC on a column-level key. "id INTEGER
            // PRIMARY KEY DESC" is therefore no alias, while the table constraint PRIMARY KEY (id
            // DESC) still is.
            if (!ohneRowid && pk.Count == 1 && Namen.Gleich(t.Spalten[pk[0]].Typ, "INTEGER")
                && (!prim.SpaltenPk || !prim.Teile[0].Absteigend))
                t.RowidAlias = pk[0];
            if (ohneRowid) foreach (var c in pk) t.Spalten[c].NichtNull = true;
        }
        // In WITHOUT ROWID tables the key columns take the first record positions, in key order,
        // and virtual columns never get one. With columns a, b, c (virtual), d and PRIMARY KEY
        // (b), the result is b=0, a=1, d=2; a rowid table gives a=0, b=1, d=2.
        var datensatzstellen = 0;
        if (ohneRowid) foreach (var c in pk) t.Spalten[c].Datensatzstelle = datensatzstellen++;
        foreach (var s in t.Spalten)
            if (s.Berechnung != Berechnung.Virtuell && !(ohneRowid && s.PkStelle > 0))
                s.Datensatzstelle = datensatzstellen++;

        // Gleiche Schlüssel (Spalten und Kollation) kommen nur einmal vor; ein
        // Primärschlüssel ersetzt einen gleichen, früher genannten.
        var gesehenBedingung = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var b in bedingungen)
        {
            // A key that became the rowid alias is not stored as a separate constraint.
            if (b.Primaer && t.RowidAlias >= 0) continue;
            var im = new Schluesselbedingung { Primaer = b.Primaer, Ersetzen = b.Ersetzen };
            foreach (var (spalte, kollation, absteigend) in b.Teile)
            {
                var c = Cid(cids, spalte);
                // A part without its own collation takes the column's collation, so "UNIQUE(a)"
                // and "UNIQUE(a COLLATE BINARY)" produce the same Schluessel.
                im.Teile.Add(new Schluesselteil(c, kollation ?? t.Spalten[c].Kollation, absteigend));
            }
            var schluessel = Schluessel(im);
            // The duplicate test ignores sort order and the REPLACE flag. The replacing primary
            // key takes the earlier entry's position.
            if (!gesehenBedingung.TryGetValue(schluessel, out var stelle))
            {
                gesehenBedingung[schluessel] = t.Bedingungen.Count;
                t.Bedingungen.Add(im);
            }
            else if (im.Primaer)
                t.Bedingungen[stelle] = im;
        }

        // Die Fremdschlüssel werden in umgekehrter Folge übernommen.
        for (var i = fremd.Count - 1; i >= 0; i--)
        {
            var f = fremd[i];
            var fs = new Fremdschluessel { Zieltabelle = f.Ziel, Nach = f.Nach, BeiAenderung = f.BeiAenderung, BeiLoeschung = f.BeiLoeschung };
            // Cid only verifies that each local column exists; the names themselves are stored,
            // and the target table and its columns are not checked.
            foreach (var n in f.Von) { Cid(cids, n); fs.Von.Add(n); }
            t.Fremdschluessel.Add(fs);
        }
        return t;
    }

    private static List<(string, string?, bool)> Einzeln(string spalte, bool desc) => [(spalte, null, desc)];

    /// <summary>
    /// Builds the duplicate key from the column position and the collation of each part, with ASCII
    /// lower case raised to upper case: the parts (0, "nocase") and (2, "BINARY") give
    /// "0/NOCASE/2/BINARY/".
    /// </summary>
    private static string Schluessel(Schluesselbedingung b)
    {
        var sb = new StringBuilder();
        foreach (var t in b.Teile)
        {
            sb.Append(t.Cid.ToString(CultureInfo.InvariantCulture)).Append('/');
            foreach (var ch in t.Kollation) sb.Append(ch >= 'a' && ch <= 'z' ? (char)(ch - 32) : ch);
            sb.Append('/');
        }
        return sb.ToString();
    }

    private static int Cid(Dictionary<string, int> cids, string spalte)
        => cids.TryGetValue(spalte, out var c) ? c : throw new Ddlfehler($"die Spalte „{spalte}“ gibt es nicht.");

    // ------------------------------------------------------------- Token-Helfer

    private bool IstTabellenbedingung()
        => Jetzt.Art == Tokenart.Wort && Tabellenbedingungen.Contains(Jetzt.Wert);

    /// <summary>
    /// Skips an optional IF NOT EXISTS; once IF is seen, both following words are mandatory.
    /// </summary>
    private void WennNichtVorhanden()
    {
        if (Jetzt.Ist("IF")) { _stelle++; Erwarte("NOT"); Erwarte("EXISTS"); }
    }

    /// <summary>
    /// Reads name or schema.name and returns the part after the dot.
    /// </summary>
    private string QualifizierterName()
    {
        var nimm = Name();
        if (Zeichen(".")) nimm = Name();
        return nimm;
    }

    private string Name()
    {
        var tk = Jetzt;
        if (AmEnde || !tk.IstName) throw Unerwartet();
        _stelle++;
        return tk.Wert;
    }

    private Token Nimm() => AmEnde ? throw Unerwartet() : _token[_stelle++];

    /// <summary>
    /// Wort and Zeichen are the optional forms: on a mismatch they return false and leave the
    /// cursor alone, so alternatives can be tried in turn. Erwarte and ErwarteZeichen are the
    /// mandatory forms.
    /// </summary>
    private bool Wort(string wort)
    {
        if (AmEnde || !Jetzt.Ist(wort)) return false;
        _stelle++;
        return true;
    }

    private void Erwarte(string wort) { if (!Wort(wort)) throw Unerwartet(wort); }

    private bool Zeichen(string zeichen)
    {
        if (AmEnde || !Jetzt.IstZeichen(zeichen)) return false;
        _stelle++;
        return true;
    }

    private void ErwarteZeichen(string zeichen) { if (!Zeichen(zeichen)) throw Unerwartet(zeichen); }

    /// <summary>
    /// Stores the inner text of CHECK(...) with the pending constraint name and the column (null at
    /// table level), then clears that name.
    /// </summary>
    private void LiesPruefung(string? spalte)
    {
        var auf = ErwarteZeichenStelle("(");
        var zu = Klammerende(auf);
        _pruefungen.Add(new Pruefbedingung(_bedingungsname, Innen(auf, zu), spalte));
        _bedingungsname = null;
        _stelle = zu + 1;
    }

    /// <summary>
    /// Returns the index of the expected token before consuming it, so the caller can pass it to
    /// Klammerende.
    /// </summary>
    private int ErwarteZeichenStelle(string zeichen)
    {
        var stelle = _stelle;
        ErwarteZeichen(zeichen);
        return stelle;
    }

    private void ErwarteEnde() { if (!AmEnde) throw Unerwartet(); }

    /// <summary>
    /// From the index of a '(', counts the depth and returns the index of the matching ')'; the
    /// search ends at _ende.
    /// </summary>
    private int Klammerende(int auf)
    {
        var tiefe = 0;
        for (int i = auf; i < _ende; i++)
        {
            if (_token[i].IstZeichen("(")) tiefe++;
            else if (_token[i].IstZeichen(")") && --tiefe == 0) return i;
        }
        throw new Ddlfehler("eine Klammer wird nicht geschlossen.");
    }

    /// <summary>
    /// Source text strictly between two parenthesis tokens, including inner whitespace; "()" gives
    /// an empty string.
    /// </summary>
    private string Innen(int auf, int zu) => zu == auf + 1 ? "" : _sql[_token[auf + 1].Start.._token[zu - 1].Ende];

    /// <summary>
    /// Only builds the exception, so callers write "throw Unerwartet()". The position reads "am
    /// Ende" past the last token; otherwise it shows the current token.
    /// </summary>
    private Ddlfehler Unerwartet(string? erwartet = null)
    {
        var wo = AmEnde ? "am Ende" : "bei " + Lexer.Zeige(Jetzt);
        return erwartet is null ? new Ddlfehler($"Syntaxfehler {wo}.") : new Ddlfehler($"Syntaxfehler {wo}, erwartet „{erwartet}“.");
    }

    /// <summary>
    /// Column data as read, before Baue resolves affinity and default; VorgabeVon and VorgabeBis
    /// are token indices with an exclusive end.
    /// </summary>
    private sealed class Rohspalte
    {
        internal required string Name { get; init; }
        internal string Typ { get; set; } = string.Empty;
        internal bool NichtNull { get; set; }
        internal string? Kollation { get; set; }
        internal string? Vorgabetext { get; set; }
        internal int VorgabeVon { get; set; }
        internal int VorgabeBis { get; set; }
        internal Berechnung Berechnung { get; set; }
        internal string? Ausdruck { get; set; }
    }

    // Die Schlüsselbedingung in der Rohfassung, bevor die Spaltennamen zu
    // ihren Stellen aufgelöst sind
    private sealed record Rohbedingung(bool Primaer, List<(string Spalte, string? Kollation, bool Absteigend)> Teile,
        bool Ersetzen, bool SpaltenPk);

    // Der Fremdschlüssel in seiner Rohfassung, bevor die Spaltennamen und die
    // Zieltabelle aufgelöst sind. Nach = null heißt: keine Zielspalten genannt.
    private sealed class Rohfremd
    {
        internal string Ziel { get; set; } = string.Empty;
        internal List<string> Von { get; set; } = [];
        internal List<string>? Nach { get; set; }
        /// <summary>
        /// Both actions stay NO ACTION unless an ON clause sets them.
        /// </summary>
        internal string BeiAenderung { get; set; } = "NO ACTION";
        internal string BeiLoeschung { get; set; } = "NO ACTION";
    }
}
