using System;
using System.Collections.Generic;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>A shape text body's frame properties
/// (<c>&lt;a:bodyPr&gt;</c>, <c>[ISO/IEC 29500-1]</c> § 20.1.2.1.1).</summary>
/// <param name="LeftInsetPt">The left internal margin in points (<c>lIns</c>; the
/// default is <c>91440</c> EMU = 7.2 pt).</param>
/// <param name="TopInsetPt">The top internal margin in points (<c>tIns</c>; default
/// 45720 EMU = 3.6 pt).</param>
/// <param name="RightInsetPt">The right internal margin in points (<c>rIns</c>).</param>
/// <param name="BottomInsetPt">The bottom internal margin in points (<c>bIns</c>).</param>
/// <param name="Anchor">The text's vertical anchor (<c>anchor</c>; the default is
/// <see cref="DrawingMlTextAnchor.Top"/>).</param>
public sealed record DrawingMlBodyProperties(
    double LeftInsetPt = 7.2,
    double TopInsetPt = 3.6,
    double RightInsetPt = 7.2,
    double BottomInsetPt = 3.6,
    DrawingMlTextAnchor Anchor = DrawingMlTextAnchor.Top)
{
    /// <summary>DrawingML's own specified defaults: the horizontal insets are
    /// <c>91440</c> EMU and the vertical insets <c>45720</c> EMU = 7.2 pt horizontal
    /// and 3.6 pt vertical, and the text is anchored at the top.</summary>
    public static DrawingMlBodyProperties Default { get; } =
        new(7.2, 3.6, 7.2, 3.6, DrawingMlTextAnchor.Top);

    /// <summary>The text run direction (<c>vert</c>, <c>ST_TextVerticalType</c>).</summary>
    public DrawingMlTextVertical Vertical { get; init; }

    /// <summary>Whether text wraps within the frame's width (<c>wrap</c>,
    /// <c>ST_TextWrappingType</c>); the default is <see langword="true"/>.</summary>
    public bool Wrap { get; init; } = true;

    /// <summary>The text rotation in degrees clockwise (<c>rot</c>, 0 when the attribute
    /// is absent).</summary>
    public double RotationDeg { get; init; }

    /// <summary>Whether the text block is centered horizontally on the internal
    /// rectangle (<c>anchorCtr</c>, default <see langword="false"/>).</summary>
    public bool AnchorCenter { get; init; }

    /// <summary>The autofit mode (<c>&lt;a:normAutofit&gt;</c>, <c>&lt;a:spAutoFit&gt;</c>
    /// or <c>&lt;a:noAutofit&gt;</c>).</summary>
    public DrawingMlAutoFit AutoFit { get; init; }

    /// <summary>The autofit font scale (<c>&lt;a:normAutofit&gt;</c>'s <c>fontScale</c>,
    /// 0..1), or <see langword="null"/> when none is given.</summary>
    public double? FontScale { get; init; }

    /// <summary>The autofit line-spacing reduction (<c>lnSpcReduction</c>, 0..1).</summary>
    public double LineSpacingReduction { get; init; }

    /// <summary>Whether the first and last paragraphs keep their
    /// <c>&lt;a:spcBef&gt;</c>/<c>&lt;a:spcAft&gt;</c> spacing
    /// (<c>spcFirstLastPara</c>, default <see langword="false"/>).</summary>
    public bool SpaceFirstLastParagraph { get; init; }

    /// <summary>The feature keys of unsupported present <c>&lt;a:bodyPr&gt;</c> settings,
    /// for the layout-diagnostics surface to report; empty by default.</summary>
    public IReadOnlyList<string> UnsupportedFeatures { get; init; } = Array.Empty<string>();
}
