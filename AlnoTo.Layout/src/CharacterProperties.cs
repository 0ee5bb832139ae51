using System;
using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// A sparse bag of character style properties. Every property is a <see cref="StyleValue{T}"/>
/// that is either unset or carries a value. <see cref="IsEmpty"/> reports whether nothing is set,
/// and <see cref="ApplyTo"/> folds the set properties onto a <see cref="TextStyle"/>.
/// </summary>
public abstract record CharacterProperties
{
    /// <summary>
    /// Record equality compares this contract first, so bags of different derived types are never
    /// equal, even when all their values match.
    /// </summary>
    protected virtual Type EqualityContract => typeof(CharacterProperties);

    /// <summary>
    /// A property added here must also be checked in IsEmpty and folded in ApplyTo, or it is
    /// ignored.
    /// </summary>
    public StyleValue<StandardFont> Font { get; init; }

    /// <summary>
    /// A size set to 0 still counts as set: IsSet, not the value, decides whether a property
    /// applies.
    /// </summary>
    public StyleValue<double> FontSize { get; init; }

    public StyleValue<IReadOnlyList<double>> Color { get; init; }

    public StyleValue<PhysicalFont> EmbeddedFont { get; init; }

    public StyleValue<string> FontName { get; init; }

    public StyleValue<double> Rise { get; init; }

    public StyleValue<TextRenderMode> RenderMode { get; init; }

    public StyleValue<double> HorizontalScaling { get; init; }

    public StyleValue<TextCase> Casing { get; init; }

    public StyleValue<double> SmallCapsScale { get; init; }

    public StyleValue<double> Tracking { get; init; }

    public StyleValue<bool> Underline { get; init; }

    public StyleValue<IReadOnlyList<string>> OpenTypeFeatures { get; init; }

    /// <summary>
    /// <see langword="true"/> when no property of this bag is set.
    /// </summary>
    public virtual bool IsEmpty =>
        !Font.IsSet
            && !FontSize.IsSet
            && !Color.IsSet
            && !EmbeddedFont.IsSet
            && !FontName.IsSet
            && !Rise.IsSet
            && !RenderMode.IsSet
            && !HorizontalScaling.IsSet
            && !Casing.IsSet
            && !SmallCapsScale.IsSet
            && !Tracking.IsSet
            && !Underline.IsSet
            && !OpenTypeFeatures.IsSet;

    /// <summary>
    /// Folds this bag's set properties onto <paramref name="basis"/>, returning a
    /// <see cref="TextStyle"/> that differs from the input only on the set properties.
    /// Unset properties leave the base slot untouched. The name of each applied property is
    /// added to <paramref name="touched"/> when it is given.
    /// </summary>
    public virtual TextStyle ApplyTo(TextStyle basis, ICollection<string>? touched = null)
    {
        // Each step builds a new style with a with-expression, so basis itself is never changed.
        // With nothing set, basis comes back as given.
        TextStyle result = basis;

        if (Font.TryGet(out StandardFont? font))
        {
            result = result with { Font = font };
            // A null touched skips recording. Names are added in declaration order, and a list
            // reused across calls collects repeats.
            touched?.Add(nameof(Font));
        }

        if (FontSize.TryGet(out double fontSize))
        {
            result = result with { FontSize = fontSize };
            touched?.Add(nameof(FontSize));
        }

        if (Color.TryGet(out IReadOnlyList<double>? color))
        {
            // The list is assigned as it is, so the result shares that instance with this bag.
            result = result with { Color = color };
            touched?.Add(nameof(Color));
        }

        if (EmbeddedFont.TryGet(out PhysicalFont? embeddedFont))
        {
            result = result with { EmbeddedFont = embeddedFont };
            touched?.Add(nameof(EmbeddedFont));
        }

        if (FontName.TryGet(out string? fontName))
        {
            result = result with { FontName = fontName };
            touched?.Add(nameof(FontName));
        }

        if (Rise.TryGet(out double rise))
        {
            result = result with { Rise = rise };
            touched?.Add(nameof(Rise));
        }

        if (RenderMode.TryGet(out TextRenderMode renderMode))
        {
            result = result with { RenderMode = renderMode };
            touched?.Add(nameof(RenderMode));
        }

        if (HorizontalScaling.TryGet(out double horizontalScaling))
        {
            result = result with { HorizontalScaling = horizontalScaling };
            touched?.Add(nameof(HorizontalScaling));
        }

        if (Casing.TryGet(out TextCase casing))
        {
            result = result with { Casing = casing };
            touched?.Add(nameof(Casing));
        }

        if (SmallCapsScale.TryGet(out double smallCapsScale))
        {
            result = result with { SmallCapsScale = smallCapsScale };
            touched?.Add(nameof(SmallCapsScale));
        }

        if (Tracking.TryGet(out double tracking))
        {
            // The style slot is CharacterSpacing, but touched records this bag's own name,
            // Tracking, so reports use the bag's names rather than the style's.
            result = result with { CharacterSpacing = tracking };
            touched?.Add(nameof(Tracking));
        }

        if (Underline.TryGet(out bool underline))
        {
            result = result with { Underline = underline };
            touched?.Add(nameof(Underline));
        }

        if (OpenTypeFeatures.TryGet(out IReadOnlyList<string>? openTypeFeatures))
        {
            result = result with { OpenTypeFeatures = openTypeFeatures };
            touched?.Add(nameof(OpenTypeFeatures));
        }

        return result;
    }
}
