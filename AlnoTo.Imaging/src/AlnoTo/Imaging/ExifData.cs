namespace AlnoTo.Imaging;

/// <summary>Parsed EXIF metadata of an image.</summary>
public sealed record ExifData(
    string? Make = null,
    string? Model = null,
    string? LensModel = null,
    int? Orientation = null,
    string? DateTime = null,
    string? DateTimeOriginal = null,
    ExifRational? ExposureTime = null,
    ExifRational? FNumber = null,
    int? Iso = null,
    ExifRational? FocalLength = null,
    ExifGpsCoordinate? GpsLatitude = null,
    ExifGpsCoordinate? GpsLongitude = null)
{
    /// <summary>Camera/capture device manufacturer.</summary>
    public string? Make { get; init; } = Make;

    /// <summary>Camera/capture device model.</summary>
    public string? Model { get; init; } = Model;

    /// <summary>Lens model.</summary>
    public string? LensModel { get; init; } = LensModel;

    /// <summary>Orientation.</summary>
    public int? Orientation { get; init; } = Orientation;

    /// <summary>Date/time of the image.</summary>
    public string? DateTime { get; init; } = DateTime;

    /// <summary>Original photo capture date/time.</summary>
    public string? DateTimeOriginal { get; init; } = DateTimeOriginal;

    /// <summary>Exposure time in seconds.</summary>
    public ExifRational? ExposureTime { get; init; } = ExposureTime;

    /// <summary>Aperture value.</summary>
    public ExifRational? FNumber { get; init; } = FNumber;

    /// <summary>ISO sensitivity.</summary>
    public int? Iso { get; init; } = Iso;

    /// <summary>Focal length in mm.</summary>
    public ExifRational? FocalLength { get; init; } = FocalLength;

    /// <summary>GPS latitude.</summary>
    public ExifGpsCoordinate? GpsLatitude { get; init; } = GpsLatitude;

    /// <summary>GPS longitude.</summary>
    public ExifGpsCoordinate? GpsLongitude { get; init; } = GpsLongitude;
}
