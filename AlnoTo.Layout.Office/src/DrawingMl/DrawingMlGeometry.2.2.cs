namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// None is the zero value, so an unset auto-fit means neither shrinking text nor growing the shape.
/// </summary>
public enum DrawingMlAutoFit
{
    None,
    ShrinkText,
    GrowShape
}

public enum DrawingMlCompoundLine
{
    Single,
    Double,
    ThickThin,
    ThinThick,
    Triple
}

public enum DrawingMlLineEndType
{
    None,
    Triangle,
    Stealth,
    Diamond,
    Oval,
    Arrow
}

public enum DrawingMlPathFill
{
    None,
    Normal,
    Lighten,
    LightenLess,
    Darken,
    DarkenLess
}

/// <summary>The closed set of recognised preset geometries.</summary>
public enum DrawingMlPreset
{
    /// <summary>
    /// Rectangle is the zero value and so the default for an unassigned preset.
    /// </summary>
    Rectangle,
    RoundRect,
    Ellipse,
    RightArrow,
    LeftArrow,
    UpArrow,
    DownArrow,
    Star5,
    Callout,
    Triangle,
    RightTriangle,
    Diamond,
    Parallelogram,
    Trapezoid,
    Pentagon,
    Hexagon,
    Octagon,
    Plus,
    Line,
    /// <summary>A *known* DrawingML preset that has no editable equivalent (e.g. <c>wedgeRoundRectCallout</c>).</summary>
    Other,
    /// <summary>A <c>custGeom</c> custom geometry.</summary>
    Custom,
    /// <summary>A *named* preset that this library cannot identify.</summary>
    Defined
}

public enum DrawingMlSegmentKind { MoveTo, LineTo, CubicTo, Close }

public enum DrawingMlTextAnchor
{
    Top,
    Center,
    Bottom
}

public enum DrawingMlTextVertical
{
    Horizontal,
    Vertical,
    Vertical270,
    Stacked
}
