
namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>A DrawingML line-end (arrowhead) as parsed from <c>a:headEnd</c>/<c>a:tailEnd</c>.</summary>
public sealed record DrawingMlLineEnd(DrawingMlLineEndType Type, double WidthFactor = 3, double LengthFactor = 3);
