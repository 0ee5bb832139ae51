/*
 * Holds tag ids as plain int constants that callers compare against the ids read from a directory;
 * the two pointer tags lead to the Exif and GPS sub-directories.
 */
namespace AlnoTo.Imaging;

/// <summary>EXIF/TIFF tag ids used for camera metadata.</summary>
public static class ExifTags
{
    public const int Make = 271;
    public const int Model = 272;
    public const int Orientation = 274;
    public const int DateTime = 306;
    public const int ExifIfdPointer = 34665;
    public const int GpsIfdPointer = 34853;
    public const int ExposureTime = 33434;
    public const int FNumber = 33437;
    public const int IsoSpeedRatings = 34855;
    public const int DateTimeOriginal = 36867;
    public const int FocalLength = 37386;
    public const int LensModel = 42036;
    /// <summary>
    /// These small ids are numbered within the GPS directory reached through GpsIfdPointer, so they
    /// only mean these tags there.
    /// </summary>
    public const int GpsLatitudeRef = 1;
    public const int GpsLatitude = 2;
    public const int GpsLongitudeRef = 3;
    public const int GpsLongitude = 4;
}
