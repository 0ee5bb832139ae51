/*
 * Turns formula text into a tree of FormelNode records and evaluates that tree against an
 * IFormelKontext, which supplies fields, cells, named ranges, culture and the current time. Parse
 * strips the leading part, Tokenize splits the rest into FormelToken values closed by an End
 * token, and FormelParser builds the tree by recursive descent; a FormelParseException becomes an
 * invalid Formel holding the message and a character position. The constructor walks a valid tree
 * once to cache fields, references, names and functions. Auswerten creates a FormelEvaluator for
 * each call, which throws FormelParseException internally; Auswerten and EvaluateSafe turn those
 * back into error values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using App.Strings;

namespace AlnoTo.Formeln;

/// <summary>
/// Diese Klasse liest eine Formel ein und wertet sie gegen einen Datenkontext aus.
/// </summary>
/// <remarks>
/// Unterstützt sind Zell-, Zellbereichs- und benannte Bezüge, Feldbezüge in eckigen Klammern, die Grundrechenarten,
/// Vergleiche, der Verkettungs-Operator sowie vordefinierte Funktionen aus den Bereichen Mathematik, Text, Datum,
/// Logik und Fehlerbehandlung.
/// <br/>
/// Im Falle einer ungültigen Formel wird bereits beim Einlesen <i>alles</i> geparst, sodass die Fehlerbeschreibung
/// sofort zur Verfügung steht.
/// </remarks>
public sealed partial class Formel {

  #region Statischer Teil

  /// <summary>
  /// Bounds the parser's single depth counter, which both ParseExpression and each stacked unary
  /// sign increment; going past 256 raises a syntax error instead of recursing further.
  /// </summary>
  private const int
    MaxDepth = 256; // Maximale Rekursionstiefe

  /// <summary>
  /// Day zero of the serial scheme, so serial 1 is 1900-01-01. From LeapBugCutoff on, serials are
  /// one higher than the real day distance because the scheme counts a 29 February 1900 that
  /// DateTime does not have.
  /// </summary>
  private readonly static DateTime
    ExcelEpoch = new(1899, 12, 31), // Excel-Zeitnullpunkt: Tag 1 = 01.01.1900
    LeapBugCutoff = new(1900, 3, 1); // Ab diesem Tag zählt Excel den nicht existierenden 29.02.1900 mit

  #region Lexikon

  /// <summary>
  /// Every FormelFehler except Keiner, paired with its literal text from FormelWert.Code in enum
  /// order; Tokenize takes the first entry whose text matches at a '#', so enum order decides
  /// between overlapping codes.
  /// </summary>
  private readonly static (string Code, FormelFehler Wert)[] ErrorCodeEntries =
    Enum.GetValues<FormelFehler>().Where(h => h != FormelFehler.Keiner).Select(h => (FormelWert.Code(h), h)).ToArray();

  /// <summary>
  /// Text2 marks a quoted string literal, BracketName a field name in square brackets and
  /// ErrorLiteral a '#' code; End is appended once after the last real token, so the parser can
  /// read CurrentToken at any point of a valid walk.
  /// </summary>
  private enum TokenKind { Number, CellReference, Identifier, BracketName, Operator, Text2, ErrorLiteral, End } // Wortart

  /// <summary>
  /// Diese Struktur beschreibt ein lexikalisches Wort der Formelsprache.
  /// </summary>
  private readonly record struct FormelToken(TokenKind Kind, string Text3, double Number, int Row, int Column, int Position);

  /// <summary>
  /// Abstrakte Grundklasse aller Formelknoten.
  /// </summary>
  internal abstract record FormelNode;

  #endregion

  /// <summary>
  /// Diese Ausnahme beschreibt einen Fehler beim Einlesen oder Auswerten einer Formel.
  /// </summary>
  private sealed class FormelParseException: Exception {
    /// <summary>
    /// Category under which the evaluator reports this exception once it is turned back into a
    /// FormelWert.
    /// </summary>
    private readonly FormelFehler errorCode;
    /// <summary>
    /// Character offset within the text that was tokenized, not within the original input; Parse
    /// adds the stripped prefix length, and -1 means no location.
    /// </summary>
    private readonly int position;

    public FormelParseException(FormelFehler Fehler, string Meldung, int Formelstelle = -1) : base(Meldung) {
      this.errorCode = Fehler;
      this.position = Formelstelle;
    }

    public FormelFehler Code => this.errorCode;

    public int Position => this.position;
  }

  #endregion

  #region Instanzteil

  #region Felderverwaltung

  /// <summary>
  /// Null when parsing failed; IstGueltig and Auswerten both branch on this.
  /// </summary>
  private readonly FormelNode?
    rootNode;

  private readonly int
    errorPosition = -1;

  /// <summary>
  /// For an invalid formula these keep their empty-array initializers, because the constructor
  /// returns before collecting symbols.
  /// </summary>
  private readonly IReadOnlyList<string>
    fieldNames = Array.Empty<string>(),
    symbolNames = Array.Empty<string>(),
    functionNames = Array.Empty<string>();

  /// <summary>
  /// Static cell and range references in reading order; unlike the name lists, repeats are kept.
  /// </summary>
  private readonly IReadOnlyList<FormelBezug>
    references = Array.Empty<FormelBezug>();

  private readonly string?
    errorMessage;

  private readonly string
    sourceText;

  #endregion

  #region Konstruktor

  /// <summary>
  /// Field initializers run before this body, so a failed parse leaves every symbol list empty
  /// while errorPosition takes the passed Stelle.
  /// </summary>
  private Formel(string Text, FormelNode? Knoten, string? Fehler, int Stelle = -1) {
    this.sourceText = Text;
    this.rootNode = Knoten;
    this.errorMessage = Fehler;
    this.errorPosition = Stelle;
    if (Knoten is null) return;
    var F = new List<string>();
    var B = new List<FormelBezug>();
    var N = new List<string>();
    var P = new List<string>();
    // One pre-order walk fills all four lists, so each list follows the left-to-right reading
    // order of the formula.
    CollectSymbols(Knoten, F, B, N, P);
    this.fieldNames = F;
    this.references = B;
    this.symbolNames = N;
    this.functionNames = P;
  }

  #endregion

  #region Eigenschaften

  /// <summary>
  /// Gibt den Wurzelknoten der eingelesenen Formel zurück; null bei einer fehlerhaften Formel.
  /// </summary>
  internal FormelNode? Root => this.rootNode;

  /// <summary>
  /// Gibt den ursprünglichen Formeltext zurück.
  /// </summary>
  public string Text => this.sourceText;

  /// <summary>
  /// Wahr, wenn die Formel lexikalisch und syntaktisch fehlerfrei ist.
  /// </summary>
  public bool IstGueltig => this.rootNode is not null;

  /// <summary>
  /// Gibt die Fehlermeldung zurück, falls die Formel bereits beim Einlesen scheitert.
  /// </summary>
  public string? Fehlermeldung => this.errorMessage;

  /// <summary>
  /// Gibt die Zeichenstelle eines Einlesefehlers im Originaltext zurück; -1 ohne Angabe.
  /// </summary>
  public int FehlerStelle => this.errorPosition;

  /// <summary>
  /// Gibt alle referenzierten Feldnamen in Lesereihenfolge ohne Wiederholungen zurück.
  /// </summary>
  public IReadOnlyList<string> Felder => this.fieldNames;

  /// <summary>
  /// Gibt alle statischen Zell- und Bereichsbezüge in Lesereihenfolge zurück.
  /// </summary>
  public IReadOnlyList<FormelBezug> Bezuege => this.references;

  /// <summary>
  /// Gibt alle referenzierten benannten Bereiche in Großschreibung und Lesereihenfolge ohne Wiederholungen zurück.
  /// </summary>
  public IReadOnlyList<string> Namen => this.symbolNames;

  /// <summary>
  /// Gibt alle aufgerufenen Funktionsnamen in Großschreibung und Lesereihenfolge ohne Wiederholungen zurück.
  /// </summary>
  public IReadOnlyList<string> Funktionen => this.functionNames;

  #endregion

  #region Tools

  /// <summary>
  /// Wandelt ein Datum in die zugehörige Excel-Seriennummer um (Zeitwerte als Bruchteil des Tages).
  /// </summary>
  public static double ExcelSeriennummer(DateTime Datum) {
    // Whole days since ExcelEpoch plus the time of day as a fraction: 1900-01-01 12:00 gives 1 +
    // 0.5 = 1.5.
    double S = (Datum.Date - ExcelEpoch).Days + Datum.TimeOfDay.TotalDays;
    // Skips serial 60: 1900-02-28 gives 59, while 1900-03-01 gives 60 + 1 = 61.
    return Datum >= LeapBugCutoff ? S + 1d : S; // Fiktives Schaltjahr 1900
  }

  /// <summary>
  /// Wandelt eine Excel-Seriennummer in das zugehörige Datum um.
  /// </summary>
  public static DateTime ExcelDatum(double Seriennummer) {
    // Only finite serials from -693000 to 2958465 are accepted; NaN, infinities and anything
    // outside become a #Zahl-category error before any DateTime arithmetic runs.
    if (!double.IsFinite(Seriennummer) || Seriennummer < -693_000d || Seriennummer > 2_958_465d) throw new FormelParseException(FormelFehler.Zahl, StringTable.GetString65());
    double Ganzteil = Math.Floor(Seriennummer);
    double Zeitteil = Seriennummer - Ganzteil; // 0 bis 0,999... auf den Tag bezogen
    int Tageszahl = (int)Ganzteil;
    // A fraction within 1e-9 of either day boundary counts as floating-point noise: 44.9999999995
    // rounds to day 45 with no time part, instead of day 44 plus almost a full day.
    if (Zeitteil < 1e-9 || Zeitteil > 0.999999999) { // Zeitteil-Präzision geringfügig abfangen
      Tageszahl = (int)Math.Round(Seriennummer, MidpointRounding.AwayFromZero);
      Zeitteil = 0d;
    }
    // Serial 60 has no real date and maps to 1900-02-28, the same date as 59, so the round trip is
    // not one-to-one there.
    if (Tageszahl == 60) return new DateTime(1900, 2, 28); // Fiktiver Schalttag 29.02.1900
    // Above 60 one day is taken back: 61 becomes ExcelEpoch plus 60 days, which is 1900-03-01.
    // Smaller and negative serials are added unchanged.
    DateTime Ergebnis = ExcelEpoch.AddDays(Tageszahl >= 61 ? Tageszahl - 1 : Tageszahl);
    // The time part becomes rounded ticks: a fraction of 0.25 gives 6 hours.
    return Zeitteil == 0d ? Ergebnis : Ergebnis.AddTicks((long)Math.Round(Zeitteil * TimeSpan.TicksPerDay));
  }

  #endregion

  #region Statische Methoden

  /// <summary>
  /// Liest eine Formel ein und prüft sie lexikalisch und syntaktisch.
  /// Fehlerhafte Formeln erzeugen keine Ausnahme; sie werden als fehlerhaftes <see cref="Formel"/>-Objekt
  /// mit Fehlermeldung zurückgegeben.
  /// </summary>
  /// <param name="text">Der Formeltext, wahlweise mit führendem "=".</param>
  public static Formel Parse(string? text) {
    // A null input is replaced by a fallback text from the string table before any trimming.
    if (text is null) text = StringTable.GetString62();
    int Praefixlaenge = 0;
    try {
      // Leading whitespace and then every leading '=' are removed; whitespace after an '=' stays
      // and is skipped by the tokenizer.
      string Hauptteil = text.TrimStart().TrimStart('=');
      // The prefix length maps token positions back to the original text: for '  =1+' the body is
      // '1+' and the prefix is 3, so the missing operand found at body position 2 is reported at
      // 5.
      Praefixlaenge = text.Length - Hauptteil.Length;
      var P = new FormelParser(Tokenize(Hauptteil));
      FormelNode Knoten = P.ParseExpression();
      // Without this check, trailing tokens such as a second comparison would be dropped, because
      // ParseExpression stops where its grammar ends.
      P.ExpectEnd();
      return new Formel(text, Knoten, null);
    } catch (FormelParseException E) {
      // Lexical and syntax failures come back as an invalid Formel; only FormelParseException is
      // caught here.
      return new Formel(text, null, E.Message, E.Position < 0 ? -1 : E.Position + Praefixlaenge);
    }
  }

  /// <summary>
  /// Liest eine Formel ein und wertet sie gegen einen Datenkontext aus. Fehler werden als Fehlerwert zurückgegeben.
  /// </summary>
  public static FormelWert Auswerten(string? text, IFormelKontext kontext) => Parse(text).Auswerten(kontext);

  /// <summary>
  /// Wertet eine einmal eingelesene Formel aus. Fehler werden als Fehlerwert zurückgegeben.
  /// </summary>
  public FormelWert Auswerten(IFormelKontext kontext) {
    ArgumentNullException.ThrowIfNull(kontext);
    // An invalid formula evaluates to a #Wert-category error carrying the parse message, whatever
    // category the parse exception had.
    if (this.rootNode is null) return FormelWert.Fehlerwert(FormelFehler.Wert, this.Fehlermeldung);
    try {
      // A new evaluator per call holds nothing but the context, so one parsed Formel can be
      // evaluated repeatedly against different contexts.
      var R = new FormelEvaluator(kontext).EvaluateNode(this.rootNode);
      // Infinity or NaN, for example from overflow or Math.Pow, is reported as a #Zahl-category
      // error instead of being returned as a number.
      return R.Art == FormelArt.Zahl && !double.IsFinite(R.Zahl) ? FormelWert.Fehlerwert(FormelFehler.Zahl, StringTable.GetString64()) : R;
    } catch (FormelParseException E) {
      // The exception's category is the one chosen where it was thrown, such as #Div0 for division
      // by zero.
      return FormelWert.Fehlerwert(E.Code, E.Message);
    } catch (ArgumentException E) {
      return FormelWert.Fehlerwert(FormelFehler.Zahl, E.Message); // z. B. ungültige Formatvorlage von TEXT
    }
  }

  /// <summary>
  /// Gibt alle von dieser <see cref="Formel"/> referenzierten Zell- und Bereichsbezüge in Lesereihenfolge zurück,
  /// benannte Bereiche über den Kontext aufgelöst.
  /// </summary>
  /// <param name="kontext">Der Kontext, der benannte Bereiche auflöst.</param>
  public IReadOnlyList<FormelBezug> AlleBezuege(IFormelKontext kontext) {
    ArgumentNullException.ThrowIfNull(kontext);
    var B = new List<FormelBezug>();
    // Unlike Bezuege, names are resolved through the given context, and names the context cannot
    // resolve are left out; nothing is evaluated, so every reference in the tree is listed no
    // matter which branch of a conditional would run.
    if (this.rootNode is not null) CollectResolvedReferences(this.rootNode, kontext, B);
    return B;
  }

  public override string ToString() => this.Text;

  /// <summary>
  /// Versucht einen einzelnen Zellbezug oder einen Bereich aus zwei Zellbezügen zu lesen; null, wenn der Text keiner ist.
  /// </summary>
  internal static FormelBezug? ParseReference(string? text) {
    // Null, empty or blank text is no reference.
    if (string.IsNullOrWhiteSpace(text)) return null;
    try {
      // Tokenize always appends an End token, so a single reference yields two tokens and a range
      // yields three tokens plus End.
      List<FormelToken> Worte = Tokenize(text.Trim());
      if (Worte.Count == 2 && Worte[0].Kind == TokenKind.CellReference) return new FormelBezug(Worte[0].Row, Worte[0].Column);
      // Requires exactly reference, the range operator from the string table and reference; any
      // other shape falls through to null.
      if (Worte.Count == 4 && Worte[0].Kind == TokenKind.CellReference && Worte[1].Kind == TokenKind.Operator && Worte[1].Text3 == StringTable.GetString66() && Worte[2].Kind == TokenKind.CellReference)
        return MakeRange(Worte[0], Worte[2]);
    } catch (FormelParseException) {
      // Kein Bezug
    }
    // Reached for non-reference text and for text the tokenizer rejects.
    return null;
  }

  /// <summary>
  /// Normalizes any two corners into top-left and bottom-right: corners at row 5 column 2 and row 1
  /// column 1 give rows 1 to 5 and columns 1 to 2.
  /// </summary>
  private static FormelBezug MakeRange(FormelToken Anker, FormelToken Ziel)
    => new FormelBezug(Math.Min(Anker.Row, Ziel.Row), Math.Min(Anker.Column, Ziel.Column), Math.Max(Anker.Row, Ziel.Row), Math.Max(Anker.Column, Ziel.Column));

  /// <summary>
  /// Durchläuft den Formelbaum und sammelt Feldnamen, Bezüge, benannte Bereiche und Funktionsnamen.
  /// </summary>
  private static void CollectSymbols(FormelNode Knoten, List<string> Felder, List<FormelBezug> Bezuege, List<string> Namen, List<string> Funktionen) {
    // Only field, cell, name, unary, binary and call nodes are visited; literals and any other
    // node type add nothing.
    switch (Knoten) {
      case FieldReferenceNode Zugriff:
        // Field names are deduplicated case-insensitively, so the first spelling seen is the one
        // listed.
        if (Felder.Contains(Zugriff.Text, StringComparer.OrdinalIgnoreCase)) return;
        Felder.Add(Zugriff.Text);
        break;
      case CellReferenceNode Bezug:
        // References are appended every time, even when repeated.
        Bezuege.Add(Bezug.Reference);
        break;
      case NameNode andererBereich:
        // Names arrive upper-cased from the tokenizer, so the ordinal Contains is enough to
        // deduplicate them.
        if (Namen.Contains(andererBereich.Name)) return;
        Namen.Add(andererBereich.Name);
        break;
      case OperatorNode Negation: CollectSymbols(Negation.Operand, Felder, Bezuege, Namen, Funktionen); break;
      case BinaryOperatorNode Verkettung: CollectSymbols(Verkettung.First, Felder, Bezuege, Namen, Funktionen); CollectSymbols(Verkettung.Second, Felder, Bezuege, Namen, Funktionen); break;
      case FunctionCallNode Funktion:
        var Name = Funktion.Name.ToUpperInvariant();
        // The function name is recorded before its arguments are walked, which keeps reading
        // order, and it is recorded even for calls without arguments.
        if (!Funktionen.Contains(Name)) Funktionen.Add(Name);
        foreach (var Argument in Funktion.Arguments) CollectSymbols(Argument, Felder, Bezuege, Namen, Funktionen);
        break;
    }
  }

  /// <summary>
  /// Durchläuft den Formelbaum und sammelt alle Bezüge; benannte Bereiche werden über den Kontext aufgelöst.
  /// </summary>
  private static void CollectResolvedReferences(FormelNode Knoten, IFormelKontext kontext, List<FormelBezug> Bezuege) {
    // The same walk as CollectSymbols, limited to references and keeping duplicates.
    switch (Knoten) {
      case CellReferenceNode Bezug: Bezuege.Add(Bezug.Reference); break;
      case NameNode andererBereich: {
        // A name for which the context returns null adds nothing here, whereas evaluation reports
        // such a name as a #Name error.
        var Ziel = kontext.Name(andererBereich.Name);
        if (Ziel is FormelBezug B) Bezuege.Add(B);
        break;
      }
      case OperatorNode Negation: CollectResolvedReferences(Negation.Operand, kontext, Bezuege); break;
      case BinaryOperatorNode Verkettung: CollectResolvedReferences(Verkettung.First, kontext, Bezuege); CollectResolvedReferences(Verkettung.Second, kontext, Bezuege); break;
      case FunctionCallNode Funktion: foreach (var Argument in Funktion.Arguments) CollectResolvedReferences(Argument, kontext, Bezuege); break;
    }
  }
  #endregion

  #region Lexikalische Analyse

  /// <summary>
  /// Scans left to right and dispatches on the current character; each token keeps its start offset
  /// for error messages, and whitespace only separates tokens.
  /// </summary>
  private static List<FormelToken> Tokenize(string text) {
    var W = new List<FormelToken>();
    int position = 0;
    while (position < text.Length) {
      char Z = text[position];
      int Start = position;
      if (char.IsWhiteSpace(Z)) {
        position++;
      } else if (Z == '"' || Z == '[') {
        // Quoted strings and bracketed field names share one scanning loop and differ only in
        // their closing marker.
        char End = Z == '"' ? '"' : ']';
        position++;
        var R = new StringBuilder();
        bool Geschlossen = false;
        while (position < text.Length) {
          if (text[position] == End) {
            if (position + 1 < text.Length && text[position + 1] == End) { // Verdoppelter Endmarker = Literal
              R.Append(End);
              position += 2;
            } else {
              position++;
              Geschlossen = true;
              break;
            }
          } else {
            R.Append(text[position++]);
          }
        }
        // A string or bracket without its closing marker is a syntax error placed at the opening
        // character.
        if (!Geschlossen) throw new FormelParseException(FormelFehler.Syntax, (Z == '"' ? StringTable.GetString68() : StringTable.GetString67()), Start);
        if (Z == '"') W.Add(new FormelToken(TokenKind.Text2, R.ToString(), 0d, 0, 0, Start));
        else {
          // Field names are trimmed, so '[ Preis ]' and '[Preis]' refer to the same field; a name
          // that is blank after trimming is rejected.
          string Feldname = R.ToString().Trim();
          if (Feldname.Length == 0) throw new FormelParseException(FormelFehler.Wert, StringTable.GetString69(), Start);
          W.Add(new FormelToken(TokenKind.BracketName, Feldname, 0d, 0, 0, Start));
        }
      } else if (char.IsDigit(Z) || (Z == '.' && position + 1 < text.Length && char.IsDigit(text[position + 1]))) {
        while (position < text.Length && (char.IsDigit(text[position]) || text[position] == '.')) position++;
        // Digits and dots are taken greedily, so '1.2.3' becomes one token that TryParse rejects;
        // letters never belong to a number, so '1e5' splits into the number 1 followed by the word
        // 'e5'.
        string Ziffern = text[Start..position];
        if (!double.TryParse(Ziffern, NumberStyles.Float, CultureInfo.InvariantCulture, out double Zahl))
          throw new FormelParseException(FormelFehler.Wert, StringTable.GetString70() + Ziffern, Start);
        W.Add(new FormelToken(TokenKind.Number, Ziffern, Zahl, 0, 0, Start));
      } else if (Z == '#') {
        // Compares each code text case-insensitively at the current position without extracting a
        // substring; the default tuple's null Code signals that no code matched.
        var (Code, Fehler) = ErrorCodeEntries.FirstOrDefault(c => string.Compare(text, position, c.Code, 0, c.Code.Length, StringComparison.OrdinalIgnoreCase) == 0);
        if (Code is null) throw new FormelParseException(FormelFehler.Syntax, StringTable.GetString71() + (position + 1) + StringTable.GetString72(), Start);
        // The error category is carried in the Number field as its enum value and cast back in
        // ParsePrimary.
        W.Add(new FormelToken(TokenKind.ErrorLiteral, Code, (int)Fehler, 0, 0, Start));
        position += Code.Length;
      } else if (char.IsLetter(Z) || Z == '$') {
        if (text[position] == '$') position++; // Führender Anker
        // Letters form the word, plus any dot that is not the first character and has a letter
        // right after it; a dot before a digit or at the end stops the word.
        while (position < text.Length && (char.IsLetter(text[position]) || (text[position] == '.' && position > Start && position + 1 < text.Length && char.IsLetter(text[position + 1]))))
          position++;
        if (position < text.Length && text[position] == '$') position++; // Abschließender Anker
        // Digits right after the letters decide the kind: 'AB12' becomes a cell reference, 'ABC'
        // an identifier.
        int Ziffernstart = position;
        while (position < text.Length && char.IsDigit(text[position])) position++;
        // A text from the string table is removed from the word before the address is read, and
        // identifiers are upper-cased, which makes later keyword and function comparisons
        // case-insensitive in effect.
        string Wort = text[Start..position].Replace(StringTable.GetString73(), string.Empty);
        if (position > Ziffernstart) {
          var (Zeile, Spalte) = ParseCellAddress(Wort);
          W.Add(new FormelToken(TokenKind.CellReference, Wort, 0d, Zeile, Spalte, Start));
        } else W.Add(new FormelToken(TokenKind.Identifier, Wort.ToUpperInvariant(), 0d, 0, 0, Start));
      } else if (position + 1 < text.Length && ((text.Substring(position, 2) == StringTable.GetString40()) || (text.Substring(position, 2) == StringTable.GetString42()) || (text.Substring(position, 2) == StringTable.GetString38()))) {
        // Two-character operators from the string table are checked before the single-character
        // set, so these pairs stay one token.
        W.Add(new FormelToken(TokenKind.Operator, text.Substring(position, 2), 0d, 0, 0, Start));
        position += 2;
      } else if (StringTable.GetString74().IndexOf(Z) >= 0) {
        // Any character from the string-table operator set becomes a one-character operator token.
        W.Add(new FormelToken(TokenKind.Operator, Z.ToString(), 0d, 0, 0, Start));
        position++;
      } else throw new FormelParseException(FormelFehler.Syntax, StringTable.GetString75() + Z, Start);
    }
    // The End token sits at text.Length, so an error found at the end of input points just past
    // the last character.
    W.Add(new FormelToken(TokenKind.End, string.Empty, 0d, 0, 0, text.Length));
    return W;
  }

  /// <summary>
  /// Zerlegt einen Zellbezug in Zeile und Spalte.
  /// </summary>
  /// <param name="wort">Der im Formeltext gefundene Zellbezug.</param>
  private static (int Zeile, int Spalte) ParseCellAddress(string wort) {
    // Column letters are read in bijective base 26 (A=1, Z=26, AA=27) and the digits as a decimal
    // row: 'AB12' gives column 1*26+2 = 28 and row 12.
    int Punkt = 0, Spalte = 0, Zeile = 0;
    while (Punkt < wort.Length && char.IsLetter(wort[Punkt])) {
      Spalte = Spalte * 26 + (char.ToUpperInvariant(wort[Punkt]) - 'A' + 1);
      // These bounds are checked on every step, which keeps the running values far below
      // int.MaxValue for long inputs.
      if (Spalte > 1_000_000) throw new FormelParseException(FormelFehler.Wert, StringTable.GetString76() + wort);
      Punkt++;
    }
    while (Punkt < wort.Length && char.IsDigit(wort[Punkt])) {
      Zeile = Zeile * 10 + (wort[Punkt] - '0');
      if (Zeile > 100_000_000) throw new FormelParseException(FormelFehler.Wert, StringTable.GetString76() + wort);
      Punkt++;
    }
    // A row of 0, as in 'A0', or a missing letter part is rejected.
    if (Zeile <= 0 || Spalte <= 0) throw new FormelParseException(FormelFehler.Wert, StringTable.GetString76() + wort);
    return (Zeile, Spalte);
  }
  #endregion

  #region Syntaktische Analyse

  /// <summary>
  /// Rekursiv absteigender Parser: Vergleich, Verkettung, Addition, Multiplikation, Vorzeichen, Potenz, Primärausdruck.
  /// </summary>
  private sealed class FormelParser {
    /// <summary>
    /// The token list always ends with End, and position moves only past tokens that matched, so
    /// CurrentToken at worst rests on End.
    /// </summary>
    private List<FormelToken>
      tokens;

    /// <summary>
    /// One counter for both ParseExpression nesting and stacked unary signs, compared against
    /// MaxDepth.
    /// </summary>
    private int
      position,
      depth; // Rekursionstiefe

    public FormelParser(List<FormelToken> Worte) {
      this.tokens = Worte;
    }

    private FormelToken CurrentToken => this.tokens[this.position];

    private bool IsKeyword(string Inhalt) => this.CurrentToken.Kind == TokenKind.Operator && this.CurrentToken.Text3 == Inhalt;

    public FormelNode ParseExpression() {
      // Each entry, whether top level, inside parentheses or as a function argument, costs one
      // level; the finally block gives it back on success and on failure.
      if (++this.depth > MaxDepth) throw new FormelParseException(FormelFehler.Syntax, StringTable.GetString269(), this.CurrentToken.Position);
      try {
        return this.ParseComparison();
      } finally {
        this.depth--;
      }
    }

    public void ExpectEnd() {
      // Reports the first token left over after a complete expression.
      if (this.CurrentToken.Kind != TokenKind.End) throw new FormelParseException(FormelFehler.Syntax, StringTable.GetString270() + this.CurrentToken.Text3, this.CurrentToken.Position);
    }

    /// <summary>
    /// Allows at most one comparison, with the right side parsed at concatenation level; a further
    /// comparison operator is left unconsumed for the caller's ExpectEnd or ExpectToken to reject.
    /// </summary>
    private FormelNode ParseComparison() {
      FormelNode Links = this.ParseConcatenation();
      // The six comparison operator texts all come from the string table.
      bool Vergleich = this.CurrentToken.Kind == TokenKind.Operator && (this.CurrentToken.Text3 == StringTable.GetString37() || this.CurrentToken.Text3 == StringTable.GetString38() || this.CurrentToken.Text3 == StringTable.GetString39() || this.CurrentToken.Text3 == StringTable.GetString41() || this.CurrentToken.Text3 == StringTable.GetString40() || this.CurrentToken.Text3 == StringTable.GetString42());
      if (Vergleich) {
        string Operator = this.CurrentToken.Text3;
        this.position++;
        return new BinaryOperatorNode(Operator, Links, this.ParseConcatenation());
      }
      return Links;
    }

    /// <summary>
    /// Left-associative: each further operand wraps the tree built so far, so three operands group
    /// as ((x, y), z).
    /// </summary>
    private FormelNode ParseConcatenation() {
      FormelNode Ergebnis = this.ParseAdditive();
      while (this.IsKeyword(StringTable.GetString271())) {
        this.position++;
        Ergebnis = new BinaryOperatorNode(StringTable.GetString271(), Ergebnis, this.ParseAdditive());
      }
      return Ergebnis;
    }

    /// <summary>
    /// Left-associative as well, so 10 - 3 - 2 is (10 - 3) - 2 = 5.
    /// </summary>
    private FormelNode ParseAdditive() {
      FormelNode Ergebnis = this.ParseMultiplicative();
      while (this.CurrentToken.Kind == TokenKind.Operator && (this.CurrentToken.Text3 == StringTable.GetString61() || this.CurrentToken.Text3 == StringTable.GetString272())) {
        string Operator = this.CurrentToken.Text3;
        this.position++;
        Ergebnis = new BinaryOperatorNode(Operator, Ergebnis, this.ParseMultiplicative());
      }
      return Ergebnis;
    }

    /// <summary>
    /// Same left grouping one level tighter, so 8 / 4 / 2 is (8 / 4) / 2 = 1.
    /// </summary>
    private FormelNode ParseMultiplicative() {
      FormelNode Ergebnis = this.ParseUnary();
      while (this.CurrentToken.Kind == TokenKind.Operator && (this.CurrentToken.Text3 == StringTable.GetString273() || this.CurrentToken.Text3 == StringTable.GetString274())) {
        string Operator = this.CurrentToken.Text3;
        this.position++;
        Ergebnis = new BinaryOperatorNode(Operator, Ergebnis, this.ParseUnary());
      }
      return Ergebnis;
    }

    /// <summary>
    /// A sign is parsed above ParsePower, so it applies to the whole power that follows, not to the
    /// base alone.
    /// </summary>
    private FormelNode ParseUnary() {
      if (this.CurrentToken.Kind == TokenKind.Operator && (this.CurrentToken.Text3 == StringTable.GetString272() || this.CurrentToken.Text3 == StringTable.GetString61())) {
        // Stacked signs recurse without passing through ParseExpression, so each one counts toward
        // MaxDepth here.
        if (++this.depth > MaxDepth) throw new FormelParseException(FormelFehler.Syntax, StringTable.GetString269(), this.CurrentToken.Position);
        // Only the first character is kept; the evaluator negates for '-' and otherwise only
        // converts the operand to a number.
        char Vorzeichen = this.CurrentToken.Text3[0];
        this.position++;
        try {
          return new OperatorNode(Vorzeichen, this.ParseUnary());
        } finally {
          this.depth--;
        }
      }
      return this.ParsePower();
    }

    /// <summary>
    /// The exponent is parsed by ParseUnary, which ends in ParsePower again, so powers group to the
    /// right, x op (y op z), and a signed exponent is accepted.
    /// </summary>
    private FormelNode ParsePower() {
      FormelNode Ergebnis = this.ParsePrimary();
      if (this.IsKeyword(StringTable.GetString275())) {
        this.position++;
        return new BinaryOperatorNode(StringTable.GetString275(), Ergebnis, this.ParseUnary());
      }
      return Ergebnis;
    }

    private FormelNode ParsePrimary() {
      FormelToken W = this.CurrentToken;
      switch (W.Kind) {
        case TokenKind.Number: this.position++; return new LiteralNode(FormelWert.Aus(W.Number));
        case TokenKind.Text2: this.position++; return new LiteralNode(FormelWert.Aus(W.Text3));
        // An error literal becomes an error value; evaluating it throws through RequireValue, so
        // it spreads unless a catching function stops it.
        case TokenKind.ErrorLiteral: this.position++; return new LiteralNode(FormelWert.Fehlerwert((FormelFehler)W.Number, null));
        case TokenKind.BracketName: this.position++; return new FieldReferenceNode(W.Text3);
        case TokenKind.CellReference:
          this.position++;
          // A lone reference is a single cell; a reference followed by the range operator and a
          // second reference becomes one normalized range.
          if (!this.IsKeyword(StringTable.GetString66())) return new CellReferenceNode(new FormelBezug(W.Row, W.Column));
          this.position++; // Bereichsoperator überspringen.
          // The end of a range must be a literal cell reference; names and expressions are not
          // accepted there.
          if (this.CurrentToken.Kind != TokenKind.CellReference) throw new FormelParseException(FormelFehler.Syntax, StringTable.GetString276(), this.CurrentToken.Position);
          var Z = this.CurrentToken;
          this.position++;
          return new CellReferenceNode(MakeRange(W, Z));
        case TokenKind.Identifier: {
            this.position++;
            if (!this.IsKeyword(StringTable.GetString277())) { // Kein Funktionsstart – es handelt sich um einen Wahrheitswert oder benannten Bereich
              // The two string-table keywords become boolean literals only when no opening
              // parenthesis follows; otherwise they are parsed as ordinary calls.
              if (W.Text3 == StringTable.GetString47()) return new LiteralNode(FormelWert.Aus(true));
              if (W.Text3 == StringTable.GetString46()) return new LiteralNode(FormelWert.Aus(false));
              return new NameNode(W.Text3);
            }
            this.position++; // Öffnende Klammer der Funktion
            var Args = new List<FormelNode>();
            // An immediate closing parenthesis means no arguments; otherwise arguments are full
            // expressions split by the string-table separator, and an empty argument between two
            // separators fails in ParsePrimary.
            if (!this.IsKeyword(StringTable.GetString50())) {
              Args.Add(this.ParseExpression());
              while (this.IsKeyword(StringTable.GetString278())) {
                this.position++; // Argumenttrenner überspringen.
                Args.Add(this.ParseExpression());
              }
            }
            this.ExpectToken(StringTable.GetString50()); // Schließende Klammer der Funktion
            // Function names are not checked while parsing; an unknown name shows up only when the
            // call is evaluated.
            return new FunctionCallNode(W.Text3, Args);
          }
        case TokenKind.Operator:
          // Grouping parentheses produce no node of their own; the inner tree is returned
          // directly.
          if (W.Text3 == StringTable.GetString277()) { // Allgemeine Klammer
            this.position++;
            var Innen = this.ParseExpression();
            this.ExpectToken(StringTable.GetString50());
            return Innen;
          }
          break;
      }
      // Everything else, including End and unexpected operators, fails here in the #Wert category
      // rather than #Syntax.
      throw new FormelParseException(FormelFehler.Wert, StringTable.GetString279() + W.Text3, W.Position);
    }

    /// <summary>
    /// Consumes the expected operator, or reports both the expected and the found token text at the
    /// found position.
    /// </summary>
    private void ExpectToken(string Inhalt) {
      if (!this.IsKeyword(Inhalt)) throw new FormelParseException(FormelFehler.Syntax, StringTable.GetString280() + Inhalt + StringTable.GetString281() + this.CurrentToken.Text3 + StringTable.GetString282(), this.CurrentToken.Position);
      this.position++;
    }
  }
  #endregion

  #region Auswertung

  /// <summary>
  /// Wertet einen Formelbaum gegen einen Datenkontext aus.
  /// </summary>
  private sealed partial class FormelEvaluator {
    /// <summary>
    /// The only state is the context; every helper reads values from it again, so a cell used twice
    /// is fetched twice.
    /// </summary>
    private IFormelKontext
      context;

    public FormelEvaluator(IFormelKontext Kontext) => this.context = Kontext;

    public FormelWert EvaluateNode(FormelNode Knoten) {
      switch (Knoten) {
        // RequireValue turns error values into exceptions, so from here on errors travel as
        // FormelParseException until EvaluateSafe or Auswerten catches them.
        case LiteralNode Konstante: return RequireValue(Konstante.Value);
        case FieldReferenceNode Zugriff: return RequireValue(this.context.Feld(Zugriff.Text));
        case CellReferenceNode Bezug:
          // A multi-cell range is usable only where a function walks it; as a scalar value it is a
          // #Wert error, and the same holds for names resolving to a range.
          if (!Bezug.Reference.IstZelle) throw new FormelParseException(FormelFehler.Wert, StringTable.GetString283());
          return RequireValue(this.context.Zelle(Bezug.Reference.Zeile1, Bezug.Reference.Spalte1));
        case NameNode andererBereich: {
            var Bezug = this.ResolveName(andererBereich);
            if (!Bezug.IstZelle) throw new FormelParseException(FormelFehler.Wert, StringTable.GetString283());
            return RequireValue(this.context.Zelle(Bezug.Zeile1, Bezug.Spalte1));
          }
        // The operand passes through ToNumber, so a sign turns numeric text into a number and a
        // date into its serial.
        case OperatorNode Negation: return FormelWert.Aus(Negation.Operator == '-' ? -this.EvaluateNumber(Negation.Operand) : this.EvaluateNumber(Negation.Operand));
        case BinaryOperatorNode Verkettung: return this.EvaluateBinary(Verkettung);
        case FunctionCallNode Funktion: return this.EvaluateFunction(Funktion);
      }
      throw new FormelParseException(FormelFehler.Wert, StringTable.GetString284());
    }

    /// <summary>
    /// Carries the error value's category and its message, falling back to its text.
    /// </summary>
    private static FormelWert RequireValue(FormelWert Wert) => Wert.IstFehler ? throw new FormelParseException(Wert.Fehler, Wert.Meldung ?? Wert.Text) : Wert;

    /// <summary>
    /// Unlike CollectResolvedReferences, a name the context cannot resolve is an error here, in the
    /// #Name category.
    /// </summary>
    private FormelBezug ResolveName(NameNode Bereich) {
      FormelBezug? B = this.context.Name(Bereich.Name);
      return B ?? throw new FormelParseException(FormelFehler.Name, StringTable.GetString285() + Bereich.Name);
    }

    /// <summary>
    /// Only direct reference and name nodes count; any other node yields null, and the caller then
    /// evaluates it as a plain value.
    /// </summary>
    private FormelBezug? TryGetReference(FormelNode Knoten) => Knoten switch {
      CellReferenceNode Bezug => Bezug.Reference,
      NameNode andererBereich => this.ResolveName(andererBereich),
      _ => null
    };

    private double EvaluateNumber(FormelNode Knoten) => ToNumber(this.EvaluateNode(Knoten));

    /// <summary>
    /// Booleans already carry their number, empty is 0 and dates become serials; text must parse in
    /// the invariant culture, so '1.5' works and '1,5' fails; any other kind throws with the
    /// value's own error category.
    /// </summary>
    private static double ToNumber(FormelWert Wert) => Wert.Art switch {
      FormelArt.Zahl or FormelArt.Wahrheitswert => Wert.Zahl,
      FormelArt.Leer => 0d,
      FormelArt.Datum => Formel.ExcelSeriennummer(Wert.Datum),
      FormelArt.Text => double.TryParse(Wert.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var Z) ? Z : throw new FormelParseException(FormelFehler.Wert, StringTable.GetString286() + Wert.Text + StringTable.GetString15()),
      _ => throw new FormelParseException(Wert.Fehler, Wert.Meldung ?? Wert.Text),
    };

    /// <summary>
    /// Every kind of value is taken through its Text property, numbers and dates included.
    /// </summary>
    private string EvaluateText(FormelNode Knoten) => this.EvaluateNode(Knoten).Text;

    private DateTime EvaluateDate(FormelNode Knoten) {
      var W = this.EvaluateNode(Knoten);
      // Dates pass through unchanged; numbers and numeric text are read as serials through
      // ExcelDatum.
      return W.Art == FormelArt.Datum ? W.Datum : Formel.ExcelDatum(ToNumber(W));
    }

    private FormelWert EvaluateBinary(BinaryOperatorNode Knoten) {
      // Both operands are evaluated before the operator is looked at, so an error on either side
      // surfaces for every operator.
      FormelWert Links = this.EvaluateNode(Knoten.First), Rechts = this.EvaluateNode(Knoten.Second);
      // Concatenation uses the Text of both operands, whatever their kinds.
      if (Knoten.Name == StringTable.GetString271()) return FormelWert.Aus(Links.Text + Rechts.Text); // Verkettung
      // For the two equality operators, text on either side makes the comparison textual and
      // case-insensitive, so 'abc' equals 'ABC'; the first operator yields that equality and the
      // second its negation.
      if ((Knoten.Name == StringTable.GetString37() || Knoten.Name == StringTable.GetString38()) && (Links.Art == FormelArt.Text || Rechts.Art == FormelArt.Text)) {
        bool Gleich = string.Equals(Links.Text, Rechts.Text, StringComparison.OrdinalIgnoreCase);
        return FormelWert.Aus(Knoten.Name == StringTable.GetString37() ? Gleich : !Gleich);
      }
      // For the two additive operators, a date on either side switches to date arithmetic.
      if ((Knoten.Name == StringTable.GetString61() || Knoten.Name == StringTable.GetString272()) && (Links.Art == FormelArt.Datum || Rechts.Art == FormelArt.Datum)) {
        if (Links.Art == FormelArt.Datum && Rechts.Art == FormelArt.Datum) {
          if (Knoten.Name != StringTable.GetString272()) throw new FormelParseException(FormelFehler.Wert, StringTable.GetString287());
          // Date minus date gives fractional days: noon minus midnight of the same day is 0.5. Any
          // other operator on two dates is a #Wert error.
          return FormelWert.Aus((Links.Datum - Rechts.Datum).TotalDays);
        }
        // A date on the left is moved by the number as days, forward or backward depending on the
        // operator.
        if (Links.Art == FormelArt.Datum) return FormelWert.Aus(AddSerialDays(Links.Datum, Knoten.Name == StringTable.GetString61() ? ToNumber(Rechts) : -ToNumber(Rechts)));
        // A number on the right side of a date only adds; a number minus a date falls through to
        // plain subtraction of the date's serial.
        if (Knoten.Name == StringTable.GetString61()) return FormelWert.Aus(AddSerialDays(Rechts.Datum, ToNumber(Links)));
      }
      // All remaining cases are numeric, so text operands must be numeric text.
      double ZahlLinks = ToNumber(Links), ZahlRechts = ToNumber(Rechts);
      switch (Knoten.Name) {
        case "+": return FormelWert.Aus(ZahlLinks + ZahlRechts);
        case "-": return FormelWert.Aus(ZahlLinks - ZahlRechts);
        case "*": return FormelWert.Aus(ZahlLinks * ZahlRechts);
        // A zero divisor is reported as #Div0; infinities from other operators are caught later by
        // the finiteness checks.
        case "/": return ZahlRechts != 0d ? FormelWert.Aus(ZahlLinks / ZahlRechts) : throw new FormelParseException(FormelFehler.Div0, StringTable.GetString288());
        case "^": return FormelWert.Aus(Math.Pow(ZahlLinks, ZahlRechts));
        case "=": return FormelWert.Aus(ZahlLinks == ZahlRechts);
        case "<": return FormelWert.Aus(ZahlLinks < ZahlRechts);
        case ">": return FormelWert.Aus(ZahlLinks > ZahlRechts);
      }
      // The three remaining string-table comparison operators map to not-equal, less-or-equal and
      // greater-or-equal on numbers.
      if (Knoten.Name == StringTable.GetString38()) return FormelWert.Aus(ZahlLinks != ZahlRechts);
      if (Knoten.Name == StringTable.GetString40()) return FormelWert.Aus(ZahlLinks <= ZahlRechts);
      if (Knoten.Name == StringTable.GetString42()) return FormelWert.Aus(ZahlLinks >= ZahlRechts);
      throw new FormelParseException(FormelFehler.Wert, StringTable.GetString289() + Knoten.Name);
    }

    /// <summary>
    /// Wertet einen Funktionsaufruf aus.
    /// </summary>
    private FormelWert EvaluateFunction(FunctionCallNode h) {
      // The registry check comes first, so a name that FormelFunktionen.Finde does not know is a
      // #Name error before any branch is tried.
      if (FormelFunktionen.Finde(h.Name) is null) throw new FormelParseException(FormelFehler.Name, StringTable.GetString290() + h.Name);
      // Branches are tried top to bottom against string-table names, and the first match wins;
      // each branch evaluates only the arguments it needs, so skipped branches of a conditional
      // are never evaluated.
      switch (h.Name) {
        // Sums every number from EnumerateNumbers; a call with no arguments gives 0.
        case var _ when h.Name == StringTable.GetString83(): return FormelWert.Aus(this.EnumerateNumbers(h.Arguments).Sum());
        case var _ when h.Name == StringTable.GetString87(): {
            var L = this.EnumerateNumbers(h.Arguments).ToList();
            // Average of all collected numbers; if none were collected, for example when a range
            // holds only text, it is a #Div0-category error.
            return FormelWert.Aus(L.Count == 0 ? throw new FormelParseException(FormelFehler.Div0, StringTable.GetString291()) : L.Average());
          }
        case var _ when h.Name == StringTable.GetString90(): {
            var L = this.EnumerateNumbers(h.Arguments).ToList();
            // Smallest collected number; none collected is a #Wert-category error.
            return FormelWert.Aus(L.Count == 0 ? throw new FormelParseException(FormelFehler.Wert, StringTable.GetString292()) : L.Min());
          }
        case var _ when h.Name == StringTable.GetString93(): {
            var L = this.EnumerateNumbers(h.Arguments).ToList();
            // Largest collected number, with the same empty rule.
            return FormelWert.Aus(L.Count == 0 ? throw new FormelParseException(FormelFehler.Wert, StringTable.GetString293()) : L.Max());
          }
        // Counts the collected numbers; an argument that is not a reference goes through
        // EvaluateNumber and throws if it is not numeric instead of being skipped.
        case var _ when h.Name == StringTable.GetString96(): return FormelWert.Aus((double)this.EnumerateNumbers(h.Arguments).Count());
        case var _ when h.Name == StringTable.GetString108():
          CheckArgCount(h, 2, 3);
          // The condition is converted to a number and tested against zero, so text like '1'
          // counts as true; when it is false and there is no third argument the result is false.
          return this.EvaluateNumber(h.Arguments[0]) != 0d ? this.EvaluateNode(h.Arguments[1]) : h.Arguments.Count == 3 ? this.EvaluateNode(h.Arguments[2]) : FormelWert.Aus(false);
        case var _ when h.Name == StringTable.GetString99(): {
            CheckArgCount(h, 1, 2);
            // The digit count is truncated to int and clamped to 0..15, so negative counts act as
            // 0; midpoints round away from zero, so 2.5 gives 3 and -2.5 gives -3.
            int n = h.Arguments.Count == 2 ? (int)this.EvaluateNumber(h.Arguments[1]) : 0;
            return FormelWert.Aus(Math.Round(this.EvaluateNumber(h.Arguments[0]), Math.Clamp(n, 0, 15), MidpointRounding.AwayFromZero));
          }
        // Absolute value of one numeric argument.
        case var _ when h.Name == StringTable.GetString102(): CheckArgCount(h, 1, 1); return FormelWert.Aus(Math.Abs(this.EvaluateNumber(h.Arguments[0])));
        // The lookup result is always a number; see EvaluateVLookup.
        case var _ when h.Name == StringTable.GetString105(): return FormelWert.Aus(this.EvaluateVLookup(h));
        case var _ when h.Name == StringTable.GetString58(): {
            CheckArgCount(h, 1, 2);
            string Z = this.EvaluateText(h.Arguments[0]);
            // Takes the first n characters, n defaulting to 1: 'Hallo' with 2 gives 'Ha'; n at or
            // beyond the length returns the whole text.
            int n = h.Arguments.Count == 2 ? (int)this.EvaluateNumber(h.Arguments[1]) : 1;
            if (n < 0) throw new FormelParseException(FormelFehler.Wert, StringTable.GetString294());
            return FormelWert.Aus(n >= Z.Length ? Z : Z[..n]);
          }
        case var _ when h.Name == StringTable.GetString59(): {
            CheckArgCount(h, 1, 2);
            string Z = this.EvaluateText(h.Arguments[0]);
            int n = h.Arguments.Count == 2 ? (int)this.EvaluateNumber(h.Arguments[1]) : 1;
            if (n < 0) throw new FormelParseException(FormelFehler.Wert, StringTable.GetString295());
            // Z[^n..] takes the last n characters: 'Hallo' with 2 gives 'lo', and 0 gives an empty
            // result.
            return FormelWert.Aus(n >= Z.Length ? Z : Z[^n..]);
          }
        case var _ when h.Name == StringTable.GetString156(): {
            CheckArgCount(h, 3, 3);
            string Z = this.EvaluateText(h.Arguments[0]);
            // Start and length are truncated to int; start is 1-based.
            int Start = (int)this.EvaluateNumber(h.Arguments[1]), Länge = (int)this.EvaluateNumber(h.Arguments[2]);
            if (Start < 1) throw new FormelParseException(FormelFehler.Wert, StringTable.GetString296());
            if (Länge < 0) throw new FormelParseException(FormelFehler.Wert, StringTable.GetString297());
            var Z0 = Start - 1;
            // A start past the end gives empty text, and the length is cut to what is left:
            // 'Formel' from 2 with 3 gives 'orm'.
            return FormelWert.Aus(Z0 >= Z.Length ? string.Empty : Z.Substring(Z0, Math.Min(Länge, Z.Length - Z0)));
          }
        // Character count of the argument's text.
        case var _ when h.Name == StringTable.GetString159(): CheckArgCount(h, 1, 1); return FormelWert.Aus((double)this.EvaluateText(h.Arguments[0]).Length);
        case var _ when h.Name == StringTable.GetString170(): {
            CheckArgCount(h, 1, int.MaxValue);
            var S = new StringBuilder();
            // Each argument is taken as one scalar text, so a multi-cell reference here is a #Wert
            // error because EvaluateText does not walk ranges.
            foreach (var Argument in h.Arguments) S.Append(this.EvaluateText(Argument));
            return FormelWert.Aus(S.ToString());
          }
        // Splits only on the space character and joins the pieces with single spaces: '  a   b '
        // becomes 'a b'.
        case var _ when h.Name == StringTable.GetString179(): CheckArgCount(h, 1, 1); return FormelWert.Aus(string.Join(' ', this.EvaluateText(h.Arguments[0]).Split(' ', StringSplitOptions.RemoveEmptyEntries)));
        // Upper-cases with invariant culture rules.
        case var _ when h.Name == StringTable.GetString182(): CheckArgCount(h, 1, 1); return FormelWert.Aus(this.EvaluateText(h.Arguments[0]).ToUpperInvariant());
        // Lower-cases with invariant culture rules.
        case var _ when h.Name == StringTable.GetString185(): CheckArgCount(h, 1, 1); return FormelWert.Aus(this.EvaluateText(h.Arguments[0]).ToLowerInvariant());
        case var _ when h.Name == StringTable.GetString188(): {
            CheckArgCount(h, 2, 2);
            // The pattern is evaluated before the value; the context culture, or invariant if it
            // has none, drives separators and names.
            string Formatvorlage = this.EvaluateText(h.Arguments[1]);
            var Kultur = this.context.Kultur ?? CultureInfo.InvariantCulture;
            // IsNumberFormat returns true only for patterns showing date letters before any '#' or
            // '0', so the true branch formats the value as a date and every other pattern formats
            // a number.
            return FormelWert.Aus(!IsNumberFormat(Formatvorlage)
              ? FormatWithDecimals(this.EvaluateNumber(h.Arguments[0]), Formatvorlage, Kultur)
              : this.EvaluateDate(h.Arguments[0]).ToString(ConvertDateFormat(Formatvorlage), Kultur));
          }
        case var _ when h.Name == StringTable.GetString60(): {
            CheckArgCount(h, 3, 3);
            double Jahr = this.EvaluateNumber(h.Arguments[0]), Monat = this.EvaluateNumber(h.Arguments[1]), Tag = this.EvaluateNumber(h.Arguments[2]);
            // The checks run left to right and stop at the first hit, so DaysInMonth only sees a
            // valid year and month; fractions are dropped by the casts, and out-of-range parts are
            // rejected rather than rolled over: 2024, 2, 30 fails because February 2024 has 29
            // days.
            if (Jahr < 1 || Jahr >= 10_000 || Monat < 1 || Monat >= 13 || Tag < 1 || Tag >= DateTime.DaysInMonth((int)Jahr, (int)Monat) + 1)
              throw new FormelParseException(FormelFehler.Zahl, $"{StringTable.GetString298()}{(int)Jahr}{StringTable.GetString272()}{(int)Monat}{StringTable.GetString272()}{(int)Tag}{StringTable.GetString72()}");
            return FormelWert.Aus(new DateTime((int)Jahr, (int)Monat, (int)Tag));
          }
        // Number arguments are read as serials, so 45 gives the year 1900.
        case var _ when h.Name == StringTable.GetString194(): CheckArgCount(h, 1, 1); return FormelWert.Aus((double)this.EvaluateDate(h.Arguments[0]).Year);
        // Month of the date, 1 to 12.
        case var _ when h.Name == StringTable.GetString197(): CheckArgCount(h, 1, 1); return FormelWert.Aus((double)this.EvaluateDate(h.Arguments[0]).Month);
        // Day of the month of the date.
        case var _ when h.Name == StringTable.GetString200(): CheckArgCount(h, 1, 1); return FormelWert.Aus((double)this.EvaluateDate(h.Arguments[0]).Day);
        case var _ when h.Name == StringTable.GetString203(): {
            CheckArgCount(h, 2, 2);
            // The time part is dropped and the month count is truncated and clamped to ±120000;
            // results outside DateTime range throw ArgumentOutOfRangeException, which the catch
            // for ArgumentException reports as #Zahl.
            return FormelWert.Aus(this.EvaluateDate(h.Arguments[0]).Date.AddMonths((int)Math.Clamp(this.EvaluateNumber(h.Arguments[1]), -120_000d, 120_000d)));
          }
        case var _ when h.Name == StringTable.GetString206(): {
            CheckArgCount(h, 3, 3);
            DateTime Anfang = this.EvaluateDate(h.Arguments[0]).Date;
            DateTime Ende = this.EvaluateDate(h.Arguments[1]).Date;
            // Times are dropped from both dates, and the unit text is upper-cased before DateDiff
            // compares it.
            return FormelWert.Aus(DateDiff(Anfang, Ende, this.EvaluateText(h.Arguments[2]).ToUpperInvariant()));
          }
        case var _ when h.Name == StringTable.GetString218(): {
            CheckArgCount(h, 2, 3);
            // Workdays between two dates inclusive; reversed dates are swapped and the result is
            // negated.
            DateTime Start = this.EvaluateDate(h.Arguments[0]).Date, Ende = this.EvaluateDate(h.Arguments[1]).Date;
            int Vorzeichen = 1;
            if (Ende < Start) { (Start, Ende) = (Ende, Start); Vorzeichen = -1; }
            var Frei = new HashSet<DateTime>();
            // Holidays come from the third argument, with ranges walked cell by cell and empty
            // cells skipped; numbers are read as serials, and the set counts a repeated holiday
            // once.
            if (h.Arguments.Count == 3) foreach (var W in this.EnumerateValues(h.Arguments[2])) if (W.Art != FormelArt.Leer) Frei.Add((W.Art == FormelArt.Datum ? W.Datum : Formel.ExcelDatum(ToNumber(W))).Date);
            // Only holidays that fall on a weekday inside the span are subtracted: Monday to
            // Friday of one week with one Wednesday holiday gives 5 - 1 = 4.
            return FormelWert.Aus((double)(Vorzeichen * (CountWorkdays(Start, Ende) - Frei.Count(Datum => Datum >= Start && Datum <= Ende && IsWorkday(Datum)))));
          }
        // True only when every value from EnumerateTruthValues is true.
        case var _ when h.Name == StringTable.GetString53(): return FormelWert.Aus(this.EnumerateTruthValues(h).All(Wert => Wert));
        // True when at least one value from EnumerateTruthValues is true.
        case var _ when h.Name == StringTable.GetString54(): return FormelWert.Aus(this.EnumerateTruthValues(h).Any(Wert => Wert));
        // Negates IsTruthy, so non-numeric text is a #Wert error rather than false.
        case var _ when h.Name == StringTable.GetString55(): CheckArgCount(h, 1, 1); return FormelWert.Aus(!IsTruthy(this.EvaluateNode(h.Arguments[0])));
        case var _ when h.Name == StringTable.GetString112(): {
            // Takes condition and result pairs, so the count must be even and at least 2; the
            // first true condition's result is returned, and later conditions are not evaluated.
            if (h.Arguments.Count < 2 || h.Arguments.Count % 2 != 0) throw new FormelParseException(FormelFehler.Wert, StringTable.GetString299());
            for (int j = 0; j < h.Arguments.Count; j += 2) if (IsTruthy(this.EvaluateNode(h.Arguments[j]))) return this.EvaluateNode(h.Arguments[j + 1]);
            throw new FormelParseException(FormelFehler.NV, StringTable.GetString300());
          }
        case var _ when h.Name == StringTable.GetString115(): {
            CheckArgCount(h, 3, int.MaxValue);
            var W = this.EvaluateNode(h.Arguments[0]);
            // The first argument is matched against each following pair's match value; with an odd
            // remainder the last argument is the default: 4 arguments give one pair plus a
            // default.
            int Paaranzahl = (h.Arguments.Count - 1) / 2;
            for (int j = 0; j < Paaranzahl; j++) if (ValuesEqual(W, this.EvaluateNode(h.Arguments[1 + 2 * j]))) return this.EvaluateNode(h.Arguments[2 + 2 * j]);
            if ((h.Arguments.Count - 1) % 2 == 1) return this.EvaluateNode(h.Arguments[^1]);
            throw new FormelParseException(FormelFehler.NV, StringTable.GetString301());
          }
        case var _ when h.Name == StringTable.GetString124(): {
            CheckArgCount(h, 2, 2);
            // EvaluateSafe also turns non-finite numbers into errors, so those are replaced by the
            // second argument too.
            var U = this.EvaluateSafe(h.Arguments[0]);
            return U.IstFehler ? this.EvaluateNode(h.Arguments[1]) : U;
          }
        case var _ when h.Name == StringTable.GetString128(): {
            CheckArgCount(h, 2, 2);
            var U = this.EvaluateSafe(h.Arguments[0]);
            // Only the #NV category is replaced; any other error is thrown again through
            // RequireValue.
            return U.Fehler == FormelFehler.NV ? this.EvaluateNode(h.Arguments[1]) : RequireValue(U);
          }
        // Takes no arguments and always produces the #NV category.
        case var _ when h.Name == StringTable.GetString131(): CheckArgCount(h, 0, 0); throw new FormelParseException(FormelFehler.NV, StringTable.GetString302());
        // True for any error category, including non-finite numbers.
        case var _ when h.Name == StringTable.GetString134(): { CheckArgCount(h, 1, 1); var FW = this.EvaluateSafe(h.Arguments[0]); return FormelWert.Aus(FW.IstFehler); }
        // True only for the #NV category.
        case var _ when h.Name == StringTable.GetString137(): { CheckArgCount(h, 1, 1); var FW = this.EvaluateSafe(h.Arguments[0]); return FormelWert.Aus(FW.Fehler == FormelFehler.NV); }
        // True only for an empty value.
        case var _ when h.Name == StringTable.GetString140(): { CheckArgCount(h, 1, 1); var FW = this.EvaluateSafe(h.Arguments[0]); return FormelWert.Aus(FW.Art == FormelArt.Leer); }
        // Dates count as numbers here.
        case var _ when h.Name == StringTable.GetString56(): { CheckArgCount(h, 1, 1); var FW = this.EvaluateSafe(h.Arguments[0]); return FormelWert.Aus(FW.Art == FormelArt.Zahl || FW.Art == FormelArt.Datum); }
        // True only for text values.
        case var _ when h.Name == StringTable.GetString145(): { CheckArgCount(h, 1, 1); var FW = this.EvaluateSafe(h.Arguments[0]); return FormelWert.Aus(FW.Art == FormelArt.Text); }
        case var _ when h.Name == StringTable.GetString148(): {
            CheckArgCount(h, 1, 1);
            var FW = this.EvaluateSafe(h.Arguments[0]);
            // Maps the six listed categories to 2 through 7; a value without one of these
            // categories, including a non-error value, yields #NV.
            return FormelWert.Aus(FW.Fehler switch {
              FormelFehler.Div0 => 2d,
              FormelFehler.Wert => 3d,
              FormelFehler.Bezug => 4d,
              FormelFehler.Name => 5d,
              FormelFehler.Zahl => 6d,
              FormelFehler.NV => 7d,
              _ => throw new FormelParseException(FormelFehler.NV, StringTable.GetString303()) });
          }
        // Two names share this branch: the one from GetString162 compares case-sensitively, the
        // other ignores case. The 1-based start may be one past the end, and the result is
        // 1-based: 'Banane' searched for 'n' gives 3.
        case var _ when h.Name == StringTable.GetString162() || h.Name == StringTable.GetString57(): {
            CheckArgCount(h, 2, 3);
            string Suchtext = this.EvaluateText(h.Arguments[0]), Text = this.EvaluateText(h.Arguments[1]);
            int Anfang = h.Arguments.Count == 3 ? (int)this.EvaluateNumber(h.Arguments[2]) : 1;
            if (Anfang < 1 || Anfang > Text.Length + 1) throw new FormelParseException(FormelFehler.Wert, h.Name + StringTable.GetString304());
            int Fundstelle = Text.IndexOf(Suchtext, Anfang - 1, h.Name == StringTable.GetString162() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
            return Fundstelle >= 0 ? FormelWert.Aus((double)(Fundstelle + 1)) : throw new FormelParseException(FormelFehler.Wert, h.Name + StringTable.GetString305() + Suchtext + StringTable.GetString306());
          }
        case var _ when h.Name == StringTable.GetString167(): {
            CheckArgCount(h, 3, 4);
            string Z = this.EvaluateText(h.Arguments[0]), Suchtext = this.EvaluateText(h.Arguments[1]), Neu = this.EvaluateText(h.Arguments[2]);
            // An empty search text returns the text unchanged; with three arguments every
            // occurrence is replaced.
            if (Suchtext.Length == 0) return FormelWert.Aus(Z);
            if (h.Arguments.Count == 3) return FormelWert.Aus(Z.Replace(Suchtext, Neu, StringComparison.Ordinal));
            int jeweils = (int)this.EvaluateNumber(h.Arguments[3]);
            if (jeweils < 1) throw new FormelParseException(FormelFehler.Wert, StringTable.GetString307());
            // With a fourth argument only the nth non-overlapping occurrence is replaced: 'a-b-c',
            // '-', '+', 2 gives 'a-b+c'; if there are fewer occurrences the text is unchanged.
            int i = Z.IndexOf(Suchtext, StringComparison.Ordinal), Zähler = 1;
            while (i >= 0) {
              if (Zähler == jeweils) return FormelWert.Aus(Z[..i] + Neu + Z[(i + Suchtext.Length)..]);
              i = Z.IndexOf(Suchtext, i + Suchtext.Length, StringComparison.Ordinal);
              Zähler++;
            }
            return FormelWert.Aus(Z);
          }
        case var _ when h.Name == StringTable.GetString173(): {
            CheckArgCount(h, 1, int.MaxValue);
            var Gesamt = new StringBuilder();
            foreach (var Argument in h.Arguments)
              foreach (var W in this.EnumerateValues(Argument)) Gesamt.Append(W.Text);
            return FormelWert.Aus(Gesamt.ToString());
          }
        case var _ when h.Name == StringTable.GetString176(): {
            CheckArgCount(h, 3, int.MaxValue);
            var Trenner = this.EvaluateText(h.Arguments[0]);
            // A non-zero second argument drops empty texts before joining; values from ranges are
            // walked cell by cell.
            bool Leere = this.EvaluateNumber(h.Arguments[1]) != 0d;
            var Teile = new List<string>();
            foreach (var Argument in h.Arguments.Skip(2))
              foreach (var W in this.EnumerateValues(Argument)) if (!Leere || W.Text.Length > 0) Teile.Add(W.Text);
            return FormelWert.Aus(string.Join(Trenner, Teile));
          }
        case var _ when h.Name == StringTable.GetString209():
          CheckArgCount(h, 0, 0);
          // Date part of the context's current time.
          return FormelWert.Aus(this.context.Jetzt().Date);
        case var _ when h.Name == StringTable.GetString212():
          CheckArgCount(h, 0, 0);
          // Current time from the context, with time of day.
          return FormelWert.Aus(this.context.Jetzt());
        case var _ when h.Name == StringTable.GetString215(): {
            CheckArgCount(h, 1, 2);
            // DayOfWeek counts Sunday as 0. Type 1 gives Sunday 1 to Saturday 7, type 2 Monday 1
            // to Sunday 7, type 3 Monday 0 to Sunday 6, and 11 to 17 start the week on day (Typ -
            // 10) % 7: with type 12 a Tuesday gives (2 - 2 + 7) % 7 + 1 = 1.
            int Wochentag = (int)this.EvaluateDate(h.Arguments[0]).DayOfWeek, Typ = h.Arguments.Count == 2 ? (int)this.EvaluateNumber(h.Arguments[1]) : 1;
            return FormelWert.Aus((double)(Typ switch {
              1 => Wochentag + 1,
              2 => (Wochentag + 6) % 7 + 1,
              3 => (Wochentag + 6) % 7,
              >= 11 and <= 17 => (Wochentag - (Typ - 10) % 7 + 7) % 7 + 1,
              _ => throw new FormelParseException(FormelFehler.Zahl, $"{StringTable.GetString308()}{Typ}{StringTable.GetString309()}")
            }));
          }
      }
      // Reached for names the registry knows but no branch above handles.
      throw new FormelParseException(FormelFehler.Name, StringTable.GetString290() + h.Name);
    }

    /// <summary>
    /// Liefert die Zahlen aller Argumente; Bezüge werden zellweise durchlaufen, dabei zählen nur Zahlen und Daten.
    /// </summary>
    private IEnumerable<double> EnumerateNumbers(IReadOnlyList<FormelNode> Knotenliste) {
      // Lazy iterator; it runs while the caller sums or lists it. References and names are always
      // walked as ranges, even for a single cell, so a text cell is skipped while a text literal
      // argument must be numeric.
      foreach (var Knoten in Knotenliste) {
        FormelBezug? Bezug = this.TryGetReference(Knoten);
        if (Bezug is FormelBezug B) {
          for (int Zeile = B.Zeile1; Zeile <= B.Zeile2; Zeile++)
            for (int Spalte = B.Spalte1; Spalte <= B.Spalte2; Spalte++) {
              FormelWert W = RequireValue(this.context.Zelle(Zeile, Spalte));
              // Only numbers and dates count; text, booleans and empty cells are skipped, while
              // error cells throw through RequireValue.
              if (W.Art == FormelArt.Zahl) yield return W.Zahl;
              else if (W.Art == FormelArt.Datum) yield return Formel.ExcelSeriennummer(W.Datum);
            }
        } else yield return this.EvaluateNumber(Knoten);
      }
    }

    /// <summary>
    /// Yields every cell of a reference, empty ones included, or the single value of any other
    /// node; error cells throw.
    /// </summary>
    private IEnumerable<FormelWert> EnumerateValues(FormelNode Knoten) {
      FormelBezug? B = this.TryGetReference(Knoten);
      if (B is not null)
        for (int Zeile = B.Value.Zeile1; Zeile <= B.Value.Zeile2; Zeile++)
          for (int Spalte = B.Value.Spalte1; Spalte <= B.Value.Spalte2; Spalte++) yield return RequireValue(this.context.Zelle(Zeile, Spalte));
      else yield return this.EvaluateNode(Knoten);
    }

    /// <summary>
    /// Numeric text '0' is false, while non-numeric text is a #Wert error.
    /// </summary>
    private static bool IsTruthy(FormelWert Wert) => ToNumber(Wert) != 0d;

    /// <summary>
    /// Text on either side makes the match textual and case-insensitive; otherwise both sides are
    /// compared as numbers.
    /// </summary>
    private static bool ValuesEqual(FormelWert Links, FormelWert Rechts) => Links.Art == FormelArt.Text || Rechts.Art == FormelArt.Text
      ? string.Equals(Links.Text, Rechts.Text, StringComparison.OrdinalIgnoreCase) : ToNumber(Links) == ToNumber(Rechts);

    /// <summary>
    /// Wertet einen Knoten aus und liefert Fehler als Fehlerwert statt als Ausnahme.
    /// </summary>
    private FormelWert EvaluateSafe(FormelNode Knoten) {
      // Catches the same exception types as Auswerten and also turns a non-finite number into
      // #Zahl.
      try {
        var W = this.EvaluateNode(Knoten);
        return W.Art == FormelArt.Zahl && !double.IsFinite(W.Zahl) ? FormelWert.Fehlerwert(FormelFehler.Zahl, null) : W;
      } catch (FormelParseException E) {
        return FormelWert.Fehlerwert(E.Code, E.Message);
      } catch (ArgumentException E) {
        return FormelWert.Fehlerwert(FormelFehler.Zahl, E.Message);
      }
    }

    /// <summary>
    /// Only Saturday and Sunday are free days.
    /// </summary>
    private static bool IsWorkday(DateTime Datum) => Datum.DayOfWeek is not System.DayOfWeek.Sunday and not System.DayOfWeek.Saturday;

    private static int CountWorkdays(DateTime Anfang, DateTime Ende) {
      // Whole weeks contribute 5 each, and the leftover days are checked one by one: Monday the
      // 1st to Monday the 8th is one week (5) plus the 8th (1) = 6.
      int Wochen = ((Ende - Anfang).Days + 1) / 7, S = Wochen * 5;
      for (var T = Anfang.AddDays(Wochen * 7); T <= Ende; T = T.AddDays(1)) if (IsWorkday(T)) S++;
      return S;
    }

    /// <summary>
    /// Skips RequireValue, so error cells count as non-numeric; anything that is neither number nor
    /// date gives null.
    /// </summary>
    private double? TryGetCellNumber(int Zeile, int Spalte) {
      var W = this.context.Zelle(Zeile, Spalte);
      return W.Art == FormelArt.Zahl ? W.Zahl : W.Art == FormelArt.Datum ? Formel.ExcelSeriennummer(W.Datum) : null;
    }

    /// <summary>
    /// The lookup value must be numeric, and the table must be a multi-cell reference or a name
    /// resolving to one.
    /// </summary>
    private double EvaluateVLookup(FunctionCallNode h) {
      CheckArgCount(h, 3, 4);
      double Suchwert = this.EvaluateNumber(h.Arguments[0]);
      FormelBezug B = this.TryGetReference(h.Arguments[1]) ?? throw new FormelParseException(FormelFehler.Wert, StringTable.GetString312());
      if (B.IstZelle) throw new FormelParseException(FormelFehler.Wert, StringTable.GetString312());
      int Spaltenindex = (int)this.EvaluateNumber(h.Arguments[2]);
      // The 1-based column index must stay inside the range: a range two columns wide accepts 1 or
      // 2 and reports anything else as #Bezug.
      if (Spaltenindex < 1 || B.Spalte1 + Spaltenindex - 1 > B.Spalte2) throw new FormelParseException(FormelFehler.Bezug, StringTable.GetString313());
      // Exact matching is the default; a non-zero fourth argument selects approximate matching.
      bool Genau = h.Arguments.Count < 4 || this.EvaluateNumber(h.Arguments[3]) == 0d;
      int Rückgabespalte = B.Spalte1 + Spaltenindex - 1;
      double? Treffer = null;
      for (int Zeile = B.Zeile1; Zeile <= B.Zeile2; Zeile++) {
        double? w = this.TryGetCellNumber(Zeile, B.Spalte1);
        // Rows whose first column is not numeric are skipped in both modes.
        if (w is not { } W) continue;
        if (Genau) {
          // Exact mode returns the first match whose return cell is numeric; a match with a
          // non-numeric return cell is passed over.
          if (W == Suchwert && this.TryGetCellNumber(Zeile, Rückgabespalte) is { } Ergebnis) return Ergebnis;
        } else {
          // Approximate mode keeps the last row not above the lookup value and stops at the first
          // larger key: keys 10, 20, 30 and lookup 25 give the row of 20.
          if (W <= Suchwert && this.TryGetCellNumber(Zeile, Rückgabespalte) is { } Kandidat) Treffer = Kandidat;
          if (W > Suchwert) break;
        }
      }
      // No usable row found is the #NV category.
      return Treffer ?? throw new FormelParseException(FormelFehler.NV, StringTable.GetString314());
    }

    private static void CheckArgCount(FunctionCallNode h, int Minimum, int Maximum) {
      // Fewer or more arguments than allowed is a syntax-category error naming the function, the
      // allowed range and the actual count.
      if (h.Arguments.Count < Minimum || h.Arguments.Count > Maximum) throw new FormelParseException(FormelFehler.Syntax, $"{h.Name}{StringTable.GetString315()}{Minimum}{StringTable.GetString316()}{Maximum}{StringTable.GetString317()}{h.Arguments.Count}{StringTable.GetString318()}");
    }

    // Zahlenausgabe mit der Anzahl Nachkommastellen der Formatvorlage
    private static string FormatWithDecimals(double Zahl, string Formatvorlage, CultureInfo Kultur) {
      // Counts '#' and '0' right after the first dot: '#,##0.00' gives 2 decimals; without a dot
      // there are 0.
      int Punkt = Formatvorlage.IndexOf('.');
      int Nachkommastellen = 0;
      if (Punkt >= 0) {
        int Stelle = Punkt + 1;
        while (Stelle < Formatvorlage.Length && (Formatvorlage[Stelle] == '#' || Formatvorlage[Stelle] == '0')) {
          Nachkommastellen++;
          Stelle++;
        }
      }
      // A pattern with a comma selects the other string-table format prefix; the decimal count is
      // appended to form a standard numeric format string.
      return Zahl.ToString((Formatvorlage.Contains(',') ? StringTable.GetString320() : StringTable.GetString319()) + Nachkommastellen.ToString(), Kultur);
    }

    private static bool IsNumberFormat(string Formatvorlage) {
      // Quoted sections are ignored; a '#' or '0' outside quotes returns false at once, so '0.00'
      // is numeric even when date letters follow.
      bool InAnfuehrung = false;
      bool Datumszeichen = false;
      foreach (char ch in Formatvorlage) {
        if (ch == '"') {
          InAnfuehrung = !InAnfuehrung;
        } else if (!InAnfuehrung && StringTable.GetString321().IndexOf(ch) >= 0) {
          Datumszeichen = true;
        } else if (!InAnfuehrung && (ch == '#' || ch == '0')) {
          return false;
        }
      }
      // A pattern with neither date letters nor digit placeholders also returns false and is
      // formatted as a number.
      return Datumszeichen;
    }

    /// <summary>
    /// Rewrites a spreadsheet-style date pattern into a .NET custom format: quoted text and
    /// characters outside the string-table letter set are escaped with backslashes, and runs of one
    /// pattern letter are mapped by their length.
    /// </summary>
    private static string ConvertDateFormat(string Formatvorlage) {
      var S = new StringBuilder();
      char Vorgaenger = '\0';
      int i = 0;
      while (i < Formatvorlage.Length) {
        char c = char.ToLowerInvariant(Formatvorlage[i]);
        if (Formatvorlage[i] == '"') {
          int Ende = Formatvorlage.IndexOf('"', i + 1);
          // An unclosed quote escapes the rest of the pattern; setting i past the end then stops
          // the loop.
          if (Ende < 0) Ende = Formatvorlage.Length;
          foreach (char x in Formatvorlage[(i + 1)..Ende]) S.Append('\\').Append(x);
          i = Ende + 1;
        } else if (StringTable.GetString322().IndexOf(c) < 0) {
          // A character outside the pattern letter set is escaped so .NET prints it literally.
          S.Append('\\').Append(Formatvorlage[i++]);
        } else {
          int Länge = 0;
          // A run is counted case-insensitively, so 'dD' is a run of two.
          while (i < Formatvorlage.Length && char.ToLowerInvariant(Formatvorlage[i]) == c) { i++; Länge++; }
          switch (c) {
            case 'd':
              // Day runs are capped at four letters.
              S.Append('d', Math.Min(Länge, 4));
              break;
            case 'y':
              // Two letters or fewer choose the short year form from the string table, longer runs
              // the long form.
              S.Append(Länge <= 2 ? StringTable.GetString324() : StringTable.GetString323());
              break;
            case 'h':
              // Hours map to upper-case 'H', the 24-hour clock, with at most two letters.
              S.Append('H', Math.Min(Länge, 2));
              break;
            case 's':
              // Second runs are capped at two letters.
              S.Append('s', Math.Min(Länge, 2));
              break;
            default:
              // Any other pattern letter becomes minutes when it follows an hour run or when the
              // next letter is an 's', and months otherwise.
              bool IstMinute = Vorgaenger == 'h' || NextDateLetter(Formatvorlage, i) == 's';
              S.Append(IstMinute ? 'm' : 'M', IstMinute ? Math.Min(Länge, 2) : Math.Min(Länge, 4));
              break;
          }
          // Only pattern letters update the predecessor, so escaped separators between an hour run
          // and a later run keep it pointing at the hour.
          Vorgaenger = c;
        }
      }
      return S.ToString();
    }

    private static char NextDateLetter(string Formatvorlage, int Start) {
      // Returns the first letter at or after Start, lower-cased, whether or not it is a pattern
      // letter; '\0' when there is none.
      for (int j = Start; j < Formatvorlage.Length; j++) if (char.IsLetter(Formatvorlage[j])) return char.ToLowerInvariant(Formatvorlage[j]);
      return '\0';
    }

    /// <summary>
    /// Fractional days become rounded milliseconds: 1.5 days adds 129,600,000 ms, one day and 12
    /// hours.
    /// </summary>
    private static DateTime AddSerialDays(DateTime Datum, double Tage) => Datum.AddMilliseconds(Math.Round(Tage * 86_400_000d));

    private static double DateDiff(DateTime Anfang, DateTime Ende, string Einheit) {
      // An end before the start is a #Zahl-category error, not a negative result.
      if (Ende < Anfang) throw new FormelParseException(FormelFehler.Zahl, StringTable.GetString325());
      if (Einheit == StringTable.GetString326()) return (Ende - Anfang).Days;
      if (Einheit == StringTable.GetString327()) {
        int m = (Ende.Year - Anfang.Year) * 12 + (Ende.Month - Anfang.Month);
        // Full months: a lower day of month at the end takes one month back, so 2024-01-31 to
        // 2024-02-29 gives 0.
        return Ende.Day < Anfang.Day ? m - 1 : m;
      }
      if (Einheit == StringTable.GetString328()) {
        int y = Ende.Year - Anfang.Year;
        // Full years: an end still before the anniversary takes one year back.
        return Ende.Month < Anfang.Month || (Ende.Month == Anfang.Month && Ende.Day < Anfang.Day) ? y - 1 : y;
      }
      // Any unit text other than the three from the string table is a #Wert-category error.
      throw new FormelParseException(FormelFehler.Wert, StringTable.GetString329() + Einheit + StringTable.GetString330());
    }
  }
  #endregion

  #endregion
}
