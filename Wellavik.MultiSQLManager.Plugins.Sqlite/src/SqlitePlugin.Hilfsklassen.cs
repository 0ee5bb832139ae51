using System.Globalization;
using System.Text;
using Wellavik.Data.Sqlite;
using Wellavik.Data.Sqlite.Sql;
using Wellavik.MultiSQLManager.Core;
using Ergebnismenge = Wellavik.MultiSQLManager.Core.Ergebnismenge;

namespace Wellavik.MultiSQLManager.Plugins.Sqlite;

/// <summary>
/// Bildet EXPLAIN QUERY PLAN auf den Ausfuehrungsplan des Kerns ab. EXPLAIN QUERY PLAN
/// liefert Zeilen (id, parent, detail), aus denen hier der Baum entsteht.
/// SQLite nennt weder Kosten noch Laufzeiten.
/// </summary>
internal static class Plan
{
    /// <summary>Hinweis: SQLite liefert nur EXPLAIN QUERY PLAN.</summary>
    internal const string NurGeschaetzt = "SQLite kennt nur EXPLAIN QUERY PLAN.";

    /// <summary>Die Ausgabespalte der EXPLAIN QUERY PLAN-Zeilen.</summary>
    internal const string Detailspalte = "detail";

    /// <summary>
    /// Baut den Planlauf: jede SELECT-, WITH- oder VALUES-Anweisung des Skripts mit
    /// <c>EXPLAIN QUERY PLAN </c> davor; andere Anweisungen entfallen. Das Skript
    /// wird an seinen Semikolonen zerlegt, die Rümpfe von CREATE TRIGGER ausgenommen.
    /// </summary>
    internal static Planlauf Plane(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        List<Stapel> stapel = [];
        List<string> anweisungen = [];
        foreach (var (von, bis) in Anweisungen(text))
        {
            // The segment still ends with its semicolon. It is cut off so that the prefixed text
            // stays one statement; "  SELECT 1 ;" becomes "SELECT 1".
            var anweisung = text.Substring(von, bis - von).Trim().TrimEnd(';').Trim();
            var art = Planbau.Anweisungsart(anweisung);
            if (art is not ("SELECT" or "WITH" or "VALUES"))
            {
                continue;
            }

            stapel.Add(new Stapel("EXPLAIN QUERY PLAN " + anweisung, Zeile(text, von), 1));
            anweisungen.Add(anweisung);
        }

        return new Planlauf(stapel, [], anweisungen);
    }

    /// <summary>
    /// Liest einen EXPLAIN QUERY PLAN-Lauf (<c>id</c>, <c>parent</c>,
    /// <c>notused</c>, <c>detail</c>) zum Baum; null bei jeder anderen
    /// Ergebnisform.
    /// </summary>
    internal static IReadOnlyList<Ausfuehrungsplan>? Lies(Ergebnismenge menge)
    {
        ArgumentNullException.ThrowIfNull(menge);

        var spalten = menge.Spalten.Select(s => s.Name).ToList();
        if (spalten.Count != 4 || spalten[0] != "id" || spalten[1] != "parent"
            || spalten[3] != Detailspalte)
        {
            return null;
        }

        var kinder = new Dictionary<long, List<(long ID, string Detail)>>();
        var zeilen = new StringBuilder();
        // At most 10000 rows are read; later rows appear neither in the tree nor in the text.
        foreach (var zeile in menge.Zeilen.Take(10000))
        {
            var id = Convert.ToInt64(zeile[0], CultureInfo.InvariantCulture);
            var eltern = Convert.ToInt64(zeile[1], CultureInfo.InvariantCulture);
            var detail = Planbau.Kuerze(
                Convert.ToString(zeile[3], CultureInfo.InvariantCulture) ?? string.Empty);
            if (!kinder.TryGetValue(eltern, out var gruppe))
            {
                kinder[eltern] = gruppe = [];
            }

            gruppe.Add((id, detail));
            zeilen.Append(id.ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(eltern.ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(detail).Append('\n');
        }

        Planknoten Knoten((long ID, string Detail) k, int tiefe)
        {
            // Recursion stops at depth 200 and drops deeper children, so a row whose id equals its
            // parent, or a cycle of ids, ends here.
            var unter = tiefe < 200 && kinder.TryGetValue(k.ID, out var kk)
                ? kk.Select(j => Knoten(j, tiefe + 1)).ToList()
                : [];
            // The first word of the detail names the node, so "SCAN t" gives "SCAN". A detail
            // without a space is used whole.
            var diezeile = k.Detail.IndexOf(' ', StringComparison.Ordinal);
            return Planbau.Knoten(diezeile < 0 ? k.Detail : k.Detail[..diezeile], k.Detail,
                null, null, null, null, null, [], unter);
        }

        // Only rows with parent 0 become roots. A row whose parent id never appears is left out of
        // the tree but stays in the text.
        var wurzeln = kinder.TryGetValue(0, out var dritte)
            ? dritte.Select(k => Knoten(k, 1)).ToList()
            : [];
        // A single root stands alone. Zero or several roots are wrapped in a "QUERY PLAN" node,
        // which has no children when there are no rows.
        var wurzel = wurzeln.Count == 1
            ? wurzeln[0]
            : Planbau.Knoten(string.Empty, "QUERY PLAN", null, null, null, null, null, [], wurzeln);
        return [new Ausfuehrungsplan(string.Empty, null, wurzel, "text", zeilen.ToString(), null)];
    }

    /// <summary>
    /// Teilt ein Skript an seinen Semikolonen mit Hilfe des Lexers des Treibers.
    /// Ein Text, den der Lexer nicht zerlegen kann, gilt als eine Anweisung.
    /// </summary>
    private static List<(int Von, int Bis)> Anweisungen(string text)
    {
        List<Token> token;
        try
        {
            token = Lexer.Zerlege(text);
        }
        catch (SqliteException)
        {
            // If the lexer fails, the whole text is one statement.
            return [(0, text.Length)];
        }

        // Im Rumpf von CREATE TRIGGER beendet ein Semikolon die Anweisung nicht
        // (lang.html#createtrigger): nach BEGIN zaehlen CASE und END, erst das END
        // ohne offenes CASE schliesst den Rumpf.
        List<(int Von, int Bis)> anweisungen = [];
        var von = 0;
        var beginn = 0;
        var trigger = false;
        var schalter = 0;
        var initialisierer = false;
        for (var i = 0; i < token.Count; i++)
        {
            // The trigger test runs only on the first token of each statement. Looking at the next
            // three tokens for TRIGGER also covers CREATE TEMP TRIGGER and CREATE TEMPORARY
            // TRIGGER.
            if (i == beginn)
            {
                trigger = token[i].Ist("CREATE") && token.Skip(i + 1).Take(3).Any(x => x.Ist("TRIGGER"));
                initialisierer = false;
                schalter = 0;
            }

            if (trigger)
            {
                // Tokens before the first BEGIN are handled as usual, so a semicolon there still
                // ends the statement. Inside the body every token is skipped, semicolons included.
                if (token[i].Ist("BEGIN") && !initialisierer)
                {
                    initialisierer = true;
                    continue;
                }

                if (initialisierer)
                {
                    if (token[i].Ist("CASE"))
                    {
                        schalter++;
                    }
                    else if (token[i].Ist("END"))
                    {
                        if (schalter == 0)
                        {
                            initialisierer = false;
                            trigger = false;
                            // The END that closes the body clears trigger. A later BEGIN in the
                            // same statement therefore opens no body, and the next semicolon ends
                            // the statement.
                            continue;
                        }

                        schalter--;
                    }

                    continue;
                }
            }

            if (!token[i].IstZeichen(";"))
            {
                continue;
            }

            anweisungen.Add((von, token[i].Ende));
            von = token[i].Ende;
            beginn = i + 1;
        }

        // Text after the last semicolon becomes a statement only if it holds more than whitespace,
        // so an empty script yields none.
        if (text[von..].Trim().Length > 0)
        {
            anweisungen.Add((von, text.Length));
        }

        return anweisungen;
    }

    private static int Zeile(string text, int von)
    {
        while (von < text.Length && char.IsWhiteSpace(text[von]))
        {
            von++;
        }

        var nr = 1;
        for (var k = 0; k < von; k++)
        {
            if (text[k] == '\n')
            {
                nr++;
            }
        }

        return nr;
    }
}

/// <summary>
/// Bildet ein Profil des Anwendungsrahmens auf die Anmeldung des SQLite-Treibers
/// ab. Eine SQLite-Datei hat keine Benutzer (sqlite.html): die Anmeldeart Keine
/// des Rahmens nennt den Weg. Fuer die Sitzung gehoeren die Dateien <c>temp</c>
/// und die haengenden Dateien zur selben Verbindung: <c>temp</c> gehoert bei
/// jedem Profil dazu, haengende Dateien stehen in der Option Anhaengen.
/// Die Option Pooling schaltet den Verbindungspool ein oder aus.
/// </summary>
internal static class Profilabbildung
{
    /// <summary>Schluessel der Option mit den haengenden Dateien.</summary>
    internal const string OptionAnhaengen = "Anhaengen";

    /// <summary>Schluessel der Option fuer den Verbindungspool.</summary>
    internal const string OptionPooling = "Pooling";

    /// <summary>
    /// Hoechstzahl an haengenden Dateien: das mitgelieferte SQLite bleibt bei
    /// der ueblichen Vorgabe von SQLITE_MAX_ATTACHED = 10 und lehnt beim 11.
    /// ATTACH mit SQLITE_ERROR ab (limits.html#max_attached).
    /// </summary>
    internal const int HoechstAngehaengt = 10;

    /// <summary>
    /// Baut die Anmeldung aus dem Profil. Die Datei-Anmeldung ist der einzige
    /// Weg (sqlite.html): der Server ist der Pfad, Benutzer und Kennwort muessen
    /// leer sein, die Anmeldeart ist Keine. Die Option Anhaengen
    /// (<c>name=pfad[|name=pfad]</c>) haengt Dateien fuer die ganze Verbindung an,
    /// Pooling schaltet den Verbindungspool ein oder aus.
    /// </summary>
    internal static (SqliteConnectionStringBuilder Anmeldung, IReadOnlyList<(string Name, string Pfad)> Anhaenge)
        Baue(Verbindungsprofil profil, string kennwort)
    {
        ArgumentNullException.ThrowIfNull(profil);

        if (profil.Anmeldeart != Anmeldeart.Keine)
        {
            throw new ArgumentException(
                $"Die Anmeldeart {profil.Anmeldeart} gibt es für SQLite nicht: eine SQLite-Datei hat "
                + "keine Benutzer; den Zugriff regelt das Dateisystem (Anmeldeart Keine).",
                nameof(profil));
        }

        if (!string.IsNullOrEmpty(kennwort))
        {
            throw new ArgumentException(
                "Eine SQLite-Datei hat kein Kennwort; verschlüsselte Dateien liest der Treiber nicht.",
                nameof(kennwort));
        }

        if (!string.IsNullOrEmpty(profil.Benutzer))
        {
            throw new ArgumentException(
                "Bei SQLite bleibt das Feld Benutzer leer: eine Datei hat keine Benutzer.",
                nameof(profil));
        }

        var quelle = Pfad(profil.Server, "Server");
        var anmeldung = new SqliteConnectionStringBuilder { DataSource = quelle, Mode = SqliteOpenMode.ReadOnly };
        IReadOnlyList<(string Name, string Pfad)> anhaenge = Array.Empty<(string, string)>();
        foreach (var (schluessel, wert) in profil.Optionen)
        {
            // Keys compare ordinally, so "anhaengen" or "pooling" count as unknown and throw.
            if (string.Equals(schluessel, OptionAnhaengen, StringComparison.Ordinal))
            {
                anhaenge = Anhaenge(wert);
            }
            else if (string.Equals(schluessel, OptionPooling, StringComparison.Ordinal))
            {
                // Only these four spellings are accepted; "TRUE" or "1" throw. Without the option,
                // the builder's own default stays.
                anmeldung.Pooling = wert switch
                {
                    "true" or "True" => true,
                    "false" or "False" => false,
                    _ => throw new ArgumentException(
                        $"Die Option Pooling nimmt nur true oder false, nicht „{wert}“.", nameof(profil)),
                };
            }
            else
            {
                throw new ArgumentException(
                    $"Die Option „{schluessel}“ gibt es für SQLite nicht; erlaubt sind nur {OptionAnhaengen} und {OptionPooling}.",
                    nameof(profil));
            }
        }

        // Die Datenbank des Profils ist die Datei selbst; eine haengende Datei unter
        // diesem Namen meint dieselbe Datenbank (lang.html#attachstmt). Das Sitzungsmodell
        // oeffnet sonst nur die Hauptdatei.
        if (!string.IsNullOrEmpty(profil.Datenbank)
            && !string.Equals(profil.Datenbank, "main", StringComparison.OrdinalIgnoreCase)
            && !anhaenge.Any(a => string.Equals(a.Name, profil.Datenbank, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException(
                $"Die Datenbank „{profil.Datenbank}“ gibt es in dieser Datei nicht: die Datei ist main, weitere "
                + "Dateien kommen über die Option Anhaengen.",
                nameof(profil));
        }

        return (anmeldung, anhaenge);
    }

    /// <summary>
    /// Zerlegt <c>Anhaengen</c> in seine <c>name=pfad</c>-Paare, trennt an
    /// <c>|</c> (Leerzeichen werden entfernt), und wehrt den Namen ab, der die
    /// Sitzungssicht nicht tragen kann: <c>main</c> und <c>temp</c> gehoeren der
    /// Sitzung immer, ein Name doppelt sich gross- wie kleingeschrieben nicht,
    /// und Steuerzeichen sowie Ueberlaenge gehoeren nicht in den Befehl.
    /// </summary>
    internal static IReadOnlyList<(string Name, string Pfad)> Anhaenge(string? wert)
    {
        List<(string, string)> angehaengt = [];
        // main and temp are taken from the start, so "Main" or "TEMP" as an attached name is
        // refused like any duplicate.
        HashSet<string> vergeben = new(StringComparer.OrdinalIgnoreCase) { "main", "temp", };
        foreach (var paar in (wert ?? string.Empty).Split('|'))
        {
            // Only leading and trailing whitespace is trimmed; inner spaces stay in the name and
            // path.
            var eintrag = paar.Trim();
            if (eintrag.Length == 0)
            {
                continue;
            }

            // The split is at the first '=', so the path may contain '='. For example,
            // "log=a=b.db" gives name "log" and path "a=b.db". An entry with no '=' or a leading
            // '=' is refused.
            var teilung = eintrag.IndexOf('=', StringComparison.Ordinal);
            if (teilung <= 0)
            {
                throw new ArgumentException(
                    $"Der Eintrag „{eintrag}“ der Option {OptionAnhaengen} hat nicht die Form name=pfad.", nameof(wert));
            }

            var name = eintrag[..teilung].Trim();
            if (name.Length == 0 || name.Length > 128 || name.Any(char.IsControl))
            {
                throw new ArgumentException(
                    $"Der Name „{name}“ der Option {OptionAnhaengen} ist leer, zu lang oder enthält Steuerzeichen.",
                    nameof(wert));
            }

            if (!vergeben.Add(name))
            {
                throw new ArgumentException(
                    $"Der Name „{name}“ der Option {OptionAnhaengen} ist schon vergeben (main und temp sind es immer; "
                    + "Gross- und Kleinschreibung zählt nicht).",
                    nameof(wert));
            }

            // The check runs before adding, so ten entries pass and the 11th is refused. A
            // repeated name reports the duplicate first.
            if (angehaengt.Count == HoechstAngehaengt)
            {
                throw new ArgumentException(
                    $"Die Option {OptionAnhaengen} nennt mehr als {HoechstAngehaengt} Dateien (limits.html: SQLITE_MAX_ATTACHED).",
                    nameof(wert));
            }

            angehaengt.Add((name, Pfad(eintrag[(teilung + 1)..].Trim(), name)));
        }

        return angehaengt;
    }

    private static string Pfad(string angabe, string wofuer)
    {
        try
        {
            return SqliteConnection.PruefePfad(angabe ?? string.Empty);
        }
        catch (SqliteException e)
        {
            // The message starts with "Server" or the attached name, so it shows which path
            // failed.
            throw new ArgumentException($"{wofuer}: {e.Message}", nameof(angabe), e);
        }
    }
}

/// <summary>
/// Prueft, ob ein Text genau eine CREATE-Anweisung der erwarteten Art fuer das
/// erwartete Objekt ist. Liefert den Grund der Ablehnung oder null.
/// </summary>
internal static class Schutzpruefung
{
    internal static string? Grund(string sql, string typ, string name)
    {
        ArgumentNullException.ThrowIfNull(sql);
        List<Token> token;
        try
        {
            token = Lexer.Zerlege(sql);
            if (token.Any(x => x.Art == Tokenart.Fehler))
            {
                return "Der Text enthält ein unvollständiges Literal oder ein unbekanntes Zeichen.";
            }

            // The appended newline ends a trailing -- comment, so only a comment still open at the
            // end can swallow the added semicolon. In that case the last token is not a semicolon,
            // or the count is not exactly one more than before.
            var tippe = Lexer.Zerlege(sql + "\n;");
            if (tippe.Count == 0 || !tippe[^1].IstZeichen(";") || tippe.Count != token.Count + 1)
            {
                return "Der Text endet in einem offenen Kommentar.";
            }
        }
        catch (SqliteException e)
        {
            return $"Der Text lässt sich nicht zerlegen: {e.Message}";
        }

        var i = 0;
        bool Wort(string w)
        {
            if (i < token.Count && token[i].Ist(w))
            {
                i++;
                return true;
            }

            return false;
        }

        if (!Wort("CREATE"))
        {
            return "Der Text beginnt nicht mit CREATE.";
        }

        _ = Wort("TEMP") || Wort("TEMPORARY");
        bool art;
        // typ matches only in lower case; any other value is rejected as the wrong kind.
        switch (typ)
        {
            case "table":
                _ = Wort("VIRTUAL");
                art = Wort("TABLE");
                break;
            case "index":
                _ = Wort("UNIQUE");
                art = Wort("INDEX");
                break;
            case "view":
                art = Wort("VIEW");
                break;
            case "trigger":
                art = Wort("TRIGGER");
                break;
            default:
                art = false;
                break;
        }

        if (!art)
        {
            return $"Der Text ist kein CREATE {typ.ToUpperInvariant()}.";
        }

        if (Wort("IF") && !(Wort("NOT") && Wort("EXISTS")))
        {
            return "Nach IF fehlt NOT EXISTS.";
        }

        if (i >= token.Count || !token[i].IstName)
        {
            return "Dem CREATE fehlt der Name.";
        }

        var gelesen = token[i].Wert;
        i++;
        // A qualified name is compared only by the part after the dot, so both "main.t" and "x.t"
        // match the name t.
        if (i + 1 < token.Count && token[i].IstZeichen(".") && token[i + 1].IstName)
        {
            gelesen = token[i + 1].Wert;
            i += 2;
        }

        if (!Namen.Gleich(gelesen, name))
        {
            return $"Der Text nennt „{gelesen}“ statt „{name}“.";
        }

        // Das Ende der Anweisung ist das erste Semikolon. Bei CREATE TRIGGER hat der
        // Rumpf eigene Semikolons: dort zaehlt der Pruefer ab BEGIN bis zum passenden END.
        var ende = typ == "trigger" ? TriggerEnde(token, i) : token.Count;
        // Only non-trigger statements scan here, from the name to the first semicolon. Without
        // one, ende stays token.Count and the whole text counts as one statement. Tokens between
        // the name and that semicolon are not checked.
        for (var k = typ == "trigger" ? ende + 1 : i; typ != "trigger" && k < token.Count; k++)
        {
            if (token[k].IstZeichen(";"))
            {
                ende = k;
                break;
            }
        }

        if (ende < 0)
        {
            return "Zum BEGIN des Triggers fehlt das passende END.";
        }

        // Exactly one semicolon after the statement is consumed. So "CREATE TABLE t(a);;" is
        // rejected as further text, while a text without a closing semicolon passes.
        if (ende < token.Count && token[ende].IstZeichen(";"))
        {
            ende++;
        }

        return ende == token.Count ? null : "Nach der Anweisung folgt weiterer Text (eine zweite Anweisung).";
    }

    /// <summary>
    /// Das Ende des Trigger-Rumpfs (lang.html#createtrigger): ab dem ersten BEGIN
    /// zaehlen CASE und END; das END ohne offenes CASE schliesst den Rumpf. Liefert
    /// den Index nach diesem END, -1 ohne BEGIN oder ohne passendes END.
    /// </summary>
    private static int TriggerEnde(List<Token> t, int ab)
    {
        var begin = -1;
        for (var i = ab; i < t.Count; i++)
        {
            if (t[i].Ist("BEGIN"))
            {
                begin = i;
                break;
            }
        }

        if (begin < 0)
        {
            return -1;
        }

        // For example, in "BEGIN SELECT CASE WHEN x THEN 1 END; END" the CASE raises the count to
        // 1, the first END lowers it, and the second END closes the body.
        var schachtel = 0;
        for (var i = begin + 1; i < t.Count; i++)
        {
            if (t[i].Ist("CASE"))
            {
                schachtel++;
            }
            else if (t[i].Ist("END"))
            {
                if (schachtel == 0)
                {
                    return i + 1;
                }

                schachtel--;
            }
        }

        return -1;
    }
}
