/*
 * Replays the elements of a page read by the PostScript interpreter onto a drawing surface in list
 * order, so later elements paint over earlier ones. Each element is drawn by the first kind it
 * carries, in the order path, text, image, gradient, mesh. Any element may carry clip paths, which
 * are applied inside a Save and Restore pair so that the clip and other state changes do not leak
 * into the next element. Gradients and meshes go through the PDF-specific surface obtained from
 * ZeichenflaechePdf.Pdf.
 */
using AlnoTo.Grafik;
using AlnoTo.Imaging;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using AlnoTo.Pdf.Colors;
using Wellavik.PDFTools.PostScript;

namespace Wellavik.PDFTools.Authoring;

/// <summary>
/// Zeichnet eine vom PostScript-Auswerter gelesene Seite in eine
/// <see cref="IZeichenflaeche"/>.
/// </summary>
internal static class PostScriptPagePainter
{
    /// <summary>Malt die Elemente der Seite in den Grafikkontext.</summary>
    public static void Paint(IZeichenflaeche canvas, PostScriptRenderedPage page)
    {
        // The first non-null kind wins: an element with both a path and text draws only the path,
        // and an element with none of the five is skipped.
        foreach (PostScriptElement el in page.Elements)
        {
            PostScriptPaintedPath? path = el.Path;
            if (path != null) { DrawPath(canvas, path); continue; }
            if (el.Text is { } text) { DrawText(canvas, text); continue; }
            PostScriptImage? image = el.Image;
            if (image != null) { DrawImage(canvas, image); continue; }
            PostScriptShading? shading = el.Shading;
            if (shading != null) { DrawShading(canvas, shading); continue; }
            PostScriptMeshShading? mesh = el.Mesh;
            if (mesh != null) DrawMeshShading(canvas, mesh);
        }
    }

    private static void DrawText(IZeichenflaeche canvas, PostScriptTextRun run)
    {
        // Without clips the text is drawn directly, with no Save and Restore around it.
        if (run.Clips.Count > 0)
        {
            canvas.Save();
            ApplyClips(canvas, run.Clips);
            DrawTextCore(canvas, run);
            canvas.Restore();
            return;
        }

        DrawTextCore(canvas, run);
    }

    private static void DrawTextCore(IZeichenflaeche canvas, PostScriptTextRun run)
    {
        // Rotations below 1e-6 degrees count as none. Otherwise the origin moves to the text start
        // before rotating, so the text turns about its own start point; for example, 90 degrees at
        // (100, 200) draws at (0, 0) in the rotated space.
        if (Math.Abs(run.RotationDegrees) < 0.000001)
        {
            canvas.DrawText(run.Text, run.X, run.Y, run.Font, run.Size, run.Color);
            return;
        }

        canvas.Save();
        canvas.Translate(run.X, run.Y);
        canvas.Rotate(run.RotationDegrees);
        canvas.DrawText(run.Text, 0, 0, run.Font, run.Size, run.Color);
        canvas.Restore();
    }

    private static void DrawImage(IZeichenflaeche canvas, PostScriptImage image)
    {
        // With alpha the samples are always encoded as three-component RGB plus the alpha channel,
        // whatever Rgb says; without alpha, Rgb picks three components or one.
        byte[] png = image.Alpha != null
            ? PngEncoder.WriteTrueColor(image.Width, image.Height, image.Samples, 3, image.Alpha)
            : PngEncoder.WriteTrueColor(image.Width, image.Height, image.Samples, image.Rgb ? 3 : 1);

        Wellavik.PDFTools.PostScript.PostScriptMatrix ctm = image.DeviceMatrix;
        canvas.Save();
        if (image.Clips.Count > 0) ApplyClips(canvas, image.Clips);
        // The image is placed through its device matrix rather than the current transform, inside
        // a Save and Restore that happens even without clips.
        canvas.DrawImageDeviceMatrix(png, ctm.A, ctm.B, ctm.C, ctm.D, ctm.E, ctm.F);
        canvas.Restore();
    }

    private static void DrawShading(IZeichenflaeche canvas, PostScriptShading shading)
    {
        // One component maps to gray and three to RGB; any other count, including 4, falls back to
        // CMYK.
        PdfColorSpace space = shading.Components switch
        {
            1 => PdfColorSpace.DeviceGray,
            3 => PdfColorSpace.DeviceRgb,
            _ => PdfColorSpace.DeviceCmyk
        };

        List<ColorStop> stops = new List<ColorStop>(shading.Stops.Count);
        foreach (PostScriptShadingStop stop in shading.Stops)
        {
            stops.Add(new ColorStop(stop.Offset, stop.Color));
        }

        double[] coords = shading.Coords;
        // The radial form reads six coordinates, both circles as x, y, r, and the axial form reads
        // four, the two end points.
        PdfShading pdfShading = shading.Radial
            ? PdfShading.Radial(
                coords[0], coords[1], coords[2], coords[3], coords[4], coords[5],
                space, stops, shading.ExtendStart, shading.ExtendEnd)
            : PdfShading.Axial(
                coords[0], coords[1], coords[2], coords[3],
                space, stops, shading.ExtendStart, shading.ExtendEnd);

        canvas.Save();
        if (shading.Clips.Count > 0) ApplyClips(canvas, shading.Clips);
        // The gradient fills the whole current clip area, which is why the clips are applied
        // first.
        ZeichenflaechePdf.Pdf(canvas).FillWithShading(pdfShading);
        canvas.Restore();
    }

    /// <summary>
    /// Malt einen Gitterverlauf mit seiner Geraetematrix.
    /// </summary>
    private static void DrawMeshShading(IZeichenflaeche canvas, PostScriptMeshShading mesh)
    {
        PdfColorSpace space = mesh.Components switch
        {
            1 => PdfColorSpace.DeviceGray,
            3 => PdfColorSpace.DeviceRgb,
            _ => PdfColorSpace.DeviceCmyk
        };
        PdfShading pdfShading = PdfShading.Mesh(
            mesh.ShadingType, space, mesh.BitsPerCoordinate, mesh.BitsPerComponent, mesh.BitsPerFlag,
            mesh.Decode, mesh.VerticesPerRow, mesh.Data);

        Wellavik.PDFTools.PostScript.PostScriptMatrix ctm = mesh.DeviceMatrix;
        canvas.Save();
        if (mesh.Clips.Count > 0) ApplyClips(canvas, mesh.Clips);
        // As with images, the mesh is placed through its own device matrix and not through the
        // current transform.
        ZeichenflaechePdf.Pdf(canvas).FillWithShadingDeviceMatrix(pdfShading, ctm.A, ctm.B, ctm.C, ctm.D, ctm.E, ctm.F);
        canvas.Restore();
    }

    /// <summary>
    /// Each clip is built as a path and applied in turn, so several clips narrow the visible area
    /// to their intersection; EvenOdd chooses the even-odd fill rule instead of nonzero winding.
    /// </summary>
    private static void ApplyClips(IZeichenflaeche canvas, IReadOnlyList<Wellavik.PDFTools.PostScript.PostScriptClip> clips)
    {
        foreach (Wellavik.PDFTools.PostScript.PostScriptClip clip in clips)
        {
            foreach (Wellavik.PDFTools.PostScript.PostScriptSubpath subpath in clip.Subpaths)
            {
                canvas.MoveTo(subpath.StartX, subpath.StartY);
                foreach (Wellavik.PDFTools.PostScript.PostScriptSegment segment in subpath.Segments)
                {
                    if (segment.IsCurve)
                    {
                        canvas.CurveTo(segment.X1, segment.Y1, segment.X2, segment.Y2, segment.X, segment.Y);
                    }
                    else
                    {
                        canvas.LineTo(segment.X, segment.Y);
                    }
                }

                if (subpath.Closed) canvas.ClosePath();
            }

            if (clip.EvenOdd) canvas.ClipPathEvenOdd();
            else canvas.ClipPath();
        }
    }

    private static void DrawPath(IZeichenflaeche canvas, Wellavik.PDFTools.PostScript.PostScriptPaintedPath path)
    {
        if (path.Clips.Count > 0)
        {
            canvas.Save();
            ApplyClips(canvas, path.Clips);
            DrawPathCore(canvas, path);
            canvas.Restore();
            return;
        }

        DrawPathCore(canvas, path);
    }

    private static void DrawPathCore(IZeichenflaeche canvas, Wellavik.PDFTools.PostScript.PostScriptPaintedPath path)
    {
        // Fill and stroke share one colour; line width and dash pattern are set only for stroked
        // paths.
        canvas.SetFillColor(path.Color);
        canvas.SetStrokeColor(path.Color);
        if (path.Paint == Wellavik.PDFTools.PostScript.PostScriptPaint.Stroke)
        {
            canvas.SetLineWidth(path.LineWidth);
            canvas.SetDashPattern(path.Dash, path.DashPhase);
        }

        foreach (Wellavik.PDFTools.PostScript.PostScriptSubpath subpath in path.Subpaths)
        {
            canvas.MoveTo(subpath.StartX, subpath.StartY);
            foreach (Wellavik.PDFTools.PostScript.PostScriptSegment segment in subpath.Segments)
            {
                if (segment.IsCurve)
                {
                    canvas.CurveTo(segment.X1, segment.Y1, segment.X2, segment.Y2, segment.X, segment.Y);
                }
                else
                {
                    canvas.LineTo(segment.X, segment.Y);
                }
            }

            if (subpath.Closed) canvas.ClosePath();
        }

        // Fill uses the nonzero winding rule, EoFill the even-odd rule, and Stroke draws the
        // outline with the width and dash set above.
        switch (path.Paint)
        {
            case Wellavik.PDFTools.PostScript.PostScriptPaint.Fill: canvas.FillPath(); break;
            case Wellavik.PDFTools.PostScript.PostScriptPaint.EoFill: canvas.FillPathEvenOdd(); break;
            case Wellavik.PDFTools.PostScript.PostScriptPaint.Stroke: canvas.StrokePath(); break;
        }
    }
}
