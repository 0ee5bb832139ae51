namespace AlnoTo.Imaging;

/// <summary>Metadata carried along with a decoded image — each section is optional.</summary>
public sealed record ImageMetadata(
    ExifData? Exif = null,
    IptcData? Iptc = null,
    string? XmpPacket = null)
{
    /// <summary>Fields parsed from the XMP packet, if one is present.</summary>
    public XmpFields? Xmp => XmpPacket is null ? null : XmpImagePacket.Parse(XmpPacket);
}
