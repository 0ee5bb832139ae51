namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Anchored-object spec — captures the horizontal / vertical reference frame
/// plus align + offset components, the object's size, whether it sits behind
/// the text, and its stacking order.
/// </summary>
public sealed record KdocAnchor(
    AnchorHorizontalReference HorizontalReference,
    AnchorAlignment           HorizontalAlign,
    Double                    HorizontalOffset,
    Double?                   HorizontalPercent,
    AnchorVerticalReference   VerticalReference,
    AnchorAlignment           VerticalAlign,
    Double                    VerticalOffset,
    Double?                   VerticalPercent,
    Double                    Width,
    Double                    Height,
    Boolean                   BehindText,
    Int64                     StackOrder,
    Boolean                   LargestSide);
