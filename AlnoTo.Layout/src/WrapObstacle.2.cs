namespace AlnoTo.Layout;

/// <summary>
/// Ein Hindernis, das von Text umflossen wird: die Bounding-Box plus
/// optionale Kontur (<see cref="Contour"/>), die Seite, auf der umflossen
/// wird, und ob eine Zeile unter das Hindernis springen darf
/// (<see cref="JumpBelow"/>).
/// </summary>
public readonly record struct WrapObstacle(
    double Left,
    double Bottom,
    double Right,
    double Top,
    TextWrapSide Side,
    bool JumpBelow,
    ContourProfile? Contour = null);
