/*
 * Wraps a PostScript string as a layout object, parsing it once into an EpsGraphic whose
 * bounding-box size is kept as the source size. Layout either derives a size from that source in
 * auto-size mode or reports the fixed frame, handing on a copy as the remainder when the frame
 * does not fit. Draw clips to the frame, scales the source into it, and paints the parsed graphic
 * between Save and Restore.
 */
using AlnoTo.Layout;
using Wellavik.PDFTools.Authoring;

namespace Wellavik.PDFTools.Layout;

/// <summary>
/// Skaliert eine geparste <see cref="EpsGraphic"/> in ihre Dokumentbox.
/// </summary>
public sealed class EpsFrame : LayoutObject
{
    public EpsFrame(string postScript)
    {
        ArgumentException.ThrowIfNullOrEmpty(postScript);
        _graphic = new EpsGraphic(postScript);
        PostScript = postScript;
        SourceWidth = _graphic.WidthPoints;
        SourceHeight = _graphic.HeightPoints;
    }

    public string PostScript { get; }
    /// <summary>Breite aus der BoundingBox (Punkt).</summary>
    public double SourceWidth { get; }
    /// <summary>Höhe aus der BoundingBox (Punkt).</summary>
    public double SourceHeight { get; }

    /// <summary>
    /// Quellpfad der EPS-Datei.
    /// </summary>
    public string? SourcePath { get; set; }

    private readonly EpsGraphic _graphic;

    /// <summary>Seitenverhältnis wahren (Standard); <c>false</c> streckt auf die Rahmengröße.</summary>
    public bool PreserveAspectRatio { get; set; } = true;

    public override LayoutObject Clone()
    {
        var clone = new EpsFrame(PostScript)
        {
            PreserveAspectRatio = PreserveAspectRatio,
            SourcePath = SourcePath
        };
        CopyBaseTo(clone);
        return clone;
    }

    public override LayoutResult Layout(Size available)
    {
        if (Sizing == SizingMode.AutoSize)
        {
            // A set frame width keeps the source proportions, so a 200×100 source with width 50
            // gets 50×25; otherwise the source size is used.
            Size size = FrameSize.Width > 0
                ? new Size(FrameSize.Width, FrameSize.Width * SourceHeight / SourceWidth)
                : new Size(SourceWidth, SourceHeight);
            return new LayoutResult(size, size);
        }
        // The 0.001 tolerance keeps a frame that fits exactly, apart from rounding, from being
        // pushed on.
        if (FrameSize.Width > available.Width + 0.001
            || FrameSize.Height > available.Height + 0.001)
        {
            var rest = new EpsFrame(PostScript) { PreserveAspectRatio = PreserveAspectRatio, SourcePath = SourcePath };
            CopyBaseTo(rest);
            // Nothing is placed here; a fresh copy with the same settings is returned as the part
            // still to be laid out.
            return new LayoutResult(new Size(0, 0), FrameSize, rest);
        }
        return new LayoutResult(FrameSize, FrameSize);
    }

    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        double left = originX + X, top = originY + Y;
        // Non-finite or non-positive sizes skip drawing, which also keeps the divisions by
        // SourceWidth and SourceHeight below from dividing by zero.
        if (!double.IsFinite(left) || !double.IsFinite(top)
            || !double.IsFinite(FrameSize.Width) || !double.IsFinite(FrameSize.Height)
            || FrameSize.Width <= 0 || FrameSize.Height <= 0
            || SourceWidth <= 0 || SourceHeight <= 0)
        {
            return;
        }
        double angle = double.IsFinite(Rotation) ? Rotation : 0;
        double opacity = double.IsFinite(Opacity) ? Opacity : 1;
        // Save pairs with Restore at the end, so the rotation, opacity, clip and scaling do not
        // affect later drawing.
        canvas.Save();
        ApplyObjectTransform(canvas, angle, left + FrameSize.Width / 2,
            top + FrameSize.Height / 2);
        if (opacity != 1)
        {
            canvas.SetOpacity(opacity);
        }
        canvas.ClipRectangle(left, top, FrameSize.Width, FrameSize.Height);
        double sx, sy, dx, dy;
        if (PreserveAspectRatio)
        {
            // With a 100×100 frame and a 200×100 source, s is 0.5, so the graphic is 100×50 and dy
            // adds 25 to center it vertically.
            double s = Math.Min(FrameSize.Width / SourceWidth, FrameSize.Height / SourceHeight);
            sx = sy = s;
            dx = left + (FrameSize.Width - SourceWidth * s) / 2;
            dy = top + (FrameSize.Height - SourceHeight * s) / 2;
        }
        else
        {
            sx = FrameSize.Width / SourceWidth;
            sy = FrameSize.Height / SourceHeight;
            dx = left;
            dy = top;
        }
        // Translating before scaling keeps dx and dy in unscaled page units.
        canvas.Translate(dx, dy);
        canvas.Scale(sx, sy);
        _graphic.Paint(canvas);
        canvas.Restore();
    }
}
