using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Wellavik.Data.Sqlite.Schema;

namespace Wellavik.Data.Sqlite.Sql;

// Rekursiver Abstiegsparser. Was er nicht erkennt, wird abgewiesen – er
// rät sich nicht hindurch.
internal sealed class Parser
{
    /// <summary>
    /// Upper bound on result columns in one SELECT list; LiesAuswahl throws once the count exceeds
    /// it, so 2000 columns pass and the 2001st fails.
    /// </summary>
    internal const int HoechstSpalten = 2000;
    /// <summary>
    /// Upper bound on FROM sources; LiesQuellen throws when the 65th source is added.
    /// </summary>
    internal const int HoechstTabellen = 64;
    /// <summary>
    /// Largest accepted parameter number, both for explicit ?NNN and for numbers handed out to a
    /// bare ? or a named parameter.
    /// </summary>
    internal const int HoechstParameter = 32766;
    /// <summary>
    /// Cap on the number of Ausdruck calls active at once, checked together with the runtime stack
    /// probe in Ausdruck.
    /// </summary>
    internal const int HoechstRekursion = 50000;

    /// <summary>
    /// Kept beside the tokens because display names, error excerpts and the double-quote test in
    /// Name read the original characters by token offsets.
    /// </summary>
    private readonly string _sql;
    /// <summary>
    /// The whole token list, produced up front; every read goes through the index _stelle into it.
    /// </summary>
    private readonly List<Token> _token;
    /// <summary>
    /// Maps each parameter's source text to its assigned number, so a repeated named parameter gets
    /// the same number each time.
    /// </summary>
    private readonly Dictionary<string, int> _parameter = new(StringComparer.Ordinal);
    /// <summary>
    /// Cursor into _token shared by every reader method; a method returns with it on the first
    /// token it did not consume.
    /// </summary>
    private int _stelle;
    /// <summary>
    /// Highest parameter number seen so far; a bare ? takes the next number above it.
    /// </summary>
    private int _hoechsterParameter;
    /// <summary>
    /// Current count of active Ausdruck calls, raised on entry and lowered in finally.
    /// </summary>
    private int _tiefe;

    internal Parser(string sql)
    {
        _sql = sql;
        // The text is lexed completely before any parsing; tokens of kind Fehler stay in the list
        // and become exceptions only when Pruefe reaches them.
        _token = Lexer.Zerlege(sql);
    }

    internal int Tokenanzahl => _token.Count;
    internal int HoechsterParameter => _hoechsterParameter;
    /// <summary>
    /// Keyed by the parameter text; explicit ?NNN forms are recorded here too, but a bare ? never
    /// is.
    /// </summary>
    internal IReadOnlyDictionary<string, int> BenannteParameter => _parameter;

    internal bool Ende
    {
        // A getter with a side effect: it advances _stelle past any run of semicolons, so
        // consulting it between statements is what consumes the separators that NaechsteAnweisung
        // itself would reject.
        get
        {
            while (_stelle < _token.Count && _token[_stelle].IstZeichen(";")) _stelle++;
            return _stelle >= _token.Count;
        }
    }

    /// <summary>
    /// Null once the cursor has passed the last token; readers turn that into Unvollstaendig.
    /// </summary>
    private Token? Aktuell => _stelle < _token.Count ? _token[_stelle] : null;

    // Wo das aktuelle Token beginnt.
    private int Stelle => _stelle < _token.Count ? _token[_stelle].Start : _sql.Length;

    /// <summary>
    /// Reads one statement starting at the cursor and leaves the cursor on the terminating
    /// semicolon or at the end of input. Dispatch is by the first word; a leading semicolon is not
    /// a word and is reported as a syntax error, so separators must already have been skipped.
    /// </summary>
    internal Anweisung NaechsteAnweisung()
    {
        var anfang = Stelle;
        var erstes = Aktuell ?? throw Unvollstaendig();
        // Pruefe raises the unknown-character error before the token's kind is looked at.
        erstes = Pruefe(erstes);

        if (erstes.Art != Tokenart.Wort)
            throw Syntaxfehler(erstes);

        Anweisung a;
        if (erstes.Ist("SELECT")) a = LiesAuswahl();
        else if (Schreibverben.Contains(erstes.Wert))
        {
            // Write and schema statements are not analysed; only their upper-cased verb is kept
            // and their tokens are passed over.
            a = new Schreibanweisung { Verb = erstes.Wert.ToUpperInvariant() };
            // Only CREATE can open a trigger body, so the trigger check is requested just for that
            // verb.
            UeberspringeAnweisung(istTrigger: erstes.Ist("CREATE"));
        }
        else if (erstes.Ist("VACUUM")) a = LiesVacuum();
        else if (erstes.Ist("WITH"))
            a = LiesWith();
        else if (erstes.Ist("PRAGMA")) a = LiesPragma();
        else if (erstes.Ist("BEGIN") || erstes.Ist("COMMIT") || erstes.Ist("END") ||
                 erstes.Ist("ROLLBACK") || erstes.Ist("SAVEPOINT") || erstes.Ist("RELEASE"))
            a = LiesTransaktion();
        else if (erstes.Ist("EXPLAIN"))
        {
            _stelle++;
            // Only EXPLAIN QUERY PLAN SELECT is accepted; the cursor is already past EXPLAIN, so
            // QUERY is tested at the next token.
            if (!IstWort("QUERY")) throw NichtUnterstuetzt("EXPLAIN ohne QUERY PLAN", anfang);
            _stelle++; Erwarte("PLAN");
            if (!IstWort("SELECT"))
                throw NichtUnterstuetzt("EXPLAIN QUERY PLAN für andere Anweisungen als SELECT", anfang);
            a = new Planerklaerung { Auswahl = LiesAuswahl() };
        }
        else if (erstes.Ist("ATTACH"))
        {
            _stelle++;
            if (IstWort("DATABASE")) _stelle++;
            // The path is a full expression, so a string literal, a parameter or a concatenation
            // are all accepted before AS.
            var pfad = LiesAusdruck(); Erwarte("AS"); var name = LiesName("einen Namen");
            a = new Anhaengen { Pfad = pfad, Name = name };
        }
        else if (erstes.Ist("DETACH"))
        {
            _stelle++;
            if (IstWort("DATABASE")) _stelle++;
            var name = LiesName("einen Namen");
            a = new Loesen { Name = name };
        }
        // VALUES als Anfang einer Anweisung wird abgewiesen.
        else if (erstes.Ist("VALUES")) throw NichtUnterstuetzt("VALUES", anfang);
        else throw Syntaxfehler(erstes);

        // UNION/EXCEPT/INTERSECT nach einer vollständigen Anweisung sind ein
        // bekanntes Limit: eine gemeldete Grenze, kein Syntaxfehler.
        if (_stelle < _token.Count && !_token[_stelle].IstZeichen(";"))
        {
            // Any token other than a semicolon left after a complete statement is an error; the
            // compound-select words get the unsupported message, everything else a syntax error.
            var rest = Pruefe(_token[_stelle]);
            if (rest.Ist("UNION") || rest.Ist("EXCEPT") || rest.Ist("INTERSECT"))
                throw NichtUnterstuetzt("UNION, INTERSECT und EXCEPT", rest.Start);
            throw Syntaxfehler(rest);
        }
        // Start is the offset of the first token and Ende the offset where the next token begins,
        // or the text length, so the span includes whitespace before the terminator. This
        // overwrites the Start that LiesVacuum sets.
        a.Start = anfang;
        a.Ende = Stelle;
        return a;
    }

    /// <summary>
    /// Entry point with minimum level 0, so every operator including OR is accepted.
    /// </summary>
    internal Ausdruck LiesAusdruck() => Ausdruck(0);

    // ---------------------------------------------------------------
    // SELECT
    // ---------------------------------------------------------------

    private Auswahl LiesAuswahl()
    {
        // Reads SELECT [DISTINCT|ALL] columns, then FROM, WHERE, GROUP BY, HAVING, ORDER BY and
        // LIMIT in that fixed order. Each clause is optional; a clause written out of order is
        // left unread and is then rejected by the trailing-token check in NaechsteAnweisung.
        Erwarte("SELECT");
        var distinct = false;
        if (IstWort("DISTINCT")) { distinct = true; _stelle++; }
        else if (IstWort("ALL")) _stelle++;

        var a = new Auswahl { Distinct = distinct };
        do
        {
            a.Spalten.Add(LiesErgebnisspalte());
            if (a.Spalten.Count > HoechstSpalten)
                throw new SqliteException("Zu viele Spalten in der Ergebnisliste.", Sqlitecode.Error, null, Stelle + 1);
        } while (NimmZeichen(","));

        if (IstWort("FROM")) { _stelle++; LiesQuellen(a); }
        if (IstWort("WHERE")) { _stelle++; a.Wo = Ausdruck(0); }
        if (IstWort("GROUP"))
        {
            _stelle++;
            Erwarte("BY");
            do a.Gruppe.Add(Ausdruck(0)); while (NimmZeichen(","));
        }
        if (IstWort("HAVING")) { _stelle++; a.Habend = Ausdruck(0); }
        // WINDOW is tested between HAVING and ORDER BY, where that clause would stand.
        if (IstWort("WINDOW"))
            throw NichtUnterstuetzt("Fensterfunktionen", Stelle);
        if (IstWort("ORDER"))
        {
            _stelle++;
            Erwarte("BY");
            do
            {
                var e = Ausdruck(0);
                var absteigend = false;
                if (IstWort("ASC")) _stelle++;
                else if (IstWort("DESC")) { absteigend = true; _stelle++; }
                // Null means no NULLS clause was written, which is kept apart from an explicit
                // FIRST or LAST.
                bool? nullZuerst = null;
                if (IstWort("NULLS"))
                {
                    _stelle++;
                    if (IstWort("FIRST")) nullZuerst = true;
                    else if (IstWort("LAST")) nullZuerst = false;
                    else throw Erwartet("FIRST oder LAST");
                    _stelle++;
                }
                a.Ordnung.Add(new Sortierung { Ausdruck = e, Absteigend = absteigend, NullZuerst = nullZuerst });
            } while (NimmZeichen(","));
        }
        if (IstWort("LIMIT"))
        {
            _stelle++;
            // The role of the first expression depends on what follows it, so it is parsed before
            // the decision.
            var erster = Ausdruck(0);
            if (IstWort("OFFSET"))
            {
                _stelle++;
                a.Limit = erster;
                a.Versatz = Ausdruck(0);
            }
            else if (NimmZeichen(","))
            {
                // LIMIT versatz, anzahl
                a.Versatz = erster;
                // Example: LIMIT 5, 10 gives Versatz 5 and Limit 10, the same as LIMIT 10 OFFSET
                // 5.
                a.Limit = Ausdruck(0);
            }
            else
                a.Limit = erster;
        }
        return a;
    }

    /// <summary>
    /// Reads one result column: a bare *, a table.* form, or an expression with an optional alias;
    /// Start of every form is the offset of its first token.
    /// </summary>
    private Ergebnisspalte LiesErgebnisspalte()
    {
        var anfang = Stelle;
        if (NimmZeichen("*"))
            return new Ergebnisspalte { Stern = true, Name = "*", Start = anfang };
        // Three-token lookahead for name . * without consuming anything; a reserved word in front
        // falls through to the expression path instead.
        if (_stelle + 2 < _token.Count && _token[_stelle].IstName && _token[_stelle + 1].IstZeichen(".") &&
            _token[_stelle + 2].IstZeichen("*") && !IstReserviertesWort(_token[_stelle]))
        {
            var t = _token[_stelle].Wert;
            _stelle += 3;
            return new Ergebnisspalte { Stern = true, SternTabelle = t, Name = t + ".*", Start = anfang };
        }
        var ausdruck = Ausdruck(0);
        string? alias = null;
        if (IstWort("AS")) { _stelle++; alias = LiesName("einen Namen nach AS"); }
        else if (Aktuell is Token t && IstAlias(t)) { alias = t.Wert; _stelle++; }
        // Der Anzeigename ist der Quelltext, genau so, wie er geschrieben
        // wurde.
        var name = alias ?? Spanne(ausdruck.Start, alias is null ? Stelle : ausdruck.Ende);
        return new Ergebnisspalte { Ausdruck = ausdruck, Alias = alias, Name = name, Start = anfang };
    }

    /// <summary>
    /// Moves bis back while the preceding character passes Umwandlung.IstLeer, never below von,
    /// then cuts the text; characters outside ASCII are tested as the value 128 rather than their
    /// own code.
    /// </summary>
    private string Spanne(int von, int bis)
    {
        while (bis > von && Umwandlung.IstLeer(_sql[bis - 1] < 128 ? (byte)_sql[bis - 1] : (byte)128)) bis--;
        return _sql[von..bis];
    }

    // Was nach einem Ausdruck ohne AS noch als Alias gilt.
    private static bool IstAlias(Token t)
    {
        // Quoted identifiers and string literals always count as an alias; a bare word counts
        // unless it is reserved, a join keyword or a pattern operator, so FROM a LEFT JOIN b does
        // not take LEFT as the alias of a.
        if (t.Art is Tokenart.Bezeichner or Tokenart.Zeichenkette) return true;
        return t.Art == Tokenart.Wort &&
               !Reserviert.Contains(t.Wert) && !Verknuepfungswoerter.Contains(t.Wert) &&
               !t.Ist("LIKE") && !t.Ist("GLOB") && !t.Ist("MATCH") && !t.Ist("REGEXP");
    }

    /// <summary>
    /// Reads a list of sources separated by commas or joins into a.Quellen. The join kind stored on
    /// each source is the separator before it, starting with Innen; example: FROM a, b LEFT JOIN c
    /// gives Innen, Innen, Links.
    /// </summary>
    private void LiesQuellen(Auswahl a)
    {
        var art = Verknuepfungsart.Innen;
        while (true)
        {
            var anfang = Stelle;
            if (NimmZeichen("("))
                throw NichtUnterstuetzt("Unterabfragen und geklammerte Verknüpfungen in FROM", anfang);
            var name = LiesName("einen Tabellennamen");
            string? schema = null;
            // A dot after the first name turns that name into the schema, as in main.t.
            if (NimmZeichen(".")) { schema = name; name = LiesName("einen Tabellennamen"); }
            List<Ausdruck>? argumente = null;
            // Parentheses right after the name hold table-valued function arguments; empty
            // parentheses give an empty list, no parentheses leave it null.
            if (NimmZeichen("("))
            {
                // Argumente einer Tabellenwertfunktion.
                argumente = [];
                if (!NimmZeichen(")"))
                {
                    do argumente.Add(Ausdruck(0)); while (NimmZeichen(","));
                    ErwarteZeichen(")");
                }
            }
            string? alias = null;
            if (IstWort("AS")) { _stelle++; alias = LiesName("einen Namen nach AS"); }
            else if (Aktuell is Token t && IstAlias(t) && !IstWort("INDEXED") && !IstWort("NOT")) { alias = t.Wert; _stelle++; }
            string? indiziert = null;
            // Indiziert is null without an index clause, the index name for INDEXED BY, and an
            // empty string for NOT INDEXED.
            if (IstWort("INDEXED")) { _stelle++; Erwarte("BY"); indiziert = LiesName("einen Indexnamen"); }
            else if (IstWort("NOT") && _stelle + 1 < _token.Count && _token[_stelle + 1].Ist("INDEXED"))
                (_stelle, indiziert) = (_stelle + 2, "");
            Ausdruck? bedingung = null;
            List<string>? spalten = null;
            // ON is tried first and USING only without it, so at most one of bedingung and spalten
            // is set.
            if (IstWort("ON")) { _stelle++; bedingung = Ausdruck(0); }
            else if (IstWort("USING"))
            {
                _stelle++; ErwarteZeichen("(");
                spalten = [];
                do spalten.Add(LiesName("einen Spaltennamen")); while (NimmZeichen(","));
                ErwarteZeichen(")");
            }
            a.Quellen.Add(new Quellelement
            {
                Schema = schema, Name = name, Alias = alias, Argumente = argumente, Art = art,
                Bedingung = bedingung, Using = spalten, Indiziert = indiziert, Start = anfang
            });
            if (a.Quellen.Count > HoechstTabellen)
                throw new SqliteException($"Höchstens {HoechstTabellen} Tabellen in einer Verknüpfung.",
                    Sqlitecode.Error, null, anfang + 1);
            // A comma resets the kind to Innen; each join keyword sets the kind for the next
            // source and loops; any other token ends the list without being consumed.
            if (NimmZeichen(",")) { art = Verknuepfungsart.Innen; continue; }
            var beiNamen = Stelle;
            if (IstWort("NATURAL")) throw NichtUnterstuetzt("NATURAL JOIN", beiNamen);
            if (IstWort("RIGHT") || IstWort("FULL")) throw NichtUnterstuetzt("RIGHT und FULL JOIN", beiNamen);
            // LEFT and LEFT OUTER both give Links and must be followed by JOIN.
            if (IstWort("LEFT")) { _stelle++; if (IstWort("OUTER")) _stelle++; Erwarte("JOIN"); art = Verknuepfungsart.Links; continue; }
            if (IstWort("INNER") || IstWort("CROSS")) { _stelle++; Erwarte("JOIN"); art = Verknuepfungsart.Innen; continue; }
            if (IstWort("JOIN")) { _stelle++; art = Verknuepfungsart.Innen; continue; }
            break;
        }
    }

    private Pragmaanweisung LiesPragma()
    {
        Erwarte("PRAGMA");
        var name = LiesName("den Namen eines PRAGMAs");
        string? schema = null;
        if (NimmZeichen(".")) { schema = name; name = LiesName("den Namen eines PRAGMAs"); }
        string? wert = null;
        var zuweisung = false;
        if (NimmZeichen("=")) { zuweisung = true; wert = LiesPragmawert(); }
        else if (NimmZeichen("("))
        {
            // table_info(tabelle)
            wert = LiesPragmawert(); ErwarteZeichen(")");
        }
        return new Pragmaanweisung { Schema = schema, Name = name, Argument = wert, Zuweisung = zuweisung };
    }

    /// <summary>
    /// Accepts one optional sign followed by exactly one word, identifier, string, integer or real
    /// token, and returns the sign glued to the token text.
    /// </summary>
    private string LiesPragmawert()
    {
        var vorzeichen = NimmZeichen("-") ? "-" : NimmZeichen("+") ? "+" : "";
        var t = Aktuell ?? throw Unvollstaendig();
        t = Pruefe(t);
        if (t.Art is Tokenart.Wort or Tokenart.Bezeichner or Tokenart.Zeichenkette
            or Tokenart.Ganzzahl or Tokenart.Realzahl)
        {
            _stelle++;
            return vorzeichen + t.Wert;
        }
        throw Syntaxfehler(t);
    }

    /// <summary>
    /// The cursor is on the keyword when this runs; it is consumed first and then chooses the form.
    /// After BEGIN, a DEFERRED, IMMEDIATE or EXCLUSIVE word and TRANSACTION with an optional name
    /// are consumed.
    /// </summary>
    private Transaktionsanweisung LiesTransaktion()
    {
        var wort = _token[_stelle++];
        if (wort.Ist("BEGIN"))
        {
            if (IstWort("DEFERRED") || IstWort("IMMEDIATE") || IstWort("EXCLUSIVE")) _stelle++;
            if (IstWort("TRANSACTION")) { _stelle++; if (Aktuell is Token n && IstAlias(n)) _stelle++; }
            return new Transaktionsanweisung { Art = Transaktionsart.Beginn };
        }
        // END is read the same way as COMMIT.
        if (wort.Ist("COMMIT") || wort.Ist("END"))
        {
            if (IstWort("TRANSACTION")) _stelle++;
            return new Transaktionsanweisung { Art = Transaktionsart.Commit };
        }
        if (wort.Ist("ROLLBACK"))
        {
            if (IstWort("TRANSACTION")) _stelle++;
            // ROLLBACK [TRANSACTION] TO [SAVEPOINT] name targets a savepoint; without TO the whole
            // transaction is rolled back.
            if (IstWort("TO"))
            {
                _stelle++;
                if (IstWort("SAVEPOINT")) _stelle++;
                return new Transaktionsanweisung { Art = Transaktionsart.RollbackZu, Name = LiesName("einen Sicherungspunkt") };
            }
            return new Transaktionsanweisung { Art = Transaktionsart.Rollback };
        }
        if (wort.Ist("SAVEPOINT"))
            return new Transaktionsanweisung { Art = Transaktionsart.Sicherungspunkt, Name = LiesName("einen Sicherungspunkt") };
        // RELEASE [SAVEPOINT] Name
        if (IstWort("SAVEPOINT")) _stelle++;
        // Reached only for RELEASE, the one remaining word NaechsteAnweisung dispatches here.
        return new Transaktionsanweisung { Art = Transaktionsart.Freigabe, Name = LiesName("einen Sicherungspunkt") };
    }

    /// <summary>
    /// VACUUM with INTO becomes a VacuumInto whose target is an expression; without INTO it is
    /// returned like the skipped write statements.
    /// </summary>
    private Anweisung LiesVacuum()
    {
        var anfang = Stelle;
        Erwarte("VACUUM");
        string? schema = null;
        // VACUUM [schema-name] [INTO dateiname]
        if (Aktuell is Token t && t.IstName && !t.Ist("INTO"))
        {
            // Any name other than INTO directly after VACUUM is taken as the schema.
            schema = t.Wert;
            _stelle++;
        }
        if (IstWort("INTO"))
        {
            _stelle++;
            return new VacuumInto { Schema = schema, Ziel = LiesAusdruck() };
        }
        return new Schreibanweisung { Verb = "VACUUM", Start = anfang };
    }

    // ---------------------------------------------------------------
    // WITH vor einer Schreibanweisung
    // ---------------------------------------------------------------
    private Schreibanweisung LiesWith()
    {
        // WITH is only accepted in front of a write statement. The loop walks forward counting
        // parentheses so words inside a CTE body are ignored; the first write verb at depth zero
        // decides the statement, while SELECT, a semicolon or the end of input at depth zero lead
        // to the unsupported error.
        var anfang = Stelle;
        var tiefe = 0;
        while (_stelle < _token.Count)
        {
            var t = _token[_stelle];
            if (t.IstZeichen("(")) tiefe++;
            else if (t.IstZeichen(")")) tiefe--;
            else if (tiefe == 0 && t.IstZeichen(";")) break;
            else if (tiefe == 0 && t.Ist("SELECT")) break;
            else if (tiefe == 0 && t.Art == Tokenart.Wort && Schreibverben.Contains(t.Wert))
            {
                // The rest is skipped from the verb onward; trigger bodies are not looked for
                // after WITH.
                UeberspringeAnweisung(istTrigger: false);
                return new Schreibanweisung { Verb = t.Wert.ToUpperInvariant() };
            }
            _stelle++;
        }
        throw NichtUnterstuetzt("WITH (CTE)", anfang);
    }

    // Überspringt eine Schreibanweisung bis zum Semikolon. CREATE TRIGGER
    // trägt Anweisungen im Rumpf.
    private void UeberspringeAnweisung(bool istTrigger)
    {
        // _stelle still points at CREATE, so the trigger test looks one and two tokens ahead to allow
        // CREATE TEMP TRIGGER and CREATE TEMPORARY TRIGGER.
        var rumpf = false;
        // Depth counts BEGIN and CASE against END only inside a trigger, so a semicolon ends the
        // statement at depth zero or below. Example: CREATE TRIGGER t AFTER INSERT ON x BEGIN
        // UPDATE y SET a = CASE WHEN 1 THEN 2 END; END; rises to 2 at CASE, falls to 1, passes the
        // inner semicolon, falls to 0 at the last END and stops at the final semicolon.
        if (istTrigger)
        {
            var i = _stelle + 1;
            if (i < _token.Count && (_token[i].Ist("TEMP") || _token[i].Ist("TEMPORARY"))) i++;
            rumpf = i < _token.Count && _token[i].Ist("TRIGGER");
        }
        var tiefe = 0;
        while (_stelle < _token.Count)
        {
            var t = _token[_stelle];
            if (rumpf && t.Art == Tokenart.Wort)
            {
                if (t.Ist("BEGIN") || t.Ist("CASE")) tiefe++;
                else if (t.Ist("END")) tiefe--;
            }
            // The semicolon is left unconsumed so the trailing-token check and Ende see it;
            // reaching the end of input without one is also accepted.
            if (t.IstZeichen(";") && tiefe <= 0) return;
            _stelle++;
        }
    }

    // ---------------------------------------------------------------
    // Ausdrücke
    //
    // Die Stufen:
    //   OR 1 < AND 2 < NOT 3 < IS IN LIKE BETWEEN = <> 4 < < <= > >= 5
    //   < ESCAPE 6 < & | << >> 7 < + - 8 < * / % 9 < || -> ->> 10
    //   < COLLATE 11 < ~ - + 12
    //
    // Ein Dreiergleich ist links verschachtelt: „0 < 1 < 2" ergibt
    // „(0 < 1) < 2".
    // ---------------------------------------------------------------

    private Ausdruck Ausdruck(int mindestens)
    {
        // Two limits protect the recursion: the counter catches very deep nesting, and the stack
        // probe catches running low on thread stack first. The reported position is one past the
        // current token's start.
        if (++_tiefe > HoechstRekursion ||
            !RuntimeHelpers.TryEnsureSufficientExecutionStack())
            throw new SqliteException("Der Ausdruck ist zu tief verschachtelt.",
                Sqlitecode.Error, null, Stelle + 1);
        // finally lowers the counter even when parsing throws, keeping _tiefe balanced.
        try { return AusdruckOhneDeckel(mindestens); }
        finally { _tiefe--; }
    }

    /// <summary>
    /// Reads an operand, then keeps folding infix operators whose level is at least mindestens.
    /// Because Infix parses its right side with stufe + 1, equal levels associate to the left: for
    /// 1 - 2 - 3 the right side of the first - is parsed with minimum 9, stops before the second -,
    /// and the result is (1 - 2) - 3.
    /// </summary>
    private Ausdruck AusdruckOhneDeckel(int mindestens)
    {
        var links = Praefix();
        while (true)
        {
            if (Aktuell is not Token t) return links;
            t = Pruefe(t);
            var stufe = Stufe(t);
            // A token that cannot continue an expression, such as a comma, a closing parenthesis
            // or FROM, gets -1 and ends the expression without being consumed.
            if (stufe < 0 || stufe < mindestens) return links;
            links = Infix(links, t, stufe);
        }
    }

    /// <summary>
    /// Returns the binding level of an infix operator token, or -1. NOT's lookahead reads the token
    /// after _stelle, so t must be the token at the cursor.
    /// </summary>
    private int Stufe(Token t)
    {
        if (t.Art == Tokenart.Zeichen)
            return t.Wert switch
            {
                "==" or "!=" or "<>" or "=" => 4,
                "<=" or ">=" or "<" or ">" => 5,
                "<<" or ">>" or "&" or "|" => 7,
                "+" or "-" => 8,
                "%" or "*" or "/" => 9,
                "||" or "->" or "->>" => 10,
                _ => -1,
            };

        if (t.Art != Tokenart.Wort) return -1;
        if (t.Ist("OR")) return 1;
        if (t.Ist("AND")) return 2;
        if (t.Ist("IS") || t.Ist("IN") || t.Ist("LIKE") || t.Ist("GLOB") ||
            t.Ist("MATCH") || t.Ist("REGEXP") || t.Ist("BETWEEN") ||
            t.Ist("ISNULL") || t.Ist("NOTNULL")) return 4;
        if (t.Ist("NOT"))
        {
            // NOT verlangt danach NULL, LIKE, GLOB, IN, BETWEEN, MATCH
            // oder REGEXP, sonst ist das NOT kein Infix-Operator.
            if (_stelle + 1 < _token.Count && _token[_stelle + 1].Art == Tokenart.Wort)
            {
                var folge = _token[_stelle + 1];
                if (folge.Ist("NULL") || folge.Ist("LIKE") || folge.Ist("GLOB") || folge.Ist("IN") ||
                    folge.Ist("BETWEEN") || folge.Ist("MATCH") || folge.Ist("REGEXP"))
                    return 4;
            }
            return -1;
        }
        // COLLATE at 11 binds tighter than every binary operator, so a || b COLLATE nocase applies
        // the collation to b alone.
        if (t.Ist("COLLATE")) return 11;
        return -1;
    }

    /// <summary>
    /// Builds one infix node for operator t at level stufe; the cursor moves past t at once, and
    /// every node's Start is the left operand's start.
    /// </summary>
    private Ausdruck Infix(Ausdruck links, Token t, int stufe)
    {
        var anfang = links.Start;
        _stelle++;

        if (t.Art == Tokenart.Zeichen)
        {
            var art = t.Wert switch
            {
                "==" or "=" => Binaerart.Gleich,
                "!=" or "<>" => Binaerart.Ungleich,
                "<" => Binaerart.Kleiner,
                "<=" => Binaerart.KleinerGleich,
                ">" => Binaerart.Groesser,
                ">=" => Binaerart.GroesserGleich,
                "&" => Binaerart.BitUnd,
                "|" => Binaerart.BitOder,
                "<<" => Binaerart.Links,
                ">>" => Binaerart.Rechts,
                "+" => Binaerart.Plus,
                "-" => Binaerart.Minus,
                "*" => Binaerart.Mal,
                "/" => Binaerart.Durch,
                "%" => Binaerart.Rest,
                "||" => Binaerart.Verkettung,
                // Die Pfeil-Operatoren sind JSON-Operatoren.
                "->" or "->>" => throw NichtUnterstuetzt("die JSON-Operatoren -> und ->>", t.Start),
                _ => throw Syntaxfehler(t),
            };
            // Reading the right side one level higher gives left associativity.
            var rechts = Ausdruck(stufe + 1);
            return Baue(new Binaerausdruck(art, links, rechts), anfang);
        }

        if (t.Ist("OR") || t.Ist("AND"))
        {
            var rechts = Ausdruck(stufe + 1);
            return Baue(new Binaerausdruck(t.Ist("OR") ? Binaerart.Oder : Binaerart.Und, links, rechts), anfang);
        }

        // The collation name may be a word, identifier or string but not a reserved word; only its
        // text is kept.
        if (t.Ist("COLLATE"))
        {
            var name = Aktuell ?? throw Unvollstaendig();
            name = Pruefe(name);
            if (name.Art is not (Tokenart.Wort or Tokenart.Bezeichner or Tokenart.Zeichenkette) ||
                name.Art == Tokenart.Wort && Reserviert.Contains(name.Wert))
                throw Syntaxfehler(name);
            _stelle++;
            return Baue(new Kollationsausdruck(links, name.Wert), anfang);
        }

        if (t.Ist("ISNULL")) return Baue(new Nullausdruck(links, false), anfang);
        if (t.Ist("NOTNULL")) return Baue(new Nullausdruck(links, true), anfang);

        // After NOT the following word replaces t and negiert records the negation for IN,
        // BETWEEN, LIKE and GLOB; NOT NULL returns at once as a not-null test.
        var negiert = false;
        if (t.Ist("NOT"))
        {
            negiert = true;
            t = _token[_stelle++];
            if (t.Ist("NULL")) return Baue(new Nullausdruck(links, true), anfang);
        }

        // IS NOT and IS DISTINCT FROM each flip ungleich, so IS DISTINCT FROM gives NichtIst while
        // IS NOT DISTINCT FROM flips twice and gives Ist.
        if (t.Ist("IS"))
        {
            var ungleich = false;
            if (IstWort("NOT")) { ungleich = true; _stelle++; }
            if (IstWort("DISTINCT")) { _stelle++; Erwarte("FROM"); ungleich = !ungleich; }
            var rechts = Ausdruck(stufe + 1);
            // „x IS TRUE" und „x IS FALSE" sind Wahrheitsprüfungen.
            if (rechts is Namensausdruck n && n.Schema is null && n.Tabelle is null && !n.DoppeltAngefuehrt)
            {
                // Only a bare, unquoted, unqualified TRUE or FALSE counts; a double-quoted TRUE
                // stays a name comparison.
                if (Namen.Gleich(n.Name, "TRUE") || Namen.Gleich(n.Name, "FALSE"))
                    return Baue(new Wahrheitsausdruck(links, Namen.Gleich(n.Name, "TRUE"), ungleich), anfang);
            }
            return Baue(new Binaerausdruck(ungleich ? Binaerart.NichtIst : Binaerart.Ist, links, rechts), anfang);
        }

        // IN accepts only a parenthesized value list, which may be empty; a name after IN gets the
        // table-form message, a subquery the unsupported message, anything else a syntax error.
        if (t.Ist("IN"))
        {
            if (!NimmZeichen("("))
            {
                var neben = Aktuell ?? throw Unvollstaendig();
                neben = Pruefe(neben);
                if (neben.IstName && !IstReserviertesWort(neben))
                    throw NichtUnterstuetzt("IN mit einer Tabelle", neben.Start);
                throw Syntaxfehler(neben);
            }
            var liste = new List<Ausdruck>();
            if (IstWort("SELECT") || IstWort("WITH") || IstWort("VALUES"))
                throw NichtUnterstuetzt("Unterabfragen", Stelle);
            if (!NimmZeichen(")"))
            {
                do liste.Add(Ausdruck(0)); while (NimmZeichen(","));
                ErwarteZeichen(")");
            }
            return Baue(new Inausdruck(links, liste, negiert), anfang);
        }

        // Both bounds are read at level 5, above AND's level 2, so the AND between them is not
        // taken as a logical AND; x BETWEEN 1 AND 2 AND y parses as (x BETWEEN 1 AND 2) AND y.
        if (t.Ist("BETWEEN"))
        {
            var unten = Ausdruck(stufe + 1);
            Erwarte("AND");
            var oben = Ausdruck(stufe + 1);
            return Baue(new Zwischenausdruck(links, unten, oben, negiert), anfang);
        }

        if (t.Ist("LIKE") || t.Ist("GLOB"))
        {
            var glob = t.Ist("GLOB");
            var muster = Ausdruck(stufe + 1);
            Ausdruck? auswurf = null;
            if (IstWort("ESCAPE"))
            {
                // The ESCAPE token is kept so the GLOB error can point at it.
                var anker = _token[_stelle];
                _stelle++;
                // ESCAPE bindet mit der Stufe 6.
                auswurf = Ausdruck(6);
                // GLOB trägt keine ESCAPE-Klausel.
                if (glob)
                    throw new SqliteException("Falsche Zahl von Argumenten für die Funktion GLOB().",
                        Sqlitecode.Error, null, anker.Start + 1);
            }
            return Baue(new Likeausdruck(links, muster, auswurf, negiert, glob), anfang);
        }

        if (t.Ist("MATCH") || t.Ist("REGEXP"))
        {
            // The operand is parsed before the unsupported error, so a syntax error inside it is
            // reported first.
            Ausdruck(stufe + 1);
            throw NichtUnterstuetzt(t.Wert.ToUpperInvariant(), t.Start);
        }

        throw Syntaxfehler(t);
    }

    /// <summary>
    /// Reads one operand: a literal, parameter, name, call, parenthesized expression, unary
    /// operator, CASE or CAST. Each literal consumes exactly one token and gets its span through
    /// Baue.
    /// </summary>
    private Ausdruck Praefix()
    {
        var t = Aktuell ?? throw Unvollstaendig();
        t = Pruefe(t);
        var anfang = t.Start;

        switch (t.Art)
        {
            case Tokenart.Ganzzahl:
                _stelle++;
                return Baue(Ganzzahl(t), anfang);
            case Tokenart.Realzahl:
                _stelle++;
                // Real literals are converted from their ASCII text after Lexer.OhneTrenner, the
                // same conversion Ganzzahl uses for integers too large for a long.
                return Baue(new Literal(Wert.Real(Umwandlung.RealAusText(Encoding.ASCII.GetBytes(Lexer.OhneTrenner(t.Wert))))), anfang);
            case Tokenart.Zeichenkette:
                _stelle++;
                return Baue(new Literal(Wert.Text(t.Wert)), anfang);
            case Tokenart.Blob:
                _stelle++;
                // The token value is decoded with Convert.FromHexString, which throws
                // FormatException rather than SqliteException for an odd length or a non-hex
                // character.
                return Baue(new Literal(Wert.Blob(Convert.FromHexString(t.Wert))), anfang);
            case Tokenart.Variable:
                _stelle++;
                return Baue(Parameter(t), anfang);
            case Tokenart.Bezeichner:
                return Name();
            case Tokenart.Zeichen:
                // A parenthesized expression returns the inner node itself with its span widened
                // over both parentheses; a comma after the first element means a row value and is
                // rejected.
                if (t.Wert == "(")
                {
                    _stelle++;
                    if (IstWort("SELECT") || IstWort("WITH") || IstWort("VALUES"))
                        throw NichtUnterstuetzt("Unterabfragen", Stelle);
                    var e = Ausdruck(0);
                    if (NimmZeichen(","))
                        // Der Klammerinhalt ist ein Zeilenwert (row value), den
                        // Stufe 1 nicht kennt.
                        throw new SqliteException("Zeilenwerte (row values) werden nicht unterstützt.",
                            Sqlitecode.Error, null, anfang + 1);
                    ErwarteZeichen(")");
                    e.Start = anfang;
                    e.Ende = _token[_stelle - 1].Ende;
                    return e;
                }
                // Unary operators read their operand at level 12, above every infix level, so -a *
                // b is (-a) * b and -x COLLATE c is (-x) COLLATE c.
                if (t.Wert is "-" or "+" or "~")
                {
                    _stelle++;
                    var ziel = Ausdruck(12);
                    var art = t.Wert == "-" ? Unaerart.Minus :
                              t.Wert == "+" ? Unaerart.Plus :
                              Unaerart.BitNicht;
                    return Baue(new Unaerausdruck(art, ziel), anfang);
                }
                throw Syntaxfehler(t);
            case Tokenart.Wort:
                if (t.Ist("NULL"))
                {
                    _stelle++;
                    return Baue(new Literal(Wert.Null), anfang);
                }
                if (t.Ist("NOT"))
                {
                    _stelle++;
                    // NOT hat die Stufe 3 (unter den Vergleichen, über AND).
                    var ziel = Ausdruck(3);
                    return Baue(new Unaerausdruck(Unaerart.Nicht, ziel), anfang);
                }
                // CASE and CAST leave the cursor on their keyword; Fall and Cast consume it
                // themselves.
                if (t.Ist("CASE")) return Fall();
                if (t.Ist("CAST")) return Cast();
                if (t.Ist("EXISTS") || t.Ist("SELECT"))
                    throw NichtUnterstuetzt("Unterabfragen", anfang);
                if (t.Ist("RAISE"))
                    throw new SqliteException("RAISE() ist nur in Triggern erlaubt.", Sqlitecode.Error, null, anfang + 1);
                if (t.Ist("CURRENT_DATE") || t.Ist("CURRENT_TIME") || t.Ist("CURRENT_TIMESTAMP"))
                    throw NichtUnterstuetzt("Datumsfunktionen", anfang);
                // Any other reserved word cannot start an operand; the remaining words are read as
                // names or function calls.
                if (Reserviert.Contains(t.Wert))
                    throw Syntaxfehler(t);
                return Name();
            default:
                throw Syntaxfehler(t);
        }
    }

    /// <summary>
    /// Reads a function call when ( follows the first token, otherwise a name of up to three dotted
    /// parts. The one-part form records whether the identifier was written in double quotes by
    /// reading the source character at its start.
    /// </summary>
    private Ausdruck Name()
    {
        var t = _token[_stelle++];
        var anfang = t.Start;
        if (NimmZeichen("(")) return Aufruf(t);

        var teile = new List<Token> { t };
        // A dot continues the name only when a name token follows it; main.t.c gives schema main,
        // table t and column c, and two parts give table and column.
        while (teile.Count < 3 &&
               Aktuell is Token p && p.IstZeichen(".") &&
               _stelle + 1 < _token.Count && _token[_stelle + 1].IstName)
        {
            _stelle++;
            teile.Add(_token[_stelle++]);
        }
        var letztes = teile[^1];
        return Baue(teile.Count switch
        {
            1 => new Namensausdruck(null, null, t.Wert, t.Art == Tokenart.Bezeichner && _sql[t.Start] == '"'),
            2 => new Namensausdruck(null, teile[0].Wert, teile[1].Wert, false),
            _ => new Namensausdruck(teile[0].Wert, teile[1].Wert, teile[2].Wert, false),
        }, anfang, letztes.Ende);
    }

    /// <summary>
    /// Runs with the cursor just past the opening parenthesis. Accepts DISTINCT or ALL, then either
    /// * or a comma list of up to 1000 arguments; an empty list is allowed, while FILTER, OVER and
    /// ORDER BY after arguments are rejected.
    /// </summary>
    private Ausdruck Aufruf(Token name)
    {
        var anfang = name.Start;
        var argumente = new List<Ausdruck>();
        var distinct = false;
        var stern = false;

        if (IstWort("DISTINCT")) { distinct = true; _stelle++; }
        else if (IstWort("ALL")) { _stelle++; }

        if (NimmZeichen("*"))
            stern = true;
        else if (Aktuell is Token t)
        {
            if (!t.IstZeichen(")"))
            {
                do
                {
                    argumente.Add(Ausdruck(0));
                    // The check follows each argument, so the 1001st argument triggers it.
                    if (argumente.Count > 1000)
                        throw new SqliteException("Zu viele Argumente für die Funktion " + name.Wert + ".",
                            Sqlitecode.Error, null, anfang + 1);
                } while (NimmZeichen(","));
                if (IstWort("ORDER"))
                    throw NichtUnterstuetzt("ORDER BY in einem Aggregat", Stelle);
            }
        }
        ErwarteZeichen(")");
        // The call's span ends at the closing parenthesis, before FILTER or OVER are looked at.
        var ende = _token[_stelle - 1].Ende;

        if (IstWort("FILTER")) throw NichtUnterstuetzt("FILTER", Stelle);
        if (IstWort("OVER")) throw NichtUnterstuetzt("Fensterfunktionen", Stelle);

        return Baue(new Aufrufausdruck(name.Wert, argumente, distinct, stern), anfang, ende);
    }

    /// <summary>
    /// Reads CASE [operand] WHEN ... THEN ... [ELSE ...] END; the operand is present exactly when
    /// the word after CASE is not WHEN. Both lists grow in pairs, so bedingungen[i] belongs to
    /// ergebnisse[i].
    /// </summary>
    private Ausdruck Fall()
    {
        var anfang = _token[_stelle++].Start;
        Ausdruck? operand = null;
        if (!IstWort("WHEN")) operand = Ausdruck(0);

        var bedingungen = new List<Ausdruck>();
        var ergebnisse = new List<Ausdruck>();
        while (IstWort("WHEN"))
        {
            _stelle++;
            bedingungen.Add(Ausdruck(0));
            Erwarte("THEN");
            ergebnisse.Add(Ausdruck(0));
        }
        if (bedingungen.Count == 0) throw Erwartet("WHEN");

        Ausdruck? sonst = null;
        if (IstWort("ELSE")) { _stelle++; sonst = Ausdruck(0); }
        Erwarte("END");
        return Baue(new Fallausdruck(operand, bedingungen, ergebnisse, sonst), anfang, _token[_stelle - 1].Ende);
    }

    /// <summary>
    /// Reads CAST(expr AS type); the type is every following word, identifier or string up to a
    /// reserved word, joined by single spaces, so CAST(x AS UNSIGNED BIG INT) gives UNSIGNED BIG
    /// INT. A parenthesized size such as VARCHAR(10) is skipped by depth counting, and an empty
    /// type name is accepted.
    /// </summary>
    private Ausdruck Cast()
    {
        var anfang = _token[_stelle++].Start;
        ErwarteZeichen("(");
        var ziel = Ausdruck(0);
        Erwarte("AS");
        var art = new System.Text.StringBuilder();
        while (Aktuell is Token t && (t.Art is Tokenart.Wort or Tokenart.Bezeichner or Tokenart.Zeichenkette) &&
               !(t.Art == Tokenart.Wort && Reserviert.Contains(t.Wert)))
        {
            if (art.Length > 0) art.Append(' ');
            art.Append(t.Wert);
            _stelle++;
        }
        // Klammern hinter der Art werden überlesen.
        if (art.Length > 0 && NimmZeichen("("))
        {
            var tiefe = 1;
            while (tiefe > 0)
            {
                if (Aktuell is not Token t) throw Unvollstaendig();
                t = Pruefe(t);
                if (t.IstZeichen("(")) tiefe++;
                else if (t.IstZeichen(")")) tiefe--;
                _stelle++;
            }
        }
        ErwarteZeichen(")");
        return Baue(new Castausdruck(ziel, art.ToString()), anfang, _token[_stelle - 1].Ende);
    }

    // ---------------------------------------------------------------
    // Zahlen und Parameter
    // ---------------------------------------------------------------

    private static Literal Ganzzahl(Token t)
    {
        // The text passes through Lexer.OhneTrenner first. Hex literals drop leading zeros, allow
        // at most 16 digits and reinterpret the 64 bits as signed, so 0xFFFFFFFFFFFFFFFF becomes
        // -1 and 0x0 gives 0 through the empty-digits case.
        var o = Lexer.OhneTrenner(t.Wert);
        if (o.Length > 2 && o[0] == '0' && (o[1] is 'X' or 'x'))
        {
            var ziffern = o[2..].TrimStart('0');
            if (ziffern.Length > 16)
                throw new SqliteException("Hexadezimale Zahl zu gross: " + t.Wert + ".",
                    Sqlitecode.Error, null, t.Start + 1);
            var bits = ziffern.Length == 0
                ? 0ul
                : ulong.Parse(ziffern, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new Literal(Wert.Ganzzahl((long)bits));
        }
        // Decimal text that fits a long becomes an integer, larger values a real; IstGrenzwert
        // marks 9223372036854775808, one above long.MaxValue and the magnitude of long.MinValue.
        if (long.TryParse(o, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            return new Literal(Wert.Ganzzahl(n));
        var r = Umwandlung.RealAusText(Encoding.ASCII.GetBytes(o));
        return new Literal(Wert.Real(r))
        {
            IstGrenzwert = o.TrimStart('0') == "9223372036854775808",
        };
    }

    /// <summary>
    /// ?NNN keeps its own number within 1..HoechstParameter, a bare ? takes the highest number so
    /// far plus one, and a named parameter gets that next number on first use and the same number
    /// later. Example: ?, a named p, ?5, p again, then ? give 1, 2, 5, 2, 6.
    /// </summary>
    private Parameterausdruck Parameter(Token t)
    {
        int n;
        if (t.Wert.Length > 1 && t.Wert[0] == '?')
        {
            if (!int.TryParse(t.Wert.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out n) || n is < 1 or > HoechstParameter)
                throw new SqliteException($"Die Nummer eines Parameters muss zwischen ?1 und ?{HoechstParameter} liegen.",
                    Sqlitecode.Error, null, t.Start + 1);
            // TryAdd keeps the first entry, so repeating the same ?NNN text maps it once; the
            // number still raises the highest count.
            _parameter.TryAdd(t.Wert, n);
        }
        else if (t.Wert == "?")
            n = _hoechsterParameter + 1;
        else if (!_parameter.TryGetValue(t.Wert, out n))
            _parameter[t.Wert] = n = _hoechsterParameter + 1;
        // Reached by a bare ? or a new named parameter once the count has reached the limit;
        // explicit numbers are range-checked above.
        if (n > HoechstParameter)
            throw new SqliteException("Zu viele Parameter.", Sqlitecode.Error, null, t.Start + 1);
        _hoechsterParameter = Math.Max(_hoechsterParameter, n);
        return new Parameterausdruck(n, t.Wert);
    }

    /// <summary>
    /// Sets the span and then calls Berechne. Without an explicit end the span stops where the last
    /// consumed token ends, which is why callers advance the cursor before calling it.
    /// </summary>
    private Ausdruck Baue(Ausdruck e, int start, int ende = -1)
    {
        e.Start = start;
        e.Ende = ende >= 0 ? ende : _stelle > 0 ? _token[_stelle - 1].Ende : start;
        e.Berechne();
        return e;
    }

    /// <summary>
    /// Readers pass the current token through here, so an unknown character is reported where
    /// parsing reaches it, at its start plus one.
    /// </summary>
    private static Token Pruefe(Token t) =>
        t.Art == Tokenart.Fehler
            ? throw new SqliteException("Unbekanntes Zeichen " + Lexer.Zeige(t) + ".", Sqlitecode.Error, null, t.Start + 1)
            : t;

    // ---------------------------------------------------------------
    // Hilfsmittel
    // ---------------------------------------------------------------

    private bool IstWort(string wort) => _stelle < _token.Count && _token[_stelle].Ist(wort);

    /// <summary>
    /// Only bare words can be reserved; a quoted identifier with the same spelling is allowed as a
    /// name.
    /// </summary>
    private static bool IstReserviertesWort(Token t) =>
        t.Art == Tokenart.Wort && Reserviert.Contains(t.Wert);

    /// <summary>
    /// Consumes the token only on a match; on a mismatch or at the end of input the cursor stays
    /// put.
    /// </summary>
    private bool NimmZeichen(string zeichen)
    {
        if (_stelle < _token.Count && _token[_stelle].IstZeichen(zeichen)) { _stelle++; return true; }
        return false;
    }

    /// <summary>
    /// Unlike IstWort this throws: Unvollstaendig at the end of input, Syntaxfehler on a different
    /// token.
    /// </summary>
    private void Erwarte(string wort)
    {
        var t = Aktuell ?? throw Unvollstaendig();
        t = Pruefe(t);
        if (!t.Ist(wort)) throw Syntaxfehler(t);
        _stelle++;
    }

    private void ErwarteZeichen(string zeichen)
    {
        var t = Aktuell ?? throw Unvollstaendig();
        t = Pruefe(t);
        if (!t.IstZeichen(zeichen)) throw Syntaxfehler(t);
        _stelle++;
    }

    /// <summary>
    /// Accepts any name token that is not a reserved bare word and returns its text.
    /// </summary>
    private string LiesName(string was)
    {
        var t = Aktuell ?? throw Unvollstaendig();
        t = Pruefe(t);
        if (!t.IstName || IstReserviertesWort(t)) throw Syntaxfehler(t);
        _stelle++;
        return t.Wert;
    }

    private SqliteException Erwartet(string was) =>
        Aktuell is Token t ? Syntaxfehler(Pruefe(t)) : Unvollstaendig();

    /// <summary>
    /// The excerpt is at most 40 characters of the token's source text, and the position passed on
    /// is the token start plus one.
    /// </summary>
    private SqliteException Syntaxfehler(Token t) =>
        new("Syntaxfehler bei „" + _sql.Substring(t.Start, Math.Min(t.Laenge, 40)) + "“.",
            Sqlitecode.Error, null, t.Start + 1);

    /// <summary>
    /// Points at the text length, the position just after the last character.
    /// </summary>
    private SqliteException Unvollstaendig() =>
        new("Unvollständige Eingabe.", Sqlitecode.Error, null, _sql.Length);

    private static SqliteException NichtUnterstuetzt(string baustein, int stelle) =>
        new($"{baustein} wird in Stufe 1 nicht unterstützt (Wellavik.Data.Sqlite liest nur einen festen Umfang).",
            Sqlitecode.Error, null, stelle + 1);

    // ---------------------------------------------------------------
    // Wörter
    // ---------------------------------------------------------------

    private static readonly HashSet<string> Reserviert = new(Namen.Vergleicher)
    {
        "ADD", "ALL", "ALTER", "AND", "AS", "AUTOINCREMENT", "BETWEEN", "CASE", "CHECK",
        "COLLATE", "COMMIT", "CONSTRAINT", "CREATE", "DEFAULT", "DEFERRABLE", "DELETE",
        "DISTINCT", "DROP", "ELSE", "ESCAPE", "EXCEPT", "EXISTS", "FILTER", "FOREIGN", "FROM", "GROUP",
        "HAVING", "IN", "INDEX", "INSERT", "INTERSECT", "INTO", "IS", "ISNULL", "LIMIT",
        "NOT", "NOTHING", "NOTNULL", "NULL", "ON", "OR", "ORDER", "OVER", "PRIMARY",
        "REFERENCES", "RETURNING", "SELECT", "SET", "TABLE", "THEN", "TO", "TRANSACTION",
        "UNION", "UNIQUE", "UPDATE", "USING", "VALUES", "WHEN", "WHERE", "WINDOW",
    };

    /// <summary>
    /// Join keywords are not reserved but must never be read as a bare alias, since LiesQuellen
    /// needs to see them as separators.
    /// </summary>
    private static readonly HashSet<string> Verknuepfungswoerter = new(Namen.Vergleicher)
    {
        "CROSS", "FULL", "INNER", "LEFT", "NATURAL", "OUTER", "RIGHT", "JOIN",
    };

    // DML: INSERT/REPLACE/UPDATE/DELETE; DDL: CREATE/DROP/ALTER; Wartung:
    // REINDEX/ANALYZE.
    private static readonly HashSet<string> Schreibverben = new(Namen.Vergleicher)
    {
        "INSERT", "REPLACE", "UPDATE", "DELETE", "CREATE", "DROP", "ALTER", "REINDEX", "ANALYZE",
    };
}
