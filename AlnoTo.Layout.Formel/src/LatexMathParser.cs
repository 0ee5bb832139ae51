using System.Globalization;
using System.Text;

namespace AlnoTo.Layout.Formel;

/// <summary>Converts a TeX-shaped math <see cref="string"/> into a <see cref="MathList"/>. Supported are
/// single characters, groups, scripts, "\frac" and its variants, "\binom", "\sqrt", "\left".."\right",
/// "\overline", "\underline", environments ("\begin".."\end") and the named accents, large operators and
/// symbols. The caller is responsible for wrapping the result in the math environment; this method changes
/// no ambient text state.
///
/// Resilient by design: any input string yields a (possibly sparse, possibly empty) math list. Every
/// unsupported or malformed construct is recorded in the <see cref="FormulaReport"/> with its zero-based
/// character index and skipped; the caller decides how to surface the report.</summary>
public static class LatexMathParser
{
    /// <summary>Maximum structural nesting depth; deeper input is cut off with an issue instead of
    /// recursing further (keeps pathological input from overflowing the stack).</summary>
    private const int MaxDepth = 40;

    /// <summary>Parses one rendering unit of math text into a math list.</summary>
    /// <param name="latex">The formula text without the display delimiters.</param>
    /// <param name="report">Receives the unsupported constructs and structural problems found; never null.</param>
    public static MathList Parse(string latex, out FormulaReport report)
    {
        // A null text is the only input that throws; every other problem ends up in the report.
        ArgumentNullException.ThrowIfNull(latex);
        report = new FormulaReport();
        var cursor = new Cursor(latex, report);
        var root = cursor.ParseList(0, Terminators.None);
        cursor.ReportTrailing();
        return root;
    }

    /// <summary>
    /// Tested with HasFlag; each call in this file passes at most one flag.
    /// </summary>
    [Flags]
    private enum Terminators
    {
        None = 0,

        /// <summary>Stop at "\right" — the content of a "\left" delimiter pair.</summary>
        Right = 1,

        /// <summary>Stop at "\end" — the cells of an environment ("&amp;" and "\\" stop every list).</summary>
        Cell = 2,

        /// <summary>Stop at "]" — the optional index of "\sqrt[n]{...}" (at depth 0 a bracket is plain text).</summary>
        Bracket = 4,
    }

    /// <summary>
    /// A single forward-only read position over one text. Every index written to the report is a
    /// zero-based offset into that text.
    /// </summary>
    private sealed class Cursor
    {
        private readonly string _text;
        private readonly FormulaReport _report;
        private int _i;

        public Cursor(string text, FormulaReport report)
        {
            _text = text;
            _report = report;
        }

        /// <summary>
        /// Anything left after the root list stopped (a stray "}", "&amp;" or "\\") is reported as
        /// one tail from the stop position.
        /// </summary>
        public void ReportTrailing()
        {
            if (_i < _text.Length)
                _report.Add("unparsed-tail", _text.Substring(_i), _i);
        }

        /// <summary>Parses atoms until the text ends or a terminator stops it (terminators are not consumed).
        /// Returns whatever parsed within the depth cap (an empty list at the cap, with an issue).</summary>
        public MathList ParseList(int depth, Terminators term)
        {
            var list = new MathList();
            // The depth check comes before any character is read, so a capped level consumes
            // nothing and the enclosing level keeps going from the same position.
            if (depth > MaxDepth)
            {
                _report.Add("unparsed-tail", "The nested structure is deeper than %1 levels and was cut off.", _i);
                return list;
            }

            while (_i < _text.Length)
            {
                var c = _text[_i];
                // "}", "&" and "\\" end a list no matter which terminators are set. The enclosing
                // construct decides whether to consume them.
                if (c == '}') break;
                if (c == '&' || (c == '\\' && StartsWith(@"\\"))) break;
                // "]" stops a list only inside a "\sqrt" degree. Everywhere else it falls through
                // and becomes a symbol.
                if (term.HasFlag(Terminators.Bracket) && c == ']') break;

                if (c == '\\')
                {
                    // Peek only: ReadControlName does not move the position, so any control word
                    // that is not a terminator is read again by ParseAtom.
                    var name = ReadControlName();
                    // && binds tighter than ||, so "\right" stops only Right lists and "\end"
                    // stops only Cell lists.
                    if (term.HasFlag(Terminators.Right) && name == "right" || term.HasFlag(Terminators.Cell) && name == "end")
                        break;
                }

                // Whitespace carries no meaning in math and is dropped.
                if (char.IsWhiteSpace(c))
                {
                    _i++;
                    continue;
                }

                if (c == '^' || c == '_')
                {
                    // The "^" or "_" is consumed before its operand is read.
                    _i++;
                    AttachScript(list, c == '^', depth);
                    continue;
                }

                var atom = ParseAtom(depth);
                if (atom != null)
                {
                    list.Add(atom);
                }
            }

            return list;
        }

        /// <summary>Attaches the braced (or single-character) script that follows "^" / "_" to the last atom.
        /// On a large operator the script sets the upper or lower limit instead — later ones simply replace
        /// earlier ones.</summary>
        private void AttachScript(MathList list, bool superscript, int depth)
        {
            var script = ParseScriptGroup(depth + 1);
            // A script with nothing before it, such as "^2" at the start, gets an empty group as
            // its base.
            if (list.Atoms.Count == 0)
                list.Add(new MathAtom(MathAtomType.Ordinary, new ListNucleus(new MathList())));
            var last = list.Atoms[list.Atoms.Count - 1];
            // LargeOperatorNucleus is immutable, so new limits mean a new nucleus and a
            // replacement atom. Scripts already on the old atom are carried over.
            if (last.Nucleus is LargeOperatorNucleus op)
            {
                var replacement = new LargeOperatorNucleus(
                    op.Codepoint,
                    superscript ? op.LowerLimit : script,
                    superscript ? script : op.UpperLimit,
                    op.Limits);
                var replaced = new MathAtom(last.Type, replacement) { Superscript = last.Superscript, Subscript = last.Subscript };
                list.Replace(list.Atoms.Count - 1, replaced);
            }
            else if (superscript)
            {
                last.Superscript = script;
            }
            else
            {
                last.Subscript = script;
            }
        }

        /// <summary>Parses the script operand of "^" or "_": a "{...}" group or a single token (one atom).</summary>
        private MathList ParseScriptGroup(int depth)
        {
            SkipWhitespace();
            // At the end of the text the operand is an empty list; nothing is reported.
            if (_i >= _text.Length)
                return new MathList();
            if (_text[_i] == '{')
            {
                _i++;
                var inner = ParseList(depth, Terminators.None);
                ExpectChar('}');
                return inner;
            }

            // Past the depth cap, ParseList records the issue and returns an empty list.
            if (depth > MaxDepth)
                return ParseList(depth, Terminators.None);
            // Without braces the operand is exactly one atom, so "x^10" raises only the "1".
            var single = new MathList();
            var atom = ParseAtom(depth);
            if (atom != null)
                single.Add(atom);
            return single;
        }

        private MathAtom ParseAtom(int depth)
        {
            // Precondition: _i is inside the text; every caller checks this first.
            var c = _text[_i];
            if (c == '{')
            {
                _i++;
                var group = ParseList(depth + 1, Terminators.None);
                ExpectChar('}');
                return new MathAtom(MathAtomType.Ordinary, new ListNucleus(group));
            }

            if (c == '\\')
                return ParseControl(depth);

            _i++;
            return new MathAtom(MathSymbols.TypeOf(c), new SymbolNucleus(c));
        }

        /// <summary>Parses a control sequence; returns null (after recording an issue) when the construct is
        /// unsupported or malformed — the caller simply drops it from the result.</summary>
        private MathAtom ParseControl(int depth)
        {
            var start = _i;
            var name = ReadControlName();
            if (name.Length == 0)
            {
                // "\" followed by a non-letter: a stray backslash.
                _i++;
                _report.Add("unparsed-tail", @"Unknown macro \", start);
                return null;
            }

            // Skips the backslash and the word that ReadControlName only peeked at.
            _i += 1 + name.Length;
            switch (name)
            {
                case "left":
                    {
                        var open = ReadDelimiter();
                        // The content also stops at "}", "&" or "\\". In that case no "\right"
                        // follows, and the pair is closed with delimiter 0.
                        var content = ParseList(depth + 1, Terminators.Right);
                        var close = 0;
                        if (ReadControlName() == "right")
                        {
                            _i += 1 + @"right".Length;
                            close = ReadDelimiter();
                        }
                        else
                        {
                            _report.Add("right-unmatched", @"""\left"" without a matching ""\right"" was closed with nothing.", start);
                        }

                        return new MathAtom(MathAtomType.Inner, new DelimitedNucleus(content, open, close));
                    }

                case "end":
                    _report.Add("unparsed-tail", @"""\end"" without a matching ""\begin"" was skipped.", start);
                    // The "{name}" after a stray "\end" is consumed too, so it does not show up as
                    // text.
                    ReadBraceArgument();
                    return null;

                case "frac":
                case "dfrac":
                case "tfrac":
                    // C# evaluates arguments left to right, so the numerator is read before the
                    // denominator. All three variants produce the same nucleus; no style is
                    // recorded.
                    return new MathAtom(MathAtomType.Inner, new FractionNucleus(ParseScriptGroup(depth + 1), ParseScriptGroup(depth + 1)));

                case "binom":
                    {
                        var numerator = ParseScriptGroup(depth + 1);
                        var denominator = ParseScriptGroup(depth + 1);
                        var inner = new MathList();
                        // A fraction without a rule, wrapped in parentheses.
                        inner.Add(new MathAtom(MathAtomType.Inner, new FractionNucleus(numerator, denominator, hasRule: false)));
                        return new MathAtom(MathAtomType.Inner, new DelimitedNucleus(inner, '(', ')'));
                    }

                case "sqrt":
                    {
                        MathList degree = null;
                        SkipWhitespace();
                        if (_i < _text.Length && _text[_i] == '[')
                        {
                            _i++;
                            // The Bracket terminator lets "]" end the degree, e.g. "\sqrt[3]{x}"
                            // gives degree "3" and radicand "x".
                            degree = ParseList(depth + 1, Terminators.Bracket);
                            ExpectChar(']');
                        }

                        return new MathAtom(MathAtomType.Ordinary, new RadicalNucleus(ParseScriptGroup(depth + 1), degree));
                    }

                case "overline":
                    return new MathAtom(MathAtomType.Ordinary, new BarNucleus(ParseScriptGroup(depth + 1)));

                case "underline":
                    return new MathAtom(MathAtomType.Ordinary, new BarNucleus(ParseScriptGroup(depth + 1), over: false));

                case "begin":
                    return ParseEnvironment(depth, start);

                case "stackrel":
                    {
                        var rows = ParseRow(depth + 1);
                        // ParseRow returns only non-empty single-cell rows, so the matrix never
                        // gets an empty row set.
                        if (rows.Count != 0)
                            return new MathAtom(MathAtomType.Inner, new MatrixNucleus(rows, MatrixAlignment.Center));
                        // Even when empty, an atom is returned, so a following script attaches
                        // here and not to the previous atom.
                        return new MathAtom(MathAtomType.Ordinary, new ListNucleus(new MathList()));
                    }
            }

            // Lookup order is accents, then large operators, then named symbols. A name found in
            // more than one table resolves to the first.
            if (MathSymbols.Accents.TryGetValue(name, out var accent))
                return new MathAtom(MathAtomType.Ordinary, new AccentNucleus(ParseScriptGroup(depth + 1), accent.Codepoint, accent.Stretchy));

            if (MathSymbols.LargeOperators.TryGetValue(name, out var largeOperator))
            {
                // "sum", "prod" and "coprod" are created with Limits false; every other large
                // operator gets Limits true.
                var stacked = name == "sum" || name == "prod" || name == "coprod";
                return new MathAtom(MathAtomType.Operator, new LargeOperatorNucleus(largeOperator, limits: !stacked));
            }

            if (MathSymbols.Named.TryGetValue(name, out var named))
                return new MathAtom(named.Type, new SymbolNucleus(named.Codepoint));

            _report.Add("escape-unknown", @"Unknown macro \" + name, start);
            return null;
        }

        /// <summary>Parses "\begin{name} ... \end{name}" (after the "\begin"): the registered matrix
        /// environments (the aligned ones right/left, the others centered) and the arrow diagram; anything
        /// else is recorded and skipped. Depth capped like every other nesting level.</summary>
        private MathAtom ParseEnvironment(int depth, int start)
        {
            var name = ReadBraceArgument();
            if (name == "CD")
                return ParseDiagram(depth, start);
            // The value is the optional pair of brackets. Null means the matrix is returned
            // without a fence.
            if (!MathSymbols.MatrixEnvironments.TryGetValue(name, out var brackets))
            {
                _report.Add("escape-unknown", $@"Unknown environment ""\begin{{{name}}}"" was skipped.", start);
                return null;
            }

            var rows = new List<IReadOnlyList<MathList>>();
            var row = new List<MathList>();
            var closed = false;
            while (_i < _text.Length)
            {
                row.Add(ParseList(depth + 1, Terminators.Cell));
                SkipWhitespace();
                if (_i >= _text.Length)
                    break;
                if (_text[_i] == '&')
                {
                    _i++;
                    continue;
                }

                if (StartsWith(@"\\"))
                {
                    _i += 2;
                    rows.Add(row);
                    row = new List<MathList>();
                    continue;
                }

                if (ReadControlName() == "end")
                {
                    _i += 1 + @"end".Length;
                    var closing = ReadBraceArgument();
                    if (!string.Equals(closing, name, StringComparison.Ordinal))
                        _report.Add("env-mismatch", name, start);
                    closed = true;
                    break;
                }

                // Any other stopper (such as "}") ends the environment without consuming it. It
                // counts as unclosed, and the enclosing list handles the "}".
                break;
            }

            if (!closed)
                _report.Add("env-mismatch", name, start);
            // A trailing "\\" before "\end" leaves one empty cell; that row is dropped. "a & b \\
            // \end{matrix}" gives one row.
            if (row.Count > 1 || row.Count == 1 && row[0].Atoms.Count > 0)
                rows.Add(row);
            // MatrixNucleus rejects an empty row set, so no atom is produced at all.
            if (rows.Count == 0)
                return null;
            var alignment = MathSymbols.AlignedEnvironments.Contains(name)
                ? MatrixAlignment.Aligned
                : MatrixAlignment.Center;
            var content = new MathList();
            content.Add(new MathAtom(MathAtomType.Inner, new MatrixNucleus(rows, alignment)));
            return brackets.HasValue
                ? new MathAtom(MathAtomType.Inner, new DelimitedNucleus(content, brackets.Value.Open, brackets.Value.Close))
                : content.Atoms[0];
        }

        /// <summary>Parses a braced argument whose rows are separated by "\\", one cell per row; empty rows are
        /// dropped. Without a brace, a single script group forms the only row.</summary>
        private List<IReadOnlyList<MathList>> ParseRow(int level)
        {
            var cells = new List<IReadOnlyList<MathList>>();
            SkipWhitespace();
            if (_i >= _text.Length || _text[_i] != '{')
            {
                var single = ParseScriptGroup(level);
                if (single.Atoms.Count > 0)
                    cells.Add([single]);
                return cells;
            }

            _i++; // the opening "{"
            while (_i < _text.Length)
            {
                var cell = ParseList(level, Terminators.None);
                if (cell.Atoms.Count > 0)
                    cells.Add([cell]);
                SkipWhitespace();
                if (_i >= _text.Length || !StartsWith(@"\\"))
                    break;
                _i += 2;
            }

            ExpectChar('}');
            return cells;
        }

        /// <summary>Parses the body of an arrow diagram up to "\end" (consumed): rows separated by "\\",
        /// each "@" command an arrow cell, every other token a cell of its own.</summary>
        private MathAtom ParseDiagram(int depth, int start)
        {
            if (depth > MaxDepth)
            {
                _report.Add("unparsed-tail", "The nested structure is deeper than %1 levels and was cut off.", _i);
                return null;
            }

            var rows = new List<IReadOnlyList<MathList>>();
            var row = new List<MathList>();
            var closed = false;
            while (_i < _text.Length)
            {
                SkipWhitespace();
                if (_i >= _text.Length)
                    break;
                // "\\" must be tested before the "\end" check, because ReadControlName sees "\\"
                // as an empty name.
                if (StartsWith(@"\\"))
                {
                    _i += 2;
                    rows.Add(row);
                    row = new List<MathList>();
                    continue;
                }

                if (ReadControlName() == "end")
                {
                    _i += 1 + @"end".Length;
                    if (!string.Equals(ReadBraceArgument(), "CD", StringComparison.Ordinal))
                        _report.Add("env-mismatch", "CD", start);
                    closed = true;
                    break;
                }

                if (_text[_i] == '@')
                {
                    row.Add(ParseDiagramArrow(depth));
                    continue;
                }

                // Every token other than an arrow takes a cell of its own, so cells keep their
                // column positions.
                var cell = new MathList();
                var atom = ParseAtom(depth + 1);
                if (atom != null)
                    cell.Add(atom);
                row.Add(cell);
            }

            if (!closed)
                _report.Add("env-mismatch", "CD", start);
            if (row.Count > 0)
                rows.Add(row);
            if (rows.Count == 0)
                return null;
            return new MathAtom(MathAtomType.Inner, new MatrixNucleus(rows, MatrixAlignment.Center));
        }

        /// <summary>Parses one "@" command of an arrow diagram: "@." (empty), "@=" and "@|" (double lines) or
        /// an arrow "@&gt;", "@&lt;", "@A", "@V" with its labels up to the third arrow character.</summary>
        private MathList ParseDiagramArrow(int depth)
        {
            var cell = new MathList();
            // An unknown kind character after "@" (the default case) is left unconsumed and is
            // read next as an ordinary token.
            _i++; // the "@"
            if (_i >= _text.Length)
                return cell;
            var kind = _text[_i];
            switch (kind)
            {
                case '.':
                    _i++;
                    return cell;

                case '=':
                    _i++;
                    cell.Add(new MathAtom(MathAtomType.Relation, new SymbolNucleus('=')));
                    return cell;

                case '|':
                    _i++;
                    cell.Add(new MathAtom(MathAtomType.Relation, new SymbolNucleus(0x2016)));
                    return cell;

                case '<':
                case '>':
                case 'A':
                case 'V':
                    {
                        var labels = new List<string>();
                        var current = new StringBuilder();
                        var count = 0;
                        // Labels are the texts between arrow characters. "@>a>b>" gives ["", "a",
                        // "b"]: "a" becomes the superscript and "b" the subscript. Without a third
                        // arrow character, reading runs to the end of the text.
                        while (_i < _text.Length && count < 3)
                        {
                            var c = _text[_i];
                            if (c == kind)
                            {
                                count++;
                                labels.Add(current.ToString());
                                current.Clear();
                            }
                            else
                            {
                                current.Append(c);
                            }

                            _i++;
                        }

                        var arrow = kind switch
                        {
                            '>' => 0x27F6,
                            '<' => 0x27F5,
                            'V' => 0x2193,
                            _ => 0x2191,
                        };
                        var atom = new MathAtom(MathAtomType.Relation, new SymbolNucleus(arrow));
                        if (labels.Count > 1 && labels[1].Trim().Length > 0)
                            atom.Superscript = ParseNested(labels[1], depth);
                        if (labels.Count > 2 && labels[2].Trim().Length > 0)
                            atom.Subscript = ParseNested(labels[2], depth);
                        cell.Add(atom);
                        return cell;
                    }

                default:
                    return cell;
            }
        }

        /// <summary>Parses a label on its own; its issues are not reported.</summary>
        private MathList ParseNested(string text, int depth)
        {
            // A separate cursor keeps label offsets relative to the label, which is why its report
            // is dropped. The depth carries on, so the cap still counts the whole nesting.
            var nested = new Cursor(text.Trim(), new FormulaReport());
            return nested.ParseList(depth + 1, Terminators.None);
        }

        /// <summary>Reads a delimiter argument: an escape code, a "." for none, else the char.</summary>
        private int ReadDelimiter()
        {
            SkipWhitespace();
            // 0 means no delimiter, the same as ".".
            if (_i >= _text.Length)
                return 0;
            if (_text[_i] == '\\')
            {
                var start = _i;
                var name = ReadControlName();
                _i += 1 + name.Length;
                // For a non-letter escape such as "\{" or "\|", the character after the backslash
                // is the delimiter.
                if (name.Length == 0 && _i < _text.Length)
                    return _text[_i++]; // stray backslash: the next character is the delimiter
                if (MathSymbols.Delimiters.TryGetValue(name, out var codepoint))
                    return codepoint;
                _report.Add("escape-unknown", @"Unknown macro \" + name, start);
                return 0;
            }

            var c = _text[_i++];
            return c == '.' ? 0 : c;
        }

        /// <summary>Reads "{name}" (balanced-free: stops at the next "}"); empty when there is no brace,
        /// empty + issue when it is not closed.</summary>
        private string ReadBraceArgument()
        {
            SkipWhitespace();
            if (_i >= _text.Length || _text[_i] != '{')
                return string.Empty;
            // This is not balanced: "{a{b}c}" yields "a{b" and leaves "c}" in the text.
            var end = _text.IndexOf('}', _i);
            if (end < 0)
            {
                _report.Add("expected", _text.Substring(_i), _i);
                // An unclosed brace consumes the rest of the text.
                _i = _text.Length;
                return string.Empty;
            }

            var name = _text.Substring(_i + 1, end - (_i + 1));
            _i = end + 1;
            return name;
        }

        /// <summary>Reads the control word (letters only) after a "\" without consuming; empty if there is none.</summary>
        private string ReadControlName()
        {
            if (_i >= _text.Length || _text[_i] != '\\')
                return string.Empty;
            int end = _i + 1;
            // char.IsLetter also accepts non-ASCII letters, so those become part of the control
            // word.
            while (end < _text.Length && char.IsLetter(_text[end]))
                end++;
            return _text.Substring(_i + 1, end - (_i + 1));
        }

        private bool StartsWith(string prefix)
        {
            // The length check comes first, so the compare never reads past the end.
            return _i + prefix.Length <= _text.Length && string.CompareOrdinal(_text, _i, prefix, 0, prefix.Length) == 0;
        }

        private void ExpectChar(char c)
        {
            SkipWhitespace();
            if (_i < _text.Length && _text[_i] == c)
            {
                _i++;
                return;
            }

            // A missing character is reported but not consumed. The position is clamped so it
            // never exceeds the text length.
            _report.Add("expected", c.ToString(CultureInfo.InvariantCulture), Math.Min(_i, _text.Length));
        }

        private void SkipWhitespace()
        {
            while (_i < _text.Length && char.IsWhiteSpace(_text[_i]))
                _i++;
        }
    }
}
