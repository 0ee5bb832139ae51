namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>One DrawingML colour modifier's name and value, as listed on a
/// <c>&lt;a:schemeClr&gt;</c> child or a <c>&lt;a:srgbClr&gt;</c> child.</summary>
/// <param name="Name">The modifier's local element name, e.g. <c>tint</c> or <c>lumMod</c>.</param>
/// <param name="Value">The modifier's <c>val</c> attribute as written, parsed by the caller
/// as needed.</param>
public sealed record DrawingMlColorModifier(string Name, string Value);

/// <summary>A shape's resolved <c>&lt;a:xfrm&gt;</c>
/// (<c>[ISO/IEC 29500-1]</c> § 20.1.7.6) - its position, size, rotation, and flips -
/// converted to document-space points.</summary>
/// <param name="XPt">The left edge's offset, in points.</param>
/// <param name="YPt">The top edge's offset, in points.</param>
/// <param name="WidthPt">The shape's extent width, in points.</param>
/// <param name="HeightPt">The shape's extent height, in points.</param>
/// <param name="RotationDeg">The clockwise rotation in degrees.</param>
/// <param name="FlipH">When <see langword="true"/>, the shape is mirrored horizontally.</param>
/// <param name="FlipV">When <see langword="true"/>, the shape is mirrored vertically.</param>
public readonly record struct DrawingMlTransform(
    double XPt, double YPt, double WidthPt, double HeightPt, double RotationDeg,
    bool FlipH, bool FlipV);
