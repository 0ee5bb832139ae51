/*
 * Lays out a parsed math list the way TeX does, turning each atom into a tree of glyph, rule, kern
 * and composite boxes positioned in points. Typeset is the entry point. It works out which binary
 * atoms act as ordinary ones, then typesets each nucleus through a type switch that calls back
 * into Typeset for every nested list in a changed style. It then attaches scripts and joins the
 * atoms into one row with spacing between them. All distances come from the font's OpenType MATH
 * constants, converted from design units to points at the size of the current style. Parts inside
 * composites are placed with x rightward and y upward from the parent's baseline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlnoTo.Fonts;

namespace AlnoTo.Layout.Formel;

/// <summary>
/// Formelsatz nach TeX: verarbeitet eine Atomliste mit dazwischen eingesetzten Zwischenraeumen,
/// Hoch- und Unterschriften und Sonderboxen.
/// </summary>
public static class MathTypesetter
{
    // Wurzelzeichen im Output-Font.
    private const int RadicalCodepoint = 8730;

    // Spaltenabstand einer Matrix in Vielfachen der Schriftgroesse.
    private const double MatrixColumnGapEm = 1d;

    // Zeilenabstand einer Matrix in Vielfachen der Schriftgroesse.
    private const double MatrixRowGapEm = 0.35;

    /// <summary>Typesettet <paramref name="list"/> im gegebenen Stil.</summary>
    public static MathBox Typeset(MathList list, MathStyle style, MathFont font, double baseSizePt)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(font);

        // The effective types drive only the spacing below. Each atom's nucleus and scripts are
        // still typeset from the atom itself.
        var effectiveTypes = ResolveBinaryTypes(list.Atoms);
        // The size is derived from the base size on every call. A nested list typeset in script
        // style therefore gets its smaller size from the same baseSizePt, not from the caller's
        // style size.
        var styleSizePt = font.SizeForLevel(baseSizePt, MathStyleRules.SizeLevel(style));
        var atomBoxes = new List<(MathBox Box, MathAtomType Type)>(list.Atoms.Count);
        for (var i = 0; i < list.Atoms.Count; i++)
        {
            var atom = list.Atoms[i];
            // The italic correction of a final symbol is passed to the script step so that a
            // superscript can clear a slanted glyph. Other nucleus kinds pass 0, except large
            // operators, which pass their own.
            var (nucleus, italic) = TypesetNucleus(atom.Nucleus, style, font, baseSizePt, styleSizePt);
            var scripted = ApplyScripts(nucleus, italic, atom, style, font, baseSizePt, styleSizePt);
            atomBoxes.Add((scripted, effectiveTypes[i]));
        }

        // Zwischenraeume einsetzen.
        var items = new List<MathBox>();
        for (var i = 0; i < atomBoxes.Count; i++)
        {
            // Spacing goes only between neighbours: none before the first atom and none after the
            // last. A zero amount adds no kern, so n atom boxes yield at most 2n-1 items.
            if (i > 0)
            {
                // The effective types are used here, so a demoted binary operator gets ordinary
                // spacing. The amount depends on both neighbours and on the style.
                var spacingPt = MathSpacing.Between(atomBoxes[i - 1].Type, atomBoxes[i].Type, style, styleSizePt);
                if (spacingPt != 0)
                {
                    items.Add(new KernBox(spacingPt));
                }
            }
            items.Add(atomBoxes[i].Box);
        }
        return CompositeBox.Row(items);
    }

    /// <summary>
    /// Binaeroperatoren, die nach Zwischenraumregel 5/6 (Beginn der Liste oder nach einem Operator-,
    /// Binaer-, Relations-, Oeffnungs- oder Trennzeichen-Atom bzw. Ende der Liste oder vor einem
    /// Relations-, Schliess- oder Trennzeichen-Atom) als Ordinaeratom wirken, ohne ihre Klasse zu aendern.
    /// </summary>
    public static MathAtomType[] ResolveBinaryTypes(IReadOnlyList<MathAtom> atoms)
    {
        // The types are copied into a new array, and the input atoms are only read.
        var effective = new MathAtomType[atoms.Count];
        for (var i = 0; i < atoms.Count; i++)
        {
            effective[i] = atoms[i].Type;
        }
        // This left-to-right pass handles the preceding context. It reads the already updated
        // entry before it, so in "+ + x" the first "+" becomes ordinary, while the second, now
        // following an ordinary atom, stays binary.
        for (var i = 0; i < effective.Length; i++)
        {
            if (effective[i] != MathAtomType.Binary)
            {
                continue;
            }
            var demote = i == 0 || IsPrecedingRuleContext(effective[i - 1]);
            if (demote)
            {
                effective[i] = MathAtomType.Ordinary;
            }
        }
        // This second pass handles the following context and runs after the first, so an atom the
        // first pass kept as binary can still be demoted. For example, in "a - )" the "-" becomes
        // ordinary because a closing atom follows it.
        for (var i = 0; i < effective.Length; i++)
        {
            if (effective[i] != MathAtomType.Binary)
            {
                continue;
            }
            // A binary atom at the end of the list is always demoted. Index i + 1 is read only
            // when i is not the last index.
            var demote = i == effective.Length - 1 || IsFollowingRuleContext(effective[i + 1]);
            if (demote)
            {
                effective[i] = MathAtomType.Ordinary;
            }
        }
        return effective;
    }

    // Regel 5: Vorgaenger, nach dem ein Binaeratom als Ordinaeratom wirkt.
    private static bool IsPrecedingRuleContext(MathAtomType type) => type switch
    {
        MathAtomType.Operator or MathAtomType.Binary or MathAtomType.Relation or MathAtomType.Open
            or MathAtomType.Punctuation => true,
        _ => false
    };

    // Regel 6: Nachfolger, vor dem ein Binaeratom als Ordinaeratom wirkt.
    private static bool IsFollowingRuleContext(MathAtomType type) => type switch
    {
        MathAtomType.Relation or MathAtomType.Close or MathAtomType.Punctuation => true,
        _ => false
    };

    // Typesettet einen Nukleus. Liefert die Box und die kursive Korrektur des abschliessenden Zeichens.
    private static (MathBox, double) TypesetNucleus(
        MathNucleus nucleus, MathStyle style, MathFont font, double baseSizePt, double styleSizePt)
    {
        // Dispatches on the nucleus kind. A plain nested list recurses into Typeset in the same
        // style, while the special kinds choose their own styles for their parts.
        switch (nucleus)
        {
            case SymbolNucleus symbol:
            {
                // A symbol is mapped from codepoint to glyph and becomes a single glyph box at the
                // style size. That box's italic correction is returned for script placement.
                var glyphId = font.GlyphForCodepoint(symbol.Codepoint);
                var box = font.GlyphBox(glyphId, styleSizePt);
                return (box, box.ItalicCorrection);
            }
            case ListNucleus group:
                return (Typeset(group.List, style, font, baseSizePt), 0);
            case FractionNucleus fraction:
                return (TypesetFraction(fraction, style, font, baseSizePt, styleSizePt), 0);
            case RadicalNucleus radical:
                return (TypesetRadical(radical, style, font, baseSizePt, styleSizePt), 0);
            case DelimitedNucleus delimited:
                return (TypesetDelimited(delimited, style, font, baseSizePt, styleSizePt), 0);
            case LargeOperatorNucleus largeOperator:
                return TypesetLargeOperator(largeOperator, style, font, baseSizePt, styleSizePt);
            case AccentNucleus accent:
                return (TypesetAccent(accent, style, font, baseSizePt, styleSizePt), 0);
            case BarNucleus bar:
                return (TypesetBar(bar, style, font, baseSizePt, styleSizePt), 0);
            case MatrixNucleus matrix:
                return (TypesetMatrix(matrix, style, font, baseSizePt, styleSizePt), 0);
            // An unrecognised nucleus kind yields an empty zero-width kern, so the atom still
            // takes part in spacing.
            default:
                return (new KernBox(0), 0);
        }
    }

    // Hoch- und Unterschrift nach TeX (TeXbook Anhang G, Regel 18).
    private static MathBox ApplyScripts(
        MathBox nucleus, double italicCorrection, MathAtom atom,
        MathStyle style, MathFont font, double baseSizePt, double styleSizePt)
    {
        // Without scripts, the nucleus box is returned as it is, so neither a composite nor the
        // trailing script space is added.
        if (atom.Superscript is null && atom.Subscript is null)
        {
            return nucleus;
        }

        var constants = font.Math.Constants;
        // The nucleus stays at the origin and scripts are placed relative to its baseline with y
        // positive upward. This is why the subscript shift is kept as a positive distance and
        // negated when placed.
        var parts = new List<(MathBox Box, double X, double Y)> { (nucleus, 0, 0) };
        var nucleusWidth = nucleus.Width;
        var totalWidth = nucleusWidth;

        var superscriptBox = atom.Superscript is null
            ? null
            : Typeset(atom.Superscript, MathStyleRules.Superscript(style), font, baseSizePt);
        var subscriptBox = atom.Subscript is null
            ? null
            : Typeset(atom.Subscript, MathStyleRules.Subscript(style), font, baseSizePt);

        double kernBeforeSuper = 0;
        double kernBeforeSub = 0;
        // Both drops are measured from an edge of the nucleus. The superscript baseline may sit at
        // most this far below the nucleus top, and the subscript baseline at least this far below
        // its bottom.
        var superscriptDrop = font.ToPoints((short)constants.SuperscriptBaselineDropMax, styleSizePt);
        var subscriptDrop = font.ToPoints((short)constants.SubscriptBaselineDropMin, styleSizePt);

        if (superscriptBox is not null && subscriptBox is null)
        {
            var superscriptShiftUp = font.ToPoints((short)(MathStyleRules.IsCramped(style)
                ? constants.SuperscriptShiftUpCramped
                : constants.SuperscriptShiftUp), styleSizePt);
            // The superscript shift is the largest of three lower bounds: nucleus height minus the
            // drop, the standard shift (cramped styles use their own constant), and the script's
            // depth plus the minimum bottom clearance. Example: height 7, drop 2, shift 4, depth 1
            // and bottom minimum 3 give max(5, 4, 4) = 5.
            kernBeforeSuper = Math.Max(
                nucleus.Height - superscriptDrop,
                superscriptShiftUp);
            kernBeforeSuper = Math.Max(
                kernBeforeSuper,
                superscriptBox.Depth + font.ToPoints((short)constants.SuperscriptBottomMin, styleSizePt));

            // The superscript starts after the italic correction so it clears a slanted final
            // glyph. The subscript does not add the correction.
            parts.Add((superscriptBox, nucleusWidth + italicCorrection, kernBeforeSuper));
            totalWidth = Math.Max(totalWidth, nucleusWidth + italicCorrection + superscriptBox.Width);
        }
        else if (subscriptBox is not null && superscriptBox is null)
        {
            // TeX-Regel 18b: nur Unterschrift.
            var subShiftDown = font.ToPoints((short)constants.SubscriptShiftDown, styleSizePt);
            // The subscript is shifted down by the largest of: nucleus depth plus drop, the
            // standard shift, and the script height minus the allowed top. A tall subscript
            // therefore moves further down.
            kernBeforeSub = Math.Max(
                nucleus.Depth + subscriptDrop,
                subShiftDown);
            kernBeforeSub = Math.Max(
                kernBeforeSub,
                subscriptBox.Height - font.ToPoints((short)constants.SubscriptTopMax, styleSizePt));

            parts.Add((subscriptBox, nucleusWidth, -kernBeforeSub));
            totalWidth = Math.Max(totalWidth, nucleusWidth + subscriptBox.Width);
        }
        else if (superscriptBox is not null && subscriptBox is not null)
        {
            // Mindestabstand zwischen den Grenzindizes erzwingen.
            var superscriptShiftUp = font.ToPoints((short)(MathStyleRules.IsCramped(style)
                ? constants.SuperscriptShiftUpCramped
                : constants.SuperscriptShiftUp), styleSizePt);
            kernBeforeSuper = Math.Max(
                nucleus.Height - superscriptDrop,
                superscriptShiftUp);
            kernBeforeSuper = Math.Max(
                kernBeforeSuper,
                superscriptBox.Depth + font.ToPoints((short)constants.SuperscriptBottomMin, styleSizePt));

            // When both scripts are present, the subscript top limit is not applied, and the gap
            // check below takes its place.
            kernBeforeSub = Math.Max(
                nucleus.Depth + subscriptDrop,
                font.ToPoints((short)constants.SubscriptShiftDown, styleSizePt));

            var minGap = font.ToPoints((short)constants.SubSuperscriptGapMin, styleSizePt);
            // The gap is the distance from the bottom of the superscript down to the top of the
            // subscript.
            var gap = (kernBeforeSuper - superscriptBox.Depth) - (subscriptBox.Height - kernBeforeSub);
            if (gap < minGap)
            {
                // First pushes the subscript down until the gap equals the minimum. If the
                // superscript bottom may then rise toward the given maximum, both scripts move up
                // by the same amount, so the gap stays at the minimum. Example: superscript bottom
                // 2, subscript height 5, shift 2 and minimum 4 give gap -1, so the shift becomes
                // 7. With maximum 3, both rise by 1, giving shift 6 and a gap still of 4.
                kernBeforeSub = minGap - (kernBeforeSuper - superscriptBox.Depth) + subscriptBox.Height;
                var maxSuper = font.ToPoints((short)constants.SuperscriptBottomMaxWithSubscript, styleSizePt);
                var rise = maxSuper - (kernBeforeSuper - superscriptBox.Depth);
                if (rise > 0)
                {
                    kernBeforeSuper += rise;
                    kernBeforeSub -= rise;
                }
            }

            parts.Add((superscriptBox, nucleusWidth + italicCorrection, kernBeforeSuper));
            parts.Add((subscriptBox, nucleusWidth, -kernBeforeSub));
            // The width covers whichever script reaches further right, measured from the nucleus
            // origin.
            totalWidth = Math.Max(totalWidth, nucleusWidth + italicCorrection + superscriptBox.Width);
            totalWidth = Math.Max(totalWidth, nucleusWidth + subscriptBox.Width);
        }

        var spaceAfter = font.ToPoints((short)constants.SpaceAfterScript, styleSizePt);
        if (spaceAfter != 0)
        {
            // The trailing space is carried by an empty kern placed at the scripts' right edge
            // plus the space. It is left out when the font sets that space to zero.
            parts.Add((new KernBox(0), totalWidth + spaceAfter, 0));
        }
        return new CompositeBox(parts);
    }

    // Bruch nach TeX.
    private static MathBox TypesetFraction(
        FractionNucleus fraction, MathStyle style, MathFont font, double baseSizePt, double styleSizePt)
    {
        var constants = font.Math.Constants;
        // Numerator and denominator are typeset as separate lists in their own styles, each at
        // that style's size.
        var numerator = Typeset(fraction.Numerator, MathStyleRules.FractionNumerator(style), font, baseSizePt);
        var denominator = Typeset(fraction.Denominator, MathStyleRules.FractionDenominator(style), font, baseSizePt);

        var axisHeight = font.ToPoints((short)constants.AxisHeight, styleSizePt);
        // Without a rule, the thickness is zero, and the parts are placed by the stack-gap branch
        // below.
        var ruleThickness = fraction.HasRule
            ? font.ToPoints((short)constants.FractionRuleThickness, styleSizePt)
            : 0;
        var isDisplay = MathStyleRules.IsDisplay(style);

        // Standard-Verschiebungen; bei stapelnden Bruechen zusaetzlich der Mindestabstand.
        var numeratorShift = font.ToPoints((short)(isDisplay
            ? constants.FractionNumeratorDisplayStyleShiftUp
            : constants.FractionNumeratorShiftUp), styleSizePt);
        var denominatorShift = font.ToPoints((short)(isDisplay
            ? constants.FractionDenominatorDisplayStyleShiftDown
            : constants.FractionDenominatorShiftDown), styleSizePt);

        // With a rule, each shift is raised to keep the minimum gap between the part and the rule
        // edge, which lies half a thickness from the axis. Example: axis 2.5, thickness 0.4, gap 1
        // and numerator depth 0.5 need a numerator shift of at least 2.5 + 0.2 + 1 + 0.5 = 4.2.
        if (fraction.HasRule)
        {
            var numeratorGap = fraction.HasRule
                ? font.ToPoints((short)(isDisplay
                    ? constants.FractionNumDisplayStyleGapMin
                    : constants.FractionNumeratorGapMin), styleSizePt)
                : 0;
            var denominatorGap = fraction.HasRule
                ? font.ToPoints((short)(isDisplay
                    ? constants.FractionDenomDisplayStyleGapMin
                    : constants.FractionDenominatorGapMin), styleSizePt)
                : 0;
            numeratorShift = Math.Max(numeratorShift,
                axisHeight + (ruleThickness / 2.0) + numeratorGap + numerator.Depth);
            denominatorShift = Math.Max(denominatorShift,
                denominator.Height + denominatorGap + (ruleThickness / 2.0) - axisHeight);
        }
        else
        {
            var minGap = font.ToPoints((short)(isDisplay
                ? constants.StackDisplayStyleGapMin
                : constants.StackGapMin), styleSizePt);
            // Without a rule, the clearance between numerator bottom and denominator top is
            // checked as a whole, and any shortfall is split evenly. Example: bottom at 5, top at
            // 2 and minimum 5 give a deficit of 2, so each shift grows by 1, leaving bottom 6 and
            // top 1.
            var actualGap = (numeratorShift - numerator.Depth) - (denominator.Height - denominatorShift);
            if (actualGap < minGap)
            {
                var deficit = minGap - actualGap;
                numeratorShift += deficit / 2;
                denominatorShift += deficit / 2;
            }
        }

        // Both parts are centered on the wider one, and the rule spans the full width.
        var totalWidth = Math.Max(numerator.Width, denominator.Width);
        var parts = new List<(MathBox Box, double X, double Y)>
        {
            (numerator, (totalWidth - numerator.Width) / 2, numeratorShift),
            (denominator, (totalWidth - denominator.Width) / 2, -denominatorShift)
        };
        if (fraction.HasRule)
        {
            // The rule is offset half a thickness below the axis, the same half-thickness the
            // clearances above assume.
            parts.Add((
                new RuleBox(totalWidth, ruleThickness, 0),
                0,
                axisHeight - (ruleThickness / 2.0)));
        }
        return new CompositeBox(parts);
    }

    // Wurzel nach TeX.
    private static MathBox TypesetRadical(
        RadicalNucleus radical, MathStyle style, MathFont font, double baseSizePt, double styleSizePt)
    {
        var constants = font.Math.Constants;
        // Der Radikand wird cramped gesetzt.
        var radicand = Typeset(radical.Radicand, MathStyleRules.Cramp(style), font, baseSizePt);

        // Display style uses its own clearance constant between radicand and rule.
        var ruleThickness = font.ToPoints((short)constants.RadicalRuleThickness, styleSizePt);
        var clearance = font.ToPoints((short)(MathStyleRules.IsDisplay(style)
            ? constants.RadicalDisplayStyleVerticalGap
            : constants.RadicalVerticalGap), styleSizePt);
        var extraAscender = font.ToPoints((short)constants.RadicalExtraAscender, styleSizePt);

        // This is the vertical span the stretcher is asked to cover with the radical sign: the
        // whole radicand, the clearance above it and the rule.
        var innerSpan = radicand.Height + radicand.Depth + clearance + ruleThickness;
        var radicalGlyph = font.GlyphForCodepoint(RadicalCodepoint);
        var symbol = MathStretcher.StretchVertical(font, radicalGlyph, innerSpan, styleSizePt);

        var symbolTop = symbol.Height;
        // The top of the rule lies this far above the baseline, because the span starts at the
        // radicand bottom. The sign is shifted so its top meets that line. Example: radicand
        // height 7, depth 2, clearance 1 and rule 0.5 give span 10.5 and top 8.5, so a stretched
        // sign of height 9 is shifted by -0.5.
        var radicandTop = innerSpan - radicand.Depth;
        var symbolShift = radicandTop - symbolTop;

        // The rule starts at the sign's right edge, is as wide as the radicand and lies just below
        // radicandTop. The empty kern marks the extra ascender above the rule.
        var parts = new List<(MathBox Box, double X, double Y)>
        {
            (symbol, 0, symbolShift),
            (radicand, symbol.Width, 0),
            (new RuleBox(radicand.Width, ruleThickness, 0), symbol.Width, radicandTop - ruleThickness),
            // dahinter gelegter Kern fuer die zusaetzliche Oberhoehe
            (new KernBox(0), 0, radicandTop + extraAscender)
        };

        if (radical.Degree is not null)
        {
            // The degree is always set in scriptscript style, whatever the outer style, but its
            // kerns use the outer style size.
            var degreeBox = Typeset(radical.Degree, MathStyle.ScriptScript, font, baseSizePt);
            var kernBefore = font.ToPoints((short)constants.RadicalKernBeforeDegree, styleSizePt);
            var kernAfter = font.ToPoints((short)constants.RadicalKernAfterDegree, styleSizePt);
            var raisePercent = constants.RadicalDegreeBottomRaisePercent / 100.0;
            // The raise is a percentage of the sign's height above its own baseline, counted from
            // the shifted sign baseline.
            var raise = raisePercent * symbolTop;
            var offset = kernBefore + degreeBox.Width + kernAfter;

            // Every part added so far moves right to make room for the degree and its kerns. This
            // must happen before the degree is added, so the degree keeps its own x of kernBefore.
            for (var partIndex = 0; partIndex < parts.Count; partIndex++)
            {
                parts[partIndex] = (parts[partIndex].Box, parts[partIndex].X + offset, parts[partIndex].Y);
            }
            parts.Add((degreeBox, kernBefore, symbolShift + raise));
        }

        return new CompositeBox(parts);
    }

    // Klammern um hoehere Unterformeln, um die Achse zentriert.
    private static MathBox TypesetDelimited(
        DelimitedNucleus delimited, MathStyle style, MathFont font, double baseSizePt, double styleSizePt)
    {
        var constants = font.Math.Constants;
        // The content keeps the outer style.
        var content = Typeset(delimited.Content, style, font, baseSizePt);
        var axisHeight = font.ToPoints((short)constants.AxisHeight, styleSizePt);
        // This is the half-size needed on each side of the axis, taken from the larger of the
        // content's extent above and below it. Example: height 8, depth 2 and axis 2.5 give
        // max(5.5, 4.5) = 5.5 and a target of 11, unless the font minimum is larger.
        var halfHeight = Math.Max(content.Height - axisHeight, content.Depth + axisHeight);
        var target = Math.Max(2 * halfHeight, font.ToPoints(constants.DelimitedSubFormulaMinHeight, styleSizePt));

        var parts = new List<(MathBox Box, double X, double Y)>();
        double x = 0;
        // A codepoint of 0 means no delimiter on that side, so the content then starts at x = 0 or
        // ends the box.
        if (delimited.OpenCodepoint != 0)
        {
            var open = BuildVerticalDelimiter(font, delimited.OpenCodepoint, target, styleSizePt, axisHeight);
            parts.Add((open.Box, x, open.Shift));
            x += open.Box.Width;
        }
        parts.Add((content, x, 0));
        x += content.Width;
        if (delimited.CloseCodepoint != 0)
        {
            var close = BuildVerticalDelimiter(font, delimited.CloseCodepoint, target, styleSizePt, axisHeight);
            parts.Add((close.Box, x, close.Shift));
        }
        return new CompositeBox(parts);
    }

    private static (MathBox Box, double Shift) BuildVerticalDelimiter(
        MathFont font, int codepoint, double target, double styleSizePt, double axisHeight)
    {
        var box = MathStretcher.StretchVertical(font, font.GlyphForCodepoint(codepoint), target, styleSizePt);
        // The delimiter is shifted so that its top lies half its height above the axis.
        return (box, axisHeight - (box.Height / 2.0));
    }

    // Grosser Operator nach TeXbook Anhang G Regel 13 und 18, mit Grenzen ueber und unter dem Zeichen.
    private static (MathBox, double) TypesetLargeOperator(
        LargeOperatorNucleus largeOperator, MathStyle style, MathFont font, double baseSizePt, double styleSizePt)
    {
        var constants = font.Math.Constants;
        var axisHeight = font.ToPoints((short)constants.AxisHeight, styleSizePt);
        var baseGlyph = font.GlyphForCodepoint(largeOperator.Codepoint);
        // The italic correction is taken from the base glyph, even when display style uses a
        // stretched variant.
        var italicTotal = font.ToPoints(font.ItalicCorrectionDesign(baseGlyph), styleSizePt);

        MathBox operatorBox;
        // Display style asks the stretcher for the font's minimum display-operator height and
        // places the result so its top lies half its height above the axis. Text style uses the
        // glyph as it is.
        if (MathStyleRules.IsDisplay(style))
        {
            var minHeight = font.ToPoints(constants.DisplayOperatorMinHeight, styleSizePt);
            var stretched = MathStretcher.StretchVertical(font, baseGlyph, minHeight, styleSizePt);
            // die GrOp wird um die Achse zentriert
            operatorBox = new CompositeBox(
            [
                (stretched, 0, axisHeight - (stretched.Height / 2.0))
            ]);
        }
        else
        {
            operatorBox = font.GlyphBox(baseGlyph, styleSizePt);
        }

        // Limits go above and below only when they are requested and the style is display.
        // Otherwise they are attached as ordinary scripts.
        if (!largeOperator.Limits || !MathStyleRules.IsDisplay(style))
        {
            if (largeOperator.UpperLimit is null && largeOperator.LowerLimit is null)
            {
                // Only on this path is the italic correction passed on, so a script on the
                // enclosing atom can use it.
                return (operatorBox, italicTotal);
            }

            // A new atom carries the limits as its scripts. ApplyScripts reads only those scripts
            // and places them beside operatorBox, so the empty nucleus is never typeset. The
            // correction is consumed here, which is why 0 is returned.
            var scriptedAtom = new MathAtom(MathAtomType.Operator, new ListNucleus(new MathList()))
            {
                Superscript = largeOperator.UpperLimit,
                Subscript = largeOperator.LowerLimit
            };
            return (ApplyScripts(operatorBox, italicTotal, scriptedAtom, style, font, baseSizePt, styleSizePt), 0);
        }

        // Grenzen ueber und unter dem Operator.
        return (
            TypesetLimitsOperator(operatorBox, largeOperator, italicTotal, style, font, baseSizePt, styleSizePt),
            0
        );
    }

    private static MathBox TypesetLimitsOperator(
        MathBox operatorBox, LargeOperatorNucleus largeOperator, double italicCorrection,
        MathStyle style, MathFont font, double baseSizePt, double styleSizePt)
    {
        var constants = font.Math.Constants;
        var parts = new List<(MathBox Box, double X, double Y)>();

        var superscript = largeOperator.UpperLimit is null
            ? null
            : Typeset(largeOperator.UpperLimit, MathStyleRules.Superscript(style), font, baseSizePt);
        var subscript = largeOperator.LowerLimit is null
            ? null
            : Typeset(largeOperator.LowerLimit, MathStyleRules.Subscript(style), font, baseSizePt);

        // All three parts are centered on the widest one.
        var maxWidth = Math.Max(operatorBox.Width, Math.Max(superscript?.Width ?? 0, subscript?.Width ?? 0));
        parts.Add((operatorBox, (maxWidth - operatorBox.Width) / 2, 0));

        if (superscript is not null)
        {
            var gapMin = font.ToPoints((short)constants.UpperLimitGapMin, styleSizePt);
            var riseMin = font.ToPoints((short)constants.UpperLimitBaselineRiseMin, styleSizePt);
            // The upper limit baseline takes the larger of the gap rule (operator top plus gap
            // plus limit depth) and the rise rule. Example: operator height 10, gap 2, depth 1 and
            // rise 5 give max(13, 15) = 15.
            var shift = Math.Max(operatorBox.Height + gapMin + superscript.Depth, operatorBox.Height + riseMin);
            // Half the italic correction moves the upper limit right and the lower limit left,
            // following the slant of the operator.
            parts.Add((superscript, (maxWidth - superscript.Width) / 2 + (italicCorrection / 2), shift));
        }
        if (subscript is not null)
        {
            var gapMin = font.ToPoints((short)constants.LowerLimitGapMin, styleSizePt);
            var dropMin = font.ToPoints((short)constants.LowerLimitBaselineDropMin, styleSizePt);
            // The lower limit drop mirrors the upper case, using the operator's depth and the
            // limit's height.
            var drop = Math.Max(operatorBox.Depth + gapMin + subscript.Height, operatorBox.Depth + dropMin);
            parts.Add((subscript, (maxWidth - subscript.Width) / 2 - (italicCorrection / 2), -drop));
        }

        return new CompositeBox(parts);
    }

    // Akzent nach TeXbook Anhang G.
    private static MathBox TypesetAccent(
        AccentNucleus accent, MathStyle style, MathFont font, double baseSizePt, double styleSizePt)
    {
        var constants = font.Math.Constants;
        // Basis cramped setzen.
        var baseBox = Typeset(accent.Base, MathStyleRules.Cramp(style), font, baseSizePt);
        var accentGlyph = font.GlyphForCodepoint(accent.AccentCodepoint);
        // A stretchy accent is widened toward the base width. Otherwise the accent glyph is used
        // at its natural size.
        var accentBox = accent.Stretchy
            ? MathStretcher.StretchHorizontal(font, accentGlyph, baseBox.Width, styleSizePt)
            : font.GlyphBox(accentGlyph, styleSizePt);

        var baseTop = GetTopAccentAttachment(font, accent.Base, baseBox, styleSizePt);
        // Only a plain glyph box is looked up for attachment data, and any other accent box is
        // centered instead.
        var accentCenter = accentBox is GlyphBox accentGlyphBox
            ? GetTopAccentAttachment(font, accentGlyphBox, styleSizePt)
            : accentBox.Width / 2;
        var shiftX = baseTop - accentCenter;
        // Raises the accent by the amount the base is taller than the font's accent base height,
        // never by less than 0. Example: base height 7 and accent base 4.5 give 2.5, while a base
        // of 3 gives 0.
        var shiftY = baseBox.Height - Math.Min(
            baseBox.Height,
            font.ToPoints((short)constants.AccentBaseHeight, styleSizePt));
        // If the accent would start left of the base, both are moved right by that amount so no
        // part has a negative x. Example: attachment 2 on the base and 3 on the accent give shift
        // -1, putting the base at 1 and the accent at 0.
        var leftOverhang = Math.Max(0, -shiftX);

        return new CompositeBox(
        [
            (baseBox, leftOverhang, 0),
            (accentBox, leftOverhang + shiftX, shiftY)
        ]);
    }

    private static double GetTopAccentAttachment(MathFont font, MathList mathList, MathBox mathBox, double styleSizePt)
    {
        // The font's attachment point is used only when the base is exactly one symbol without
        // scripts. Any other base, or a glyph without attachment data, falls back to half the box
        // width.
        if (mathList.Atoms is [{ Nucleus: SymbolNucleus symbol, Superscript: null, Subscript: null }])
        {
            var glyphId = font.GlyphForCodepoint(symbol.Codepoint);
            if (font.Math.GlyphInfo.TopAccentAttachment(glyphId) is { } attachment)
            {
                return font.ToPoints(attachment.Value, styleSizePt);
            }
        }

        return mathBox.Width / 2;
    }

    private static double GetTopAccentAttachment(MathFont font, GlyphBox glyphBox, double styleSizePt)
    {
        // A glyph box without attachment data falls back to its horizontal middle.
        var attachmentValue = font.Math.GlyphInfo.TopAccentAttachment(glyphBox.GlyphId);
        return attachmentValue is { } attachment
            ? font.ToPoints(attachment.Value, styleSizePt)
            : glyphBox.Width / 2;
    }

    // Ueberstreichung und Unterstreichung.
    private static MathBox TypesetBar(
        BarNucleus bar, MathStyle style, MathFont font, double baseSizePt, double styleSizePt)
    {
        var constants = font.Math.Constants;
        // die ueberstrichene Formel wird cramped gesetzt
        var baseBox = Typeset(bar.Base, bar.Over ? MathStyleRules.Cramp(style) : style, font, baseSizePt);

        // For an overbar, the rule sits one gap above the base top, and an empty kern marks the
        // extra ascender above the rule.
        if (bar.Over)
        {
            var ruleThickness = font.ToPoints((short)constants.OverbarRuleThickness, styleSizePt);
            var gap = font.ToPoints((short)constants.OverbarVerticalGap, styleSizePt);
            var extra = font.ToPoints((short)constants.OverbarExtraAscender, styleSizePt);
            var shift = baseBox.Height + gap;
            return new CompositeBox(
            [
                (baseBox, 0, 0),
                (new RuleBox(baseBox.Width, ruleThickness, 0), 0, shift),
                (new KernBox(0), 0, shift + ruleThickness + extra)
            ]);
        }

        // For an underbar, the base keeps the outer style. The rule hangs below baseShift with its
        // thickness as depth, and the kern marks the extra descender under it.
        var underRule = font.ToPoints((short)constants.UnderbarRuleThickness, styleSizePt);
        var underGap = font.ToPoints((short)constants.UnderbarVerticalGap, styleSizePt);
        var underExtra = font.ToPoints((short)constants.UnderbarExtraDescender, styleSizePt);
        var baseShift = -(baseBox.Depth + underGap);
        return new CompositeBox(
        [
            (baseBox, 0, 0),
            (new RuleBox(baseBox.Width, 0, underRule), 0, baseShift),
            // Kern fuer die zusaetzliche Unterlaenge unter dem Strich
            (new KernBox(0), 0, baseShift - underRule - underExtra)
        ]);
    }

    // Matrix: Spaltenabstand und Zeilenabstand in Vielfachen der Schriftgroesse, um die Achse zentriert.
    private static MathBox TypesetMatrix(
        MatrixNucleus matrix, MathStyle style, MathFont font, double baseSizePt, double styleSizePt)
    {
        var constants = font.Math.Constants;
        var axisHeight = font.ToPoints((short)constants.AxisHeight, styleSizePt);
        // The gaps scale with the style size: at 10 pt, there are 10 pt between columns and 3.5 pt
        // between rows.
        var columnGap = MatrixColumnGapEm * styleSizePt;
        var rowGap = MatrixRowGapEm * styleSizePt;
        // Zellen im Displaystil werden im Textstil gesetzt.
        var cellStyle = MathStyleRules.IsDisplay(style) ? MathStyle.Text : style;

        // All cells are typeset row by row into boxes before any measurement.
        var rows = matrix.Rows
            .Select(row => row.Select(cell => Typeset(cell, cellStyle, font, baseSizePt)).ToList())
            .ToList();
        var columns = matrix.ColumnCount;
        var columnWidths = new double[columns];
        // Each column is as wide as its widest cell. Rows may be shorter than the column count, in
        // which case the missing cells leave their column empty.
        foreach (var row in rows)
        {
            for (var c = 0; c < row.Count; c++)
            {
                columnWidths[c] = Math.Max(columnWidths[c], row[c].Width);
            }
        }

        var parts = new List<(MathBox Box, double X, double Y)>();
        var rowShifts = new double[rows.Count];
        double topHeight = 0;
        double bottomDepth = 0;
        // Computes each row's baseline relative to the first row at 0, moving downward. Between
        // rows it subtracts the gap plus the next row's tallest height, and after each row its
        // deepest depth, so bottomDepth ends at the lowest edge. Example: rows of height 5 depth 1
        // and height 4 depth 2 with gap 3.5 give shifts 0 and -8.5, and a bottom of -10.5.
        for (var r = 0; r < rows.Count; r++)
        {
            var maxHeight = rows[r].Count == 0 ? 0 : rows[r].Max(box => box.Height);
            var maxDepth = rows[r].Count == 0 ? 0 : rows[r].Max(box => box.Depth);
            if (r > 0)
            {
                bottomDepth -= rowGap + maxHeight;
            }
            rowShifts[r] = bottomDepth;
            bottomDepth -= maxDepth;
        }
        // This reads the first row, so the matrix needs at least one row.
        topHeight = rowShifts[0] + (rows[0].Count == 0 ? 0 : rows[0].Max(box => box.Height));

        // Mitte der Matrix auf der Achsenhoehe; Referenzpunkt ist die Linie der ersten Zeile.
        var verticalCenter = (topHeight + bottomDepth) / 2;
        // Moves the block so its middle sits on the axis. Continuing the example, top 5 and bottom
        // -10.5 give a middle of -2.75, so with axis 2.5 every row moves up by 5.25.
        var shiftReference = axisHeight - verticalCenter;

        for (var r = 0; r < rows.Count; r++)
        {
            double x = 0;
            // Each column advances x by its width even when its cell is missing. The column gap is
            // added only between columns.
            for (var c = 0; c < columns; c++)
            {
                if (c < rows[r].Count)
                {
                    var element = rows[r][c];
                    var slack = columnWidths[c] - element.Width;
                    // With Aligned, column 0 is right-aligned and column 1 left-aligned, so each
                    // pair meets at the gap between them. Any other alignment centers the cell.
                    var offset = matrix.Alignment switch
                    {
                        MatrixAlignment.Left => 0,
                        MatrixAlignment.Right => slack,
                        // aligned: gerade Spalten rechtsbuendig, ungerade linksbuendig
                        MatrixAlignment.Aligned => c % 2 == 0 ? slack : 0,
                        _ => slack / 2
                    };
                    parts.Add((element, x + offset, rowShifts[r] + shiftReference));
                }
                x += columnWidths[c];
                if (c < columns - 1)
                {
                    x += columnGap;
                }
            }
        }
        // The empty kern marks the shifted lowest edge, which keeps the matrix's depth even when
        // the last row is empty.
        parts.Add((new KernBox(0), 0, bottomDepth + shiftReference));
        return new CompositeBox(parts);
    }
}
