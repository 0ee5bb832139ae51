/*
 * Runs FormCalc scripts against the form tree in three stages. Zerlegen turns the source into
 * tokens, Leser parses them by recursive descent into a tree of Knoten records, and Lauf evaluates
 * that tree for one script node. During evaluation a value is null, a double, a string, a Bezug to
 * a form node (with or without a property), or a Sonder namespace marker. A Bezug is only turned
 * into a plain value by Lesen, so member access and assignment can still reach the node itself.
 * Names are looked up first in nested Umgebung scopes and then through XfaSkriptKnoten.Suche.
 * Errors from scanning and parsing, and break or continue outside a loop, all surface as
 * XfaSkriptFehler.
 */
using System.Globalization;
using System.Text;

namespace Wellavik.PDFTools.Xfa;

/// FormCalc [XFA]: Ausführung — Skriptnamen und $-Sonderbezüge auf XfaSkriptKnoten
internal sealed class XfaFormCalc: IXfaSkriptMotor
{
  // redet nur mit XfaSkriptKnoten: Skriptnamen werden über XfaSkriptKnoten.Suche aufgelöst
  // Schrittdeckel gegen Endlosschleifen im Seitenskript, Rumpftiefe gegen rekursive Funktionen
  private const int MaxSchritte = 200000, MaxTiefe = 64;

  /// <summary>
  /// The whole script is parsed before any of it runs, so a syntax error anywhere prevents every
  /// side effect. Each call builds a fresh Lauf, so variables and functions declared in one call
  /// are gone by the next.
  /// </summary>
  public string? Ausfuehren(string quelle, XfaSkriptKnoten dies)
  {
    List<Knoten> programm;
    try
    {
      // FormatException can come from the scanner (bad character, open string, number text that
      // double.Parse rejects) or from the parser, and each is reported with the "FormCalc: "
      // prefix.
      programm = new Leser(Zerlegen(quelle)).Programm();
    }
    catch (FormatException ex)
    {
      throw new XfaSkriptFehler("FormCalc: " + ex.Message);
    }
    Lauf lauf = new Lauf(dies);
    try
    {
      // The result is the value of the last top-level expression. Lesen turns a trailing node
      // reference into its field value, and Text maps numbers to text and any other kind of value,
      // such as a namespace marker, to null.
      return Text(lauf.Lesen(lauf.Liste(programm, lauf.Global)));
    }
    catch (Abbruch a)
    {
      // Only an Abbruch that no loop in Aus caught reaches this point, which means a break or
      // continue ran with no enclosing loop.
      throw new XfaSkriptFehler("FormCalc: '" + a.Art + "' außerhalb einer Schleife");
    }
  }

  // FormCalc: Zahlen ohne Nachkommastellen ohne Punkt
  private static string? Text(object? w) => w switch
  {
    null => null,
    double d => Zahltext(d),
    string s => s,
    _ => null,
  };

  /// <summary>
  /// NaN and infinity print as "0". Rounding to 10 decimals hides binary noise: 0.1+0.2 gives
  /// 0.30000000000000004, which rounds to 0.3 and prints as "0.3". Whole values below 1e15 go
  /// through long, so 3.0 prints as "3" and never as "3.0" or in exponent form.
  /// </summary>
  private static string Zahltext(double d)
  {
    if (double.IsNaN(d)||double.IsInfinity(d))
      return "0";
    double r = Math.Round(d, 10);
    if (r==Math.Floor(r)&&Math.Abs(r)<1e15)
      return ((long)r).ToString(CultureInfo.InvariantCulture);
    return r.ToString("0.##########", CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Numeric reading used by every arithmetic operator: null, text that does not parse and any
  /// other object all become 0. Text is trimmed and parsed with the invariant culture, so " 12 " is
  /// 12, "1e3" is 1000, and "1,5" fails and becomes 0.
  /// </summary>
  private static double Zahl(object? w) => w switch
  {
    null => 0,
    double d => d,
    string s => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double z) ? z : 0,
    _ => 0,
  };

  /// <summary>
  /// Uses the same parse as Zahl, so a text is numeric exactly when Zahl would read it without
  /// falling back to 0.
  /// </summary>
  private static bool IstZahlText(string s)
    => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _);

  /// <summary>
  /// Truth test used by if, while, not, and, or: null is false and a number is true when it is
  /// nonzero. A numeric text counts by its value ("0" is false, "2" is true). A non-numeric text
  /// such as "abc" has Zahl 0 and is therefore false. References are false here, which is why
  /// callers pass values through Lesen first.
  /// </summary>
  private static bool Wahr(object? w) => w switch
  {
    null => false,
    double d => d!=0,
    string s => IstZahlText(s) ? Zahl(s)!=0 : s.Length>0&&Zahl(s)!=0,
    _ => false,
  };

  // ---- Zerlegung ---------------------------------------------------------------------------

  private enum Art{ Zahl, Text, Name, Zeichen, Ende }
  /// <summary>
  /// One token. Wert keeps the source text (for strings, the decoded content), and Zahl holds the
  /// parsed value only for number tokens.
  /// </summary>
  private readonly record struct Zeichen(Art Art, string Wert, double Zahl = 0);

  /// <summary>
  /// Single left-to-right scan. The list always ends with an Ende token, so the parser can peek one
  /// token ahead without running off the end.
  /// </summary>
  private static List<Zeichen> Zerlegen(string q)
  {
    List<Zeichen> ausgabe = new List<Zeichen>();
    int i = 0;
    while (i<q.Length)
    {
      char c = q[i];
      if (char.IsWhiteSpace(c)) { i++; continue; }
      // Both "//" and ";" start a comment that runs to the end of the line.
      if ((c=='/'&&i+1<q.Length&&q[i+1]=='/')||c==';') { while (i<q.Length&&q[i]!='\n') i++; continue; }
      if (c=='/'&&i+1<q.Length&&q[i+1]=='*')
      {
        int ende = q.IndexOf("*/", i+2, StringComparison.Ordinal);
        i = ende<0 ? q.Length : ende+2;
        continue;
      }
      // A number starts with a digit, or with a dot followed by a digit, so ".5e-2" scans as
      // 0.005. Digits and dots are taken greedily, so "1.2.3" reaches double.Parse and fails as a
      // parse error. A minus sign is never part of a number; the parser handles it as a unary
      // operator.
      if (char.IsDigit(c)||(c=='.'&&i+1<q.Length&&char.IsDigit(q[i+1])))
      {
        int von = i;
        while (i<q.Length&&(char.IsDigit(q[i])||q[i]=='.')) i++;
        if (i<q.Length&&(q[i]=='E'||q[i]=='e'))
        {
          i++;
          if (i<q.Length&&(q[i]=='+'||q[i]=='-')) i++;
          while (i<q.Length&&char.IsDigit(q[i])) i++;
        }
        string zahi = q[von..i];
        ausgabe.Add(new Zeichen(Art.Zahl, zahi, double.Parse(zahi, NumberStyles.Float, CultureInfo.InvariantCulture)));
        continue;
      }
      if (c=='"')
      {
        StringBuilder sb = new StringBuilder();
        i++;
        while (true)
        {
          if (i>=q.Length) throw new FormatException("Text ohne Ende");
          if (q[i]=='"')
          {
            if (i+1<q.Length&&q[i+1]=='"') { sb.Append('"'); i+=2; continue; }
            i++; break;
          }
          if (q[i]=='\\'&&i+1<q.Length&&q[i+1]=='u'&&i+5<q.Length
              &&int.TryParse(q.AsSpan(i+2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int cp))
          {
            sb.Append((char)cp);
            i += 6;
            continue;
          }
          sb.Append(q[i++]);
        }
        ausgabe.Add(new Zeichen(Art.Text, sb.ToString()));
        continue;
      }
      // Names may start with a letter, '_', '!', '$' or '#', and continue with letters, digits,
      // '$' and '_', so "$form" and "#subform" are single tokens. Dots are not part of a name, so
      // "a.b" becomes three tokens.
      if (char.IsLetter(c)||c=='_'||c=='!'||c=='$'||c=='#')
      {
        int von = i++;
        while (i<q.Length&&(char.IsLetterOrDigit(q[i])||q[i]=='$'||q[i]=='_')) i++;
        ausgabe.Add(new Zeichen(Art.Name, q[von..i]));
        continue;
      }
      // Two-character operators are tried first so that "<=" is not split into "<" and "=".
      string[] paare = ["<=", ">=", "==", "<>"];
      if (i+1<q.Length&&paare.Contains(q.Substring(i, 2)))
      {
        ausgabe.Add(new Zeichen(Art.Zeichen, q.Substring(i, 2)));
        i += 2;
        continue;
      }
      // Every other character, such as '@' or '{', ends scanning with a FormatException.
      if ("+-*/()[],.=<>&|".Contains(c, StringComparison.Ordinal))
      {
        ausgabe.Add(new Zeichen(Art.Zeichen, c.ToString()));
        i++;
        continue;
      }
      throw new FormatException($"unerwartetes Zeichen '{c}'");
    }
    // The Ende sentinel is what Liste and Programm test for to stop.
    ausgabe.Add(new Zeichen(Art.Ende, string.Empty));
    return ausgabe;
  }

  // ---- Programm ----------------------------------------------------------------------------

  // Bezug auf einen Formularknoten, ohne Eigenschaft oder mit einer (value, presence …)
  private sealed record Bezug(XfaSkriptKnoten Knoten, string? Eigenschaft);

  /// <summary>
  /// Syntax tree built by Leser; Lauf.Aus dispatches on the concrete record type.
  /// </summary>
  private abstract record Knoten;
  private sealed record Wert(object? Inhalt): Knoten;
  private sealed record Name(string Text): Knoten;
  /// <summary>
  /// Glied is ".name" with an optional index bound to that member, and Indiziert is "[i]" applied
  /// directly to a preceding expression.
  /// </summary>
  private sealed record Glied(Knoten Ziel, string Text, Knoten? Index): Knoten;
  private sealed record Indiziert(Knoten Ziel, Knoten? Index): Knoten;
  /// <summary>
  /// A null Empfaenger means a plain function call; otherwise the call is a method on the value of
  /// Empfaenger.
  /// </summary>
  private sealed record Aufruf(string Funktion, List<Knoten> Argumente, Knoten? Empfaenger): Knoten;
  private sealed record Einstellig(string Op, Knoten Wert): Knoten;
  private sealed record Zweistellig(string Op, Knoten Links, Knoten Rechts): Knoten;
  private sealed record Zuweisung(Knoten Ziel, Knoten Wert): Knoten;
  private sealed record Var(string Name, Knoten? Wert): Knoten;
  /// <summary>
  /// The branches are tried in order and the first true condition wins. Sonst is null when there is
  /// no else.
  /// </summary>
  private sealed record Wenn(List<(Knoten Bedingung, List<Knoten> Rumpf)> Zweige, List<Knoten>? Sonst): Knoten;
  private sealed record Solange(Knoten Bedingung, List<Knoten> Rumpf): Knoten;
  /// <summary>
  /// Abwaerts is set by downto. A null Schritt means a step of 1.
  /// </summary>
  private sealed record Fuer(string Name, Knoten Start, Knoten Ende, bool Abwaerts, Knoten? Schritt, List<Knoten> Rumpf): Knoten;
  private sealed record FuerJeden(string Name, List<Knoten> Liste, List<Knoten> Rumpf): Knoten;
  private sealed record Funktion(string Name, List<string> Parameter, List<Knoten> Rumpf): Knoten;
  private sealed record Block(List<Knoten> Rumpf): Knoten;
  private sealed record Sprung(string Art): Knoten;

  /// <summary>
  /// Recursive-descent parser. _i is the only cursor, and each method leaves it on the first token
  /// it did not consume.
  /// </summary>
  private sealed class Leser(List<Zeichen> z)
  {
    /// <summary>
    /// Words that end a statement list, matched case-insensitively. Liste stops on any of them and
    /// the enclosing construct checks for its own word with Erwarte, so an "endwhile" inside an if
    /// body fails at Erwarte("endif").
    /// </summary>
    private static readonly HashSet<string> Schluss = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
      { "endif", "else", "elseif", "endwhile", "endfor", "endfunc", "end" };
    private int _i = 0;
    private Zeichen Jetzt => z[_i];

    /// <summary>
    /// Punctuation must match exactly, while keywords match name tokens in any case, so "IF" and
    /// "If" both work. A string token "if" never matches because its Art is Text.
    /// </summary>
    private bool Ist(string wort) => Jetzt.Art==Art.Zeichen&&Jetzt.Wert==wort
      || Jetzt.Art==Art.Name&&string.Equals(Jetzt.Wert, wort, StringComparison.OrdinalIgnoreCase);

    private bool Nimm(string wort)
    {
      if (Ist(wort)) { _i++; return true; }
      return false;
    }

    /// <summary>
    /// At the end of input the reported token text is empty.
    /// </summary>
    private void Erwarte(string wort)
    {
      if (!Nimm(wort))
        throw new FormatException($"'{wort}' erwartet statt '{Jetzt.Wert}'");
    }

    private string NameLesen()
    {
      if (Jetzt.Art!=Art.Name)
        throw new FormatException("Name erwartet statt '" + Jetzt.Wert + "'");
      return z[_i++].Wert;
    }

    /// <summary>
    /// A closing word with nothing to close, such as a stray "endif" at top level, stops Liste
    /// early and is reported here.
    /// </summary>
    internal List<Knoten> Programm()
    {
      List<Knoten> p = Liste();
      if (Jetzt.Art!=Art.Ende)
        throw new FormatException("unerwartet '" + Jetzt.Wert + "'");
      return p;
    }

    // liest Ausdrücke bis zum Abschluss (endif, else, endwhile, endfor, endfunc, end oder Dateiende)
    private List<Knoten> Liste()
    {
      List<Knoten> ausdruecke = new List<Knoten>();
      while (Jetzt.Art!=Art.Ende&&!(Jetzt.Art==Art.Name&&Schluss.Contains(Jetzt.Wert)))
        ausdruecke.Add(Ausdruck());
      return ausdruecke;
    }

    /// <summary>
    /// Keywords are checked before general expressions. Everything is an expression with a value.
    /// An assignment is recognised only after a full expression has been read, so its left side can
    /// be anything like a.b[2].rawValue; whether it can be assigned is decided at run time in
    /// Zuweisen.
    /// </summary>
    private Knoten Ausdruck()
    {
      if (Nimm("var"))
        return new Var(NameLesen(), Nimm("=") ? Einfach() : null);
      if (Nimm("if"))
      {
        List<(Knoten, List<Knoten>)> zweige = new List<(Knoten, List<Knoten>)>();
        Erwarte("(");
        Knoten bedingung = Einfach();
        Erwarte(")");
        Erwarte("then");
        // Each branch condition must be parenthesised and followed by "then". The then-body runs
        // until elseif, else or endif.
        zweige.Add((bedingung, Liste()));
        List<Knoten>? sonst = null;
        while (Nimm("elseif"))
        {
          Erwarte("(");
          Knoten b = Einfach();
          Erwarte(")");
          Erwarte("then");
          zweige.Add((b, Liste()));
        }
        if (Nimm("else")) sonst = Liste();
        Erwarte("endif");
        return new Wenn(zweige, sonst);
      }
      if (Nimm("while"))
      {
        Erwarte("(");
        Knoten bedingung = Einfach();
        Erwarte(")");
        Erwarte("do");
        List<Knoten> rumpf = Liste();
        Erwarte("endwhile");
        return new Solange(bedingung, rumpf);
      }
      if (Nimm("for"))
      {
        // Grammar: for name = start upto|downto end [step s] do … endfor. When downto is absent,
        // upto is required.
        string zaehler = NameLesen();
        Erwarte("=");
        Knoten start = Einfach();
        bool abwaerts = Nimm("downto");
        if (!abwaerts) Erwarte("upto");
        Knoten ende = Einfach();
        Knoten? schritt = Nimm("step") ? Einfach() : null;
        Erwarte("do");
        List<Knoten> rumpf = Liste();
        Erwarte("endfor");
        return new Fuer(zaehler, start, ende, abwaerts, schritt, rumpf);
      }
      if (Nimm("foreach"))
      {
        string name = NameLesen();
        Erwarte("in");
        Erwarte("(");
        // Argumente consumes the closing parenthesis and the comma-separated values between.
        List<Knoten> liste = Argumente();
        Erwarte("do");
        List<Knoten> rumpf = Liste();
        Erwarte("endfor");
        return new FuerJeden(name, liste, rumpf);
      }
      if (Nimm("func"))
      {
        string name = NameLesen();
        Erwarte("(");
        List<string> parameter = new List<string>();
        // The comma between parameters is optional, so "func f(a b)" parses the same as "func f(a,
        // b)".
        while (!Nimm(")"))
        {
          parameter.Add(NameLesen());
          Nimm(",");
        }
        Erwarte("do");
        List<Knoten> rumpf = Liste();
        Erwarte("endfunc");
        return new Funktion(name, parameter, rumpf);
      }
      // A do … end block becomes a Block, which gets its own scope at run time.
      if (Nimm("do"))
      {
        List<Knoten> rumpf = Liste();
        Erwarte("end");
        return new Block(rumpf);
      }
      // Only the keyword is recorded here. Whether an enclosing loop exists is found out at run
      // time through Abbruch.
      if (Nimm("break")) return new Sprung("break");
      if (Nimm("continue")) return new Sprung("continue");
      Knoten ausdruck = Einfach();
      if (Nimm("="))
        return new Zuweisung(ausdruck, Einfach());
      return ausdruck;
    }

    // Prioritäten von FormCalc: Oder < Und < Gleichheit < Vergleich < Summe < Produkt < Einzeln
    private Knoten Einfach() => Oder();

    private Knoten Oder()
    {
      Knoten links = Und();
      // Both "|" and "or" become the single spelling "or", and "&" and "and" become "and", so
      // Rechnen sees one name for each.
      while (Ist("|")||Ist("or"))
      {
        _i++;
        links = new Zweistellig("or", links, Und());
      }
      return links;
    }

    private Knoten Und()
    {
      Knoten links = Gleich();
      while (Ist("&")||Ist("and"))
      {
        _i++;
        links = new Zweistellig("and", links, Gleich());
      }
      return links;
    }

    private Knoten Gleich()
    {
      Knoten links = Vergleich();
      while (true)
      {
        // The word forms eq and ne are mapped to "==" and "<>". A single "=" is never equality;
        // Ausdruck treats it as assignment.
        string? op = Ist("==")||Ist("eq") ? "==" : Ist("<>")||Ist("ne") ? "<>" : null;
        if (op==null) return links;
        _i++;
        links = new Zweistellig(op, links, Vergleich());
      }
    }

    private Knoten Vergleich()
    {
      Knoten links = Summe();
      while (true)
      {
        // The word forms le, ge, lt and gt are mapped to the four symbols that Vergleichen
        // understands.
        string? op = Ist("<=")||Ist("le") ? "<=" : Ist(">=")||Ist("ge") ? ">=" : Ist("<")||Ist("lt") ? "<" : Ist(">")||Ist("gt") ? ">" : null;
        if (op==null) return links;
        _i++;
        links = new Zweistellig(op, links, Summe());
      }
    }

    private Knoten Summe()
    {
      Knoten links = Produkt();
      while (Ist("+")||Ist("-"))
      {
        // The operator is taken from the token text, which is either "+" or "-".
        string op = z[_i++].Wert;
        links = new Zweistellig(op, links, Produkt());
      }
      return links;
    }

    private Knoten Produkt()
    {
      Knoten links = Einzeln();
      while (Ist("*")||Ist("/"))
      {
        string op = z[_i++].Wert;
        links = new Zweistellig(op, links, Einzeln());
      }
      return links;
    }

    // - + not vor einem Wert, allein oder mit Gliedern und Aufrufen
    private Knoten Einzeln()
    {
      // Prefix operators recurse, so "- -3" is 3. Because Grund already includes the suffixes,
      // -a.b negates the member value, and -2*3 groups as (-2)*3.
      if (Nimm("-")) return new Einstellig("-", Einzeln());
      if (Nimm("+")) return new Einstellig("+", Einzeln());
      if (Nimm("not")) return new Einstellig("not", Einzeln());
      return Grund();
    }

    /// <summary>
    /// Called after "(" has been consumed. It accepts an empty "()" or comma-separated expressions
    /// and then requires ")".
    /// </summary>
    private List<Knoten> Argumente()
    {
      List<Knoten> a = new List<Knoten>();
      if (Nimm(")")) return a;
      do { a.Add(Einfach()); } while (Nimm(","));
      Erwarte(")");
      return a;
    }

    /// <summary>
    /// A number keeps its parsed double and a string keeps its content. A parenthesised expression
    /// can take suffixes, as in (a).b. A name directly followed by "(" is a function call, and
    /// "null" in any case is the null literal.
    /// </summary>
    private Knoten Grund()
    {
      Zeichen jetzt = Jetzt;
      switch (jetzt.Art)
      {
        case Art.Zahl:
          _i++;
          return new Wert(jetzt.Zahl);
        case Art.Text:
          _i++;
          return new Wert(jetzt.Wert);
        case Art.Zeichen when jetzt.Wert=="(":
          _i++;
          Knoten klammer = Einfach();
          Erwarte(")");
          return Nachsatz(klammer);
        case Art.Name:
          _i++;
          if (string.Equals(jetzt.Wert, "null", StringComparison.OrdinalIgnoreCase))
            return new Wert(null);
          Knoten grund = Nimm("(")
            ? new Aufruf(jetzt.Wert, Argumente(), null)
            : new Name(jetzt.Wert);
          return Nachsatz(grund);
      }
      // Reached for tokens that cannot begin a value, such as an operator or a closing word where
      // a value is expected.
      throw new FormatException("unerwartet '" + jetzt.Wert + "'");
    }

    // [i], [Stern], .eigenschaft(args) und .name[i]
    private Knoten Nachsatz(Knoten ziel)
    {
      while (true)
      {
        if (Nimm("["))
        {
          Knoten? index = Ist("*") ? Stern() : Einfach();
          Erwarte("]");
          ziel = new Indiziert(ziel, index);
          continue;
        }
        if (!Ist(".")) return ziel;
        // The token after "." always exists, because the current token is "." and the list ends
        // with Ende. A dot not followed by a name is left unconsumed.
        Zeichen naechstes = z[_i+1];
        if (naechstes.Art!=Art.Name) return ziel;
        _i++;
        naechstes = z[_i++];
        string w = naechstes.Wert;
        if (Nimm("("))
          ziel = new Aufruf(w, Argumente(), ziel);
        else
        {
          Knoten? index = null;
          if (Nimm("["))
          {
            index = Ist("*") ? Stern() : Einfach();
            Erwarte("]");
          }
          ziel = new Glied(ziel, w, index);
        }
      }
    }

    /// <summary>
    /// "[*]" is consumed and stands for index 0, so a[*] addresses the first occurrence.
    /// </summary>
    private Wert Stern()
    {
      _i++;
      return new Wert(0d);
    }
  }

  // ---- Ausführung --------------------------------------------------------------------------

  private sealed class Umgebung(Umgebung? aussen)
  {
    /// <summary>
    /// Variable names are case-sensitive (ordinal), unlike keywords and function names.
    /// </summary>
    private readonly Dictionary<string, object?> _werte = new Dictionary<string, object?>(StringComparer.Ordinal);
    internal Umgebung? Aussen => aussen;

    /// <summary>
    /// Searches from the innermost scope outward and reports the scope that holds the name, so that
    /// assignments write where the variable was declared. A variable whose value is null still
    /// counts, since only key presence is tested.
    /// </summary>
    internal bool Hat(string name, out Umgebung? wo)
    {
      for (Umgebung? u = this; u!=null; u = u.Aussen)
      {
        if (u._werte.ContainsKey(name))
        {
          wo = u;
          return true;
        }
      }
      wo = null;
      return false;
    }

    /// <summary>
    /// The getter expects the name in this very scope; callers locate the scope with Hat first.
    /// </summary>
    internal object? this[string name]
    {
      get => _werte[name];
      set => _werte[name] = value;
    }

    /// <summary>
    /// Always writes into this scope, which shadows an outer variable of the same name. Declaring a
    /// name again overwrites it.
    /// </summary>
    internal void Deklarieren(string name, object? wert) => _werte[name] = wert;
  }

  /// <summary>
  /// Carries "break" or "continue" up to the nearest loop case in Aus, which catches it by Art.
  /// </summary>
  private sealed class Abbruch(string art): Exception
  {
    internal string Art => art;
  }

  // Wert ist null (leeres Feld), double, string oder ein Bezug auf einen Formularknoten
  private sealed class Lauf
  {
    /// <summary>
    /// The node the script belongs to. "$" and unqualified form names resolve relative to it.
    /// </summary>
    private XfaSkriptKnoten _dies;
    /// <summary>
    /// Function names are case-insensitive. A definition registers only when its func statement
    /// runs, so a call earlier in source order reaches the built-ins or fails as unknown. A user
    /// function named like a built-in takes precedence over it.
    /// </summary>
    private readonly Dictionary<string, Funktion> _funktionen = new Dictionary<string, Funktion>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// _schritte counts every Aus visit and every for iteration across the whole run; _tiefe counts
    /// active user-function calls.
    /// </summary>
    private int _schritte;
    private int _tiefe;

    public Lauf(XfaSkriptKnoten dies)
    {
      _dies = dies;
      Global = new Umgebung(null);
    }

    internal Umgebung Global { get; }

    /// <summary>
    /// Exceeding 200000 steps throws XfaSkriptFehler. That is not an Abbruch, so no loop catches
    /// it.
    /// </summary>
    private void Schritt()
    {
      if (++_schritte>MaxSchritte)
        throw new XfaSkriptFehler("FormCalc: Schrittdeckel erreicht");
    }

    /// <summary>
    /// Evaluates the expressions in order and returns the value of the last one, or null for an
    /// empty list. It opens no scope itself; callers pass a new Umgebung where one is needed.
    /// </summary>
    internal object? Liste(List<Knoten> liste, Umgebung u)
    {
      object? ergebnis = null;
      foreach (Knoten k in liste)
        ergebnis = Aus(k, u);
      return ergebnis;
    }

    /// <summary>
    /// The only place a reference is turned into a value. Every other kind of value, including
    /// namespace markers, passes through unchanged.
    /// </summary>
    internal object? Lesen(object? w) => w is Bezug b ? Eigenschaft(b) : w;

    /// <summary>
    /// No property, value, rawValue and formattedValue all return the same field value. isNull
    /// gives 1 or 0 and index is returned as a double. Any other property name throws.
    /// </summary>
    private static object? Eigenschaft(Bezug b) => b.Eigenschaft switch
    {
      null or "value" or "rawValue" or "formattedValue" => FeldWert(b.Knoten),
      "name" => b.Knoten.Name,
      "presence" => b.Knoten.Praesenz,
      "index" => (double)b.Knoten.Index,
      "isNull" => b.Knoten.Wert==null ? 1d : 0d,
      "className" => b.Knoten.Knoten.Element.LocalName,
      _ => throw new XfaSkriptFehler("FormCalc: Eigenschaft '" + b.Eigenschaft + "' unbekannt"),
    };

    // FormCalc vergleicht Zahlenfeldinhalte als Zahlen (Text reicht aber für reine Zahlentexte)
    private static object? FeldWert(XfaSkriptKnoten k)
    {
      // A numeric field whose text parses is read as a double, otherwise as text: "007" in a
      // numeric field reads as 7, and in a text field it stays "007".
      string? w = k.Wert;
      if (w==null) return null;
      return k.IstZahl&&IstZahlText(w) ? Zahl(w) : w;
    }

    /// <summary>
    /// Central evaluator. Names and members come back as raw references so that member chains and
    /// Zuweisen can keep navigating; operators call Lesen on their operands first.
    /// </summary>
    private object? Aus(Knoten k, Umgebung u)
    {
      Schritt();
      switch (k)
      {
        case Wert w:
          return w.Inhalt;
        case Name n:
          return NameWert(n.Text, u);
        case Glied g:
          return GliedWert(g, u);
        case Indiziert ix:
          return IndexWert(ix, u);
        case Einstellig e:
        {
          // Unary minus and plus keep an empty value empty. "not" always yields 1 or 0, so not ""
          // gives 1.
          object? wert = Lesen(Aus(e.Wert, u));
          return e.Op switch
          {
            "-" => wert==null ? null : -Zahl(wert),
            "+" => wert==null ? null : Zahl(wert),
            _ => Wahr(wert) ? 0d : 1d,
          };
        }
        case Zweistellig z:
          // The right operand is wrapped in a lambda so that "and" and "or" can skip evaluating
          // it.
          return Rechnen(z.Op, Lesen(Aus(z.Links, u)), () => Lesen(Aus(z.Rechts, u)));
        case Zuweisung z:
        {
          // The value is read before the target is resolved. The assigned value is also the value
          // of the expression.
          object? wert = Lesen(Aus(z.Wert, u));
          Zuweisen(z.Ziel, wert, u);
          return wert;
        }
        case Var v:
        {
          // "var x" with no initialiser stores an empty string, not null.
          object? wert = v.Wert==null ? string.Empty : Lesen(Aus(v.Wert, u));
          u.Deklarieren(v.Name, wert);
          return wert;
        }
        case Wenn wenn:
        {
          // The chosen body runs in a child scope, so variables declared inside disappear after
          // endif. When no branch matches and there is no else, the result is null.
          foreach ((Knoten bedingung, List<Knoten> rumpf) in wenn.Zweige)
          {
            if (Wahr(Lesen(Aus(bedingung, u))))
              return Liste(rumpf, new Umgebung(u));
          }
          return wenn.Sonst==null ? null : Liste(wenn.Sonst, new Umgebung(u));
        }
        case Solange schleife:
        {
          object? letztes = null;
          // The condition is evaluated in the outer scope on every round, and each iteration gets
          // a fresh body scope. "continue" just moves on to the next condition check.
          while (Wahr(Lesen(Aus(schleife.Bedingung, u))))
          {
            try { letztes = Liste(schleife.Rumpf, new Umgebung(u)); }
            catch (Abbruch a) when (a.Art=="break") { break; }
            catch (Abbruch a) when (a.Art=="continue") { }
          }
          return letztes;
        }
        case Fuer fuer:
        {
          // Start, end and step are each evaluated once, before the first iteration. The sign of
          // the step is dropped, because direction comes only from upto or downto, and a step of 0
          // becomes 1: "for i = 1 upto 5 step -2" runs i = 1, 3, 5.
          Umgebung schleifenUmgebung = new Umgebung(u);
          double zaehler = Zahl(Lesen(Aus(fuer.Start, u)));
          double ende = Zahl(Lesen(Aus(fuer.Ende, u)));
          double schritt = fuer.Schritt==null ? 1d : Math.Abs(Zahl(Lesen(Aus(fuer.Schritt, u))));
          if (schritt==0d)
            schritt = 1d;
          object? letztes = null;
          while (fuer.Abwaerts ? zaehler>=ende : zaehler<=ende)
          {
            Schritt();
            // The counter lives in a scope between the outer scope and the body scope. It shadows
            // any outer variable with the same name and is gone after endfor.
            schleifenUmgebung.Deklarieren(fuer.Name, zaehler);
            try { letztes = Liste(fuer.Rumpf, new Umgebung(schleifenUmgebung)); }
            catch (Abbruch a) when (a.Art=="break") { break; }
            catch (Abbruch a) when (a.Art=="continue") { }
            // der Schleifenrumpf kann den Zählernamen neu gesetzt haben
            zaehler = Zahl(schleifenUmgebung[fuer.Name]);
            // When the body of "for i = 1 upto 10" sets i = 10, the counter is read back as 10 and
            // becomes 11, so the loop ends.
            zaehler += fuer.Abwaerts ? -schritt : schritt;
          }
          return letztes;
        }
        case FuerJeden fuer:
        {
          // All entries are computed before the first iteration. A subform reference contributes
          // the value of each of its field children; any other value contributes one entry.
          List<object?> einträge = fuer.Liste.SelectMany(a => Ausbreiten(Aus(a, u))).ToList();
          object? letztes = null;
          foreach (object? eintrag in einträge)
          {
            Umgebung schleife = new Umgebung(u);
            schleife.Deklarieren(fuer.Name, eintrag);
            try { letztes = Liste(fuer.Rumpf, schleife); }
            catch (Abbruch a) when (a.Art=="break") { break; }
            catch (Abbruch a) when (a.Art=="continue") { }
          }
          return letztes;
        }
        case Funktion f:
          // Running a definition again replaces the earlier one. The definition statement itself
          // has the value null.
          _funktionen[f.Name] = f;
          return null;
        case Block b:
          return Liste(b.Rumpf, new Umgebung(u));
        case Sprung sprung:
          throw new Abbruch(sprung.Art);
        case Aufruf a:
          return Aufrufen(a, u);
      }
      throw new XfaSkriptFehler("FormCalc: unbekannter Ausdruck");
    }

    private object? NameWert(string name, Umgebung u)
    {
      // A variable shadows a form node of the same name. Only when no scope holds the name is the
      // form tree searched, at occurrence 0.
      if (u.Hat(name, out Umgebung? wo))
        return wo[name];
      return Bezug(name, 0) ?? throw new XfaSkriptFehler("FormCalc: '" + name + "' unbekannt");
    }

    /// <summary>
    /// "$" is the script's own node, and the reserved namespaces become Sonder markers. Any other
    /// name is searched from _dies at the given occurrence; null means not found. The match on
    /// names is case-sensitive.
    /// </summary>
    private object? Bezug(string name, int index) => name switch
    {
      "$" => new Bezug(_dies, null),
      "$form" or "xfa" or "$host" or "$layout" or "$event" => new Sonder(name),
      _ => _dies.Suche(name, index) is { } knoten ? new Bezug(knoten, null) : null,
    };

    private object? GliedWert(Glied g, Umgebung u)
    {
      // The member's index is evaluated before the target.
      int index = g.Index==null ? 0 : (int)Zahl(Lesen(Aus(g.Index, u)));
      object? ziel = Aus(g.Ziel, u);
      switch (ziel)
      {
        // xfa.form is rewritten to "$form". $form.X yields the root only when the root is named X,
        // and null otherwise. Any other namespace just accumulates the dotted name, so
        // $host.messageBox becomes Sonder("$host.messageBox").
        case Sonder xfa when xfa.Name=="xfa"&&g.Text=="form":
          return new Sonder("$form");
        case Sonder form when form.Name=="$form":
          return _dies.Wurzel.Name==g.Text ? new Bezug(_dies.Wurzel, null) : null;
        case Sonder s:
          return new Sonder(s.Name + "." + g.Text);
        case Bezug b when b.Eigenschaft==null:
        {
          // On a node reference the lookup order is: parent, then a child by name and index, then
          // a '#' class name resolved through Aufloesen as "$.#name[i]". Failing those, the name
          // is taken as a property: Feld.presence becomes Bezug(Feld, "presence") when no child is
          // called presence, and the property is checked only when read or assigned.
          if (g.Text=="parent")
            return b.Knoten.Eltern is { } eltern ? new Bezug(eltern, null) : null;
          XfaSkriptKnoten? kind = b.Knoten.Kind(g.Text, index);
          if (kind!=null) return new Bezug(kind, null);
          if (g.Text.StartsWith('#'))
            return b.Knoten.Aufloesen($"$.{g.Text}[" + index.ToString(CultureInfo.InvariantCulture) + "]") is { } sektion
              ? new Bezug(sektion, null) : null;
          return new Bezug(b.Knoten, g.Text);
        }
      }
      // Reached for numbers, text, null, or a reference that already carries a property, as in
      // a.value.x.
      throw new XfaSkriptFehler("FormCalc: '" + g.Text + "' an einem Wert ohne Glieder");
    }

    private object? IndexWert(Indiziert ix, Umgebung u)
    {
      // The index is evaluated before the target.
      int index = (int)Zahl(Lesen(Aus(ix.Index, u)));
      // For name[i] where name is not a variable, the i-th occurrence is looked up directly
      // instead of taking occurrence 0 and moving from there.
      if (ix.Ziel is Name n&&!u.Hat(n.Text, out _))
        return Bezug(n.Text, index) ?? throw new XfaSkriptFehler($"FormCalc: '{n.Text}[{index}]' unbekannt");
      object? ziel = Aus(ix.Ziel, u);
      // For any other node reference, the sibling with the same name at the given index under the
      // same parent is taken. When there is no such sibling, or the value is not a node reference,
      // the value is returned as it is and the index has no effect.
      if (ziel is Bezug b&&b.Eigenschaft==null
          &&b.Knoten.Eltern?.Kind(b.Knoten.Name, index) is { } geschwister)
        return new Bezug(geschwister, null);
      return ziel;
    }

    /// <summary>
    /// Variables are assigned first. Otherwise the target must evaluate to a reference. Field text
    /// is written through Text, so 5 stores "5", 2.50 stores "2.5" and null clears the field.
    /// Presence falls back to "visible" for a null value. Any other property, such as name, is left
    /// unchanged.
    /// </summary>
    private void Zuweisen(Knoten ziel, object? wert, Umgebung u)
    {
      if (ziel is Name n&&u.Hat(n.Text, out Umgebung? wo))
      {
        wo![n.Text] = wert;
        return;
      }
      if (Aus(ziel, u) is not Bezug b)
        throw new XfaSkriptFehler("FormCalc: Zuweisung an etwas, das kein Formularknoten ist");
      switch (b.Eigenschaft)
      {
        case null:
        case "rawValue":
        case "value":
        case "formattedValue":
          b.Knoten.Wert = Text(wert);
          break;
        case "presence":
          b.Knoten.Praesenz = Text(wert) ?? "visible";
          break;
      }
    }

    // foreach und Aufzählungen: ein Bezug auf einen Behälter zählt die Werte seiner Kinder auf
    private static IEnumerable<object?> Ausbreiten(object? w)
    {
      // Only a subform reference expands, into one entry per direct child of type field; fields of
      // nested subforms are not included, and an empty subform yields no entries. Any other
      // reference yields its property value, and a plain value yields itself.
      if (w is Bezug b&&b.Eigenschaft==null&&b.Knoten.Knoten.Art is XfaArt.Unterformular)
        return b.Knoten.Kinder.Where(k => k.Knoten.Art is XfaArt.Feld).Select(k => FeldWert(k));
      return [w is Bezug bb ? Eigenschaft(bb) : w];
    }

    // and und or lesen die rechte Seite erst, wenn die linke nicht entscheidet
    private static object? Rechnen(string op, object? a, Func<object?> rechts)
    {
      switch (op)
      {
        case "and":
          return Wahr(a)&&Wahr(rechts()) ? 1d : 0d;
        case "or":
          return Wahr(a)||Wahr(rechts()) ? 1d : 0d;
      }
      object? b = rechts();
      return op switch
      {
        "+" => a is null&&b is null ? null : (Zahl(a) + Zahl(b)),
        "-" => a is null&&b is null ? null : (Zahl(a) - Zahl(b)),
        "*" => a is null&&b is null ? null : (Zahl(a) * Zahl(b)),
        "/" => a is null&&b is null ? null : (Zahl(a)/_division(Zahl(b))),
        "==" => Gleich(a, b) ? 1d : 0d,
        "<>" => Gleich(a, b) ? 0d : 1d,
        _ => Vergleichen(op, a, b),
      };
    }

    /// <summary>
    /// Two texts compare ordinally unless both are numeric, so "Z" &lt; "a" but "10" &gt; "9".
    /// Every other pairing compares numerically, with null and non-numeric text counting as 0. The
    /// fallback branch handles "&gt;=".
    /// </summary>
    private static object? Vergleichen(string op, object? a, object? b)
    {
      int c;
      // zwei Zahlentexte sind Zahlen, zwei andere schlicht Zeichenketten
      if (a is string sa&&b is string sb&&!(IstZahlText(sa)&&IstZahlText(sb)))
        c = string.CompareOrdinal(sa, sb);
      else
        c = Zahl(a).CompareTo(Zahl(b));
      bool wahr = op switch { "<" => c<0, "<=" => c<=0, ">" => c>0, _ => c>=0 };
      return wahr ? 1d : 0d;
    }

    /// <summary>
    /// Returns a nonzero divisor unchanged; a zero divisor throws instead of producing infinity.
    /// </summary>
    private static double _division(double n)
      => n==0 ? throw new XfaSkriptFehler("FormCalc: Division durch null") : n;

    /// <summary>
    /// Empty equals only empty, so an empty field differs from both 0 and "". Mixed or numeric
    /// operands compare as numbers: "1.0" == 1 is true.
    /// </summary>
    private static bool Gleich(object? a, object? b)
    {
      if (a is null||b is null)
        return a is null&&b is null;
      // Zahlentexte vergleicht FormCalc als Zahlen
      if (a is string sa&&b is string sb&&!(IstZahlText(sa)&&IstZahlText(sb)))
        return sa==sb;
      return Zahl(a)==Zahl(b);
    }

    // Skriptfunktionen und Methodenaufrufe
    private object? Aufrufen(Aufruf a, Umgebung u)
    {
      if (a.Empfaenger!=null)
        return Methode(a, u);
      if (_funktionen.TryGetValue(a.Funktion, out Funktion? funktion))
      {
        // The depth is checked before the body runs, and the finally block restores it even when
        // the body throws or a break escapes.
        if (++_tiefe>MaxTiefe)
          throw new XfaSkriptFehler("FormCalc: Rekursion zu tief");
        try
        {
          // The function scope hangs from Global, not from the caller's scope, so a body sees
          // globals and its parameters but not the caller's locals. Missing arguments are null;
          // extra arguments are never evaluated.
          Umgebung neu = new Umgebung(Global);
          for (int i = 0; i<funktion.Parameter.Count; i++)
            neu.Deklarieren(funktion.Parameter[i], i<a.Argumente.Count ? Lesen(Aus(a.Argumente[i], u)) : null);
          return Liste(funktion.Rumpf, neu);
        }
        finally { _tiefe--; }
      }
      string kurz = a.Funktion.ToLowerInvariant();
      // Aggregat- und Listenfunktionen übernehmen Knoten und Textwerte
      if (kurz is "sum" or "avg" or "min" or "max" or "count" or "concat")
      {
        // Arguments are expanded before Lesen, so a subform argument contributes each of its
        // fields. Empty values are left out of the numbers: sum(2, null, "3") is 5 and count gives
        // 2. Non-numeric text counts as 0 and is still counted.
        List<object?> werte = a.Argumente.SelectMany(x => Ausbreiten(Aus(x, u))).ToList();
        List<double> zahlen = werte.Where(w => w!=null).Select(Zahl).ToList();
        return kurz switch
        {
          "sum" => zahlen.Count==0 ? null : zahlen.Sum(),
          "avg" => zahlen.Count==0 ? null : zahlen.Average(),
          "min" => zahlen.Count==0 ? null : zahlen.Min(),
          "max" => zahlen.Count==0 ? null : zahlen.Max(),
          "count" => (double)zahlen.Count,
          _ => werte.All(w => w==null) ? null : string.Concat(werte.Select(w => Text(w) ?? string.Empty)),
        };
      }
      // hasValue und exists lesen ihr erstes Argument unaufgelöst im Bezug aus
      if (kurz is "hasvalue" or "exists")
      {
        // exists with a bare name that is not a variable searches the form directly, so an unknown
        // name gives 0 instead of an error. exists is 1 unless the value is null or a reference to
        // an unlisted property. For hasValue, whitespace-only text counts as no value, while any
        // number, including 0, counts as a value.
        object? wert = a.Argumente.Count==0 ? null
          : kurz=="exists"&&a.Argumente[0] is Name n&&!u.Hat(n.Text, out _) ? Bezug(n.Text, 0)
          : Aus(a.Argumente[0], u);
        if (kurz=="exists")
          return wert==null||wert is Bezug { Eigenschaft: not (null or "value" or "rawValue" or "formattedValue" or "name" or "presence" or "index" or "isNull" or "className") } ? 0d : 1d;
        object? g = Lesen(wert);
        return g is not null&&(g is not string s||s.Trim().Length>0) ? 1d : 0d;
      }
      List<object?> args = a.Argumente.Select(x => Lesen(Aus(x, u))).ToList();
      // Reading past the supplied arguments gives null, so missing arguments behave like empty
      // ones.
      object? Arg(int i) => i<args.Count ? args[i] : null;
      string Wort(int i) => Text(Arg(i)) ?? string.Empty;
      double Zahl0(int i) => Zahl(Arg(i));
      // Truncates toward zero and clamps to ±1000000 before converting, so large values cannot
      // overflow the int.
      int Ganz(int i) => (int)Math.Clamp(Math.Truncate(Zahl0(i)), -1000000, 1000000);
      // round uses 0 to 12 decimals with halves away from zero, so round(2.5) is 3. mid is
      // 1-based: mid("abcdef", 2, 3) is "bcd". at is 1-based, gives 0 when not found and 1 for an
      // empty search text. date counts days with 1900-01-01 as day 1, and num2date reverses that
      // count. parse, decode, encode, format and wordnum return their first argument unchanged.
      return kurz switch
      {
        "abs" => Arg(0) is null ? null : Math.Abs(Zahl0(0)),
        "round" => Arg(0) is null ? null : Math.Round(Zahl0(0), args.Count>1 ? Math.Clamp(Ganz(1), 0, 12) : 0, MidpointRounding.AwayFromZero),
        "floor" => Arg(0) is null ? null : Math.Floor(Zahl0(0)),
        "ceil" => Arg(0) is null ? null : Math.Ceiling(Zahl0(0)),
        "mod" => Zahl0(1)==0 ? throw new XfaSkriptFehler("FormCalc: Mod durch null") : Zahl0(0) % Zahl0(1),
        "len" => Arg(0) is null ? 0d : Wort(0).Length,
        "left" => Arg(0) is null ? null : (object)Wort(0)[..Math.Clamp(Ganz(1), 0, Wort(0).Length)],
        "right" => Arg(0) is null ? null : (object)Wort(0)[^Math.Clamp(Ganz(1), 0, Wort(0).Length)..],
        "mid" or "substr" => Arg(0) is null ? null : (object)_mitteln(Wort(0), Ganz(1)-1, Ganz(2)),
        "upper" => Arg(0) is null ? null : (object)Wort(0).ToUpperInvariant(),
        "lower" => Arg(0) is null ? null : (object)Wort(0).ToLowerInvariant(),
        "ltrim" => Arg(0) is null ? null : (object)Wort(0).TrimStart(),
        "rtrim" => Arg(0) is null ? null : (object)Wort(0).TrimEnd(),
        "space" => new string(' ', Math.Clamp(Ganz(0), 0, 10000)),
        "str" => _str(Arg(0), args),
        "at" => Wort(1).Length==0 ? 1d : Wort(0).IndexOf(Wort(1), StringComparison.Ordinal) + 1,
        "replace" => Arg(0) is null ? null : (object)(Wort(1).Length==0 ? Wort(0) : Wort(0).Replace(Wort(1), Wort(2), StringComparison.Ordinal)),
        "stuff" => _einfuegen(Wort(0), Ganz(1), Ganz(2), Wort(3)),
        "oneof" => args.Skip(1).Any(x => Gleich(Arg(0), x)) ? 1d : 0d,
        "within" => Wahr(Rechnen(">=", Arg(0), () => Arg(1)))&&Wahr(Rechnen("<=", Arg(0), () => Arg(2))) ? 1d : 0d,
        "choose" => _waehlen(Ganz(0), args),
        "if" => Wahr(Arg(0)) ? Arg(1) : Arg(2),
        "date" => (DateTime.Today - new DateTime(1900, 1, 1)).Days + 1d,
        "num2date" => Arg(0) is null ? null : Datum(new DateTime(1900, 1, 1).AddDays(Zahl0(0)-1), args.Count>1 ? Wort(1) : "MMM D, YYYY"),
        "date2num" => DateTime.TryParse(Wort(0), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime temp) ? (temp - new DateTime(1900, 1, 1)).Days + 1d : 0d,
        "parse" or "decode" or "encode" or "format" or "wordnum" => Arg(0),
        _ => throw new XfaSkriptFehler("FormCalc: Funktion '" + a.Funktion + "' unbekannt"),
      };
    }

    /// <summary>
    /// The start is 0-based and clamped into the string, and the length is clamped to what remains,
    /// so mid("abc", 5, 2) gives "" instead of throwing.
    /// </summary>
    private static string _mitteln(string s, int von, int laenge)
    {
      int v = Math.Clamp(von, 0, s.Length);
      return s.Substring(v, Math.Clamp(laenge, 0, s.Length-v));
    }

    /// <summary>
    /// The start is 1-based. stuff("abcdef", 2, 3, "X") removes "bcd" and inserts "X", giving
    /// "aXef".
    /// </summary>
    private static string _einfuegen(string s, int von, int laenge, string einfuegen)
    {
      int v = Math.Clamp(von-1, 0, s.Length);
      int l = Math.Clamp(laenge, 0, s.Length-v);
      return s[..v] + einfuegen + s[(v+l)..];
    }

    /// <summary>
    /// werte still holds the selector at position 0, so the choices count from 1: choose(2, "a",
    /// "b", "c") gives "b". Any other n gives null.
    /// </summary>
    private static object? _waehlen(int n, List<object?> werte)
      => n>=1&&n<werte.Count ? werte[n] : null;

    /// <summary>
    /// The width defaults to 10 and the decimals to 0 (clamped to 0–15), and the number is padded
    /// on the left. When the result is wider than the width it becomes stars: str(3.14159, 6, 2)
    /// gives "  3.14", and str(12345, 3) gives "***".
    /// </summary>
    private static object? _str(object? w, List<object?> args)
    {
      if (w is null) return null;
      int stellen = args.Count>2 ? Math.Clamp((int)Zahl(args[2]), 0, 15) : 0;
      string zahl = Math.Round(Zahl(w), stellen, MidpointRounding.AwayFromZero).ToString("F" + stellen, CultureInfo.InvariantCulture);
      int breite = args.Count>1 ? Math.Clamp((int)Zahl(args[1]), 0, 1000) : 10;
      return zahl.Length>breite ? new string('*', breite) : zahl.PadLeft(breite);
    }

    /// <summary>
    /// The date is handed over as yyyy-MM-dd text, with the picture wrapped as date{…}.
    /// </summary>
    private static string Datum(DateTime d, string bild)
      => XfaBild.Datum(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "date{" + bild + "}", null);

    // Methodenaufruf auf einem Bezug: resolveNode, page und pageCount
    private object? Methode(Aufruf a, Umgebung u)
    {
      // The receiver and all arguments are evaluated before the method name is examined.
      object? ziel = Aus(a.Empfaenger, u);
      List<object?> args = a.Argumente.Select(x => Lesen(Aus(x, u))).ToList();
      switch (a.Funktion)
      {
        case "resolveNode":
        {
          // resolveNode resolves relative to the receiver's node when the receiver is a reference,
          // and relative to the script node otherwise. An unresolved path gives null.
          XfaSkriptKnoten anker = ziel is Bezug b ? b.Knoten : _dies;
          XfaSkriptKnoten? knoten = anker.Aufloesen(Text(args.FirstOrDefault()) ?? string.Empty);
          return knoten is null ? null : new Bezug(knoten, null);
        }
        // The page-count methods on a namespace always return 1.
        case "page" or "absPage" or "pageCount" or "absPageCount" when ziel is Sonder:
          return 1d;
      }
      // Any other method on a namespace, such as $host.messageBox(…), returns null. An unknown
      // method on any other receiver throws.
      if (ziel is Sonder)
        return null;
      throw new XfaSkriptFehler("FormCalc: Methode '" + a.Funktion + "' unbekannt");
    }

    // ein reservierter Namensraum allein: $form, xfa, $host, $layout oder $event
    private sealed record Sonder(string Name);
  }
}
