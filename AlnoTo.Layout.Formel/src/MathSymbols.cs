using System.Collections.Frozen;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace AlnoTo.Layout.Formel;

/// <summary>The symbol vocabulary of <see cref="LatexMathParser"/>: control word to codepoint and atom
/// kind. The symbols come from the unicode-math symbol table (unicode-math-table.tex, Debian package
/// texlive-latex-recommended), embedded as a resource; the environments follow amsmath.</summary>
public static class MathSymbols
{
    private const string Resource = "AlnoTo.Layout.Formel.MathSymbols.unicode-math-table.tex";

    /// <summary>
    /// One table line: <c>\UnicodeMathSymbol{"0003D}{\equal }{\mathrel}{equals sign r:}%</c>.
    /// </summary>
    private static readonly Regex Line = new Regex(
        @"^\\UnicodeMathSymbol\{""(?<cp>[0-9A-Fa-f]+)\}\{\\(?<name>[A-Za-z]+)\s*\}\{\\(?<cls>[A-Za-z]+)\}\{(?<text>.*)\}%\s*$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The description may start with the other names of the symbol, e.g. "/leq /le r: ...".
    /// </summary>
    private static readonly Regex OtherNames = new Regex(@"^(?<names>(?:/[A-Za-z]+ )+)(?:[a-z]:|-|$)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Characters that unicode-math maps to another math symbol (its <c>\__um_remap_symbols:</c>):
    /// the kind of the target applies.
    /// </summary>
    private static readonly FrozenDictionary<char, int> Remapped = new Dictionary<char, int>
    {
        ['-'] = 0x2212,
        ['*'] = 0x2217,
    }.ToFrozenDictionary();

    private static readonly Lazy<Tables> Data = new Lazy<Tables>(Load);

    /// <summary>Accents by name; wide accents stretch to their base.</summary>
    public static IReadOnlyDictionary<string, (int Codepoint, bool Stretchy)> Accents => Data.Value.Accents;

    /// <summary>Large operators by name.</summary>
    public static IReadOnlyDictionary<string, int> LargeOperators => Data.Value.LargeOperators;

    /// <summary>Every other symbol by name, with its atom kind.</summary>
    public static IReadOnlyDictionary<string, (MathAtomType Type, int Codepoint)> Named => Data.Value.Named;

    /// <summary>Delimiters for "\left" and "\right" by name.</summary>
    public static IReadOnlyDictionary<string, int> Delimiters => Data.Value.Delimiters;

    /// <summary>The matrix environments with their fence pair; null for none, 0 for an open side.</summary>
    public static IReadOnlyDictionary<string, (int Open, int Close)?> MatrixEnvironments { get; } =
        new Dictionary<string, (int Open, int Close)?>(StringComparer.Ordinal)
        {
            ["matrix"] = null,
            ["smallmatrix"] = null,
            ["pmatrix"] = ('(', ')'),
            ["bmatrix"] = ('[', ']'),
            ["Bmatrix"] = ('{', '}'),
            ["vmatrix"] = ('|', '|'),
            ["Vmatrix"] = (0x2016, 0x2016),
            ["cases"] = ('{', 0),
            ["gathered"] = null,
            ["aligned"] = null,
            ["align"] = null,
            ["align*"] = null,
            ["split"] = null,
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>The environments whose columns align right and left in turn.</summary>
    public static IReadOnlySet<string> AlignedEnvironments { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "aligned", "align", "align*", "split" }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>The atom kind of a plain character; characters without an entry are ordinary.</summary>
    public static MathAtomType TypeOf(char character)
    {
        int codepoint = Remapped.TryGetValue(character, out int target) ? target : character;
        return Data.Value.Kinds.TryGetValue(codepoint, out MathAtomType type) ? type : MathAtomType.Ordinary;
    }

    private sealed record Tables(
        IReadOnlyDictionary<string, (int Codepoint, bool Stretchy)> Accents,
        IReadOnlyDictionary<string, int> LargeOperators,
        IReadOnlyDictionary<string, (MathAtomType Type, int Codepoint)> Named,
        IReadOnlyDictionary<string, int> Delimiters,
        IReadOnlyDictionary<int, MathAtomType> Kinds);

    private static Tables Load()
    {
        var accents = new Dictionary<string, (int Codepoint, bool Stretchy)>(StringComparer.Ordinal);
        var largeOperators = new Dictionary<string, int>(StringComparer.Ordinal);
        var named = new Dictionary<string, (MathAtomType Type, int Codepoint)>(StringComparer.Ordinal);
        var delimiters = new Dictionary<string, int>(StringComparer.Ordinal);
        var kinds = new Dictionary<int, MathAtomType>();
        var others = new List<(string Name, string Cls, int Codepoint)>();

        using Stream stream = typeof(MathSymbols).Assembly.GetManifestResourceStream(Resource)
            ?? throw new InvalidOperationException("The math symbol table is missing: " + Resource);
        using var reader = new StreamReader(stream);
        while (reader.ReadLine() is { } text)
        {
            Match m = Line.Match(text);
            if (!m.Success)
                continue;
            int codepoint = int.Parse(m.Groups["cp"].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            string cls = m.Groups["cls"].Value;
            Add(m.Groups["name"].Value, cls, codepoint);
            kinds.TryAdd(codepoint, KindOf(cls));

            Match more = OtherNames.Match(m.Groups["text"].Value);
            if (more.Success)
            {
                foreach (string other in more.Groups["names"].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    others.Add((other.Substring(1), cls, codepoint));
            }

            // The upright Greek letters ("\mupalpha") also answer to the plain letter name ("\alpha").
            string name = m.Groups["name"].Value;
            if (name.StartsWith("mup", StringComparison.Ordinal) && codepoint is >= 0x0370 and <= 0x03FF)
                others.Add((name.Substring(3), cls, codepoint));
        }

        // A name of its own wins over the same name given as another name of some other symbol.
        foreach ((string name, string cls, int codepoint) in others)
        {
            if (!accents.ContainsKey(name) && !largeOperators.ContainsKey(name) && !named.ContainsKey(name))
                Add(name, cls, codepoint);
        }

        return new Tables(accents, largeOperators, named, delimiters, kinds);

        void Add(string name, string cls, int codepoint)
        {
            switch (cls)
            {
                case "mathaccent":
                    accents.TryAdd(name, (codepoint, false));
                    break;
                case "mathaccentwide":
                    accents.TryAdd(name, (codepoint, true));
                    break;
                case "mathop":
                    largeOperators.TryAdd(name, codepoint);
                    break;
                case "mathopen":
                case "mathclose":
                case "mathfence":
                    delimiters.TryAdd(name, codepoint);
                    named.TryAdd(name, (KindOf(cls), codepoint));
                    break;
                case "mathord":
                case "mathalpha":
                case "mathbin":
                case "mathrel":
                case "mathpunct":
                    named.TryAdd(name, (KindOf(cls), codepoint));
                    break;
            }
        }
    }

    private static MathAtomType KindOf(string cls) => cls switch
    {
        "mathbin" => MathAtomType.Binary,
        "mathrel" => MathAtomType.Relation,
        "mathopen" => MathAtomType.Open,
        "mathclose" => MathAtomType.Close,
        "mathpunct" => MathAtomType.Punctuation,
        "mathop" => MathAtomType.Operator,
        _ => MathAtomType.Ordinary,
    };
}
