/*
 * Defines value records for a shape's placement and its text body settings, whose defaults give
 * fixed insets, top anchoring, wrapped horizontal text and no autofit.
 */
using System.Collections.Generic;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// Position and size are held in points and rotation in degrees, with each flip as a separate flag.
/// </summary>
public readonly record struct DrawingMlTransform(
    double XPt,
    double YPt,
    double WidthPt,
    double HeightPt,
    double RotationDeg,
    bool FlipH,
    bool FlipV);

/// <summary>
///  Text body properties of a DrawingML shape. Insets are held in points.
/// </summary>
public sealed record DrawingMlBodyProperties(
    double LeftInsetPt = 7.2,
    double TopInsetPt = 3.6,
    double RightInsetPt = 7.2,
    double BottomInsetPt = 3.6,
    DrawingMlTextAnchor Anchor = DrawingMlTextAnchor.Top)
{
    /// <summary>
    /// Matches the parameter defaults, so it equals a record built with no arguments.
    /// </summary>
    public static DrawingMlBodyProperties Default { get; } = new(
        LeftInsetPt: 7.2,
        TopInsetPt: 3.6,
        RightInsetPt: 7.2,
        BottomInsetPt: 3.6,
        Anchor: DrawingMlTextAnchor.Top);

    public DrawingMlTextVertical Vertical { get; init; } = DrawingMlTextVertical.Horizontal;

    public bool Wrap { get; init; } = true;

    public double RotationDeg { get; init; }

    public bool AnchorCenter { get; init; }

    public DrawingMlAutoFit AutoFit { get; init; } = DrawingMlAutoFit.None;

    public double? FontScale { get; init; }

    public double LineSpacingReduction { get; init; }

    public bool SpaceFirstLastParagraph { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so two records whose lists hold the same
    /// items are unequal.
    /// </summary>
    public IReadOnlyList<string> UnsupportedFeatures { get; init; } = [];
}
