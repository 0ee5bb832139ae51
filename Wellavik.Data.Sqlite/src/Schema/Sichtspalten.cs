/*
 * Derives the result column names of a stored view by walking the token list of its SELECT text,
 * without running the query. The static entry point locks the catalog and creates a fresh
 * instance. Its depth and evaluation counters then cover the whole pass, including other views the
 * statement reads from, because those are bound recursively through the same instance. Each view
 * keeps its outcome as a finished list, a stored error or an in-progress mark that exposes cycles,
 * so a finished or failed view is not parsed again. Lists are split at top-level commas and
 * keywords, and each source records which columns NATURAL or USING hide from a bare star.
 */
using Wellavik.Data.Sqlite.Sql;

namespace Wellavik.Data.Sqlite.Schema;

/// <summary>
/// Ermittelt die Spaltennamen einer Sicht aus ihrer <c>SELECT</c>-Anweisung; das Ergebnis wird
/// in der Sichtdefinition gemerkt.
/// </summary>
/// <param name="katalog">Der Katalog, der Tabellen und Sichten nachschlägt.</param>
internal sealed class Sichtspalten(Schemakatalog katalog) {
    /// <summary>
    /// Die Obergrenze der geschachtelten CTEs, Unterabfragen und Klammern der Quellenliste.
    /// </summary>
    internal const int HoechstTiefe = 64;

    // Die höchste Zahl der Spalten in einer Ergebnisliste (SQLITE_MAX_COLUMN).
    internal const int HoechstSpalten = 2000;

    /// <summary>
    /// Die Obergrenze der ausgewerteten Auswahlen je Prüfung.
    /// </summary>
    internal const int HoechstAuswertungen = 100_000;

    /// <summary>
    /// Die Wörter, die eine Quellenliste beenden.
    /// </summary>
    private static readonly HashSet<string> Ende = new(Sql.Namen.Vergleicher) { "FROM", "WHERE", "GROUP", "HAVING", "WINDOW", "ORDER", "LIMIT", "UNION", "INTERSECT", "EXCEPT" };

    /// <summary>
    /// Die Verknüpfungswörter zwischen den Quellen.
    /// </summary>
    private static readonly HashSet<string> Verbinder = new(Sql.Namen.Vergleicher) { "NATURAL", "LEFT", "RIGHT", "FULL", "INNER", "CROSS", "JOIN", "OUTER", "ON", "USING", "INDEXED", "NOT" };

    /// <summary>
    /// Current nesting of statements and parenthesized source lists, compared against HoechstTiefe.
    /// It is raised on entry and lowered in finally blocks, so it returns to its previous value
    /// even when an exception is thrown.
    /// </summary>
    private int _tiefe;
    /// <summary>
    /// Counts every Auswahl call during one Namen call and is never lowered, so the
    /// HoechstAuswertungen budget is shared by all nested views, subqueries and CTE evaluations.
    /// </summary>
    private int _auswertungen;

    /// <summary>
    /// Die Spaltennamen einer Sicht.
    /// </summary>
    internal static List<string> Namen(Schemakatalog katalog, Sichtdefinition sicht) {
        // Locking the catalog keeps two threads binding views of the same catalog from
        // interleaving the Bindestand transitions on shared view definitions.
        lock (katalog) {
            // A new instance per call starts both counters at zero.
            return new Sichtspalten(katalog).Sicht(sicht);
        }
    }

    private List<string> Sicht(Sichtdefinition sicht) {
        sicht.PruefeLesbar();

        // A view still marked in progress was reached again while it was being bound, so it
        // depends on itself. A finished view returns its stored list, and a failed one replays its
        // stored message and code without parsing.
        switch (sicht.Bindestand) {
            case Sichtdefinition.BindeAngefangen:
                throw new SqliteException($"Die Sicht „{sicht.Name}“ ist zirkulär definiert.", Sqlitecode.Error);
            case Sichtdefinition.BindeFertig:
                return sicht.GebundeneSpalten;
            case Sichtdefinition.BindeFehlerhaft:
                var meldung = sicht.Bindefehler!.Value;
                throw new SqliteException(meldung.Meldung, meldung.Fehlercode);
        }

        // The mark is set before parsing so that, if the SELECT reaches this view again through
        // Spalten, the switch above sees BindeAngefangen.
        sicht.Bindestand = Sichtdefinition.BindeAngefangen;

        try {
            var t = Lexer.Zerlege(sicht.Auswahl);
            // The outermost statement starts with no CTEs visible.
            var spalten = Auswahl(t, 0, t.Count, new Dictionary<string, Func<List<string>>>());

            // An explicit column list replaces the derived names but must match their count; a
            // view naming (x, y) over SELECT a, b, c fails with 2 against 3.
            if (sicht.Spaltennamen is { } genannt) {
                if (genannt.Count != spalten.Count) {
                    throw Fehler(FormattableString.Invariant($"Die Sicht „{sicht.Name}“ nennt {genannt.Count} Spalten, ihr SELECT liefert {spalten.Count}."));
                }

                spalten = new List<string>(genannt);
            }

            sicht.GebundeneSpalten = spalten;
            sicht.Bindestand = Sichtdefinition.BindeFertig;
            return spalten;
        } catch (SqliteException fehler) {
            // The error is recorded before rethrowing, so later lookups of this view fail the same
            // way, and the view no longer looks circular.
            sicht.Bindefehler = (fehler.Message, fehler.SqliteErrorCode);
            sicht.Bindestand = Sichtdefinition.BindeFehlerhaft;
            throw;
        }
    }

    /// <summary>
    /// Handles one statement in the half-open token range [von, bis): an optional WITH, then VALUES
    /// or SELECT, and returns its column names. The map ctes turns each visible CTE name into a
    /// function yielding that CTE's columns.
    /// </summary>
    private List<string> Auswahl(List<Token> t, int von, int bis, Dictionary<string, Func<List<string>>> ctes) {
        if (++_auswertungen > HoechstAuswertungen) {
            throw Fehler("Die Sicht nennt zu viele Unterabfragen.");
        }

        if (++_tiefe > HoechstTiefe) {
            throw Fehler("Sichten und Unterabfragen sind zu tief geschachtelt.");
        }

        try {
            var i = von;

            // WITH — erst die CTEs, dann die Auswahl.
            if (i < bis && t[i].Ist("WITH")) {
                // Copying the map keeps this WITH's CTEs visible only inside this statement and
                // its subqueries, while the caller's map stays unchanged.
                ctes = new Dictionary<string, Func<List<string>>>(ctes, Sql.Namen.Vergleicher);
                i++;

                if (i < bis && t[i].Ist("RECURSIVE")) {
                    i++;
                }

                while (true) {
                    var name = NameAn(t, i++, bis);
                    List<string>? spalten = null;

                    // Every non-comma token between the parentheses is taken as a column name of
                    // the CTE.
                    if (i < bis && t[i].IstZeichen("(")) {
                        var listenende = Klammerende(t, i, bis);
                        spalten = [];

                        for (var k = i + 1; k < listenende; k++) {
                            if (!t[k].IstZeichen(",")) {
                                spalten.Add(t[k].Wert);
                            }
                        }

                        i = listenende + 1;
                    }

                    Erwarte(t, i++, bis, "AS");

                    // NOT MATERIALIZED und MATERIALIZED unterscheiden die Speichertaktik, nicht
                    // die Spalten der Auswahl.
                    if (i < bis && t[i].Ist("NOT")) {
                        i++;
                    }

                    if (i < bis && t[i].Ist("MATERIALIZED")) {
                        i++;
                    }

                    if (i >= bis || !t[i].IstZeichen("(")) {
                        throw Fehler("WITH ohne Klammer.");
                    }

                    // unten is the closing parenthesis of the CTE body, and a to b is the body
                    // without its parentheses.
                    var unten = Klammerende(t, i, bis);
                    var a = i + 1;
                    var b = unten;
                    // These locals are declared inside the loop, so each CTE's closure captures
                    // its own copies. sichtbar is the very dictionary later CTEs of this WITH are
                    // added to, so a body evaluated later can see them too.
                    Dictionary<string, Func<List<string>>>? sichtbar = ctes;
                    List<string>? gemerkt = null;

                    // Eine ohne Spaltenliste wird beim ersten Nachschlagen ausgewertet, nicht bei
                    // ihrer Bindung, und das Ergebnis gemerkt.
                    ctes[name] = spalten != null ? () => spalten : () => gemerkt ??= Auswahl(t, a, b, sichtbar);

                    // A comma after the body starts another CTE; anything else ends the WITH and
                    // leaves i at the main statement.
                    i = unten + 1;
                    if (i >= bis || !t[i].IstZeichen(",")) {
                        break;
                    }

                    i++;
                }
            }

            // VALUES — die Spalten heißen column1, column2 und so fort.
            if (i < bis && t[i].Ist("VALUES")) {
                if (i + 1 >= bis || !t[i + 1].IstZeichen("(")) {
                    throw Fehler("VALUES ohne Klammer.");
                }

                // Only the first row is counted, so VALUES (1, 'x', 3), (4, 'y', 6) gives column1,
                // column2 and column3.
                var unten = Klammerende(t, i + 1, bis);
                var breite = Teile(t, i + 2, unten).Count;

                if (breite > HoechstSpalten) {
                    throw ZuVieleSpalten();
                }

                var namen = new List<string>();

                for (var k = 1; k <= breite; k++) {
                    namen.Add(FormattableString.Invariant($"column{k}"));
                }

                return namen;
            }

            Erwarte(t, i++, bis, "SELECT");

            if (i < bis && (t[i].Ist("DISTINCT") || t[i].Ist("ALL"))) {
                i++;
            }

            // Die Liste endet an FROM, WINDOW, ORDER, LIMIT und den anderen Grenzwörtern.
            var grenze = Bis(t, i, bis, Ende);

            // Splitting happens only at top-level commas, so SELECT f(a, b), c yields two items.
            var teile = Teile(t, i, grenze);

            var quellen = new List<Quelle>();

            if (grenze < bis && t[grenze].Ist("FROM")) {
                // The FROM list runs to the next top-level boundary word; FROM itself does not
                // count as one here.
                var unten = Bis(t, grenze + 1, bis, Ende, "FROM");
                Quellen(t, grenze + 1, unten, ctes, quellen);
            }

            var ergebnis = new List<string>();

            // Each (a, b) is the half-open token range of one select item.
            foreach (var (a, b) in teile) {
                // SELECT *
                if (b - a == 1 && t[a].IstZeichen("*")) {
                    // A bare star expands the sources in FROM order and leaves out columns that
                    // NATURAL or USING already took from an earlier source. Without FROM it adds
                    // nothing.
                    foreach (var quelle in quellen) {
                        foreach (var name in quelle.Spalten) {
                            if (!quelle.Weg.Contains(name)) {
                                Fuege(ergebnis, name);
                            }
                        }
                    }

                    continue;
                }

                // tabelle.*
                if (b - a == 3 && t[a].IstName && t[a + 1].IstZeichen(".") && t[a + 2].IstZeichen("*")) {
                    // The source is matched by alias or table name. Unlike the bare star, this
                    // also lists columns hidden by NATURAL or USING.
                    var quelle = quellen.Find(x => Sql.Namen.Gleich(x.Name, t[a].Wert))
                        ?? throw Fehler($"Keine Quelle „{t[a].Wert}“ für {t[a].Wert}.*.");

                    foreach (var name in quelle.Spalten) {
                        Fuege(ergebnis, name);
                    }

                    continue;
                }

                // Any other item takes the name chosen by Spaltenname, which may be empty.
                Fuege(ergebnis, Spaltenname(t, a, b));
            }

            return ergebnis;
        } finally {
            _tiefe--;
        }
    }

    /// <summary>
    /// Der Name, unter dem die Spalte in der Ergebnisliste steht.
    /// </summary>
    /// <remarks>
    /// Mit <c>AS</c> der Alias, bei einem einzelnen Bezeichner oder <c>tabelle.spalte</c> der
    /// Bezeichner, bei einem Ausdruck mit nachgestelltem Alias dieser; sonst ein leerer Name.
    /// </remarks>
    private static string Spaltenname(List<Token> t, int a, int b) {
        // expr AS bezeichner
        if (b - a >= 3 && t[b - 2].Ist("AS") && t[b - 1].IstName) {
            return t[b - 1].Wert;
        }

        // Ein einzelner Bezeichner
        if (b - a == 1 && (t[a].Art == Tokenart.Wort || t[a].Art == Tokenart.Bezeichner)) {
            return t[a].Wert;
        }

        // tabelle.spalte
        if (b - a == 3 && t[a].IstName && t[a + 1].IstZeichen(".") && (t[b - 1].Art == Tokenart.Wort || t[b - 1].Art == Tokenart.Bezeichner)) {
            return t[b - 1].Wert;
        }

        // ausdruck alias, ohne AS
        if (b - a >= 2 && t[b - 1].IstName && (t[b - 2].IstName || t[b - 2].IstZeichen(")") || t[b - 2].Art == Tokenart.Zeichenkette || t[b - 2].Art is Tokenart.Ganzzahl or Tokenart.Realzahl || t[b - 2].Art == Tokenart.Blob)) {
            // For count(*) n the name is n, because a closing parenthesis precedes it. For 'a' ||
            // b the token before b is an operator, so no rule applies and the name is empty.
            return t[b - 1].Wert;
        }

        return string.Empty;
    }

    /// <summary>
    /// Die Quellen der <c>FROM</c>-Liste mit der Spaltenliste jeder einzelnen.
    /// </summary>
    private void Quellen(List<Token> t, int von, int bis, Dictionary<string, Func<List<string>>> ctes, List<Quelle> quellen) {
        var i = von;
        // Records whether the join before the current source contained NATURAL; it is cleared once
        // that source has been handled.
        var natural = false;

        while (i < bis) {
            var quelle = new Quelle();

            if (t[i].IstZeichen("(")) {
                var unten = Klammerende(t, i, bis);

                // (SELECT …), (VALUES …), (WITH …) — die Spalten stammen aus der Unterabfrage.
                if (i + 1 < unten && (t[i + 1].Ist("SELECT") || t[i + 1].Ist("WITH") || t[i + 1].Ist("VALUES"))) {
                    quelle.Spalten = Auswahl(t, i + 1, unten, ctes);
                } else {
                    // A parenthesized list without SELECT, WITH or VALUES is parsed as nested
                    // sources and flattened into one source, minus the columns hidden inside it.
                    var darin = new List<Quelle>();

                    // This branch recurses without Auswahl, so it counts depth itself.
                    if (++_tiefe > HoechstTiefe) {
                        throw Fehler("Sichten und Unterabfragen sind zu tief geschachtelt.");
                    }

                    try {
                        Quellen(t, i + 1, unten, ctes, darin);
                    } finally {
                        _tiefe--;
                    }

                    foreach (var quellenquelle in darin) {
                        foreach (var name in quellenquelle.Spalten) {
                            if (!quellenquelle.Weg.Contains(name)) {
                                quelle.Spalten.Add(name);
                            }
                        }
                    }
                }

                i = unten + 1;
            } else {
                var name = NameAn(t, i++, bis);
                string? schema = null;

                if (i < bis && t[i].IstZeichen(".")) {
                    schema = name;
                    name = NameAn(t, i + 1, bis);
                    i += 2;
                }

                // A name followed by a parenthesis is a table-valued function call, which is
                // rejected here.
                if (i < bis && t[i].IstZeichen("(")) {
                    throw Fehler($"Die Tabellenfunktion „{name}“ wird in Stufe 1 nicht unterstützt.");
                }

                quelle.Name = name;
                quelle.Spalten = Spalten(name, schema, ctes);
            }

            // After AS the next name is the alias. A bare name counts as alias when it is not a
            // plain word from the join or boundary sets: in FROM t x JOIN u, x is the alias, but
            // JOIN is not.
            if (i < bis && t[i].Ist("AS")) {
                quelle.Name = NameAn(t, i + 1, bis);
                i += 2;
            } else if (i < bis && t[i].IstName && (t[i].Art != Tokenart.Wort || !Verbinder.Contains(t[i].Wert) && !Ende.Contains(t[i].Wert))) {
                quelle.Name = t[i].Wert;
                i++;
            }

            // INDEXED BY name and NOT INDEXED are skipped, since they do not change the columns.
            if (i + 2 < bis && t[i].Ist("INDEXED") && t[i + 1].Ist("BY")) {
                i += 3;
            } else if (i + 1 < bis && t[i].Ist("NOT") && t[i + 1].Ist("INDEXED")) {
                i += 2;
            }

            // Under NATURAL, a column whose name already occurs in an earlier source is hidden. So
            // a(id, x) NATURAL JOIN b(id, y) hides b's id, and a bare star yields id, x, y.
            if (natural) {
                foreach (var name in quelle.Spalten) {
                    if (quellen.Exists(x => x.Spalten.Exists(y => Sql.Namen.Gleich(y, name)))) {
                        quelle.Weg.Add(name);
                    }
                }
            }

            quellen.Add(quelle);

            // The ON condition is skipped up to the next top-level join word or comma, with ON
            // itself not treated as a boundary.
            if (i < bis && t[i].Ist("ON")) {
                i = Bis(t, i + 1, bis, Verbinder, "ON", true);
            } else if (i < bis && t[i].Ist("USING")) {
                if (i + 1 >= bis || !t[i + 1].IstZeichen("(")) {
                    throw Fehler("USING ohne Klammer.");
                }

                var unten = Klammerende(t, i + 1, bis);

                // USING (id) hides id in the right-hand source only, so a bare star shows it once,
                // from the left.
                for (var k = i + 2; k < unten; k++) {
                    if (t[k].IstName) {
                        quelle.Weg.Add(t[k].Wert);
                    }
                }

                i = unten + 1;
            }

            if (i >= bis) {
                break;
            }

            natural = false;

            // Sources are separated either by a comma or by a run of join modifiers that ends in
            // JOIN; anything else is an error.
            if (t[i].IstZeichen(",")) {
                i++;
            } else {
                var a = i;

                // NATURAL LEFT OUTER JOIN — vor JOIN wird jede Folge dieser Wörter angenommen.
                while (i < bis && (t[i].Ist("NATURAL") || t[i].Ist("LEFT") || t[i].Ist("RIGHT") || t[i].Ist("FULL") || t[i].Ist("INNER") || t[i].Ist("CROSS") || t[i].Ist("OUTER"))) {
                    natural |= t[i].Ist("NATURAL");
                    i++;
                }

                if (i >= bis || !t[i].Ist("JOIN")) {
                    throw Fehler($"Unbekannte Verknüpfung bei {Lexer.Zeige(t[Math.Min(a, t.Count - 1)])}.");
                }

                i++;
            }
        }
    }

    /// <summary>
    /// Die Spaltennamen einer Quelle — der CTE vor der Tabelle, dann die Tabelle oder Sicht.
    /// </summary>
    private List<string> Spalten(string name, string? schema, Dictionary<string, Func<List<string>>> ctes) {
        // Unqualified names are tried as CTEs first, so a CTE shadows a table or view of the same
        // name. Calling the stored function evaluates a CTE without column list on first use.
        if (schema == null && ctes.TryGetValue(name, out var cte)) {
            return cte();
        }

        // A qualified name must refer to the catalog's own schema; other databases are rejected.
        if (schema != null && !Sql.Namen.Gleich(schema, katalog.Schema) && (!Sql.Namen.Gleich(schema, "main") || katalog.Schema != "main")) {
            throw Fehler($"Die Sicht nennt ein Objekt in einer anderen Datenbank ({schema}.{name}).");
        }

        // Views are tried before tables and are bound through this same instance, so cycle
        // detection and both limits reach across views.
        if (katalog.Sicht(name) is { } sicht) {
            return Sicht(sicht);
        }

        if (katalog.Tabelle(name) is { } tabelle) {
            // Eine virtuelle Tabelle ohne bekannte Spalten kann nicht Quelle einer Sicht sein.
            tabelle.PruefeLesbar();

            if (!tabelle.HatSpalten) {
                throw Fehler($"Die virtuelle Tabelle „{name}“ hat ein unbekanntes Modul ({tabelle.Modul}).");
            }

            // Versteckte Spalten fallen weg, den Rest in der Folge der Spalten.
            var spalten = new List<string>();

            foreach (var spalte in tabelle.Spalten) {
                // Only columns whose Versteckt value is exactly 1 are left out.
                if (spalte.Versteckt != 1) {
                    spalten.Add(spalte.Name);
                }
            }

            return spalten;
        }

        throw Fehler($"Die Tabelle „{name}“ gibt es nicht.");
    }

    /// <summary>
    /// Die Stelle des ersten Worts auf der obersten Ebene, das zu den Grenzen gehört; ohne ein
    /// solches das Ende.
    /// </summary>
    private static int Bis(List<Token> t, int von, int bis, HashSet<string> woerter, string? ohne = null, bool komma = false) {
        // Depth counts parentheses, so words inside subqueries or calls never end the range.
        var tiefe = 0;

        for (var i = von; i < bis; i++) {
            if (t[i].IstZeichen("(")) {
                tiefe++;
                continue;
            }

            if (t[i].IstZeichen(")")) {
                tiefe--;
                continue;
            }

            if (tiefe != 0) {
                continue;
            }

            // Auf Wunsch endet die Liste auch am Komma.
            if (komma && t[i].IstZeichen(",")) {
                return i;
            }

            // Only tokens of kind Wort are matched, so a Bezeichner token spelling the same word
            // never ends the range.
            if (t[i].Art != Tokenart.Wort || !woerter.Contains(t[i].Wert)) {
                continue;
            }

            // Das ausgenommene Wort ist keine Grenze.
            if (ohne != null && t[i].Ist(ohne)) {
                continue;
            }

            // NOT ist nur vor INDEXED eine Grenze.
            if (t[i].Ist("NOT")) {
                // In ON a NOT IN (…) the NOT is passed over, while NOT INDEXED ends the range.
                if (i + 1 >= bis || !t[i + 1].Ist("INDEXED")) {
                    continue;
                }
            }

            return i;
        }

        return bis;
    }

    /// <summary>
    /// Die durch Kommas getrennten Teile einer Liste auf der obersten Ebene.
    /// </summary>
    private static List<(int Von, int Bis)> Teile(List<Token> t, int von, int bis) {
        var ergebnis = new List<(int, int)>();
        var tiefe = 0;
        var anfang = von;

        for (var i = von; i < bis; i++) {
            if (t[i].IstZeichen("(")) {
                tiefe++;
            } else if (t[i].IstZeichen(")")) {
                tiefe--;
            } else if (tiefe == 0 && t[i].IstZeichen(",")) {
                ergebnis.Add((anfang, i));
                anfang = i + 1;
            }
        }

        // The last part is added only when tokens follow the last comma.
        if (bis > anfang) {
            ergebnis.Add((anfang, bis));
        }

        foreach (var (a, b) in ergebnis) {
            // An empty part, as in SELECT a, , b, raises an error.
            if (a == b) {
                throw Fehler("Ein Teil der Liste ist leer.");
            }
        }

        return ergebnis;
    }

    /// <summary>
    /// Expects t[auf] to be an opening parenthesis and returns the index of its matching closing
    /// one, counting nested pairs. For the tokens ( a ( b ) ) starting at 0 it returns 5.
    /// </summary>
    private static int Klammerende(List<Token> t, int auf, int bis) {
        var tiefe = 0;

        for (var i = auf; i < bis; i++) {
            if (t[i].IstZeichen("(")) {
                tiefe++;
            } else if (t[i].IstZeichen(")") && --tiefe == 0) {
                return i;
            }
        }

        // Reached when the range ends before the depth returns to zero.
        throw Fehler("Eine Klammer wird nicht geschlossen.");
    }

    /// <summary>
    /// Returns the text of the name token at i, or throws while showing the token found, if any.
    /// </summary>
    private static string NameAn(List<Token> t, int i, int bis) {
        if (i >= bis || !t[i].IstName) {
            throw Fehler("Name erwartet" + (i < bis ? $" bei {Lexer.Zeige(t[i])}" : string.Empty) + ".");
        }

        return t[i].Wert;
    }

    /// <summary>
    /// Throws unless the token at i is the given word; callers advance i themselves.
    /// </summary>
    private static void Erwarte(List<Token> t, int i, int bis, string wort) {
        if (i >= bis || !t[i].Ist(wort)) {
            throw Fehler($"„{wort}“ erwartet" + (i < bis ? $" bei {Lexer.Zeige(t[i])}" : string.Empty) + ".");
        }
    }

    /// <summary>
    /// Fügt eine Spalte an die Ergebnisliste an; mehr als <see cref="HoechstSpalten"/> sind nicht
    /// zulässig.
    /// </summary>
    private static void Fuege(List<string> ergebnis, string spalte) {
        // The count is checked before adding, so 2000 names fit and adding the 2001st throws.
        if (ergebnis.Count >= HoechstSpalten) {
            throw ZuVieleSpalten();
        }

        ergebnis.Add(spalte);
    }

    private static SqliteException ZuVieleSpalten() {
        return Fehler(FormattableString.Invariant($"Zu viele Spalten in der Ergebnisliste (höchstens {HoechstSpalten}, SQLITE_MAX_COLUMN)."));
    }

    /// <summary>
    /// Every parse error here carries the generic Error code.
    /// </summary>
    private static SqliteException Fehler(string meldung) {
        return new SqliteException(meldung, Sqlitecode.Error);
    }

    /// <summary>
    /// One entry of a FROM list: its columns in order, the columns hidden from a bare star, and the
    /// name that tabelle.* matches.
    /// </summary>
    private sealed class Quelle {
        /// <summary>
        /// Die Namen der Spalten dieser Quelle.
        /// </summary>
        internal List<string> Spalten { get; set; } = [];

        /// <summary>
        /// Die Spalten, die wegen NATURAL oder USING nicht in <c>SELECT *</c> erscheinen.
        /// </summary>
        internal HashSet<string> Weg { get; } = new(Sql.Namen.Vergleicher);

        /// <summary>
        /// Stays empty for a parenthesized source without alias.
        /// </summary>
        internal string Name { get; set; } = string.Empty;
    }
}
