using System.Collections;
using System.Collections.Generic;
using AlnoTo.Pdf.Colors;
using AlnoTo.Pdf.Content;

namespace AlnoTo.Pdf.Appearances;

/// <summary>
/// Collection-expression-compatible color value for field and widget appearances.
/// Colours with an explicit colour space keep their components and that space;
/// ordinary device colours have no space.
/// </summary>
[System.Runtime.CompilerServices.CollectionBuilder(typeof(AppearanceColor), nameof(Create))]
public readonly record struct AppearanceColor(
    IReadOnlyList<double> Components,
    PdfColorSpace? Space)
{
    /// <summary>
    /// This is the target of collection expressions such as [1, 0, 0]. The span is copied because
    /// it cannot be stored, and the result is always a device colour.
    /// </summary>
    public static AppearanceColor Create(ReadOnlySpan<double> components) => new(components.IsEmpty ? [] : components.ToArray(), null);

    /// <summary>
    /// The collection-builder pattern needs an enumerator. A default value has null Components and
    /// enumerates as empty.
    /// </summary>
    public IEnumerator<double> GetEnumerator() => (Components ?? []).GetEnumerator();

    /// <summary>
    /// None has null Components and no space, so members treat a null list like an empty one.
    /// </summary>
    public static AppearanceColor None => default;

    public int ComponentCount => Components?.Count ?? 0;
    public bool IsEmpty => ComponentCount == 0;

    /// <summary>Creates an ordinary DeviceGray/RGB/CMYK appearance colour.</summary>
    public static AppearanceColor Device(params double[] components)
    {
        ArgumentNullException.ThrowIfNull(components);
        // The array is stored as given, not copied, so later writes to it change the colour.
        return new AppearanceColor(components, null);
    }

    /// <summary>
    /// Creates a colour in the given colour space; the number of tints must match
    /// the space's component count.
    /// </summary>
    public static AppearanceColor Spot(PdfColorSpace space, params double[] tints)
    {
        ArgumentNullException.ThrowIfNull(space);
        ArgumentNullException.ThrowIfNull(tints);
        // A tint count that differs from the space's component count is rejected.
        if (tints.Length != space.ComponentCount)
        {
            throw new ArgumentException(
                $"Der Farbraum {PdfMessages.AppearanceColumnHasComonents}{space.ComponentCount}{PdfMessages.AppearanceComponentsButGot}{tints.Length}{PdfMessages.ColorHasAltComponentsEnd}",
                nameof(tints));
        }
        return new AppearanceColor(tints, space);
    }

    /// <summary>
    /// The array is stored without copying, and a null array yields an empty colour.
    /// </summary>
    public static implicit operator AppearanceColor(double[] components) => new(components, null);

    /// <summary>Native-space components in the form accepted by appearance color operators.</summary>
    public IReadOnlyList<double> PreparedComponents
    {
        get
        {
            var values = Components;
            var space = Space;
            // Device colours and empty colours come back unchanged. Only colours with a space pass
            // each tint through the space's PrepareComponent.
            if (values is null || values.Count == 0 || space is null) return Components ?? [];
            var prepared = new double[values.Count];
            for (int index = 0; index < values.Count; index++)
                prepared[index] = space.PrepareComponent(values[index]);
            return prepared;
        }
    }
}

/// <summary>Colour-operator helpers shared by appearance streams.</summary>
public static class AppearanceColors
{
    public static void ApplyFill(ContentStreamBuilder builder, IReadOnlyList<double> color)
    {
        // The component count picks the operator: 3 is RGB, 4 is CMYK, anything else is gray from
        // the first component, with black for none. Two or five components therefore use only the
        // first.
        switch (color.Count)
        {
            case 3: builder.SetFillRgb(color[0], color[1], color[2]); break;
            case 4: builder.SetFillCmyk(color[0], color[1], color[2], color[3]); break;
            default: builder.SetFillGray(color.Count == 0 ? 0 : color[0]); break;
        }
    }

    public static void ApplyStroke(ContentStreamBuilder builder, IReadOnlyList<double> color)
    {
        switch (color.Count)
        {
            case 3: builder.SetStrokeRgb(color[0], color[1], color[2]); break;
            case 4: builder.SetStrokeCmyk(color[0], color[1], color[2], color[3]); break;
            default: builder.SetStrokeGray(color.Count == 0 ? 0 : color[0]); break;
        }
    }

    /// <summary>
    /// Sets the text fill colour, using black when the colour is empty.
    /// </summary>
    public static void ApplyTextFill(ContentStreamBuilder builder, IReadOnlyList<double> color)
    {
        if (color.Count == 0) builder.SetFillGray(0);
        else ApplyFill(builder, color);
    }

    /// <summary>
    /// Applies a fill colour, selecting its colour space by resource name when the
    /// colour has one.
    /// </summary>
    public static void ApplyFill(ContentStreamBuilder builder, AppearanceColor color, ColorSpaceResourceAllocator colorSpaces)
    {
        var space = color.Space;
        if (space is not null)
        {
            // The allocator is required only for colours with a space, so device colours may pass
            // null.
            ArgumentNullException.ThrowIfNull(colorSpaces);
            // The colour space must be set before the components, because selecting a space resets
            // the current colour.
            builder.SetFillColorSpace(colorSpaces.NameFor(space)).SetFillColorComponents(color.PreparedComponents);
            return;
        }
        ApplyFill(builder, color.Components ?? []);
    }

    public static void ApplyStroke(ContentStreamBuilder builder, AppearanceColor color, ColorSpaceResourceAllocator colorSpaces)
    {
        var space = color.Space;
        if (space is not null)
        {
            ArgumentNullException.ThrowIfNull(colorSpaces);
            builder.SetStrokeColorSpace(colorSpaces.NameFor(space)).SetStrokeColorComponents(color.PreparedComponents);
            return;
        }
        ApplyStroke(builder, color.Components ?? []);
    }

    public static void ApplyTextFill(ContentStreamBuilder builder, AppearanceColor color, ColorSpaceResourceAllocator colorSpaces)
    {
        // An empty colour draws black even if it carries a space.
        if (color.IsEmpty) builder.SetFillGray(0);
        else ApplyFill(builder, color, colorSpaces);
    }
}
