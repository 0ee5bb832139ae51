using System.Text;
using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Rendering;

namespace Wellavik.PDFTools.Metafile;

/// <summary>Welche Seite gewandelt wird, in wie viele Strecken eine Kurve zerfällt und ob Text mitgeht.</summary>
public sealed record PdfToMetafileOptions(int PageIndex = 0, int CurveSteps = 16, bool IncludeText = true);

/// <summary>
/// PDF-Seite → Metadatei-Zeichnung: die Anzeigeliste der Seite (Pfade und Textläufe in Seitenkoordinaten)
/// wird in die Operationen einer <see cref="MetafileDrawing"/> übertragen (Punkt, y nach unten, Ursprung
/// oben links der MediaBox). Kurven werden in gerade Strecken zerlegt; Bilder, Verläufe, Beschnitt und
/// Transparenz kennt die Zeichnung nicht, sie gehen als Hinweise mit.
/// </summary>
public static class PdfToMetafile
{
    private static readonly Encoding WinAnsi = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;

    public static MetafileDrawing Convert(ReadOnlyMemory<byte> pdf, PdfToMetafileOptions? options = null)
    {
        options ??= new PdfToMetafileOptions();
        int schritte = Math.Max(1, options.CurveSteps);
        DisplayList liste = DisplayListBuilder.Build(pdf, options.PageIndex);
        double breite = liste.MediaX1 - liste.MediaX0, hoehe = liste.MediaY1 - liste.MediaY0;
        if (!(breite > 0) || !(hoehe > 0)) throw new InvalidDataException("PDF: die Seite ist nicht lesbar.");
        MetafilePoint Punkt(double x, double y) => new(x - liste.MediaX0, liste.MediaY1 - y);

        List<MetafileOperation> operationen = [];
        SortedSet<string> hinweise = new(StringComparer.Ordinal);
        foreach (DisplayOp op in liste.Operations)
        {
            switch (op)
            {
                case PathDisplayOp pfad when pfad.Paint != PathPaint.None:
                    bool fuellen = pfad.Paint is PathPaint.Fill or PathPaint.EoFill or PathPaint.FillStroke or PathPaint.EoFillStroke;
                    bool strich = pfad.Paint is PathPaint.Stroke or PathPaint.FillStroke or PathPaint.EoFillStroke;
                    double linie = pfad.State.LineWidth * Math.Sqrt(Math.Abs(pfad.State.Ctm.A * pfad.State.Ctm.D - pfad.State.Ctm.B * pfad.State.Ctm.C));
                    foreach (DisplaySubpath teil in pfad.Subpaths)
                    {
                        List<MetafilePoint> punkte = [Punkt(teil.StartX, teil.StartY)];
                        double x = teil.StartX, y = teil.StartY;
                        foreach (DisplaySegment segment in teil.Segments)
                        {
                            if (segment is CurveSegment c)
                            {
                                for (int i = 1; i <= schritte; i++)
                                {
                                    double t = (double)i / schritte, u = 1 - t;
                                    punkte.Add(Punkt(
                                        u * u * u * x + 3 * u * u * t * c.C1X + 3 * u * t * t * c.C2X + t * t * t * c.X,
                                        u * u * u * y + 3 * u * u * t * c.C1Y + 3 * u * t * t * c.C2Y + t * t * t * c.Y));
                                }
                            }
                            else punkte.Add(Punkt(segment.EndX, segment.EndY));
                            (x, y) = (segment.EndX, segment.EndY);
                        }
                        if (punkte.Count < 2) continue;
                        bool geschlossen = fuellen || teil.Closed;
                        operationen.Add(new MetafileOperation(geschlossen ? MetafileOperationKind.Polygon : MetafileOperationKind.Polyline,
                            punkte, fuellen ? Rgb(pfad.State.FillColor) : null, strich ? Rgb(pfad.State.StrokeColor) : null, linie));
                    }
                    if (pfad.State.FillAlpha < 1 || pfad.State.StrokeAlpha < 1) hinweise.Add("Transparenz wurde nicht uebernommen.");
                    break;
                case TextDisplayOp text when options.IncludeText && text.State.TextRenderMode != 3:
                    // Simple fonts: one byte per character in WinAnsi order; the metafile has no font programs.
                    string zeichen = new(WinAnsi.GetString(text.Codes).Where(c => c >= ' ').ToArray());
                    if (zeichen.Trim().Length == 0) break;
                    TextMatrix m = text.RenderMatrix;
                    double groesse = Math.Sqrt(Math.Abs(m.A * m.D - m.B * m.C)); // the render matrix holds the font size
                    // The metafile places text by its top; the PDF by its baseline.
                    MetafilePoint ort = Punkt(m.E, m.F);
                    operationen.Add(new MetafileOperation(MetafileOperationKind.Text, [ort with { Y = ort.Y - groesse * 0.8 }],
                        Rgb(text.State.FillColor), null, 1, zeichen, groesse));
                    break;
                case ImageDisplayOp:
                    hinweise.Add("Bilder wurden nicht uebernommen.");
                    break;
                case ShadingDisplayOp:
                    hinweise.Add("Verlaeufe wurden nicht uebernommen.");
                    break;
            }
        }
        return new MetafileDrawing(breite, hoehe, operationen, [.. hinweise]);
    }

    /// <summary>Die Farbe als RGB 0..1 (Grau und CMYK umgerechnet, anderes schwarz).</summary>
    private static double[] Rgb(DisplayColor farbe)
    {
        IReadOnlyList<double> k = farbe.Components;
        return k.Count switch
        {
            1 => [k[0], k[0], k[0]],
            3 => [k[0], k[1], k[2]],
            4 => [(1 - k[0]) * (1 - k[3]), (1 - k[1]) * (1 - k[3]), (1 - k[2]) * (1 - k[3])],
            _ => [0, 0, 0],
        };
    }
}
