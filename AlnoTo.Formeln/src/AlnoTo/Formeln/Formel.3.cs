/*
 * Parses spreadsheet-style formula text into an immutable tree of Knoten records and evaluates
 * that tree against an IFormelKontext, which supplies fields, cells, names, a culture and the
 * current time. Parse runs the tokenizer Zerlege and then the recursive-descent Parser, and wraps
 * the root in a Formel whose constructor walks the tree once to list the fields, cell references,
 * names and functions it uses. A FormelAusnahme raised while parsing becomes an invalid Formel
 * that carries the message and the text offset, so Parse itself does not throw for bad input.
 * Auswerten creates a Rechner that walks the tree; Pruefe turns error values met on the way into
 * FormelAusnahme so they propagate, and Auswerten turns whatever escapes back into an error value.
 * Conversion between DateTime and Excel serial numbers is public, and the evaluator uses it
 * wherever dates meet numbers.
 */
using System.Globalization;
using System.Text;

namespace AlnoTo.Formeln;

/// <summary>
/// Eine geparste Formel (Excel-aehnlich, ohne fuehrendes <c>=</c>).
/// Geparste Formeln sind unveraenderlich und koennen beliebig oft ausgewertet werden.
/// </summary>
public sealed partial class Formel
{
    /// <summary>
    /// Upper bound for the parser's nesting counter _tiefe; going past it gives a parse error at
    /// the offending offset instead of unbounded recursion. Parentheses, function arguments, unary
    /// signs and exponents each add one level, and the outer Ausdruck call adds one, so "((((1))))"
    /// uses five levels.
    /// </summary>
    private const int MaxTiefe = 256;

    /// <summary>
    /// Root of the parsed tree; it is null exactly when parsing failed, which is what IstGueltig,
    /// Auswerten and AlleBezuege test.
    /// </summary>
    private readonly Knoten? _wurzel;

    /// <summary>
    /// Read-only access to the root for code in the same assembly; the tree records are immutable,
    /// so handing out the root does not let callers change the formula.
    /// </summary>
    internal Knoten? Wurzel => _wurzel;

    /// <summary>
    /// Stelle (0-basiert) im Formeltext, an der das Parsen scheiterte; sonst -1.
    /// </summary>
    public int FehlerStelle { get; } = -1;

    /// <summary>
    /// Verwendete Namen von Feldern (<c>[Netto]</c>), in Auftretens-Reihenfolge, ohne Duplikate.
    /// </summary>
    public IReadOnlyList<string> Felder { get; } = Array.Empty<string>();

    /// <summary>
    /// Verwendete Zellbezuege in Auftretens-Reihenfolge. Benannte Bezuege sind nicht
    /// enthalten; <see cref="AlleBezuege"/> loest sie auf.
    /// </summary>
    public IReadOnlyList<FormelBezug> Bezuege { get; } = Array.Empty<FormelBezug>();

    /// <summary>
    /// Namen, die ohne <c>(</c> stehen (benannte Bezuege), in Auftretens-Reihenfolge, ohne Duplikate.
    /// </summary>
    public IReadOnlyList<string> Namen { get; } = Array.Empty<string>();

    /// <summary>
    /// Verwendete Funktionen in Auftretens-Reihenfolge, ohne Duplikate.
    /// </summary>
    public IReadOnlyList<string> Funktionen { get; } = Array.Empty<string>();

    /// <summary>
    /// Parse creates each Formel through this constructor, passing either a root and no message or
    /// no root plus the message and the already shifted offset. When wurzel is null the four lists
    /// keep their empty-array defaults, so an invalid formula reports no fields, references, names
    /// or functions.
    /// </summary>
    private Formel(string text, Knoten? wurzel, string? fehler, int fehlerStelle = -1)
    {
        Text = text;
        _wurzel = wurzel;
        Fehlermeldung = fehler;
        FehlerStelle = fehlerStelle;
        if (wurzel is null) return;
        var felder = new List<string>();
        var bezuege = new List<FormelBezug>();
        var namen = new List<string>();
        var funktionen = new List<string>();
        // One walk fills all four lists at once; Sammle decides the order and the duplicate rule
        // for each list.
        Sammle(wurzel, felder, bezuege, namen, funktionen);
        Felder = felder;
        Bezuege = bezuege;
        Namen = namen;
        Funktionen = funktionen;
    }

    /// <summary>
    /// Der Formeltext, so wie er an <see cref="Parse"/> uebergeben wurde.
    /// </summary>
    public string Text { get; }

    /// <summary>
    /// <c>true</c>, wenn der Ausdruck geparst werden konnte. Die Funktionsnamen werden dabei noch
    /// nicht geprueft, ein unbekannter Name faellt erst bei <see cref="Auswerten"/> auf.
    /// </summary>
    public bool IstGueltig => _wurzel is not null;

    /// <summary>
    /// Fehlermeldung des Parsens; <c>null</c>, wenn die Formel gueltig ist.
    /// </summary>
    public string? Fehlermeldung { get; }

    /// <summary>
    /// Parst eine Formel. Ein fuehrendes <c>=</c> und vorangestellte Leerzeichen werden entfernt.
    /// </summary>
    public static Formel Parse(string? text)
    {
        // A null text is treated as an empty one. The empty token list then holds only the Ende
        // token, which Einfach rejects as an unexpected token, so the result is an invalid Formel
        // with offset 0 plus the prefix.
        text ??= "";
        // Die Stelle muss sich auf den tatsaechlich gemeinten Text beziehen: beim Abschneiden mit-zaehlen.
        var praefix = 0;
        try
        {
            var inhalt = text.TrimStart().TrimStart('=');
            // praefix counts everything removed in front, including several '=' signs: for "
            // ==1+" the content is "1+" and praefix is 4, so the error that Einfach finds at
            // content offset 2 (the end token) is reported at 6 in the original text.
            praefix = text.Length - inhalt.Length;
            // Tokenizing finishes before parsing starts, so an unexpected character anywhere in
            // the text is reported before any grammar error.
            var parser = new Parser(Zerlege(inhalt));
            var wurzel = parser.Ausdruck();
            // Ende rejects leftover tokens; without it "1 2" would quietly parse as 1, and a
            // second comparison such as the "<3" in "1<2<3" would be ignored.
            parser.Ende();
            return new Formel(text, wurzel, null);
        }
        catch (FormelAusnahme ausnahme)
        {
            // A negative Stelle means the exception carried no position, as from Zellbezug, so -1
            // is kept rather than being shifted by the prefix.
            return new Formel(text, null, ausnahme.Message, ausnahme.Stelle < 0 ? -1 : ausnahme.Stelle + praefix);
        }
    }

    /// <summary>
    /// Parst und wertet in einem Schritt aus.
    /// </summary>
    public static FormelWert Auswerten(string? text, IFormelKontext kontext)
        => Parse(text).Auswerten(kontext);

    /// <summary>
    /// Wertet die geparste Formel aus.
    /// </summary>
    public FormelWert Auswerten(IFormelKontext kontext)
    {
        // A null context is a caller error and throws; problems from this point on are returned as
        // error values instead.
        ArgumentNullException.ThrowIfNull(kontext);
        // An unparsable formula evaluates to a FormelFehler.Wert error whose message is the parse
        // message.
        if (_wurzel is null) return FormelWert.Fehlerwert(FormelFehler.Wert, Fehlermeldung);
        try
        {
            // A new Rechner is created for each evaluation over the given context, so one parsed
            // Formel can be evaluated many times and against different contexts.
            var wert = new Rechner(kontext).Wert(_wurzel);
            // Keine Nicht-Zahl (NaN/Infinity) ins Ergebnis lassen.
            if (wert.Art == FormelArt.Zahl && !double.IsFinite(wert.Zahl))
                return FormelWert.Fehlerwert(FormelFehler.Zahl, "Nicht-endliches Ergebnis (z. B. Division durch 0).");
            return wert;
        }
        catch (FormelAusnahme ausnahme)
        {
            // Error values met inside the tree arrive here as FormelAusnahme, because Pruefe and
            // the conversions throw them, so the first error reached ends evaluation and its kind
            // and message become the result.
            return FormelWert.Fehlerwert(ausnahme.Fehler, ausnahme.Message);
        }
        catch (ArgumentException ausnahme)
        {
            // ArgumentException covers .NET range failures, for example an
            // ArgumentOutOfRangeException from DateTime.AddMonths in EDATE or from AddMilliseconds
            // in PlusTage when a date is moved beyond DateTime's limits; these are reported as
            // FormelFehler.Zahl.
            return FormelWert.Fehlerwert(FormelFehler.Zahl, ausnahme.Message);
        }
    }

    /// <summary>
    /// Alle Zellbezuege der Formel, in Auftretens-Reihenfolge. Im Gegensatz zu
    /// <see cref="Bezuege"/> werden benannte Bezuege nach dem aktuellen Stand des
    /// Kontexts aufgeloest; unbekannte Namen entfallen.
    /// </summary>
    public IReadOnlyList<FormelBezug> AlleBezuege(IFormelKontext kontext)
    {
        // Unlike Bezuege this needs the context, because each name is resolved through
        // kontext.Name at call time, so the result follows the context's current names.
        ArgumentNullException.ThrowIfNull(kontext);
        var liste = new List<FormelBezug>();
        // An invalid formula yields an empty list; duplicates are kept, and a name is resolved
        // again at each of its occurrences.
        if (_wurzel is not null) SammleBezuege(_wurzel, kontext, liste);
        return liste;
    }

    /// <inheritdoc />
    public override string ToString() => Text;

    // --- Excel-Datumswerte ------------------------------------------------------------
    //
    // Excel zaehlt den 29.2.1900 mit, den es nicht gibt: ab dem 1.3.1900 liegt die
    // Seriennummer einen Tag hoeher als die reine Tageszahl seit dem 31.12.1899.
    private static readonly DateTime Excel1900Epoch = new(1899, 12, 31);
    /// <summary>
    /// From this day on one extra day is added; the comparison uses the full DateTime, so any time
    /// on the cutoff day already counts as after it.
    /// </summary>
    private static readonly DateTime Excel1900LeapBugCutoff = new(1900, 3, 1);

    /// <summary>
    /// Seriennummer dieses Datums im Seriennummernsystem von Excel (Tag 1 = 1900-01-01,
    /// inkl. des 1900-Schaltjahrs-Fehlers von 1-2-3). Der Zeitanteil wird bruchteilig dranhaengt.
    /// </summary>
    public static double ExcelSeriennummer(DateTime datum)
    {
        // Whole days since the epoch plus the time of day as a fraction: the day after the epoch
        // at 18:00 gives 1 + 0.75 = 1.75, the last day of February 1900 gives 59, and the cutoff
        // day gives 60 + 1 = 61, so serial 60 is skipped by this direction.
        var tage = (datum.Date - Excel1900Epoch).Days + datum.TimeOfDay.TotalDays;
        return datum >= Excel1900LeapBugCutoff ? tage + 1 : tage;
    }

    /// <summary>
    /// Umkehrung von <see cref="ExcelSeriennummer"/>; die Seriennummer 60 (der nicht
    /// existierende 29.2.1900) ergibt den 28.2.1900.
    /// </summary>
    public static DateTime ExcelDatum(double seriennummer)
    {
        // Non-finite and out-of-range serial numbers are rejected up front as FormelFehler.Zahl,
        // before AddDays or AddTicks could be reached with them.
        if (!double.IsFinite(seriennummer) || seriennummer < -693000 || seriennummer > 2958465)
            throw new FormelAusnahme(FormelFehler.Zahl, "Keine Seriennummer eines Datums.");
        // Floor rather than truncation keeps negative serials consistent: -0.25 gives day -1 with
        // a fraction of 0.75.
        var tage = Math.Floor(seriennummer);
        var bruch = seriennummer - tage;
        var tag = (int)tage;
        // Numerisches Rauschen um die Tagesgrenze separat behandeln.
        if (bruch < 1e-9 || bruch > 1 - 1e-9)
        {
            // A value within a billionth of a day of a whole number is snapped to that day and its
            // time dropped, so 44999.9999999999 becomes day 45000 at midnight instead of a moment
            // before it.
            tag = (int)Math.Round(seriennummer, MidpointRounding.AwayFromZero);
            bruch = 0;
        }
        // Serial 60 is the day only the Excel count contains; it is mapped to the day before it.
        if (tag == 60) return new DateTime(1900, 2, 28);
        // Serials from 61 up are moved back one day to undo the counted leap day, so 61 becomes
        // epoch plus 60 days, the first of March; serials up to 59 are used directly.
        var datum = Excel1900Epoch.AddDays(tag >= 61 ? tag - 1 : tag);
        // The fraction becomes ticks, rounded to the nearest tick: 0.5 adds 432,000,000,000 ticks,
        // twelve hours.
        return bruch == 0 ? datum : datum.AddTicks((long)Math.Round(bruch * TimeSpan.TicksPerDay));
    }

    // --- Zellbezuege aus Texten -------------------------------------------------------

    /// <summary>
    /// Liest einen nackten Zellbezug oder Bereich (<c>B6</c>, <c>B6:C7</c>, <c>$B$6</c>),
    /// sonst <c>null</c>.
    /// </summary>
    internal static FormelBezug? LiesBezug(string? text)
    {
        // Null, empty or blank input is not a reference.
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            // The full tokenizer is reused, so "$" signs and lower-case letters are accepted and
            // any tokenizer exception just means no bare reference; the trailing Ende token is why
            // the expected counts are 2 and 4.
            var tokens = Zerlege(text.Trim());
            if (tokens.Count == 2 && tokens[0].Art == Tokenart.Zelle)
                return new FormelBezug(tokens[0].Zeile, tokens[0].Spalte);
            // Only the exact shape cell, ':', cell qualifies as a range; text such as "B6+1" or a
            // plain name yields null.
            if (tokens.Count == 4 && tokens[0].Art == Tokenart.Zelle && tokens[1].Art == Tokenart.Operator
                && tokens[1].Text == ":" && tokens[2].Art == Tokenart.Zelle)
                return Bereich(tokens[0], tokens[2]);
        }
        catch (FormelAusnahme)
        {
            // kein nackter Bezug
        }
        return null;
    }

    /// <summary>
    /// Orders the corners so reversed ranges work: C7:B6 and B6:C7 both give rows 6 to 7 and
    /// columns 2 to 3.
    /// </summary>
    private static FormelBezug Bereich(Token a, Token b)
        => new(Math.Min(a.Zeile, b.Zeile), Math.Min(a.Spalte, b.Spalte),
               Math.Max(a.Zeile, b.Zeile), Math.Max(a.Spalte, b.Spalte));

    /// <summary>
    /// Walks the tree in order, recording a function's name before its arguments and a left operand
    /// before the right one, which defines the order of appearance. Fields are deduplicated
    /// case-insensitively, keeping the first spelling; names and function names are compared
    /// ordinally; cell references are not deduplicated. WertKnoten literals add nothing.
    /// </summary>
    private static void Sammle(Knoten knoten, List<string> felder, List<FormelBezug> bezuege, List<string> namen, List<string> funktionen)
    {
        switch (knoten)
        {
            case FeldKnoten f:
                if (!felder.Contains(f.Name, StringComparer.OrdinalIgnoreCase)) felder.Add(f.Name);
                break;
            case BezugKnoten b:
                bezuege.Add(b.Bezug);
                break;
            case NameKnoten n:
                if (!namen.Contains(n.Name)) namen.Add(n.Name);
                break;
            case VorzeichenKnoten v:
                Sammle(v.Wert, felder, bezuege, namen, funktionen);
                break;
            case OperatorKnoten o:
                Sammle(o.Links, felder, bezuege, namen, funktionen);
                Sammle(o.Rechts, felder, bezuege, namen, funktionen);
                break;
            case AufrufKnoten a:
                // Upper-casing makes the deduplication of function names independent of the
                // spelling stored in the node.
                var name = a.Name.ToUpperInvariant();
                if (!funktionen.Contains(name)) funktionen.Add(name);
                foreach (var argument in a.Argumente)
                    Sammle(argument, felder, bezuege, namen, funktionen);
                break;
        }
    }

    /// <summary>
    /// Same walk as Sammle, limited to references; a name the context cannot resolve is dropped
    /// here, whereas evaluating it raises FormelFehler.Name.
    /// </summary>
    private static void SammleBezuege(Knoten knoten, IFormelKontext kontext, List<FormelBezug> liste)
    {
        switch (knoten)
        {
            case BezugKnoten b:
                liste.Add(b.Bezug);
                break;
            case NameKnoten n:
                if (kontext.Name(n.Name) is { } bezug) liste.Add(bezug);
                break;
            case VorzeichenKnoten v:
                SammleBezuege(v.Wert, kontext, liste);
                break;
            case OperatorKnoten o:
                SammleBezuege(o.Links, kontext, liste);
                SammleBezuege(o.Rechts, kontext, liste);
                break;
            case AufrufKnoten a:
                foreach (var argument in a.Argumente)
                    SammleBezuege(argument, kontext, liste);
                break;
        }
    }

    // --- Tokenizer --------------------------------------------------------------------

    private enum Tokenart { Zahl, Zelle, Name, Feld, Operator, Text, Fehlerwert, Ende }

    /// <summary>
    /// Zahl holds the value of a number literal and, for Fehlerwert tokens, the error kind stored
    /// as a number; Zeile and Spalte are set only for cell tokens; Stelle is the 0-based start
    /// offset used in error positions.
    /// </summary>
    private readonly record struct Token(Tokenart Art, string Text, double Zahl, int Zeile, int Spalte, int Stelle);

    /// <summary>
    /// Error literals are matched against this table, built once from every FormelFehler except
    /// Keiner with FormelWert.Code as the spelling. The first entry in enum order whose code is a
    /// case-insensitive prefix of the remaining text wins, so the enum order decides whenever one
    /// code begins with another.
    /// </summary>
    private static readonly (string Code, FormelFehler Fehler)[] Fehlercodes = Enum.GetValues<FormelFehler>()
        .Where(f => f != FormelFehler.Keiner)
        .Select(f => (FormelWert.Code(f), f))
        .ToArray();

    /// <summary>
    /// Makes a single left-to-right pass; each branch starts at stelle and leaves i just past its
    /// token. The list ends with an Ende token at text.Length, so the parser can read a current
    /// token at every step and errors at the end get a position.
    /// </summary>
    private static List<Token> Zerlege(string text)
    {
        var tokens = new List<Token>();
        var i = 0;
        while (i < text.Length)
        {
            var zeichen = text[i];
            var stelle = i;
            if (char.IsWhiteSpace(zeichen))
            {
                i++;
            }
            else if (zeichen is '"' or '[')
            {
                // Text in "..." oder Feld in [...]; das Schlusszeichen doppelt geschrieben steht fuer sich selbst.
                var schluss = zeichen == '"' ? '"' : ']';
                // Skips the opening character; the loop then copies characters until it meets a
                // closing character that is not doubled.
                i++;
                var inhalt = new StringBuilder();
                var geschlossen = false;
                while (i < text.Length)
                {
                    if (text[i] == schluss)
                    {
                        // A doubled closing character stands for one such character: "a""b" yields
                        // the text a"b, and [x]]y] the field name x]y.
                        if (i + 1 < text.Length && text[i + 1] == schluss)
                        {
                            inhalt.Append(schluss);
                            i += 2;
                            continue;
                        }
                        i++;
                        geschlossen = true;
                        break;
                    }
                    inhalt.Append(text[i++]);
                }
                // Reaching the end of the text without a closing character is an error at the
                // opening character's offset.
                if (!geschlossen)
                    throw new FormelAusnahme(FormelFehler.Wert, zeichen == '"' ? "Nicht geschlossenes Textliteral." : "Nicht geschlossenes Feld (] fehlt).", stelle);
                if (zeichen == '"')
                {
                    // Text literals keep their spaces, while field names are trimmed below, so [
                    // Netto ] and [Netto] name the same field.
                    tokens.Add(new Token(Tokenart.Text, inhalt.ToString(), 0, 0, 0, stelle));
                }
                else
                {
                    var name = inhalt.ToString().Trim();
                    if (name.Length == 0)
                        throw new FormelAusnahme(FormelFehler.Wert, "Ein Feld braucht einen Namen.", stelle);
                    tokens.Add(new Token(Tokenart.Feld, name, 0, 0, 0, stelle));
                }
            }
            else if (char.IsDigit(zeichen) || zeichen == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1]))
            {
                while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.')) i++;
                // A number starts at a digit or at a '.' followed by a digit and then takes every
                // following digit and dot, so "1.5" and ".5" parse while "1.2.3" is taken whole
                // and rejected by TryParse. The invariant culture fixes '.' as the decimal
                // separator, since ',' separates arguments.
                var ziffern = text[stelle..i];
                if (!double.TryParse(ziffern, NumberStyles.Float, CultureInfo.InvariantCulture, out var zahl))
                    throw new FormelAusnahme(FormelFehler.Wert, "Ungueltige Zahl: " + ziffern, stelle);
                tokens.Add(new Token(Tokenart.Zahl, ziffern, zahl, 0, 0, stelle));
            }
            else if (zeichen == '#')
            {
                // Compares the known codes with the text starting at i, ignoring case; see
                // Fehlercodes for which code wins.
                var code = Fehlercodes.FirstOrDefault(c => string.Compare(text, i, c.Code, 0, c.Code.Length, StringComparison.OrdinalIgnoreCase) == 0);
                // The default tuple has a null Code, meaning no entry matched.
                if (code.Code is null)
                    throw new FormelAusnahme(FormelFehler.Wert, $"Unbekannter Fehlerwert bei Stelle {i + 1}.", stelle);
                // The error kind is stored in the token's Zahl slot; Einfach casts it back to
                // FormelFehler.
                tokens.Add(new Token(Tokenart.Fehlerwert, code.Code, (byte)code.Fehler, 0, 0, stelle));
                // Advances by exactly the matched code's length, so anything after the code starts
                // a new token.
                i += code.Code.Length;
            }
            else if (char.IsLetter(zeichen) || zeichen == '$')
            {
                // Buchstaben (auch mit '.' dazwischen), optional '$', dann Ziffern: mit Ziffern ein Zellbezug, sonst ein Name.
                if (text[i] == '$') i++;
                // Letters extend the word; a '.' is taken only between two letters, so ERROR.TYPE
                // stays one name while "A." stops before the dot.
                while (i < text.Length && (char.IsLetter(text[i])
                    || text[i] == '.' && i > stelle && i + 1 < text.Length && char.IsLetter(text[i + 1])))
                    i++;
                // A second optional '$' before the digits allows $B$6, B$6 and $B6.
                if (i < text.Length && text[i] == '$') i++;
                // If digits follow the letters the word is a cell: B6, $B$6 and b6 all become
                // cells with the '$' removed, while SUM, TRUE or ERROR.TYPE become names.
                var ziffernStart = i;
                while (i < text.Length && char.IsDigit(text[i])) i++;
                var wort = text[stelle..i].Replace("$", string.Empty);
                if (i > ziffernStart)
                {
                    var (zeile, spalte) = Zellbezug(wort);
                    tokens.Add(new Token(Tokenart.Zelle, wort, 0, zeile, spalte, stelle));
                }
                else
                {
                    // Names are upper-cased here, which lets Einfach test for TRUE and FALSE and
                    // lets Aufruf switch on upper-case function names.
                    tokens.Add(new Token(Tokenart.Name, wort.ToUpperInvariant(), 0, 0, 0, stelle));
                }
            }
            else if (i + 1 < text.Length && text.Substring(i, 2) is "<=" or ">=" or "<>")
            {
                // Two-character comparison operators are checked before single characters, so "<="
                // is not split into "<" and "=".
                tokens.Add(new Token(Tokenart.Operator, text.Substring(i, 2), 0, 0, 0, stelle));
                i += 2;
            }
            else if ("+-*/^()=<>,:&".IndexOf(zeichen) >= 0)
            {
                // Single-character operators; ',' separates function arguments and ':' joins the
                // two corners of a range.
                tokens.Add(new Token(Tokenart.Operator, zeichen.ToString(), 0, 0, 0, stelle));
                i++;
            }
            else
            {
                // Any other character ends tokenizing with an error at its offset.
                throw new FormelAusnahme(FormelFehler.Wert, $"Unerwartetes Zeichen: {zeichen}", stelle);
            }
        }
        tokens.Add(new Token(Tokenart.Ende, string.Empty, 0, 0, 0, text.Length));
        return tokens;
    }

    /// <summary>
    /// Zeile und Spalte (beide 1-basiert) eines Zellbezugs wie <c>B6</c>.
    /// </summary>
    private static (int Zeile, int Spalte) Zellbezug(string wort)
    {
        // Columns are read as bijective base 26 (A is 1, Z is 26, AA is 27), so "AB6" gives column
        // 1*26+2 = 28 and row 6. Each cap is checked after every step, so the next multiplication
        // by 26 or 10 stays within int; these exceptions carry no offset.
        var i = 0;
        var spalte = 0;
        var zeile = 0;
        while (i < wort.Length && char.IsLetter(wort[i]))
        {
            spalte = spalte * 26 + (char.ToUpperInvariant(wort[i]) - 'A' + 1);
            if (spalte > 1000000) throw new FormelAusnahme(FormelFehler.Wert, "Ungueltiger Zellbezug: " + wort);
            i++;
        }
        while (i < wort.Length && char.IsDigit(wort[i]))
        {
            zeile = zeile * 10 + (wort[i] - '0');
            if (zeile > 100000000) throw new FormelAusnahme(FormelFehler.Wert, "Ungueltiger Zellbezug: " + wort);
            i++;
        }
        // A row of zero, as in "A0", or a word without letters, as "$5" becomes once the '$' is
        // removed, is rejected.
        if (spalte <= 0 || zeile <= 0)
            throw new FormelAusnahme(FormelFehler.Wert, "Ungueltiger Zellbezug: " + wort);
        return (zeile, spalte);
    }

    // --- Knoten -----------------------------------------------------------------------

    internal abstract record Knoten;
    /// <summary>
    /// Literals, including TRUE, FALSE and error literals, become WertKnoten; field, reference and
    /// name nodes are resolved through the context only when evaluated.
    /// </summary>
    internal sealed record WertKnoten(FormelWert Wert) : Knoten;
    internal sealed record FeldKnoten(string Name) : Knoten;
    internal sealed record BezugKnoten(FormelBezug Bezug) : Knoten;
    internal sealed record NameKnoten(string Name) : Knoten;
    /// <summary>
    /// Zeichen is '+' or '-'; the operand is converted to a number either way.
    /// </summary>
    internal sealed record VorzeichenKnoten(char Zeichen, Knoten Wert) : Knoten;
    /// <summary>
    /// Zeichen is the operator text: a comparison, '&amp;', '+', '-', '*', '/' or '^'.
    /// </summary>
    internal sealed record OperatorKnoten(string Zeichen, Knoten Links, Knoten Rechts) : Knoten;
    /// <summary>
    /// Arguments in source order; the list is empty for a call such as TODAY().
    /// </summary>
    internal sealed record AufrufKnoten(string Name, IReadOnlyList<Knoten> Argumente) : Knoten;

    // --- Parser -----------------------------------------------------------------------

    private sealed class Parser
    {
        /// <summary>
        /// Tokens from Zerlege, ending with the Ende token.
        /// </summary>
        private readonly List<Token> tokens;
        /// <summary>
        /// Index of the current token; it only moves forward.
        /// </summary>
        private int _pos;
        /// <summary>
        /// Current nesting level; each increment is undone in a finally block, so the level returns
        /// to its earlier value after each nested part, even when an exception unwinds the
        /// recursion.
        /// </summary>
        private int _tiefe;

        public Parser(List<Token> tokens) => this.tokens = tokens;

        private Token Aktuell => tokens[_pos];

        private bool Ist(string op) => Aktuell.Art == Tokenart.Operator && Aktuell.Text == op;

        /// <summary>
        /// Parses a full expression at the top level, inside parentheses and for each function
        /// argument; each of these entries counts as one nesting level.
        /// </summary>
        public Knoten Ausdruck()
        {
            if (++_tiefe > MaxTiefe)
                throw new FormelAusnahme(FormelFehler.Wert, "Die Formel ist zu tief verschachtelt.", Aktuell.Stelle);
            try
            {
                return Vergleich();
            }
            finally
            {
                _tiefe--;
            }
        }

        /// <summary>
        /// Called after the top-level expression; any token other than Ende is reported at its
        /// offset.
        /// </summary>
        public void Ende()
        {
            if (Aktuell.Art != Tokenart.Ende)
                throw new FormelAusnahme(FormelFehler.Wert, "Unerwartetes Token nach der Formel: " + Aktuell.Text, Aktuell.Stelle);
        }

        /// <summary>
        /// Comparison binds loosest and is not repeated, so in "1&lt;2&lt;3" the "&lt;3" is left
        /// over and Ende reports it.
        /// </summary>
        private Knoten Vergleich()
        {
            var links = Verbinden();
            if (Aktuell.Art == Tokenart.Operator
                && Aktuell.Text is "=" or "<>" or "<" or ">" or "<=" or ">=")
            {
                var op = Aktuell.Text;
                _pos++;
                return new OperatorKnoten(op, links, Verbinden());
            }
            return links;
        }

        /// <summary>
        /// '&amp;' binds looser than '+' and '-', so "1+2&amp;3" joins the results of 1+2 and 3,
        /// giving the text "33"; the loop makes chains left-associative.
        /// </summary>
        private Knoten Verbinden()
        {
            var links = Summe();
            while (Ist("&"))
            {
                _pos++;
                links = new OperatorKnoten("&", links, Summe());
            }
            return links;
        }

        /// <summary>
        /// Left-associative loop: "10-3-2" builds (10-3)-2 = 5, not 10-(3-2).
        /// </summary>
        private Knoten Summe()
        {
            var links = Produkt();
            while (Aktuell.Art == Tokenart.Operator && Aktuell.Text is "+" or "-")
            {
                var op = Aktuell.Text;
                _pos++;
                links = new OperatorKnoten(op, links, Produkt());
            }
            return links;
        }

        /// <summary>
        /// The same loop for '*' and '/': "8/4/2" is (8/4)/2 = 1.
        /// </summary>
        private Knoten Produkt()
        {
            var links = Vorzeichen();
            while (Aktuell.Art == Tokenart.Operator && Aktuell.Text is "*" or "/")
            {
                var op = Aktuell.Text;
                _pos++;
                links = new OperatorKnoten(op, links, Vorzeichen());
            }
            return links;
        }

        private Knoten Vorzeichen()
        {
            // A unary sign binds looser than ^, so -2^2 is -(2^2) = -4. Nested signs recurse
            // without passing through Ausdruck, so they are counted against MaxTiefe here.
            if (Aktuell.Art == Tokenart.Operator && Aktuell.Text is "-" or "+")
            {
                if (++_tiefe > MaxTiefe)
                    throw new FormelAusnahme(FormelFehler.Wert, "Die Formel ist zu tief verschachtelt.", Aktuell.Stelle);
                var zeichen = Aktuell.Text[0];
                _pos++;
                try
                {
                    // Recursing into Vorzeichen lets signs stack: "--3" is -(-3) = 3, and each
                    // sign counts one nesting level.
                    return new VorzeichenKnoten(zeichen, Vorzeichen());
                }
                finally
                {
                    _tiefe--;
                }
            }
            return Potenz();
        }

        private Knoten Potenz()
        {
            var basis = Einfach();
            // Only one '^' is consumed here; a further '^' in the exponent is handled by the
            // recursion through Vorzeichen and Potenz, so "2^3^2" is 2^(3^2) = 512.
            if (Ist("^"))
            {
                _pos++;
                // Rechts-assoziativ; der Exponent darf ein Vorzeichen tragen (2^-1).
                if (++_tiefe > MaxTiefe)
                    throw new FormelAusnahme(FormelFehler.Wert, "Die Formel ist zu tief verschachtelt.", Aktuell.Stelle);
                try
                {
                    return new OperatorKnoten("^", basis, Vorzeichen());
                }
                finally
                {
                    _tiefe--;
                }
            }
            return basis;
        }

        /// <summary>
        /// Parses a single operand: a literal, field, cell or range, name, function call or
        /// parenthesised expression.
        /// </summary>
        private Knoten Einfach()
        {
            var t = Aktuell;
            switch (t.Art)
            {
                case Tokenart.Zahl:
                    _pos++;
                    return new WertKnoten(FormelWert.Aus(t.Zahl));
                case Tokenart.Text:
                    _pos++;
                    return new WertKnoten(FormelWert.Aus(t.Text));
                case Tokenart.Fehlerwert:
                    _pos++;
                    // Reverses the numeric storage done in Zerlege to recover the FormelFehler of
                    // an error literal.
                    return new WertKnoten(FormelWert.Fehlerwert((FormelFehler)(int)t.Zahl));
                case Tokenart.Feld:
                    _pos++;
                    return new FeldKnoten(t.Text);
                case Tokenart.Zelle:
                    _pos++;
                    // A cell followed by ':' must be followed by a second cell; ranges are built
                    // only from two literal cells, never from names.
                    if (!Ist(":"))
                        return new BezugKnoten(new FormelBezug(t.Zeile, t.Spalte));
                    _pos++;
                    if (Aktuell.Art != Tokenart.Zelle)
                        throw new FormelAusnahme(FormelFehler.Wert, "Nach ':' wird ein Zellbezug erwartet.", Aktuell.Stelle);
                    var ende = Aktuell;
                    _pos++;
                    // Bereich puts the corners in order.
                    return new BezugKnoten(Bereich(t, ende));
                case Tokenart.Name:
                    _pos++;
                    // Without '(' a name is TRUE, FALSE or a named reference; with '(' even TRUE
                    // is parsed as a function call.
                    if (!Ist("("))
                    {
                        // Ohne Klammer ist es ein Name, der ueber den Kontext zu einem Bezug aufgeloest wird.
                        return t.Text == "TRUE" ? new WertKnoten(FormelWert.Aus(true))
                            : t.Text == "FALSE" ? new WertKnoten(FormelWert.Aus(false))
                            : new NameKnoten(t.Text);
                    }
                    _pos++;
                    var argumente = new List<Knoten>();
                    // Empty parentheses give a call without arguments; otherwise arguments are
                    // comma-separated full expressions, so "SUM(1,)" fails in Einfach at the ')'.
                    if (!Ist(")"))
                    {
                        argumente.Add(Ausdruck());
                        while (Ist(","))
                        {
                            _pos++;
                            argumente.Add(Ausdruck());
                        }
                    }
                    Erwarte(")");
                    // The name is not checked here; an unknown function is reported only when
                    // Rechner.Aufruf runs.
                    return new AufrufKnoten(t.Text, argumente);
                // Parentheses leave no node of their own; grouping lives only in the shape of the
                // tree.
                case Tokenart.Operator when t.Text == "(":
                    _pos++;
                    var knoten = Ausdruck();
                    Erwarte(")");
                    return knoten;
            }
            // Anything else, including Ende and a misplaced operator, is an unexpected token at
            // its offset.
            throw new FormelAusnahme(FormelFehler.Wert, "Unerwartetes Token: " + t.Text, t.Stelle);
        }

        /// <summary>
        /// Consumes exactly the given operator or reports what was found instead, at that token's
        /// offset.
        /// </summary>
        private void Erwarte(string op)
        {
            if (!Ist(op)) throw new FormelAusnahme(FormelFehler.Wert, $"'{op}' erwartet, aber '{Aktuell.Text}' gefunden.", Aktuell.Stelle);
            _pos++;
        }
    }

    // --- Auswerter --------------------------------------------------------------------

    private sealed partial class Rechner
    {
        /// <summary>
        /// Context used for every field, cell, name, culture and time lookup during one evaluation.
        /// </summary>
        private readonly IFormelKontext kontext;

        public Rechner(IFormelKontext kontext) => this.kontext = kontext;

        /// <summary>
        /// Every node evaluates to one FormelWert. Values from literals, fields and cells pass
        /// through Pruefe, so an error value ends evaluation by exception. A range, or a name
        /// resolving to one, is rejected here; ranges are read only where functions obtain them
        /// through AlsBezug.
        /// </summary>
        public FormelWert Wert(Knoten knoten) => knoten switch
        {
            WertKnoten w => Pruefe(w.Wert),
            FeldKnoten f => Pruefe(kontext.Feld(f.Name)),
            BezugKnoten b => b.Bezug.IstZelle
                ? Pruefe(kontext.Zelle(b.Bezug.Zeile1, b.Bezug.Spalte1))
                : throw new FormelAusnahme(FormelFehler.Wert, "Ein Bereich ist hier nicht als einzelner Wert erlaubt."),
            NameKnoten n => Bezug(n) is { IstZelle: true } bezug
                ? Pruefe(kontext.Zelle(bezug.Zeile1, bezug.Spalte1))
                : throw new FormelAusnahme(FormelFehler.Wert, "Ein Bereich ist hier nicht als einzelner Wert erlaubt."),
            VorzeichenKnoten v => FormelWert.Aus(v.Zeichen == '-' ? -Zahl(v.Wert) : Zahl(v.Wert)),
            OperatorKnoten o => Operator(o),
            AufrufKnoten a => Aufruf(a),
            _ => throw new FormelAusnahme(FormelFehler.Wert, "Unbekannter Knoten."),
        };

        /// <summary>
        /// Turns an error value into a FormelAusnahme of the same kind, with Meldung as the message
        /// or Text when there is none; other values are returned unchanged.
        /// </summary>
        private static FormelWert Pruefe(FormelWert w)
            => w.IstFehler ? throw new FormelAusnahme(w.Fehler, w.Meldung ?? w.Text) : w;

        /// <summary>
        /// A name without parentheses that the context cannot resolve becomes FormelFehler.Name;
        /// the message says so because it was not written as a call.
        /// </summary>
        private FormelBezug Bezug(NameKnoten n) => kontext.Name(n.Name)
            ?? throw new FormelAusnahme(FormelFehler.Name, "Unbekannter Name (kein Funktionsaufruf): " + n.Name);

        /// <summary>
        /// Der Bezug eines Argument-Knotens, falls er einer ist; ein Name wird dabei
        /// ueber den Kontext aufgeloest.
        /// </summary>
        private FormelBezug? AlsBezug(Knoten knoten) => knoten switch
        {
            BezugKnoten b => b.Bezug,
            NameKnoten n => Bezug(n),
            _ => null,
        };

        /// <summary>
        /// Evaluates the node and converts the result with the rules below.
        /// </summary>
        private double Zahl(Knoten knoten) => Zahl(Wert(knoten));

        /// <summary>
        /// Leer counts as 0, a date becomes its serial number, and text must parse as an
        /// invariant-culture number ("2.5" works, "2,5" and "" do not); any other kind is raised
        /// with its Fehler and message.
        /// </summary>
        private static double Zahl(FormelWert w) => w.Art switch
        {
            FormelArt.Zahl or FormelArt.Wahrheitswert => w.Zahl,
            FormelArt.Leer => 0,
            FormelArt.Datum => ExcelSeriennummer(w.Datum),
            FormelArt.Text => double.TryParse(w.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var zahl)
                ? zahl : throw new FormelAusnahme(FormelFehler.Wert, "Kann nicht in eine Zahl umwandeln: \"" + w.Text + "\""),
            _ => throw new FormelAusnahme(w.Fehler, w.Meldung ?? w.Text),
        };

        /// <summary>
        /// The Text form of the evaluated value; error values were already raised in Wert.
        /// </summary>
        private string Text(Knoten knoten) => Wert(knoten).Text;

        /// <summary>
        /// A date value is used as it is, and anything else is converted to a number and read as a
        /// serial, so DAY(45000) and DAY("45000") give the same day.
        /// </summary>
        private DateTime Datum(Knoten knoten)
            => Wert(knoten) switch
            {
                { Art: FormelArt.Datum } d => d.Datum,
                { } z => ExcelDatum(Zahl(z)),
            };

        /// <summary>
        /// Both operands are evaluated before the operator is examined, so an error on either side
        /// propagates for every operator, including '&amp;' and comparisons.
        /// </summary>
        private FormelWert Operator(OperatorKnoten o)
        {
            var links = Wert(o.Links);
            var rechts = Wert(o.Rechts);
            // '&' joins the Text forms of both values, whatever their kinds.
            if (o.Zeichen == "&") return FormelWert.Aus(links.Text + rechts.Text);
            // Equality with text on either side compares the Text forms ignoring case, so
            // "abc"="ABC" is TRUE; the ordering comparisons fall through to numbers and need
            // numeric text.
            if (o.Zeichen is "=" or "<>"
                && (links.Art == FormelArt.Text || rechts.Art == FormelArt.Text))
            {
                var gleich = string.Equals(links.Text, rechts.Text, StringComparison.OrdinalIgnoreCase);
                return FormelWert.Aus(o.Zeichen == "=" ? gleich : !gleich);
            }
            // Datum verhaelt sich wie die Seriennummer in Excel (Datum ± Tage bzw. Datum − Datum).
            if (o.Zeichen is "+" or "-"
                && (links.Art == FormelArt.Datum || rechts.Art == FormelArt.Datum))
            {
                // Two dates can only be subtracted; '+' between them is FormelFehler.Wert.
                if (links.Art == FormelArt.Datum && rechts.Art == FormelArt.Datum)
                {
                    if (o.Zeichen != "-") throw new FormelAusnahme(FormelFehler.Wert, "Zwei Daten lassen sich nicht addieren.");
                    // TotalDays keeps the time part: two values twelve hours apart differ by 0.5.
                    return FormelWert.Aus((links.Datum - rechts.Datum).TotalDays);
                }
                // Date plus or minus a number is a date shifted by PlusTage; number plus date is
                // handled next. Number minus date is not handled in this block and falls through
                // to plain serial arithmetic.
                if (links.Art == FormelArt.Datum)
                    return FormelWert.Aus(PlusTage(links.Datum, o.Zeichen == "+" ? Zahl(rechts) : -Zahl(rechts)));
                if (o.Zeichen == "+") return FormelWert.Aus(PlusTage(rechts.Datum, Zahl(links)));
            }
            // Every remaining case is numeric; dates become serial numbers, so comparisons and
            // products of dates work on serials.
            var l = Zahl(links);
            var r = Zahl(rechts);
            // Division by exactly 0 is FormelFehler.Div0. Math.Pow can still return NaN or
            // infinity, for example (-8)^0.5, which Auswerten or Versuche turn into
            // FormelFehler.Zahl; comparisons give booleans.
            return o.Zeichen switch
            {
                "+" => FormelWert.Aus(l + r),
                "-" => FormelWert.Aus(l - r),
                "*" => FormelWert.Aus(l * r),
                "/" => r != 0 ? FormelWert.Aus(l / r) : throw new FormelAusnahme(FormelFehler.Div0, "Division durch 0."),
                "^" => FormelWert.Aus(Math.Pow(l, r)),
                "=" => FormelWert.Aus(l == r),
                "<>" => FormelWert.Aus(l != r),
                "<" => FormelWert.Aus(l < r),
                ">" => FormelWert.Aus(l > r),
                "<=" => FormelWert.Aus(l <= r),
                ">=" => FormelWert.Aus(l >= r),
                _ => throw new FormelAusnahme(FormelFehler.Wert, "Unbekannter Operator: " + o.Zeichen),
            };
        }

        /// <summary>
        /// The name is checked with FormelFunktionen.Finde and then dispatched on its upper-case
        /// spelling. Most branches check the argument count with Argumente before evaluating
        /// anything, and arguments are evaluated only when a branch uses them, so IF, IFS, SWITCH,
        /// IFERROR and IFNA evaluate only the branch they choose.
        /// </summary>
        private FormelWert Aufruf(AufrufKnoten a)
        {
            if (FormelFunktionen.Finde(a.Name) is null) throw new FormelAusnahme(FormelFehler.Name, "Unbekannte Funktion: " + a.Name);
            switch (a.Name)
            {
                case "SUM":
                    // SUM of no values is 0; within a reference, text and empty cells are skipped.
                    return FormelWert.Aus(Zahlen(a.Argumente).Sum());
                case "AVERAGE":
                    var durchschnitt = Zahlen(a.Argumente).ToList();
                    // AVERAGE with nothing to average, such as a range of text cells only, is
                    // FormelFehler.Div0.
                    return FormelWert.Aus((durchschnitt.Count > 0 ? durchschnitt.Average() : throw new FormelAusnahme(FormelFehler.Div0, "AVERAGE ohne Werte.")));
                case "MIN":
                    var kleinste = Zahlen(a.Argumente).ToList();
                    // MIN and MAX of no values are FormelFehler.Wert rather than 0.
                    return FormelWert.Aus((kleinste.Count > 0 ? kleinste.Min() : throw new FormelAusnahme(FormelFehler.Wert, "MIN ohne Werte.")));
                case "MAX":
                    var groesste = Zahlen(a.Argumente).ToList();
                    return FormelWert.Aus((groesste.Count > 0 ? groesste.Max() : throw new FormelAusnahme(FormelFehler.Wert, "MAX ohne Werte.")));
                case "COUNT":
                    // COUNT counts the numbers Zahlen yields: the number and date cells of each
                    // reference plus each direct argument that converts to a number.
                    return FormelWert.Aus(Zahlen(a.Argumente).Count());
                case "IF":
                    Argumente(a, 2, 3);
                    // The condition is read as a number, nonzero meaning true, and text must be
                    // numeric; only the chosen branch is evaluated, and without a third argument a
                    // false condition gives FALSE.
                    return Zahl(a.Argumente[0]) != 0
                        ? Wert(a.Argumente[1])
                        : a.Argumente.Count == 3 ? Wert(a.Argumente[2]) : FormelWert.Aus(false);
                case "ROUND":
                    Argumente(a, 1, 2);
                    // Digits are truncated toward zero and clamped to 0..15, the range Math.Round
                    // accepts; negative digits round to tens, hundreds and so on, as a spreadsheet
                    // does: ROUND(1234.567,-2) is 1200. Midpoints round away from zero: ROUND(2.5)
                    // is 3 and ROUND(-2.5) is -3.
                    var stellen = a.Argumente.Count == 2 ? (int)Zahl(a.Argumente[1]) : 0;
                    var faktor = Math.Pow(10, Math.Clamp(-stellen, 0, 15));
                    // For positive digits faktor is 1 and Math.Round does all the work:
                    // ROUND(3.14159,2) is 3.14. For negative digits the value is divided by
                    // faktor, rounded to 0 digits and multiplied back.
                    return FormelWert.Aus(Math.Round(Zahl(a.Argumente[0]) / faktor, Math.Clamp(stellen, 0, 15), MidpointRounding.AwayFromZero) * faktor);
                case "ABS":
                    Argumente(a, 1, 1);
                    return FormelWert.Aus(Math.Abs(Zahl(a.Argumente[0])));
                case "VLOOKUP":
                    return FormelWert.Aus(Sverweis(a));
                case "LEFT":
                    Argumente(a, 1, 2);
                    var links = Text(a.Argumente[0]);
                    // One character by default; the count is truncated toward zero, and a count at
                    // or beyond the length returns the whole text: LEFT("abc",5) is "abc".
                    var anzahlLinks = a.Argumente.Count == 2 ? (int)Zahl(a.Argumente[1]) : 1;
                    if (anzahlLinks < 0) throw new FormelAusnahme(FormelFehler.Wert, "LEFT: die Zeichenzahl darf nicht negativ sein.");
                    return FormelWert.Aus(anzahlLinks >= links.Length ? links : links[..anzahlLinks]);
                case "RIGHT":
                    Argumente(a, 1, 2);
                    var rechts = Text(a.Argumente[0]);
                    var anzahlRechts = a.Argumente.Count == 2 ? (int)Zahl(a.Argumente[1]) : 1;
                    if (anzahlRechts < 0) throw new FormelAusnahme(FormelFehler.Wert, "RIGHT: die Zeichenzahl darf nicht negativ sein.");
                    // Takes from the end: RIGHT("abcd",2) is "cd"; a count of 0 gives an empty
                    // text.
                    return FormelWert.Aus(anzahlRechts >= rechts.Length ? rechts : rechts[^anzahlRechts..]);
                case "MID":
                    Argumente(a, 3, 3);
                    var mitte = Text(a.Argumente[0]);
                    var von = (int)Zahl(a.Argumente[1]);
                    var anzahlMitte = (int)Zahl(a.Argumente[2]);
                    if (von < 1) throw new FormelAusnahme(FormelFehler.Wert, "MID: die Startposition ist 1-basiert und muss >= 1 sein.");
                    if (anzahlMitte < 0) throw new FormelAusnahme(FormelFehler.Wert, "MID: die Laenge darf nicht negativ sein.");
                    var index = von - 1;
                    // MID("abcdef",3,2) uses index 2 and gives "cd"; a start beyond the end gives
                    // an empty text, and the length is cut to what remains: MID("abc",2,5) is
                    // "bc".
                    return FormelWert.Aus(index >= mitte.Length ? "" : mitte.Substring(index, Math.Min(anzahlMitte, mitte.Length - index)));
                case "LEN":
                    Argumente(a, 1, 1);
                    return FormelWert.Aus(Text(a.Argumente[0]).Length);
                case "CONCATENATE":
                    // Each argument contributes its single value's Text, so a range argument fails
                    // in Wert; CONCAT walks ranges instead.
                    Argumente(a, 1, int.MaxValue);
                    var verkettet = new StringBuilder();
                    foreach (var argument in a.Argumente) verkettet.Append(Text(argument));
                    return FormelWert.Aus(verkettet.ToString());
                case "TRIM":
                    Argumente(a, 1, 1);
                    // Only space characters count: leading and trailing spaces go and inner runs
                    // shrink to one, so "  a   b " becomes "a b"; tabs stay.
                    return FormelWert.Aus(string.Join(' ', Text(a.Argumente[0]).Split(' ', StringSplitOptions.RemoveEmptyEntries)));
                case "UPPER":
                    Argumente(a, 1, 1);
                    return FormelWert.Aus(Text(a.Argumente[0]).ToUpperInvariant());
                case "LOWER":
                    Argumente(a, 1, 1);
                    return FormelWert.Aus(Text(a.Argumente[0]).ToLowerInvariant());
                case "TEXT":
                    // Ein Datumsmuster formatiert den Wert als Datum, sonst wird er als Zahl formatiert.
                    Argumente(a, 2, 2);
                    var muster = Text(a.Argumente[1]);
                    // The context's culture is used when it provides one, otherwise the invariant
                    // culture; it decides separators and names in the output.
                    var kultur = (CultureInfo?)kontext.Kultur ?? CultureInfo.InvariantCulture;
                    return FormelWert.Aus(IstDatumsmuster(muster)
                        ? Datum(a.Argumente[0]).ToString(DatumsmusterNet(muster), kultur)
                        : MitMuster(Zahl(a.Argumente[0]), muster, kultur));
                case "DATE":
                    Argumente(a, 3, 3);
                    var jahr = Zahl(a.Argumente[0]);
                    var monat = Zahl(a.Argumente[1]);
                    var tag = Zahl(a.Argumente[2]);
                    // The year and month are tested before the day, and the || short-circuits, so
                    // DateTime.DaysInMonth is only called with a valid year and month. Day 29 in
                    // February of a non-leap year fails as 29 >= 28 + 1. Fractions pass the range
                    // test and are truncated, so a month of 2.9 means February.
                    if (jahr < 1 || jahr >= 10000 || monat < 1 || monat >= 13
                        || tag < 1 || tag >= DateTime.DaysInMonth((int)jahr, (int)monat) + 1)
                        throw new FormelAusnahme(FormelFehler.Zahl, $"DATE: ungueltiges Datum {(int)jahr}-{(int)monat}-{(int)tag}.");
                    return FormelWert.Aus(new DateTime((int)jahr, (int)monat, (int)tag));
                case "YEAR":
                    Argumente(a, 1, 1);
                    // YEAR, MONTH and DAY accept a date or a serial number through Datum.
                    return FormelWert.Aus(Datum(a.Argumente[0]).Year);
                case "MONTH":
                    Argumente(a, 1, 1);
                    return FormelWert.Aus(Datum(a.Argumente[0]).Month);
                case "DAY":
                    Argumente(a, 1, 1);
                    return FormelWert.Aus(Datum(a.Argumente[0]).Day);
                case "EDATE":
                    Argumente(a, 2, 2);
                    var monatsStart = Datum(a.Argumente[0]).Date;
                    // The time is dropped and the month count clamped before the int cast, so the
                    // cast stays in range, and fractions are truncated. AddMonths moves the 31st
                    // to the last day of a shorter month; a result outside DateTime's range throws
                    // an ArgumentOutOfRangeException, reported as FormelFehler.Zahl.
                    return FormelWert.Aus(monatsStart.AddMonths((int)Math.Clamp(Zahl(a.Argumente[1]), -120000, 120000)));
                case "DATEDIF":
                    Argumente(a, 3, 3);
                    var datumVon = Datum(a.Argumente[0]).Date;
                    var datumBis = Datum(a.Argumente[1]).Date;
                    // Both dates are taken at midnight and the unit is read case-insensitively;
                    // Tage does the counting.
                    return FormelWert.Aus(Tage(datumVon, datumBis, Text(a.Argumente[2]).ToUpperInvariant()));
                case "AND":
                    // AND and OR fold the booleans yielded by Wahrheitswerte with All and Any.
                    return FormelWert.Aus(Wahrheitswerte(a).All(static w => w));
                case "OR":
                    return FormelWert.Aus(Wahrheitswerte(a).Any(static w => w));
                case "NOT":
                    Argumente(a, 1, 1);
                    // NOT treats any nonzero number as true; text must be numeric.
                    return FormelWert.Aus(!Wahr(Wert(a.Argumente[0])));
                case "IFS":
                    // Needs at least one pair and an even count; conditions are tested in order,
                    // only the value after the first true one is evaluated, and later conditions
                    // are not evaluated.
                    if (a.Argumente.Count < 2 || a.Argumente.Count % 2 != 0)
                        throw new FormelAusnahme(FormelFehler.Wert, "IFS: erwartet Paare aus Bedingung und Wert.");
                    for (int i = 0; i < a.Argumente.Count; i += 2)
                        if (Wahr(Wert(a.Argumente[i]))) return Wert(a.Argumente[i + 1]);
                    throw new FormelAusnahme(FormelFehler.NV, "IFS: keine Bedingung ist wahr.");
                case "SWITCH":
                    // SWITCH(x,1,"a",2,"b","z") has 6 arguments: paare is 5/2 = 2, and the
                    // leftover odd argument "z" is the default. With 5 arguments there is no
                    // default, and no match gives FormelFehler.NV.
                    Argumente(a, 3, int.MaxValue);
                    var vergleichswert = Wert(a.Argumente[0]);
                    var paare = (a.Argumente.Count - 1) / 2;
                    for (int i = 0; i < paare; i++)
                        if (Gleich(vergleichswert, Wert(a.Argumente[1 + 2 * i]))) return Wert(a.Argumente[2 + 2 * i]);
                    if ((a.Argumente.Count - 1) % 2 == 1) return Wert(a.Argumente[^1]);
                    throw new FormelAusnahme(FormelFehler.NV, "SWITCH: kein Treffer und kein Vorgabewert.");
                case "IFERROR":
                    Argumente(a, 2, 2);
                    var versuch = Versuche(a.Argumente[0]);
                    // Versuche catches any error in the first argument, including a non-finite
                    // number, and only then is the fallback evaluated.
                    return versuch.IstFehler ? Wert(a.Argumente[1]) : versuch;
                case "IFNA":
                    Argumente(a, 2, 2);
                    var versuchNv = Versuche(a.Argumente[0]);
                    // Only FormelFehler.NV is replaced; other errors are raised again through
                    // Pruefe, and normal values pass through.
                    return versuchNv.Fehler == FormelFehler.NV ? Wert(a.Argumente[1]) : Pruefe(versuchNv);
                case "NA":
                    Argumente(a, 0, 0);
                    // NA takes no arguments and raises FormelFehler.NV directly.
                    throw new FormelAusnahme(FormelFehler.NV, "NA(): kein Wert.");
                case "ISERROR":
                    Argumente(a, 1, 1);
                    // The IS functions inspect the result of Versuche, so an error in their
                    // argument does not propagate.
                    return FormelWert.Aus(Versuche(a.Argumente[0]).IstFehler);
                case "ISNA":
                    Argumente(a, 1, 1);
                    return FormelWert.Aus(Versuche(a.Argumente[0]).Fehler == FormelFehler.NV);
                case "ISBLANK":
                    Argumente(a, 1, 1);
                    return FormelWert.Aus(Versuche(a.Argumente[0]).Art == FormelArt.Leer);
                case "ISNUMBER":
                    Argumente(a, 1, 1);
                    var ziel = Versuche(a.Argumente[0]);
                    // Dates count as numbers here, matching their use as serial numbers elsewhere.
                    return FormelWert.Aus(ziel.Art is FormelArt.Zahl or FormelArt.Datum);
                case "ISTEXT":
                    Argumente(a, 1, 1);
                    return FormelWert.Aus(Versuche(a.Argumente[0]).Art == FormelArt.Text);
                case "ERROR.TYPE":
                    Argumente(a, 1, 1);
                    var echt = Versuche(a.Argumente[0]);
                    // Any kind not listed, including a value that is not an error, gives
                    // FormelFehler.NV.
                    return echt.Fehler switch
                    {
                        FormelFehler.Div0 => FormelWert.Aus(2),
                        FormelFehler.Wert => FormelWert.Aus(3),
                        FormelFehler.Bezug => FormelWert.Aus(4),
                        FormelFehler.Name => FormelWert.Aus(5),
                        FormelFehler.Zahl => FormelWert.Aus(6),
                        FormelFehler.NV => FormelWert.Aus(7),
                        _ => throw new FormelAusnahme(FormelFehler.NV, "ERROR.TYPE: der Wert ist kein Fehler."),
                    };
                case "FIND":
                case "SEARCH":
                    Argumente(a, 2, 3);
                    var suche = Text(a.Argumente[0]);
                    var heuhaufen = Text(a.Argumente[1]);
                    // The start is 1-based and may be one past the end; FIND compares
                    // case-sensitively and SEARCH ignoring case, both without wildcards. The
                    // result is 1-based, so FIND("c","abc") is 3, and an empty search text returns
                    // the start position.
                    var von2 = a.Argumente.Count == 3 ? (int)Zahl(a.Argumente[2]) : 1;
                    if (von2 < 1 || von2 > heuhaufen.Length + 1)
                        throw new FormelAusnahme(FormelFehler.Wert, a.Name + ": die Startposition liegt ausserhalb des Texts.");
                    var treffer = heuhaufen.IndexOf(suche, von2 - 1,
                        a.Name == "FIND" ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
                    return treffer < 0 ? throw new FormelAusnahme(FormelFehler.Wert, a.Name + ": \"" + suche + "\" nicht gefunden.")
                        : FormelWert.Aus(treffer + 1);
                case "SUBSTITUTE":
                    Argumente(a, 3, 4);
                    var original = Text(a.Argumente[0]);
                    var alt = Text(a.Argumente[1]);
                    var neu = Text(a.Argumente[2]);
                    // An empty old text returns the original, which also keeps string.Replace away
                    // from an empty oldValue, where it throws.
                    if (alt.Length == 0) return FormelWert.Aus(original);
                    if (a.Argumente.Count == 3) return FormelWert.Aus(original.Replace(alt, neu, StringComparison.Ordinal));
                    var nummer = (int)Zahl(a.Argumente[3]);
                    if (nummer < 1) throw new FormelAusnahme(FormelFehler.Wert, "SUBSTITUTE: die Nummer des Vorkommens beginnt bei 1.");
                    // Counts occurrences from the left and continues after each match, so matches
                    // never overlap: SUBSTITUTE("a-b-c","-","+",2) gives "a-b+c"; a number beyond
                    // the last occurrence returns the original.
                    var anStelle = original.IndexOf(alt, StringComparison.Ordinal);
                    var gefunden = 1;
                    while (anStelle >= 0)
                    {
                        if (gefunden == nummer)
                            return FormelWert.Aus(string.Concat(original.AsSpan(0, anStelle), neu, original.AsSpan(anStelle + alt.Length)));
                        anStelle = original.IndexOf(alt, anStelle + alt.Length, StringComparison.Ordinal);
                        gefunden++;
                    }
                    return FormelWert.Aus(original);
                case "CONCAT":
                    Argumente(a, 1, int.MaxValue);
                    var reihung = new StringBuilder();
                    foreach (var argument in a.Argumente)
                        foreach (var w in Werte(argument)) reihung.Append(w.Text);
                    return FormelWert.Aus(reihung.ToString());
                case "TEXTJOIN":
                    Argumente(a, 3, int.MaxValue);
                    var trennzeichen = Text(a.Argumente[0]);
                    // The second argument is read as a number, nonzero meaning that empty texts
                    // are left out; the rest is joined in argument and range order.
                    var leereAusschliessen = Wahr(Wert(a.Argumente[1]));
                    var teile = new List<string>();
                    foreach (var argument in a.Argumente.Skip(2))
                        foreach (var w in Werte(argument))
                            if (!leereAusschliessen || w.Text.Length > 0) teile.Add(w.Text);
                    return FormelWert.Aus(string.Join(trennzeichen, teile));
                case "TODAY":
                    Argumente(a, 0, 0);
                    // TODAY is the date part of kontext.Jetzt; NOW below returns it with the time.
                    return FormelWert.Aus(kontext.Jetzt().Date);
                case "NOW":
                    Argumente(a, 0, 0);
                    return FormelWert.Aus(kontext.Jetzt());
                case "WEEKDAY":
                    Argumente(a, 1, 2);
                    // DayOfWeek numbers Sunday as 0 through Saturday as 6; the mode below is
                    // truncated to an int.
                    var deutschland = (int)Datum(a.Argumente[0]).DayOfWeek;
                    var zaehlweise = a.Argumente.Count == 2 ? (int)Zahl(a.Argumente[1]) : 1;
                    // Mode 1 gives Sunday 1 to Saturday 7, mode 2 Monday 1 to Sunday 7, mode 3
                    // Monday 0 to Sunday 6; modes 11 to 17 make Monday to Sunday the day numbered
                    // 1, so mode 12 gives Tuesday (2 - 2 + 7) % 7 + 1 = 1.
                    return FormelWert.Aus(zaehlweise switch
                    {
                        1 => deutschland + 1,
                        2 => (deutschland + 6) % 7 + 1,
                        3 => (deutschland + 6) % 7,
                        >= 11 and <= 17 => (deutschland - (zaehlweise - 10) % 7 + 7) % 7 + 1,
                        _ => throw new FormelAusnahme(FormelFehler.Zahl, $"WEEKDAY: unbekannte Zählweise {zaehlweise} (1, 2, 3, 11–17)."),
                    });
                case "NETWORKDAYS":
                    Argumente(a, 2, 3);
                    var start = Datum(a.Argumente[0]).Date;
                    var ende = Datum(a.Argumente[1]).Date;
                    var vorzeichen = 1;
                    // A reversed range is swapped and the count negated, so swapping the two dates
                    // flips the sign of the result.
                    if (ende < start) (start, ende, vorzeichen) = (ende, start, -1);
                    // A HashSet removes repeated holidays, so a day listed twice is subtracted
                    // once; empty cells are skipped, and dates or serial numbers are accepted.
                    var feiertage = new HashSet<DateTime>();
                    if (a.Argumente.Count == 3)
                        foreach (var w in Werte(a.Argumente[2]))
                            if (w.Art != FormelArt.Leer) feiertage.Add((w.Art == FormelArt.Datum ? w.Datum : ExcelDatum(Zahl(w))).Date);
                    // Only holidays that fall inside the range and on a weekday are subtracted
                    // from the weekday count.
                    return FormelWert.Aus(vorzeichen * (Werktage(start, ende) - feiertage.Count(d => d >= start && d <= ende && Werktag(d))));
            }
            throw new FormelAusnahme(FormelFehler.Name, "Unbekannte Funktion: " + a.Name);
        }

        /// <summary>
        /// Alle numerischen Werte der Argumente; ein Zellbereich wird zellweise abgelaufen,
        /// Leer- und Textzellen dabei uebersprungen (wie in Excel).
        /// </summary>
        private IEnumerable<double> Zahlen(IReadOnlyList<Knoten> argumente)
        {
            // A deferred iterator, so conversion errors surface while Sum, ToList or Count
            // enumerate it. A single cell or a resolved name also counts as a reference: its text,
            // empty and boolean cells are skipped and error cells raise through Pruefe, while a
            // direct value must convert with Zahl.
            foreach (var argument in argumente)
            {
                var bezug = AlsBezug(argument);
                if (bezug is { } b)
                {
                    for (int zeile = b.Zeile1; zeile <= b.Zeile2; zeile++)
                        for (int spalte = b.Spalte1; spalte <= b.Spalte2; spalte++)
                        {
                            var wert = Pruefe(kontext.Zelle(zeile, spalte));
                            if (wert.Art == FormelArt.Zahl) yield return wert.Zahl;
                            else if (wert.Art == FormelArt.Datum) yield return ExcelSeriennummer(wert.Datum);
                        }
                }
                else
                {
                    yield return Zahl(argument);
                }
            }
        }

        /// <summary>
        /// Die einzelnen Argumentwerte; ein Zellbereich wird zellweise abgelaufen —
        /// fuer <c>CONCAT</c>, <c>TEXTJOIN</c> u. a., die <i>alle</i> Werte brauchen.
        /// </summary>
        private IEnumerable<FormelWert> Werte(Knoten arg)
        {
            // Yields one value per cell of a reference, row by row, or the single value of any
            // other argument; an unresolvable name raises FormelFehler.Name through AlsBezug.
            var aufgeloest = AlsBezug(arg);
            if (aufgeloest is { } bezug)
            {
                for (int zeile = bezug.Zeile1; zeile <= bezug.Zeile2; zeile++)
                    for (int spalte = bezug.Spalte1; spalte <= bezug.Spalte2; spalte++)
                        yield return Pruefe(kontext.Zelle(zeile, spalte));
            }
            else
            {
                yield return Wert(arg);
            }
        }

        /// <summary>
        /// Truth is numeric: nonzero is true, and text must be numeric or the conversion raises
        /// FormelFehler.Wert.
        /// </summary>
        private static bool Wahr(FormelWert w) => Zahl(w) != 0;

        /// <summary>
        /// Text on either side compares Text forms ignoring case; otherwise both sides are compared
        /// as numbers, dates as serials.
        /// </summary>
        private static bool Gleich(FormelWert a, FormelWert b)
            => a.Art == FormelArt.Text || b.Art == FormelArt.Text
                ? string.Equals(a.Text, b.Text, StringComparison.OrdinalIgnoreCase)
                : Zahl(a) == Zahl(b);

        /// <summary>
        /// Das Argument als <see cref="FormelWert"/>; ein Fehler wird zum Fehlerwert
        /// statt geworfen (nur fuer die Fehler-Funktionen).
        /// </summary>
        private FormelWert Versuche(Knoten knoten)
        {
            // Same conversion of exceptions as in Auswerten, plus the non-finite check, so the
            // error functions can inspect an error instead of being ended by it.
            try
            {
                var wert = Wert(knoten);
                return wert.Art == FormelArt.Zahl && !double.IsFinite(wert.Zahl)
                    ? FormelWert.Fehlerwert(FormelFehler.Zahl) : wert;
            }
            catch (FormelAusnahme ausnahme)
            {
                return FormelWert.Fehlerwert(ausnahme.Fehler, ausnahme.Message);
            }
            catch (ArgumentException ausnahme)
            {
                return FormelWert.Fehlerwert(FormelFehler.Zahl, ausnahme.Message);
            }
        }

        /// <summary>
        /// Saturday and Sunday are the only days that are not weekdays.
        /// </summary>
        private static bool Werktag(DateTime tag)
        {
            var wochentag = tag.DayOfWeek;
            return wochentag is not (DayOfWeek.Sunday or DayOfWeek.Saturday);
        }

        /// <summary>
        /// Anzahl Werktage im Intervall von <paramref name="von"/> bis <paramref name="bis"/>, beide inklusiv.
        /// </summary>
        private static int Werktage(DateTime von, DateTime bis)
        {
            // Komplette Wochen zaehlen je 5 Werktage, der Rest wird Tag fuer Tag gezaehlt.
            var wochen = ((bis - von).Days + 1) / 7;
            // Each complete week adds 5 and the rest is counted day by day: Monday to the Friday
            // of the following week spans 12 days, one full week gives 5 and the remaining Monday
            // to Friday gives 5 more, 10 in all.
            var ergebnis = wochen * 5;
            for (var tag = von.AddDays(wochen * 7); tag <= bis; tag = tag.AddDays(1))
                if (Werktag(tag)) ergebnis++;
            return ergebnis;
        }

        /// <summary>
        /// Die Zelle als Zahl oder <c>null</c>, wenn sie weder Zahl noch Datum ist.
        /// </summary>
        private double? ZahlIn(int zeile, int spalte)
        {
            // The cell is read without Pruefe, so an error cell, like text or empty, just yields
            // null.
            var wert = kontext.Zelle(zeile, spalte);
            return wert.Art switch
            {
                FormelArt.Zahl => wert.Zahl,
                FormelArt.Datum => ExcelSeriennummer(wert.Datum),
                _ => null,
            };
        }

        /// <summary>
        /// Looks up a number in the first column of a range and returns the number in the chosen
        /// column of the matching row; both the key and the result have to be numbers or dates.
        /// </summary>
        private double Sverweis(AufrufKnoten a)
        {
            Argumente(a, 3, 4);
            var suchwert = Zahl(a.Argumente[0]);
            // A single cell or an argument that is not a reference is rejected; a name is resolved
            // through the context first.
            if (AlsBezug(a.Argumente[1]) is not { IstZelle: false } tabelle)
                throw new FormelAusnahme(FormelFehler.Wert, "VLOOKUP: das zweite Argument muss ein Bereich sein.");
            var spalteIndex = (int)Zahl(a.Argumente[2]);
            // Index 1 is the key column: for B2:D9 index 3 reads column D, while index 4 or 0 is
            // FormelFehler.Bezug.
            if (spalteIndex < 1 || tabelle.Spalte1 + spalteIndex - 1 > tabelle.Spalte2)
                throw new FormelAusnahme(FormelFehler.Bezug, "VLOOKUP: Spaltenindex ausserhalb des Bereichs.");
            // Exact matching unless a fourth argument is given and nonzero.
            bool genau = a.Argumente.Count < 4 || Zahl(a.Argumente[3]) == 0;
            int treffer = tabelle.Spalte1 + spalteIndex - 1;
            double? besterWert = null;
            for (int zeile = tabelle.Zeile1; zeile <= tabelle.Zeile2; zeile++)
            {
                var vergleich = ZahlIn(zeile, tabelle.Spalte1);
                // Ein Text in der ersten Spalte wird einfach uebergangen — er soll den
                // zahlengenauen Vergleich nicht zum Absturz der ganzen Formel bringen.
                if (vergleich is null) continue;
                // Exact mode returns the first row whose key equals the search value and whose
                // result cell is numeric; a matching row with a non-numeric result is passed over.
                if (genau)
                {
                    if (vergleich == suchwert && ZahlIn(zeile, treffer) is { } gefunden)
                        return gefunden;
                }
                else if (vergleich <= suchwert)
                {
                    // Approximate mode expects ascending keys: it keeps the last row whose key is
                    // at or below the search value and stops at the first larger key, so keys 10,
                    // 20, 30 and search value 25 give the row of 20.
                    if (ZahlIn(zeile, treffer) is { } voriger) besterWert = voriger;
                }
                else break;
            }
            // No match in either mode is FormelFehler.NV.
            return besterWert ?? throw new FormelAusnahme(FormelFehler.NV, "VLOOKUP: kein Treffer.");
        }

        /// <summary>
        /// Checks that the argument count is within min..max, inclusive, and reports
        /// FormelFehler.Wert otherwise; int.MaxValue as max means no upper limit.
        /// </summary>
        private static void Argumente(AufrufKnoten a, int min, int max)
        {
            if (a.Argumente.Count < min || a.Argumente.Count > max)
                throw new FormelAusnahme(FormelFehler.Wert, $"{a.Name}: erwartet {min}..{max} Argumente, {a.Argumente.Count} gegeben.");
        }

        /// <summary>
        /// Zahlenmuster, wie Excel sie kennt: die <c>#</c>/<c>0</c>-Stellen nach dem
        /// <c>.</c> bestimmen die Nachkommastellen, ein <c>,</c> schaltet den
        /// Tausender-Trenner ein.
        /// </summary>
        private static string MitMuster(double wert, string muster, CultureInfo kultur)
        {
            // Counts the '#' and '0' directly after the first '.': "#,##0.00" becomes "N2", "0.0"
            // becomes "F1" and "0" becomes "F0"; other pattern characters do not affect the
            // format.
            var nachkommastellen = 0;
            var punkt = muster.IndexOf('.');
            if (punkt >= 0)
                while (punkt + 1 + nachkommastellen < muster.Length
                    && muster[punkt + 1 + nachkommastellen] is '#' or '0')
                    nachkommastellen++;
            return wert.ToString((muster.Contains(',') ? "N" : "F") + nachkommastellen, kultur);
        }

        /// <summary>
        /// <c>TEXT</c> kennt auch Datumsmuster (<c>dd.mm.yyyy hh:mm</c>); diese unterscheiden
        /// sich vom Zahlenmuster dadurch, dass sie einen der Buchstaben d, m, y, h, s
        /// und kein <c>#</c> oder <c>0</c> enthalten.
        /// In den Anführungszeichen stehende Literale zählen hierbei nicht mit (genauso
        /// wie <see cref="DatumsmusterNet"/> sie später durchreicht).
        /// </summary>
        private static bool IstDatumsmuster(string muster)
        {
            // The first '#' or '0' outside quotes decides for a number pattern, so "0.00" is
            // numeric and "dd.mm.yyyy" is a date; letters inside quotes are ignored, and a pattern
            // with no date letter is numeric.
            var inLiteral = false;
            var gefunden = false;
            foreach (var zeichen in muster)
            {
                if (zeichen == '"') inLiteral = !inLiteral;
                else if (!inLiteral && "dmyhsDMYHS".IndexOf(zeichen) >= 0) gefunden = true;
                else if (!inLiteral && zeichen is '#' or '0') return false;
            }
            return gefunden;
        }

        /// <summary>
        /// Excel-Datumsmuster in ein .NET-Format übersetzen: gleiche Buchstaben in Folge
        /// bilden ein Feld, groß/klein zählt nicht. Alle anderen Zeichen und Text in
        /// Anführungszeichen werden als Literal übernommen.
        /// </summary>
        private static string DatumsmusterNet(string muster)
        {
            // "dd.mm.yyyy hh:mm" becomes dd\.MM\.yyyy\ HH\:mm: letter runs become .NET fields, and
            // every other character is escaped with a backslash so .NET does not read it as a
            // format character.
            var net = new StringBuilder();
            // The letter of the last field; literals do not change it, so in "hh:mm" the colon
            // still leaves 'h' in front of the minutes.
            char letzte = '\0';
            for (int zeile = 0; zeile < muster.Length;)
            {
                var kleingeschrieben = char.ToLowerInvariant(muster[zeile]);
                if (muster[zeile] == '"')
                {
                    var ende = muster.IndexOf('"', zeile + 1);
                    // An unclosed quote runs to the end of the pattern.
                    if (ende < 0) ende = muster.Length;
                    var literale = muster[(zeile + 1)..ende];
                    foreach (var wert in literale)
                        net.Append('\\').Append(wert);
                    zeile = ende + 1;
                }
                else if ("dmyhs".IndexOf(kleingeschrieben) < 0)
                {
                    net.Append('\\').Append(muster[zeile++]);
                }
                else
                {
                    var wiederholung = 0;
                    while (zeile < muster.Length && char.ToLowerInvariant(muster[zeile]) == kleingeschrieben)
                    {
                        zeile++;
                        wiederholung++;
                    }
                    switch (kleingeschrieben)
                    {
                        // Up to four d are kept; more are cut to four.
                        case 'd': net.Append('d', Math.Min(wiederholung, 4)); break;
                        // One or two y become yy, three or more yyyy.
                        case 'y': net.Append(wiederholung <= 2 ? "yy" : "yyyy"); break;
                        // Hours become upper-case H, the 24-hour clock, at most two digits.
                        case 'h': net.Append('H', Math.Min(wiederholung, 2)); break;
                        case 's': net.Append('s', Math.Min(wiederholung, 2)); break;
                        // Excel unterscheidet Minute und Monat nur am Kontext: direkt nach
                        // hh oder direkt vor ss ist es die Minute, sonst der Monat.
                        default:
                            // "mm:ss" is minutes because the next letter is s, and "dd.mm" is a
                            // month because the previous field is d and the next letter is not s.
                            var minute = letzte == 'h' || NaechsterBuchstabe(muster, zeile) == 's';
                            net.Append(minute ? 'm' : 'M', minute ? Math.Min(wiederholung, 2) : Math.Min(wiederholung, 4));
                            break;
                    }
                    letzte = kleingeschrieben;
                }
            }
            // A single character would be read as a standard format; '%' marks it as custom.
            return net.Length == 1 ? "%" + net : net.ToString();
        }

        /// <summary>
        /// Returns the first letter at or after ab in lower case, or '\0' when none follows.
        /// </summary>
        private static char NaechsterBuchstabe(string muster, int ab)
        {
            for (int i = ab; i < muster.Length; i++)
                if (char.IsLetter(muster[i])) return char.ToLowerInvariant(muster[i]);
            return '\0';
        }

        /// <summary>
        /// Datum plus ganze oder gebrochene Tage; der Bruchteil wird auf die Millisekunde gerundet.
        /// </summary>
        private static DateTime PlusTage(DateTime datum, double tage)
            => datum.AddMilliseconds(Math.Round(tage * 86_400_000d));

        /// <summary>
        /// <c>DATEDIF</c> der Kalenderfunktionen: ganze Tage (<c>D</c>), Monate (<c>M</c>)
        /// oder Jahre (<c>Y</c>) zwischen zwei Daten, abgerundet.
        /// </summary>
        private static double Tage(DateTime start, DateTime ende, string einheit)
        {
            // DATEDIF needs the end on or after the start; otherwise FormelFehler.Zahl.
            if (ende < start) throw new FormelAusnahme(FormelFehler.Zahl, "DATEDIF: das Enddatum liegt vor dem Startdatum.");
            // "D" counts whole days. "M" and "Y" subtract one when the end has not reached the
            // start's day or day and month, so the 31st to the 30th of the next month is 0 months,
            // and a span ending the day before an anniversary is one year less.
            return einheit switch
            {
                "D" => (ende - start).Days,
                "M" => (ende.Year - start.Year) * 12 + (ende.Month - start.Month) - (ende.Day < start.Day ? 1 : 0),
                "Y" => ende.Year - start.Year - (ende.Month < start.Month
                    || (ende.Month == start.Month && ende.Day < start.Day) ? 1 : 0),
                _ => throw new FormelAusnahme(FormelFehler.Wert, "DATEDIF: unbekannte Einheit '" + einheit + "' (nur Y/M/D)."),
            };
        }
    }

    /// <summary>
    /// Exception that carries the error kind and, from the tokenizer and parser, the text offset;
    /// evaluation errors leave Stelle at -1.
    /// </summary>
    private sealed class FormelAusnahme(FormelFehler fehler, string message, int stelle = -1) : Exception(message)
    {
        public FormelFehler Fehler { get; } = fehler;

        public int Stelle { get; } = stelle;
    }
}
