/*
 * Rewrites a token list by dropping macro and environment definitions and replacing each call of a
 * defined macro or environment with its body, arguments filled in. Expand creates one State whose
 * Run walks the tokens. Run opens a fresh command and environment scope at each opening brace it
 * passes and drops it at the closing one, so names are looked up from the innermost scope outward.
 * Each replacement body goes back through Run into the same output, so macros inside it expand
 * too, within the shared limits checked by Count. A definition or call that cannot be parsed is
 * passed through as ordinary tokens.
 */
namespace Wellavik.PDFTools.Latex;

/// <summary>
/// Makro-Expansion vor dem Satz: <c>\newcommand</c>, <c>\renewcommand</c>,
/// <c>\providecommand</c> (mit Argumentzahl und optionalem erstem Argument), <c>\def</c> mit
/// <c>#1</c>…<c>#9</c> und <c>\newenvironment</c>/<c>\renewenvironment</c>. Definitionen gelten
/// bis zum Ende ihrer Gruppe. Die Definitionen selbst fallen aus dem Tokenstrom; jeder Aufruf
/// wird durch seinen Rumpf ersetzt, der erneut expandiert wird.
/// </summary>
public static class LatexMacroExpander
{
    /// <summary>Obergrenze der Ersetzungen je Dokument, gegen sich selbst aufrufende Makros.</summary>
    private const int MaxExpansions = 100_000;

    /// <summary>Obergrenze verschachtelter Ersetzungen (ein Rumpf, der wieder ein Makro aufruft ...).</summary>
    private const int MaxNesting = 200;

    /// <summary>
    /// Arity counts every argument, the optional one included. A non-null OptionalDefault makes the
    /// first argument optional with that default. EndBody is set only for environments and holds
    /// the tokens that replace \end.
    /// </summary>
    private sealed record Macro(int Arity, IReadOnlyList<TexToken>? OptionalDefault, IReadOnlyList<TexToken> Body,
        IReadOnlyList<TexToken>? EndBody = null);

    /// <summary>
    /// The result is a new list; unsupported gets at most one entry, the message written when the
    /// expansion limits are hit.
    /// </summary>
    public static IReadOnlyList<TexToken> Expand(IReadOnlyList<TexToken> tokens, List<string> unsupported)
    {
        var state = new State(unsupported);
        var output = new List<TexToken>();
        state.Run(tokens, output);
        return output;
    }

    private sealed class State(List<string> unsupported)
    {
        /// <summary>
        /// Holds one dictionary per open group, innermost last. The first entry is the document
        /// scope, which Run never removes.
        /// </summary>
        private readonly List<Dictionary<string, Macro>> _commands = [new(StringComparer.Ordinal)];
        private readonly List<Dictionary<string, Macro>> _environments = [new(StringComparer.Ordinal)];
        private int _expansions;
        private int _nesting;
        private bool _limitReported;

        public void Run(IReadOnlyList<TexToken> input, List<TexToken> output)
        {
            // This copy of the input reference is swapped for a changed copy when an argument
            // splits a text token, and i then indexes into that copy.
            IReadOnlyList<TexToken> tokens = input;
            int i = 0;
            while (i < tokens.Count)
            {
                TexToken token = tokens[i];
                if (token.Kind == TexTokenKind.BeginGroup)
                {
                    _commands.Add(new(StringComparer.Ordinal));
                    _environments.Add(new(StringComparer.Ordinal));
                    output.Add(token);
                    i++;
                    continue;
                }
                if (token.Kind == TexTokenKind.EndGroup)
                {
                    // Extra closing braces leave the document scope in place and are still written
                    // out.
                    if (_commands.Count > 1)
                    {
                        _commands.RemoveAt(_commands.Count - 1);
                        _environments.RemoveAt(_environments.Count - 1);
                    }
                    output.Add(token);
                    i++;
                    continue;
                }
                if (token.Kind != TexTokenKind.ControlWord)
                {
                    output.Add(token);
                    i++;
                    continue;
                }

                switch (token.Value)
                {
                    case "newcommand" or "renewcommand" or "providecommand":
                        // A definition that does not parse falls through to the break. The control
                        // word is then written as it stands, and the tokens after it are read as
                        // normal input.
                        if (DefineCommand(tokens, ref i, token.Value == "providecommand")) continue;
                        break;
                    case "def":
                        if (DefineDef(tokens, ref i)) continue;
                        break;
                    case "newenvironment" or "renewenvironment":
                        if (DefineEnvironment(tokens, ref i)) continue;
                        break;
                    case "begin" or "end":
                        // Only environments defined here are expanded. For an unknown one, \begin
                        // or \end is written out and its {name} group passes through after it.
                        if (ExpandEnvironment(ref tokens, ref i, output, token.Value == "begin")) continue;
                        break;
                    default:
                        if (Find(_commands, token.Value) is { } macro)
                        {
                            int at = i + 1;
                            var rest = tokens;
                            // Count runs only after the arguments have parsed. When it refuses,
                            // rest is dropped, the call token is written unexpanded and its
                            // arguments follow as ordinary tokens.
                            if (ReadArguments(ref rest, ref at, macro) is { } args && Count())
                            {
                                tokens = rest;
                                i = at;
                                _nesting++;
                                // The body is expanded by a recursive Run into the same output and
                                // the same scopes, so a definition in it that has no group of its
                                // own stays in force afterwards. Its calls can only take arguments
                                // from the body itself, not from the text after this call.
                                Run(Substitute(macro.Body, args), output);
                                _nesting--;
                                continue;
                            }
                        }
                        break;
                }
                output.Add(token);
                i++;
            }
        }

        /// <summary>Zaehlt eine Ersetzung; ueber einer Grenze bleibt der Aufruf stehen und wird einmal gemeldet.</summary>
        private bool Count()
        {
            // _expansions keeps rising past the limit, so once it is exceeded every later call in
            // the document stays unexpanded. The nesting test refuses a call once 200 nested Runs
            // are open.
            if (++_expansions <= MaxExpansions && _nesting < MaxNesting) return true;
            if (!_limitReported)
            {
                unsupported.Add($"Makro-Expansion abgebrochen: mehr als {MaxExpansions} Ersetzungen oder {MaxNesting} Ebenen (sich selbst aufrufendes Makro?)");
                _limitReported = true;
            }
            return false;
        }

        private bool DefineCommand(IReadOnlyList<TexToken> tokens, ref int i, bool onlyIfNew)
        {
            int at = i + 1;
            // The starred form is read like the plain one; the tokenizer turns a * after
            // \newcommand into a ControlSymbol.
            if (At(tokens, at, TexTokenKind.ControlSymbol, "*")) at++;
            string? name = ReadName(tokens, ref at);
            if (name is null) return false;
            (int arity, IReadOnlyList<TexToken>? optional) = ReadArity(tokens, ref at);
            if (ReadGroup(tokens, ref at) is not { } body) return false;
            // \providecommand still consumes its definition but stores it only if the name is
            // unknown in every open scope. \newcommand and \renewcommand both overwrite in the
            // innermost scope without checking whether the name exists.
            if (!onlyIfNew || Find(_commands, name) is null)
                _commands[^1][name] = new Macro(arity, optional, body);
            i = at;
            return true;
        }

        private bool DefineDef(IReadOnlyList<TexToken> tokens, ref int i)
        {
            int at = i + 1;
            // The name must be the very next token; the tokenizer has already removed spaces after
            // \def.
            if (at >= tokens.Count || tokens[at].Kind != TexTokenKind.ControlWord) return false;
            string name = tokens[at++].Value;
            int arity = 0;
            // Each parameter token counts once, whatever its digit: \def\foo#1#2{...} gets arity
            // 2. Text between the parameters makes ReadGroup fail, so a delimited \def stays in
            // the stream.
            while (at < tokens.Count && tokens[at].Kind == TexTokenKind.Parameter)
            {
                arity++;
                at++;
            }
            if (ReadGroup(tokens, ref at) is not { } body) return false;
            _commands[^1][name] = new Macro(arity, null, body);
            i = at;
            return true;
        }

        private bool DefineEnvironment(IReadOnlyList<TexToken> tokens, ref int i)
        {
            int at = i + 1;
            if (ReadGroup(tokens, ref at) is not { } nameTokens) return false;
            // The name is the trimmed concatenation of the token values inside the braces, so {my
            // env} is stored as my env.
            string name = string.Concat(nameTokens.Select(t => t.Value)).Trim();
            (int arity, IReadOnlyList<TexToken>? optional) = ReadArity(tokens, ref at);
            if (ReadGroup(tokens, ref at) is not { } begin || ReadGroup(tokens, ref at) is not { } end) return false;
            _environments[^1][name] = new Macro(arity, optional, begin, end);
            i = at;
            return true;
        }

        private bool ExpandEnvironment(ref IReadOnlyList<TexToken> tokens, ref int i, List<TexToken> output, bool begin)
        {
            int at = i + 1;
            if (ReadGroup(tokens, ref at) is not { } nameTokens) return false;
            string name = string.Concat(nameTokens.Select(t => t.Value)).Trim();
            // Environment lookup uses the same innermost-first scope search as commands.
            if (Find(_environments, name) is not { } environment) return false;
            if (begin)
            {
                var rest = tokens;
                if (ReadArguments(ref rest, ref at, environment) is not { } args || !Count()) return false;
                tokens = rest;
                i = at;
                _nesting++;
                Run(Substitute(environment.Body, args), output);
                _nesting--;
                return true;
            }
            // \end takes no arguments and its tokens are run without substitution, so a parameter
            // token there passes through unchanged. It still counts as an expansion.
            if (!Count()) return false;
            i = at;
            _nesting++;
            Run(environment.EndBody ?? [], output);
            _nesting--;
            return true;
        }

        private static Macro? Find(List<Dictionary<string, Macro>> scopes, string name)
        {
            // Searching from the last scope backwards lets an inner definition hide an outer one
            // of the same name until its group closes.
            for (int s = scopes.Count - 1; s >= 0; s--)
            {
                if (scopes[s].TryGetValue(name, out Macro? macro)) return macro;
            }
            return null;
        }

        /// <summary>Der Name nach \newcommand: <c>{\name}</c> oder <c>\name</c>.</summary>
        private static string? ReadName(IReadOnlyList<TexToken> tokens, ref int at)
        {
            if (at < tokens.Count && tokens[at].Kind == TexTokenKind.ControlWord) return tokens[at++].Value;
            if (At(tokens, at, TexTokenKind.BeginGroup) && At(tokens, at + 1, TexTokenKind.ControlWord) && At(tokens, at + 2, TexTokenKind.EndGroup))
            {
                string name = tokens[at + 1].Value;
                at += 3;
                return name;
            }
            return null;
        }

        /// <summary><c>[n]</c> und <c>[Vorgabe]</c> hinter dem Namen; sie stehen als Text-Token.</summary>
        private static (int Arity, IReadOnlyList<TexToken>? Optional) ReadArity(IReadOnlyList<TexToken> tokens, ref int at)
        {
            // Brackets are not special to the tokenizer, so \newcommand{\foo}[2][x]{...} arrives
            // with the text token [2][x]. That gives arity 2, a default of the tokens of x, and an
            // empty remainder.
            if (at >= tokens.Count || tokens[at].Kind != TexTokenKind.Text) return (0, null);
            string text = tokens[at].Value.TrimStart();
            if (!text.StartsWith('[')) return (0, null);
            int close = text.IndexOf(']');
            // Every failure returns (0, null) without advancing at. A non-blank bracket token is
            // then still in front of the body, and ReadGroup rejects the definition.
            if (close < 0 || !int.TryParse(text[1..close], out int arity)) return (0, null);
            string rest = text[(close + 1)..];
            IReadOnlyList<TexToken>? optional = null;
            if (rest.StartsWith('['))
            {
                // A default holding braces or control words is split over several tokens. The
                // first token then has no closing bracket, so only plain-text defaults can be
                // read.
                int end = rest.IndexOf(']');
                if (end < 0) return (0, null);
                optional = TexTokenizer.Tokenize(rest[1..end]);
                rest = rest[(end + 1)..];
            }
            // Uebriger Text gehoert nicht zur Definition; er darf vor dem Rumpf nur Leerraum sein.
            if (rest.Trim().Length > 0) return (0, null);
            at++;
            // An arity outside 0 to 9 is pulled into range: [12] gives 9 and [-1] gives 0.
            return (Math.Clamp(arity, 0, 9), optional);
        }

        /// <summary>
        /// Die Argumente eines Aufrufs: ein optionales in [ ], dann Gruppen oder einzelne Token.
        /// Bleibt von einem Text-Token ein Rest, zeigt <paramref name="tokens"/> danach auf eine
        /// Kopie mit diesem Rest; der Aufrufer uebernimmt sie nur bei Erfolg.
        /// </summary>
        private static List<IReadOnlyList<TexToken>>? ReadArguments(ref IReadOnlyList<TexToken> tokens, ref int at, Macro macro)
        {
            var args = new List<IReadOnlyList<TexToken>>();
            int remaining = macro.Arity;
            if (macro.OptionalDefault is { } fallback && remaining > 0)
            {
                // The optional argument is taken only if the very next token is text starting with
                // a bracket. A leading space, or a brace inside the brackets, makes the default
                // apply.
                if (at < tokens.Count && tokens[at].Kind == TexTokenKind.Text && tokens[at].Value.StartsWith('[')
                    && tokens[at].Value.IndexOf(']') is var close and > 0)
                {
                    string text = tokens[at].Value;
                    args.Add(TexTokenizer.Tokenize(text[1..close]));
                    string rest = text[(close + 1)..];
                    if (rest.Length > 0)
                    {
                        // The text after "]" stays in front of the remaining input.
                        var copy = tokens.ToList();
                        // Text after the closing bracket stays at the same index in a copy of the
                        // list. It is read next, either as the following argument or, after the
                        // call, as normal text.
                        copy[at] = new TexToken(TexTokenKind.Text, rest);
                        tokens = copy;
                    }
                    else at++;
                }
                else
                {
                    // Without a bracket, the stored default fills the first slot and the rest are
                    // read as mandatory arguments.
                    args.Add(fallback);
                }
                remaining--;
            }
            for (int n = 0; n < remaining; n++)
            {
                while (at < tokens.Count && tokens[at].Kind == TexTokenKind.Text && tokens[at].Value.Trim().Length == 0) at++;
                // Running out of input or meeting a closing brace rejects the call, so an argument
                // never reaches past the end of its enclosing group.
                if (at >= tokens.Count) return null;
                if (tokens[at].Kind == TexTokenKind.BeginGroup)
                {
                    if (ReadGroup(tokens, ref at) is not { } group) return null;
                    args.Add(group);
                }
                else if (tokens[at].Kind == TexTokenKind.Text)
                {
                    // Ein ungeklammertes Argument ist ein einzelnes Zeichen.
                    string text = tokens[at].Value.TrimStart();
                    // An unbraced text argument is one character. For \foo ab with one argument,
                    // the argument is a and b stays in front as a new text token.
                    args.Add([new TexToken(TexTokenKind.Text, text[..1])]);
                    if (text.Length > 1)
                    {
                        var copy = tokens.ToList();
                        copy[at] = new TexToken(TexTokenKind.Text, text[1..]);
                        tokens = copy;
                    }
                    else at++;
                }
                else if (tokens[at].Kind == TexTokenKind.EndGroup) return null;
                else args.Add([tokens[at++]]);
            }
            return args;
        }

        /// <summary>Der Inhalt der Gruppe an <paramref name="at"/> ohne die aeusseren Klammern.</summary>
        private static List<TexToken>? ReadGroup(IReadOnlyList<TexToken> tokens, ref int at)
        {
            while (at < tokens.Count && tokens[at].Kind == TexTokenKind.Text && tokens[at].Value.Trim().Length == 0) at++;
            // at has already moved past leading blank text when null is returned; callers drop the
            // position on failure.
            if (!At(tokens, at, TexTokenKind.BeginGroup)) return null;
            int depth = 0;
            for (int j = at; j < tokens.Count; j++)
            {
                if (tokens[j].Kind == TexTokenKind.BeginGroup) depth++;
                else if (tokens[j].Kind == TexTokenKind.EndGroup && --depth == 0)
                {
                    // Depth counting handles nested braces, so {a{b}c} yields a{b}c. Without a
                    // matching close brace, the group is rejected.
                    var content = tokens.Skip(at + 1).Take(j - at - 1).ToList();
                    at = j + 1;
                    return content;
                }
            }
            return null;
        }

        private static List<TexToken> Substitute(IReadOnlyList<TexToken> body, List<IReadOnlyList<TexToken>> args)
        {
            var result = new List<TexToken>(body.Count);
            foreach (TexToken token in body)
            {
                // Only #1 up to the number of read arguments are replaced; #0, a bare # and higher
                // numbers stay in the body. The replacement is plain, and the Run that receives
                // the result does the rescanning.
                if (token.Kind == TexTokenKind.Parameter && int.TryParse(token.Value, out int n) && n >= 1 && n <= args.Count)
                    result.AddRange(args[n - 1]);
                else
                    result.Add(token);
            }
            return result;
        }

        private static bool At(IReadOnlyList<TexToken> tokens, int at, TexTokenKind kind, string? value = null)
            => at < tokens.Count && tokens[at].Kind == kind && (value is null || tokens[at].Value == value);
    }
}
