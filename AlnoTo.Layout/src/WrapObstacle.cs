namespace AlnoTo.Layout;

/// <summary>
/// A single run-around obstacle -- a bounding-box rect (optionally with an
/// arbitrary-polygon contour) that a text frame should flow around.
/// </summary>
/// <param name="Contour">
/// Optional polygon that replaces bounding-box inset at the same vertical band.
/// </param>
public readonly record struct WrapObstacle(
	double                  Left,
	double                  Bottom,
	double                  Right,
	double                  Top,
	TextWrapSide            Side,
	bool                    JumpBelow,
	ContourProfile?         Contour = null);
