namespace Wellavik.PDFTools.Music;

/// <summary>Ein gesetztes Zeichen der Notenschrift (SMuFL-Name) mit Lage und Groessenfaktor.</summary>
public sealed record EngravedGlyph(string GlyphName, double X, double Y, double Scale);

/// <summary>Eine gesetzte Linie von (X1, Y1) nach (X2, Y2).</summary>
public sealed record EngravedLine(double X1, double Y1, double X2, double Y2, double Thickness, EngravedLineKind Kind);

/// <summary>Ein Balken; Y1/Y2 ist seine obere Kante, die Dicke reicht nach unten.</summary>
public sealed record EngravedBeam(double X1, double Y1, double X2, double Y2, double Thickness);

/// <summary>Eine kubische Kurve (Bogen) mit zwei Kontrollpunkten.</summary>
public sealed record EngravedCurve(double X1, double Y1, double CX1, double CY1, double CX2, double CY2, double X2, double Y2, double Thickness);

/// <summary>Ein gesetzter Text auf seiner Grundlinie.</summary>
public sealed record EngravedText(string Text, double X, double Y, double Size, EngravedTextRole Role);

/// <summary>Ein gefuellter Punkt.</summary>
public sealed record EngravedDot(double X, double Y, double Radius);

/// <summary>Eine Akkolade vom oberen zum unteren System.</summary>
public sealed record EngravedBrace(double X, double Top, double Bottom, double Thickness);

/// <summary>Ein Stimmname links der Systeme.</summary>
public sealed record EngravedLabel(string Text, double X, double Y, double Size);

/// <summary>
/// Ein gesetztes Notensystem einer Zeile; die Koordinaten laufen von der obersten Notenlinie
/// (Y 0) nach unten.
/// </summary>
public sealed record EngravedSystem(
    string PartName,
    IReadOnlyList<EngravedGlyph> Glyphs,
    IReadOnlyList<EngravedLine> Lines,
    IReadOnlyList<EngravedBeam> Beams,
    double Width,
    double MinY,
    double MaxY,
    double StaffSpace)
{
    public IReadOnlyList<EngravedCurve> Curves { get; init; } = [];

    public IReadOnlyList<EngravedText> Texts { get; init; } = [];

    public IReadOnlyList<EngravedDot> Dots { get; init; } = [];

    public int PartIndex { get; init; }

    public int StaffIndex { get; init; }

    public int LineIndex { get; init; }

    public int PageIndex { get; init; }

    public int FirstMeasureIndex { get; init; }

    public int MeasureCount { get; init; }
}

/// <summary>Ein System an seiner Hoehe auf der Seite.</summary>
public sealed record EngravedPlacedSystem(EngravedSystem System, double Top);

/// <summary>Eine Seite: ihre Systeme samt Linien, Akkoladen und Stimmnamen der Systemgruppen.</summary>
public sealed record EngravedPage(
    IReadOnlyList<EngravedPlacedSystem> Systems,
    IReadOnlyList<EngravedLine> Lines,
    IReadOnlyList<EngravedBrace> Braces,
    IReadOnlyList<EngravedLabel> Labels,
    double Indent,
    double Height)
{
    /// <summary>Die Fussnoten der Takte dieser Seite.</summary>
    public IReadOnlyList<string> Footnotes { get; init; } = [];
}

/// <summary>Die gesetzte Partitur: die Systeme Zeile fuer Zeile, die Seiten und der Bericht.</summary>
public sealed record EngravedScore(IReadOnlyList<EngravedSystem> Systems, EngravingReport Report)
{
    public IReadOnlyList<EngravedPage> Pages { get; init; } = [];
}
