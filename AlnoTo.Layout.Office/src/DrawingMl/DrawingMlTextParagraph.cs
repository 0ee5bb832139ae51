using AlnoTo.Grafik;

namespace AlnoTo.Layout.Office.DrawingMl;

/// <summary>
/// One prepared DrawingML text paragraph: its styled runs plus an optional
/// block object (vertical writing or rotation).
/// </summary>
public sealed record DrawingMlTextParagraph(IReadOnlyList<StyledRun> Runs, TextAlignment Alignment = TextAlignment.Left)
{
    /// <summary>Indent of the whole paragraph in points; maps to <c>marL</c>.</summary>
    public double LeftIndentPt { get; init; }

    /// <summary>First-line indent in points; maps to <c>indent</c> (negative = hanging).</summary>
    public double FirstLineIndentPt { get; init; }

    /// <summary>Right indent in points; maps to <c>marR</c>.</summary>
    public double RightIndentPt { get; init; }

    /// <summary>Space before the paragraph in points; maps to <c>spcBef</c>.</summary>
    public double SpaceBeforePt { get; init; }

    /// <summary>Space after the paragraph in points; maps to <c>spcAft</c>.</summary>
    public double SpaceAfterPt { get; init; }

    /// <summary>
    /// Line spacing as a factor (<c>spcPct/100000</c>, PowerPoint default 1.0);
    /// multiplies the style line distance.
    /// </summary>
    public double LineSpacingFactor { get; init; } = 1;

    /// <summary>
    /// Fixed line spacing in points (<c>spcPts</c>); overrides the style line
    /// distance when not 0.
    /// </summary>
    public double LineSpacingPt { get; init; }

    /// <summary>
    /// Bullet glyph rendered at the left indent for list paragraphs parsed
    /// from <c>buChar</c> (e.g. "•"); <c>null</c> means no bullet.
    /// </summary>
    public string? Bullet { get; init; }

    /// <summary>
    /// Pre-laid-out block object for paragraphs with a non-horizontal
    /// <c>a:bodyPr vert</c>/<c>rot</c> (vertical CJK rows, rotated labels).
    /// `null` for ordinary paragraphs.
    /// </summary>
    public LayoutObject? Block { get; init; }
}
