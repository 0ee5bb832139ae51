namespace AlnoTo.Fonts;

/// <summary>
/// Ein Punkt einer UFO-/Glif-Kontur — Typ und Glatt-Attribut getrennt.
/// </summary>
/// <param name="X">X-Koordinate.</param>
/// <param name="Y">Y-Koordinate.</param>
/// <param name="Type">Punkt-Typ.</param>
/// <param name="Smooth">Glatt-Attribut.</param>
public sealed record UfoPoint(double X, double Y, UfoPointType Type, bool Smooth);

/// <summary>Eine Kontur als Punkt-Folge.</summary>
/// <param name="Points">Die Punkte der Kontur.</param>
public sealed record UfoContour(IReadOnlyList<UfoPoint> Points);

/// <summary>Ein Glyph: Name, Unicode-Zuordnungen, Advance-Breite, Konturen.</summary>
/// <param name="Name">Glif-Name.</param>
/// <param name="Unicodes">Unicode-Zuordnungen.</param>
/// <param name="AdvanceWidth">Advance-Breite (null ohne &lt;advance&gt;-Element).</param>
/// <param name="Contours">Konturen.</param>
public sealed record UfoGlyph(string Name, IReadOnlyList<int> Unicodes, double? AdvanceWidth, IReadOnlyList<UfoContour> Contours);
