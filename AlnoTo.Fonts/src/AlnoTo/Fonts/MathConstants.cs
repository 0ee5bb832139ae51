using Cff2Charstrings;

#pragma warning disable CA1707
namespace AlnoTo.Fonts;

/// <summary>
/// Represents the MATH table Constants subtable describing the global spacing and layout parameters
/// used when typesetting mathematical formulae. These constants define font-level defaults for
/// positioning superscripts and subscripts, stacking constructions, fractions, radicals, accents,
/// limits, and other math-layout features in a font.
/// </summary>
/// <remarks>
/// The <see cref="RadicalDegreeBottomRaisePercent"/> and the scale-down percentages are plain
/// percentages.
/// </remarks>
public sealed class MathConstants {
    /// <summary>
    /// Private, so instances come only from Read; every value is fixed once the object initializer
    /// there completes.
    /// </summary>
    private MathConstants() {
    }

    /// <summary>
    /// Percentage of scale down for the first level of subscripts and superscripts.
    /// </summary>
    public short ScriptPercentScaleDown {
        // Plain percentage read as a signed 16-bit value; e.g. 80 means first-level scripts are
        // drawn at 80% of the base size.
        get; private init;
    }

    /// <summary>
    /// Percentage of scale down for the second level of subscripts and superscripts.
    /// </summary>
    public short ScriptScriptPercentScaleDown {
        get; private init;
    }

    /// <summary>
    /// Minimum height required for a delimited (extensible big brace or parenthesis) math formula.
    /// </summary>
    public ushort DelimitedSubFormulaMinHeight {
        // Bare 2-byte unsigned value rather than a 4-byte MathValueRecord; with the two
        // percentages and DisplayOperatorMinHeight it forms the fixed 8-byte head of the subtable.
        get; private init;
    }

    /// <summary>
    /// Minimum height of n-ary operators (such as summation or integral).
    /// </summary>
    public ushort DisplayOperatorMinHeight {
        get; private init;
    }

    /// <summary>
    /// White space to be left between math formulae to ensure proper line spacing.
    /// </summary>
    public MathValueRecord MathLeading {
        get; private init;
    }

    /// <summary>
    /// Axis height of the font: vertical distance above the baseline of the math axis.
    /// </summary>
    public MathValueRecord AxisHeight {
        get; private init;
    }

    /// <summary>
    /// Maximum (ink) height of accent base that does not require raising the accents.
    /// </summary>
    public MathValueRecord AccentBaseHeight {
        get; private init;
    }

    /// <summary>
    /// Maximum (ink) height of 'flattened' accent base that does not require raising the accents.
    /// </summary>
    public MathValueRecord FlattenedAccentBaseHeight {
        get; private init;
    }

    /// <summary>
    /// The standard shift down applied to subscript elements.
    /// </summary>
    public MathValueRecord SubscriptShiftDown {
        get; private init;
    }

    /// <summary>
    /// Maximum height of subscripts above the baseline.
    /// </summary>
    public MathValueRecord SubscriptTopMax {
        get; private init;
    }

    /// <summary>
    /// Minimum allowed drop of the baseline of subscripts relative to the bottom of the base.
    /// </summary>
    public MathValueRecord SubscriptBaselineDropMin {
        get; private init;
    }

    /// <summary>
    /// Standard shift up applied to superscript elements.
    /// </summary>
    public MathValueRecord SuperscriptShiftUp {
        get; private init;
    }

    /// <summary>
    /// Standard shift of superscripts relative to the base, in cramped style.
    /// </summary>
    public MathValueRecord SuperscriptShiftUpCramped {
        get; private init;
    }

    /// <summary>
    /// Minimum allowed height of the bottom of superscripts above the baseline.
    /// </summary>
    public MathValueRecord SuperscriptBottomMin {
        get; private init;
    }

    /// <summary>
    /// Maximum allowed drop of the baseline of superscripts relative to the top of the base.
    /// </summary>
    public MathValueRecord SuperscriptBaselineDropMax {
        get; private init;
    }

    /// <summary>
    /// Minimum gap between superscript and subscript.
    /// </summary>
    public MathValueRecord SubSuperscriptGapMin {
        get; private init;
    }

    /// <summary>
    /// The maximum allowed height of the superscript's bottom when a subscript is present.
    /// </summary>
    public MathValueRecord SuperscriptBottomMaxWithSubscript {
        get; private init;
    }

    /// <summary>
    /// Extra fixed white space to be added after each subscript and superscript.
    /// </summary>
    public MathValueRecord SpaceAfterScript {
        get; private init;
    }

    /// <summary>
    /// Minimum gap between the bottom of the upper limit and the top of the base operator.
    /// </summary>
    public MathValueRecord UpperLimitGapMin {
        get; private init;
    }

    /// <summary>
    /// Minimum distance between baseline of upper limit and top of base.
    /// </summary>
    public MathValueRecord UpperLimitBaselineRiseMin {
        get; private init;
    }

    /// <summary>
    /// Minimum gap between the top of the lower limit and the bottom of the base operator.
    /// </summary>
    public MathValueRecord LowerLimitGapMin {
        get; private init;
    }

    /// <summary>
    /// Minimum distance between baseline of lower limit and bottom of base.
    /// </summary>
    public MathValueRecord LowerLimitBaselineDropMin {
        get; private init;
    }

    /// <summary>
    /// Standard shift up applied to the top element of a stack.
    /// </summary>
    public MathValueRecord StackTopShiftUp {
        get; private init;
    }

    /// <summary>
    /// Standard shift up applied to the top element of a stack in display style.
    /// </summary>
    public MathValueRecord StackTopDisplayStyleShiftUp {
        get; private init;
    }

    /// <summary>
    /// Standard shift down applied to the bottom element of a stack.
    /// </summary>
    public MathValueRecord StackBottomShiftDown {
        get; private init;
    }

    /// <summary>
    /// Standard shift down applied to the bottom element of a stack in display style.
    /// </summary>
    public MathValueRecord StackBottomDisplayStyleShiftDown {
        get; private init;
    }

    /// <summary>
    /// Minimum gap between the bottom of the top element of a stack and the top of the bottom
    /// element.
    /// </summary>
    public MathValueRecord StackGapMin {
        get; private init;
    }

    /// <summary>
    /// Minimum gap between the bottom of the top element of a stack and the top of the bottom
    /// element in display style.
    /// </summary>
    public MathValueRecord StackDisplayStyleGapMin {
        get; private init;
    }

    /// <summary>
    /// Standard shift up applied to the top element of the stretch stack.
    /// </summary>
    public MathValueRecord StretchStackTopShiftUp {
        get; private init;
    }

    /// <summary>
    /// Standard shift down applied to the bottom element of the stretch stack.
    /// </summary>
    public MathValueRecord StretchStackBottomShiftDown {
        get; private init;
    }

    /// <summary>
    /// Minimum gap between the ink of the stretched element and the ink bottom of the element above.
    /// </summary>
    public MathValueRecord StretchStackGapAboveMin {
        get; private init;
    }

    /// <summary>
    /// Minimum gap between the ink of the stretched element and the ink top of the element below.
    /// </summary>
    public MathValueRecord StretchStackGapBelowMin {
        get; private init;
    }

    /// <summary>
    /// Standard shift up applied to the numerator.
    /// </summary>
    public MathValueRecord FractionNumeratorShiftUp {
        get; private init;
    }

    /// <summary>
    /// Standard shift up applied to the numerator in display style.
    /// </summary>
    public MathValueRecord FractionNumeratorDisplayStyleShiftUp {
        get; private init;
    }

    /// <summary>
    /// Standard shift down applied to the denominator.
    /// </summary>
    public MathValueRecord FractionDenominatorShiftDown {
        get; private init;
    }

    /// <summary>
    /// Standard shift down applied to the denominator in display style.
    /// </summary>
    public MathValueRecord FractionDenominatorDisplayStyleShiftDown {
        get; private init;
    }

    /// <summary>
    /// Minimum tolerated gap between the ink bottom of the numerator and the ink top of the fraction
    /// bar.
    /// </summary>
    public MathValueRecord FractionNumeratorGapMin {
        get; private init;
    }

    /// <summary>
    /// Minimum tolerated gap between the ink bottom of the numerator and the ink top of the fraction
    /// bar in display style.
    /// </summary>
    public MathValueRecord FractionNumDisplayStyleGapMin {
        get; private init;
    }

    /// <summary>
    /// Thickness of the fraction bar.
    /// </summary>
    public MathValueRecord FractionRuleThickness {
        get; private init;
    }

    /// <summary>
    /// Minimum tolerated gap between the ink top of the denominator and the ink bottom of the fraction
    /// bar.
    /// </summary>
    public MathValueRecord FractionDenominatorGapMin {
        get; private init;
    }

    /// <summary>
    /// Minimum tolerated gap between the ink top of the denominator and the ink bottom of the fraction
    /// bar in display style.
    /// </summary>
    public MathValueRecord FractionDenomDisplayStyleGapMin {
        get; private init;
    }

    /// <summary>
    /// Horizontal distance between the top and bottom elements of a skewed fraction.
    /// </summary>
    public MathValueRecord SkewedFractionHorizontalGap {
        get; private init;
    }

    /// <summary>
    /// Vertical distance between the ink of the top and bottom elements of a skewed fraction.
    /// </summary>
    public MathValueRecord SkewedFractionVerticalGap {
        get; private init;
    }

    /// <summary>
    /// Distance between overbar and base.
    /// </summary>
    public MathValueRecord OverbarVerticalGap {
        get; private init;
    }

    /// <summary>
    /// Thickness of overbar.
    /// </summary>
    public MathValueRecord OverbarRuleThickness {
        get; private init;
    }

    /// <summary>
    /// White space reserved above overbar.
    /// </summary>
    public MathValueRecord OverbarExtraAscender {
        get; private init;
    }

    /// <summary>
    /// Distance between base and underbar.
    /// </summary>
    public MathValueRecord UnderbarVerticalGap {
        get; private init;
    }

    /// <summary>
    /// Thickness of underbar.
    /// </summary>
    public MathValueRecord UnderbarRuleThickness {
        get; private init;
    }

    /// <summary>
    /// White space reserved below underbar.
    /// </summary>
    public MathValueRecord UnderbarExtraDescender {
        get; private init;
    }

    /// <summary>
    /// Standard gap between the top of the base and the bar of the radical.
    /// </summary>
    public MathValueRecord RadicalVerticalGap {
        get; private init;
    }

    /// <summary>
    /// Standard gap between the top of the base and the bar of the radical in display style.
    /// </summary>
    public MathValueRecord RadicalDisplayStyleVerticalGap {
        get; private init;
    }

    /// <summary>
    /// Thickness of the radical rule.
    /// </summary>
    public MathValueRecord RadicalRuleThickness {
        get; private init;
    }

    /// <summary>
    /// Extra white space reserved above the radical.
    /// </summary>
    public MathValueRecord RadicalExtraAscender {
        get; private init;
    }

    /// <summary>
    /// Extra horizontal kern before the degree of a radical.
    /// </summary>
    public MathValueRecord RadicalKernBeforeDegree {
        get; private init;
    }

    /// <summary>
    /// Extra horizontal kern after the degree of a radical.
    /// </summary>
    public MathValueRecord RadicalKernAfterDegree {
        get; private init;
    }

    /// <summary>
    /// Height of the bottom of the radical degree, if the degree is present, in proportion to the
    /// ascender of the radical sign.
    /// </summary>
    public short RadicalDegreeBottomRaisePercent {
        // Final field, read from start + 212 directly after RadicalKernAfterDegree's record; e.g.
        // 60 puts the bottom of the degree at 60% of the radical sign's ascender.
        get; private set;
    }

    /// <summary>
    /// Reads the Constants subtable from the given MATH table at <paramref name="mathTableOffset"/>.
    /// </summary>
    internal static MathConstants Read(ByteReader table, int mathTableOffset) {
        // Every later read is relative to p, which starts at the checked subtable start and only
        // moves forward.
        int p = table.CheckOffset(mathTableOffset);
        // Head fields are 2 bytes each and p advances in step, so it reaches start + 8 before the
        // first value record.
        short script = table.ReadInt16(p); p += 2;
        short scriptScript = table.ReadInt16(p); p += 2;
        ushort delimited = table.ReadUInt16(p); p += 2;
        ushort displayOpMinHeight = table.ReadUInt16(p); p += 2;

        // Captures p by reference: each call reads the 4-byte record at the current p and then
        // moves p past it, so what each call returns depends on the order of calls.
        MathValueRecord Value() { MathValueRecord r = table.ReadValueRecord(p); p += 4; return r; }

        // Object initializer assignments run top to bottom, so this list must follow the
        // subtable's field order exactly; moving or removing one Value() line shifts every later
        // property onto its neighbour's bytes. The 51 Value() calls cover start + 8 up to start +
        // 212, so the whole subtable spans 214 bytes. The last field is read without advancing p
        // since nothing follows it.
        return new MathConstants {
            ScriptPercentScaleDown = script,
            ScriptScriptPercentScaleDown = scriptScript,
            DelimitedSubFormulaMinHeight = delimited,
            DisplayOperatorMinHeight = displayOpMinHeight,
            MathLeading = Value(),
            AxisHeight = Value(),
            AccentBaseHeight = Value(),
            FlattenedAccentBaseHeight = Value(),
            SubscriptShiftDown = Value(),
            SubscriptTopMax = Value(),
            SubscriptBaselineDropMin = Value(),
            SuperscriptShiftUp = Value(),
            SuperscriptShiftUpCramped = Value(),
            SuperscriptBottomMin = Value(),
            SuperscriptBaselineDropMax = Value(),
            SubSuperscriptGapMin = Value(),
            SuperscriptBottomMaxWithSubscript = Value(),
            SpaceAfterScript = Value(),
            UpperLimitGapMin = Value(),
            UpperLimitBaselineRiseMin = Value(),
            LowerLimitGapMin = Value(),
            LowerLimitBaselineDropMin = Value(),
            StackTopShiftUp = Value(),
            StackTopDisplayStyleShiftUp = Value(),
            StackBottomShiftDown = Value(),
            StackBottomDisplayStyleShiftDown = Value(),
            StackGapMin = Value(),
            StackDisplayStyleGapMin = Value(),
            StretchStackTopShiftUp = Value(),
            StretchStackBottomShiftDown = Value(),
            StretchStackGapAboveMin = Value(),
            StretchStackGapBelowMin = Value(),
            FractionNumeratorShiftUp = Value(),
            FractionNumeratorDisplayStyleShiftUp = Value(),
            FractionDenominatorShiftDown = Value(),
            FractionDenominatorDisplayStyleShiftDown = Value(),
            FractionNumeratorGapMin = Value(),
            FractionNumDisplayStyleGapMin = Value(),
            FractionRuleThickness = Value(),
            FractionDenominatorGapMin = Value(),
            FractionDenomDisplayStyleGapMin = Value(),
            SkewedFractionHorizontalGap = Value(),
            SkewedFractionVerticalGap = Value(),
            OverbarVerticalGap = Value(),
            OverbarRuleThickness = Value(),
            OverbarExtraAscender = Value(),
            UnderbarVerticalGap = Value(),
            UnderbarRuleThickness = Value(),
            UnderbarExtraDescender = Value(),
            RadicalVerticalGap = Value(),
            RadicalDisplayStyleVerticalGap = Value(),
            RadicalRuleThickness = Value(),
            RadicalExtraAscender = Value(),
            RadicalKernBeforeDegree = Value(),
            RadicalKernAfterDegree = Value(),
            RadicalDegreeBottomRaisePercent = table.ReadInt16(p),
        };
    }
}
