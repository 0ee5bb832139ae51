namespace Wellavik.PDFTools.Latex;

/// <summary>Pfeilspitzenart einer gerichteten Kante.</summary>
internal enum TikzArrowTip
{
    /// <summary>
    /// Simple is value zero and therefore the default arrow tip.
    /// </summary>
    Simple,
    Stealth,
    Latex,
    Triangle,
    Circle,
    Square,
    Bar,
}

internal enum TikzOperationKind
{
    Polyline,
    Ellipse,
    Arc,
    Bezier,
    Text,
}

/// <summary>Verankerung eines Beschriftungsfeldes zu seinem Bezugspunkt.</summary>
internal enum TikzTextAnchor
{
    Center,
    Above,
    Below,
    Left,
    Right,
}
