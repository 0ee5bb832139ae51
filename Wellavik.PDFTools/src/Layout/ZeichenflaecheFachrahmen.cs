using AlnoTo.Layout;
using AlnoTo.Layout.Pdf;
using Wellavik.PDFTools.Authoring;
using Wellavik.PDFTools.Svg;

namespace Wellavik.PDFTools.Layout;

/// <summary>
/// Zeichnet die Grafiken der Fachrahmen auf eine PDF-Zeichenflaeche. Ein SVG wird einmal je
/// Dokument als Form-XObject abgelegt (<see cref="PlacedSvgRegistry"/>) und auf jeder Seite nur
/// noch aufgerufen.
/// </summary>
internal static class ZeichenflaecheFachrahmen
{
    /// <summary>Zeichnet das SVG auf den Rahmen gestreckt.</summary>
    public static void DrawSvg(IPdfZeichenflaeche flaeche, ReadOnlyMemory<byte> svgBytes,
        double x, double y, double width, double height, SvgOptions? options)
        => Zeichne(flaeche, svgBytes, x, y, width, height, options, imRahmen: false);

    /// <summary>Zeichnet das SVG proportional eingepasst und im Rahmen zentriert.</summary>
    public static void DrawSvgInFrame(IPdfZeichenflaeche flaeche, ReadOnlyMemory<byte> svgBytes,
        double x, double y, double width, double height, SvgOptions? options)
        => Zeichne(flaeche, svgBytes, x, y, width, height, options, imRahmen: true);

    private static void Zeichne(IPdfZeichenflaeche flaeche, ReadOnlyMemory<byte> svgBytes,
        double x, double y, double width, double height, SvgOptions? options, bool imRahmen)
    {
        if (flaeche is not PageCanvas seite)
        {
            // Eine aufzeichnende Flaeche merkt sich den Aufruf; gezeichnet wird beim Abspielen.
            if (imRahmen)
                flaeche.DrawSvgInFrame(svgBytes, x, y, width, height);
            else
                flaeche.DrawSvg(svgBytes, x, y, width, height);
            return;
        }

        PlacedSvgEntry entry = seite.DokumentErweiterung<PlacedSvgRegistry>().Register(svgBytes.ToArray(), options);
        (double px, double py, double pw, double ph) = seite.Koordinaten.ToRect(x, y, width, height);
        double quelleW = entry.Graphic.WidthPoints;
        double quelleH = entry.Graphic.HeightPoints;
        if (!(pw > 0) || !(ph > 0) || !(quelleW > 0) || !(quelleH > 0))
            return;

        // Das Form-XObject ist quelleW × quelleH Punkte gross; die Matrix streckt es auf den Rahmen.
        double sx = pw / quelleW;
        double sy = ph / quelleH;
        if (imRahmen)
        {
            double s = Math.Min(sx, sy);
            px += (pw - quelleW * s) / 2;
            py += (ph - quelleH * s) / 2;
            sx = sy = s;
        }
        seite.BenutzeXObject(entry.ResourceName);
        seite.DrawRegisteredImage(entry.ResourceName, sx, 0, 0, sy, px, py);
    }
}
