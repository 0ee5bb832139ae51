using System;
using System.IO;
using AlnoTo.Fonts;
using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;

namespace Wellavik.PDFTools.Metafile;

/// <summary>
/// Malt eine WMF- oder EMF-Vektordatei über den Vektorpfad des PDF-Schreibwerks in ein PDF: dieselben Pfad- und
/// Farbbefehle wie beim Zeichnen mit Formen und Schriften, als eigene Seite oder auf einen bestehenden
/// Zeichenraum ausgegeben.
/// </summary>
public static class MetafileToPdf
{
    private const double MaxEdge = 5000.0;

    /// <summary>Wandelt das WMF oder EMF in ein einseitiges PDF; eine unlesbare Datei wird zur leeren Seite.</summary>
    public static byte[] Convert(ReadOnlyMemory<byte> data)
    {
        MetafileDrawing? drawing = null;
        try { drawing = MetafileReader.Read(data); }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException) { }

        // For example, 8000 is capped at 5000, and a value of 1 or less becomes 200. The drawing
        // coordinates themselves are not scaled to the page.
        var width = Clamp(drawing?.Width ?? 200);
        var height = Clamp(drawing?.Height ?? 200);

        var builder = new PdfDocumentBuilder();
        var canvas = builder.AddPage(new PageSize(width, height));
        if (drawing != null)
            PaintOnto(canvas, drawing, height);
        return builder.Build();
    }

    /// <summary>Malt die aufgezeichneten Zeichnungen; die Y-Achse wird gespiegelt, da das Metafile von oben, das PDF von unten zählt.</summary>
    public static void PaintOnto(IZeichenflaeche canvas, MetafileDrawing drawing, double height)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(drawing);
        foreach (var operation in drawing.Operations)
            Paint(canvas, operation, height);
    }

    private static void Paint(IZeichenflaeche canvas, MetafileOperation operation, double height)
    {
        var fill = operation.Fill;
        var stroke = operation.Stroke;
        // Operations with neither fill nor stroke draw nothing. Text always carries a fill from
        // the reader.
        if (fill == null && stroke == null)
            return;
        // Save and Restore keep colours and line width from leaking into the next operation. The
        // early returns inside the try still run the Restore in finally.
        canvas.Save();
        try
        {
            if (fill != null)
                canvas.SetFillColor(fill);
            if (stroke != null)
            {
                canvas.SetStrokeColor(stroke);
                // The line width is at least 0.1.
                canvas.SetLineWidth(Math.Max(0.1, operation.LineWidth));
            }

            switch (operation.Kind)
            {
                case MetafileOperationKind.Rectangle:
                {
                    if (operation.Points.Count < 2) return;
                    var a = operation.Points[0];
                    var b = operation.Points[1];
                    // The Y axis is flipped using the larger Y as the top edge. For example, with
                    // height 100 and Y from 10 to 30, this gives y 70 and height 20.
                    canvas.DrawRectangle(Math.Min(a.X, b.X), height - Math.Max(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y), fill != null, stroke != null);
                    break;
                }
                case MetafileOperationKind.Ellipse:
                {
                    if (operation.Points.Count < 2) return;
                    var a = operation.Points[0];
                    var b = operation.Points[1];
                    canvas.DrawEllipse(Math.Min(a.X, b.X), height - Math.Max(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y), fill != null, stroke != null);
                    break;
                }
                case MetafileOperationKind.Polyline:
                case MetafileOperationKind.Polygon:
                {
                    if (operation.Points.Count < 2) return;
                    canvas.MoveTo(operation.Points[0].X, height - operation.Points[0].Y);
                    for (var i = 1; i < operation.Points.Count; i++)
                        canvas.LineTo(operation.Points[i].X, height - operation.Points[i].Y);
                    if (operation.Kind == MetafileOperationKind.Polygon)
                    {
                        canvas.ClosePath();
                        if (fill != null && stroke != null) canvas.FillThenStrokePath();
                        else if (fill != null) canvas.FillPath();
                        else canvas.StrokePath();
                    }
                    else
                    {
                        canvas.StrokePath();
                    }
                    break;
                }
                case MetafileOperationKind.Text:
                    if (operation.Points.Count < 1 || operation.Text is null) return;
                    // The metafile point is treated as the top of the text. For example, with
                    // height 100, y 10 and size 12, the baseline is at 78.
                    canvas.DrawText(operation.Text, operation.Points[0].X, height - operation.Points[0].Y - operation.FontSize, StandardFont.Helvetica, operation.FontSize, null);
                    break;
            }
        }
        finally
        {
            canvas.Restore();
        }
    }

    /// <summary>Übernimmt ein Seitenmaß aus der Datei, sonst 200; begrenzt es auf MaxEdge, damit eine unsinnige Angabe keine Riesenseite ergibt.</summary>
    private static double Clamp(double value)
        => double.IsFinite(value) && value > 1 ? Math.Min(value, MaxEdge) : 200.0;
}
