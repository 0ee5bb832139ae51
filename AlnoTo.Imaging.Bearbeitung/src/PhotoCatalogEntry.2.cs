namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// Eine Fotografie in der Liste: Datei, Bewertung und Metadaten. Das Fehlerfeld
/// haelt, warum sich eine Datei nicht lesen liess, ohne sie aus der Liste zu
/// verlieren.
/// </summary>
public sealed record PhotoCatalogEntry(
    string Path,
    string FileName,
    long SizeBytes,
    DateTime Modified,
    int? Rating = null,
    string? Label = null,
    IReadOnlyList<string>? Keywords = null,
    IReadOnlyList<string>? HierarchicalKeywords = null,
    string? Title = null,
    string? Creator = null,
    string? CameraMake = null,
    string? CameraModel = null,
    string? LensModel = null,
    DateTime? CaptureTime = null,
    string? Problem = null)
{
    /// <summary>
    /// Null keyword lists become empty lists, so constructed entries never expose null here.
    /// </summary>
    public IReadOnlyList<string> Keywords { get; init; } = Keywords ?? Array.Empty<string>();

    public IReadOnlyList<string> HierarchicalKeywords { get; init; } =
        HierarchicalKeywords ?? Array.Empty<string>();

    /// <summary>
    /// Liest eine in den Bytes liegende Fotografie: Bewertung und Farbmarkierung
    /// aus XMP, Schlagworte, Titel und Urheber aus XMP oder IPTC, Kamera,
    /// Objektiv und Aufnahmezeit aus EXIF. Werte der Sidecar-Datei
    /// (<paramref name="sidecarXmp"/>) ueberlagern die im Bild gefundenen XMP-Werte.
    /// Eine unlesbare Fotografie faellt nicht heraus, der Fehler kommt in
    /// <see cref="Problem"/>.
    /// </summary>
    public static PhotoCatalogEntry Read(
        string path,
        ReadOnlyMemory<byte> image,
        string? sidecarXmp = null,
        long sizeBytes = 0,
        DateTime? modified = null)
    {
        ArgumentNullException.ThrowIfNull(path);
        var name = System.IO.Path.GetFileName(path);
        var zeitpunkt = modified ?? DateTime.UnixEpoch;
        ImageMetadata metadata;
        try
        {
            metadata = PhotoMetadataContainer.Read(image);
        }
        catch (Exception fehler) when (
            fehler is InvalidDataException or NotSupportedException or ArgumentException)
        {
            return new(path, name, sizeBytes, zeitpunkt, Problem: fehler.Message);
        }

        // An image without XMP is treated as all-empty fields, so a sidecar alone can still supply
        // values.
        var xmp = metadata.Xmp ?? new XmpFields(null, null, null, null);
        var sidecarFelder = sidecarXmp is null ? xmp : Ueberlagere(xmp, LiesSidecar(sidecarXmp));
        var iptc = metadata.Iptc;
        var exif = metadata.Exif;
        return new(
            path,
            name,
            sizeBytes,
            zeitpunkt,
            sidecarFelder.Rating,
            sidecarFelder.Label,
            sidecarFelder.Keywords ?? iptc?.Keywords ?? Array.Empty<string>(),
            sidecarFelder.HierarchicalKeywords ?? Array.Empty<string>(),
            sidecarFelder.Title ?? iptc?.Title,
            sidecarFelder.Creator ?? iptc?.Creator,
            exif?.Make,
            exif?.Model,
            exif?.LensModel,
            ExifZeit(exif?.DateTimeOriginal ?? exif?.DateTime),
            null);
    }

    private static XmpFields LiesSidecar(string sidecar)
    {
        try
        {
            return XmpImagePacket.Parse(sidecar);
        }
        catch (InvalidDataException)
        {
            return new XmpFields(null, null, null, null);
        }
    }

    // Die Sidecar-Datei gewinnt, wo sie spricht; was sie schweigt, gilt weiter
    private static XmpFields Ueberlagere(XmpFields datei, XmpFields sidecar) => new(
        sidecar.Title ?? datei.Title,
        sidecar.Description ?? datei.Description,
        sidecar.Creator ?? datei.Creator,
        sidecar.Rights ?? datei.Rights,
        sidecar.Keywords ?? datei.Keywords,
        sidecar.Rating ?? datei.Rating,
        sidecar.Label ?? datei.Label,
        sidecar.HierarchicalKeywords ?? datei.HierarchicalKeywords);

    /// <summary>
    /// EXIF separates the date parts with colons. Any other form yields null, and a parsed value
    /// has DateTimeKind.Unspecified.
    /// </summary>
    private static DateTime? ExifZeit(string? text) =>
        text is not null && DateTime.TryParseExact(
            text.Trim(), "yyyy:MM:dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var zeitpunkt)
            ? zeitpunkt
            : null;
}
