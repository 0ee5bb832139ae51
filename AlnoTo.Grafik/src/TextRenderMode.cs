/*
 * Eight text render modes, numbered 0 to 7: fill, stroke, both, invisible, and clipping
 * combinations.
 */
namespace AlnoTo.Grafik;

/// <summary>Darstellungsart von Text.</summary>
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
