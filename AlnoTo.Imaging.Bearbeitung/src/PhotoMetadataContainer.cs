/*
 * Recognizes an image container by its leading bytes and routes metadata reads and writes to
 * ImageMetadataCodec for that container. Kind covers the four formats that have codec support;
 * Beschreibe adds three more names for messages and falls back to ContainerTexts.Unbekannt, so it
 * never returns null. Read returns empty metadata for formats that Beschreibe names but Kind does
 * not, and throws InvalidDataException only when neither can name the data. Write hands back an
 * unchanged copy for TIFF and unsupported containers and reports that through note.
 */
namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Erkennt Container und verteilt <see cref="ImageMetadataCodec"/> auf das jeweilige Segment.
/// Erkannte Formate ohne eigenen Parser liefern leere <see cref="ImageMetadata"/>; Fremddaten bleiben
/// im Rohbild unangetastet und werden von Schreibvorgängen unverändert zurückgegeben.
/// </summary>
public static class PhotoMetadataContainer
{
    /// <summary>Erkanntes Container-Format oder <see langword="null"/>, wenn nicht gelesen werden kann.</summary>
    public static string? Kind(ReadOnlySpan<byte> data)
    {
        // The checks run in order and the first matching signature wins; each length test guards
        // the indexes read after it.
        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xD8) return ContainerTexts.Jpeg;
        if (data.Length >= 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47) return ContainerTexts.Png;
        if (data.Length >= 4 && ((data[0] == 0x49 && data[1] == 0x49 && data[2] == 0x2A) || (data[0] == 0x4D && data[1] == 0x4D && data[3] == 0x2A)))
            return ContainerTexts.Tiff;
        // WebP needs at least 12 bytes: a header at bytes 0 to 3 and a form type at bytes 8 to 11,
        // while bytes 4 to 7 are not inspected.
        if (data.Length >= 12 && data[0] == 0x52 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x46
            && data[8] == 0x57 && data[9] == 0x45 && data[10] == 0x42 && data[11] == 0x50)
            return ContainerTexts.WebP;
        // Null means no codec; PhotoCatalogWriter.Write turns it into NotSupportedException.
        return null;
    }

    /// <summary>Benennt den Container für Meldungen — nie <see langword="null"/>.</summary>
    public static string Beschreibe(ReadOnlySpan<byte> data)
    {
        // Codec formats are checked first, so wherever Kind gives a name, this method gives the
        // same one.
        if (Kind(data) is { } bekannt) return bekannt;
        if (data.Length >= 2 && data[0] == 0x42 && data[1] == 0x4D) return ContainerTexts.Bmp;
        if (data.Length >= 3 && data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46) return ContainerTexts.Gif;
        if (data.Length >= 4 && data[0] == 0x38 && data[1] == 0x42 && data[2] == 0x50) return ContainerTexts.Psd;
        return ContainerTexts.Unbekannt;
    }

    /// <summary>
    /// The WebP branch yields only XMP, with Exif and IPTC left null.
    /// </summary>
    public static ImageMetadata Read(ReadOnlyMemory<byte> data) =>
        Kind(data.Span) switch
        {
            ContainerTexts.Jpeg => ImageMetadataCodec.ReadFromJpeg(data),
            ContainerTexts.Png => ImageMetadataCodec.ReadFromPng(data),
            ContainerTexts.Tiff => ImageMetadataCodec.ReadFromTiff(data),
            ContainerTexts.WebP => new ImageMetadata(null, null, ImageMetadataCodec.ReadXmpFromWebP(data)),
            _ when LeseMoeglich(data.Span) => new ImageMetadata(null, null, null),
            _ => throw new System.IO.InvalidDataException(ContainerTexts.Praefix + Beschreibe(data.Span) + ContainerTexts.KeinParser),
        };

    /// <summary>
    /// Legt <paramref name="metadata"/> ein; <paramref name="note"/> nennt verlorene Teile.
    /// Container ohne Schreibcodec bleiben unverändert; auch das nennt <paramref name="note"/>.
    /// </summary>
    public static byte[] Write(ReadOnlyMemory<byte> data, ImageMetadata metadata, out string? note)
    {
        System.ArgumentNullException.ThrowIfNull(metadata);
        // Note is reset first, so the JPEG branch returns with no note.
        note = null;
        switch (Kind(data.Span))
        {
            case ContainerTexts.Jpeg:
                return ImageMetadataCodec.WriteToJpeg(data, metadata);
            case ContainerTexts.Png:
                // An IPTC block only sets the note; the PNG write still goes ahead.
                if (metadata.Iptc is not null) note = ContainerTexts.PngOhneIptc;
                return ImageMetadataCodec.WriteToPng(data, metadata);
            case ContainerTexts.WebP:
                if (metadata.Exif is not null || metadata.Iptc is not null) note = ContainerTexts.WebPNurXmp;
                string? xmp = metadata.XmpPacket;
                // Without an XMP packet the WebP bytes come back as a copy, so the caller gets a
                // new array either way.
                return xmp is null ? data.ToArray() : ImageMetadataCodec.WriteXmpToWebP(data, xmp);
            case ContainerTexts.Tiff:
                note = ContainerTexts.TiffNichtAenderbar;
                return data.ToArray();
            default:
                note = ContainerTexts.Unterstuetzt + Beschreibe(data.Span) + ContainerTexts.Gleichgeblieben;
                return data.ToArray();
        }
    }

    /// <summary>
    /// Any format Beschreibe can name counts here, but Read reaches this only for the names that
    /// Kind lacks.
    /// </summary>
    private static bool LeseMoeglich(ReadOnlySpan<byte> b) => Beschreibe(b) != ContainerTexts.Unbekannt;
}
