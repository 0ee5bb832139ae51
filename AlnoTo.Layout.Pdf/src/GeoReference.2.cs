using AlnoTo.Pdf.Objects;

namespace AlnoTo.Layout.Pdf;


/// <summary>
/// Eine Georeferenz pro Seite: ein <c>Viewport</c>-Dictionary mit
/// <c>BBox</c> = der Seitenbereich in PDF-User-Space-Punkten und
/// <c>Measure</c> als <c>GEO</c>-Measure-Dictionary — <c>Bounds</c> das
/// Einheitsquadrat (0,0)(0,1)(1,1)(1,0), <c>GPTS</c> die entsprechenden
/// Lat/Lon-Werte in Dezimalgrad, <c>GCS</c> vom Typ <c>GEOGCS</c> mit
/// EPSG-Code.
/// </summary>
public sealed class GeoReference
{
    /// <summary>
    /// Each GeoPoints pair belongs to one Bounds corner, in the order written in BuildViewport, so
    /// four pairs are expected. The count, the ranges and the corner order are not checked here.
    /// </summary>
    public GeoReference(double llx, double lly, double urx, double ury,
        (double LatDeg, double LonDeg)[] geoPoints, int epsg)
    {
        Llx = llx;
        Lly = lly;
        Urx = urx;
        Ury = ury;
        GeoPoints = geoPoints;
        Epsg = epsg;
    }


    #region Schnitt


    /// <summary>Untere linke X-Seitenkante.</summary>
    public double Llx { get; }


    /// <summary>Untere linke Y-Seitenkante.</summary>
    public double Lly { get; }


    /// <summary>Obere rechte X-Seitenkante.</summary>
    public double Urx { get; }


    /// <summary>Obere rechte Y-Seitenkante.</summary>
    public double Ury { get; }


    #endregion


    #region Positions-Paare


    /// <summary>
    /// Die Lat/Lon-Werte der Eckpunkte in Dezimalgrad
    /// (also <c>-90</c>..<c>90</c> und <c>-180</c>..<c>180</c>).
    /// </summary>
    public (double LatDeg, double LonDeg)[] GeoPoints { get; }


    #endregion


    #region EPSG-Schlüssel


    /// <summary>
    /// EPSG-Code des Koordinatensystems, z. B. <c>4326</c> für WGS 84.
    /// </summary>
    public int Epsg { get; }


    #endregion


    #region Aufbau des /VP-Dicts


    /// <summary>
    /// Baut das Viewport-Dictionary (<c>/Type /Viewport</c>, <c>/BBox</c>,
    /// <c>/Measure</c>) für das <c>/VP</c>-Array der Seite.
    /// </summary>
    public PdfDictionary BuildViewport()
    {
        var gpts = new PdfArray();


        // GPTS is a flat array with latitude first in each pair. For example, (48.1, 11.5) is
        // written as 48.1 11.5.
        foreach ((double latDeg, double lonDeg) in GeoPoints)
        {
            gpts.Add(new PdfReal(latDeg));
            gpts.Add(new PdfReal(lonDeg));
        }


        // Bounds holds the unit-square corners as x y pairs: (0,0), (0,1), (1,1), (1,0). The i-th
        // GeoPoints pair gives the coordinates of the i-th corner.
        var measure = new PdfDictionary
        {
            ["Type"] = new PdfName("Measure"),
            ["Subtype"] = new PdfName("GEO"),
            ["Bounds"] = new PdfArray([
                new PdfInteger(0),
                new PdfInteger(0),
                new PdfInteger(0),
                new PdfInteger(1),
                new PdfInteger(1),
                new PdfInteger(1),
                new PdfInteger(1),
                new PdfInteger(0),
            ]),
            ["GPTS"] = gpts,
            ["GCS"] = new PdfDictionary { ["Type"] = new PdfName("GEOGCS"), ["EPSG"] = new PdfInteger(Epsg) }
        };


        // The four values are written unchanged and in the given order. Llx/Lly must be the
        // lower-left corner and Urx/Ury the upper-right corner.
        return new PdfDictionary
        {
            ["Type"] = new PdfName("Viewport"),
            ["BBox"] = new PdfArray([
                new PdfReal(Llx),
                new PdfReal(Lly),
                new PdfReal(Urx),
                new PdfReal(Ury)
            ]),
            ["Measure"] = measure
        };
    }


    #endregion
}
