/*
 * Runs a PostScript program held as text and collects the pages it prints. Run builds an
 * interpreter whose constructor fills systemdict with operator delegates and places systemdict and
 * userdict at the bottom of the dictionary stack. FuehreAus then pulls objects from a Quelle
 * through the scanner and hands each one to Behandle. Behandle looks up executable names on the
 * dictionary stack, runs operators through RufeOperator, and pushes every other value onto the
 * operand stack. The exit, stop and quit operators unwind through private exception types that
 * loop operators, stopped and Run catch. While a save is open, every change to a dictionary, array
 * or string adds an undo step to _protokoll, and restore replays those steps backwards.
 */
using System.Globalization;
using System.Text;

namespace Wellavik.PDFTools.PostScript;

/// <summary>
/// Der PostScript-Auswerter: Operanden-, Woerterbuch- und Grafikzustandsstapel, die Ausfuehrung
/// von Prozeduren und die Operatoren. Er liest ein Programm als Latin-1-Text (ein Zeichen je Byte)
/// und legt jede mit <c>showpage</c> ausgegebene Seite als <see cref="PostScriptRenderedPage"/> ab.
/// Dieser Teil haelt Stapel, Ausfuehrung, Steuerung, Arithmetik und die Operatoren fuer
/// Felder, Woerterbuecher, Zeichenketten und Dateien.
/// </summary>
internal sealed partial class PostScriptInterpreter
{
    /// <summary>Ein PostScript-Fehler (<c>typecheck</c>, <c>undefined</c> …); <c>stopped</c> faengt ihn.</summary>
    internal sealed class PsFehler(string name, string befehl, bool beimOperator = false)
        : Exception($"PostScript: {name} in {befehl}")
    {
        /// <summary>
        /// The PostScript error name, such as typecheck; stopped stores it in $error as errorname,
        /// and Befehl is stored as command.
        /// </summary>
        public string Name { get; } = name;
        public string Befehl { get; } = befehl;
        /// <summary>Befehl ist der Operator, in dem der Fehler auftrat.</summary>
        public bool BeimOperator { get; } = beimOperator;
    }

    /// <summary>
    /// Thrown by exit and caught by for, repeat, loop and forall, which then simply end; if none of
    /// them catches it, Run turns it into an invalidexit InvalidDataException.
    /// </summary>
    private sealed class ExitSignal : Exception;
    /// <summary>
    /// Thrown by stop and caught by stopped, which pushes true; one that reaches Run becomes an
    /// InvalidDataException.
    /// </summary>
    private sealed class StopSignal : Exception;
    /// <summary>
    /// Thrown by quit; Run swallows it and still returns every page produced so far, including any
    /// drawing left over.
    /// </summary>
    private sealed class QuitSignal : Exception;

    /// <summary>Eine Quelle, aus der gelesen und ausgefuehrt wird (das Programm, ein eexec-Abschnitt, ein Filter).</summary>
    private sealed class Quelle(string text)
    {
        public string Text { get; } = text;
        /// <summary>
        /// Read offset into Text. The scanner advances it by ref, and token, read and
        /// bytesavailable on currentfile share it with the running loop, so whatever they consume
        /// is skipped by FuehreAus.
        /// </summary>
        public int Pos;
        /// <summary>
        /// When set, the FuehreAus loop over this source stops before it reads the next object;
        /// closefile on currentfile sets it through SchliesseAktuelleQuelle.
        /// </summary>
        public bool Geschlossen;
        /// <summary>Beim eexec-Abschnitt: die aeussere Quelle und je Klartextbyte die Position dahinter.</summary>
        public Quelle? Aussen;
        public int[]? AussenPos;
    }

    /// <summary>
    /// The operand stack; its top is the last list element.
    /// </summary>
    private readonly List<PostScriptValue> _ops = [];
    /// <summary>
    /// The dictionary stack, searched from the end. Index 0 is systemdict and index 1 is userdict;
    /// end and cleardictstack never remove these two.
    /// </summary>
    private readonly List<PsDict> _dicts = [];
    /// <summary>
    /// The sources being executed, innermost last. currentfile reads from the last entry, and
    /// countexecstack reports how many entries there are.
    /// </summary>
    private readonly List<Quelle> _quellen = [];
    /// <summary>
    /// Holds every operator registered with D, plus the standard entries added in the constructor.
    /// Keys are compared ordinally.
    /// </summary>
    private readonly PsDict _systemDict = new(new Dictionary<string, PostScriptValue>(StringComparer.Ordinal));
    private readonly PsDict _userDict = new(new Dictionary<string, PostScriptValue>(StringComparer.Ordinal));
    /// <summary>
    /// Published under both FontDirectory and GlobalFontDirectory, so both names see the same
    /// fonts; resourcestatus also consults it for the Font category.
    /// </summary>
    private readonly PsDict _fontDir = new(new Dictionary<string, PostScriptValue>(StringComparer.Ordinal));
    /// <summary>
    /// Resources defined by defineresource, keyed first by category and then by name.
    /// </summary>
    private readonly Dictionary<string, PsDict> _ressourcen = new(StringComparer.Ordinal);
    private readonly List<PostScriptRenderedPage> _seiten = [];
    /// <summary>
    /// Per-filter read state. Because the table is weak, an entry lives only as long as its filter
    /// object does.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<PsFilterFile, Filterzustand> _filter = new();
    /// <summary>
    /// internaldict returns this same dictionary whatever number it is given.
    /// </summary>
    private readonly PsDict _internalDict = NeuesDict();
    /// <summary>
    /// Seeded with zero, so rand yields the same sequence on every run until srand reseeds it.
    /// </summary>
    private Random _zufall = new(0);

    private PostScriptInterpreter()
    {
        // Operators have to be registered first, because the entries set below overwrite some
        // registered names: "null" is registered as an operator and is then replaced by the null
        // object itself.
        RegisterOperators();
        // systemdict must sit below userdict, so that def with no begin writes into userdict while
        // lookups still reach the operators.
        _dicts.Add(_systemDict);
        _dicts.Add(_userDict);
        _systemDict.Entries["systemdict"] = _systemDict;
        _systemDict.Entries["userdict"] = _userDict;
        // globaldict is simply another name for userdict, since global and local memory are not
        // kept apart.
        _systemDict.Entries["globaldict"] = _userDict;
        _systemDict.Entries["statusdict"] = NeuesDict();
        _systemDict.Entries["errordict"] = NeuesDict();
        _systemDict.Entries["$error"] = NeuesDict();
        _systemDict.Entries["FontDirectory"] = _fontDir;
        PsDict serverDict = NeuesDict();
        // exitserver discards its single operand (the password) and otherwise does nothing.
        serverDict.Entries["exitserver"] = new PsOperator("exitserver", p => p.Pop());
        _systemDict.Entries["serverdict"] = serverDict;
        _systemDict.Entries["GlobalFontDirectory"] = _fontDir;
        // Builds the encoding vectors from the name tables; NamenFeld replaces each missing slot
        // with .notdef.
        _systemDict.Entries["StandardEncoding"] = NamenFeld(StandardEncodingNamen);
        _systemDict.Entries["ISOLatin1Encoding"] = NamenFeld(IsoLatin1Namen);
        _systemDict.Entries["null"] = PsNull.Instance;
        _systemDict.Entries["true"] = new PsBool(true);
        _systemDict.Entries["false"] = new PsBool(false);
        // Starts with a fresh graphics state and an empty element list; Run checks that list
        // afterwards to decide whether a final page is needed.
        _gs = new Grafikzustand();
        _elemente = [];
    }

    /// <summary>
    /// Fuehrt ein PostScript-Programm aus und liefert seine Seiten. Bleibt nach dem Ende Gezeichnetes
    /// ohne <c>showpage</c> stehen (wie meist bei EPS), wird es als letzte Seite angefuegt.
    /// </summary>
    /// <exception cref="InvalidDataException">Bei einem PostScript-Fehler, den das Programm nicht selbst faengt.</exception>
    public static IReadOnlyList<PostScriptRenderedPage> Run(string program)
    {
        ArgumentNullException.ThrowIfNull(program);
        var interpreter = new PostScriptInterpreter();
        try
        {
            // The whole program runs as one outermost source, and errors from nested sources
            // propagate back out through this call.
            interpreter.FuehreAus(new Quelle(program));
        }
        catch (QuitSignal)
        {
        }
        catch (StopSignal)
        {
            // A stop that is not inside any stopped arrives here.
            throw new InvalidDataException("PostScript: stop ausserhalb von stopped.");
        }
        catch (ExitSignal)
        {
            throw new InvalidDataException("PostScript: invalidexit.");
        }
        catch (PsFehler fehler)
        {
            // The PsFehler is kept as the inner exception; its message reads "PostScript: name in
            // command".
            throw new InvalidDataException(fehler.Message, fehler);
        }
        // Anything drawn after the last showpage is emitted here through GibSeiteAus, so it
        // becomes the final page.
        if (interpreter._elemente.Count > 0)
        {
            interpreter.GibSeiteAus();
        }
        return interpreter._seiten;
    }

    // ------------------------------------------------------------------
    //  Ausfuehrung
    // ------------------------------------------------------------------

    private void FuehreAus(Quelle quelle)
    {
        // Pushing the source makes it the current file for currentfile, token and read. The
        // finally block pops it even when an error or signal leaves early, so the source stack
        // stays matched to the nesting of run, exec and eexec.
        _quellen.Add(quelle);
        try
        {
            // The loop ends when the source is closed or when the scanner finds no further token.
            // Each object is handled before the next one is read, so operators that consume source
            // text move this loop forward.
            while (!quelle.Geschlossen)
            {
                PostScriptValue? wert = LiesObjekt(quelle);
                if (wert is null)
                {
                    break;
                }
                Behandle(wert);
            }
        }
        finally
        {
            _quellen.RemoveAt(_quellen.Count - 1);
        }
    }

    /// <summary>Liest das naechste Objekt der Quelle; eine Prozedur <c>{ … }</c> wird als Ganzes gelesen.</summary>
    private PostScriptValue? LiesObjekt(Quelle quelle)
    {
        PostScriptToken? token;
        try
        {
            // The scanner reads one token and advances Pos. Its InvalidDataException is turned
            // into a PostScript syntaxerror so that stopped can catch it.
            token = PostScriptScanner.Next(quelle.Text, ref quelle.Pos);
        }
        catch (InvalidDataException)
        {
            throw new PsFehler("syntaxerror", "scanner");
        }
        return token is null ? null : AusToken(token, quelle);
    }

    private PostScriptValue AusToken(PostScriptToken token, Quelle quelle)
    {
        // An opening brace reads tokens from the same source until the matching closing brace and
        // nests by recursion. For example, "{ 1 { 2 } }" becomes an executable array holding 1 and
        // an inner executable array holding 2. Nothing inside the braces is executed here.
        if (token.Kind == PostScriptTokenKind.ProcedureOpen)
        {
            var teile = new List<PostScriptValue>();
            while (true)
            {
                PostScriptToken? naechstes;
                try
                {
                    naechstes = PostScriptScanner.Next(quelle.Text, ref quelle.Pos);
                }
                catch (InvalidDataException)
                {
                    throw new PsFehler("syntaxerror", "scanner");
                }
                if (naechstes is null)
                {
                    // The text ended inside a procedure, so the closing brace is missing.
                    throw new PsFehler("syntaxerror", "{");
                }
                if (naechstes.Kind == PostScriptTokenKind.ProcedureClose)
                {
                    return new PsArray(teile.ToArray(), true);
                }
                teile.Add(AusToken(naechstes, quelle));
            }
        }
        if (token.Kind == PostScriptTokenKind.ProcedureClose)
        {
            // A closing brace with no procedure open.
            throw new PsFehler("syntaxerror", "}");
        }
        return AusToken(token, quelle.Text);
    }

    private PostScriptValue AusToken(PostScriptToken token, string text)
    {
        switch (token.Kind)
        {
            case PostScriptTokenKind.Integer:
                // Integers that do not fit in 32 bits become reals; for example, 3000000000 is
                // read as a PsReal.
                return token.IntegerValue is >= int.MinValue and <= int.MaxValue
                    ? new PsInt(token.IntegerValue)
                    : new PsReal(token.IntegerValue);
            case PostScriptTokenKind.Real:
                return new PsReal(token.RealValue);
            case PostScriptTokenKind.LiteralName:
                return new PsName(token.Text, false);
            case PostScriptTokenKind.ExecutableName:
                // "//name" wird sofort durch seinen Wert ersetzt.
                if (token.SourceEnd > token.SourceStart && text[token.SourceStart] == '/')
                {
                    // The error is marked as already attributed, so RufeOperator passes it on
                    // without renaming it.
                    return Suche(token.Text) ?? throw new PsFehler("undefined", token.Text, true);
                }
                return new PsName(token.Text, true);
            case PostScriptTokenKind.StringLiteral:
            case PostScriptTokenKind.HexString:
                // Uses the bytes decoded by the scanner when it supplies them; otherwise the token
                // text is mapped back to bytes one per character.
                return new PsString(token.Bytes ?? Encoding.Latin1.GetBytes(token.Text));
            case PostScriptTokenKind.ArrayOpen:
                // Brackets become executable names that resolve to the "[" and "]" operators
                // registered below: the first pushes a mark and the second gathers everything
                // above it.
                return new PsName("[", true);
            case PostScriptTokenKind.ArrayClose:
                return new PsName("]", true);
            default:
                throw new PsFehler("syntaxerror", token.Text);
        }
    }

    /// <summary>Ein Objekt, wie es im Programmtext oder in einer Prozedur steht.</summary>
    private void Behandle(PostScriptValue wert)
    {
        // Executable names are looked up and run through Rufe, so a procedure stored under a name
        // is executed. An executable array written out directly reaches the default branch and is
        // only pushed, as a procedure body should be.
        switch (wert)
        {
            case PsName { Executable: true } name:
                Rufe(Suche(name.Value) ?? throw new PsFehler("undefined", name.Value, true));
                break;
            case PsOperator op:
                // Operator objects appear directly in procedures after bind or //name, and run
                // without any lookup.
                RufeOperator(op);
                break;
            default:
                _ops.Add(wert);
                break;
        }
    }

    /// <summary>Fuehrt einen Operator aus; ein Fehler nennt den innersten Operator, in dem er auftrat.</summary>
    private void RufeOperator(PsOperator op)
    {
        try
        {
            // An error that no operator has claimed yet is rethrown under this operator's name and
            // marked as claimed. Outer operators then let it pass unchanged: a typecheck raised in
            // Rechne is reported as "add", even when add ran inside a procedure called by if.
            op.Run(this);
        }
        catch (PsFehler fehler) when (!fehler.BeimOperator)
        {
            throw new PsFehler(fehler.Name, op.Name, true);
        }
    }

    /// <summary>Fuehrt einen Wert aus, wie <c>exec</c> es tut.</summary>
    private void Rufe(PostScriptValue wert)
    {
        switch (wert)
        {
            // Only executable arrays run element by element; literal arrays reach the default
            // branch and are pushed.
            case PsArray { Executable: true } proc:
                FuehreProzedurAus(proc);
                break;
            case PsName { Executable: true } name:
                Rufe(Suche(name.Value) ?? throw new PsFehler("undefined", name.Value, true));
                break;
            case PsOperator op:
                RufeOperator(op);
                break;
            // A filter file marked by cvx is executed by reading the rest of its data and running
            // that as a new source.
            case PsFilterFile datei when _ausfuehrbar.Contains(datei):
                FuehreAus(new Quelle(Encoding.Latin1.GetString(RestVon(datei))));
                break;
            default:
                // Everything else, including literal names, strings and numbers, is pushed
                // unchanged, so exec on a literal value leaves it on the stack.
                _ops.Add(wert);
                break;
        }
    }

    /// <summary>Die mit <c>cvx</c> ausfuehrbar gemachten Filterdateien (der Werttyp traegt kein Ausfuehrbar-Merkmal).</summary>
    private readonly HashSet<PostScriptValue> _ausfuehrbar = new(ReferenceEqualityComparer.Instance);

    /// <summary>Tiefe der geschachtelten Prozeduren; wie der Ausfuehrungsstapel einer Level-2-Maschine auf 250 begrenzt.</summary>
    private int _tiefe;

    private void FuehreProzedurAus(PsArray proc)
    {
        // The counter is raised before the check, and on overflow it is lowered again at once so
        // that it stays balanced. The limit counts procedure nesting only; operators and nested
        // sources do not add to it.
        if (++_tiefe > 250)
        {
            _tiefe--;
            throw new PsFehler("execstackoverflow", "exec");
        }
        try
        {
            // Each element goes through Behandle, so names inside the body are resolved at the
            // moment the procedure runs unless bind has already replaced them.
            IReadOnlyList<PostScriptValue> items = proc.Items;
            for (int i = 0; i < items.Count; i++)
            {
                Behandle(items[i]);
            }
        }
        finally
        {
            _tiefe--;
        }
    }

    private PostScriptValue? Suche(string name)
    {
        // Searches from the top dictionary down and returns the first match. Null means undefined,
        // and callers turn that into an undefined error.
        for (int i = _dicts.Count - 1; i >= 0; i--)
        {
            if (_dicts[i].Entries.TryGetValue(name, out PostScriptValue? wert))
            {
                return wert;
            }
        }
        return null;
    }

    // ------------------------------------------------------------------
    //  Stapelhilfen
    // ------------------------------------------------------------------

    private void Push(PostScriptValue wert) => _ops.Add(wert);
    /// <summary>
    /// Always pushes a real, even for a whole value: 4 2 div leaves 2.0.
    /// </summary>
    private void Push(double wert) => _ops.Add(new PsReal(wert));
    /// <summary>
    /// Values outside 32 bits are pushed as reals, so 2147483647 1 add yields 2147483648.0.
    /// </summary>
    private void PushInt(long wert) => _ops.Add(wert is >= int.MinValue and <= int.MaxValue ? new PsInt(wert) : new PsReal(wert));
    private void Push(bool wert) => _ops.Add(new PsBool(wert));

    private PostScriptValue Pop()
    {
        if (_ops.Count == 0)
        {
            // The command text given here is replaced by the calling operator's name in
            // RufeOperator.
            throw new PsFehler("stackunderflow", "pop");
        }
        PostScriptValue wert = _ops[^1];
        _ops.RemoveAt(_ops.Count - 1);
        return wert;
    }

    private PostScriptValue Peek(int tiefe = 0)
    {
        // Depth 0 is the top element; for example, 2 index reads the third element from the top.
        if (_ops.Count <= tiefe)
        {
            throw new PsFehler("stackunderflow", "index");
        }
        return _ops[_ops.Count - 1 - tiefe];
    }

    private double PopNum() => Pop().AsNumber ?? throw new PsFehler("typecheck", "number");

    /// <summary>
    /// A real is accepted only when it is whole and within range: 3.0 gives 3, while 3.5 raises
    /// typecheck.
    /// </summary>
    private int PopInt() => Pop() switch
    {
        PsInt i => (int)i.Value,
        PsReal r when r.Value == Math.Floor(r.Value) && Math.Abs(r.Value) < int.MaxValue => (int)r.Value,
        _ => throw new PsFehler("typecheck", "integer")
    };

    private bool PopBool() => Pop() is PsBool b ? b.Value : throw new PsFehler("typecheck", "boolean");
    private PsDict PopDict() => Pop() is PsDict d ? d : throw new PsFehler("typecheck", "dict");
    private PsArray PopArray() => Pop() is PsArray a ? a : throw new PsFehler("typecheck", "array");
    private PsString PopString() => Pop() is PsString s ? s : throw new PsFehler("typecheck", "string");
    /// <summary>
    /// Accepts any array, whether or not it is executable.
    /// </summary>
    private PsArray PopProc() => Pop() is PsArray { } a ? a : throw new PsFehler("typecheck", "proc");

    private static string Schluessel(PostScriptValue wert) => wert switch
    {
        PsName n => n.Value,
        PsString s => Encoding.Latin1.GetString(s.Value),
        PsInt i => "\u0001" + i.Value.ToString(CultureInfo.InvariantCulture),
        PsReal r when r.Value == Math.Floor(r.Value) => "\u0001" + ((long)r.Value).ToString(CultureInfo.InvariantCulture),
        PsBool b => b.Value ? "\u0002true" : "\u0002false",
        PsOperator o => "\u0003" + o.Name,
        _ => "\u0004" + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(wert).ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Reverses Schluessel for forall over dictionaries. The integer and boolean prefixes give back
    /// numbers and booleans; every other key, including those that came from strings, is returned
    /// as a literal name.
    /// </summary>
    private static PostScriptValue AusSchluessel(string schluessel)
    {
        if (schluessel.Length > 0 && schluessel[0] == '\u0001')
        {
            return new PsInt(long.Parse(schluessel.AsSpan(1), CultureInfo.InvariantCulture));
        }
        if (schluessel.Length > 0 && schluessel[0] == '\u0002')
        {
            return new PsBool(schluessel == "\u0002true");
        }
        return new PsName(schluessel, false);
    }

    /// <summary>Die Aenderungen an Woerterbuechern, Feldern und Zeichenketten seit dem aeltesten offenen <c>save</c>, als Rueckgaengig-Schritte.</summary>
    private readonly List<Action> _protokoll = [];
    /// <summary>
    /// The number of saves not yet restored. Undo steps are recorded only while it is above zero.
    /// </summary>
    private int _saves;

    private void Setze(PsDict dict, string schluessel, PostScriptValue wert)
    {
        // The undo step captures the earlier state: an overwritten value is put back, and a key
        // that did not exist is removed again. Entries are never deleted from _protokoll except by
        // restore.
        if (_saves > 0)
        {
            bool hatte = dict.Entries.TryGetValue(schluessel, out PostScriptValue? alt);
            _protokoll.Add(() =>
            {
                if (hatte) dict.Entries[schluessel] = alt!;
                else dict.Entries.Remove(schluessel);
            });
        }
        dict.Entries[schluessel] = wert;
    }

    private void Entferne(PsDict dict, string schluessel)
    {
        // A step is recorded only when the key existed, because removing a missing key changes
        // nothing.
        if (_saves > 0 && dict.Entries.TryGetValue(schluessel, out PostScriptValue? alt))
        {
            _protokoll.Add(() => dict.Entries[schluessel] = alt);
        }
        dict.Entries.Remove(schluessel);
    }

    private void SetzeFeld(IList<PostScriptValue> feld, int index, PostScriptValue wert)
    {
        if (_saves > 0)
        {
            // The old element is captured before it is overwritten.
            PostScriptValue alt = feld[index];
            _protokoll.Add(() => feld[index] = alt);
        }
        feld[index] = wert;
    }

    private void MerkeBytes(byte[] ziel, int start, int anzahl)
    {
        // Must be called before the caller writes into the bytes, because it copies the current
        // content of the range. Writing one byte at index 3 saves just ziel[3].
        if (_saves > 0 && anzahl > 0)
        {
            byte[] alt = ziel[start..(start + anzahl)];
            _protokoll.Add(() => alt.CopyTo(ziel, start));
        }
    }

    private static PsDict NeuesDict() => new(new Dictionary<string, PostScriptValue>(StringComparer.Ordinal));

    private static PsArray NamenFeld(string?[] namen)
    {
        var items = new PostScriptValue[namen.Length];
        for (int i = 0; i < namen.Length; i++)
        {
            // Missing names in the tables become .notdef.
            items[i] = new PsName(namen[i] ?? ".notdef", false);
        }
        return new PsArray(items, false);
    }

    /// <summary>
    /// Returns null for a missing key, and never raises undefined.
    /// </summary>
    private static PostScriptValue? Hole(PsDict dict, string name) =>
        dict.Entries.TryGetValue(name, out PostScriptValue? wert) ? wert : null;

    /// <summary>
    /// Returns the default both for a missing value and for one that is not a number.
    /// </summary>
    private static double Zahl(PostScriptValue? wert, double vorgabe) => wert?.AsNumber ?? vorgabe;

    private static double[] Zahlen(PostScriptValue? wert)
    {
        // A missing or non-array value gives an empty result, while an array holding a non-number
        // raises typecheck.
        if (wert is not PsArray feld)
        {
            return [];
        }
        var zahlen = new double[feld.Items.Count];
        for (int i = 0; i < zahlen.Length; i++)
        {
            zahlen[i] = feld.Items[i].AsNumber ?? throw new PsFehler("typecheck", "array");
        }
        return zahlen;
    }

    private static PsArray ZahlenFeld(params double[] zahlen)
    {
        var items = new PostScriptValue[zahlen.Length];
        for (int i = 0; i < zahlen.Length; i++)
        {
            items[i] = new PsReal(zahlen[i]);
        }
        return new PsArray(items, false);
    }

    private int ZaehleBisMarke()
    {
        // Counts the elements above the topmost mark: after "mark 1 2" it returns 2. With no mark
        // on the stack it raises unmatchedmark.
        for (int i = _ops.Count - 1; i >= 0; i--)
        {
            if (_ops[i] is PsMark)
            {
                return _ops.Count - 1 - i;
            }
        }
        throw new PsFehler("unmatchedmark", "counttomark");
    }

    /// <summary>
    /// The element list must be mutable; plain arrays and ArraySegment both qualify, and a write
    /// through a segment lands in the shared backing array.
    /// </summary>
    private static IList<PostScriptValue> Schreibbar(PsArray feld) =>
        feld.Items as IList<PostScriptValue> ?? throw new PsFehler("invalidaccess", "put");

    // ------------------------------------------------------------------
    //  Operatoren: Stapel, Arithmetik, Vergleiche, Steuerung
    // ------------------------------------------------------------------

    private void D(string name, Action<PostScriptInterpreter> run) => _systemDict.Entries[name] = new PsOperator(name, run);

    /// <summary>
    /// Each group writes its operators into systemdict through D, and a name written later replaces
    /// the earlier entry.
    /// </summary>
    private void RegisterOperators()
    {
        RegisterKern();
        RegisterGrafik();
        RegisterSchrift();
        RegisterBild();
    }

    private void RegisterKern()
    {
        // Stapel
        D("pop", p => p.Pop());
        D("exch", p => { var b = p.Pop(); var a = p.Pop(); p.Push(b); p.Push(a); });
        D("dup", p => p.Push(p.Peek()));
        // The operand on top decides the form. With an integer it duplicates the top n elements:
        // "1 2 3 2 copy" leaves 1 2 3 2 3. With an array, string or dictionary it copies the next
        // operand into the target.
        D("copy", p =>
        {
            PostScriptValue oben = p.Pop();
            switch (oben)
            {
                case PsInt n:
                    if (n.Value < 0 || n.Value > p._ops.Count) throw new PsFehler("rangecheck", "copy");
                    p._ops.AddRange(p._ops.GetRange(p._ops.Count - (int)n.Value, (int)n.Value));
                    break;
                case PsArray ziel:
                {
                    PsArray quelle = p.PopArray();
                    IList<PostScriptValue> z = Schreibbar(ziel);
                    if (quelle.Items.Count > z.Count) throw new PsFehler("rangecheck", "copy");
                    for (int i = 0; i < quelle.Items.Count; i++) p.SetzeFeld(z, i, quelle.Items[i]);
                    // Pushes a view of the first elements of the target, sized to the source's
                    // length.
                    p.Push(new PsArray(new ArraySegment<PostScriptValue>(ToArray(z), 0, quelle.Items.Count), ziel.Executable));
                    break;
                }
                case PsString ziel:
                {
                    PsString quelle = p.PopString();
                    if (quelle.Value.Length > ziel.Value.Length) throw new PsFehler("rangecheck", "copy");
                    // The overwritten bytes are saved for restore before they are copied over.
                    p.MerkeBytes(ziel.Value, 0, quelle.Value.Length);
                    quelle.Value.CopyTo(ziel.Value, 0);
                    // The pushed string holds a copy of the written prefix.
                    p.Push(new PsString(ziel.Value[..quelle.Value.Length]));
                    break;
                }
                case PsDict ziel:
                {
                    PsDict quelle = p.PopDict();
                    // Every entry goes through Setze, so a copy into a dictionary can be undone by
                    // restore.
                    foreach (var paar in quelle.Entries) p.Setze(ziel, paar.Key, paar.Value);
                    p.Push(ziel);
                    break;
                }
                default:
                    throw new PsFehler("typecheck", "copy");
            }
        });
        D("index", p =>
        {
            int n = p.PopInt();
            if (n < 0) throw new PsFehler("rangecheck", "index");
            p.Push(p.Peek(n));
        });
        D("roll", p =>
        {
            // The shift count is on top and the element count below it. For "a b c 3 1 roll",
            // every element moves up one slot and the top one wraps around, leaving c a b. A
            // negative shift is normalised first: with n = 3, -1 becomes 2.
            int j = p.PopInt();
            int n = p.PopInt();
            if (n < 0 || n > p._ops.Count) throw new PsFehler("rangecheck", "roll");
            if (n == 0) return;
            j %= n;
            if (j < 0) j += n;
            List<PostScriptValue> teil = p._ops.GetRange(p._ops.Count - n, n);
            for (int i = 0; i < n; i++) p._ops[p._ops.Count - n + ((i + j) % n)] = teil[i];
        });
        D("clear", p => p._ops.Clear());
        D("count", p => p.PushInt(p._ops.Count));
        D("mark", p => p.Push(PsMark.Instance));
        D("cleartomark", p =>
        {
            int n = p.ZaehleBisMarke();
            // Removes the counted elements together with the mark itself.
            p._ops.RemoveRange(p._ops.Count - n - 1, n + 1);
        });
        D("counttomark", p => p.PushInt(p.ZaehleBisMarke()));

        // Arithmetik
        D("add", p => p.Rechne((a, b) => a + b, (a, b) => a + b));
        // Like add, this stays integer only when both operands are integers; the long result falls
        // back to a real if it leaves 32-bit range.
        D("sub", p => p.Rechne((a, b) => a - b, (a, b) => a - b));
        D("mul", p => p.Rechne((a, b) => a * b, (a, b) => a * b));
        D("div", p =>
        {
            double b = p.PopNum(), a = p.PopNum();
            // The result is always real, and a zero divisor raises undefinedresult.
            if (b == 0) throw new PsFehler("undefinedresult", "div");
            p.Push(a / b);
        });
        D("idiv", p =>
        {
            int b = p.PopInt(), a = p.PopInt();
            if (b == 0) throw new PsFehler("undefinedresult", "idiv");
            // C# integer division truncates toward zero, so -7 2 idiv gives -3.
            p.PushInt(a / b);
        });
        D("mod", p =>
        {
            int b = p.PopInt(), a = p.PopInt();
            if (b == 0) throw new PsFehler("undefinedresult", "mod");
            // The result takes the sign of the dividend: -7 2 mod gives -1.
            p.PushInt(a % b);
        });
        D("neg", p => p.Einstellig(a => -a, a => -a));
        D("abs", p => p.Einstellig(Math.Abs, Math.Abs));
        // Integers pass through ceiling, floor, round and truncate unchanged, while reals keep
        // real type: 2.3 ceiling gives 3.0.
        D("ceiling", p => p.Einstellig(a => a, Math.Ceiling));
        D("floor", p => p.Einstellig(a => a, Math.Floor));
        // Rounds halves upward, so 2.5 gives 3.0 and -2.5 gives -2.0.
        D("round", p => p.Einstellig(a => a, a => Math.Floor(a + 0.5)));
        D("truncate", p => p.Einstellig(a => a, Math.Truncate));
        D("sqrt", p =>
        {
            double a = p.PopNum();
            if (a < 0) throw new PsFehler("rangecheck", "sqrt");
            p.Push(Math.Sqrt(a));
        });
        D("atan", p =>
        {
            double den = p.PopNum(), num = p.PopNum();
            if (num == 0 && den == 0) throw new PsFehler("undefinedresult", "atan");
            // Converts to degrees and moves negative angles into 0 to 360: num -1 and den 0 give
            // -90, which is pushed as 270.
            double winkel = Math.Atan2(num, den) * 180 / Math.PI;
            p.Push(winkel < 0 ? winkel + 360 : winkel);
        });
        D("cos", p => p.Push(Math.Cos(p.PopNum() * Math.PI / 180)));
        D("sin", p => p.Push(Math.Sin(p.PopNum() * Math.PI / 180)));
        D("exp", p => { double e = p.PopNum(), b = p.PopNum(); p.Push(Math.Pow(b, e)); });
        D("ln", p =>
        {
            double a = p.PopNum();
            if (a <= 0) throw new PsFehler("rangecheck", "ln");
            p.Push(Math.Log(a));
        });
        D("log", p =>
        {
            double a = p.PopNum();
            if (a <= 0) throw new PsFehler("rangecheck", "log");
            p.Push(Math.Log10(a));
        });
        // Random.Next returns a non-negative int, so the result always stays an integer.
        D("rand", p => p.PushInt(p._zufall.Next()));
        D("srand", p => p._zufall = new Random(p.PopInt()));
        // rrand always reports zero and does not reflect the seed.
        D("rrand", p => p.PushInt(0));
        D("cvi", p =>
        {
            PostScriptValue wert = p.Pop();
            // Strings are parsed as numbers. The fraction is then cut toward zero, so (-3.7) gives
            // -3.
            double zahl = wert is PsString s ? p.ZahlAusText(s) : wert.AsNumber ?? throw new PsFehler("typecheck", "cvi");
            p.PushInt((long)Math.Truncate(zahl));
        });
        D("cvr", p =>
        {
            PostScriptValue wert = p.Pop();
            p.Push(wert is PsString s ? p.ZahlAusText(s) : wert.AsNumber ?? throw new PsFehler("typecheck", "cvr"));
        });

        // Vergleiche und Logik
        D("eq", p => { var b = p.Pop(); var a = p.Pop(); p.Push(Gleich(a, b)); });
        D("ne", p => { var b = p.Pop(); var a = p.Pop(); p.Push(!Gleich(a, b)); });
        // Strings are compared bytewise; all other operands are compared as numbers.
        D("gt", p => p.Vergleiche(c => c > 0));
        D("ge", p => p.Vergleiche(c => c >= 0));
        D("lt", p => p.Vergleiche(c => c < 0));
        D("le", p => p.Vergleiche(c => c <= 0));
        D("and", p => p.Logik((a, b) => a & b, (a, b) => a && b));
        D("or", p => p.Logik((a, b) => a | b, (a, b) => a || b));
        D("xor", p => p.Logik((a, b) => a ^ b, (a, b) => a ^ b));
        D("not", p =>
        {
            PostScriptValue a = p.Pop();
            // An integer is complemented bitwise, so 0 not gives -1.
            if (a is PsBool b) p.Push(!b.Value);
            else if (a is PsInt i) p.PushInt(~i.Value);
            else throw new PsFehler("typecheck", "not");
        });
        D("bitshift", p =>
        {
            int shift = p.PopInt();
            int a = p.PopInt();
            // A positive shift moves left within 32 bits. A negative shift moves right logically
            // through uint, so -8 -1 bitshift gives 2147483644.
            p.PushInt(shift >= 0 ? a << shift : (int)((uint)a >> -shift));
        });

        // Steuerung
        D("exec", p => p.Rufe(p.Pop()));
        D("if", p =>
        {
            // The procedure is on top and the condition below it.
            PsArray proc = p.PopProc();
            if (p.PopBool()) p.FuehreProzedurAus(proc);
        });
        D("ifelse", p =>
        {
            PsArray sonst = p.PopProc();
            PsArray dann = p.PopProc();
            p.FuehreProzedurAus(p.PopBool() ? dann : sonst);
        });
        D("for", p =>
        {
            PsArray proc = p.PopProc();
            // Operands are popped in reverse order: limit, increment, initial value.
            PostScriptValue grenzeWert = p.Pop(), schrittWert = p.Pop(), startWert = p.Pop();
            // The control variable is pushed as an integer only when all three operands are
            // integers; otherwise every value is real.
            bool ganz = startWert is PsInt && schrittWert is PsInt && grenzeWert is PsInt;
            double start = startWert.AsNumber ?? throw new PsFehler("typecheck", "for");
            double schritt = schrittWert.AsNumber ?? throw new PsFehler("typecheck", "for");
            double grenze = grenzeWert.AsNumber ?? throw new PsFehler("typecheck", "for");
            try
            {
                // A step of zero or more counts up while x is at most the limit, and a negative
                // step counts down. "1 2 5 {} for" pushes 1, 3 and 5.
                for (double x = start; schritt >= 0 ? x <= grenze : x >= grenze; x += schritt)
                {
                    if (ganz) p.PushInt((long)x); else p.Push(x);
                    p.FuehreProzedurAus(proc);
                    // With a step of zero the body runs once and the loop stops.
                    if (schritt == 0) break;
                }
            }
            catch (ExitSignal)
            {
            }
        });
        D("repeat", p =>
        {
            PsArray proc = p.PopProc();
            int n = p.PopInt();
            if (n < 0) throw new PsFehler("rangecheck", "repeat");
            try
            {
                // An exit in the body ends only this loop; a stop or an error travels on.
                for (int i = 0; i < n; i++) p.FuehreProzedurAus(proc);
            }
            catch (ExitSignal)
            {
            }
        });
        D("loop", p =>
        {
            PsArray proc = p.PopProc();
            try
            {
                while (true) p.FuehreProzedurAus(proc);
            }
            catch (ExitSignal)
            {
            }
        });
        D("exit", _ => throw new ExitSignal());
        D("stop", _ => throw new StopSignal());
        D("stopped", p =>
        {
            // Any operand is accepted, since Rufe pushes non-executable values unchanged.
            PostScriptValue proc = p.Pop();
            try
            {
                p.Rufe(proc);
                // Normal completion pushes false.
                p.Push(false);
            }
            catch (StopSignal)
            {
                p.Push(true);
            }
            catch (PsFehler fehler)
            {
                // An error is recorded in $error, with its name as errorname and its operator as
                // command, and then reported as true.
                var fehlerDict = (PsDict)p._systemDict.Entries["$error"];
                fehlerDict.Entries["newerror"] = new PsBool(true);
                fehlerDict.Entries["errorname"] = new PsName(fehler.Name, false);
                fehlerDict.Entries["command"] = new PsName(fehler.Befehl, false);
                p.Push(true);
            }
        });
        // Reports the number of nested sources, not the depth of procedure calls.
        D("countexecstack", p => p.PushInt(p._quellen.Count));
        D("quit", _ => throw new QuitSignal());
        D("forall", p => p.FuerAlle());
        D("bind", p =>
        {
            // bind leaves the procedure on the stack and rewrites its elements in place.
            PostScriptValue proc = p.Peek();
            if (proc is PsArray feld) p.Binde(feld, 0);
        });
        D("null", p => p.Push(PsNull.Instance));

        // Typen und Umwandlungen
        D("type", p => p.Push(new PsName(TypName(p.Pop()), true)));
        // For an array or a name, "with" builds a copy that shares the element storage and changes
        // only the flag. A string is parsed into a procedure. A filter file is recorded by
        // identity, because the value type has no flag of its own.
        D("cvx", p =>
        {
            PostScriptValue wert = p.Pop();
            p.Push(wert switch
            {
                PsArray a => a with { Executable = true },
                PsName n => n with { Executable = true },
                PsString s => p.AlsProzedur(s),
                PsFilterFile f => p.MarkiereAusfuehrbar(f),
                _ => wert
            });
        });
        D("cvlit", p =>
        {
            PostScriptValue wert = p.Pop();
            p.Push(wert switch
            {
                PsArray a => a with { Executable = false },
                PsName n => n with { Executable = false },
                _ => wert
            });
        });
        D("xcheck", p => p.Push(p.Pop() switch
        {
            PsArray a => a.Executable,
            PsName n => n.Executable,
            PsOperator => true,
            _ => false
        }));
        // Access is never restricted: rcheck and wcheck always answer true, and the access
        // operators below leave their operand where it is.
        D("rcheck", p => { p.Pop(); p.Push(true); });
        D("wcheck", p => { p.Pop(); p.Push(true); });
        foreach (string name in new[] { "readonly", "executeonly", "noaccess" })
        {
            D(name, _ => { });
        }
        D("cvn", p =>
        {
            PsString s = p.PopString();
            p.Push(new PsName(Encoding.Latin1.GetString(s.Value), false));
        });
        D("cvs", p =>
        {
            PsString ziel = p.PopString();
            // Writes the text form into the start of the target, and pushes a copy of the written
            // part; a text longer than the target raises rangecheck.
            byte[] text = Encoding.Latin1.GetBytes(AlsText(p.Pop()));
            if (text.Length > ziel.Value.Length) throw new PsFehler("rangecheck", "cvs");
            text.CopyTo(ziel.Value, 0);
            p.Push(new PsString(ziel.Value[..text.Length]));
        });
        D("cvrs", p =>
        {
            PsString ziel = p.PopString();
            int basis = p.PopInt();
            double zahl = p.PopNum();
            // Base 10 reuses AlsText on a real, so 5 10 (xxx) cvrs gives "5.0". Other bases
            // truncate to a whole number and use ZahlZurBasis.
            string text = basis == 10
                ? AlsText(new PsReal(zahl))
                : ZahlZurBasis((long)zahl, basis);
            byte[] bytes = Encoding.Latin1.GetBytes(text);
            if (bytes.Length > ziel.Value.Length) throw new PsFehler("rangecheck", "cvrs");
            bytes.CopyTo(ziel.Value, 0);
            p.Push(new PsString(ziel.Value[..bytes.Length]));
        });

        // Felder
        D("array", p =>
        {
            int n = p.PopInt();
            if (n < 0) throw new PsFehler("rangecheck", "array");
            var items = new PostScriptValue[n];
            // A new array starts out filled with null.
            Array.Fill(items, PsNull.Instance);
            p.Push(new PsArray(items, false));
        });
        D("[", p => p.Push(PsMark.Instance));
        D("]", p =>
        {
            int n = p.ZaehleBisMarke();
            // The collected elements are copied out before they are removed together with the
            // mark.
            PostScriptValue[] items = p._ops.GetRange(p._ops.Count - n, n).ToArray();
            p._ops.RemoveRange(p._ops.Count - n - 1, n + 1);
            p.Push(new PsArray(items, false));
        });
        D("length", p => p.PushInt(p.Pop() switch
        {
            PsArray a => a.Items.Count,
            PsString s => s.Value.Length,
            PsDict d => d.Entries.Count,
            PsName n => n.Value.Length,
            _ => throw new PsFehler("typecheck", "length")
        }));
        D("get", p =>
        {
            PostScriptValue schluessel = p.Pop();
            PostScriptValue behaelter = p.Pop();
            switch (behaelter)
            {
                case PsArray a:
                {
                    // The index is cast from the number by truncation, and anything outside the
                    // array raises rangecheck.
                    int i = (int)(schluessel.AsNumber ?? throw new PsFehler("typecheck", "get"));
                    if (i < 0 || i >= a.Items.Count) throw new PsFehler("rangecheck", "get");
                    p.Push(a.Items[i]);
                    break;
                }
                case PsString s:
                {
                    int i = (int)(schluessel.AsNumber ?? throw new PsFehler("typecheck", "get"));
                    if (i < 0 || i >= s.Value.Length) throw new PsFehler("rangecheck", "get");
                    // An element of a string is pushed as its byte value, 0 to 255.
                    p.PushInt(s.Value[i]);
                    break;
                }
                case PsDict d:
                    // Dictionary lookups use Schluessel, so /a and (a) find the same entry; a
                    // missing key raises undefined with the key's text.
                    p.Push(Hole(d, Schluessel(schluessel)) ?? throw new PsFehler("undefined", AlsText(schluessel)));
                    break;
                default:
                    throw new PsFehler("typecheck", "get");
            }
        });
        D("put", p =>
        {
            PostScriptValue wert = p.Pop();
            PostScriptValue schluessel = p.Pop();
            PostScriptValue behaelter = p.Pop();
            switch (behaelter)
            {
                case PsArray a:
                {
                    int i = (int)(schluessel.AsNumber ?? throw new PsFehler("typecheck", "put"));
                    IList<PostScriptValue> z = Schreibbar(a);
                    if (i < 0 || i >= z.Count) throw new PsFehler("rangecheck", "put");
                    // Elements and bytes are written through SetzeFeld and MerkeBytes so that
                    // restore can undo them.
                    p.SetzeFeld(z, i, wert);
                    break;
                }
                case PsString s:
                {
                    int i = (int)(schluessel.AsNumber ?? throw new PsFehler("typecheck", "put"));
                    if (i < 0 || i >= s.Value.Length) throw new PsFehler("rangecheck", "put");
                    p.MerkeBytes(s.Value, i, 1);
                    s.Value[i] = (byte)(wert.AsNumber ?? throw new PsFehler("typecheck", "put"));
                    break;
                }
                case PsDict d:
                    p.Setze(d, Schluessel(schluessel), wert);
                    break;
                default:
                    throw new PsFehler("typecheck", "put");
            }
        });
        D("getinterval", p =>
        {
            int anzahl = p.PopInt();
            int start = p.PopInt();
            PostScriptValue behaelter = p.Pop();
            switch (behaelter)
            {
                case PsArray a:
                    if (start < 0 || anzahl < 0 || start + anzahl > a.Items.Count) throw new PsFehler("rangecheck", "getinterval");
                    // An array interval is a view on the same storage, so later puts into it
                    // change the original; a string interval is a copy.
                    p.Push(new PsArray(Teilfeld(a, start, anzahl), a.Executable));
                    break;
                case PsString s:
                    if (start < 0 || anzahl < 0 || start + anzahl > s.Value.Length) throw new PsFehler("rangecheck", "getinterval");
                    p.Push(new PsString(s.Value[start..(start + anzahl)]));
                    break;
                default:
                    throw new PsFehler("typecheck", "getinterval");
            }
        });
        D("putinterval", p =>
        {
            PostScriptValue quelle = p.Pop();
            int start = p.PopInt();
            PostScriptValue ziel = p.Pop();
            switch (ziel, quelle)
            {
                case (PsArray z, PsArray q):
                {
                    IList<PostScriptValue> liste = Schreibbar(z);
                    if (start < 0 || start + q.Items.Count > liste.Count) throw new PsFehler("rangecheck", "putinterval");
                    for (int i = 0; i < q.Items.Count; i++) p.SetzeFeld(liste, start + i, q.Items[i]);
                    break;
                }
                case (PsString z, PsString q):
                    if (start < 0 || start + q.Value.Length > z.Value.Length) throw new PsFehler("rangecheck", "putinterval");
                    p.MerkeBytes(z.Value, start, q.Value.Length);
                    q.Value.CopyTo(z.Value, start);
                    break;
                default:
                    throw new PsFehler("typecheck", "putinterval");
            }
        });
        D("aload", p =>
        {
            PsArray a = p.PopArray();
            // Pushes each element followed by the array itself.
            p._ops.AddRange(a.Items);
            p.Push(a);
        });
        D("astore", p =>
        {
            PsArray a = p.PopArray();
            IList<PostScriptValue> z = Schreibbar(a);
            if (p._ops.Count < z.Count) throw new PsFehler("stackunderflow", "astore");
            // Fills from the end: the last element takes the top operand, so "1 2 3 3 array
            // astore" gives [1 2 3].
            for (int i = z.Count - 1; i >= 0; i--) p.SetzeFeld(z, i, p.Pop());
            p.Push(a);
        });
        D("packedarray", p =>
        {
            int n = p.PopInt();
            if (n < 0 || n > p._ops.Count) throw new PsFehler("rangecheck", "packedarray");
            PostScriptValue[] items = p._ops.GetRange(p._ops.Count - n, n).ToArray();
            p._ops.RemoveRange(p._ops.Count - n, n);
            // Builds an ordinary literal array, which stays writable.
            p.Push(new PsArray(items, false));
        });
        D("setpacking", p => p.Pop());
        D("currentpacking", p => p.Push(false));

        // Woerterbuecher
        D("dict", p => { p.PopInt(); p.Push(NeuesDict()); });
        D("<<", p => p.Push(PsMark.Instance));
        D(">>", p =>
        {
            int n = p.ZaehleBisMarke();
            // An odd number of operands above the mark cannot form key and value pairs.
            if (n % 2 != 0) throw new PsFehler("rangecheck", ">>");
            PsDict dict = NeuesDict();
            int basis = p._ops.Count - n;
            // Keys sit at even offsets above the mark, with each value after its key. For a
            // repeated key the last value wins.
            for (int i = basis; i < p._ops.Count; i += 2) dict.Entries[Schluessel(p._ops[i])] = p._ops[i + 1];
            p._ops.RemoveRange(basis - 1, n + 1);
            p.Push(dict);
        });
        // Reports the current size plus a margin, so it always exceeds length.
        D("maxlength", p => p.PushInt(p.PopDict().Entries.Count + 100));
        D("begin", p => p._dicts.Add(p.PopDict()));
        D("end", p =>
        {
            // userdict and systemdict stay on the stack.
            if (p._dicts.Count <= 2) throw new PsFehler("dictstackunderflow", "end");
            p._dicts.RemoveAt(p._dicts.Count - 1);
        });
        D("def", p =>
        {
            PostScriptValue wert = p.Pop();
            string schluessel = Schluessel(p.Pop());
            p.Setze(p._dicts[^1], schluessel, wert);
        });
        D("load", p =>
        {
            PostScriptValue schluessel = p.Pop();
            p.Push(p.Suche(Schluessel(schluessel)) ?? throw new PsFehler("undefined", AlsText(schluessel)));
        });
        D("store", p =>
        {
            PostScriptValue wert = p.Pop();
            string schluessel = Schluessel(p.Pop());
            // Replaces the value in the topmost dictionary that already has the key; otherwise it
            // defines the key in the current dictionary.
            for (int i = p._dicts.Count - 1; i >= 0; i--)
            {
                if (p._dicts[i].Entries.ContainsKey(schluessel))
                {
                    p.Setze(p._dicts[i], schluessel, wert);
                    return;
                }
            }
            p.Setze(p._dicts[^1], schluessel, wert);
        });
        D("known", p =>
        {
            string schluessel = Schluessel(p.Pop());
            // The key is popped first, then the dictionary below it.
            p.Push(p.PopDict().Entries.ContainsKey(schluessel));
        });
        D("undef", p =>
        {
            string schluessel = Schluessel(p.Pop());
            p.Entferne(p.PopDict(), schluessel);
        });
        D("where", p =>
        {
            string schluessel = Schluessel(p.Pop());
            for (int i = p._dicts.Count - 1; i >= 0; i--)
            {
                if (p._dicts[i].Entries.ContainsKey(schluessel))
                {
                    p.Push(p._dicts[i]);
                    p.Push(true);
                    return;
                }
            }
            p.Push(false);
        });
        D("currentdict", p => p.Push(p._dicts[^1]));
        D("countdictstack", p => p.PushInt(p._dicts.Count));
        // Keeps only systemdict and userdict.
        D("cleardictstack", p => p._dicts.RemoveRange(2, p._dicts.Count - 2));
        D("dictstack", p =>
        {
            PsArray ziel = p.PopArray();
            IList<PostScriptValue> z = Schreibbar(ziel);
            // Fills as many slots as both the target and the stack allow, and pushes a view of the
            // filled prefix.
            for (int i = 0; i < p._dicts.Count && i < z.Count; i++) z[i] = p._dicts[i];
            p.Push(new PsArray(Teilfeld(ziel, 0, Math.Min(z.Count, p._dicts.Count)), false));
        });

        // Zeichenketten
        D("string", p =>
        {
            int n = p.PopInt();
            if (n < 0) throw new PsFehler("rangecheck", "string");
            // A new string starts out filled with zero bytes.
            p.Push(new PsString(new byte[n]));
        });
        D("search", p =>
        {
            byte[] suche = p.PopString().Value;
            byte[] text = p.PopString().Value;
            // Finds the first occurrence. post, match and pre are pushed in that order, so pre
            // lies just under true; (abcabc) (c) search leaves (abc) (c) (ab) true.
            int i = text.AsSpan().IndexOf(suche);
            if (i < 0)
            {
                p.Push(new PsString(text));
                p.Push(false);
                return;
            }
            p.Push(new PsString(text[(i + suche.Length)..]));
            p.Push(new PsString(text[i..(i + suche.Length)]));
            p.Push(new PsString(text[..i]));
            p.Push(true);
        });
        D("anchorsearch", p =>
        {
            byte[] suche = p.PopString().Value;
            byte[] text = p.PopString().Value;
            if (text.AsSpan().StartsWith(suche))
            {
                p.Push(new PsString(text[suche.Length..]));
                p.Push(new PsString(text[..suche.Length]));
                p.Push(true);
            }
            else
            {
                p.Push(new PsString(text));
                p.Push(false);
            }
        });
        D("token", p =>
        {
            PostScriptValue quelle = p.Pop();
            // A string is read through a temporary source. currentfile reads from the running
            // source, which advances its position so the main loop skips the token.
            Quelle q = quelle switch
            {
                PsString s => new Quelle(Encoding.Latin1.GetString(s.Value)),
                PsFile => p.AktuelleQuelle(),
                _ => throw new PsFehler("typecheck", "token")
            };
            PostScriptValue? wert = p.LiesObjekt(q);
            if (wert is null)
            {
                p.Push(false);
                return;
            }
            // Only the string form pushes the rest of the text; the file form has none. An empty
            // or blank input pushes only false.
            if (quelle is PsString) p.Push(new PsString(Encoding.Latin1.GetBytes(q.Text[q.Pos..])));
            p.Push(wert);
            p.Push(true);
        });

        // VM: save merkt Grafikzustand und Protokollstand; restore nimmt die Aenderungen seither zurueck
        D("save", p =>
        {
            // Pushes a copy of the graphics state. The returned dictionary records the graphics
            // stack depth, the length of the undo log and the save level, which restore reads
            // back.
            p._gsStapel.Add(p._gs.Kopie(true));
            PsDict save = NeuesDict();
            save.Entries[".gstiefe"] = new PsInt(p._gsStapel.Count);
            save.Entries[".protokoll"] = new PsInt(p._protokoll.Count);
            save.Entries[".ebene"] = new PsInt(p._saves);
            p._saves++;
            p.Push(save);
        });
        D("restore", p =>
        {
            PsDict save = p.PopDict();
            // A missing entry gives values that fail the check below, so a dictionary that did not
            // come from save raises invalidrestore.
            int tiefe = (int)Zahl(Hole(save, ".gstiefe"), 0);
            int stand = (int)Zahl(Hole(save, ".protokoll"), -1);
            if (tiefe <= 0 || tiefe > p._gsStapel.Count || stand < 0 || stand > p._protokoll.Count)
            {
                throw new PsFehler("invalidrestore", "restore");
            }
            // Undo steps run from newest to oldest, so a key written twice returns to the value it
            // had at save time. Steps of inner saves taken later are undone as well.
            for (int i = p._protokoll.Count - 1; i >= stand; i--) p._protokoll[i]();
            p._protokoll.RemoveRange(stand, p._protokoll.Count - stand);
            p._saves = (int)Zahl(Hole(save, ".ebene"), 0);
            // Reinstates the graphics state copied at save time, then drops it and every copy
            // pushed after it.
            p._gs = p._gsStapel[tiefe - 1];
            p._gsStapel.RemoveRange(tiefe - 1, p._gsStapel.Count - tiefe + 1);
        });
        D("vmstatus", p => { p.PushInt(0); p.PushInt(0); p.PushInt(10_000_000); });
        D("setglobal", p => p.Pop());
        D("currentglobal", p => p.Push(false));
        D("gcheck", p => { p.Pop(); p.Push(false); });
        D("setuserparams", p => p.Pop());
        D("setsystemparams", p => p.Pop());
        D("languagelevel", p => p.PushInt(3));
        D("product", p => p.Push(new PsString(Encoding.Latin1.GetBytes("Wellavik PDFTools"))));
        D("version", p => p.Push(new PsString(Encoding.Latin1.GetBytes("3010"))));
        D("revision", p => p.PushInt(1));
        // The tick count is masked to a non-negative value so it stays a valid integer.
        D("usertime", p => p.PushInt(Environment.TickCount & int.MaxValue));
        D("realtime", p => p.PushInt(Environment.TickCount & int.MaxValue));

        // Geraeteparameter (Raster, Transfer, Farbaufbereitung) wirken auf das Seitenmodell nicht
        foreach ((string name, int anzahl) in new[]
        {
            ("sethalftone", 1), ("setscreen", 3), ("setcolorscreen", 12), ("settransfer", 1), ("setcolortransfer", 4),
            ("setblackgeneration", 1), ("setundercolorremoval", 1), ("setcolorrendering", 1), ("setdevparams", 2),
            ("setucacheparams", 1), ("setvmthreshold", 1), ("setdistillerparams", 1), ("setobjectformat", 1)
        })
        {
            // Each setter pops exactly as many operands as listed beside it; the loop variable is
            // captured afresh for each name.
            D(name, p => { for (int i = 0; i < anzahl; i++) p.Pop(); });
        }
        foreach (string name in new[] { "currenttransfer", "currentblackgeneration", "currentundercolorremoval" })
        {
            D(name, p => p.Push(new PsArray([], true)));
        }
        D("currentcolortransfer", p => { for (int i = 0; i < 4; i++) p.Push(new PsArray([], true)); });
        D("currentcolorscreen", p =>
        {
            // Pushes the same fixed screen values four times, one set for each colour component.
            for (int i = 0; i < 4; i++) { p.Push(60.0); p.Push(0.0); p.Push(new PsArray([new PsName("pop", true), new PsReal(0)], true)); }
        });
        D("currentsmoothness", p => p.Push(0.02));
        D("currentscreen", p => { p.Push(60.0); p.Push(0.0); p.Push(new PsArray([new PsName("pop", true), new PsReal(0)], true)); });
        D("currenthalftone", p => p.Push(NeuesDict()));
        D("currentcolorrendering", p => p.Push(NeuesDict()));
        D("internaldict", p => { p.PopInt(); p.Push(p._internalDict); });
        D("startjob", p => { p.Pop(); p.Pop(); p.Push(true); });

        // Ausgabe auf die Standardausgabe: ohne Geraet verworfen
        foreach (string name in new[] { "print", "=", "==", "=print", "==print" })
        {
            // Output operators consume their operand and print nothing.
            D(name, p => p.Pop());
        }
        D("pstack", _ => { });
        D("stack", _ => { });
        D("flush", _ => { });

        // Dateien
        D("currentfile", p => p.Push(PsFile.Instance));
        D("closefile", p =>
        {
            PostScriptValue datei = p.Pop();
            // Only the current file can be closed; the FuehreAus loop over it then stops.
            if (datei is PsFile) p.SchliesseAktuelleQuelle();
        });
        D("flushfile", p =>
        {
            PostScriptValue datei = p.Pop();
            // Reading the rest of a filter file discards its remaining data.
            if (datei is PsFilterFile f) p.RestVon(f);
        });
        D("read", p =>
        {
            PostScriptValue datei = p.Pop();
            // A negative result means end of data and yields false.
            int b = p.LiesByte(datei);
            if (b < 0)
            {
                p.Push(false);
                return;
            }
            p.PushInt(b);
            p.Push(true);
        });
        D("readstring", p =>
        {
            PsString ziel = p.PopString();
            PostScriptValue datei = p.Pop();
            int n = 0;
            while (n < ziel.Value.Length)
            {
                int b = p.LiesByte(datei);
                if (b < 0) break;
                // Stops when the string is full or the data ends; the flag is true only when every
                // byte was filled.
                ziel.Value[n++] = (byte)b;
            }
            p.Push(new PsString(n == ziel.Value.Length ? ziel.Value : ziel.Value[..n]));
            p.Push(n == ziel.Value.Length);
        });
        D("readhexstring", p =>
        {
            PsString ziel = p.PopString();
            PostScriptValue datei = p.Pop();
            int n = 0, hoch = -1;
            while (n < ziel.Value.Length)
            {
                int b = p.LiesByte(datei);
                if (b < 0) break;
                int wert = HexWert(b);
                // Bytes that are not hex digits, such as spaces and newlines, are skipped. Digits
                // pair up high then low, so "4a" gives 0x4A, and an odd last digit is dropped.
                if (wert < 0) continue;
                if (hoch < 0) hoch = wert;
                else
                {
                    ziel.Value[n++] = (byte)((hoch << 4) | wert);
                    hoch = -1;
                }
            }
            p.Push(new PsString(n == ziel.Value.Length ? ziel.Value : ziel.Value[..n]));
            p.Push(n == ziel.Value.Length);
        });
        D("readline", p =>
        {
            PsString ziel = p.PopString();
            PostScriptValue datei = p.Pop();
            int n = 0;
            bool gefunden = false;
            while (true)
            {
                int b = p.LiesByte(datei);
                if (b < 0) break;
                // The line ends at LF, CR or CR LF; a CR followed by LF consumes both, and the
                // terminator is not stored.
                if (b == '\n') { gefunden = true; break; }
                if (b == '\r')
                {
                    gefunden = true;
                    if (p.SpaeheByte(datei) == '\n') p.LiesByte(datei);
                    break;
                }
                // A line longer than the string raises rangecheck.
                if (n >= ziel.Value.Length) throw new PsFehler("rangecheck", "readline");
                ziel.Value[n++] = (byte)b;
            }
            p.Push(new PsString(ziel.Value[..n]));
            p.Push(gefunden);
        });
        D("bytesavailable", p =>
        {
            PostScriptValue datei = p.Pop();
            // Reports the bytes left in a filter or in the current source, and -1 for anything
            // else.
            p.PushInt(datei switch
            {
                PsFilterFile f => p.Daten(f).Length - p.Zustand(f).Pos,
                PsFile => p.AktuelleQuelle().Text.Length - p.AktuelleQuelle().Pos,
                _ => -1
            });
        });
        D("run", p =>
        {
            PostScriptValue datei = p.Pop();
            if (datei is not PsFilterFile f) throw new PsFehler("invalidfileaccess", "run");
            // Runs the rest of a filter's data as a nested source.
            p.FuehreAus(new Quelle(Encoding.Latin1.GetString(p.RestVon(f))));
        });
        D("file", p =>
        {
            // The access mode string is discarded. Only %stdin is accepted, and it stands for the
            // current source.
            p.Pop();
            string name = Encoding.Latin1.GetString(p.PopString().Value);
            if (name is "%stdin") p.Push(PsFile.Instance);
            else throw new PsFehler("invalidfileaccess", "file");
        });
        D("eexec", p => p.Eexec(p.Pop()));
        D("filter", p => p.Filter());

        // Ressourcen
        D("findresource", p =>
        {
            string kategorie = Schluessel(p.Pop());
            string name = Schluessel(p.Pop());
            // Fonts are looked up through FindeSchrift, ahead of any resources that were defined.
            if (kategorie == "Font")
            {
                p.Push(p.FindeSchrift(name));
                return;
            }
            if (p._ressourcen.TryGetValue(kategorie, out PsDict? dict) && dict.Entries.TryGetValue(name, out PostScriptValue? wert))
            {
                p.Push(wert);
                return;
            }
            // Built-in encodings and identity CMaps act only as fallbacks behind defined
            // resources; an identity CMap is a dictionary holding only its name.
            if (kategorie == "Encoding" && name is "StandardEncoding" or "ISOLatin1Encoding")
            {
                p.Push(p._systemDict.Entries[name]);
                return;
            }
            if (kategorie == "CMap" && name is "Identity-H" or "Identity-V")
            {
                PsDict cmap = NeuesDict();
                cmap.Entries["CMapName"] = new PsName(name, false);
                p.Push(cmap);
                return;
            }
            throw new PsFehler("undefinedresource", name);
        });
        D("defineresource", p =>
        {
            string kategorie = Schluessel(p.Pop());
            PostScriptValue wert = p.Pop();
            string name = Schluessel(p.Pop());
            if (kategorie is "Font" or "CIDFont" && wert is PsDict schrift)
            {
                // Fonts and CIDFonts are passed through DefiniereSchrift, and its result is both
                // stored and pushed.
                wert = p.DefiniereSchrift(name, schrift);
            }
            if (!p._ressourcen.TryGetValue(kategorie, out PsDict? dict))
            {
                dict = NeuesDict();
                p._ressourcen[kategorie] = dict;
            }
            // Set through Setze, so a definition made after save is undone by restore.
            p.Setze(dict, name, wert);
            p.Push(wert);
        });
        D("undefineresource", p =>
        {
            string kategorie = Schluessel(p.Pop());
            string name = Schluessel(p.Pop());
            // Removed directly, without an undo step.
            if (p._ressourcen.TryGetValue(kategorie, out PsDict? dict)) dict.Entries.Remove(name);
        });
        D("resourcestatus", p =>
        {
            string kategorie = Schluessel(p.Pop());
            string name = Schluessel(p.Pop());
            bool da = p._ressourcen.TryGetValue(kategorie, out PsDict? dict) && dict.Entries.ContainsKey(name)
                || kategorie == "Font" && p._fontDir.Entries.ContainsKey(name);
            // A found resource pushes a status of 1 and a size of 0 before true; a missing one
            // pushes only false.
            if (da)
            {
                p.PushInt(1);
                p.PushInt(0);
            }
            p.Push(da);
        });
    }

    private void Rechne(Func<long, long, long> ganz, Func<double, double, double> reell)
    {
        PostScriptValue b = Pop(), a = Pop();
        if (a is PsInt x && b is PsInt y)
        {
            // Both integer operands fit in 32 bits, so the long result never overflows, and
            // PushInt turns out-of-range results into reals.
            PushInt(ganz(x.Value, y.Value));
            return;
        }
        double da = a.AsNumber ?? throw new PsFehler("typecheck", "arith");
        double db = b.AsNumber ?? throw new PsFehler("typecheck", "arith");
        Push(reell(da, db));
    }

    private void Einstellig(Func<long, long> ganz, Func<double, double> reell)
    {
        PostScriptValue a = Pop();
        if (a is PsInt x)
        {
            // neg of the smallest int yields a value just past 32 bits, which PushInt then pushes
            // as a real.
            PushInt(ganz(x.Value));
            return;
        }
        Push(reell(a.AsNumber ?? throw new PsFehler("typecheck", "arith")));
    }

    private void Vergleiche(Func<int, bool> test)
    {
        PostScriptValue b = Pop(), a = Pop();
        if (a is PsString sa && b is PsString sb)
        {
            // Strings are compared as bytes: (abc) (abd) lt is true.
            Push(test(sa.Value.AsSpan().SequenceCompareTo(sb.Value)));
            return;
        }
        double da = a.AsNumber ?? throw new PsFehler("typecheck", "compare");
        double db = b.AsNumber ?? throw new PsFehler("typecheck", "compare");
        Push(test(da.CompareTo(db)));
    }

    private void Logik(Func<long, long, long> ganz, Func<bool, bool, bool> wahr)
    {
        PostScriptValue b = Pop(), a = Pop();
        if (a is PsBool x && b is PsBool y) Push(wahr(x.Value, y.Value));
        else if (a is PsInt i && b is PsInt j) PushInt(ganz(i.Value, j.Value));
        else throw new PsFehler("typecheck", "logic");
    }

    private static bool Gleich(PostScriptValue a, PostScriptValue b)
    {
        // Numbers compare by value, so 1 and 1.0 are equal. Names and strings compare by text, so
        // /abc (abc) eq is true.
        if (a.AsNumber is double x && b.AsNumber is double y) return x == y;
        if ((a is PsName or PsString) && (b is PsName or PsString)) return Schluessel(a) == Schluessel(b);
        if (a is PsBool ba && b is PsBool bb) return ba.Value == bb.Value;
        if (a is PsArray aa && b is PsArray ab)
        {
            // Arrays are equal only when they share storage and cover the same window of it.
            return ReferenceEquals(aa.Items, ab.Items)
                || aa.Items is ArraySegment<PostScriptValue> sa && ab.Items is ArraySegment<PostScriptValue> sb
                    && sa.Array == sb.Array && sa.Offset == sb.Offset && sa.Count == sb.Count;
        }
        if (a is PsNull && b is PsNull || a is PsMark && b is PsMark) return true;
        // Operators compare by name; every other value compares by identity.
        return ReferenceEquals(a, b) || a is PsOperator oa && b is PsOperator ob && oa.Name == ob.Name;
    }

    /// <summary>
    /// Unmatched kinds are reported as dicttype.
    /// </summary>
    private static string TypName(PostScriptValue wert) => wert switch
    {
        PsInt => "integertype",
        PsReal => "realtype",
        PsBool => "booleantype",
        PsName => "nametype",
        PsString => "stringtype",
        PsArray => "arraytype",
        PsDict => "dicttype",
        PsMark or PsDictMark => "marktype",
        PsNull => "nulltype",
        PsOperator => "operatortype",
        PsFont => "fonttype",
        PsFile or PsFilterFile => "filetype",
        _ => "dicttype"
    };

    private static string AlsText(PostScriptValue wert) => wert switch
    {
        PsInt i => i.Value.ToString(CultureInfo.InvariantCulture),
        PsReal r => r.Value == Math.Floor(r.Value) && Math.Abs(r.Value) < 1e15
            ? r.Value.ToString("0.0", CultureInfo.InvariantCulture)
            : r.Value.ToString("G6", CultureInfo.InvariantCulture),
        PsBool b => b.Value ? "true" : "false",
        PsName n => n.Value,
        PsString s => Encoding.Latin1.GetString(s.Value),
        PsOperator o => o.Name,
        _ => "--nostringval--"
    };

    private static string ZahlZurBasis(long zahl, int basis)
    {
        if (basis is < 2 or > 36) throw new PsFehler("rangecheck", "cvrs");
        // Uses the low 32 bits as unsigned: -1 in base 16 gives "FFFFFFFF", and 255 gives "FF".
        // Digits above 9 are uppercase letters.
        ulong rest = (uint)zahl;
        if (rest == 0) return "0";
        var text = new StringBuilder();
        while (rest > 0)
        {
            int ziffer = (int)(rest % (ulong)basis);
            text.Insert(0, (char)(ziffer < 10 ? '0' + ziffer : 'A' + ziffer - 10));
            rest /= (ulong)basis;
        }
        return text.ToString();
    }

    private double ZahlAusText(PsString text)
    {
        // Surrounding whitespace is trimmed and the scanner's number syntax applies. A failure
        // reports as cvr, and RufeOperator renames it to the operator that called it.
        string wort = Encoding.Latin1.GetString(text.Value).Trim();
        if (PostScriptScanner.TryParseNumber(wort, out PostScriptToken token))
        {
            return token.Kind == PostScriptTokenKind.Integer ? token.IntegerValue : token.RealValue;
        }
        throw new PsFehler("typecheck", "cvr");
    }

    /// <summary>
    /// Hands back the backing array itself when the list is a plain array or a segment starting at
    /// 0; otherwise the elements are copied.
    /// </summary>
    private static PostScriptValue[] ToArray(IList<PostScriptValue> liste) =>
        liste is ArraySegment<PostScriptValue> seg && seg.Offset == 0 && seg.Array is not null ? seg.Array
        : liste is PostScriptValue[] feld ? feld : liste.ToArray();

    private static IReadOnlyList<PostScriptValue> Teilfeld(PsArray feld, int start, int anzahl)
    {
        // Arrays and segments yield views on shared storage, and any other list is copied.
        if (feld.Items is PostScriptValue[] roh) return new ArraySegment<PostScriptValue>(roh, start, anzahl);
        if (feld.Items is ArraySegment<PostScriptValue> seg) return seg.Slice(start, anzahl);
        return feld.Items.Skip(start).Take(anzahl).ToArray();
    }

    private void FuerAlle()
    {
        PsArray proc = PopProc();
        PostScriptValue behaelter = Pop();
        try
        {
            switch (behaelter)
            {
                case PsArray a:
                    // Arrays are walked by index with the count read on every pass; strings and
                    // dictionaries are walked over a snapshot, so the body may change them without
                    // disturbing the iteration.
                    for (int i = 0; i < a.Items.Count; i++)
                    {
                        Push(a.Items[i]);
                        FuehreProzedurAus(proc);
                    }
                    break;
                case PsString s:
                    foreach (byte b in s.Value.ToArray())
                    {
                        PushInt(b);
                        FuehreProzedurAus(proc);
                    }
                    break;
                case PsDict d:
                    foreach (KeyValuePair<string, PostScriptValue> paar in d.Entries.ToArray())
                    {
                        // Keys go back through AusSchluessel, so integer keys come out as integers
                        // and name or string keys as literal names.
                        Push(AusSchluessel(paar.Key));
                        Push(paar.Value);
                        FuehreProzedurAus(proc);
                    }
                    break;
                default:
                    throw new PsFehler("typecheck", "forall");
            }
        }
        catch (ExitSignal)
        {
        }
    }

    private void Binde(PsArray proc, int tiefe)
    {
        // Stops below depth 64. An element list that cannot be written is skipped silently.
        if (tiefe > 64 || proc.Items is not IList<PostScriptValue> items) return;
        for (int i = 0; i < items.Count; i++)
        {
            switch (items[i])
            {
                // Only names that currently resolve to operators are replaced; names bound to
                // procedures stay names and are looked up at run time.
                case PsName { Executable: true } name when Suche(name.Value) is PsOperator op:
                    items[i] = op;
                    break;
                case PsArray { Executable: true } innen:
                    Binde(innen, tiefe + 1);
                    break;
            }
        }
    }

    private PsArray AlsProzedur(PsString text)
    {
        // Reads every object from the string at once; any //name inside it is resolved during this
        // call.
        var quelle = new Quelle(Encoding.Latin1.GetString(text.Value));
        var teile = new List<PostScriptValue>();
        while (LiesObjekt(quelle) is { } wert) teile.Add(wert);
        return new PsArray(teile.ToArray(), true);
    }

    private PostScriptValue MarkiereAusfuehrbar(PsFilterFile datei)
    {
        // The set compares by reference, so only this exact filter object counts as executable.
        _ausfuehrbar.Add(datei);
        return datei;
    }
}
