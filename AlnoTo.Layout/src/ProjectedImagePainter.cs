/*
 * Maps a raster image onto a frame distorted by a BoxProjection by cutting the frame into cells
 * small enough to be treated as affine. TryDraw registers one placed image and passes the whole
 * frame to DrawRect, while TryDrawRepeated registers a tile and calls DrawRect once per tile that
 * overlaps the frame. DrawRect projects a cell's corners through Project, checks them with
 * FlatnessError and splits the cell into quarters until it is flat enough or the depth limit is
 * reached. DrawProjectedQuad then clips each cell to its projected corners and draws the image
 * under an affine matrix.
 */
using System;

namespace AlnoTo.Layout;

public static class ProjectedImagePainter
{
    /// <summary>
    /// How far, in page units, the top-right corner may lie from the parallelogram spanned by the
    /// other three corners before a cell is split.
    /// </summary>
    private const double FlatnessPoints = 0.3;
    /// <summary>
    /// Bounds one DrawRect call to at most 4^6 = 4096 cells; cells that are still not flat at this
    /// depth are drawn anyway.
    /// </summary>
    private const int MaximumSubdivisionDepth = 6;
    private const int MaximumRepeatedTiles = 4096;

    /// <summary>Draws an image into a projected frame. The frame is subdivided until each cell is
    /// nearly affine, and each cell is clipped and filled with one affinely mapped copy of the image.
    /// Returns false when the registered image has no extent.</summary>
    public static bool TryDraw(IZeichenflaeche canvas, ReadOnlyMemory<byte> imageBytes, ImageFit fit, ImageAnchor anchor, double borderBoxLeft, double borderBoxBottom, double frameWidth, double frameHeight, BoxProjection projective, double cx, double cy, double percentWidth, double percentHeight)
    {
        // The returned origin and size place the image in frame-local coordinates and may reach
        // past the frame; only the frame rectangle is mapped and drawn.
        var (resource, u0, v0, resourceWidth, resourceHeight) = canvas.RegisterImageForProjectivePlacement(imageBytes, fit, anchor, frameWidth, frameHeight);
        if (resourceWidth <= 0 || resourceHeight <= 0) return false;
        DrawRect(canvas, resource, u0, v0, resourceWidth, resourceHeight, 0, frameWidth, 0, frameHeight, borderBoxLeft, borderBoxBottom, projective, cx, cy, percentWidth, percentHeight, 0);
        return true;
    }

    public static bool TryDrawRepeated(IZeichenflaeche canvas, ReadOnlyMemory<byte> imageBytes, BackgroundRepeat repeat, double borderBoxLeft, double borderBoxBottom, double frameWidth, double frameHeight, BoxProjection projective, double cx, double cy, double percentWidth, double percentHeight)
    {
        var (resource, pixelWidth, pixelHeight) = canvas.RegisterImageForProjectiveTiling(imageBytes);
        if (pixelWidth <= 0 || pixelHeight <= 0 || !double.IsFinite(frameWidth) || !double.IsFinite(frameHeight) || frameWidth <= 0 || frameHeight <= 0) return false;
        // Tile size from pixel size, e.g. a 200-pixel-wide image gives a 150-unit-wide tile.
        double cssWidth = pixelWidth * 0.75, cssHeight = pixelHeight * 0.75;
        if (cssWidth <= 0 || cssHeight <= 0 || !double.IsFinite(cssWidth) || !double.IsFinite(cssHeight)) return false;
        // An axis that does not repeat gets one tile. Example: frame width 400 and tile width 150
        // give ceil(2.67) = 3 columns, the last one clipped at 400.
        int columns = repeat is BackgroundRepeat.RepeatX or BackgroundRepeat.Both ? (int)Math.Ceiling(frameWidth / cssWidth) : 1;
        int rows = repeat is BackgroundRepeat.RepeatY or BackgroundRepeat.Both ? (int)Math.Ceiling(frameHeight / cssHeight) : 1;
        // The long cast keeps the product from overflowing int.
        if ((long)columns * rows > MaximumRepeatedTiles) return false; // Too many tiles are rejected rather than emitted.
        for (int row = 0; row < rows; row++)
        {
            // Rows are laid from the top edge downward, so a partial tile falls at the bottom:
            // with height 400 and tile 150, row 2 spans 100 to -50 and is clipped to 0..100.
            double top = frameHeight - row * cssHeight, bottom = top - cssHeight;
            double clippedBottom = Math.Max(0, bottom), clippedTop = Math.Min(frameHeight, top);
            if (clippedTop <= clippedBottom) continue;
            for (int column = 0; column < columns; column++)
            {
                double left = column * cssWidth, right = left + cssWidth;
                double clippedLeft = Math.Max(0, left), clippedRight = Math.Min(frameWidth, right);
                if (clippedRight <= clippedLeft) continue;
                // The whole tile rectangle is passed as the image rectangle, so a clipped tile
                // keeps its image aligned and shows only the part inside the frame.
                DrawRect(canvas, resource, left, bottom, cssWidth, cssHeight, clippedLeft, clippedRight, clippedBottom, clippedTop, borderBoxLeft, borderBoxBottom, projective, cx, cy, percentWidth, percentHeight, 0);
            }
        }
        return true;
    }

    private static void DrawRect(IZeichenflaeche canvas, string resource, double imageLeft, double imageBottom, double imageWidth, double imageHeight, double x0, double x1, double y0, double y1, double borderBoxLeft, double borderBoxBottom, BoxProjection projective, double cx, double cy, double percentWidth, double percentHeight, int depth)
    {
        var left = Project(x0, y0, borderBoxLeft, borderBoxBottom, projective, cx, cy, percentWidth, percentHeight); var right = Project(x1, y0, borderBoxLeft, borderBoxBottom, projective, cx, cy, percentWidth, percentHeight); var rightTop = Project(x1, y1, borderBoxLeft, borderBoxBottom, projective, cx, cy, percentWidth, percentHeight); var leftTop = Project(x0, y1, borderBoxLeft, borderBoxBottom, projective, cx, cy, percentWidth, percentHeight);
        var finite = left.HasValue && right.HasValue && rightTop.HasValue && leftTop.HasValue;
        // A corner that cannot be projected counts as infinite error, which forces a split so
        // smaller cells can still be drawn.
        double error = finite ? FlatnessError(left!.Value, right!.Value, rightTop!.Value, leftTop!.Value) : double.PositiveInfinity;
        if (depth < MaximumSubdivisionDepth && (!finite || error > FlatnessPoints))
        { double midX=(x0+x1)/2, midY=(y0+y1)/2; DrawRect(canvas,resource,imageLeft,imageBottom,imageWidth,imageHeight,x0,midX,y0,midY,borderBoxLeft,borderBoxBottom,projective,cx,cy,percentWidth,percentHeight,depth+1); DrawRect(canvas,resource,imageLeft,imageBottom,imageWidth,imageHeight,midX,x1,y0,midY,borderBoxLeft,borderBoxBottom,projective,cx,cy,percentWidth,percentHeight,depth+1); DrawRect(canvas,resource,imageLeft,imageBottom,imageWidth,imageHeight,x0,midX,midY,y1,borderBoxLeft,borderBoxBottom,projective,cx,cy,percentWidth,percentHeight,depth+1); DrawRect(canvas,resource,imageLeft,imageBottom,imageWidth,imageHeight,midX,x1,midY,y1,borderBoxLeft,borderBoxBottom,projective,cx,cy,percentWidth,percentHeight,depth+1); return; }
        // At the depth limit a cell with an unprojectable corner is dropped and leaves a gap.
        if (!finite) return; DrawProjectedQuad(canvas,resource,imageLeft,imageBottom,imageWidth,imageHeight,x0,x1,y0,y1,left.Value,right.Value,rightTop.Value,leftTop.Value);
    }

    /// <summary>Projects one frame-local point to page coordinates. Returns null when the point
    /// has no finite projection in front of the viewer.</summary>
    private static (double X,double Y)? Project(double u,double v,double left,double bottom,BoxProjection projection,double cx,double cy,double percentWidth,double percentHeight)
    {
        double x=left+u, y=bottom+v;
        // Page y points up and projection y points down, so y is negated on the way in and out;
        // the homogeneous divide needs pw above 1e-6.
        var (px,py,pw)=projection.ProjectHomogeneous(x-cx,-(y-cy),percentWidth,percentHeight); if(!double.IsFinite(px)||!double.IsFinite(py)||!(pw>1e-6)) return null; return (cx+px/pw,cy-py/pw);
    }

    /// <summary>
    /// For a parallelogram C = B + D - A; the result is how far C lies from that point. Example:
    /// A(0,0), B(10,0), D(0,10), C(10,11) give 1, above 0.3, so the cell is split.
    /// </summary>
    private static double FlatnessError((double X,double Y)A,(double X,double Y)B,(double X,double Y)C,(double X,double Y)D)
    { double mx=(B.X+D.X-A.X)-C.X, my=(B.Y+D.Y-A.Y)-C.Y; return Math.Sqrt(mx*mx+my*my); }

    private static void DrawProjectedQuad(IZeichenflaeche canvas, string resourceName, double imageLeft, double imageBottom, double imageWidth, double imageHeight, double x0, double x1, double y0, double y1, (double X,double Y) lb,(double X,double Y) rb,(double X,double Y) rt,(double X,double Y) lt)
    {
        // Cell edges as fractions of the image rectangle: image left 0, width 100 and cell x
        // 25..50 give s0 = 0.25, s1 = 0.5.
        var s0 = (x0-imageLeft)/imageWidth; var s1 = (x1-imageLeft)/imageWidth; var t0 = (y0-imageBottom)/imageHeight; var t1 = (y1-imageBottom)/imageHeight;
        // The matrix maps the image's unit square so that the bottom edge follows lb to rb and the
        // left edge follows lb to lt; rt shapes only the clip.
        var a = (rb.X-lb.X)/(s1-s0); var b = (rb.Y-lb.Y)/(s1-s0); var c = (lt.X-lb.X)/(t1-t0); var d = (lt.Y-lb.Y)/(t1-t0); var e = lb.X-a*s0-c*t0; var f = lb.Y-b*s0-d*t0;
        // Reject a degenerate cell rather than emitting non-finite matrix operands.
        if (!double.IsFinite(a)||!double.IsFinite(b)||!double.IsFinite(c)||!double.IsFinite(d)||!double.IsFinite(e)||!double.IsFinite(f)) return;
        // The clip keeps each cell's image inside its own projected quad; Restore drops the clip
        // before the next cell.
        canvas.Save(); canvas.MoveTo(lb.X,lb.Y); canvas.LineTo(rb.X,rb.Y); canvas.LineTo(rt.X,rt.Y); canvas.LineTo(lt.X,lt.Y); canvas.ClosePath(); canvas.ClipPath(); canvas.DrawRegisteredImage(resourceName,a,b,c,d,e,f); canvas.Restore();
    }
}
