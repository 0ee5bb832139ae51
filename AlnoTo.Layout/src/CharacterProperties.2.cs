using AlnoTo.Fonts;
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// A partial set of typography axes, each a <see cref="StyleValue{T}"/>. An
/// axis left <see cref="StyleValue{T}.Unset"/> simply does not participate when
/// the set overrides a <see cref="TextStyle"/> — so the same shape can describe
/// a page's default <c>\x13</c> state, a block style's character overrides, and
/// a <c>\xF7</c> switch.
/// </summary>
public abstract record CharacterProperties
{
    /// <summary>Early binding — override the standard font this scope names.</summary>
    public required StyleValue<StandardFont> Font { get; init; }

    /// <summary>Early binding — override the size in points.</summary>
    public required StyleValue<double> FontSize { get; init; }

    /// <summary>Early binding — override the fill color; each component in [0, 1].</summary>
    public required StyleValue<IReadOnlyList<double>> Color { get; init; }

    /// <summary>Early binding — override the embedded font used to draw the glyphs.</summary>
    public required StyleValue<PhysicalFont> EmbeddedFont { get; init; }

    /// <summary>Intermediate binding — override the installed font family name (<c>\xE4</c>).</summary>
    public required StyleValue<string> FontName { get; init; }

    /// <summary>Override the super/subscript rise, in points.</summary>
    public required StyleValue<double> Rise { get; init; }

    /// <summary>Override the text render mode.</summary>
    public required StyleValue<TextRenderMode> RenderMode { get; init; }

    /// <summary>Override the horizontal scaling, a percentage; <c>100</c> leaves the glyph unscaled.</summary>
    public required StyleValue<double> HorizontalScaling { get; init; }

    /// <summary>Override the text casing.</summary>
    public required StyleValue<TextCase> Casing { get; init; }

    /// <summary>Override the small-caps sub-case scale.</summary>
    public required StyleValue<double> SmallCapsScale { get; init; }

    /// <summary>Override the per-glyph advance delta. The inherent \xE6 field.</summary>
    public required StyleValue<double> Tracking { get; init; }

    /// <summary>Override whether the run is underlined.</summary>
    public required StyleValue<bool> Underline { get; init; }

    /// <summary>Override the OpenType feature tags applied.</summary>
    public required StyleValue<IReadOnlyList<string>> OpenTypeFeatures { get; init; }

    /// <summary>
    /// Whether no axis is set — the set can override nothing.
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
    /// Overlays the set's concrete values onto <paramref name="basis"/>,
    /// copying only the axes that are <see cref="StyleValue{T}.IsSet"/>; an
    /// <c>Unset</c> axis leaves the basis value untouched.
    /// </summary>
    /// <param name="basis">The style to overlay; never mutated.</param>
    /// <param name="touched">
    /// An optional collector of the axis names actually overridden; the
    /// overlay itself never reads it.
    /// </param>
    /// <returns>A new <see cref="TextStyle"/> with the overrides applied.</returns>
    public virtual TextStyle ApplyTo(TextStyle basis, ICollection<string>? touched)
    {
        // Each `with` below builds a new copy, so basis itself is never changed. Each axis writes
        // a different style property, so the order of these steps changes only the order of names
        // in touched.
        var style = basis;
        // Set values are copied as they stand; no range or null check is made here, so an
        // out-of-range size or colour component passes straight through.
        if (Font.TryGet(out var font))
        {
            style = style with { Font = font };
            // A name is added only for an axis that is set, and a null collector skips recording.
            // Nothing checks for duplicates, so reusing one collector across calls can record a
            // name more than once.
            touched?.Add(nameof(Font));
        }

        if (FontSize.TryGet(out var fontSize))
        {
            style = style with { FontSize = fontSize };
            // For example, with only FontSize set to 12, the result equals basis except for
            // FontSize 12, and touched gains just "FontSize".
            touched?.Add(nameof(FontSize));
        }

        if (Color.TryGet(out var color))
        {
            style = style with { Color = color };
            touched?.Add(nameof(Color));
        }

        if (EmbeddedFont.TryGet(out var embeddedFont))
        {
            style = style with { EmbeddedFont = embeddedFont };
            touched?.Add(nameof(EmbeddedFont));
        }

        if (FontName.TryGet(out var fontName))
        {
            style = style with { FontName = fontName };
            touched?.Add(nameof(FontName));
        }

        if (Rise.TryGet(out var rise))
        {
            style = style with { Rise = rise };
            touched?.Add(nameof(Rise));
        }

        if (RenderMode.TryGet(out var renderMode))
        {
            style = style with { RenderMode = renderMode };
            touched?.Add(nameof(RenderMode));
        }

        if (HorizontalScaling.TryGet(out var horizontalScaling))
        {
            style = style with { HorizontalScaling = horizontalScaling };
            touched?.Add(nameof(HorizontalScaling));
        }

        if (Casing.TryGet(out var casing))
        {
            style = style with { Casing = casing };
            touched?.Add(nameof(Casing));
        }

        if (SmallCapsScale.TryGet(out var smallCapsScale))
        {
            style = style with { SmallCapsScale = smallCapsScale };
            touched?.Add(nameof(SmallCapsScale));
        }

        if (Tracking.TryGet(out var tracking))
        {
            // The Tracking axis lands on the style's CharacterSpacing property, but touched still
            // records the axis name "Tracking", not the style property name.
            style = style with { CharacterSpacing = tracking };
            touched?.Add(nameof(Tracking));
        }

        if (Underline.TryGet(out var underline))
        {
            style = style with { Underline = underline };
            touched?.Add(nameof(Underline));
        }

        if (OpenTypeFeatures.TryGet(out var openTypeFeatures))
        {
            style = style with { OpenTypeFeatures = openTypeFeatures };
            touched?.Add(nameof(OpenTypeFeatures));
        }

        // When IsEmpty is true, this returns basis unchanged and adds nothing to touched.
        return style;
    }
}
