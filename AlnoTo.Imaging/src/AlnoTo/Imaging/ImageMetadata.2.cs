namespace AlnoTo.Imaging;

/// <summary>
/// Die in einem Bild mitgelieferten Metadaten. Die drei Blöcke sind voneinander unabhängig:
/// Ein Bild mit EXIF-Angaben muss keine IPTC-Stichwörter enthalten.
/// </summary>
/// <param name="Exif">EXIF, falls vorhanden.</param>
/// <param name="Iptc">IPTC-IIM, falls vorhanden.</param>
/// <param name="XmpPacket">Das XMP-Paket als XML-Text, falls vorhanden.</param>
public sealed record ImageMetadata(ExifData? Exif = null,
                                   IptcData? Iptc = null,
                                   string? XmpPacket = null)
{
    /// <summary>Die aus dem XMP-Paket herausgezogenen Felder; <see langword="null"/>, falls keins dabei ist.</summary>
    public XmpFields? Xmp => XmpPacket is null ? null : XmpImagePacket.Parse(XmpPacket);
}
