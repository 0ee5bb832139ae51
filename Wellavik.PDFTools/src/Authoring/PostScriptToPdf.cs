using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using Wellavik.PDFTools.PostScript;

namespace Wellavik.PDFTools.Authoring;

/// <summary>
/// Wandelt ein PostScript-Programm (auch EPS) in ein PDF: der Auswerter liest das Programm, jede
/// ausgegebene Seite wird mit dem <see cref="PostScriptPagePainter"/> auf eine PDF-Seite gemalt.
/// Eine EPS-Datei ergibt eine Seite in der Groesse ihrer BoundingBox.
/// </summary>
public static class PostScriptToPdf
{
    /// <summary>Fuehrt das Programm aus und liefert das PDF mit allen Seiten.</summary>
    /// <exception cref="ArgumentException">Bei leerem Programm.</exception>
    /// <exception cref="InvalidDataException">Bei einem PostScript-Fehler oder wenn keine Seite entsteht.</exception>
    /// <exception cref="NotSupportedException">Bei einem Filter, Bild- oder Verlaufstyp, den der Auswerter nicht kennt.</exception>
    public static byte[] Convert(string postScript)
    {
        ArgumentException.ThrowIfNullOrEmpty(postScript);
        IReadOnlyList<PostScriptRenderedPage> seiten = PostScriptInterpreter.Run(postScript);
        if (seiten.Count == 0)
        {
            throw new InvalidDataException("PostScript: das Programm gibt keine Seite aus.");
        }

        (double Llx, double Lly, double Urx, double Ury)? box = EpsGraphic.IstEps(postScript)
            ? EpsGraphic.BoundingBox(postScript)
            : null;
        var builder = new PdfDocumentBuilder();
        foreach (PostScriptRenderedPage seite in seiten)
        {
            if (box is { } b && b.Urx > b.Llx && b.Ury > b.Lly)
            {
                IZeichenflaeche flaeche = builder.AddPage(new PageSize(b.Urx - b.Llx, b.Ury - b.Lly));
                flaeche.Save();
                flaeche.Translate(-b.Llx, -b.Lly);
                PostScriptPagePainter.Paint(flaeche, seite);
                flaeche.Restore();
                continue;
            }
            PostScriptPagePainter.Paint(builder.AddPage(new PageSize(seite.Width, seite.Height)), seite);
        }
        return builder.Build();
    }
}
