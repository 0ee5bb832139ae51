/*
 * Declares drawing and text enumerations whose members carry explicit integer values, so casts
 * between each enum and int keep fixed numbers.
 */
namespace AlnoTo.Grafik
{
	public enum LineCap
	{
		Butt = 0,
		Round = 1,
		Square = 2
	}

	public enum LineJoin
	{
	    Miter = 0,
	    Round = 1,
	    Bevel = 2
	}

	public enum SvgSegmentKind
	{
	    MoveTo = 0,
	    LineTo = 1,
	    CurveTo = 2,
	    Close = 3
	}

	public enum TextRenderMode
	{
		Fill = 0,
		Stroke = 1,
		FillStroke = 2,
		Invisible = 3,
		FillClip = 4,
		StrokeClip = 5,
		FillStrokeClip = 6,
		Clip = 7
	}
}
