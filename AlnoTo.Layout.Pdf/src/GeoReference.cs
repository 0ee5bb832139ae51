namespace AlnoTo.Layout.Pdf;

using System;

using AlnoTo.Pdf.Objects;

/// <summary>
/// Geospatial reference attached to a map laid out on a page. Captures
/// the bounding box of the page region (in media-box coordinates), the
/// geographic coordinates of its corners and a numeric EPSG code, and
/// turns them into a PDF viewport dictionary.
/// </summary>
/// <param name="llx">Page-content x of the lower-left corner of the
/// georeferenced region (media-box coordinates).</param>
/// <param name="lly">Page-content y of the lower-left corner.</param>
/// <param name="urx">Page-content x of the upper-right corner.</param>
/// <param name="ury">Page-content y of the upper-right corner.</param>
/// <param name="geoPoints">Geographic coordinates (longitude /
/// latitude in degrees) that correspond to the corners of the
/// region.</param>
/// <param name="epsg">EPSG code (e.g. 3857 for Web Mercator,
/// 4326 for WGS84 lat/lon), written into the coordinate-system
/// entry of the measure dictionary.</param>
public sealed class GeoReference(
    double llx, double lly, double urx, double ury,
    (double Lon, double Lat)[] geoPoints,
    int epsg)
{
    /// <summary>
    /// Lower-left x of the georeferenced region in media-box coordinates.
    /// </summary>
    public double Llx { get; } = llx;

    /// <summary>
    /// Lower-left y of the georeferenced region.
    /// </summary>
    public double Lly { get; } = lly;

    /// <summary>
    /// Upper-right x of the georeferenced region.
    /// </summary>
    public double Urx { get; } = urx;

    /// <summary>
    /// Upper-right y of the georeferenced region.
    /// </summary>
    public double Ury { get; } = ury;

    /// <summary>
    /// The geographic corner points (longitude / latitude in degrees),
    /// written in order as the measure dictionary's point list.
    /// </summary>
    public (double Lon, double Lat)[] GeoPoints { get; } = geoPoints;

    /// <summary>
    /// EPSG code (<c>3857</c> for Web Mercator, <c>4326</c> for
    /// WGS84, etc.).
    /// </summary>
    public int Epsg { get; } = epsg;

    /// <summary>
    /// Builds the viewport <see cref="PdfDictionary"/>: a bounding box
    /// in media-box coordinates plus a geographic measure dictionary
    /// holding the unit-square bounds, the geo-points and the
    /// coordinate system's EPSG code.
    /// </summary>
    public PdfDictionary BuildViewport()
    {
        // Each point adds two reals, latitude then longitude, so the list holds twice as many
        // numbers as GeoPoints. An empty GeoPoints gives an empty list, and a null one throws
        // here.
        PdfArray pointList = new PdfArray();
        foreach ((double Lon, double Lat) point in GeoPoints)
        {
            pointList.Add(new PdfReal(point.Lat));
            pointList.Add(new PdfReal(point.Lon));
        }
        // Bounds lists the unit-square corners (0,0), (0,1), (1,1), (1,0) in that order, so the
        // geographic mapping covers the whole BBox rather than a sub-area.
        PdfDictionary measure = new PdfDictionary
        {
            ["Type"] = new PdfName("Measure"),
            ["Subtype"] = new PdfName("GEO"),
            ["Bounds"] = new PdfArray(
                new[] { new PdfInteger(0), new PdfInteger(0), new PdfInteger(0), new PdfInteger(1), new PdfInteger(1), new PdfInteger(1), new PdfInteger(1), new PdfInteger(0) }),
            ["GPTS"] = pointList,
            ["GCS"] = new PdfDictionary
            {
                ["Type"] = new PdfName(Epsg == 4326 ? "GEOGCS" : "PROJCS"),
                ["EPSG"] = new PdfInteger(Epsg),
            },
        };
        // The corners are written as given, with no reordering or check, so callers must pass
        // lower-left before upper-right.
        PdfDictionary result = new PdfDictionary
        {
            ["Type"] = new PdfName("Viewport"),
            ["BBox"] = new PdfArray(
                [new PdfReal(Llx), new PdfReal(Lly), new PdfReal(Urx), new PdfReal(Ury)]),
            ["Measure"] = measure,
        };
        // Each call builds new dictionaries, and the geo-points are copied into new reals.
        return result;
    }
}
