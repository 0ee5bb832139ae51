/*
 * Parses one arithmetic expression in a single variable by recursive descent and compiles it into
 * nested delegates, so the text is read once and each Evaluate call only runs closures. TryParse
 * creates a Leser that works through the precedence levels from lowest to highest: Ausdruck,
 * Produkt, Vorzeichen, Potenz, Grundform. Each level advances the shared cursor and returns null
 * on any mismatch. A shared depth counter bounds recursion through parentheses, signs and
 * exponents. Parsing succeeds only when the whole input is consumed, and Evaluate maps thrown
 * arithmetic exceptions to NaN.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Wellavik.PDFTools.Latex;

/// <summary>
/// Leichter, sicherer Auswerter für <c>plot</c>-Ausdrücke in der TikZ-Dialektform: Funktionen von <c>x</c> mit dem
/// üblichen Operatorvorrang (<c>^</c> rechtsassoziativ, <c>* /</c>, <c>+ -</c>, Klammern, einstelliges Vorzeichen),
/// gängigen Funktionen und den Konstanten <c>pi</c>/<c>e</c>. Bewusst <b>kein</b> Codeauswerter: es gibt keine
/// Zuweisungen, keine Ablaufsteuerung und keinerlei Aufruf nach außen – genau ein Ausdruck wird als reine Funktion
/// von <c>x</c> ausgewertet. Ein fehlgeschlagenes <see cref="TryParse"/> ist kein Fehler, sondern bedeutet, dass ein
/// Koordinatenliste-<c>plot</c> versucht werden sollte.
/// </summary>
internal sealed class TikzExpression
{
    /// <summary>
    /// The compiled delegate tree holds no parser state, so one instance can be evaluated
    /// repeatedly for any x.
    /// </summary>
    private readonly Func<double, double> _auswertung;

    private TikzExpression(Func<double, double> auswertung)
    {
        _auswertung = auswertung;
    }

    /// <summary>Erkennt einen reinen Funktionsausdruck: <c>sin(deg(2*x)) + x^2/3</c>.</summary>
    public static bool TryParse(string source, out TikzExpression? expression, IReadOnlyCollection<string>? variables = null)
    {
        expression = null;
        if (string.IsNullOrWhiteSpace(source))
        {
            return false;
        }
        // Every name in variables is bound to the same single input value. Without a list, only
        // "x" is accepted.
        var leser = new Leser(source, variables);
        var auswertung = leser.Ausdruck();
        // Requiring the cursor at the end rejects trailing text: "x 2" parses x and then stops
        // short. A coordinate list such as "(1,2)" fails earlier, because the comma leaves the
        // bracket unclosed.
        if (auswertung is null || !leser.AmEnde)
        {
            return false;
        }
        expression = new TikzExpression(auswertung);
        return true;
    }

    public double Evaluate(double x)
    {
        try
        {
            // Most double arithmetic yields NaN or infinity instead of throwing. The catch covers
            // calls that do throw, such as Math.Sign on NaN, so one bad sample gives NaN instead
            // of an exception.
            return _auswertung(x);
        }
        catch (ArithmeticException)
        {
            return double.NaN;
        }
    }

    /// <summary>
    /// A single-use cursor over the source: _pos only moves forward, and each rule skips its own
    /// leading whitespace.
    /// </summary>
    private sealed class Leser
    {
        // Schutz gegen absurdes Verschachteln (Hostile / versehentlicher Code statt Ausdruck).
        private const int MaxTiefe = 64;
        private readonly string _s;
        /// <summary>
        /// Variable names are matched ignoring case and are checked before the constants pi and e.
        /// Listing "e" as a variable therefore makes e the input.
        /// </summary>
        private readonly HashSet<string> _variablen;
        private int _pos;
        /// <summary>
        /// Raised by Ausdruck and Verschachtelt and lowered in their finally blocks, so it returns
        /// to its previous value on every exit path, including null returns.
        /// </summary>
        private int _tiefe;

        public Leser(string quelle, IReadOnlyCollection<string>? variablen)
        {
            _s = quelle;
            // An empty list is treated like null and falls back to the single name "x".
            _variablen = variablen is { Count: > 0 }
                ? new HashSet<string>(variablen, StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "x" };
        }

        public bool AmEnde
        {
            get
            {
                // Skipping whitespace first lets trailing blanks count as the end.
                Leerraum();
                return _pos >= _s.Length;
            }
        }

        // Summe: Produkt ( (+|-) Produkt )*
        public Func<double, double>? Ausdruck()
        {
            // Every parenthesised group and every function argument re-enters here, so nesting is
            // capped at 64. Deeper input returns null instead of exhausting the stack.
            _tiefe++;
            if (_tiefe > MaxTiefe)
            {
                return null;
            }
            try
            {
                var links = Produkt();
                if (links is null)
                {
                    return null;
                }
                while (true)
                {
                    Leerraum();
                    if (_pos >= _s.Length || (_s[_pos] != '+' && _s[_pos] != '-'))
                    {
                        return links;
                    }
                    var plus = _s[_pos] == '+';
                    _pos++;
                    var rechts = Produkt();
                    if (rechts is null)
                    {
                        return null;
                    }
                    // Copying into a and b is needed because links is reassigned below; a lambda
                    // capturing links itself would end up calling itself. The loop builds
                    // left-associative chains: "1-2-3" becomes (1-2)-3 = -4.
                    var a = links;
                    var b = rechts;
                    links = plus ? x => a(x) + b(x) : x => a(x) - b(x);
                }
            }
            finally
            {
                _tiefe--;
            }
        }

        // Produkt: Vorzeichen ( (*|/) Vorzeichen )*
        private Func<double, double>? Produkt()
        {
            var links = Vorzeichen();
            if (links is null)
            {
                return null;
            }
            while (true)
            {
                Leerraum();
                if (_pos >= _s.Length || (_s[_pos] != '*' && _s[_pos] != '/'))
                {
                    return links;
                }
                var mal = _s[_pos] == '*';
                _pos++;
                var rechts = Vorzeichen();
                if (rechts is null)
                {
                    return null;
                }
                // Same capture copy as in Ausdruck. Division follows IEEE rules, so 1/0 gives
                // infinity and 0/0 gives NaN, not an exception.
                var a = links;
                var b = rechts;
                links = mal ? x => a(x) * b(x) : x => a(x) / b(x);
            }
        }

        // Potenz ist rechtsassoziativ: 2^3^2 == 2^(3^2).
        private Func<double, double>? Potenz()
        {
            var basis = Grundform();
            if (basis is null)
            {
                return null;
            }
            Leerraum();
            // Without a following ^ the base is returned alone, so "2" stays a plain number.
            if (_pos >= _s.Length || _s[_pos] != '^')
            {
                return basis;
            }
            _pos++;
            // Recursing through Vorzeichen into Potenz makes ^ right-associative and lets the exponent carry a sign:
            // 2^-1 gives 0.5.
            var exponent = Verschachtelt(Vorzeichen);
            if (exponent is null)
            {
                return null;
            }
            var a = basis;
            var b = exponent;
            // Math.Pow with a negative base and a fractional exponent, for example (-8)^(1/3),
            // yields NaN.
            return x => Math.Pow(a(x), b(x));
        }

        // einstelliges Vorzeichen: -x^2 == -(x^2) wie in der Mathematik üblich
        private Func<double, double>? Vorzeichen()
        {
            Leerraum();
            // Signs may repeat, so "--x" is x. Each sign costs one depth level through
            // Verschachtelt.
            if (_pos < _s.Length && (_s[_pos] == '-' || _s[_pos] == '+'))
            {
                var minus = _s[_pos] == '-';
                _pos++;
                var innen = Verschachtelt(Vorzeichen);
                if (innen is null)
                {
                    return null;
                }
                // Unary plus returns the operand unchanged.
                return minus ? (x => -innen(x)) : innen;
            }
            // Because the sign is taken before Potenz, -x^2 at x = 3 gives -9, while (-x)^2 gives
            // 9.
            return Potenz();
        }

        private Func<double, double>? Grundform()
        {
            Leerraum();
            if (_pos >= _s.Length)
            {
                return null;
            }
            if (_s[_pos] == '(')
            {
                _pos++;
                var innen = Ausdruck();
                Leerraum();
                // A missing closing bracket or an empty pair "()" fails here.
                if (innen is null || _pos >= _s.Length || _s[_pos] != ')')
                {
                    return null;
                }
                _pos++;
                return innen;
            }
            // A leading dot is allowed, so ".5" reads as 0.5.
            if (char.IsAsciiDigit(_s[_pos]) || _s[_pos] == '.')
            {
                return Zahl();
            }
            if (char.IsAsciiLetter(_s[_pos]))
            {
                return Bezeichner();
            }
            return null;
        }

        private Func<double, double>? Zahl()
        {
            var start = _pos;
            // Digits and dots are taken greedily; "1.2.3" is consumed whole and then rejected by
            // double.TryParse.
            while (_pos < _s.Length && (char.IsAsciiDigit(_s[_pos]) || _s[_pos] == '.'))
            {
                _pos++;
            }
            // An exponent part is consumed only when digits follow, optionally signed. "1e-3"
            // becomes 0.001, while in "2e" only "2" is read and the e is left unconsumed.
            if (_pos < _s.Length && (_s[_pos] == 'e' || _s[_pos] == 'E'))
            {
                var probe = _pos + 1;
                if (probe < _s.Length && (_s[probe] == '+' || _s[probe] == '-'))
                {
                    probe++;
                }
                if (probe < _s.Length && char.IsAsciiDigit(_s[probe]))
                {
                    _pos = probe;
                    while (_pos < _s.Length && char.IsAsciiDigit(_s[_pos]))
                    {
                        _pos++;
                    }
                }
            }
            // Invariant culture keeps the dot as decimal separator whatever the system locale.
            if (!double.TryParse(_s[start.._pos], NumberStyles.Float, CultureInfo.InvariantCulture, out var wert))
            {
                return null;
            }
            // The value is fixed at parse time; the delegate ignores x.
            return _ => wert;
        }

        private Func<double, double>? Bezeichner()
        {
            var start = _pos;
            // After the initial letter checked in Grundform, digits and underscores may follow, as
            // in "log10".
            while (_pos < _s.Length && (char.IsAsciiLetterOrDigit(_s[_pos]) || _s[_pos] == '_'))
            {
                _pos++;
            }
            var name = _s[start.._pos];
            Leerraum();
            // Whitespace between name and bracket is allowed, so "sin (x)" is still a call.
            if (_pos >= _s.Length || _s[_pos] != '(')
            {
                // Konstante / Variable – muss bekannt sein (kein "alles, was keine Zahl ist, ist fein").
                if (_variablen.Contains(name))
                {
                    // Every accepted variable name yields the identity, so with variables
                    // {"t","u"} both names read the same input.
                    return x => x;
                }
                // Any other bare name returns null and fails the whole parse.
                return name.ToLowerInvariant() switch
                {
                    "pi" => _ => Math.PI,
                    "e" => _ => Math.E,
                    _ => null,
                };
            }
            _pos++;
            var args = new List<Func<double, double>>();
            Leerraum();
            // An empty argument list is accepted here, but Funktion has no zero-argument entries,
            // so "pi()" fails.
            if (_pos < _s.Length && _s[_pos] == ')')
            {
                _pos++;
            }
            else
            {
                while (true)
                {
                    // Arguments are full expressions separated by commas: min(x, 2*x) collects two
                    // delegates.
                    var argument = Ausdruck();
                    if (argument is null)
                    {
                        return null;
                    }
                    args.Add(argument);
                    Leerraum();
                    if (_pos < _s.Length && _s[_pos] == ',')
                    {
                        _pos++;
                        continue;
                    }
                    if (_pos < _s.Length && _s[_pos] == ')')
                    {
                        _pos++;
                        break;
                    }
                    return null;
                }
            }
            // Lowercasing makes function names case-insensitive, so "SIN(x)" works like "sin(x)".
            return Funktion(name.ToLowerInvariant(), args);
        }

        private static Func<double, double>? Funktion(string name, List<Func<double, double>> args)
        {
            // A function is chosen by name and argument count together; a known name with the
            // wrong count, such as sin(x, 1), returns null.
            if (args.Count == 1)
            {
                var a = args[0];
                // The trigonometric functions take degrees, and the inverse ones return degrees:
                // sin(30) gives 0.5 and asin(1) gives 90. At x = pi/4, sin(deg(2*x)) evaluates
                // sin(90°) = 1. round sends midpoints away from zero, so 2.5 becomes 3 and -2.5
                // becomes -3.
                return name switch
                {
                    "sin" => x => Math.Sin(a(x) * (Math.PI / 180)),
                    "cos" => x => Math.Cos(a(x) * (Math.PI / 180)),
                    "tan" => x => Math.Tan(a(x) * (Math.PI / 180)),
                    "asin" => x => Math.Asin(a(x)) * (180 / Math.PI),
                    "acos" => x => Math.Acos(a(x)) * (180 / Math.PI),
                    "atan" => x => Math.Atan(a(x)) * (180 / Math.PI),
                    "sinh" => x => Math.Sinh(a(x)),
                    "cosh" => x => Math.Cosh(a(x)),
                    "tanh" => x => Math.Tanh(a(x)),
                    "exp" => x => Math.Exp(a(x)),
                    "ln" => x => Math.Log(a(x)),
                    "log" or "log10" => x => Math.Log10(a(x)),
                    "log2" => x => Math.Log2(a(x)),
                    "sqrt" => x => Math.Sqrt(a(x)),
                    "abs" => x => Math.Abs(a(x)),
                    "sign" => x => Math.Sign(a(x)),
                    "floor" => x => Math.Floor(a(x)),
                    "ceil" => x => Math.Ceiling(a(x)),
                    "round" => x => Math.Round(a(x), MidpointRounding.AwayFromZero),
                    // pgfplots' `deg` wandelt Bogenmaß in Grad um: sin(deg(2*x)) läuft im Bogenmaß.
                    "deg" => x => a(x) * (180 / Math.PI),
                    "rad" => x => a(x) * (Math.PI / 180),
                    _ => null,
                };
            }
            if (args.Count == 2)
            {
                var a = args[0];
                var b = args[1];
                // mod uses the C# remainder, whose sign follows the dividend, so mod(-7, 3) gives
                // -1. atan2 returns degrees: atan2(1, 1) gives 45.
                return name switch
                {
                    "min" => x => Math.Min(a(x), b(x)),
                    "max" => x => Math.Max(a(x), b(x)),
                    "pow" => x => Math.Pow(a(x), b(x)),
                    "mod" => x => a(x) % b(x),
                    "atan2" => x => Math.Atan2(a(x), b(x)) * (180 / Math.PI),
                    _ => null,
                };
            }
            return null;
        }

        // Rekursive Teilregeln (Vorzeichen, Exponent) zählen gegen dieselbe Verschachtelungsgrenze wie Klammern.
        private Func<double, double>? Verschachtelt(Func<Func<double, double>?> teil)
        {
            // Uses the same depth bookkeeping as Ausdruck. When the limit is already exceeded, the
            // rule is never called.
            _tiefe++;
            try
            {
                return _tiefe > MaxTiefe ? null : teil();
            }
            finally
            {
                _tiefe--;
            }
        }

        private void Leerraum()
        {
            // char.IsWhiteSpace also skips tabs and line breaks.
            while (_pos < _s.Length && char.IsWhiteSpace(_s[_pos]))
            {
                _pos++;
            }
        }
    }
}
