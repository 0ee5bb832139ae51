/*
 * Turns a colour into fill or stroke operators on a ContentStreamBuilder. The list overloads pick
 * the device operator by component count: 3 is RGB, 4 is CMYK, and any other count is gray. The
 * AppearanceColor overloads first look for a colour space. With one, they select it by the
 * allocator's resource name and write the prepared tints. Without one, they fall back to the list
 * overloads with the raw components. The text variants turn an empty colour into black before
 * delegating.
 */
using System;
using AlnoTo.Pdf.Content;

namespace AlnoTo.Pdf.Appearances;

/// <summary>
/// Farbsetzung des Erscheinungsbildes nach der Komponentenzahl, gemeinsam fuer die Anmerkung und das Formularfeld.
/// </summary>
public static class AppearanceColors
{
    /// <summary>1 Komponente ist Grauwert, 3 RGB, 4 CMYK.</summary>
    public static void ApplyFill(ContentStreamBuilder builder, System.Collections.Generic.IReadOnlyList<double> color)
    {
        switch (color.Count)
        {
            case 3:
                builder.SetFillRgb(color[0], color[1], color[2]);
                break;
            case 4:
                builder.SetFillCmyk(color[0], color[1], color[2], color[3]);
                break;
            // Counts of 1, 2 or 5 and more all land here and use only the first component as gray:
            // [0.3, 0.7] gives gray 0.3, and an empty list gives 0, which is black.
            default:
                builder.SetFillGray(color.Count == 0 ? 0 : color[0]);
                break;
        }
    }

    /// <summary><see cref="ApplyFill(Content.ContentStreamBuilder,System.Collections.Generic.IReadOnlyList{double})"/> fuer die Randfarbe.</summary>
    public static void ApplyStroke(ContentStreamBuilder builder, System.Collections.Generic.IReadOnlyList<double> color)
    {
        switch (color.Count)
        {
            case 3:
                builder.SetStrokeRgb(color[0], color[1], color[2]);
                break;
            case 4:
                builder.SetStrokeCmyk(color[0], color[1], color[2], color[3]);
                break;
            default:
                builder.SetStrokeGray(color.Count == 0 ? 0 : color[0]);
                break;
        }
    }

    /// <summary>Textfarbe, ohne Farbe gilt der PDF-Vorgabewert schwarz.</summary>
    public static void ApplyTextFill(ContentStreamBuilder builder, System.Collections.Generic.IReadOnlyList<double> color)
    {
        if (color.Count == 0)
        {
            builder.SetFillGray(0);
            return;
        }

        ApplyFill(builder, color);
    }

    /// <summary>Farbsetzung mit Farbraum; ohne Raum der Pfad ueber <see cref="ApplyFill(ContentStreamBuilder,System.Collections.Generic.IReadOnlyList{double})"/>.</summary>
    public static void ApplyFill(ContentStreamBuilder builder, AppearanceColor color, ColorSpaceResourceAllocator colorSpaces)
    {
        var space = color.Space;
        if (space is not null)
        {
            // The allocator is checked and used only when a space is present, so device colours
            // never touch it.
            ArgumentNullException.ThrowIfNull(colorSpaces);
            // The colour space is set before its components, because the components are read in
            // the current space.
            builder
                .SetFillColorSpace(colorSpaces.NameFor(space))
                .SetFillColorComponents(color.PreparedComponents);
            return;
        }

        ApplyFill(builder, color.Components ?? []);
    }

    /// <summary><see cref="ApplyFill(ContentStreamBuilder,AppearanceColor,ColorSpaceResourceAllocator)"/> fuer die Randfarbe.</summary>
    public static void ApplyStroke(ContentStreamBuilder builder, AppearanceColor color, ColorSpaceResourceAllocator colorSpaces)
    {
        var space = color.Space;
        if (space is not null)
        {
            ArgumentNullException.ThrowIfNull(colorSpaces);
            builder
                .SetStrokeColorSpace(colorSpaces.NameFor(space))
                .SetStrokeColorComponents(color.PreparedComponents);
            return;
        }

        ApplyStroke(builder, color.Components ?? []);
    }

    /// <summary><see cref="ApplyTextFill(Content.ContentStreamBuilder,System.Collections.Generic.IReadOnlyList{double})"/> fuer einen Farbraum.</summary>
    public static void ApplyTextFill(ContentStreamBuilder builder, AppearanceColor color, ColorSpaceResourceAllocator colorSpaces)
    {
        // IsEmpty counts only components, so a colour with a space but no tints also comes out
        // black here without selecting its space.
        if (color.IsEmpty)
        {
            builder.SetFillGray(0);
            return;
        }

        ApplyFill(builder, color, colorSpaces);
    }
}
