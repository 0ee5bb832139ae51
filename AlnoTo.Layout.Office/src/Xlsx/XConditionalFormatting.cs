/*
 * Immutable records describe conditional-formatting rules for a worksheet: colour scales, data
 * bars, icon sets and general rules, each tied to a range string in SqRef. XlsxFormatRule carries
 * an XlsxDifferentialFormat with the styling to apply, while the other rule records hold their
 * colours or icon set name directly. Each record has a Deconstruct matching its constructor, and
 * init accessors let callers set further values with object initializers or with-expressions.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout.Office.Xlsx;

public sealed record XlsxColorScaleRule
{
    /// <summary>
    /// MidColor defaults to null, so a scale can be built from the minimum and maximum colours
    /// alone.
    /// </summary>
    public XlsxColorScaleRule(string SqRef, IReadOnlyList<double> MinColor, IReadOnlyList<double> MaxColor, IReadOnlyList<double>? MidColor = null)
    {
        this.SqRef = SqRef;
        this.MinColor = MinColor;
        this.MaxColor = MaxColor;
        this.MidColor = MidColor;
    }

    public string SqRef { get; init; }

    /// <summary>
    /// Record equality compares these lists with the default comparer, which checks references, so
    /// two rules holding separate lists with the same numbers are not equal.
    /// </summary>
    public IReadOnlyList<double> MinColor { get; init; }

    public IReadOnlyList<double> MaxColor { get; init; }

    public IReadOnlyList<double>? MidColor { get; init; }

    public void Deconstruct(out string SqRef, out IReadOnlyList<double> MinColor, out IReadOnlyList<double> MaxColor, out IReadOnlyList<double>? MidColor)
    {
        SqRef = this.SqRef;
        MinColor = this.MinColor;
        MaxColor = this.MaxColor;
        MidColor = this.MidColor;
    }
}

public sealed record XlsxDataBarRule
{
    public XlsxDataBarRule(string SqRef, IReadOnlyList<double> Color)
    {
        this.SqRef = SqRef;
        this.Color = Color;
    }

    public string SqRef { get; init; }

    public IReadOnlyList<double> Color { get; init; }

    public void Deconstruct(out string SqRef, out IReadOnlyList<double> Color)
    {
        SqRef = this.SqRef;
        Color = this.Color;
    }
}

public sealed record XlsxIconSetRule
{
    public XlsxIconSetRule(string SqRef, string IconSetName)
    {
        this.SqRef = SqRef;
        this.IconSetName = IconSetName;
    }

    public string SqRef { get; init; }

    public string IconSetName { get; init; }

    public void Deconstruct(out string SqRef, out string IconSetName)
    {
        SqRef = this.SqRef;
        IconSetName = this.IconSetName;
    }
}

public sealed record XlsxDifferentialFormat
{
    /// <summary>
    /// Every parameter defaults to null, so new XlsxDifferentialFormat() leaves all five members
    /// null and callers supply only the parts they need.
    /// </summary>
    public XlsxDifferentialFormat(IReadOnlyList<double>? FillColor = null, IReadOnlyList<double>? FontColor = null, bool? Bold = null, bool? Italic = null, bool? Strike = null)
    {
        this.FillColor = FillColor;
        this.FontColor = FontColor;
        this.Bold = Bold;
        this.Italic = Italic;
        this.Strike = Strike;
    }

    public IReadOnlyList<double>? FillColor { get; init; }

    public IReadOnlyList<double>? FontColor { get; init; }

    public bool? Bold { get; init; }

    public bool? Italic { get; init; }

    public bool? Strike { get; init; }

    public void Deconstruct(out IReadOnlyList<double>? FillColor, out IReadOnlyList<double>? FontColor, out bool? Bold, out bool? Italic, out bool? Strike)
    {
        FillColor = this.FillColor;
        FontColor = this.FontColor;
        Bold = this.Bold;
        Italic = this.Italic;
        Strike = this.Strike;
    }
}

public sealed record XlsxFormatRule
{
    private readonly string sqRef;

    private readonly XlsxFormatRuleType type;

    private readonly XlsxDifferentialFormat format;

    private readonly string formula;

    private readonly int rank;

    private readonly bool percent;

    private readonly bool bottom;

    private readonly bool belowAverage;

    private readonly bool equalAverage;

    private readonly bool stopIfTrue;

    /// <summary>
    /// Only the three positional values are taken here. Rank starts at 10, Formula stays null and
    /// the flags stay false unless an object initializer sets them. For example, new
    /// XlsxFormatRule(r, t, f) { Rank = 5 } ends with Rank 5, because the initializer runs after
    /// this constructor.
    /// </summary>
    public XlsxFormatRule(string SqRef, XlsxFormatRuleType Type, XlsxDifferentialFormat Format)
    {
        this.sqRef = SqRef;
        this.type = Type;
        this.format = Format;
        this.rank = 10;
    }

    public string SqRef
    {
        get => this.sqRef;
        init => this.sqRef = value;
    }

    public XlsxFormatRuleType Type
    {
        get => this.type;
        init => this.type = value;
    }

    public XlsxDifferentialFormat Format
    {
        get => this.format;
        init => this.format = value;
    }

    /// <summary>
    /// Formula has no constructor parameter and no default, so it is null on any rule that never
    /// sets it, despite its non-nullable type.
    /// </summary>
    public string Formula
    {
        get => this.formula;
        init => this.formula = value;
    }

    public int Rank
    {
        get => this.rank;
        init => this.rank = value;
    }

    public bool Percent
    {
        get => this.percent;
        init => this.percent = value;
    }

    public bool Bottom
    {
        get => this.bottom;
        init => this.bottom = value;
    }

    public bool BelowAverage
    {
        get => this.belowAverage;
        init => this.belowAverage = value;
    }

    public bool EqualAverage
    {
        get => this.equalAverage;
        init => this.equalAverage = value;
    }

    public bool StopIfTrue
    {
        get => this.stopIfTrue;
        init => this.stopIfTrue = value;
    }

    /// <summary>
    /// Only SqRef, Type and Format are deconstructed; Formula, Rank and the flags must be read
    /// through their properties.
    /// </summary>
    public void Deconstruct(out string SqRef, out XlsxFormatRuleType Type, out XlsxDifferentialFormat Format)
    {
        SqRef = this.SqRef;
        Type = this.Type;
        Format = this.Format;
    }
}
