using System;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// Paints an image that fills a <see cref="BoxProjection">3-D box face</see>. A 2-D affine map cannot
/// follow a projective surface, but the face is planar, so it is <b>subdivided adaptively</b> into tiles
/// that are each close enough to affine.
///
/// <para>A tile is split while its projected corners are measurably non-affine, judged by the parallelogram
/// criterion: for an affine tile the projected top-right corner equals <c>rb + lt − lb</c>, so its distance
/// from that point measures the perspective distortion. Every tile is clipped to its own projected
/// quadrilateral, and neighbouring tiles share their corner points exactly.</para>
/// </summary>
public static class ProjectedImagePainter
{
    /// <summary>How far the fourth projected corner may miss the parallelogram before a tile is split, in points.</summary>
    private const double Tolerance = 0.3;

    /// <summary>Recursion depth cap: 2⁶ = 64 tiles along an edge at most.</summary>
    private const int MaxDepth = 6;

    /// <summary>Upper bound on repeated tiles per face; beyond it the caller falls back, so pathologically
    /// tiny repeats can never allocate an unbounded number of tiles.</summary>
    private const int MaxRepeatTiles = 4096;

    /// <summary>
    /// Draws <paramref name="imageBytes"/> filling a box face through <paramref name="projective"/>.
    /// Returns <c>false</c> — without drawing anything — when the image cannot be placed, so the ordinary
    /// axis-aligned path is used instead.
    /// </summary>
    public static bool TryDraw(
        IZeichenflaeche canvas, ReadOnlyMemory<byte> imageBytes, ImageFit fit, ImageAnchor anchor,
        double borderBoxLeft, double borderBoxBottom, double frameWidth, double frameHeight,
        BoxProjection projective, double cx, double cy, double percentWidth, double percentHeight)
    {
        (string resourceName, double drawnX, double drawnY, double drawnW, double drawnH) =
            canvas.RegisterImageForProjectivePlacement(imageBytes, fit, anchor, frameWidth, frameHeight);
        // A zero or negative fitted size leaves nothing to draw. Returning here, before any tile
        // is painted, keeps the promise that false means nothing was drawn.
        if (drawnW <= 0 || drawnH <= 0)
        {
            return false;
        }

        // The image sits at its fitted rectangle within the frame; the whole frame is subdivided and every
        // tile is clipped to its own quadrilateral, so an image that does not cover the frame cannot spill past it.
        Subdivide(canvas, resourceName, drawnX, drawnY, drawnW, drawnH,
            0, frameWidth, 0, frameHeight, borderBoxLeft, borderBoxBottom, projective, cx, cy, percentWidth, percentHeight, 0);
        return true;
    }

    /// <summary>
    /// Draws <paramref name="imageBytes"/> tiled over a box face: the image keeps its natural size and its
    /// own aspect and repeats from the top-left, the last cut clipped by the face. Every tile is subdivided
    /// on its own through the projection.
    /// </summary>
    public static bool TryDrawRepeated(
        IZeichenflaeche canvas, ReadOnlyMemory<byte> imageBytes, BackgroundRepeat repeat,
        double borderBoxLeft, double borderBoxBottom, double frameWidth, double frameHeight,
        BoxProjection projective, double cx, double cy, double percentWidth, double percentHeight)
    {
        (string resourceName, int logicalWidth, int logicalHeight) =
            canvas.RegisterImageForProjectiveTiling(imageBytes);
        if (logicalWidth <= 0 || logicalHeight <= 0
            || !double.IsFinite(frameWidth) || !double.IsFinite(frameHeight)
            || frameWidth <= 0 || frameHeight <= 0)
        {
            return false;
        }

        // The natural CSS-pixel size of the image, at the same 96 px/in → 72 pt per CSS pixel that lengths resolve at.
        double tileWidth = logicalWidth * 0.75;
        double tileHeight = logicalHeight * 0.75;
        if (tileWidth <= 0 || tileHeight <= 0 || !double.IsFinite(tileWidth) || !double.IsFinite(tileHeight))
        {
            return false;
        }

        // A repeat-x layer is a single row of tiles; a no-repeat one is a single tile.
        int columns = repeat is BackgroundRepeat.RepeatX or BackgroundRepeat.Both ? (int)Math.Ceiling(frameWidth / tileWidth) : 1;
        int rows = repeat is BackgroundRepeat.RepeatY or BackgroundRepeat.Both ? (int)Math.Ceiling(frameHeight / tileHeight) : 1;
        // The product is taken in long so a large column count times a large row count cannot wrap
        // around before it is compared with the cap.
        if ((long)columns * rows > MaxRepeatTiles)
        {
            return false;
        }

        for (int row = 0; row < rows; row++)
        {
            // A tile that lies wholly outside the face contributes nothing, so it is skipped before subdividing.
            double tileTop = frameHeight - row * tileHeight;
            double tileBottom = tileTop - tileHeight;
            double clippedBottom = Math.Max(0.0, tileBottom);
            double clippedTop = Math.Min(frameHeight, tileTop);
            if (clippedTop <= clippedBottom)
            {
                continue;
            }

            for (int column = 0; column < columns; column++)
            {
                double tileLeft = column * tileWidth;
                double tileRight = tileLeft + tileWidth;
                double clippedLeft = Math.Max(0.0, tileLeft);
                double clippedRight = Math.Min(frameWidth, tileRight);
                if (clippedRight <= clippedLeft)
                {
                    continue;
                }

                // The image fills the whole tile; only the part of the tile inside the face is subdivided and drawn.
                Subdivide(canvas, resourceName, tileLeft, tileBottom, tileWidth, tileHeight,
                    clippedLeft, clippedRight, clippedBottom, clippedTop,
                    borderBoxLeft, borderBoxBottom, projective, cx, cy, percentWidth, percentHeight, 0);
            }
        }

        return true;
    }

    private static void Subdivide(
        IZeichenflaeche canvas, string resourceName, double drawnX, double drawnY, double drawnW, double drawnH,
        double u0, double u1, double v0, double v1,
        double boxLeft, double boxBottom, BoxProjection projective,
        double cx, double cy, double percentWidth, double percentHeight, int depth)
    {
        (double X, double Y)? lb = ProjectCorner(u0, v0, boxLeft, boxBottom, projective, cx, cy, percentWidth, percentHeight);
        (double X, double Y)? rb = ProjectCorner(u1, v0, boxLeft, boxBottom, projective, cx, cy, percentWidth, percentHeight);
        (double X, double Y)? rt = ProjectCorner(u1, v1, boxLeft, boxBottom, projective, cx, cy, percentWidth, percentHeight);
        (double X, double Y)? lt = ProjectCorner(u0, v1, boxLeft, boxBottom, projective, cx, cy, percentWidth, percentHeight);

        bool allFinite = lb is not null && rb is not null && rt is not null && lt is not null;
        // A tile with a corner behind the eye gets infinite deviation, so it keeps splitting down
        // to the cap and its visible part is drawn by smaller tiles.
        double deviation = allFinite ? Deviation(lb!.Value, rb!.Value, rt!.Value, lt!.Value) : double.PositiveInfinity;

        // A tile is split while a corner failed to project or the parallelogram test exceeds
        // Tolerance. The depth cap limits one call to 4^6 = 4096 leaf tiles at most.
        if (depth < MaxDepth && (!allFinite || deviation > Tolerance))
        {
            double midU = (u0 + u1) / 2, midV = (v0 + v1) / 2;
            Subdivide(canvas, resourceName, drawnX, drawnY, drawnW, drawnH, u0, midU, v0, midV, boxLeft, boxBottom, projective, cx, cy, percentWidth, percentHeight, depth + 1);
            Subdivide(canvas, resourceName, drawnX, drawnY, drawnW, drawnH, midU, u1, v0, midV, boxLeft, boxBottom, projective, cx, cy, percentWidth, percentHeight, depth + 1);
            Subdivide(canvas, resourceName, drawnX, drawnY, drawnW, drawnH, u0, midU, midV, v1, boxLeft, boxBottom, projective, cx, cy, percentWidth, percentHeight, depth + 1);
            Subdivide(canvas, resourceName, drawnX, drawnY, drawnW, drawnH, midU, u1, midV, v1, boxLeft, boxBottom, projective, cx, cy, percentWidth, percentHeight, depth + 1);
            return;
        }

        if (!allFinite)
        {
            return;   // at the depth cap a tile behind the eye is simply dropped
        }

        DrawTile(canvas, resourceName, drawnX, drawnY, drawnW, drawnH, u0, u1, v0, v1,
            lb!.Value, rb!.Value, rt!.Value, lt!.Value);
    }

    /// <summary>Projects one corner of the box face to absolute page coordinates (Y up), or null when the
    /// corner lands behind the viewer's plane.</summary>
    private static (double X, double Y)? ProjectCorner(
        double u, double v, double boxLeft, double boxBottom, BoxProjection projective,
        double cx, double cy, double percentWidth, double percentHeight)
    {
        double absX = boxLeft + u, absY = boxBottom + v;
        (double hX, double hY, double hZ) = projective.ProjectHomogeneous(absX - cx, -(absY - cy), percentWidth, percentHeight);
        // The depth must be strictly above 1e-6. A NaN depth also fails this test, so it counts as
        // behind the viewer.
        if (!double.IsFinite(hX) || !double.IsFinite(hY) || !(hZ > 1e-6))
        {
            return null;
        }

        return (cx + hX / hZ, cy - hY / hZ);
    }

    /// <summary>How far <paramref name="rt"/> misses the fourth corner of the parallelogram spanned by the other three.</summary>
    private static double Deviation((double X, double Y) lb, (double X, double Y) rb, (double X, double Y) rt, (double X, double Y) lt)
    {
        // With lb (0,0), rb (10,0) and lt (0,10), the predicted rt is (10,10). An actual rt of
        // (10.2,10.2) misses by about 0.28, under Tolerance, so that tile is drawn whole.
        double pqX = rb.X + lt.X - lb.X, pqY = rb.Y + lt.Y - lb.Y;
        double dx = pqX - rt.X, dy = pqY - rt.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Draws the registered image over one affine patch, clipped to the tile's own projected quadrilateral.
    /// </summary>
    private static void DrawTile(
        IZeichenflaeche canvas, string resourceName, double drawnX, double drawnY, double drawnW, double drawnH,
        double u0, double u1, double v0, double v1,
        (double X, double Y) lb, (double X, double Y) rb, (double X, double Y) rt, (double X, double Y) lt)
    {
        // Tile edges are expressed as fractions of the image. With drawnX = 10, drawnW = 100, u0 =
        // 10 and u1 = 60, the tile covers image fractions 0 to 0.5.
        double iu = (u0 - drawnX) / drawnW, jv0 = (u1 - drawnX) / drawnW;
        double iv = (v0 - drawnY) / drawnH, jv1 = (v1 - drawnY) / drawnH;

        // This is the projected edge per whole image width. If the tile covers half the image and
        // its bottom edge projects 40 pt long, eux is 80.
        double eux = (rb.X - lb.X) / (jv0 - iu), euy = (rb.Y - lb.Y) / (jv0 - iu);
        double evx = (lt.X - lb.X) / (jv1 - iv), evy = (lt.Y - lb.Y) / (jv1 - iv);

        // The translation is chosen so that image point (iu, iv) lands exactly on lb, which makes
        // the tile's corner and the image agree.
        double tx = lb.X - eux * iu - evx * iv;
        double ty = lb.Y - euy * iu - evy * iv;
        // An empty span divides by zero and overflow gives infinities. Such a tile is skipped
        // rather than handed a degenerate matrix.
        if (!double.IsFinite(eux) || !double.IsFinite(euy) || !double.IsFinite(evx) || !double.IsFinite(evy)
            || !double.IsFinite(tx) || !double.IsFinite(ty))
        {
            return;
        }

        // Save and Restore bracket the clip, so one tile's clip never narrows the next tile.
        canvas.Save();

        canvas.MoveTo(lb.X, lb.Y);
        canvas.LineTo(rb.X, rb.Y);
        canvas.LineTo(rt.X, rt.Y);
        canvas.LineTo(lt.X, lt.Y);
        canvas.ClosePath();
        canvas.ClipPath();

        canvas.DrawRegisteredImage(resourceName, eux, euy, evx, evy, tx, ty);
        canvas.Restore();
    }
}
