using System;
using System.Collections.Generic;

namespace AlnoTo.Layout
{
    /// <summary>
    /// Core paragraph-level text properties. Inherits the standard character formatting from
    /// <see cref="CharacterProperties"/>. This record adds the paragraph-only settings: alignment,
    /// line spacing, word spacing, tabs, indents, hyphenation, the paragraph background and the rules
    /// above and below the paragraph.
    ///
    /// Every field is a <see cref="StyleValue{T}"/>. Only fields that are set are applied onto the
    /// basis style. Instances are immutable.
    /// </summary>
    public abstract record ParagraphProperties : CharacterProperties
    {
        /// <summary>Horizontal alignment.</summary>
        public StyleValue<TextAlignment> Alignment { get; init; }

        /// <summary>Line height.</summary>
        public StyleValue<double> LineHeight { get; init; }

        /// <summary>Extra space inserted after the paragraph.</summary>
        public StyleValue<double> ParagraphSpacing { get; init; }

        /// <summary>Inter-word space. Distinct from <see cref="ParagraphSpacing"/>, which is the vertical space after a paragraph.</summary>
        public StyleValue<double> WordSpacing { get; init; }

        /// <summary>Tab-stop settings.</summary>
        public StyleValue<TabStopSettings> Tabs { get; init; }

        /// <summary>Indent from the leading edge.</summary>
        public StyleValue<double> LeftIndent { get; init; }

        /// <summary>Indent from the trailing edge.</summary>
        public StyleValue<double> RightIndent { get; init; }

        /// <summary>Extra indent for the first line only.</summary>
        public StyleValue<double> FirstLineIndent { get; init; }

        /// <summary>Whether soft hyphens are respected when the paragraph is laid out.</summary>
        public StyleValue<bool> Hyphenation { get; init; }

        /// <summary>The background color behind the paragraph area.</summary>
        public StyleValue<IReadOnlyList<double>> ParagraphBackgroundColor { get; init; }

        /// <summary>The color of the rule drawn above the paragraph.</summary>
        public StyleValue<IReadOnlyList<double>> RuleAboveColor { get; init; }

        /// <summary>The width of the rule above the paragraph.</summary>
        public StyleValue<double> RuleAboveWidth { get; init; }

        /// <summary>The color of the rule below the paragraph.</summary>
        public StyleValue<IReadOnlyList<double>> RuleBelowColor { get; init; }

        /// <summary>The width of the rule below the paragraph.</summary>
        public StyleValue<double> RuleBelowWidth { get; init; }

        /// <inheritdoc />
        public override bool IsEmpty => base.IsEmpty
            && !Alignment.IsSet && !LineHeight.IsSet && !ParagraphSpacing.IsSet
            && !WordSpacing.IsSet && !Tabs.IsSet && !LeftIndent.IsSet
            && !RightIndent.IsSet && !FirstLineIndent.IsSet && !Hyphenation.IsSet
            && !ParagraphBackgroundColor.IsSet && !RuleAboveColor.IsSet && !RuleAboveWidth.IsSet
            && !RuleBelowColor.IsSet && !RuleBelowWidth.IsSet;

        /// <inheritdoc />
        /// <remarks>The paragraph-only fields are applied after the inherited character ones.</remarks>
        public override TextStyle ApplyTo(TextStyle basis, ICollection<string>? touched)
        {
            // The inherited character fields are applied first, and the paragraph-only fields are
            // layered on that result. Each set field replaces the matching value from basis; an
            // unset field leaves the basis value as it is. If nothing is set, the result equals
            // basis and touched gains nothing from this method.
            TextStyle result = base.ApplyTo(basis, touched);
            if (Alignment.TryGet(out TextAlignment alignment))
            {
                // The with expression builds a new TextStyle, so basis and earlier intermediate
                // results are never changed. For example, with basis LineHeight 14 and only
                // LineHeight set to 16 here, the result has LineHeight 16 and everything else from
                // the base step.
                result = result with { Alignment = alignment };
                // A null touched means the caller does not track changes. The recorded name is
                // always this record's property name, even when the TextStyle property it writes
                // is named differently.
                touched?.Add(nameof(Alignment));
            }
            if (LineHeight.TryGet(out double lineHeight))
            {
                result = result with { LineHeight = lineHeight };
                touched?.Add(nameof(LineHeight));
            }
            if (ParagraphSpacing.TryGet(out double paragraphSpacing))
            {
                result = result with { ParagraphSpacing = paragraphSpacing };
                touched?.Add(nameof(ParagraphSpacing));
            }
            if (WordSpacing.TryGet(out double wordSpacing))
            {
                result = result with { WordSpacing = wordSpacing };
                touched?.Add(nameof(WordSpacing));
            }
            // When Tabs is set, its settings replace the basis tab stops as a whole rather than
            // being merged with them.
            if (Tabs.TryGet(out TabStopSettings? tabs))
            {
                result = result with { Tabs = tabs };
                touched?.Add(nameof(Tabs));
            }
            if (LeftIndent.TryGet(out double leftIndent))
            {
                result = result with { LeftIndent = leftIndent };
                touched?.Add(nameof(LeftIndent));
            }
            if (RightIndent.TryGet(out double rightIndent))
            {
                result = result with { RightIndent = rightIndent };
                touched?.Add(nameof(RightIndent));
            }
            if (FirstLineIndent.TryGet(out double firstLineIndent))
            {
                // FirstLineIndent is written to TextIndent, but touched records "FirstLineIndent".
                // Code that reads touched must look for the name on this record, not the name on
                // TextStyle.
                result = result with { TextIndent = firstLineIndent };
                touched?.Add(nameof(FirstLineIndent));
            }
            if (Hyphenation.TryGet(out bool hyphenation))
            {
                // Hyphenation is written to RespectSoftHyphens, and touched records "Hyphenation".
                // Setting it to false still counts as set, so it overrides a basis value of true.
                result = result with { RespectSoftHyphens = hyphenation };
                touched?.Add(nameof(Hyphenation));
            }
            if (ParagraphBackgroundColor.TryGet(out IReadOnlyList<double>? paragraphBackgroundColor))
            {
                // The color list reference is assigned as it is, so the result and this record
                // share the same list instance.
                result = result with { ParagraphBackgroundColor = paragraphBackgroundColor };
                touched?.Add(nameof(ParagraphBackgroundColor));
            }
            if (RuleAboveColor.TryGet(out IReadOnlyList<double>? ruleAboveColor))
            {
                // The rule color and the rule width are separate fields. A style can change one
                // and keep the other from basis.
                result = result with { RuleAboveColor = ruleAboveColor };
                touched?.Add(nameof(RuleAboveColor));
            }
            if (RuleAboveWidth.TryGet(out double ruleAboveWidth))
            {
                result = result with { RuleAboveWidth = ruleAboveWidth };
                touched?.Add(nameof(RuleAboveWidth));
            }
            if (RuleBelowColor.TryGet(out IReadOnlyList<double>? ruleBelowColor))
            {
                result = result with { RuleBelowColor = ruleBelowColor };
                touched?.Add(nameof(RuleBelowColor));
            }
            if (RuleBelowWidth.TryGet(out double ruleBelowWidth))
            {
                result = result with { RuleBelowWidth = ruleBelowWidth };
                touched?.Add(nameof(RuleBelowWidth));
            }

            // Every step writes a different TextStyle property. Reordering the steps therefore
            // changes only the order in which names are added to touched, not the returned style.
            return result;
        }

    }

    /// <summary>A character style. It may extend another character style through
    /// <see cref="BasedOn"/>.</summary>
    public sealed record CharacterStyle : CharacterProperties, IEquatable<CharacterStyle>
    {
        /// <summary>The name of the <see cref="CharacterStyle"/> this one extends.
        /// <c>null</c> ⇒ none.</summary>
        public required string? BasedOn { get; init; }
    }

    /// <summary>A paragraph style, carrying paragraph and character formatting. It may extend another
    /// paragraph style through <see cref="BasedOn"/>.</summary>
    public sealed record ParagraphStyle : ParagraphProperties, IEquatable<ParagraphStyle>
    {
        /// <summary>The name of the <see cref="ParagraphStyle"/> this one extends.
        /// <c>null</c> ⇒ none.</summary>
        public required string? BasedOn { get; init; }
        /// <summary>The name of the paragraph style used for the paragraph that follows.</summary>
        public required string? NextStyle { get; init; }
        /// <summary>Each entry of this collection defines a character style applied to part of the paragraph.</summary>
        public required IReadOnlyList<NestedStyle>? NestedStyles { get; init; }

        /// <summary> An ordered collection of GREP-based styles. Text matching a GREP pattern is formatted with that pattern’s character style. </summary>
        public required IReadOnlyList<GrepStyle>? GrepStyles { get; init; }

        /// <summary> Whether the paragraph is kept together with the next one. </summary>
        public required bool KeepWithNext { get; init; }
        /// <summary> Whether the paragraph is kept together, not broken across columns or pages. </summary>
        public required bool KeepTogether { get; init; }

        /// <summary>The list numbering and bullet settings of the paragraph.</summary>
        public required ParagraphListStyle? List { get; init; }
    }

    /// <summary>The list settings of a list paragraph: <see cref="Kind"/> says what the marker is,
    /// <see cref="Bullet"/> is the bullet text, <see cref="Indent"/> is the horizontal space reserved
    /// for the marker, and <see cref="StartNumber"/> is the number the numbering starts at.</summary>
    public sealed record ParagraphListStyle : IEquatable<ParagraphListStyle>
    {
        /// <summary>The kind of list marker.</summary>
        public required ParagraphListKind Kind { get; init; }
        /// <summary>The bullet text drawn at the start of the item's first line when <see cref="Kind"/> is
        /// <see cref="ParagraphListKind.LineBullets"/>.</summary>
        public string Bullet { get; init; } = "";
        /// <summary>The horizontal space reserved to indent the item's first line to make room
        /// for the bullet or number.</summary>
        public double Indent { get; init; } = 18d;
        /// <summary>The number the numbering starts at (used only when <see cref="Kind"/> is
        /// <see cref="ParagraphListKind.Numbers"/>).</summary>
        public int StartNumber { get; init; } = 1;
    }

    /// <summary>A set of paragraph and character formatting overrides.</summary>
    public sealed record StyleOverride : ParagraphProperties, IEquatable<StyleOverride>
    {
    }
}
