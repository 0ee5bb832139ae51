using AlnoTo.Fonts;

namespace Cff2Charstrings;

/// <summary>
/// Interpolation of untouched points for a parsed glyph: each contour's missing deltas come from
/// its touched neighbours, as <see cref="Iup"/> does for a <see cref="MutableGlyph"/>.
/// </summary>
internal static class PointInterpolation
{
    public static void Interpolate(Glyph glyph, double[] dx, double[] dy, bool[] touched)
    {
        int start = 0;
        foreach (int end in glyph.EndPoints)
        {
            Iup.InterpolateContour(glyph.xCoords, glyph.yCoords, dx, dy, touched, start, end);
            start = end + 1;
        }
    }
}
