using System.Collections.Generic;

namespace AlnoTo.Fonts;

/// <summary>A single contour: a start point plus the run of segments that follows it.</summary>
public sealed class GlyphContour
{
    private GlyphPoint start;
    /// <summary>
    /// Segments chain end to start from Start. Inserting, removing or moving Start reshapes the
    /// segments next to the change.
    /// </summary>
    private readonly List<GlyphSegment> segments;

    /// <summary>A contour beginning at <paramref name="start"/>, with no segments yet.</summary>
    /// <param name="start">The contour's starting point.</param>
    public GlyphContour(GlyphPoint start)
    {
        this.start = start;
        this.segments = new List<GlyphSegment>();
    }

    /// <summary>The contour's starting point.</summary>
    public GlyphPoint Start { get => start; set => start = value; }

    /// <summary>The contour's segments beyond its start point, in order.</summary>
    public List<GlyphSegment> Segments => segments;
}
