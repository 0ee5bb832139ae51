namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Die Namen der erkannten Container und die Meldungen rund um das Lesen und Schreiben ihrer
/// Metadaten (<see cref="PhotoMetadataContainer"/>, <see cref="PhotoCatalogWriter"/>).
/// </summary>
internal static class ContainerTexts
{
    public const string Jpeg = "JPEG";
    public const string Png = "PNG";
    public const string Tiff = "TIFF";
    public const string WebP = "WebP";
    public const string Bmp = "BMP";
    public const string Gif = "GIF";
    public const string Psd = "PSD";
    public const string Unbekannt = "unbekanntes Format";

    /// <summary>Steht vor dem Containernamen, wenn kein Parser ihn liest.</summary>
    public const string Praefix = "Für den Container „";
    public const string KeinParser = "“ gibt es keinen Parser; seine Metadaten lassen sich nicht lesen.";

    public const string PngOhneIptc = "PNG trägt kein IPTC; der IPTC-Teil wurde nicht geschrieben.";
    public const string WebPNurXmp = "WebP trägt hier nur das XMP-Paket; Exif und IPTC wurden nicht geschrieben.";
    public const string TiffNichtAenderbar = "TIFF wird gelesen, aber nicht zurückgeschrieben; die Daten bleiben unverändert.";

    /// <summary>Umrahmen den Containernamen, wenn für ihn kein Schreibcodec besteht.</summary>
    public const string Unterstuetzt = "Das Schreiben von Metadaten wird für „";
    public const string Gleichgeblieben = "“ nicht unterstützt; die Daten bleiben unverändert.";

    public const string Unlesbar = " trägt keine Metadaten — Bewertung, Markierung und Stichwörter lassen sich darin nicht sichern. Ein Sidecar neben der Datei ist der Weg dafür.";
    public const string TiffNichtSchreibbar = "TIFF wird gelesen, aber nicht zurückgeschrieben: dafür müsste der ganze IFD-Baum neu aufgebaut werden. Ein Sidecar neben der Datei ist der Weg dafür.";
}
