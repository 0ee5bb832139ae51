namespace AlnoTo.Layout.Formel;

/// <summary>The atom's body. One of the built-in variants below. Immutable: holders may share the same
/// nucleus between formulas.</summary>
public abstract class MathNucleus
{
    /// <summary>
    /// private protected restricts derived nuclei to this assembly, keeping the set of variants
    /// closed.
    /// </summary>
    private protected MathNucleus()
    {
    }
}

/// <summary>A single math character (variable, digit, math symbol).</summary>
public sealed class SymbolNucleus : MathNucleus
{
    private readonly int _codepoint;

    public SymbolNucleus(int codepoint)
    {
        _codepoint = codepoint;
    }

    public int Codepoint => _codepoint;
}

/// <summary>A grouping: the content is laid out on its own, with its own atom rules, as a unit.</summary>
public sealed class ListNucleus : MathNucleus
{
    private readonly MathList _list;

    public ListNucleus(MathList list)
    {
        ArgumentNullException.ThrowIfNull(list);
        _list = list;
    }

    public MathList List => _list;
}

/// <summary>A fraction: numerator over denominator separated by a horizontal rule (omitted for the non-rule
/// flavor behind "\binom", which encloses the fraction in parentheses instead).</summary>
public sealed class FractionNucleus : MathNucleus
{
    private readonly MathList _numerator;
    private readonly MathList _denominator;
    private readonly bool _hasRule;

    public FractionNucleus(MathList numerator, MathList denominator, bool hasRule = true)
    {
        ArgumentNullException.ThrowIfNull(numerator);
        ArgumentNullException.ThrowIfNull(denominator);
        _numerator = numerator;
        _denominator = denominator;
        _hasRule = hasRule;
    }

    public MathList Numerator => _numerator;

    public MathList Denominator => _denominator;

    public bool HasRule => _hasRule;
}

/// <summary>A radical sign over a radicand, with an optional degree (e.g. the third root in "\sqrt[3]{x}").</summary>
public sealed class RadicalNucleus : MathNucleus
{
    private readonly MathList _radicand;
    private readonly MathList _degree;

    /// <summary>
    /// A null degree means a plain square root with no index.
    /// </summary>
    public RadicalNucleus(MathList radicand, MathList degree = null)
    {
        ArgumentNullException.ThrowIfNull(radicand);
        _radicand = radicand;
        _degree = degree;
    }

    public MathList Radicand => _radicand;

    public MathList Degree => _degree;
}

/// <summary>Content fenced by two variable-size delimiters; a codepoint of 0 denotes the "." placeholder
/// or a missing "\right".</summary>
public sealed class DelimitedNucleus : MathNucleus
{
    private readonly MathList _content;
    private readonly int _openCodepoint;
    private readonly int _closeCodepoint;

    public DelimitedNucleus(MathList content, int openCodepoint, int closeCodepoint)
    {
        ArgumentNullException.ThrowIfNull(content);
        _content = content;
        _openCodepoint = openCodepoint;
        _closeCodepoint = closeCodepoint;
    }

    public MathList Content => _content;

    public int OpenCodepoint => _openCodepoint;

    public int CloseCodepoint => _closeCodepoint;
}

/// <summary>A big operator (∑ ∏ ∫ …) with optional lower and upper limits.</summary>
public sealed class LargeOperatorNucleus : MathNucleus
{
    private readonly int _codepoint;
    private readonly MathList _lowerLimit;
    private readonly MathList _upperLimit;
    private readonly bool _limits;

    /// <summary>
    /// Limits cannot be changed after construction; a new script rebuilds the nucleus (see
    /// AttachScript).
    /// </summary>
    public LargeOperatorNucleus(int codepoint, MathList lowerLimit = null, MathList upperLimit = null, bool limits = true)
    {
        _codepoint = codepoint;
        _lowerLimit = lowerLimit;
        _upperLimit = upperLimit;
        _limits = limits;
    }

    public int Codepoint => _codepoint;

    public MathList LowerLimit => _lowerLimit;

    public MathList UpperLimit => _upperLimit;

    public bool Limits => _limits;
}

/// <summary>A mark drawn over its base.</summary>
public sealed class AccentNucleus : MathNucleus
{
    private readonly MathList _base;
    private readonly int _accentCodepoint;
    private readonly bool _stretchy;

    public AccentNucleus(MathList baseList, int accentCodepoint, bool stretchy = false)
    {
        ArgumentNullException.ThrowIfNull(baseList);
        _base = baseList;
        _accentCodepoint = accentCodepoint;
        _stretchy = stretchy;
    }

    public MathList Base => _base;

    public int AccentCodepoint => _accentCodepoint;

    /// <summary>Whether the accent widens to the base.</summary>
    public bool Stretchy => _stretchy;
}

/// <summary>A straight rule over (or under) a math list — the TeX overline/underline, the nucleus for
/// <c>\overline</c> and <c>\underline</c>.</summary>
public sealed class BarNucleus : MathNucleus
{
    private readonly MathList _base;
    private readonly bool _over;

    /// <param name="over">True over the base (default), false under it.</param>
    public BarNucleus(MathList baseList, bool over = true)
    {
        ArgumentNullException.ThrowIfNull(baseList);
        _base = baseList;
        _over = over;
    }

    public MathList Base => _base;

    /// <summary>Whether the rule sits over the base (true) or under it.</summary>
    public bool Over => _over;
}

/// <summary>A rectangular arrangement of cells (the \begin{matrix} family and similar);
/// <see cref="Alignment"/> decides how each column aligns its cells.</summary>
public sealed class MatrixNucleus : MathNucleus
{
    private readonly IReadOnlyList<IReadOnlyList<MathList>> _rows;
    private readonly MatrixAlignment _alignment;

    /// <summary>Fails fast on an absent or empty row set.</summary>
    /// <param name="rows">One list per row; ragged rows are shorter, missing cells are empty.</param>
    public MatrixNucleus(IReadOnlyList<IReadOnlyList<MathList>> rows, MatrixAlignment alignment = MatrixAlignment.Center)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Every row must have at least one cell. This also guarantees that ColumnCount's Max never
        // sees an empty sequence.
        if (rows.Count == 0 || rows.Any(b => b == null || b.Count == 0))
            throw new ArgumentException("The matrix is empty.", nameof(rows));
        _rows = rows;
        _alignment = alignment;
    }

    public IReadOnlyList<IReadOnlyList<MathList>> Rows => _rows;

    public MatrixAlignment Alignment => _alignment;

    /// <summary>The width of the widest row in cells.</summary>
    public int ColumnCount => Rows.Max(b => b.Count);
}
