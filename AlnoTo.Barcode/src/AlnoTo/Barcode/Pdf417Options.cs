/*
 * Holds the PDF417 encoder settings: correction level, columns, rows and ECI stay null until set,
 * Kompakt defaults to false, Seitenverhaeltnis to 2.0 and ZeilenhoeheModule to 3.
 */
namespace AlnoTo.Barcode;

/// <summary>
/// Encoderparameter für PDF417.
/// </summary>
public sealed class Pdf417Options {
    public int? ErrorCorrectionLevel { get; set; }
    public int? Columns { get; set; }
    public int? Rows { get; set; }
    public Pdf417Kompaktierung Kompaktierung { get; set; }
    public Pdf417Zeichensatz Zeichensatz { get; set; }
    public int? Eci { get; set; }
    public bool Kompakt { get; set; } = false;
    public Pdf417Makro? Makro { get; set; }
    public double Seitenverhaeltnis { get; set; } = 2.0;
    public int ZeilenhoeheModule { get; set; } = 3;
}
