/*
 * Runs a parsed BibTeX style program (.bst) over a list of bibliography entries and collects the
 * text it writes. Run creates a fresh Machine, which gives every global variable and each entry's
 * own variables a starting value, then works through the program's commands in order. EXECUTE
 * calls a function with no active entry, ITERATE and REVERSE call it once per entry in the current
 * order, and SORT reorders the entries by their sort.key$ values. Function bodies run op by op on
 * a shared value stack; Invoke handles the built-in names and otherwise falls back to fields,
 * variables and user functions. A step budget, a call depth limit and a shared abort flag stop
 * runaway programs, and the result reports the output, the warnings, the unsupported messages and
 * whether the run finished.
 */
using System.Globalization;
using System.Text;

namespace Wellavik.PDFTools.Latex;

/// <summary>
/// Führt ein geparstes Formatierungsprogramm aus. Die Maschine ist ein Stapel­verarbeiter:
/// Werte werden auf einen Stapel gelegt, eingebaute Funktionen nehmen sie wieder herunter.
/// </summary>
public static class BstInterpreter
{
    /// <summary>Obergrenze für die ausgeführten Bausteine — gegen Endlosschleifen wie <c>{} {} while$</c>.</summary>
    public const int MaxSteps = 20_000_000;

    /// <summary>Obergrenze für die Verschachtelungstiefe der Funktionsaufrufe.</summary>
    public const int MaxCallDepth = 200;

    /// <summary>Wert, den <c>entry.max$</c> liefert.</summary>
    public const int EntryMax = 250;

    /// <summary>Wert, den <c>global.max$</c> liefert.</summary>
    public const int GlobalMax = 1000;

    /// <summary>
    /// Führt <paramref name="program"/> über die Eintragsliste aus.
    /// <paramref name="entries"/> muss in Datei- und Lesereihenfolge stehen; die Funktion sortiert
    /// bei Bedarf ihre eigene Arbeitsfolge, die Eingabe bleibt unverändert.
    /// </summary>
    public static BstRunResult Run(BstProgram program, IReadOnlyList<BibTexEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(entries);
        // Each call builds a new Machine, so the stack, the output and all variables start empty
        // on every run.
        var machine = new Machine(program, entries);
        return machine.Run();
    }

    /// <summary>
    /// Holds all mutable state of one run. The entry list is kept by reference, and per-entry data
    /// is indexed by an entry's position in that list.
    /// </summary>
    private sealed class Machine
    {
        private readonly BstProgram _program;
        private readonly IReadOnlyList<BibTexEntry> _entries;
        /// <summary>
        /// Operand stack; the last element is the top.
        /// </summary>
        private readonly List<BstValue> _stack = new();
        /// <summary>
        /// Receives only what write$ and newline$ produce; it becomes the run's output text.
        /// </summary>
        private readonly StringBuilder _out = new();
        /// <summary>
        /// Warnings never stop the run; they only report odd input or values of the wrong kind.
        /// </summary>
        private readonly List<string> _warnings = new();
        /// <summary>
        /// Holds the reasons for aborting and any unknown command kinds.
        /// </summary>
        private readonly List<string> _unsupported = new();
        /// <summary>
        /// Variable names are matched case-insensitively, both here and in the per-entry
        /// dictionaries.
        /// </summary>
        private readonly Dictionary<string, int> _globalInts = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _globalStrings = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One dictionary per entry, at the same index as the entry in _entries, not at its
        /// position in _order.
        /// </summary>
        private readonly List<Dictionary<string, int>> _entryInts = new();
        private readonly List<Dictionary<string, string>> _entryStrings = new();
        /// <summary>
        /// Entry indices in processing order; SORT replaces the whole list.
        /// </summary>
        private List<int> _order;
        /// <summary>
        /// -1 means no entry is active, as during EXECUTE. In that state cite$ and type$ give empty
        /// strings and entry variables are not looked up.
        /// </summary>
        private int _current = -1;
        /// <summary>
        /// Counts across the whole run, so MaxSteps is a single budget for all commands together.
        /// </summary>
        private long _steps;
        private int _depth;
        /// <summary>
        /// Once set, every loop and Execute stops at its next check, and no further command runs.
        /// </summary>
        private bool _aborted;

        public Machine(BstProgram program, IReadOnlyList<BibTexEntry> entries)
        {
            _program = program;
            _entries = entries;
            _order = new List<int>();
        }

        public BstRunResult Run()
        {
            // Globale Variablen werden mit Nullen und leeren Zeichenketten angelegt.
            foreach (var name in _program.GlobalIntegers) _globalInts[name] = 0;
            // A name declared as both an integer and a string ends up in both dictionaries. Lookup
            // then prefers the string, because it is checked first.
            foreach (var name in _program.GlobalStrings) _globalStrings[name] = string.Empty;
            // Eigene Werte je Literaturstelle.
            for (int i = 0; i < _entries.Count; i++)
            {
                // Every entry gets its own dictionaries, so an assignment made while one entry is
                // active never changes another entry's values.
                var ints = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var name in _program.EntryIntegers) ints[name] = 0;
                foreach (var name in _program.EntryStrings) strings[name] = string.Empty;
                _entryInts.Add(ints);
                _entryStrings.Add(strings);
            }
            // The initial order is file order, 0 to n-1.
            _order = Enumerable.Range(0, _entries.Count).ToList();

            foreach (var command in _program.Commands)
            {
                if (_aborted) break;
                switch (command.Kind)
                {
                    case BstCommandKind.Execute:
                        // EXECUTE runs with no active entry.
                        _current = -1;
                        CallNamed(command.FunctionName);
                        break;
                    case BstCommandKind.Iterate:
                        // Iterates over a copy of the order, taken when the command starts.
                        foreach (var idx in _order.ToArray())
                        {
                            if (_aborted) break;
                            _current = idx;
                            CallNamed(command.FunctionName);
                        }
                        break;
                    case BstCommandKind.Reverse:
                        {
                            // Visits the current order from back to front: for the order [2, 0,
                            // 1], the entries run as 1, 0, 2.
                            int[] arbeit = _order.ToArray();
                            for (int i = arbeit.Length - 1; i >= 0 && !_aborted; i--)
                            {
                                _current = arbeit[i];
                                CallNamed(command.FunctionName);
                            }
                            break;
                        }
                    case BstCommandKind.Sort:
                        SortEntries();
                        break;
                    // READ does nothing, since the entries are already passed in.
                    case BstCommandKind.Read:
                        // Die Eintragsliste liegt schon fertig vor (Datei- und Lesereihenfolge).
                        break;
                    default:
                        // An unknown command kind is recorded, but the remaining commands still
                        // run.
                        _unsupported.Add($".bst: das Kommando {command.Kind} ist nicht umgesetzt.");
                        break;
                }
            }
            // Success depends only on the abort flag; warnings do not count against it.
            return new BstRunResult(!_aborted, _out.ToString(), _warnings, _unsupported);
        }

        /// <summary>
        /// SORT: die Eintragsfolge wird nach <c>sort.key$</c> geordnet, gleiche
        /// Schlüssel behalten die bisherige Folge.
        /// </summary>
        private void SortEntries()
        {
            // Pairs each index with its current rank, orders by key using ordinal comparison, and
            // breaks ties by rank, so equal keys keep their previous order. Example: indices 0, 1,
            // 2 with keys "b", "a", "b" come out as 1, 0, 2.
            _order = _order
                .Select((idx, rang) => (idx, rang))
                .OrderBy(p => SortKeyOf(p.idx), StringComparer.Ordinal)
                .ThenBy(p => p.rang)
                .Select(p => p.idx)
                .ToList();
        }

        private string SortKeyOf(int idx)
        {
            // A value exists only if the program declares sort.key$ as an entry string. Without it
            // every key is empty and SORT leaves the order unchanged.
            return _entryStrings[idx].TryGetValue("sort.key$", out var schluessel)
                ? schluessel
                : string.Empty;
        }

        /// <summary>
        /// A user function with a given name wins over a built-in of the same name. User functions
        /// pay their steps per op inside Execute, while a built-in called by name pays one step
        /// here.
        /// </summary>
        private void CallNamed(string name)
        {
            if (_program.Functions.TryGetValue(name, out var body))
                Execute(body);
            else
            {
                if (++_steps > MaxSteps)
                {
                    _unsupported.Add($".bst: mehr als {MaxSteps} Schritte ausgefuehrt — der Lauf wurde abgebrochen.");
                    _aborted = true;
                    return;
                }
                Invoke(name);
            }
        }

        private void Execute(BstFunctionBody body)
        {
            if (_aborted) return;
            if (++_depth > MaxCallDepth)
            {
                _unsupported.Add($".bst: die Aufruftiefe von {MaxCallDepth} wurde ueberschritten (Endlos-Rekursion in '{body.Name}'?).");
                _aborted = true;
                // The depth is restored on this abort path too, so the counter stays balanced.
                _depth--;
                return;
            }
            foreach (var op in body.Ops)
            {
                if (_aborted) break;
                // The budget is checked before each op, so the op that exceeds it is not run.
                if (++_steps > MaxSteps)
                {
                    _unsupported.Add($".bst: mehr als {MaxSteps} Schritte ausgefuehrt — der Lauf wurde abgebrochen " +
                                     "(eine Schleife, deren Bedingung nie falsch wird?).");
                    _aborted = true;
                    break;
                }
                switch (op.Kind)
                {
                    case BstOpKind.PushInteger:
                        Push(BstValue.FromInt(op.Integer));
                        break;
                    case BstOpKind.PushString:
                        Push(BstValue.FromString(op.Text));
                        break;
                    // Pushes a reference that carries the name. If no user function has that name,
                    // an empty body stands in, and the name alone decides what happens later:
                    // ExecuteValue calls it by name, and := uses it as the target variable.
                    case BstOpKind.PushQuoted:
                        Push(BstValue.FromFunction(
                            _program.Functions.GetValueOrDefault(op.Text) ?? new BstFunctionBody(Array.Empty<BstOp>(), op.Text),
                            op.Text));
                        break;
                    case BstOpKind.PushBlock:
                        // Inline blocks have no name, so ExecuteValue runs their body directly and
                        // := rejects them as targets.
                        Push(BstValue.FromFunction(op.Block, ""));
                        break;
                    case BstOpKind.Invoke:
                        Invoke(op.Text);
                        break;
                    // An unknown op kind is skipped with a warning, and execution goes on.
                    default:
                        _warnings.Add($".bst: unbekannter Bestandteil {op.Kind}.");
                        break;
                }
            }
            // Also reached after the step-limit break, so the depth always returns to its value
            // before the call.
            _depth--;
        }

        // --- Stapel -------------------------------------------------------------
        private void Push(BstValue v) => _stack.Add(v);

        /// <summary>
        /// An empty stack gives a warning and the Illegal value instead of an exception, so the
        /// calling built-in continues with its fallback.
        /// </summary>
        private BstValue Pop()
        {
            if (_stack.Count == 0)
            {
                _warnings.Add(".bst: es wurde von einem leeren Stapel gelesen.");
                return BstValue.Illegal;
            }
            var last = _stack[^1];
            _stack.RemoveAt(_stack.Count - 1);
            return last;
        }

        /// <summary>
        /// Any value that is not an integer, including Illegal, becomes 0 with a warning. The wo
        /// argument names the built-in in that warning.
        /// </summary>
        private int PopInt(string wo)
        {
            var v = Pop();
            if (v.Kind == BstValueKind.Integer) return v.Integer;
            _warnings.Add($".bst {wo}: hier wurde eine Zahl erwartet ({Describe(v)}).");
            return 0;
        }

        private string PopString(string wo)
        {
            var v = Pop();
            // A missing field is silently treated as the empty string; any other kind warns and
            // also gives the empty string.
            return v.Kind switch
            {
                BstValueKind.String => v.Text,
                BstValueKind.Missing => string.Empty,
                _ => Meckern(wo, v)
            };

            string Meckern(string c, BstValue x)
            {
                _warnings.Add($".bst {c}: hier wurde eine Zeichenkette erwartet ({Describe(x)}).");
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns null for anything that is not a function; callers then skip running it.
        /// </summary>
        private BstValue? PopCallable(string wo)
        {
            var v = Pop();
            if (v.Kind == BstValueKind.Function) return v;
            _warnings.Add($".bst {wo}: hier wurde eine Funktion erwartet ({Describe(v)}).");
            return null;
        }

        /// <summary>
        /// A named reference is looked up again through CallNamed, so quoted built-ins such as
        /// 'skip$ also work. The stored body is used only for unnamed blocks, and a value with
        /// neither a name nor a body does nothing.
        /// </summary>
        private void ExecuteValue(BstValue value)
        {
            if (value.FunctionName.Length > 0) CallNamed(value.FunctionName);
            else if (value.Function is not null) Execute(value.Function);
        }

        /// <summary>
        /// Text for warnings; the Illegal value from an empty stack falls into the last case.
        /// </summary>
        private static string Describe(BstValue v) => v.Kind switch
        {
            BstValueKind.Integer => $"gefunden wurde die Zahl {v.Integer}",
            BstValueKind.String => $"gefunden wurde \"{v.Text}\"",
            BstValueKind.Function => "gefunden wurde eine Funktion",
            BstValueKind.Missing => "gefunden wurde ein fehlendes Feld",
            _ => "der Stapel war leer oder der Wert ungueltig"
        };

        // --- Aufruf -------------------------------------------------------------
        private void Invoke(string name)
        {
            // The top value is popped first into a, the one below into b, so the operation reads b
            // op a. Example: 5 3 - pops a=3 and b=5 and pushes 2.
            switch (name)
            {
                // Rechnen
                case "+": { int a = PopInt("+"), b = PopInt("+"); Push(BstValue.FromInt(b + a)); break; }
                case "-": { int a = PopInt("-"), b = PopInt("-"); Push(BstValue.FromInt(b - a)); break; }
                // Concatenation: "x" "y" * pushes "xy".
                case "*": { string a = PopString("*"), b = PopString("*"); Push(BstValue.FromString(b + a)); break; }
                case ":=": Assign(); break;
                case "=": Equals(); break;
                // The comparisons push 1 for true and 0 for false.
                case "<": { int a = PopInt("<"), b = PopInt("<"); Push(BstValue.FromInt(b < a ? 1 : 0)); break; }
                case ">": { int a = PopInt(">"), b = PopInt(">"); Push(BstValue.FromInt(b > a ? 1 : 0)); break; }

                // Zeichenketten
                case "purify$":
                    Push(BstValue.FromString(BstText.Purify(PopString("purify$"))));
                    break;
                case "chr.to.int$": ChrToInt(); break;
                case "int.to.chr$": IntToChr(); break;
                case "add.period$":
                    Push(BstValue.FromString(BstText.AddPeriod(PopString("add.period$"))));
                    break;
                case "int.to.str$":
                    { int v = PopInt("int.to.str$"); Push(BstValue.FromString(v.ToString(CultureInfo.InvariantCulture))); break; }
                case "change.case$": ChangeCase(); break;
                case "text.length$":
                    Push(BstValue.FromInt(BstText.TextLength(PopString("text.length$"))));
                    break;
                case "text.prefix$": TextPrefix(); break;
                case "width$":
                    Push(BstValue.FromInt(BstText.Width(PopString("width$"))));
                    break;
                case "substring$": Substring(); break;
                case "format.name$": FormatName(); break;
                case "quote$":
                    Push(BstValue.FromString("\""));
                    break;
                case "num.names$":
                    // Pushes the number of names BibTexParser.ParseNames finds in the popped
                    // string.
                    Push(BstValue.FromInt(BibTexParser.ParseNames(PopString("num.names$")).Count));
                    break;

                // Stapel und Funktionen
                case "duplicate$": Duplicate(); break;
                case "swap$": Swap(); break;
                // Discards the top value; on an empty stack Pop only warns.
                case "pop$": Pop(); break;
                case "top$": TopDump(); break;
                case "stack$": StackDump(); break;
                case "if$": If(); break;
                case "while$": While(); break;
                case "call.type$": CallType(); break;
                // skip$ is a no-op, which makes it useful as an empty branch.
                case "skip$": break;

                // Ausgabe
                case "write$":
                    // Accepts a value of any kind without a warning; the text comes from
                    // AsWriteText.
                    _out.Append(Pop().AsWriteText());
                    break;
                case "warning$":
                    // The message goes to the warnings list, not to the output.
                    _warnings.Add(PopString("warning$"));
                    break;
                case "newline$":
                    _out.Append('\n');
                    break;

                // Prüfungen
                case "empty$": Empty(); break;
                case "missing$": Missing(); break;

                // Feste Werte
                case "preamble$": Push(BstValue.FromString(string.Empty)); break;
                case "global.max$": Push(BstValue.FromInt(GlobalMax)); break;
                case "entry.max$": Push(BstValue.FromInt(EntryMax)); break;
                // Schlüssel und Typ des aktiven Eintrags
                case "cite$":
                    // Outside an entry, cite$ and type$ push the empty string.
                    Push(BstValue.FromString(_current >= 0 ? _entries[_current].Key : string.Empty));
                    break;
                case "type$":
                    Push(BstValue.FromString(_current >= 0 ? _entries[_current].Type : string.Empty));
                    break;

                default:
                    // Names that are not built-ins are resolved as fields, variables or user
                    // functions.
                    InvokeUserOrVariable(name);
                    break;
            }
        }

        /// <summary>
        /// Lookup order: a declared field of the active entry, then entry string, entry integer,
        /// global string, global integer, then a user function, then a declared entry name with no
        /// value. Entry variables therefore hide globals that have the same name.
        /// </summary>
        private void InvokeUserOrVariable(string name)
        {
            // Ein Feldname des Stils liefert seinen Wert, durch die Makros ersetzt.
            if (_current >= 0 && _program.EntryFields.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                // If no key matches, FirstOrDefault yields a default pair whose Key is null, and
                // that null marks the field as absent.
                var feld = _entries[_current].Fields.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase));
                // An absent field pushes Missing, not an empty string, so missing$ can tell the
                // two cases apart.
                Push(feld.Key is not null ? BstValue.FromString(ResolveMacro(feld.Value)) : BstValue.Missing);
                return;
            }
            if (_current >= 0 && _entryStrings[_current].TryGetValue(name, out var eigeneZwk))
            {
                Push(BstValue.FromString(eigeneZwk));
                return;
            }
            if (_current >= 0 && _entryInts[_current].TryGetValue(name, out var eigeneZahl))
            {
                Push(BstValue.FromInt(eigeneZahl));
                return;
            }
            if (_globalStrings.TryGetValue(name, out var zwk))
            {
                Push(BstValue.FromString(zwk));
                return;
            }
            if (_globalInts.TryGetValue(name, out var zahl))
            {
                Push(BstValue.FromInt(zahl));
                return;
            }
            // Eine Funktion ohne das ' — das ist bei manchen .bst-Dateien so gewollt.
            if (_program.Functions.TryGetValue(name, out var body))
            {
                Execute(body);
                return;
            }
            // Ein Feld-Name, der nicht in diesem Eintrag vorkommt, ist ein fehlendes Feld.
            if (_program.EntryFields.Contains(name, StringComparer.OrdinalIgnoreCase)
                || _program.EntryStrings.Contains(name, StringComparer.OrdinalIgnoreCase)
                || _program.EntryIntegers.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                Push(BstValue.Missing);
                return;
            }
            // An unknown name aborts the whole run, not just the current function.
            _unsupported.Add($".bst: '{name}' ist weder eine Funktion noch eine Variable noch ein Feld.");
            _aborted = true;
        }

        /// <summary>
        /// Replaces the value only when the whole value is a macro name; otherwise the value is
        /// returned unchanged.
        /// </summary>
        private string ResolveMacro(string value) => _program.Macros.TryGetValue(value, out var gross) ? gross : value;

        // --- Vergleich ----------------------------------------------------------
        private void Equals()
        {
            // a is the top value, b the one below it.
            var a = Pop(); var b = Pop();
            // Only two integers or two strings can compare equal. Mixed kinds, two Missing values
            // and functions all give 0.
            bool gleich = (b.Kind, a.Kind) switch
            {
                (BstValueKind.Integer, BstValueKind.Integer) => b.Integer == a.Integer,
                // Zeichenketten: ordinal verglichen.
                (BstValueKind.String, BstValueKind.String) =>
                    string.Equals(b.Text, a.Text, StringComparison.Ordinal),
                _ => false
            };
            // Two values of the same kind that cannot be compared, such as two Missing values,
            // give 0 with no warning.
            if (b.Kind != a.Kind)
                _warnings.Add($".bst =: die zwei Werte haben verschiedene Arten ({b.Kind} und {a.Kind}).");
            Push(BstValue.FromInt(gleich ? 1 : 0));
        }

        /// <summary>
        /// Expects the value below and the quoted name on top, as in "text" 'label :=. Both are
        /// popped before any check, so a rejected assignment still consumes them.
        /// </summary>
        private void Assign()
        {
            var name = Pop();
            var value = Pop();
            // Blocks, which have an empty name, and values that are not functions cannot be
            // targets.
            if (name.Kind != BstValueKind.Function || name.FunctionName.Length == 0)
            {
                _warnings.Add(".bst :=: links vom Zuweisen muss ein benannter Verweis ('name) stehen.");
                return;
            }
            string n = name.FunctionName;
            // Tries targets in the same order as lookup: entry string, entry integer, global
            // string, global integer. Fields and undeclared names cannot be assigned. A value of
            // the wrong kind stores "" or 0 with a warning.
            if (_current >= 0 && _entryStrings[_current].ContainsKey(n))
                _entryStrings[_current][n] = ToText(value, ":=");
            else if (_current >= 0 && _entryInts[_current].ContainsKey(n))
                _entryInts[_current][n] = ToInt(value, ":=");
            else if (_globalStrings.ContainsKey(n))
                _globalStrings[n] = ToText(value, ":=");
            else if (_globalInts.ContainsKey(n))
                _globalInts[n] = ToInt(value, ":=");
            else
                _warnings.Add($".bst :=: '{n}' ist keine beschreibbare Variable.");
        }

        /// <summary>
        /// Same conversion as PopString, applied to a value that has already been popped.
        /// </summary>
        private string ToText(BstValue v, string wo) => v.Kind switch
        {
            BstValueKind.String => v.Text,
            BstValueKind.Missing => string.Empty,
            _ => MeckernText(wo, v)
        };

        private string MeckernText(string wo, BstValue v)
        {
            _warnings.Add($".bst {wo}: hier wurde eine Zeichenkette erwartet ({Describe(v)}).");
            return string.Empty;
        }

        private int ToInt(BstValue v, string wo)
        {
            if (v.Kind == BstValueKind.Integer) return v.Integer;
            _warnings.Add($".bst {wo}: hier wurde eine Zahl erwartet ({Describe(v)}).");
            return 0;
        }

        // --- Zeichenkettenhelfer ------------------------------------------------
        private void ChangeCase()
        {
            // The case art is on top and the text below it. An unknown art only warns; the text is
            // still handed to BstText.ChangeCase with that art.
            string art = PopString("change.case$"), text = PopString("change.case$");
            if (art.Length != 1 || "ltu".IndexOf(char.ToLowerInvariant(art[0])) < 0)
                _warnings.Add($".bst change.case$: '{art}' ist keine bekannte Art (erlaubt sind u, l und t).");
            Push(BstValue.FromString(BstText.ChangeCase(text, art)));
        }

        /// <summary>
        /// Gives the UTF-16 code of a single character, so "A" gives 65. Empty or longer strings
        /// give 0 with a warning.
        /// </summary>
        private void ChrToInt()
        {
            var s = PopString("chr.to.int$");
            if (s.Length != 1)
            {
                _warnings.Add($".bst chr.to.int$: \"{s}\" ist nicht genau ein Zeichen.");
                Push(BstValue.FromInt(0));
                return;
            }
            Push(BstValue.FromInt(s[0]));
        }

        private void IntToChr()
        {
            int code = PopInt("int.to.chr$");
            // Accepts only values that fit one UTF-16 unit; anything outside 0 to 0xFFFF pushes
            // the empty string.
            if (code < 0 || code > 0xFFFF)
            {
                _warnings.Add($".bst int.to.chr$: {code} ist kein gueltiger Zeichencode.");
                Push(BstValue.FromString(string.Empty));
                return;
            }
            Push(BstValue.FromString(((char)code).ToString()));
        }

        private void Substring()
        {
            // The stack holds the string, then the start, with the length on top. How start and
            // length are read is up to BstText.Substring.
            int len = PopInt("substring$"), start = PopInt("substring$");
            string s = PopString("substring$");
            Push(BstValue.FromString(BstText.Substring(s, start, len)));
        }

        private void TextPrefix()
        {
            // The count is on top and the string below it.
            int count = PopInt("text.prefix$");
            string s = PopString("text.prefix$");
            Push(BstValue.FromString(BstText.TextPrefix(s, count)));
        }

        private void FormatName()
        {
            // Pops the format first, then the 1-based name number, then the names string. With two
            // parsed names, 2 selects namen[1], while 0 or 3 push the empty string with a warning.
            var format = PopString("format.name$");
            int wanted = PopInt("format.name$");
            var namen = BibTexParser.ParseNames(PopString("format.name$"));
            if (wanted < 1 || wanted > namen.Count)
            {
                _warnings.Add($".bst format.name$: es wurde der {wanted}. Name verlangt, das Feld hat aber {namen.Count}.");
                Push(BstValue.FromString(string.Empty));
                return;
            }
            // BstNameFormat may report a problem through the out parameter; that message joins the
            // warnings.
            var result = BstNameFormat.Format(namen[wanted - 1], format, out var warning);
            if (warning is not null) _warnings.Add(warning);
            Push(BstValue.FromString(result));
        }

        // --- Funktionen auf dem Stapel -----------------------------------------
        private void If()
        {
            // Pops the else branch first, then the then branch, then the condition. Any value
            // above 0 counts as true, so a negative condition takes the else branch. A branch that
            // is not a function is simply skipped.
            var else_ = PopCallable("if$");
            var then = PopCallable("if$");
            int wert = PopInt("if$");
            if (wert > 0)
            {
                if (then is not null) ExecuteValue(then);
            }
            else if (else_ is not null) ExecuteValue(else_);
        }

        /// <summary>
        /// Pops the body first and the condition below it. If either is not a function, both are
        /// already gone and nothing runs. The condition must leave an integer each pass; the loop
        /// ends at a value of 0 or less, or when the step budget aborts it.
        /// </summary>
        private void While()
        {
            var body = PopCallable("while$");
            var cond = PopCallable("while$");
            if (cond is null || body is null) return;
            while (!_aborted)
            {
                ExecuteValue(cond);
                // The abort check comes first, so an aborted condition does not pop a value.
                if (_aborted || PopInt("while$") <= 0) break;
                ExecuteValue(body);
            }
        }

        private void Duplicate()
        {
            // Unlike Pop, an empty stack pushes nothing here; it only warns.
            if (_stack.Count == 0)
            {
                _warnings.Add(".bst duplicate$: der Stapel ist leer.");
                return;
            }
            _stack.Add(_stack[^1]);
        }

        private void Swap()
        {
            // With fewer than two values, only a warning is added and the stack is left unchanged.
            if (_stack.Count < 2)
            {
                _warnings.Add(".bst swap$: auf dem Stapel liegen weniger als zwei Werte.");
                return;
            }
            (_stack[^1], _stack[^2]) = (_stack[^2], _stack[^1]);
        }

        /// <summary>
        /// Lists the values top first into the warnings, then empties the stack.
        /// </summary>
        private void StackDump()
        {
            _warnings.Add(".bst stack$: " +
                (_stack.Count == 0 ? "der Stapel ist leer." : string.Join(" | ", _stack.AsEnumerable().Reverse().Select(Describe))));
            _stack.Clear();
        }

        /// <summary>
        /// The reported value is removed from the stack.
        /// </summary>
        private void TopDump() => _warnings.Add(".bst top$: " + Describe(Pop()));

        /// <summary>
        /// Runs the function named like the active entry's type, else default.type, else only
        /// warns. Outside an entry, nothing is called.
        /// </summary>
        private void CallType()
        {
            if (_current < 0)
            {
                _warnings.Add(".bst call.type$: es ist gerade kein Eintrag aktiv.");
                return;
            }
            string type = _entries[_current].Type;
            if (_program.Functions.ContainsKey(type)) CallNamed(type);
            else if (_program.Functions.ContainsKey("default.type")) CallNamed("default.type");
            else _warnings.Add($".bst call.type$: fuer den Typ '{type}' gibt es weder eine Funktion noch default.type.");
        }

        private void Empty()
        {
            var v = Pop();
            // A string counts as empty when it has only whitespace, so both "" and "  " push 1.
            bool leer = v.Kind switch
            {
                BstValueKind.String => v.Text.All(char.IsWhiteSpace),
                BstValueKind.Missing => true,
                _ => false                     // eine Zahl oder Funktion gilt hier als nicht leer
            };
            Push(BstValue.FromInt(leer ? 1 : 0));
        }

        /// <summary>
        /// Only a Missing value counts; an empty string pushes 0.
        /// </summary>
        private void Missing()
        {
            var v = Pop();
            Push(BstValue.FromInt(v.Kind == BstValueKind.Missing ? 1 : 0));
        }
    }
}
